/*
 * Drives a World through ticks to check movement, combat, armor and harvesting. Each test adds
 * units with Add, gives orders with Order or Train, advances time with Tick or Until, and then
 * asserts positions, hit points and resources.
 */
using System;
using System.Linq;
using Sytavia.CSpaceEngine;
using Sytavia.CSpaceEngine.FixedArithmetic;
using Xunit;
using static TestUnit;

public class EngineTests
{
	[Fact]
	public void AUnitOrderedToAPointGetsThereAndStops()
	{
		World w = new World();
		Drone d = w.Add( new Drone( At( 0, 0 ), w.me ) );
		w.Order( UnitBase.Action.MOVING, d, null, 30, 20 );
		// The drone gets 400 ticks to reach (30, 20). The next 50 ticks check that it holds within
		// 0.05 of where it stopped rather than passing through.
		w.Tick( 400 );
		Assert.True( World.Distance( d, At( 30, 20 ) ) < 1, "left at " + World.Distance( d, At( 30, 20 ) ) );
		VectorFixed p = d.getPosition();
		w.Tick( 50 );
		Assert.True( World.Distance( d, p ) < 0.05 );
		// Drifting away from a near target, it brakes instead of speeding on.
		Drone e = w.Add( new Drone( At( 50, 0 ), w.me ) );
		w.Order( UnitBase.Action.MOVING, e, null, 51, 0 );
		// The velocity is set after the order, so the unit starts drifting away from a target one
		// unit ahead. Its speed is √(16 + 0.09) ≈ 4.01, which ~ returns, and one tick must bring
		// it below 4.
		e.velocity = new VectorFixed( -4, -0.3, 0 );
		w.Tick( 1 );
		Assert.True( ~e.velocity < 4, "speed " + ( double )~e.velocity );
		w.Tick( 400 );
		Assert.True( World.Distance( e, At( 51, 0 ) ) < 1, "left at " + World.Distance( e, At( 51, 0 ) ) );
	}

	[Fact]
	public void AFighterShootsAnEnemyDeadAndItsBulletsDieOnImpact()
	{
		World w = new World();
		Fighter f = w.Add( new Fighter( At( 0, 0 ), w.me ) );
		Dummy target = w.Add( new Dummy( At( 12, 0 ), w.enemy ) );
		w.Order( UnitBase.Action.ATTACKING, f, target );
		// A bullet must appear among the fighter owner's units before the kill is awaited. After
		// the kill, 60 more ticks must leave none of them.
		Assert.True( w.Until( () => w.me.owned.OfType< Bullet >().Any(), 200 ) );
		Assert.True( w.Until( target.isDead, 300 ) );
		// A dead unit is gone from the id lookup and from its owner's list.
		Assert.Null( UnitBase.getUnitById( target.getId() ) );
		Assert.Empty( w.enemy.owned );
		Assert.True( w.enemy.attacks > 0 );
		w.Tick( 60 );
		Assert.Empty( w.me.owned.OfType< Bullet >() );
	}

	[Fact]
	public void ArmorLowersDamage()
	{
		World w = new World();
		Fighter f = w.Add( new Fighter( At( 0, 0 ), w.me ) );
		Dummy plain = w.Add( new Dummy( At( 5, 0 ), w.enemy ) );
		Dummy armored = w.Add( new ArmoredDummy( At( 0, 5 ), w.enemy ) );
		w.Order( UnitBase.Action.ATTACKING, f, plain );
		// The fighter spends 12 ticks on each target. The plain dummy drops from 30 to 20, so the
		// armored one takes the same 10 points scaled by 0.97 ten times: 30 − 10 × 0.737 ≈ 22.63.
		w.Tick( 12 );
		w.Order( UnitBase.Action.ATTACKING, f, armored );
		w.Tick( 12 );
		Assert.Equal( 20, ( double )plain.getHitPoints(), 3 );
		Assert.Equal( 30 - 10 * Math.Pow( 0.97, 10 ), ( double )armored.getHitPoints(), 3 );
	}

	[Fact]
	public void AHarvesterCarriesAnAsteroidToTheNearestDepot()
	{
		World w = new World();
		Rock rock = w.Add( new Rock( At( 30, 0 ), w.neutral ) );
		Depot far = w.Add( new Depot( At( -60, 0 ), w.me ) );
		// The near depot is about 31.6 from the rock against 90 for the far one, so the delivery
		// must end within 3 of near.
		Depot near = w.Add( new Depot( At( 0, 10 ), w.me ) );
		Drone d = w.Add( new Drone( At( 20, 0 ), w.me ) );
		w.Order( UnitBase.Action.GATHER, d, rock );
		Assert.True( w.Until( () => d.getContent().getSumResources() >= 10 ) );
		// Queuing a research recaches the owner's units; the harvester keeps its load.
		Fixed load = d.getContent().getSumResources();
		w.Train( near, 1 );
		w.Tick( 2 );
		Assert.Equal( ( double )load, ( double )d.getContent().getSumResources() );
		Fixed start = w.me.getResources().getSumResources();
		Assert.True( w.Until( () => w.me.getResources().getSumResources() != start ) );
		Assert.True( w.me.getResources().getSumResources() >= start + 10, "a full load" );
		Assert.True( World.Distance( d, near.getPosition() ) < 3 );
		Assert.True( w.Until( () => World.Distance( d, rock.getPosition() ) < 3, 500 ), "the harvester goes back" );
		Assert.True( w.Until( rock.isDead ) );
		Assert.DoesNotContain( rock, w.neutral.owned );
		// Once the rock is used up, the drone is sent home with its last load. The total over
		// start is 40, the sum of every load counted from start on.
		w.Order( UnitBase.Action.RETURN, d, near );
		w.Tick( 300 );
		Assert.Equal( start + 40, w.me.getResources().getSumResources() );
	}
}
