/*
 * Provides the fixtures behind the engine tests: a player that exposes its unit lists and counts
 * attack and defeat callbacks, a unit base with inert defaults, unit types that each change a few
 * defaults, and two researches. World creates an RTSEngineBase, adds the neutral, me and enemy
 * players and any extra ones in that order, then starts a 1000 wide game with fixed seeds. Tests
 * add units through Add, queue commands through Order and Train, and advance with Tick or Until.
 * Drone and Depot fill prototype slots from their static constructors.
 */
using System;
using System.Collections.Generic;
using Sytavia.CSpaceEngine;
using Sytavia.CSpaceEngine.FixedArithmetic;
using Sytavia.MathStuff;

// Small unit types, researches and players, as a game defines them. Every getter returns its
// type's constant: UnitBase's constructor reads them before a subclass constructor runs.

public class TestPlayer : PlayerBase
{
	/// <summary>
	/// Incremented by onAttack and onDefate, so tests can see those callbacks fire.
	/// </summary>
	public int attacks, defeats;

	public TestPlayer( string name, int team, bool human = true, bool computer = false )
		: base( name, new Vector3D { x = 1 }, human, computer, false, team )
	{
		defateRefreshInterval = 0;
		scoreRefreshInterval = 0;
	}

	/// <summary>
	/// A player of a network game, with the id that every machine gives it.
	/// </summary>
	public TestPlayer( string name, int team, bool human, int id )
		: base( name, new Vector3D { x = 1 }, human, false, !human, team, id )
	{
	}

	/// <summary>
	/// These expose the protected selectedUnits and units lists themselves, so changes made through
	/// them reach the player.
	/// </summary>
	public List< UnitBase > selected { get { return selectedUnits; } }
	public List< UnitBase > owned { get { return units; } }
	public void stopSelected() { stopSelectedUnits(); }

	public override void showUI( TextDrawFunc td, object userData ) { }
	public override void updateGUI( object updateGUIData ) { }
	protected internal override void onAttack() { attacks++; }
	protected override void onDefate() { defeats++; }
}

public abstract class TestUnit : UnitBase
{
	/// <summary>
	/// Only position and owner are passed on; the other base arguments are the same for every test
	/// unit.
	/// </summary>
	protected TestUnit( VectorFixed p, PlayerBase o ) : base( p, 0, false, o, null ) { }

	/// <summary>
	/// Builds a point in the z = 0 plane.
	/// </summary>
	public static VectorFixed At( double x, double y ) { return new VectorFixed( x, y, 0 ); }
	public Fixed cachedDamage { get { return damage; } }
	public Fixed cachedSize { get { return size; } }
	/// <summary>
	/// Reads and writes the protected impulse, so tests can set a unit moving.
	/// </summary>
	public VectorFixed velocity { get { return impulse; } set { impulse = value; } }
	/// <summary>
	/// Counted by both selection sound overrides.
	/// </summary>
	public int sounds;

	public override void show( bool asSelected ) { }
	public override Fixed getDamage() { return 0; }
	public override Fixed getSize() { return 1; }
	public override Fixed getMaxHitPoints() { return 100; }
	public override Fixed getAcceleration() { return 4; }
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
	/// 50 of the first resource unless a subclass overrides it.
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
	/// <summary>
	/// Bullet and Flare override this with 2 and 1.
	/// </summary>
	public override Fixed getLifetime() { return -1; }
	public override Fixed getProjectileSpeed() { return 0; }
	public override bool isAutoAttackable() { return true; }
	public override Fixed getLineOfSight() { return 15; }
	public override object getTexture() { return null; }
	public override Fixed getTrainingTime() { return 1; }
	public override void emitSelectionSound() { sounds++; }
	public override void drawMyStats( PlayerBase.TextDrawFunc td, bool forOwner ) { }
	public override void emitSelectionSoundAt( Vector3D vector3D ) { sounds++; }
}

/// <summary>A neutral asteroid holding 40 resources.</summary>
public class Rock : TestUnit
{
	public Rock( VectorFixed p, PlayerBase o ) : base( p, o ) { }
	public override Fixed getSize() { return 2; }
	public override Fixed getTurnSpeed() { return 0; }
	public override Fixed getAcceleration() { return 0; }
	public override bool isHarvestable() { return true; }
	public override bool isAutoAttackable() { return false; }
	public override Fixed getLineOfSight() { return 0; }
	/// <summary>
	/// 30 + 10 = 40 resources; the AI test places four rocks, 160 in all.
	/// </summary>
	public override Warehouse getStartingContent() { return new Warehouse( new Fixed[] { 30, 10 } ); }
}

