/*
 * Checks building, repair, training, the repeat queue, cancelling and research, all through engine
 * commands on a World. The resource sums show the costs: a player starts with 2000, a drone costs
 * 50 and a depot 200. Pay takes the given amounts out of a player's store and sends them to
 * nobody.
 */
using System.Linq;
using Sytavia.CSpaceEngine;
using Sytavia.CSpaceEngine.FixedArithmetic;
using Xunit;
using static TestUnit;

public class ProductionTests
{
	static void Pay( TestPlayer p, double a, double b )
	{
		p.getResources().transferResources( null, new Fixed[] { a, b } );
	}

	[Fact]
	public void ABuildSitePlacedBySpawnIsBuiltToFullHitPoints()
	{
		World w = new World();
		Drone d = w.Add( new Drone( At( 0, 0 ), w.me ) );
		// SPAWN names the building by prototype id, read from a throwaway Depot that has no owner.
		// The drone places the site at (10, 0).
		w.engine.addToPending( new CommandStruct
		{
			actionType = UnitBase.Action.SPAWN,
			relatedPlayerId = w.me.getId(),
			selectedUnitIds = new[] { d.getId() },
			target = At( 10, 0 ),
			targetUnitId = new Depot( At( 0, 0 ), null ).getPrototypeId()
		} );
		w.Tick( 1 );
		Depot site = w.me.owned.OfType< Depot >().Single();
		Assert.True( site.underConstruction() );
		Assert.Equal( 0, ( double )site.getHitPoints() );
		// The site costs 200 at once and starts at 0 hit points. It is then built up to 500 with
		// no further charge.
		Assert.Equal( 1800, ( double )w.me.getResources().getSumResources() );
		Assert.True( w.Until( () => !site.underConstruction(), 500 ) );
		Assert.Equal( 500, ( double )site.getHitPoints() );
		Assert.Equal( 1800, ( double )w.me.getResources().getSumResources() );
	}

	[Fact]
	public void RepairCostsResourcesAndStopsWhenTheyRunOut()
	{
		World w = new World();
		Drone d = w.Add( new Drone( At( 0, 0 ), w.me ) );
		Wreck wreck = w.Add( new Wreck( At( 3, 0 ), w.me ) );
		// Paying out 1979 leaves 21 of the starting 2000.
		Pay( w.me, 989.5, 989.5 );
		w.Order( UnitBase.Action.BUILD, d, wreck );
		w.Tick( 300 );
		// 2% of the cost a tick for 2% of the hit points: 5 ticks for the 21 left.
		Assert.Equal( 20, ( double )wreck.getHitPoints(), 3 );
		Assert.Equal( 1, ( double )w.me.getResources().getSumResources(), 3 );
		Assert.False( wreck.atMaxHP() );
	}

	[Fact]
	public void TrainingPaysTrainsAndSendsTheUnitToTheRallyPoint()
	{
		World w = new World();
		Depot depot = w.Add( new Depot( At( 0, 0 ), w.me ) );
		w.Order( UnitBase.Action.SETTINGRALLYPOINT, depot, null, 0, 30 );
		// Index 0 of the depot's menu trains a drone, and its 50 are paid within two ticks.
		w.Train( depot, 0 );
		w.Tick( 2 );
		Assert.True( depot.isTrainingInProgress() );
		Assert.Equal( 1950, ( double )w.me.getResources().getSumResources() );
		// After 25 ticks in all there is no drone yet. After 27 there is one within 3.5 of the
		// depot, and it then heads for the rally point.
		w.Tick( 23 );
		Assert.Empty( w.me.owned.OfType< Drone >() );
		w.Tick( 2 );
		Drone trained = w.me.owned.OfType< Drone >().Single();
		Assert.True( World.Distance( trained, depot.getPosition() ) < 3.5 );
		Assert.True( w.Until( () => World.Distance( trained, At( 0, 30 ) ) < 1, 500 ) );
	}

	[Fact]
	public void TheRepeatQueueCyclesAndAHeadThePlayerCantAffordWaits()
	{
		World w = new World();
		Depot depot = w.Add( new Depot( At( 0, 0 ), w.me ) );
		// Spending 2000 leaves 0, so the queued drone cannot start.
		Pay( w.me, 1000, 1000 );
		w.Order( UnitBase.Action.TOGGLEREPEATQUEUE, depot, null );
		w.Train( depot, 0 );
		w.Tick( 30 );
		Assert.False( depot.isTrainingInProgress() );
		Assert.Single( depot.getTrainingQueue() );
		// transferAll with a null target empties the store before the new 120 arrive.
		w.me.getResources().transferAll( null );
		// Two drones at 50 each leave 20 of the 120, while the repeat queue keeps its one entry
		// cycling.
		new Warehouse( new Fixed[] { 120, 0 } ).transferAll( w.me.getResources() );
		w.Tick( 2 );
		Assert.True( depot.isTrainingInProgress() );
		Assert.Single( depot.getTrainingQueue() );
		Assert.True( w.Until( () => w.me.owned.OfType< Drone >().Count() == 2, 200 ) );
		Assert.True( depot.getRepeatQueue() );
		Assert.Equal( 20, ( double )w.me.getResources().getSumResources(), 6 );
	}

