/*
 * Replaces two of the game's checks with versions that work with several ships whenever
 * FleetShips.Active is set: which platform's inertia zone holds a character, and whether the local
 * player is aboard a player ship. Both are Harmony prefixes. They fill __result and return false
 * to skip the game's method, and they return true to let the game's own code run when the fleet is
 * inactive or anything throws. The aboard check compares the player's zoned platform with every
 * ship in FleetShips.All, so standing on any ship of the fleet counts.
 */
using System;
using CG.Game.Player;
using CG.Space;
using Gameplay.SpacePlatforms;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// Decides whether a character is on a ship, and which ship's zone holds them, once a
    /// session has more than one ship.
    /// </summary>
    internal static class CharacterShips
    {
        /// <summary>
        /// Feature name passed to every GamePatch in this class; CloneTubes uses the same text.
        /// </summary>
        public const string Feature = "Several player ships";

        /// <summary>
        /// Which ship's inertia zone a character is in, with several ships.
        ///
        /// Every zone the character overlaps is looked at, and the platform whose zone collider
        /// is closest to the character wins. When no zone leads to a platform, the ship in view
        /// is used; without one, the game decides.
        /// </summary>
        [GamePatch(Feature, "CharacterAtmosphericDataTracker", nameof(CharacterAtmosphericDataTracker.CheckForInertiaZones), PatchKind.Prefix)]
        private static bool InertiaZonePrefix(
            CharacterAtmosphericDataTracker __instance,
            Vector3? overridePosition,
            int ___gravityZoneMask,
            ref bool __result)
        {
            // Returning true from a Harmony prefix runs the game's original method, so with one
            // ship nothing changes.
            if (!FleetShips.Active)
            {
                return true;
            }

            try
            {
                Vector3 point = overridePosition ?? __instance.CollectionPoint.transform.position;
                // A character already in a zone is searched with a 1.0 radius instead of 0.01, so
                // one already inside keeps finding the zone near its edge. At most Hits.Length
                // (16) colliders are written, and found counts only those.
                int found = Physics.OverlapSphereNonAlloc(
                    point,
                    __instance.InInertiaZone ? 1.0f : 0.01f,
                    Hits,
                    ___gravityZoneMask);
                // No zone overlaps: report "not in a zone" and skip the original, which would
                // otherwise run its own search.
                if (found == 0)
                {
                    __result = false;
                    return false;
                }

                MovingSpacePlatform best = null;
                float bestDistance = float.MaxValue;

                for (int i = 0; i < found; i++)
                {
                    var hit = Hits[i];
                    if (hit == null)
                    {
                        continue;
                    }

                    var zone = hit.GetComponentInParent<MovingPlatformInertiaZone>();
                    // A zone's ConnectedPlatform takes precedence; when the collider has no zone
                    // or the zone has no platform, the nearest MovingSpacePlatform above it in the
                    // hierarchy is used.
                    var platform = zone != null && zone.ConnectedPlatform != null
                        ? zone.ConnectedPlatform
                        : hit.GetComponentInParent<MovingSpacePlatform>();
                    if (platform == null)
                    {
                        continue;
                    }

                    // Squared distances keep the same order as real ones and need no square root;
                    // a point inside the collider is its own closest point, so a zone that
                    // contains the character scores 0 and wins.
                    float distance = (hit.ClosestPoint(point) - point).sqrMagnitude;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = platform;
                    }
                }

                // Colliders were hit but none led to a platform: fall back to the ship in view,
                // and hand back to the game when there is none.
                if (best == null)
                {
                    var ship = FleetShips.ViewShip;
                    if (ship == null)
                    {
                        return true;
                    }

                    best = ship.Platform;
                }

                // Sets the tracker's state directly, because the original method, which would
                // otherwise set it, is skipped.
                __instance.InInertiaZone = true;
                __instance.ConnectedSpacePlatform = best;
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                Log.Failure("Finding which ship's inertia zone a player is in", e);
                // On any failure the game's own check runs, so a fault here never leaves the
                // tracker unset.
                return true;
            }
        }

        /// <summary>
        /// Shared buffer reused by every call to avoid allocating; it is overwritten on each call,
        /// so hits are read only inside InertiaZonePrefix.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[16];

        /// <summary>
        /// Whether the local player counts as on a player ship, with several ships: their zoned
        /// platform belongs to one of the ships and they are not in an inertia zone.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.LocalPlayer", nameof(LocalPlayer.IsOnPlayerShip), PatchKind.Prefix)]
        private static bool OnPlayerShipPrefix(LocalPlayer __instance, ref bool __result)
        {
            if (!FleetShips.Active)
            {
                return true;
            }

            try
            {
                // Aboard means both: the zoned platform is one of the fleet's ships, and the
                // tracker is not inside an inertia zone.
                __result = IsShipPlatform(__instance.ZonedPlatform) &&
                    !__instance.Locomotion.AtmosphereTracker.InInertiaZone;
                return false;
            }
            catch (Exception e)
            {
                Log.Failure("Checking whether the local player is aboard a ship", e);
                return true;
            }
        }

        private static bool IsShipPlatform(SpacePlatform platform)
        {
            if (platform == null)
            {
                return false;
            }

            var ships = FleetShips.All;
            for (int i = 0; i < ships.Count; i++)
            {
                var ship = ships[i];
                // Casting to object compares references and skips Unity's overloaded ==, so a
                // destroyed ship entry is still tested by reference rather than treated as null.
                if ((object)ship != null && (object)ship.Platform == platform)
                {
                    return true;
                }
            }

            return false;
        }

    }
}
