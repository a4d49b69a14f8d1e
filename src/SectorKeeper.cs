/*
 * Keeps all player ships together across sector changes and play-area checks once there are two or
 * more of them. Before the game unloads a sector, the player ships are removed from that sector's
 * orbit objects. After the game enters a new sector, every living ship that isn't travelling and
 * isn't there yet is added to it. Play-area checks become one pull for each ship outside the area,
 * each run through the game's own method with ShipRedirect pointed at that ship.
 */
using System;
using System.Collections.Generic;
using CG.Space;
using HarmonyLib;
using UnityEngine;

namespace VoidCrewFleet
{
    internal static class SectorKeeper
    {
        public const string Feature = "Several player ships";
        /// <summary>
        /// Set while PlayAreaPrefix is pulling ships, so any call of CheckPlayableAreaPlayership
        /// made during a pull lets the game's method run instead of starting another round of
        /// pulls.
        /// </summary>
        private static bool _pullingShips;

        /// <summary>Before a sector unloads, take the player ships out of it, so that they are kept
        /// over.</summary>
        [GamePatch(Feature, "GameSessionSector", "Unload", PatchKind.Prefix)]
        private static void UnloadPrefix(GameSessionSector __instance)
        {
            List<PlayerControlledShip> ships;
            try
            {
                // With fewer than two ships the game's own unloading is left untouched.
                if (FleetShips.All.Count < 2) return;
                // A snapshot is iterated, so a change to FleetShips.All while orbit objects are
                // removed can't invalidate the loop.
                ships = new List<PlayerControlledShip>(FleetShips.All);
            }
            catch (Exception ex)
            {
                Log.Failure("Keeping the player ships out of an unloading sector", ex);
                return;
            }
            foreach (var ship in ships)
            {
                // Each ship has its own try, so one failing ship doesn't stop the rest from being
                // kept.
                try
                {
                    if (ship != null && __instance.OrbitObjects.Contains(ship))
                        __instance.RemoveOrbitObject(ship, expedite: true);
                }
                catch (Exception ex)
                {
                    Log.Failure("Keeping a player ship out of an unloading sector", ex);
                }
            }
        }

        /// <summary>After the game enters a new sector, add every other player ship that is alive and
        /// not in it yet to the same sector.</summary>
        [GamePatch(Feature, "GameSessionSectorManager", "EnterSectorInternal", PatchKind.Postfix)]
        private static void EnterSectorPostfix()
        {
            GameSessionSector sector;
            List<PlayerControlledShip> ships;
            try
            {
                sector = GameSessionManager.ActiveSector;
                if (sector == null || FleetShips.All.Count < 2) return;
                ships = new List<PlayerControlledShip>(FleetShips.All);
            }
            catch (Exception ex)
            {
                Log.Failure("Adding the player ships to the new sector", ex);
                return;
            }
            foreach (var ship in ships)
            {
                try
                {
                    // Ships that have started dying are not brought along, and ships already in
                    // the sector are skipped so none is added twice.
                    if (ship == null || ship.StartedDeath || ship.Sector == sector) continue;
                    // A ship travelling in a void jump belongs in no sector.
                    if (VoidJumpLink.IsTravelling(ship)) continue;
                    sector.AddOrbitObject(ship, expedite: true);
                }
                catch (Exception ex)
                {
                    Log.Failure("Adding a player ship to the new sector", ex);
                }
            }
        }

        /// <summary>Runs the game's own play area pull once for every player ship outside the play
        /// area (ships travelling in a void jump are left alone) instead of for one ship only.</summary>
        [GamePatch(Feature, "PlayableAreaController", "CheckPlayableAreaPlayership", PatchKind.Prefix, Optional = true)]
        private static bool PlayAreaPrefix(PlayableAreaController __instance, PlayableArea area, System.Reflection.MethodBase __originalMethod)
        {
            if (_pullingShips || !FleetShips.Active || area == null) return true;
            _pullingShips = true;
            try
            {
                var ships = FleetShips.All;
                for (int i = 0; i < ships.Count; i++)
                {
                    var ship = ships[i];
                    try
                    {
                        if (ship == null) continue;
                        // Only a ship strictly inside the radius stays: with the centre at the
                        // origin and radius 1000, a ship at distance 800 is skipped, while one at
                        // 1000 or 1200 is pulled.
                        if ((area.Center - ship.transform.position).magnitude < area.Radius) continue;
                        if (VoidJumpLink.IsTravelling(ship)) continue;
                        Pull(__instance, area, ship, __originalMethod);
                    }
                    catch (Exception ex)
                    {
                        Log.WarnOnce("play area pull", "Pulling a ship back into the play area failed: " + ex.Message);
                    }
                }
            }
            finally { _pullingShips = false; }
            // False skips the game's own single-ship check, since every ship outside the area was
            // handled above.
            return false;
        }

        /// <summary>
        /// Bound once; when it is null, Pull falls back to invoking the original method by
        /// reflection with PullArguments.
        /// </summary>
        private static readonly Action<PlayableAreaController, PlayableArea> PullShip
            = ShipRedirect.Bind<Action<PlayableAreaController, PlayableArea>>(
                GameMember.Method(typeof(PlayableAreaController), "CheckPlayableAreaPlayership"));
        /// <summary>
        /// One shared argument array, reused by every pull and emptied after each one so it keeps
        /// no area between them.
        /// </summary>
        private static readonly object[] PullArguments = new object[1];

        private static void Pull(PlayableAreaController controller, PlayableArea area, PlayerControlledShip ship,
                                 System.Reflection.MethodBase original)
        {
            // EndOverride runs in the finally block even when the pull throws, so BeginOverride
            // and EndOverride stay paired.
            ShipRedirect.BeginOverride(ship);
            try
            {
                if (PullShip != null) PullShip(controller, area);
                else { PullArguments[0] = area; original.Invoke(controller, PullArguments); }
            }
            finally
            {
                PullArguments[0] = null;
                ShipRedirect.EndOverride();
            }
        }
    }
}
