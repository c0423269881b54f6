/*
 * Holds one bundle of modifications in public fields. Reference fields such as weaponReplace and
 * newStuff start as null, Fixed bonuses start at zero, and the nullable flags and damage type
 * start as null, so a new instance has no value set beyond these defaults.
 */
using System;
using System.Collections.Generic;
using Sytavia.CSpaceEngine.FixedArithmetic;

namespace Sytavia.CSpaceEngine
{
using PlayerIndex = System.Int32;

public class Upgrade
{
	/// <summary>
	/// Built once with every field at its default. defaultUpgrade returns this same reference each
	/// time and the fields are public, so a write through any caller changes what all others see.
	/// </summary>
	static private Upgrade _default = new Upgrade();
	static public Upgrade defaultUpgrade { get { return _default; } }

	public UnitBase weaponReplace;
	public Warehouse startingContentModification;
	public Fixed[] costModification;

	public string newName;
	public Object newSound;
	public Object newTexture;

	public List<ITrainable> newStuff;
	public List<ITrainable> removedStuff;

	public Fixed damageBonus = 0;
	public Fixed sizeBonus = 0;
	public Fixed hpBonus = 0;
	public Fixed accelerationBonus = 0;
	public Fixed cooldownBonus = 0;

	/// <summary>
	/// Each nullable flag has three states, so null stays distinct from an explicit false.
	/// </summary>
	public bool? madeDepositPlace = null;
	public bool? madeInternallyBuilt = null;
	public bool? madeSelfDestructive = null;
	public bool? canHarvest = null;
	public bool? canBuild = null;
	public bool? canAttack = null;

	public Fixed fusionArmorBonus = 0;
	public Fixed opticalArmorBonus = 0;
	public Fixed electricArmorBonus = 0;
	public Fixed normalArmorBonus = 0;
	public bool? madeHarvestable = null;
	public Fixed turnSpeedBonus = 0;
	public Fixed workRateBonus = 0;
	public Fixed capacityBonus = 0;
	public Fixed rangeBonus = 0;
	public UnitBase.DamageType? damageTypeModification = null;
	public bool? aimNeededModification = null;
	public Fixed lifeTimeModification = 0;
	public Fixed trainingTimeBonus = 0;
	public Fixed lineOfSightBonus = 0;
	public Fixed projectileSpeedBonus = 0;
}
}
