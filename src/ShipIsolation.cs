/*
 * Keeps per-ship game events from reaching other ships. Prefixes on power, tracking and
 * danger-state methods push their ship onto ShipEvents, and finalizers pop it, so
 * LightSourceController listeners can ignore events about another hull. The danger update's call
 * to the game's any-ship combat check is rewritten to InDanger, which works out hostility for
 * every fleet ship once a frame and answers per ship. While a homunculus socket dispenses, its
 * ship's slot is held, so the session's Homunculus getter returns that ship's planned choice.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

using BepInEx;
using HarmonyLib;
using UnityEngine;
using CG.Ship;
using CG.Ship.Tracking;
using CG.Space;
using Gameplay.Power;
using CG.Client.Ship.Hull;
using ResourceAssets;

namespace VoidCrewFleet
{
    /// <summary>
    /// Power, trackers, lights and danger state are partly static in the game, so with several ships an
    /// event on one reached the others. Here each such event names its ship while it runs (ShipEvents)
    /// and lights on other ships leave it alone; the danger check is asked of each ship for itself, and
    /// a socket dispensing a homunculus gets its own ship's choice. Outside a mission the game's own
    /// behaviour stands.
    /// </summary>
    static class ShipIsolation
    {
        public const string Feature = "Ships kept apart";

        /// <summary>
        /// Found by reflection; when it is null the transpiler matches nothing and reports that.
        /// </summary>
        private static readonly MethodInfo CombatFeedbackMethod = GameMember.Method(typeof(PlayerShipUtils), "AnyShipShouldTriggerCombatFeedback");
        /// <summary>
        /// InDanger taken as a MethodInfo through a delegate, so the transpiler can emit a direct
        /// call to it.
        /// </summary>
        private static readonly MethodInfo InDangerMethod = new Func<PlayerControlledShip, bool>(InDanger).Method;

        /// <summary>A power system's event runs as its own ship's.</summary>
        [GamePatch(Feature, "Gameplay.Power.ProtectedPowerSystem", "BreakNextBreaker", PatchKind.Prefix)]
        [GamePatch(Feature, "Gameplay.Power.ProtectedPowerSystem", "OnPhotonSerializeView", PatchKind.Prefix)]
        static void PowerSystemPrefix(ProtectedPowerSystem __instance)
        {
            // Paired with EventFinalizer, which runs even when the method throws, so the stack
            // stays balanced.
            ShipEvents.BeginFor(__instance);
        }

        /// <summary>A tracker list received runs as its own ship's.</summary>
        [GamePatch(Feature, "CG.Ship.Tracking.TrackingComponent", "HandleReceivingTrackersList", PatchKind.Prefix)]
        static void TrackingPrefix(TrackingComponent __instance)
        {
            ShipEvents.BeginFor(__instance);
        }

        [GamePatch(Feature, "Gameplay.Power.ProtectedPowerSystem", "BreakNextBreaker", PatchKind.Finalizer)]
        [GamePatch(Feature, "Gameplay.Power.ProtectedPowerSystem", "OnPhotonSerializeView", PatchKind.Finalizer)]
        [GamePatch(Feature, "CG.Ship.Tracking.TrackingComponent", "HandleReceivingTrackersList", PatchKind.Finalizer)]
        static void EventFinalizer()
        {
            ShipEvents.End();
        }

        // ---------------------------------------------------- per-hull light, per-ship danger ----

        /// <summary>
        /// While a ship works out its danger state, redirected reads and the running event are that
        /// ship's. Outside a running mission neither names a ship.
        /// </summary>
        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "UpdateDangerState", PatchKind.Prefix)]
        static void DangerStatePrefix(PlayerControlledShip __instance)
        {
            bool active = FleetShips.Active;
            // Both are pushed even as null outside a mission, so the finalizer's two pops always
            // match.
            ShipRedirect.BeginOverride(active ? __instance : null);
            ShipEvents.Begin(active ? __instance : null);
        }

        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "UpdateDangerState", PatchKind.Finalizer)]
        static void DangerStateFinalizer()
        {
            // Popped in the reverse order of the prefix's pushes.
            ShipEvents.End();
            ShipRedirect.EndOverride();
        }

        /// <summary>
        /// UpdateDangerState's call to PlayerShipUtils.AnyShipShouldTriggerCombatFeedback becomes a call
        /// to InDanger for the ship itself.
        /// </summary>
        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "UpdateDangerState", PatchKind.Transpiler, Optional = true)]
        static IEnumerable<CodeInstruction> DangerStateTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Only a plain call to that exact method matches. The original takes no arguments,
                // so pushing the ship and calling InDanger leaves the same single bool on the
                // stack.
                if (CombatFeedbackMethod != null && instruction.opcode == OpCodes.Call && object.Equals(instruction.operand, CombatFeedbackMethod))
                {
                    // This ship, then its own danger check, keeping the original call's labels and blocks.
                    yield return new CodeInstruction(OpCodes.Ldarg_0) { labels = new List<Label>(instruction.labels), blocks = new List<ExceptionBlock>(instruction.blocks) };
                    yield return new CodeInstruction(OpCodes.Call, InDangerMethod);
                    replaced++;
                    continue;
                }

                yield return instruction;
            }

            // When no call matched, Patcher.NothingReplaced is told, and the method runs
            // unchanged.
            if (replaced == 0)
                Patcher.NothingReplaced(Feature, original, "checks for hostile ships");
        }

        /// <summary>
        /// Is a spacecraft with ship aggro feedback hostile to this ship? Worked out once a frame for all
        /// the fleet's ships; outside a mission, or for a ship not in the fleet, the game's own check
        /// answers.
        /// </summary>
        public static bool InDanger(PlayerControlledShip ship)
        {
            if (FleetShips.Active)
            {
                // Three ships asking in the same frame run FindDanger once; the next frame works
                // it out again.
                int frame = Time.frameCount;
                if (frame != _dangerFrame)
                {
                    _dangerFrame = frame;
                    _dangerKnown = FindDanger();
                }

                // If the pass failed, or the ship isn't in the list, the game's any-ship answer is
                // used.
                if (_dangerKnown)
                {
                    for (int i = 0; i < DangerShips.Count; i++)
                    {
                        // Reference comparison matches the exact ship object without Unity's
                        // overloaded equality.
                        if (ReferenceEquals(DangerShips[i], ship))
                            return DangerFlags[i];
                    }
                }
            }

            return PlayerShipUtils.AnyShipShouldTriggerCombatFeedback();
        }

        /// <summary>
        /// Parallel lists filled by FindDanger: DangerFlags[i] is the danger state of
        /// DangerShips[i] for _dangerFrame.
        /// </summary>
        private static readonly List<PlayerControlledShip> DangerShips = new List<PlayerControlledShip>();
        private static readonly List<bool> DangerFlags = new List<bool>();
        private static bool _dangerKnown;
        /// <summary>
        /// -1 never equals a frame count, so the first call always computes.
        /// </summary>
        private static int _dangerFrame = -1;
        /// <summary>
        /// Slot of the socket's ship while DispenseHomunculusNow runs, and -1 otherwise. Read by
        /// HomunculusPostfix.
        /// </summary>
        private static int _dispensingSlot = -1;

        /// <summary>
        /// One pass over every orbit object, marking each fleet ship a spacecraft with ship aggro
        /// feedback is hostile to.
        /// </summary>
        private static bool FindDanger()
        {
            // Cleared before the try, so a failed pass leaves no entries from an earlier frame.
            DangerShips.Clear();
            DangerFlags.Clear();

            try
            {
                List<PlayerControlledShip> fleet = FleetShips.All;
                for (int i = 0; i < fleet.Count; i++)
                {
                    DangerShips.Add(fleet[i]);
                    DangerFlags.Add(false);
                }

                List<OrbitObject> orbiters = GameSessionManager.ActiveOrbitObjects;
                for (int i = 0; i < orbiters.Count; i++)
                {
                    OrbitObject target = orbiters[i];
                    SpaceCraft craft = target as SpaceCraft;
                    // Only spacecraft whose AggroFeedback flags include Ship count; the mask tests
                    // that one flag.
                    if (craft == null || (craft.AggroFeedback & AggroFeedback.Ship) == 0)
                        continue;

                    for (int s = 0; s < DangerShips.Count; s++)
                    {
                        // A ship already marked is skipped, and a craft never counts as hostile to
                        // itself. A craft hostile to ships 0 and 2 marks those two flags.
                        if (!DangerFlags[s] && target != DangerShips[s] && craft.IsHostile(DangerShips[s]))
                            DangerFlags[s] = true;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Failure("Checking which ships hostile ships are after", e);
                return false;
            }
        }

        // --------------------------------------------------- the dispensing ship's homunculus ----

        /// <summary>
        /// DispenseHomunculusNow reads its send-out from GameSession.Homunculus — one mission value for
        /// every socket on every hull — so the ship it runs on is remembered and that read answered with
        /// the ship's own choice. Outside a mission nothing is changed.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Hull.HomunculusAndBiomassSocket", "DispenseHomunculusNow", PatchKind.Prefix)]
        static void DispensePrefix(Component __instance)
        {
            try
            {
                // Outside a mission the slot stays -1, so the Homunculus getter is left untouched.
                _dispensingSlot = FleetShips.Active ? FleetShips.Slot(FleetShips.OwnerOf(__instance)) : -1;
            }
            catch (Exception e)
            {
                _dispensingSlot = -1;
                Log.Failure("Reading which ship dispenses a homunculus", e);
            }
        }

        [GamePatch(Feature, "CG.Ship.Hull.HomunculusAndBiomassSocket", "DispenseHomunculusNow", PatchKind.Finalizer)]
        static void DispenseFinalizer()
        {
            // Cleared even if dispensing throws, so later reads of Homunculus elsewhere get the
            // game's value.
            _dispensingSlot = -1;
        }

        [GamePatch(Feature, "GameSession", "get_Homunculus", PatchKind.Postfix)]
        static void HomunculusPostfix(GameSession __instance, ref CarryableRef __result)
        {
            if (_dispensingSlot < 1)
                return;   // slot 0 keeps the game's own choice

            try
            {
                FleetPlan plan = FleetSession.Current;
                // With no plan, or no plan for that slot, the game's value stands.
                ShipPlan theirs = plan != null ? plan.Ship(_dispensingSlot) : null;
                if (theirs == null)
                    return;

                // The order is: the ship's own planned homunculus, then the session override
                // unless it came from the loaded ship's loadout, then the default homunculus.
                if (!theirs.Homunculus.IsNull)
                    __result = new CarryableRef(theirs.Homunculus);
                else if (!__instance.HomunculusOverride.IsNull && !IsShipAHomunculus(__instance))
                    __result = new CarryableRef(__instance.HomunculusOverride);
                else
                    __result = DataTable<DefaultAssetTable>.Instance.DefaultHomunculus;
            }
            catch (Exception e)
            {
                Log.Failure("Choosing a ship's homunculus", e);
            }
        }

        /// <summary>
        /// Does the session's homunculus override come from the loaded ship's own loadout - the same
        /// asset guid as the loadout's override?
        /// </summary>
        private static bool IsShipAHomunculus(GameSession session)
        {
            try
            {
                ShipLoadout loadout = session.ToLoadShipData;
                // Matches only when the loadout has a non-null override whose asset guid equals
                // the session's override.
                return loadout != null && loadout.HomunculusOverride != null && !loadout.HomunculusOverride.IsNull
                    && loadout.HomunculusOverride.AssetGuid == session.HomunculusOverride;
            }
            catch
            {
                return false;   // the default path
            }
        }

        // -------------------------------------------------------------- the ship's lights ----

        /// <summary>
        /// Light follows its ship: a breaker flip, a tracker or a danger-state change that is about
        /// another ship leaves this hull's lights alone.
        /// </summary>
        [GamePatch(Feature, "CG.Client.Ship.Hull.LightSourceController", "OnPowerBreakerFlipped", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Client.Ship.Hull.LightSourceController", "OnPlayerShipStartedBeingTracked", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Client.Ship.Hull.LightSourceController", "OnPlayerShipDangerState", PatchKind.Prefix)]
        static bool LightsPrefix(LightSourceController __instance)
        {
            try
            {
                // A light on no ship, or an event with no ship, passes through to the game.
                return !ShipEvents.ForeignTo(__instance);
            }
            catch (Exception e)
            {
                Log.Failure("Checking which ship a light event belongs to", e);
                // On error the light reacts as in the base game.
                return true;
            }
        }
    }
}
