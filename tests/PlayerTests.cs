/*
 * Checks the player-side paths: selection by rectangle, group and type, stop and self-destruct,
 * issueCommand's choice of action and target, line of sight, score and defeat, lifetime, and the
 * map edge. Orders from the player take effect only after the engine ticks.
 */
using System.Linq;
using Sytavia.CSpaceEngine;
using Sytavia.CSpaceEngine.FixedArithmetic;
using Sytavia.MathStuff;
using Xunit;
using static TestUnit;

public class PlayerTests
{
	static Vector3D V( double x, double y )
	{
		return new Vector3D { x = x, y = y };
	}

	/// <summary>
	/// A unit ends up selected exactly when it lies inside the area, so any earlier selection is
	/// replaced.
	/// </summary>
	static bool Replace( bool inside, bool selected )
	{
		return inside;
	}

	[Fact]
	public void RectanglesGroupsAndSameTypeSelect()
	{
		World w = new World();
		Drone a = w.Add( new Drone( At( 0, 0 ), w.me ) );
		Drone b = w.Add( new Drone( At( 10, 10 ), w.me ) );
		Fighter f = w.Add( new Fighter( At( 5, 5 ), w.me ) );
		Drone far = w.Add( new Drone( At( 50, 50 ), w.me ) );
		// The corners are given high one first, so the selection must not depend on corner order.
		// The sound counts expect one sound for the two drones together and one for the fighter.
		w.me.selectUnits( V( 12, 12 ), V( -2, -2 ), Replace );
		Assert.Equal( new UnitBase[] { a, b, f }, w.me.selected );
		Assert.Equal( 1, a.sounds + b.sounds );
		Assert.Equal( 1, f.sounds );

		// Group 3 stores a, b and f. Selecting far and then recalling the group brings the three
		// back.
		w.me.associateGroup( 3 );
		w.me.selectUnits( V( 49, 49 ), V( 51, 51 ), Replace );
		Assert.Equal( new UnitBase[] { far }, w.me.selected );
		w.me.selectGroup( 3, Replace );
		Assert.Equal( new UnitBase[] { a, b, f }, w.me.selected );

		// The point (10, 10) is drone b, so every drone inside the wide area is selected and the
		// fighter is not.
		w.me.selectSameTypeInArea( V( -1, -1 ), V( 60, 60 ), V( 10, 10 ), Replace );
		Assert.Equal( new UnitBase[] { a, b, far }, w.me.selected );
	}

	[Fact]
	public void StopAndSelfDestructGoThroughTheEngine()
	{
		World w = new World();
		Drone a = w.Add( new Drone( At( 0, 0 ), w.me ) );
		Drone b = w.Add( new Drone( At( 0, 5 ), w.me ) );
		w.me.selectUnits( V( -1, -1 ), V( 1, 1 ), Replace );
		w.Order( UnitBase.Action.MOVING, a, null, 100, 0 );
		// After 30 ticks toward (100, 0), stopSelected halts a. Over a later 100-tick window it
		// must move less than 0.01 and stay short of x = 50.
		w.Tick( 30 );
		w.me.stopSelected();
		w.Tick( 60 );
		VectorFixed stopped = a.getPosition();
		w.Tick( 100 );
		Assert.True( World.Distance( a, stopped ) < 0.01 && a.getPosition().x < 50 );

		w.me.selectUnits( V( -1, 4 ), V( 1, 6 ), Replace );
		// Self-destruct is queued: b stays alive until the next tick runs the engine.
		w.me.deleteOneSelected();
		Assert.False( b.isDead() );
		w.Tick( 1 );
		Assert.True( b.isDead() );
		Assert.DoesNotContain( b, w.me.owned );
	}

