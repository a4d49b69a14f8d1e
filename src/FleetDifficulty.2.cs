using HarmonyLib;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// Enemy spawning for a bigger fleet, on the master client when the fleet plan asks for it.
    ///
    /// Spawn groups grow by Multiplier, and the change in the spawner's `currentIntensity` made by
    /// SpawnUnitEntry, EvaluateIfUnitIsMine and TrackedUnitDestroyed is divided by it.
    /// </summary>
    internal static class FleetDifficulty
    {
        public const string Feature = "Fleet Pilgrimage enemies";

        private static bool Scaling
        {
            get
            {
                FleetPlan plan = FleetSession.Current;
                // Only the master client runs the spawner, so scaling anywhere else would change
                // nothing.
                return plan != null && plan.ScaleEnemies && Photon.Pun.PhotonNetwork.IsMasterClient;
            }
        }

        // 1 + (setting - 1) per ship beyond the first, counting at least 2 ships.
        private static float Multiplier
        {
            get
            {
                float perShip = Settings.EnemyMultiplier != null ? Settings.EnemyMultiplier.Value : 1.6f;
                int ships = Mathf.Max(2, FleetSession.ShipCount);
                // With the default 1.6 and 3 ships: 1 + 0.6 x 2 = 2.2; one ship counts as two,
                // giving 1.6.
                return 1f + (perShip - 1f) * (ships - 1);
            }
        }

        /// <summary>Spawn groups grow by the multiplier.</summary>
        [GamePatch(Feature, "Gameplay.MissionDifficulty.DifficultyState", "GetSpawnGroupAmountMultiplier", PatchKind.Postfix)]
        private static void GroupSizePostfix(ref float __result)
        {
            if (Scaling) __result *= Multiplier;
        }

        /// <summary>The intensity a spawn moves is divided by the multiplier.</summary>
        [GamePatch(Feature, "Gameplay.NPC.AI.Spawner", "SpawnUnitEntry", PatchKind.Prefix)]
        private static void SpawnPrefix(float ___currentIntensity, out float __state)
        {
            // The intensity before the call is kept so the postfix can scale only what the call
            // changed.
            __state = ___currentIntensity;
        }

        [GamePatch(Feature, "Gameplay.NPC.AI.Spawner", "SpawnUnitEntry", PatchKind.Postfix)]
        private static void SpawnPostfix(ref float ___currentIntensity, float __state)
        {
            // Groups are Multiplier times larger, so dividing the intensity change keeps each
            // spawn from using up intensity faster.
            if (Scaling) ___currentIntensity = __state + (___currentIntensity - __state) / Multiplier;
        }

        /// <summary>The same for a unit taken over by this client; optional, as the method may be missing.</summary>
        [GamePatch(Feature, "Gameplay.NPC.AI.Spawner", "EvaluateIfUnitIsMine", PatchKind.Prefix, Optional = true)]
        private static void TakeOverPrefix(float ___currentIntensity, out float __state)
        {
            // The same intensity snapshot as for spawning.
            __state = ___currentIntensity;
        }

        [GamePatch(Feature, "Gameplay.NPC.AI.Spawner", "EvaluateIfUnitIsMine", PatchKind.Postfix, Optional = true)]
        private static void TakeOverPostfix(ref float ___currentIntensity, float __state)
        {
            if (Scaling) ___currentIntensity = __state + (___currentIntensity - __state) / Multiplier;
        }

        /// <summary>The same for a tracked unit's destruction.</summary>
        [GamePatch(Feature, "Gameplay.NPC.AI.Spawner", "TrackedUnitDestroyed", PatchKind.Prefix)]
        private static void DestroyedPrefix(float ___currentIntensity, out float __state)
        {
            // The same snapshot; destruction changes the intensity too, and that change is scaled
            // alike.
            __state = ___currentIntensity;
        }

        [GamePatch(Feature, "Gameplay.NPC.AI.Spawner", "TrackedUnitDestroyed", PatchKind.Postfix)]
        private static void DestroyedPostfix(ref float ___currentIntensity, float __state)
        {
            if (Scaling) ___currentIntensity = __state + (___currentIntensity - __state) / Multiplier;
        }
    }
}
