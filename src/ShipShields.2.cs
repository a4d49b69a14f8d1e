using HarmonyLib;
using UnityEngine;
using ShipShield = CG.Ship.Shield.ShieldDamagable;
using PlayerShip = CG.Space.PlayerControlledShip;

namespace VoidCrewFleet
{
    /// <summary>
    /// Keeps a shield segment attached to its own ship while two player ships share the grid.
    /// </summary>
    internal static class ShipShields
    {
        /// <summary>The FeatureConfig key, and the group named in the log.</summary>
        public const string Feature = "Two player ships";

        /// <summary>Puts a segment parented to its ship back onto the ship's origin.</summary>
        [GamePatch(Feature, "CG.Space.OrbitObject", nameof(CG.Space.OrbitObject.SetSpatialParent), PatchKind.Postfix)]
        private static void SpatialParentPostfix(CG.Space.OrbitObject __instance, CG.Space.OrbitObject newParent)
        {
            // Only shield segments being parented to a player ship are corrected; every other
            // SetSpatialParent call passes through unchanged.
            if (!(__instance is ShipShield))
                return;

            if (!(newParent is PlayerShip ship))
                return;

            // Acts only if the transform really sits under that ship.
            if (__instance.transform.parent != ship.transform)
                return;

            // Already in place: nothing to do.
            if (__instance.transform.localPosition.sqrMagnitude < 0.01f &&
                __instance.transform.localRotation == Quaternion.identity)
            {
                return;
            }

            // Resets to the ship's origin so the segment follows its own ship rather than keeping
            // an offset from elsewhere in the grid.
            __instance.transform.localPosition = Vector3.zero;
            __instance.transform.localRotation = Quaternion.identity;

            Log.Verbose("A shield segment of " + FleetShips.Describe(ship) + " is back on its ship.");
        }
    }
}
