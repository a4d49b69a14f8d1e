using System;
using System.Reflection.Emit;
using CG.Space;
using Gameplay.SpacePlatforms;
using HarmonyLib;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// Ties a character to the ship they stand aboard, so that with several ships in a mission
    /// they are not treated as being on another ship, or on none.
    /// </summary>
    internal static class CharacterShips
    {
        public const string Feature = "Two player ships";

        private static readonly Collider[] Hits = new Collider[16];

        /// <summary>
        /// Finds which ship's inertia zone a character is in, instead of the first one.
        ///
        /// The game points each player at whichever zone its sphere reports first, and every
        /// moving ship has one. Here the zone whose collider is nearest wins; when none belongs
        /// to a ship, the ship being viewed is used.
        /// </summary>
        [GamePatch(Feature, "CharacterAtmosphericDataTracker", "CheckForInertiaZones", PatchKind.Prefix)]
        private static bool InertiaZonePrefix(
            CharacterAtmosphericDataTracker __instance, Vector3? overridePosition,
            int ___gravityZoneMask, ref bool __result)
        {
            // Without several ships the game's own zone lookup is left to run.
            if (!FleetShips.Active) return true;
            try
            {
                var here = overridePosition ?? __instance.CollectionPoint.transform.position;
                // The probe radius is 1 while already inside a zone and 0.01 otherwise, so a
                // player near a zone's edge stays in it rather than flickering in and out. Only
                // the first 16 colliders are seen; any more are dropped.
                int count = Physics.OverlapSphereNonAlloc(
                    here, __instance.InInertiaZone ? 1f : 0.01f, Hits, ___gravityZoneMask);
                // Nothing overlapped, so the player is outside every zone, and the game's method
                // is skipped.
                if (count == 0) { __result = false; return false; }

                MovingSpacePlatform best = null;
                float nearest = float.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    var hit = Hits[i];
                    if (hit == null) continue;
                    var zone = hit.GetComponentInParent<MovingPlatformInertiaZone>();
                    // A zone tied to a platform gives that platform. Otherwise the collider's own
                    // parent platform is used, so colliders with no zone component still count.
                    var platform = zone != null && zone.ConnectedPlatform != null
                        ? zone.ConnectedPlatform
                        : hit.GetComponentInParent<MovingSpacePlatform>();
                    if (platform == null) continue;

                    // Squared distance to the collider's nearest point. Where two ships' zones
                    // overlap, this makes the one the player stands deeper in or closer to win
                    // over the one reported first.
                    float d = (hit.ClosestPoint(here) - here).sqrMagnitude;
                    if (d < nearest) { nearest = d; best = platform; }
                }
                if (best == null)
                {
                    var view = FleetShips.ViewShip;
                    // With no ship being viewed either, the game decides as it would have.
                    if (view == null) return true;
                    best = view.Platform;
                }

                // These two fields and the result are all set here because the original method is
                // skipped and would otherwise set them.
                __instance.InInertiaZone = true;
                __instance.ConnectedSpacePlatform = best;
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                Log.Failure("Finding which ship's inertia zone a player is in", e);
                // On any failure the game's own lookup runs, so one bad collider cannot leave a
                // player with no zone.
                return true;
            }
        }

        /// <summary>
        /// Whether the character is standing in a ship rather than floating outside one: zoned
        /// to a player ship and not inside an inertia zone.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.LocalPlayer", "IsOnPlayerShip", PatchKind.Prefix)]
        private static bool OnPlayerShipPrefix(CG.Game.Player.LocalPlayer __instance, ref bool __result)
        {
            if (!FleetShips.Active) return true;
            try
            {
                // Any ship with a PlayerControlledShip counts, not only one ship, so crews of
                // every player ship are treated as aboard.
                var zoned = __instance.ZonedPlatform != null
                    ? __instance.ZonedPlatform.GetComponent<PlayerControlledShip>() : null;
                // Inside an inertia zone counts as not standing in the ship, so both conditions
                // must hold.
                __result = zoned != null && !__instance.Locomotion.AtmosphereTracker.InInertiaZone;
                return false;
            }
            catch (Exception e)
            {
                Log.Failure("Checking whether the local player is aboard a ship", e);
                return true;
            }
        }
    }
}