/// <summary>A harvester that also builds depots and repairs.</summary>
public class Drone : TestUnit
{
	static List< ITrainable > menu;
	/// <summary>
	/// Runs before Drone is first used and fills slot 1 of prototypes with an ownerless drone.
	/// </summary>
	static Drone() { prototypes[ 1 ] = new Drone( VectorFixed.NULL, null ); }
	/// <summary>
	/// Built on the first call and then reused, so every drone returns the same list, which holds
	/// one Depot.
	/// </summary>
	protected override List< ITrainable > getTrains() { return menu ?? ( menu = new List< ITrainable > { new Depot( VectorFixed.NULL, null ) } ); }
	public Drone( VectorFixed p, PlayerBase o ) : base( p, o ) { }
	public override bool canHarvest() { return true; }
	public override bool canBuild() { return true; }
	public override Fixed getCapacity() { return 10; }
	public override Fixed getWorkRate() { return 5; }
}

/// <summary>A producer and deposit place, placed by builders.</summary>
public class Depot : TestUnit
{
	/// <summary>
	/// Fills slot 2 of prototypes with an ownerless depot.
	/// </summary>
	static Depot() { prototypes[ 2 ] = new Depot( VectorFixed.NULL, null ); }
	/// <summary>
	/// Index 0 trains drones and index 1 researches Armory; World.Train selects by this index, and
	/// the AI test appends at index 2 and removes it afterwards.
	/// </summary>
	public static readonly List< ITrainable > menu = new List< ITrainable > { new Drone( VectorFixed.NULL, null ), new Armory() };
	public Depot( VectorFixed p, PlayerBase o ) : base( p, o ) { }
	public override Fixed getSize() { return 3; }
	public override Fixed getMaxHitPoints() { return 500; }
	public override Fixed getTurnSpeed() { return 0; }
	public override Fixed getAcceleration() { return 0; }
	public override bool isDepositPlace() { return true; }
	public override bool isInternalBuilt() { return false; }
	public override Fixed getTrainingTime() { return 2; }
	public override Fixed[] getCost() { return new Fixed[] { 100, 100 }; }
	protected override List< ITrainable > getTrains() { return menu; }
}

/// <summary>A projectile: flies straight and hits for 10.</summary>
public class Bullet : TestUnit
{
	public Bullet( VectorFixed p, PlayerBase o ) : base( p, o ) { }
	public override Fixed getSize() { return 0.3; }
	public override Fixed getDamage() { return 10; }
	public override bool isSelfDestructive() { return true; }
	public override Fixed getTurnSpeed() { return 0; }
	public override Fixed getAcceleration() { return 0; }
	public override Fixed getLifetime() { return 2; }
	public override bool isAutoAttackable() { return false; }
	public override Fixed getLineOfSight() { return 0; }
	public override Fixed[] getCost() { return null; }
}

public class Fighter : TestUnit
{
	/// <summary>
	/// One shared projectile instance serves as the weapon of every fighter.
	/// </summary>
	static readonly Bullet bullet = new Bullet( VectorFixed.NULL, null );
	public Fighter( VectorFixed p, PlayerBase o ) : base( p, o ) { }
	public override bool canAttack() { return true; }
	public override UnitBase getWeapon() { return bullet; }
	public override Fixed getRange() { return 8; }
	public override Fixed getCooldownTime() { return 0.4; }
	public override Fixed getProjectileSpeed() { return 20; }
	public override Fixed[] getCost() { return new Fixed[] { 0, 50 }; }
}

/// <summary>A target with 30 hit points.</summary>
public class Dummy : TestUnit
{
	public Dummy( VectorFixed p, PlayerBase o ) : base( p, o ) { }
	/// <summary>
	/// Three times the 10 damage of a Bullet.
	/// </summary>
	public override Fixed getMaxHitPoints() { return 30; }
	public override Fixed getLineOfSight() { return 0; }
}

public class ArmoredDummy : Dummy
{
	public ArmoredDummy( VectorFixed p, PlayerBase o ) : base( p, o ) { }
	/// <summary>
	/// Normal armour of 10, equal to a Bullet's 10 normal damage.
	/// </summary>
	public override Fixed getNormalArmor() { return 10; }
}

/// <summary>Gives fighters 5 damage, drones a starting load of 5 and lets depots train fighters.</summary>
public class Armory : Research
{
	public override object getTexture() { return null; }
	public override Fixed getTrainingTime() { return 1; }
	public override string getName() { return "Armory"; }
	public override Fixed[] getCost() { return new Fixed[] { 0, 100 }; }
	public override Dictionary< Type, Upgrade > getUpgrades()
	{
		// A new dictionary on each call, keyed by the upgraded unit type; the Depot entry's
		// newStuff makes Fighter a child of Depot in the tech tree test, with Armory as its
		// prerequisite.
		return new Dictionary< Type, Upgrade >
		{
			{ typeof( Fighter ), new Upgrade { damageBonus = 5 } },
			{ typeof( Drone ), new Upgrade { startingContentModification = new Warehouse( new Fixed[] { 5, 0 } ) } },
			{ typeof( Depot ), new Upgrade { newStuff = new List< ITrainable > { new Fighter( VectorFixed.NULL, null ) } } },
		};
	}
}

