using Sytavia.CSpaceEngine;

namespace CSpaceEngine
{
    /// <summary>
    /// The computer player.
    /// </summary>
    public static class AISystem
    {
        public static void controlPlayer(PlayerBase player)
        {
        }
    }
}
