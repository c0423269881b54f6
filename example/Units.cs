/*
 * Game content for the example on top of the engine: a view scale, a one-tone sound, a player that
 * shows its resources, and a Unit base that fixes a default for every UnitBase setting. Asteroids,
 * harvesters, bullets, fighters and producers then override only what differs. Unit.show and
 * Sound.Play both divide world positions by View.WIDTH and View.HEIGHT, so one scale places units
 * on screen and their sounds in space. Sound.Init must run before Play; until then, or when no
 * device opens, source stays 0 and Play does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Sytavia.CSpaceEngine;
using Sytavia.CSpaceEngine.FixedArithmetic;
using Sytavia.MathStuff;
using Sytavia.OAL;
using Sytavia.OGL;

namespace Example
{
	/// <summary>
	/// The view: world coordinates from -WIDTH to WIDTH and -HEIGHT to HEIGHT fill the window.
	/// </summary>
	static class View
	{
		/// <summary>
		/// A world x of 150 maps to the right edge at 1 and a y of 110 to the edge at 1.
		/// </summary>
		public const float WIDTH = 150, HEIGHT = 110;
	}

	/// <summary>
	/// One beep through OpenAL for every selection sound; silent when no device opens.
	/// </summary>
	static class Sound
	{
		/// <summary>
		/// Zero until Init has made a source; Play checks it.
		/// </summary>
		static uint source;
		static IntPtr device, context;

		public static void Init()
		{
			// A zero name asks OpenAL for the default device.
			device = OpenALLibrary.alcOpenDevice( IntPtr.Zero );
			if ( device == IntPtr.Zero )
				return;
			context = OpenALLibrary.alcCreateContext( device, IntPtr.Zero );
			OpenALLibrary.alcMakeContextCurrent( context );
			OpenALLibrary.alutInitWithoutContext( IntPtr.Zero, IntPtr.Zero );
			// A tenth of a second of 8-bit 8 kHz square wave, as a WAV file in memory.
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter( ms );
			w.Write( 0x46464952 ); w.Write( 36 + 800 ); w.Write( 0x45564157 ); w.Write( 0x20746D66 );
			w.Write( 16 ); w.Write( ( short )1 ); w.Write( ( short )1 ); w.Write( 8000 ); w.Write( 8000 );
			w.Write( ( short )1 ); w.Write( ( short )8 ); w.Write( 0x61746164 ); w.Write( 800 );
			// The level flips every 8 samples, so one cycle is 16 samples; at the 8 kHz of the
			// comment above that is a 500 Hz tone.
			for ( int i = 0; i < 800; i++ )
				w.Write( ( byte )( i / 8 % 2 == 0 ? 200 : 56 ) );
			byte[] wav = ms.ToArray();
			// Pinned so the array's address stays fixed while alutCreateBufferFromFileImage reads
			// it.
			GCHandle pin = GCHandle.Alloc( wav, GCHandleType.Pinned );
			uint buffer = OpenALLibrary.alutCreateBufferFromFileImage( pin.AddrOfPinnedObject(), ( uint )wav.Length );
			pin.Free();
			uint[] sources = new uint[ 1 ];
			OpenALLibrary.alGenSources( 1, sources );
			source = sources[ 0 ];
			// Every Play replays this one source, so a new beep restarts a playing one instead of
			// overlapping it.
			OpenALLibrary.alSourcei( source, OpenALLibrary.AL_BUFFER, ( int )buffer );
		}

		public static void Close()
		{
			if ( device == IntPtr.Zero )
				return;
			// The context is made not current before it is destroyed.
			OpenALLibrary.alcMakeContextCurrent( IntPtr.Zero );
			OpenALLibrary.alcDestroyContext( context );
			OpenALLibrary.alcCloseDevice( device );
		}

		public static void Play( double x, double y )
		{
			if ( source == 0 )
				return;
			// Uses the same scale as the view: a world point (75, -55) sits at (0.5, -0.5).
			OpenALLibrary.alSource3f( source, OpenALLibrary.AL_POSITION, ( float )x / View.WIDTH, ( float )y / View.HEIGHT, 0 );
			OpenALLibrary.alSourcePlay( source );
		}
	}

	class Player : PlayerBase
	{
		public Player( string name, Vector3D color, bool computer, int team ) : base( name, color, !computer, computer, false, team ) { }

		public override void showUI( TextDrawFunc td, object userData )
		{
			// The text is placed in y-up view units, near the top-left once GameForm negates y.
			td( "Resources " + getResources(), -0.95f, 0.9f, userData );
		}

		public override void updateGUI( object updateGUIData ) { }
		protected override void onAttack() { }
		protected override void onDefate() { }
	}

	/// <summary>
	/// A unit drawn as a square in its owner's colour; the types below change what they need.
	/// </summary>
	abstract class Unit : UnitBase
	{
		/// <summary>
		/// The doubles become Fixed through VectorFixed's constructor, with z fixed at 0.
		/// </summary>
		protected Unit( double x, double y, PlayerBase owner ) : base( new VectorFixed( x, y, 0 ), 0, false, owner, null ) { }

		public override void show( bool asSelected )
		{
			Vector3D c = owner.getColor();
			// The view runs y downward, like the text of TextureFont.
			float x = ( float )( double )position.x / View.WIDTH, y = -( float )( double )position.y / View.HEIGHT;
			float w = ( float )( double )size / View.WIDTH, h = ( float )( double )size / View.HEIGHT;
			// Colour components from 0 to 1 become bytes: the human's (0.3, 0.6, 1) gives (76,
			// 153, 255).
			OpenGLLibrary.glColor4ub( ( byte )( c.x * 255 ), ( byte )( c.y * 255 ), ( byte )( c.z * 255 ), 255 );
			OpenGL.FillRectangle( x - w, y - h, x + w, y + h );
			// The frame is 1.5 times the half-size of the square on each side.
			if ( asSelected )
				OpenGL.DrawRectangle( System.Drawing.Color.White, x - w * 1.5f, y - h * 1.5f, x + w * 1.5f, y + h * 1.5f );
		}

		public override void emitSelectionSound() { Sound.Play( position.x, position.y ); }
		public override void emitSelectionSoundAt( Vector3D v ) { Sound.Play( v.x, v.y ); }
		public override void drawMyStats( PlayerBase.TextDrawFunc td, bool forOwner ) { }
		/// <summary>
		/// Defaults for every unit: no damage, no armour, no weapon, no trains and no harvesting,
		/// building or attacking; each subclass overrides only its differences.
		/// </summary>
		public override Fixed getDamage() { return 0; }
		public override Fixed getSize() { return 2; }
		public override Fixed getMaxHitPoints() { return 100; }
		public override Fixed getAcceleration() { return 5; }
		public override UnitBase getWeapon() { return null; }
		public override Fixed getCooldownTime() { return 0; }
		public override bool isDepositPlace() { return false; }
		public override bool isInternalBuilt() { return true; }
		public override bool isSelfDestructive() { return false; }
		public override bool canHarvest() { return false; }
		public override bool canBuild() { return false; }
		public override bool canAttack() { return false; }
		public override Fixed getFusionArmor() { return 0; }
		public override Fixed getOpticalArmor() { return 0; }
		public override Fixed getElectricArmor() { return 0; }
		public override Fixed getNormalArmor() { return 0; }
		public override Warehouse getStartingContent() { return null; }
		/// <summary>
		/// Two entries, one per Warehouse resource type.
		/// </summary>
		public override Fixed[] getCost() { return new Fixed[] { 50, 0 }; }
		public override bool isHarvestable() { return false; }
		public override Fixed getTurnSpeed() { return 4; }
		public override string getName() { return GetType().Name; }
		public override object getSound() { return null; }
		protected override List< ITrainable > getTrains() { return null; }
		public override Fixed getWorkRate() { return 0; }
		public override Fixed getCapacity() { return 0; }
		public override Fixed getRange() { return 0; }
		public override DamageType getDamageType() { return DamageType.NORMAL; }
		public override bool doesAimNeeded() { return false; }
		public override Fixed getLifetime() { return -1; }
		public override Fixed getProjectileSpeed() { return 0; }
		public override bool isAutoAttackable() { return true; }
		public override Fixed getLineOfSight() { return 40; }
		public override object getTexture() { return null; }
		public override Fixed getTrainingTime() { return 2; }
	}

	class Asteroid : Unit
	{
		public Asteroid( double x, double y, PlayerBase owner ) : base( x, y, owner ) { }
		public override Fixed getSize() { return 4; }
		public override Fixed getTurnSpeed() { return 0; }
		public override bool isHarvestable() { return true; }
		public override bool isAutoAttackable() { return false; }
		public override Fixed getLineOfSight() { return 0; }
		/// <summary>
		/// A balanced transfer of 20 from this full content would move 300 * 20 / 400 = 15 and 100
		/// * 20 / 400 = 5.
		/// </summary>
		public override Warehouse getStartingContent() { return new Warehouse( new Fixed[] { 300, 100 } ); }
	}

	class Harvester : Unit
	{
		public Harvester( double x, double y, PlayerBase owner ) : base( x, y, owner ) { }
		public override bool canHarvest() { return true; }
		public override Fixed getCapacity() { return 20; }
		public override Fixed getWorkRate() { return 10; }
	}

	class Bullet : Unit
	{
		/// <summary>
		/// Has no owner; it serves only as the shared weapon that fighters return.
		/// </summary>
		public Bullet() : base( 0, 0, null ) { }
		public override Fixed getSize() { return 0.5; }
		public override Fixed getDamage() { return 10; }
		public override bool isSelfDestructive() { return true; }
		public override Fixed getTurnSpeed() { return 0; }
		public override Fixed getLifetime() { return 2; }
		public override bool isAutoAttackable() { return false; }
		public override Fixed getLineOfSight() { return 0; }
	}

	class Fighter : Unit
	{
		/// <summary>
		/// Every fighter returns this single static instance from getWeapon.
		/// </summary>
		static readonly Bullet bullet = new Bullet();
		public Fighter( double x, double y, PlayerBase owner ) : base( x, y, owner ) { }
		public override bool canAttack() { return true; }
		public override UnitBase getWeapon() { return bullet; }
		/// <summary>
		/// Range 15, a shot each half time unit, and bullets at speed 30 that do 10 damage.
		/// </summary>
		public override Fixed getRange() { return 15; }
		public override Fixed getCooldownTime() { return 0.5; }
		public override Fixed getProjectileSpeed() { return 30; }
		public override Fixed[] getCost() { return new Fixed[] { 50, 50 }; }
	}

	class Producer : Unit
	{
		/// <summary>
		/// Built on the first call to getTrains and then shared by all producers; its ownerless
		/// entries are prototypes, listed harvester first and fighter second.
		/// </summary>
		static List< ITrainable > menu;
		public Producer( double x, double y, PlayerBase owner ) : base( x, y, owner ) { }
		public override Fixed getSize() { return 6; }
		public override Fixed getMaxHitPoints() { return 1000; }
		public override Fixed getTurnSpeed() { return 0; }
		/// <summary>
		/// The only unit type here that overrides this to true.
		/// </summary>
		public override bool isDepositPlace() { return true; }
		protected override List< ITrainable > getTrains()
		{
			return menu ?? ( menu = new List< ITrainable > { new Harvester( 0, 0, null ), new Fighter( 0, 0, null ) } );
		}
	}
}
