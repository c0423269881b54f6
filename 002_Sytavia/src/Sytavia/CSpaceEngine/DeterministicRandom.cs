using Sytavia.CSpaceEngine.FixedArithmetic;

namespace Sytavia.CSpaceEngine
{
    /// <summary>
    /// The random generator that the simulation shares: integer only and seeded with the two seeds
    /// of the game, so every machine draws the same sequence. Marsaglia's multiply-with-carry
    /// pair.
    /// </summary>
    public static class DeterministicRandom
    {
        private static uint z = 362436069;
        private static uint w = 521288629;

        public static void seed(uint seed1, uint seed2)
        {
            z = seed1;
            w = seed2;
        }

        private static uint next()
        {
            z = 36969 * (z & 65535) + (z >> 16);
            w = 18000 * (w & 65535) + (w >> 16);
            return (z << 16) + w;
        }

        /// <summary>
        /// A value from min up to, not including, max.
        /// </summary>
        public static Fixed nextFixed(Fixed min, Fixed max)
        {
            // The 32 random bits as the fraction bits of a Fixed: a value in [0, 1).
            Fixed fraction = new Fixed(next());
            return min + (max - min) * fraction;
        }
    }
}
