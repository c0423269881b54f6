/*
 * Checks the engine's deterministic building blocks without a world: Fixed arithmetic and math
 * functions against double, VectorFixed, the seeded DeterministicRandom, Warehouse transfers,
 * BijectiveDictionary, NetworkPacket and CommandStruct serialization with its count limits, and
 * UnitTreeNode text and cycle search. Packets are checked by serializing them and parsing them
 * back through RoundTrip, then comparing fields or re-serialized bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CSpaceEngine;
using Sytavia.CSpaceEngine;
using Sytavia.CSpaceEngine.FixedArithmetic;
using Sytavia.MathStuff;
using Xunit;

public class CoreTests
{
	[Fact]
	public void FixedArithmeticRoundsLikeIntegersAndSaturatesLikeDoubles()
	{
		Assert.Equal( 3.375, ( double )( ( Fixed )1.5 * 2.25 ) );
		// Division gives exactly -3.5, while the cast to int truncates -3.7 toward zero to -3, as
		// an int cast of a double does.
		Assert.Equal( -3.5, ( double )( ( Fixed )( -7 ) / 2 ) );
		Assert.Equal( -3, ( int )( Fixed )( -3.7 ) );
		Assert.Equal( 0.75, ( double )( ( Fixed )( long )3 / ( Fixed )( long )4 ) );
		Fixed big = 1000000;
		// Comparisons with the double infinities and double.MaxValue hold from both signs.
		Assert.True( big < double.PositiveInfinity && big < double.MaxValue && -big > double.NegativeInfinity );
		Assert.True( ( Fixed )double.MaxValue > ( Fixed )2147483647.0 - 1 );
		// Division by zero saturates to infinity for a nonzero numerator but gives 0 for 0 / 0.
		Assert.True( ( Fixed )1 / 0 == double.PositiveInfinity );
		Assert.Equal( 0, ( double )( Fixed.ZERO / 0 ) );
		// Squared distances on a map some thousands wide.
		VectorFixed v = new VectorFixed( 3000, -4000, 0 );
		// The dot product 3000 * 3000 + 4000 * 4000 = 25,000,000 comes out exact, and ~ gives the
		// length, 5000.
		Assert.Equal( 25000000, ( double )( v * v ) );
		Assert.Equal( 5000, ( double )~v, 6 );
		Assert.Equal( -2000, ( double )( v / 2 ).y );
		// Negation and scaling act on each component: (3000, -4000) becomes (-6000, 8000).
		Assert.Equal( new VectorFixed( -6000, 8000, 0 ), -v * 2 );
	}

	static void Near( double expected, double actual, double tolerance = 1e-7 )
	{
		// Passes when the absolute difference is below the tolerance, and puts both numbers in the
		// failure message.
		Assert.True( Math.Abs( expected - actual ) < tolerance, expected + " != " + actual );
	}

	[Fact]
	public void FixedFunctionsMatchTheirDoubleCounterparts()
	{
		// 38 samples from -7 to 6.69 in steps of 0.37, beyond plus and minus 2 pi, each within
		// 1e-7; pow is allowed 5e-7.
		for ( double x = -7; x <= 7; x += 0.37 )
		{
			Near( Math.Sin( x ), Fixed.sin( x ) );
			Near( Math.Cos( x ), Fixed.cos( x ) );
			Near( Math.Atan( x * 3 ), Fixed.atan( x * 3 ) );
			// The second argument, -x / 2 - 1, changes sign at x = -2, so atan2 is tried in three
			// quadrants: below -2, between -2 and 0, and above 0.
			Near( Math.Atan2( x, -x / 2 - 1 ), Fixed.atan2( x, -x / 2 - 1 ) );
			Near( Math.Sqrt( x * x * 100 ), Fixed.sqrt( x * x * 100 ) );
			Near( Math.Pow( 0.97, x * 3 ), Fixed.pow( 0.97, x * 3 ), 5e-7 );
		}
		Assert.Equal( Math.PI / 2, ( double )Fixed.atan2( 1, 0 ), 9 );
		Assert.Equal( -1, ( double )Fixed.sign( -0.001 ) );
		Assert.Equal( 2.5, ( double )Fixed.abs( -2.5 ) );
		VectorFixed r = new VectorFixed( 2, 0, 0 );
		// A quarter turn by PIPER2 takes (2, 0) to (0, 2).
		r.Rotate2D( Fixed.PIPER2 );
		Assert.Equal( 0, ( double )r.x, 7 );
		Assert.Equal( 2, ( double )r.y, 7 );
		// Converts to Vector3D and back again through the multiplication by 2.
		Vector3D d = r;
		VectorFixed back = d * 2;
		Assert.Equal( 4, ( double )back.y, 7 );
	}

	[Fact]
	public void TheSameSeedsGiveTheSameSequence()
	{
		DeterministicRandom.seed( 5, 9 );
		Fixed[] first = Enumerable.Range( 0, 20 ).Select( i => DeterministicRandom.nextFixed( 0, 360 ) ).ToArray();
		DeterministicRandom.seed( 5, 9 );
		Fixed[] again = Enumerable.Range( 0, 20 ).Select( i => DeterministicRandom.nextFixed( 0, 360 ) ).ToArray();
		DeterministicRandom.seed( 6, 9 );
		Fixed[] other = Enumerable.Range( 0, 20 ).Select( i => DeterministicRandom.nextFixed( 0, 360 ) ).ToArray();
		Assert.Equal( first, again );
		Assert.NotEqual( first, other );
		// All values lie in 0 to 360, and at least 16 of the 20 differ.
		Assert.All( first, f => Assert.InRange( ( double )f, 0, 360 ) );
		Assert.True( first.Distinct().Count() > 15 );
	}

	[Fact]
	public void WarehouseTransfersAreAllOrNothing()
	{
		Warehouse a = new Warehouse( new Fixed[] { 30, 10 } );
		Warehouse b = new Warehouse();
		// 31 exceeds the 30 held, so the whole transfer is refused.
		Assert.False( a.transferResources( b, new Fixed[] { 31, 0 } ) );
		Assert.Equal( "[30, 10]", a.ToString() );
		Assert.True( a.transferResources( b, new Fixed[] { 5, 5 } ) );
		// A null target takes the amount out of a without putting it anywhere, so a's first
		// resource drops from 25 to 20.
		Assert.True( a.transferResources( null, new Fixed[] { 5, 0 } ) );
		Assert.Equal( "[20, 5]", a.ToString() );
		Assert.Equal( "[5, 5]", b.ToString() );
		// A null amount is treated as enough and is transferred successfully.
		Assert.True( a.hasEnoughResources( null ) && a.transferResources( b, null ) );

		// Balanced: 5 split 4 to 1 like the 20 and 5 held.
		Assert.True( a.transferResourcesBallanced( b, 5 ) );
		Assert.Equal( "[16, 4]", a.ToString() );
		// 21 exceeds the 20 left, so this fails; b holds [9, 6] after the balanced transfer.
		Assert.False( a.transferResourcesBallanced( b, 21 ) );
		Assert.Equal( 20, ( double )a.getSumResources() );

		Warehouse copy = new Warehouse( a );
		a.transferAll( b );
		Assert.True( a.empty() );
		// b's [9, 6] plus a's [16, 4].
		Assert.Equal( "[25, 10]", b.ToString() );
		copy.transferAll( null );
		Assert.True( copy.empty() && new Warehouse( ( Warehouse )null ).empty() );
	}

	[Fact]
	public void ABijectiveDictionaryKeepsOnePairPerKeyAndValue()
	{
		BijectiveDictionary< string, int > d = new BijectiveDictionary< string, int >();
		// Giving value 1 to b drops the pair a-1, and giving b the value 2 drops b-1, so 1 ends up
		// with no key.
		d.setValue( "a", 1 );
		d.setValue( "b", 1 );
		d.setValue( "b", 2 );
		string key;
		Assert.False( d.TryGetKey( 1, out key ) );
		Assert.True( d.TryGetKey( 2, out key ) );
		Assert.Equal( "b", key );
	}

	static CommandStruct Command( int id )
	{
		// Fields vary with id, so two commands serialize differently.
		return new CommandStruct
		{
			actionType = UnitBase.Action.ATTACKING,
			eventAt = 40 + id,
			relatedPlayerId = 2,
			selectedUnitIds = new[] { id, id + 1 },
			target = new VectorFixed( 1.25, -3, 0.5 ),
			targetUnitId = 9
		};
	}

	static NetworkPacket RoundTrip( NetworkPacket np )
	{
		return new NetworkPacket( np.serialize() );
	}

	[Fact]
	public void EveryPacketTypeParsesBack()
	{
		Assert.Equal( "hi", RoundTrip( new NetworkPacket { type = NetworkPacket.PacketType.CHAT_MSG, chatMessage = "hi" } ).chatMessage );
		NetworkPacket intro = RoundTrip( new NetworkPacket { type = NetworkPacket.PacketType.INTRODUCTION, chatMessage = "me", myVersion = 7 } );
		Assert.Equal( "me7", intro.chatMessage + intro.myVersion );
		NetworkPacket mismatch = RoundTrip( new NetworkPacket { type = NetworkPacket.PacketType.VERSION_MISMATCH, myVersion = 3, version = 4 } );
		Assert.Equal( 34, mismatch.myVersion * 10 + mismatch.version );
		// seed1 of 4,000,000,000 is above int.MaxValue, so this checks that the seeds keep
		// unsigned values.
		NetworkPacket setup = RoundTrip( new NetworkPacket { type = NetworkPacket.PacketType.SETUPGAME, gameSetupInfo = new NetworkPacket.GameSetupInfo { mapSize = 900, seed1 = 4000000000, seed2 = 2, meteorCount = 5, unitCount = 6 } } );
		Assert.Equal( new object[] { 900, 4000000000u, 2u, 5, 6 }, new object[] { setup.gameSetupInfo.mapSize, setup.gameSetupInfo.seed1, setup.gameSetupInfo.seed2, setup.gameSetupInfo.meteorCount, setup.gameSetupInfo.unitCount } );
		NetworkPacket info = RoundTrip( new NetworkPacket { type = NetworkPacket.PacketType.PLAYER_INFO, players = new[] { new NetworkPacket.PlayerDescriptor { playerName = "p", playerTeam = 3, playerId = 8, red = 255, green = 1, blue = 2, playerType = 4 } } } );
		NetworkPacket.PlayerDescriptor p = info.players.Single();
		Assert.Equal( "p 3 8 255 1 2 4", string.Join( " ", p.playerName, p.playerTeam, p.playerId, p.red, p.green, p.blue, p.playerType ) );

		NetworkPacket commands = RoundTrip( new NetworkPacket
		{
			type = NetworkPacket.PacketType.COMMANDS,
			commands = new NetworkPacket.IssuedCommandsStruct { frame = 12, latencySetting = 5, commands = new[] { Command( 1 ), Command( 5 ) } }
		} );
		Assert.Equal( 12, commands.commands.frame );
		Assert.Equal( 5, commands.commands.latencySetting );
		// Compared by their re-serialized bytes, so every field has to come back.
		Assert.Equal( new[] { Command( 1 ).serialize(), Command( 5 ).serialize() }, commands.commands.commands.Select( c => c.serialize() ).ToArray() );
		CommandStruct back = commands.commands.commands[ 1 ];
		Assert.Equal( new[] { 5, 6 }, back.selectedUnitIds );
		Assert.Equal( new VectorFixed( 1.25, -3, 0.5 ), back.target );
		Assert.Equal( 45, back.eventAt );
	}

	[Fact]
	public void ANegativeOrTooLargeCountIsRefused()
	{
		foreach ( int count in new[] { -1, 1000 } )
			foreach ( NetworkPacket.PacketType type in new[] { NetworkPacket.PacketType.PLAYER_INFO, NetworkPacket.PacketType.COMMANDS } )
			{
				MemoryStream ms = new MemoryStream();
				BinaryWriter bw = new BinaryWriter( ms );
				// Builds a packet by hand: the type, then for COMMANDS a frame of 1 and a latency
				// of 3, then the count under test.
				bw.Write( ( int )type );
				if ( type == NetworkPacket.PacketType.COMMANDS )
				{
					bw.Write( 1 );
					bw.Write( 3 );
				}
				bw.Write( count );
				// The 100 zero bytes give the parser data after the count, so the count itself can
				// be read.
				bw.Write( new byte[ 100 ] );
				Assert.Throws< InvalidDataException >( () => new NetworkPacket( ms.ToArray() ) );
			}
		byte[] command = Command( 1 ).serialize();
		// Puts 100000 into the int at byte offset 12 of a serialized command, which the parser
		// refuses.
		BitConverter.GetBytes( 100000 ).CopyTo( command, 12 );
		Assert.Throws< InvalidDataException >( () => new CommandStruct( new MemoryStream( command ) ) );
	}

	[Fact]
	public void ATechTreeNodeTellsItsPrerequisitesAndFindsCycles()
	{
		UnitTreeNode fighter = new UnitTreeNode
		{
			unit = new Fighter( TestUnit.At( 0, 0 ), null ),
			wayOfCreation = CreationInfo.BY_TRAIN | CreationInfo.BY_BUILD,
			properties = UnitProperty.ATTACKER,
			hasSomeUnitsOfThisType = true
		};
		fighter.prerequisitments.Add( new Armory() );
		string text = fighter.ToString();
		// The text starts with the unit's name and its cost [0, 50], and it lists the prerequisite
		// and the properties.
		Assert.StartsWith( "+ Fighter [0, 50]", text );
		Assert.Contains( "Armory", text );
		Assert.Contains( "ATTACKER", text );
		Assert.Contains( "sehogy", new UnitTreeNode { unit = new Armory() }.ToString() );

		UnitTreeNode depot = new UnitTreeNode { unit = new Depot( TestUnit.At( 0, 0 ), null ) };
		UnitTreeNode drone = new UnitTreeNode { unit = new Drone( TestUnit.At( 0, 0 ), null ) };
		depot.childNodes.Add( drone );
		Assert.False( depot.containsItself() );
		drone.childNodes.Add( fighter );
		// The only way back to depot runs through a copy made by the UnitTreeNode(depot)
		// constructor, and containsItself still finds it.
		fighter.childNodes.Add( new UnitTreeNode( depot ) );
		Assert.True( depot.containsItself() );
	}
}
