using System;
using Sytavia.OGL;
using Sytavia.CSpaceEngine.FixedArithmetic;

namespace Sytavia.CSpaceEngine
{
    /// <summary>
    /// Used to make a ship be buildable in space.
    /// </summary>
    public interface ITrainable: ICloneable
    {
        Object getTexture();
        Fixed getTrainingTime();
        String getName();
        /// <summary>
        /// One entry per resource; the order and length are not enforced by this interface.
        /// </summary>
        Fixed[] getCost();
    }
}
