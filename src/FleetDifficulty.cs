/*
 * On the host only, and only when the mission plan asks for it, this scales enemies for several
 * ships. The spawn group size is multiplied. During the spawner's DirectorTick the
 * currentIntensity field is swapped for a scaled value, and a finalizer restores it afterwards.
 * Outside that turn, the CurrentIntensity getter reports the scaled figure. The multiplier is
 * worked out once per active session from the EnemyMultiplier setting and the ship count. _inTurn
 * leaves the getter's result alone during the turn, since the field already holds the scaled
 * figure then.
 */
using Photon.Pun;

namespace VoidCrewFleet
{
    /// <summary>
    /// Scales the enemies for a fleet of several ships, on the host only: bigger spawn
    /// groups, and a spawn director that works with a scaled intensity during its own
    /// turn while everyone else reads the scaled figure too.
    /// </summary>
    internal static class FleetDifficulty
    {
        public const string Feature = "Fleet Pilgrimage enemies";

        private static GameSession _session;
        private static float _multiplier = 1f;
        private static bool _inTurn;

        private static bool Scaling
        {
            get
            {
                FleetPlan plan = FleetSession.Current;
                return plan != null && plan.ScaleEnemies && PhotonNetwork.IsMasterClient;
            }
        }

        /// <summary>The spawn multiplier, worked out once per session.</summary>
        private static float Multiplier
        {
            get
            {
                GameSession session = GameSessionManager.ActiveSession;
                // The cache is keyed by session reference; while there is no session, nothing
                // matches and the multiplier is recomputed on each read.
                if (!ReferenceEquals(session, null) && ReferenceEquals(session, _session)) return _multiplier;
                _multiplier = SpawnBudget.Multiplier(
                    Settings.EnemyMultiplier != null ? Settings.EnemyMultiplier.Value : 1.6f, FleetSession.ShipCount);
                _session = session;
                return _multiplier;
            }
        }

        [GamePatch(Feature, "Gameplay.MissionDifficulty.DifficultyState", "GetSpawnGroupAmountMultiplier", PatchKind.Postfix)]
        private static void GroupSizePostfix(ref float __result)
        {
            if (Scaling) __result *= Multiplier;
        }

        [GamePatch(Feature, "Gameplay.NPC.AI.Spawner", "DirectorTick", PatchKind.Prefix)]
        private static void TickPrefix(ref float ___currentIntensity, out float __state)
        {
            // NaN tells the finalizer that nothing was swapped; Harmony hands __state from the
            // prefix to the finalizer.
            __state = float.NaN;
            if (!Scaling) return;
            __state = ___currentIntensity;
            ___currentIntensity = SpawnBudget.Scaled(__state, Multiplier);
            _inTurn = true;
        }

        [GamePatch(Feature, "Gameplay.NPC.AI.Spawner", "DirectorTick", PatchKind.Finalizer)]
        private static void TickFinalizer(ref float ___currentIntensity, float __state)
        {
            // A finalizer runs even when the tick throws, so _inTurn is always cleared.
            _inTurn = false;
            if (float.IsNaN(__state)) return;
            // SpawnBudget.Unscaled gets the original value, its scaled form and whatever the tick
            // left in the field, so any change the tick made can carry over into the restored
            // field.
            ___currentIntensity = SpawnBudget.Unscaled(__state, SpawnBudget.Scaled(__state, Multiplier), ___currentIntensity);
        }

        [GamePatch(Feature, "Gameplay.NPC.AI.Spawner", "get_CurrentIntensity", PatchKind.Postfix, Optional = true)]
        private static void CountPostfix(ref float __result)
        {
            if (!_inTurn && Scaling) __result = SpawnBudget.Scaled(__result, Multiplier);
        }
    }
}