	[Fact]
	public void IssueCommandChoosesTheTargetAndTheAction()
	{
		World w = new World();
		Drone d = w.Add( new Drone( At( 0, 0 ), w.me ) );
		Fighter f = w.Add( new Fighter( At( 2, 0 ), w.me ) );
		Rock rock = w.Add( new Rock( At( 10, 0 ), w.neutral ) );
		Dummy enemy = w.Add( new Dummy( At( 10, 0.5 ), w.enemy ) );
		Depot depot = w.Add( new Depot( At( -10, 0 ), w.me ) );
		Wreck wreck = w.Add( new Wreck( At( 0, 10 ), w.me ) );
		w.Tick( 1 );
		w.me.selectUnits( V( -3, -3 ), V( 3, 3 ), Replace );

		// An enemy before the asteroid under it: the fighter attacks, the drone only moves.
		PlayerBase.IssueCommandStruct ics = w.me.issueCommand( V( 10, 0.5 ) ).Value;
		Assert.Equal( UnitBase.Action.ATTACKING, ics.action );
		Assert.Equal( new[] { UnitBase.Action.MOVING, UnitBase.Action.ATTACKING }, ics.commandStructs.Select( c => c.actionType ).OrderBy( a => a ).ToArray() );
		// Every command names the enemy as its target, whatever the unit's action.
		Assert.All( ics.commandStructs, c => Assert.Equal( enemy.getId(), c.targetUnitId ) );
		enemy.kill();
		// Two ticks after the kill, the same click lands on the asteroid.
		w.Tick( 2 );

		ics = w.me.issueCommand( V( 10, 0.5 ) ).Value;
		Assert.Equal( UnitBase.Action.GATHER, ics.action );
		Assert.Equal( rock.getId(), ics.commandStructs[ 0 ].targetUnitId );
		foreach ( CommandStruct cs in ics.commandStructs )
			w.engine.addToPending( cs );
		Assert.True( w.Until( d.hasResources, 400 ) );

		ics = w.me.issueCommand( V( -10, 0 ) ).Value;
		Assert.Equal( UnitBase.Action.RETURN, ics.action );
		Assert.Equal( depot.getId(), ics.commandStructs[ 0 ].targetUnitId );

		ics = w.me.issueCommand( V( 0, 10 ) ).Value;
		// A click on the player's own wreck picks BUILD.
		Assert.Equal( UnitBase.Action.BUILD, ics.action );
		ics = w.me.issueCommand( V( 40, 40 ) ).Value;
		Assert.Equal( UnitBase.Action.MOVING, ics.action );
		// Open space gives MOVING with no target unit, which is −1.
		Assert.Equal( -1, ics.commandStructs[ 0 ].targetUnitId );
		// The enemy has selected nothing here, so issueCommand yields null.
		Assert.Null( w.enemy.issueCommand( V( 0, 0 ) ) );
	}

	[Fact]
	public void UnitsSeeInTheirLineOfSightAndAttackEnemiesInRange()
	{
		World w = new World();
		Fighter f = w.Add( new Fighter( At( 0, 0 ), w.me ) );
		Dummy near = w.Add( new Dummy( At( 7, 0 ), w.enemy ) );
		Dummy far = w.Add( new Dummy( At( 0, 14 ), w.enemy ) );
		Dummy hidden = w.Add( new Dummy( At( 0, -16 ), w.enemy ) );
		w.Tick( 1 );
		// Seen from the fighter at the origin, dummies at 7 and 14 are in sight and the one at 16
		// is not. The dummies do not see the fighter.
		Assert.True( w.me.isUnitVisible( near ) );
		Assert.True( w.me.isUnitVisible( far ) );
		Assert.False( w.me.isUnitVisible( hidden ) );
		Assert.False( w.enemy.isUnitVisible( f ) );
		// Only near is attacked. far is seen but never hit, so it keeps its 30 hit points, as does
		// hidden.
		Assert.True( w.Until( near.isDead, 300 ) );
		Assert.Equal( 30, ( double )far.getHitPoints() );
		Assert.Equal( 30, ( double )hidden.getHitPoints() );
	}

	[Fact]
	public void ScoreCountsResourcesAndFinishedUnitsAndAPlayerWithoutUnitsIsDefeated()
	{
		World w = new World();
		Depot depot = w.Add( new Depot( At( 0, 0 ), w.me ) );
		Drone d = w.Add( new Drone( At( 5, 0 ), w.me ) );
		Depot site = w.Add( new Depot( At( 20, 0 ), w.me ) );
		site.makeBuildPlace();
		// 2000 in resources, plus 200 for the finished depot and 50 for the drone. The build site
		// adds nothing.
		Assert.Equal( 2000 + 200 + 50, ( double )w.me.getScore( true ) );

		w.Tick( 1 );
		Assert.False( w.me.isDefated( true ) );
		depot.kill();
		d.kill();
		w.Tick( 2 );
		// With both finished units dead the player is defeated. The defeat is counted once, and
		// two more ticks leave the count at 1.
		Assert.True( w.me.isDefated( true ) );
		Assert.Equal( 1, w.me.defeats );
		w.Tick( 2 );
		Assert.Equal( 1, w.me.defeats );
	}

	[Fact]
	public void AUnitDiesAfterItsLifetimeAndTheMapEdgeHoldsUnits()
	{
		World w = new World();
		Flare flare = w.Add( new Flare( At( 0, 0 ), w.me ) );
		Drone outside = w.Add( new Drone( At( 1200, 0 ), w.me ) );
		Rock drifting = w.Add( new Rock( At( 0, -1100 ), w.neutral ) );
		w.Tick( 24 );
		Assert.False( flare.isDead() );
		// A drone placed 1200 out ends with a position length of 1000, held on the edge.
		Assert.Equal( 1000, ( double )~outside.getPosition(), 3 );
		Assert.True( drifting.isDead(), "a unit that can't turn is lost outside" );
		// The flare lives past 24 ticks and is dead by 26.
		w.Tick( 2 );
		Assert.True( flare.isDead() );
	}
}
