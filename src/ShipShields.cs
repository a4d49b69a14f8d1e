/*
 * Runs after OrbitObject.SetSpatialParent and acts only when a ShieldDamagable gets a
 * PlayerControlledShip as its parent and its transform really sits under that ship's transform. In
 * that case it zeroes the segment's local position and rotation and logs the move; any exception
 * is logged rather than passed on.
 */
using System;
using CG.Ship.Shield;
using CG.Space;
using UnityEngine;

namespace VoidCrewFleet
{
    // When a shield segment is attached to a player's ship, it is put back at the centre of that ship.
    internal static class ShipShields
    {
        /// <summary>
        /// Feature name passed to GamePatch, which ties this patch to that feature.
        /// </summary>
        public const string Feature = "Several player ships";

        [GamePatch(Feature, "CG.Space.OrbitObject", "SetSpatialParent", PatchKind.Postfix)]
        private static void SpatialParentPostfix(OrbitObject __instance, OrbitObject newParent)
        {
            var segment = __instance as ShieldDamagable;
            if (segment == null || !(newParent is PlayerControlledShip))
            {
                return;
            }
            try
            {
                if (__instance.transform.parent != newParent.transform)
                {
                    return;                         // not a child of that ship's transform
                }
                // A segment within 0.1 units of the centre (squared length under 0.01) and
                // unrotated already counts as in place, so nothing is changed or logged.
                if (__instance.transform.localPosition.sqrMagnitude < 0.01f && __instance.transform.localRotation == Quaternion.identity)
                {
                    return;
                }
                __instance.transform.localPosition = Vector3.zero;
                __instance.transform.localRotation = Quaternion.identity;
                Log.Verbose("A shield segment of " + FleetShips.Describe((PlayerControlledShip)newParent) + " is back on its ship.");
            }
            catch (Exception e)
            {
                Log.Failure("Putting a shield segment back on its ship", e);
            }
        }
    }
}
