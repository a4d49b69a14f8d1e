/*
 * Gives a single dead check for players, where only the local player's IsDead flag is trusted
 * beyond the shared life state.
 */
using CG.Game;
using CG.Game.Player;

namespace VoidCrewFleet
{
    // Whether a player counts as dead: no player, a dead life state, or the local player
    // reporting IsDead
    internal static class PlayerLife
    {
        public static bool IsDead(Player player)
        {
            if (player == null)
                return true;
            if (player.State == CG.Ship.Object.LifeState.Dead)
                return true;
            // Another player whose life state isn't Dead counts as alive whatever their IsDead
            // says.
            return player == LocalPlayer.Instance && player.IsDead;
        }
    }
}
