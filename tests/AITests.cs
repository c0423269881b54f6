/*
 * Runs a computer player for 1500 ticks and checks that it trained drones and fighters, mined the
 * rocks and killed the human's depot. It then inspects the tech tree that AISystem.refreshState
 * builds from one player's units. That tree follows the units' menus, Armory's upgrades and the
 * fighters' weapon, and a foreign ITrainable in a menu makes the refresh throw.
 */
using System.Linq;
using CSpaceEngine;
using Sytavia.CSpaceEngine;
using Sytavia.CSpaceEngine.FixedArithmetic;
using Xunit;
using static TestUnit;

public class AITests
{
	/// <summary>
	/// An ITrainable that is neither a unit nor a Research, used only to make refreshState reject
	/// it.
	/// </summary>
	class Blueprint : ITrainable
	{
		public object Clone() { return this; }
		public object getTexture() { return null; }
		public Fixed getTrainingTime() { return 1; }
		public string getName() { return "blueprint"; }
		public Fixed[] getCost() { return null; }
	}

	[Fact]
	public void AComputerPlayerGrowsItsEconomyThenAttacks()
	{
		TestPlayer ai = new TestPlayer( "ai", 3, false, true );
		World w = new World( ai );
		w.Add( new Depot( At( 0, 0 ), ai ) );
		w.Add( new Drone( At( 5, 0 ), ai ) );
		for ( int i = 0; i < 4; i++ )
			w.Add( new Rock( At( 12, i * 5 - 8 ), w.neutral ) );
		Depot human = w.Add( new Depot( At( 150, 100 ), w.me ) );
		w.Tick( 1500 );
		Assert.True( ai.owned.OfType< Drone >().Count() >= 3 );
		Assert.True( ai.owned.OfType< Fighter >().Count() >= 4 );
		// Under 100 left of the 160 means the drones took more than 60.
		Assert.True( w.neutral.owned.Sum( r => ( double )r.getContent().getSumResources() ) < 100, "gathered" );
		Assert.True( ai.getResources().hasEnoughResources( new Fixed[] { 1000, 0 } ), "its resources grow" );
		Assert.True( human.isDead(), "attacked" );
	}

	[Fact]
	public void TheTechTreeHoldsWhatFinishedUnitsTrainBuildAndShoot()
	{
		World w = new World();
		w.Add( new Depot( At( 0, 0 ), w.me ) );
		w.Add( new Fighter( At( 5, 0 ), w.me ) );
		Depot site = w.Add( new Depot( At( 20, 0 ), w.me ) );
		site.makeBuildPlace();
		AIState state = AISystem.refreshState( w.me );
		UnitTreeNode[] tree = state.currentTechTree.ToArray();
		UnitTreeNode depot = tree.Single( n => n.unit is Depot ), drone = tree.Single( n => n.unit is Drone );
		UnitTreeNode armory = tree.Single( n => n.unit is Armory ), fighter = tree.Single( n => n.unit is Fighter );
		UnitTreeNode bullet = tree.Single( n => n.unit is Bullet );
		// Depot's menu gives Drone and Armory, Armory's upgrade of Depot gives Fighter, and
		// Fighter's weapon gives Bullet.
		Assert.Equal( 5, tree.Length );
		// The build place at x 20 counts as the second depot.
		Assert.Equal( 2, state.unitStatistics.unitStatistics[ typeof( Depot ) ] );

		Assert.True( depot.hasSomeUnitsOfThisType && fighter.hasSomeUnitsOfThisType && !drone.hasSomeUnitsOfThisType );
		Assert.Equal( CreationInfo.BY_BUILD, depot.wayOfCreation );
		Assert.Equal( CreationInfo.BY_TRAIN, drone.wayOfCreation );
		Assert.Equal( CreationInfo.BY_TRAIN, armory.wayOfCreation );
		Assert.Equal( CreationInfo.BY_TRAIN, fighter.wayOfCreation );
		Assert.Equal( CreationInfo.BY_SHOOT, bullet.wayOfCreation );
		// Fighter becomes a child of Depot through Armory's newStuff, and Drone's menu points back
		// at Depot, which closes the cycle that containsItself finds.
		Assert.Equal( new[] { drone, armory, fighter }, depot.childNodes );
		Assert.Equal( new[] { depot }, drone.childNodes );
		Assert.True( depot.containsItself() );

		Assert.Equal( UnitProperty.FIXED | UnitProperty.DEPOSIT_PLACE, depot.properties );
		Assert.Equal( UnitProperty.HARVESTER | UnitProperty.BUILDER, drone.properties );
		Assert.Equal( UnitProperty.RESEARCH, armory.properties );
		Assert.Equal( UnitProperty.ATTACKER, fighter.properties );
		Assert.Equal( UnitProperty.FIXED | UnitProperty.SELF_DESTRUCTIVE, bullet.properties );
		Assert.Equal( new Research[] { ( Research )armory.unit }, fighter.prerequisitments );

		Depot.menu.Add( new Blueprint() );
		try
		{
			w.me.suggestRecacheAttributes();
			Assert.Throws< BadTrainableTypeException >( () => AISystem.refreshState( w.me ) );
		}
		finally
		{
			// Index 2 is the Blueprint appended after Drone and Armory; removing it and recaching
			// restores the static menu for the other tests.
			Depot.menu.RemoveAt( 2 );
			w.me.suggestRecacheAttributes();
		}
	}
}
