using System;
using Sytavia.OGL;
using Sytavia.CSpaceEngine.FixedArithmetic;
namespace CSpaceEngine
{
    /// <summary>
    /// How can a unit be created.
    /// </summary>
    [Flags]
    public enum CreationInfo
    {
        /// <summary>
        /// Not present anywhere
        /// </summary>
        NO_WAY = 0,
        /// <summary>
        /// Values are distinct bits, so a unit can combine several creation ways.
        /// </summary>
        BY_TRAIN = 1,
        BY_BUILD = 2,
        BY_SHOOT = 4,
    }

    /// <summary>
    /// Unit property field bits.
    /// </summary>
    [Flags]
    public enum UnitProperty
    {
        /// <summary>
        /// Zero is no bit at all, so this flag is always present and cannot be tested with HasFlag.
        /// </summary>
        SCOUT = 0,
        ATTACKER = 1,
        HARVESTER = 2,
        BUILDER = 4,
        UNCONTROLLABLE = 8,
        FIXED = 16,
        SELF_DESTRUCTIVE = 32,
        POINT_DEFENSE = 64,
        RESEARCH = 128,
        DEPOSIT_PLACE = 256,
    }
}
