using System;
using System.Collections.Generic;
using Sytavia.CSpaceEngine.FixedArithmetic;

namespace Sytavia.CSpaceEngine
{
    /// <summary>
    /// A research that a unit trains like a unit. A game subclasses it for each research type.
    /// </summary>
    public abstract class Research : ITrainable
    {
        public abstract Object getTexture();
        public abstract Fixed getTrainingTime();
        public abstract String getName();
        public abstract Fixed[] getCost();

        /// <summary>
        /// The upgrade of each unit type, applied to its owner's units when the research is
        /// finished.
        /// </summary>
        public abstract Dictionary<Type, Upgrade> getUpgrades();

        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }
}