	[Fact]
	public void CancellingTheUnitInTrainingRefundsIt()
	{
		World w = new World();
		Depot depot = w.Add( new Depot( At( 0, 0 ), w.me ) );
		w.Train( depot, 0 );
		w.Tick( 5 );
		Assert.Equal( 1950, ( double )w.me.getResources().getSumResources() );
		// −1 with CANCELTRAINING stops the unit in training: the 50 is refunded and no drone
		// appears.
		w.Train( depot, -1, UnitBase.Action.CANCELTRAINING );
		w.Tick( 40 );
		Assert.False( depot.isTrainingInProgress() );
		Assert.Equal( 2000, ( double )w.me.getResources().getSumResources() );
		Assert.Empty( w.me.owned.OfType< Drone >() );
	}

	[Fact]
	public void AFinishedResearchUpgradesItsOwnersUnitsOnly()
	{
		World w = new World();
		Depot depot = w.Add( new Depot( At( 0, 0 ), w.me ) );
		Depot theirs = w.Add( new Depot( At( 50, 0 ), w.enemy ) );
		Fighter mine = w.Add( new Fighter( At( 0, 10 ), w.me ) );
		Fighter other = w.Add( new Fighter( At( 50, 10 ), w.enemy ) );
		w.Train( depot, 1 );
		w.Tick( 2 );
		// While Armory is being trained it is off the depot's menu.
		Assert.IsType< Armory >( depot.getTrainableBeingTrained() );
		Assert.DoesNotContain( depot.getCurrentTrains(), t => t is Armory );
		w.Tick( 30 );
		Assert.False( depot.isTrainingInProgress() );
		// Once the research is done, the owner's fighter has 5 damage and the enemy's 0. New owner
		// drones start carrying 5 while the enemy's start empty, and only the owner's depot menu
		// gains Fighter.
		Assert.Equal( 5, ( double )mine.cachedDamage );
		Assert.Equal( 0, ( double )other.cachedDamage );
		Assert.Equal( 5, ( double )new Drone( At( 0, 0 ), w.me ).getContent().getSumResources() );
		Assert.True( new Drone( At( 0, 0 ), w.enemy ).getContent().empty() );
		Assert.Contains( depot.getCurrentTrains(), t => t is Fighter );
		Assert.DoesNotContain( theirs.getCurrentTrains(), t => t is Fighter );
	}

	[Fact]
	public void AFinishedResearchChangesTheCostSightTrainingTimeAndSizeOfExistingAndNewUnits()
	{
		World w = new World();
		Lab lab = w.Add( new Lab( At( 0, 0 ), w.me ) );
		Fighter old = w.Add( new Fighter( At( 0, 10 ), w.me ) );
		w.Train( lab, 1 );
		w.Tick( 30 );
		Assert.False( lab.isTrainingInProgress() );
		// Lab research 1 changes the existing fighter: cost at index 1 becomes 40, sight 30 and
		// size 2.
		Assert.Equal( 40, ( double )old.cost[ 1 ] );
		Assert.Equal( 30, ( double )old.getCurrentLineOfSight() );
		Assert.Equal( 2, ( double )old.cachedSize );

		Fixed before = w.me.getResources().getSumResources();
		w.Train( lab, 0 );
		// Training time 0.6 instead of 1: 15 ticks instead of 25.
		Assert.True( w.Until( () => w.me.owned.OfType< Fighter >().Count() == 2, 18 ) );
		// The trained fighter is charged the new cost of 40.
		Assert.Equal( ( double )before - 40, ( double )w.me.getResources().getSumResources() );
		Fighter trained = w.me.owned.OfType< Fighter >().Last();
		Assert.Equal( 30, ( double )trained.getCurrentLineOfSight() );
		Assert.Equal( 2, ( double )trained.cachedSize );
	}

	[Fact]
	public void CancellingAQueuedResearchPutsItBackOnTheMenu()
	{
		World w = new World();
		Depot depot = w.Add( new Depot( At( 0, 0 ), w.me ) );
		w.Train( depot, 0 );
		w.Train( depot, 1 );
		w.Tick( 2 );
		// With both queued, the menu holds a single entry, since the Armory research is off it.
		Assert.Single( depot.getCurrentTrains() );
		w.Train( depot, 0, UnitBase.Action.CANCELTRAINING );
		w.Tick( 1 );
		// Cancelling queue entry 0 empties the queue and puts Armory back among the depot's
		// trains.
		Assert.Empty( depot.getTrainingQueue() );
		Assert.Contains( depot.getCurrentTrains(), t => t is Armory );
	}
}