/// <summary>One upgrade for fighters: 10 cheaper, 15 more sight, 0.4 quicker to train, 1 larger.</summary>
public class Optics : Research
{
	public override object getTexture() { return null; }
	public override Fixed getTrainingTime() { return 1; }
	public override string getName() { return "Optics"; }
	public override Fixed[] getCost() { return new Fixed[] { 0, 100 }; }
	public override Dictionary< Type, Upgrade > getUpgrades()
	{
		return new Dictionary< Type, Upgrade >
		{
			{ typeof( Fighter ), new Upgrade { costModification = new Fixed[] { 0, -10 }, lineOfSightBonus = 15, trainingTimeBonus = -0.4, sizeBonus = 1 } },
		};
	}
}

/// <summary>Trains fighters and researches Optics.</summary>
public class Lab : TestUnit
{
	/// <summary>
	/// Index 0 trains fighters and index 1 researches Optics; these are the indexes that
	/// World.Train takes.
	/// </summary>
	static readonly List< ITrainable > menu = new List< ITrainable > { new Fighter( VectorFixed.NULL, null ), new Optics() };
	public Lab( VectorFixed p, PlayerBase o ) : base( p, o ) { }
	public override Fixed getTurnSpeed() { return 0; }
	public override Fixed getAcceleration() { return 0; }
	protected override List< ITrainable > getTrains() { return menu; }
}

/// <summary>An engine with a neutral player and two players, started on a 1000 wide map.</summary>
public class World
{
	/// <summary>
	/// Field initializers run before the constructor body, so all three players exist when they are
	/// added.
	/// </summary>
	public readonly RTSEngineBase engine = new RTSEngineBase();
	public readonly TestPlayer neutral = new TestPlayer( "neutral", -1, false );
	public readonly TestPlayer me = new TestPlayer( "me", 1 );
	public readonly TestPlayer enemy = new TestPlayer( "enemy", 2, false );

	public World( params PlayerBase[] more )
	{
		engine.addPlayer( neutral );
		engine.addPlayer( me );
		engine.addPlayer( enemy );
		foreach ( PlayerBase p in more )
			engine.addPlayer( p );
		// Every World passes the same map size, 1000, and the same seeds, 7 and 11.
		engine.startGame( new NetworkPacket.GameSetupInfo { mapSize = 1000, seed1 = 7, seed2 = 11 } );
	}

	public T Add< T >( T u ) where T : UnitBase
	{
		// The unit's owner registers it, so the unit has to have an owner.
		u.getOwner().addUnit( u );
		// Returns the argument with its own type, so callers keep a Depot or Fighter reference.
		return u;
	}

	public void Tick( int n )
	{
		for ( int i = 0; i < n; i++ )
			engine.tick();
	}

	/// <summary>
	/// Ticks until done says so, at most max ticks.
	/// </summary>
	public bool Until( Func< bool > done, int max = 3000 )
	{
		// Checks done before each tick and once more after the loop, so the result reflects the
		// last tick; a condition that is already true costs no tick.
		for ( int i = 0; i < max && !done(); i++ )
			engine.tick();
		return done();
	}

	public void Order( UnitBase.Action action, UnitBase unit, UnitBase target, double x = 0, double y = 0 )
	{
		// A null target sends -1 as the unit id and the point (x, y); otherwise it sends the
		// target's id and current position. Either way, the command belongs to the unit's owner.
		engine.addToPending( new CommandStruct
		{
			actionType = action,
			selectedUnitIds = new[] { unit.getId() },
			targetUnitId = target == null ? -1 : target.getId(),
			target = target == null ? TestUnit.At( x, y ) : target.getPosition(),
			relatedPlayerId = unit.getOwner().getId()
		} );
	}

	public void Train( UnitBase producer, int index, UnitBase.Action action = UnitBase.Action.ADDTOTRAINING )
	{
		// The menu index travels in targetUnitId, and the action defaults to adding to training.
		engine.addToPending( new CommandStruct { actionType = action, selectedUnitIds = new[] { producer.getId() }, targetUnitId = index } );
	}

	public static double Distance( UnitBase a, VectorFixed b )
	{
		// ~ of the difference vector is its length, for example 5000 for an offset of (3000,
		// -4000).
		return ~( a.getPosition() - b );
	}
}

/// <summary>A finished unit with 10 of its 100 hit points left.</summary>
public class Wreck : TestUnit
{
	/// <summary>
	/// The assignment runs after UnitBase's constructor, so it replaces whatever that constructor
	/// set and leaves 10 of the 100 from getMaxHitPoints.
	/// </summary>
	public Wreck( VectorFixed p, PlayerBase o ) : base( p, o ) { hitPoints = 10; }
	public override Fixed getTrainingTime() { return 2; }
	public override Fixed[] getCost() { return new Fixed[] { 100, 100 }; }
}

/// <summary>Lives one unit of time: 25 ticks.</summary>
public class Flare : TestUnit
{
	public Flare( VectorFixed p, PlayerBase o ) : base( p, o ) { }
	public override Fixed getLifetime() { return 1; }
}
