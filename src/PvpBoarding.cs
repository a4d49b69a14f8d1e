/*
 * Enforces team-match boarding rules in two places. On the local client, Harmony patches on the
 * interaction raycast, ability activation, item pick-up and grappling hook hits find the target's
 * ship with ShipOf, then drop or stop whatever Blocked calls an enemy ship's own part and show a
 * throttled warning through Warn. On the host, prefixes on Photon RPCs and events for doors,
 * airlocks, power, synced switches, seats, sockets, ownership and building refuse requests from
 * another team's players and log them. Part lookups are cached by Unity instance id in static
 * tables that Awake, Start and Initialize postfixes fill and SessionStartPostfix clears or prunes
 * each session. Every check passes untouched while PvpCombat.Active is false, and an exception
 * inside a check lets the game's own code run.
 */
using BepInEx;
using CG.Client;
using CG.Client.Player.Interactions;
using CG.Client.Player.Interactions.Build;
using CG.Client.Ship;
using CG.Client.Ship.Hull;
using CG.Client.Ship.Interactions;
using CG.Client.Ship.Modules.Mediators;
using CG.Game;
using CG.Game.Player;
using CG.Game.SpaceObjects.Controllers;
using CG.Objects;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Ship.Object;
using CG.Space;
using CG.Utils;
using ExitGames.Client.Photon;
using Gameplay.Carryables;
using Gameplay.Enhancements;
using Gameplay.Power;
using Gameplay.SpacePlatforms;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace VoidCrewFleet
{
    // In a team match, a ship fleeted to another team is closed to the local
    // player and, at the host, to that team's players: its stations, items,
    // sockets, seats and doors. Its System Enhancement panels and module power
    // switches stay usable, and so do its doors once the team has hacked it.
    internal static class PvpBoarding
    {
        /// <summary>
        /// Feature name given to every GamePatch attribute in this class, so all these patches are
        /// grouped under one feature.
        /// </summary>
        public const string Feature = "PvP boarding rules";

        /// <summary>
        /// Together with WarningGapSeconds this limits warnings: the same text appears at most once
        /// every 20 seconds, and any warning at most once every 3 seconds.
        /// </summary>
        private const float WarningSeconds = 20f;
        private const float WarningGapSeconds = 3f;
        /// <summary>
        /// Reach in world units for AtPart; it is compared squared, so 8 becomes 64 against the
        /// squared distance.
        /// </summary>
        private const float SwitchReach = 8f;
        /// <summary>
        /// A clicker with no module mediator above it is reported as no power switch for this long,
        /// so a part probed on every frame does not repeat the parent search, yet it is looked at
        /// again after two seconds.
        /// </summary>
        private const float NoModuleSeconds = 2f;

        /// <summary>
        /// Photon event codes matched by the handlers below: 3 to 5 are the carrier requests kept
        /// by CarrierRequestPrefix, and 209 and 210 are the ownership events checked by
        /// OwnershipEventPrefix.
        /// </summary>
        private const byte InsertRequestEvent = 3;
        private const byte ReleaseRequestEvent = 4;
        private const byte EjectRequestEvent = 5;
        private const byte OwnershipRequestEvent = 209;
        private const byte OwnershipTransferEvent = 210;

        /// <summary>
        /// Per-component answers keyed by GetInstanceID, so the per-frame raycast checks pay for a
        /// GetComponentInParent search only once per part; SessionStartPostfix clears them.
        /// </summary>
        private static readonly Dictionary<int, bool> EnhancementParts = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> PowerSwitches = new Dictionary<int, bool>();
        /// <summary>
        /// Unscaled time until which a clicker without mediators counts as no power switch; the
        /// table is cleared wholesale once it passes 4096 entries.
        /// </summary>
        private static readonly Dictionary<int, float> NoModuleUntil = new Dictionary<int, float>();
        /// <summary>
        /// Ids of central computer power switches. IsModulePowerSwitch still returns false for
        /// them, so Blocked refuses them; this set only selects the warning text.
        /// </summary>
        private static readonly HashSet<int> MainPowerSwitches = new HashSet<int>();
        private static readonly Dictionary<int, bool> Stations = new Dictionary<int, bool>();
        /// <summary>
        /// Tables filled by the postfix patches that map an instance id to its live object. They
        /// persist across sessions except for entries whose object has been destroyed.
        /// </summary>
        private static readonly Dictionary<int, Component> PanelParts = new Dictionary<int, Component>();
        private static readonly Dictionary<int, AbstractDoor> DoorControls = new Dictionary<int, AbstractDoor>();
        private static readonly Dictionary<int, Component> PressurizeLevers = new Dictionary<int, Component>();
        private static readonly Dictionary<int, Component> SafetySwitches = new Dictionary<int, Component>();
        /// <summary>
        /// Scratch list reused by DropGone, because a dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<int> GoneIds = new List<int>();
        /// <summary>
        /// Last time each warning text was shown. _lastWarning starts at -100, so the 3-second gap
        /// never holds back the first warning.
        /// </summary>
        private static readonly Dictionary<string, float> WarningShown = new Dictionary<string, float>();
        private static float _lastWarning = -100f;
        /// <summary>
        /// Hook whose CanAttractCarryables HookHitPrefix switched off for the current TryHit;
        /// HookHitFinalizer switches it back on.
        /// </summary>
        private static GrapplingHookProjectile _hookToRestore;

        // True when the ship is fleeted to a team other than the local one.
        public static bool IsEnemyShip(PlayerControlledShip ship)
        {
            // Outside a team match, or for a null ship, nothing is an enemy.
            if (ship == null || !PvpCombat.Active)
            {
                return false;
            }
            int localTeam = PvpCombat.LocalTeam;
            // A negative local team yields false, so a local player without a team is never
            // blocked.
            if (localTeam < 0)
            {
                return false;
            }
            // A ship with no fleet slot (negative) is never an enemy. For example, with local team
            // 0 and a ship in a slot of team 1, the result is true.
            int slot = FleetShips.Slot(ship);
            return slot >= 0 && FleetShips.TeamOfSlot(slot) != localTeam;
        }

        // True when the given player is not of the ship's team (aboard or not).
        public static bool IsEnemyOf(int actor, PlayerControlledShip ship)
        {
            if (ship == null || !PvpCombat.Active)
            {
                return false;
            }
            // Works for any actor number, so host-side checks can use an RPC sender. An unknown
            // team or slot (negative) gives false, and the request then passes.
            int team = FleetShips.TeamOfActor(actor);
            int slot = FleetShips.Slot(ship);
            return team >= 0 && slot >= 0 && team != FleetShips.TeamOfSlot(slot);
        }

        // The ship a component or item belongs to: an item counts by the
        // socket it sits in, and not at all while a player carries it.
        public static PlayerControlledShip ShipOf(Component component)
        {
            if (component == null)
            {
                return null;
            }
            // An item in a socket counts by the socket's ship. An item carried by a player gives
            // null, so it is never an enemy part and never blocked. Any other carrier, or none,
            // falls back to the carryable's own owner.
            Grabbable grabbable = component as Grabbable;
            if (grabbable != null)
            {
                CarryableObject carryable = grabbable.Carryable;
                if (carryable == null)
                {
                    return null;
                }
                CarryablesSocket socket = carryable.Carrier as CarryablesSocket;
                if (socket != null)
                {
                    return FleetShips.OwnerOf(socket);
                }
                return carryable.Carrier is Player ? null : FleetShips.OwnerOf(carryable);
            }
            return FleetShips.OwnerOf(component);
        }

        // True for a part of a System Enhancement, or one registered by its
        // activators.
        public static bool IsEnhancementPart(Component component)
        {
            if (component == null)
            {
                return false;
            }
            // Parts registered by the activator postfixes count even when no Enhancement is among
            // their parents. Other components get one parent search, and its answer is cached
            // until the next session.
            int id = component.GetInstanceID();
            if (PanelParts.ContainsKey(id))
            {
                return true;
            }
            bool result;
            if (EnhancementParts.TryGetValue(id, out result))
            {
                return result;
            }
            result = component.GetComponentInParent<Enhancement>() != null;
            EnhancementParts[id] = result;
            return result;
        }

        // True for the power switch of one of the ship's modules; the central
        // computer's switch is recorded apart and does not count.
        public static bool IsModulePowerSwitch(Component component)
        {
            // Only a SwitchClicker can be a module power switch. Anything else is false at once
            // and is not cached.
            SwitchClicker clicker = component as SwitchClicker;
            if (clicker == null)
            {
                return false;
            }
            int id = clicker.GetInstanceID();
            bool known;
            // A cached answer, true or false, is final for this session.
            if (PowerSwitches.TryGetValue(id, out known))
            {
                return known;
            }
            float retry;
            // Inside the retry window a clicker that had no mediators is reported false without
            // searching again.
            if (NoModuleUntil.TryGetValue(id, out retry) && Time.unscaledTime < retry)
            {
                return false;
            }
            // The search includes inactive parents, so a mediator on a disabled object still
            // claims its switch.
            IShipModuleMediator[] mediators = clicker.GetComponentsInParent<IShipModuleMediator>(true);
            if (mediators.Length == 0)
            {
                // Caps the retry table. Clearing it only means some clickers are searched again
                // sooner.
                if (NoModuleUntil.Count > 4096)
                {
                    NoModuleUntil.Clear();
                }
                NoModuleUntil[id] = Time.unscaledTime + NoModuleSeconds;
                return false;
            }
            known = false;
            // The first mediator whose PowerSwitch property is this clicker decides. A central
            // computer's mediator or module records the id in MainPowerSwitches and leaves the
            // answer false; any other module makes it true. If no mediator owns the clicker, the
            // answer is false and, unlike the no-mediator case, it is cached for the session.
            foreach (IShipModuleMediator mediator in mediators)
            {
                if (PowerSwitchOf(mediator) != clicker)
                {
                    continue;
                }
                if (mediator is CentralShipComputerMediator || mediator.Module is CentralShipComputerModule)
                {
                    MainPowerSwitches.Add(id);
                    break;
                }
                known = true;
                break;
            }
            // Once an answer is cached, the retry entry is no longer needed.
            NoModuleUntil.Remove(id);
            PowerSwitches[id] = known;
            return known;
        }

        // A mediator's module power switch, read by reflection since not
        // every mediator type has the property.
        private static Component PowerSwitchOf(IShipModuleMediator mediator)
        {
            // Looks up a public property named PowerSwitch on the mediator's runtime type. The
            // result is null when the property is absent or when its value is not a Component.
            PropertyInfo property = mediator != null ? mediator.GetType().GetProperty("PowerSwitch") : null;
            return property != null ? property.GetValue(mediator, null) as Component : null;
        }

        // True for a button of a door other than the cockpit's, or an
        // airlock's pressurization lever.
        private static bool IsDoorControl(Component component)
        {
            // A recorded door button counts only while its door still exists and is not a cockpit
            // door, so cockpit buttons fall through to Blocked's refusal. Other components count
            // when they are a registered pressurization lever.
            int id = component.GetInstanceID();
            AbstractDoor door;
            if (DoorControls.TryGetValue(id, out door))
            {
                return door != null && !PvpHack.IsCockpitDoor(door);
            }
            return PressurizeLevers.ContainsKey(id);
        }

        // True when a hit or interaction must be ignored: an enemy ship's own
        // part (its System Enhancements and module power switches stay).
        private static bool Blocked(Component interactable)
        {
            // Order of the decision: a part not of an enemy ship passes; enhancement parts and
            // module power switches pass; door controls pass only with the local team's hacked
            // access; everything else is blocked. For example, an enemy airlock button is blocked
            // before the hack and usable after it.
            if (interactable == null || !PvpCombat.Active)
            {
                return false;
            }
            PlayerControlledShip ship = ShipOf(interactable);
            if (!IsEnemyShip(ship))
            {
                return false;
            }
            if (IsEnhancementPart(interactable) || IsModulePowerSwitch(interactable))
            {
                return false;
            }
            // Door controls stay usable once the local team has hacked access.
            return !IsDoorControl(interactable) || !PvpHack.LocalHasAccess(ship);
        }

        /// <summary>
        /// Counts recorded door buttons on this ship, not doors, so a door with two buttons adds 2
        /// to the total. Without local access the result is "0 of N"; with access, every
        /// non-cockpit button counts as usable.
        /// </summary>
        public static string DescribeAccess(PlayerControlledShip ship)
        {
            int total = 0;
            int usable = 0;
            foreach (KeyValuePair<int, AbstractDoor> pair in DoorControls)
            {
                if (pair.Value == null || FleetShips.OwnerOf(pair.Value) != ship)
                {
                    continue;
                }
                total++;
                if (!PvpHack.IsCockpitDoor(pair.Value) && PvpHack.LocalHasAccess(ship))
                {
                    usable++;
                }
            }
            return usable + " of " + total + " door controls usable by the local team";
        }

        // Records the door each button panel opens.
        [GamePatch(Feature, "CG.Client.Ship.Interactions.DoorActor", "Start", PatchKind.Postfix)]
        private static void DoorActorPostfix(DoorActor __instance, List<ClickerInteractable> ___clickers)
        {
            // Panels whose door is null record nothing. Running again for the same clicker
            // overwrites its entry.
            if (___clickers == null || __instance.Door == null)
            {
                return;
            }
            foreach (ClickerInteractable clicker in ___clickers)
            {
                if (clicker != null)
                {
                    DoorControls[clicker.GetInstanceID()] = __instance.Door;
                }
            }
        }

        // An airlock panel's pressurization lever and safety switch, for the
        // checks and warnings.
        [GamePatch(Feature, "CG.Client.Ship.AirlockButtonPanel", "Initialize", PatchKind.Postfix)]
        private static void AirlockPanelPostfix(ClickerInteractable ___pressurizationSwitch, SwitchClicker ___safetySwitch)
        {
            // Either field may be missing on a panel; each one present is registered on its own.
            if (___pressurizationSwitch != null)
            {
                PressurizeLevers[___pressurizationSwitch.GetInstanceID()] = ___pressurizationSwitch;
            }
            if (___safetySwitch != null)
            {
                SafetySwitches[___safetySwitch.GetInstanceID()] = ___safetySwitch;
            }
        }

        // A new session may reuse instance ids freed by the destroyed previous
        // ones: stale entries could hand another game's object to the checks.
        [GamePatch(Feature, "CG.GameLoopStateMachine.GameStates.GSIngame", "OnEnter", PatchKind.Postfix, Optional = true)]
        private static void SessionStartPostfix()
        {
            // Tables that hold only ids and answers are cleared outright. Tables that hold objects
            // are pruned instead, so parts still alive keep their registration from the Awake,
            // Start or Initialize that recorded them.
            EnhancementParts.Clear();
            PowerSwitches.Clear();
            NoModuleUntil.Clear();
            MainPowerSwitches.Clear();
            Stations.Clear();
            WarningShown.Clear();
            DropGone(PanelParts);
            DropGone(DoorControls);
            DropGone(PressurizeLevers);
            DropGone(SafetySwitches);
        }

        /// <summary>
        /// Unity's == reports a destroyed object as null, which marks an entry as gone. Ids are
        /// collected first and removed afterwards because the dictionary cannot change during the
        /// foreach.
        /// </summary>
        private static void DropGone<T>(Dictionary<int, T> parts) where T : UnityEngine.Object
        {
            GoneIds.Clear();
            foreach (KeyValuePair<int, T> pair in parts)
            {
                if (pair.Value == null)
                {
                    GoneIds.Add(pair.Key);
                }
            }
            foreach (int id in GoneIds)
            {
                parts.Remove(id);
            }
        }

        /// <summary>
        /// The station flag only selects the seat and terminal text. For example, text A shown at
        /// t=0 and asked again at t=5 passes the 3-second gap but is skipped by the 20-second rule,
        /// leaving _lastWarning at 0; a different text B at t=5 is shown.
        /// </summary>
        private static void Warn(Component blocked, bool station)
        {
            // No warning while the local player holds a hack terminal. And
            // throttle: a block can repeat every frame while the player
            // stays in reach of the blocked part.
            if (blocked == null
                || Time.unscaledTime - _lastWarning < WarningGapSeconds
                || HackTerminal.LocalHeld != null)
            {
                return;
            }
            string text = WarningText(blocked, station);
            // The same text is not shown again for a while.
            float shown;
            if (WarningShown.TryGetValue(text, out shown)
                && Time.unscaledTime - shown < WarningSeconds)
            {
                return;
            }
            _lastWarning = Time.unscaledTime;
            WarningShown[text] = _lastWarning;
            // Failures in publishing the warning are swallowed, so a warning can never break the
            // interaction check that called it.
            try
            {
                if (ViewEventBus.Instance != null)
                {
                    ViewEventBus.Instance.OnShowQuickWarning.Publish(text);
                }
            }
            catch (Exception)
            {
            }
        }

        private static string WarningText(Component blocked, bool station)
        {
            // Checks run from the most specific to the least: cockpit door, airlock safety switch,
            // central computer switch, unhacked door control, item, station, and then a general
            // text that depends on the hack.
            int id = blocked.GetInstanceID();
            AbstractDoor door;
            if (DoorControls.TryGetValue(id, out door) && door != null && PvpHack.IsCockpitDoor(door))
            {
                return "ENEMY COCKPIT: its doors never open for enemies.";
            }
            if (SafetySwitches.ContainsKey(id))
            {
                return "ENEMY SHIP: the airlock safety override is for its own crew only.";
            }
            if (MainPowerSwitches.Contains(id))
            {
                return "ENEMY SHIP: the central computer's power switch is for its own crew only.";
            }
            // Access is read for the part's own ship. A carried item gives a null ship here.
            bool hacked = PvpHack.LocalHasAccess(ShipOf(blocked));
            if (!hacked && IsDoorControl(blocked))
            {
                return "ENEMY SHIP: hack one of its airlocks to use its doors.";
            }
            // IsDoorControl is false for cockpit buttons, but those already returned the cockpit
            // text above.
            if (blocked is Grabbable || blocked is SocketInteractable || blocked is CarryableObject)
            {
                return "ENEMY SHIP: you can't take its items.";
            }
            if (station || IsStation(blocked))
            {
                return "ENEMY SHIP: its seats, helm, turrets, terminals and clone tubes are for its own crew only.";
            }
            return hacked
                ? "ENEMY SHIP: only its doors, System Enhancement panels and power switches."
                : "ENEMY SHIP: only its System Enhancement panels and power switches (hack an airlock for its doors).";
        }

        /// <summary>
        /// Anything with an IAbilityActivator among its parents counts as a station. The answer is
        /// cached per id until the next session.
        /// </summary>
        private static bool IsStation(Component component)
        {
            int id = component.GetInstanceID();
            bool result;
            if (Stations.TryGetValue(id, out result))
            {
                return result;
            }
            // The activator is an interface, so it is cast to Component for Unity's null check.
            result = (component.GetComponentInParent<IAbilityActivator>() as Component) != null;
            Stations[id] = result;
            return result;
        }

        // An enhancement's cryptic core and its clicker are parts of its panel.
        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementCrypticActivator", "Awake", PatchKind.Postfix)]
        private static void CrypticActivatorPostfix(CrypticCore ___cryptic, ClickerInteractable ___crypticClicker)
        {
            // Registering both lets IsEnhancementPart accept the core and its clicker without a
            // parent search, even where no Enhancement is among their parents.
            if (___cryptic != null)
            {
                PanelParts[___cryptic.GetInstanceID()] = ___cryptic;
            }
            if (___crypticClicker != null)
            {
                PanelParts[___crypticClicker.GetInstanceID()] = ___crypticClicker;
            }
        }

        // An enhancement's switch is part of its panel.
        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementSwitchActivator", "Awake", PatchKind.Postfix)]
        private static void SwitchActivatorPostfix(SwitchClicker ___switchClicker)
        {
            // Registered so the enhancement's switch is never mistaken for a blocked switch of the
            // enemy ship.
            if (___switchClicker != null)
            {
                PanelParts[___switchClicker.GetInstanceID()] = ___switchClicker;
            }
        }

        // A blocked hit of the interaction raycast is dropped; a close one
        // shows a warning.
        [GamePatch(Feature, "CG.Client.Player.Interactions.RaycastHandler", "IsValidInteractableHit", PatchKind.Postfix)]
        private static void ValidHitPostfix(ref bool __result, ref AbstractInteractable interactable, float distance)
        {
            // A hit the game already rejected, or a missing interactable, is left alone.
            if (!__result || interactable == null)
            {
                return;
            }
            try
            {
                // Kept before the ref parameter is cleared, so Warn still gets the blocked part.
                AbstractInteractable hit = interactable;
                if (!Blocked(hit))
                {
                    return;
                }
                // Clearing both the result and the interactable makes the raycast treat the hit as
                // nothing. Only hits closer than 2.3 units warn, so a part seen from across a room
                // is dropped quietly.
                __result = false;
                interactable = null;
                if (distance < 2.3f)
                {
                    Warn(hit, false);
                }
            }
            catch (Exception exception)
            {
                // On failure the hit stays as the game decided.
                Log.Failure("Checking an interaction on the enemy ship", exception);
            }
        }

        // The interactable the raycast settles on is dropped when blocked too.
        [GamePatch(Feature, "CG.Client.Player.Interactions.RaycastHandler", "FindInteractable", PatchKind.Postfix)]
        private static void FindInteractablePostfix(ref AbstractInteractable interactable)
        {
            // This second gate on the final choice gives no warning; warnings come from
            // ValidHitPostfix.
            if (interactable == null)
            {
                return;
            }
            try
            {
                if (Blocked(interactable))
                {
                    interactable = null;
                }
            }
            catch (Exception exception)
            {
                Log.Failure("Checking an interaction on the enemy ship", exception);
            }
        }

        // Abilities the local character starts on a blocked activator of the
        // enemy ship are stopped, with a warning.
        [GamePatch(Feature, "CustomCharacterLocomotion", "OnActivateAbilities", PatchKind.Prefix)]
        private static bool ActivateAbilitiesPrefix(CustomCharacterLocomotion __instance, IAbilityActivator activator, bool activate)
        {
            // Only activations are checked. Deactivation always passes, so an ability can always
            // be stopped.
            if (!activate || !PvpCombat.Active)
            {
                return true;
            }
            try
            {
                // Only the local player's character is checked. Other characters' locomotion runs
                // as the game decides.
                if (LocalPlayer.Instance == null || __instance == null
                    || __instance.gameObject != LocalPlayer.Instance.gameObject)
                {
                    return true;
                }
                Component target = activator as Component;
                if (target == null || !Blocked(target))
                {
                    return true;
                }
                Log.Verbose("PvP: blocked " + target.GetType().Name + " on the enemy ship.");
                Warn(target, true);
                // Returning false skips the game's method, so the ability never starts.
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Checking an action on the enemy ship", exception);
                // On failure the ability proceeds.
                return true;
            }
        }

        // A grappling hook hitting an item of a ship that is an enemy to its
        // thrower does not pull items in for that hit.
        [GamePatch(Feature, "GrapplingHookProjectile", "TryHit", PatchKind.Prefix, Optional = true)]
        private static void HookHitPrefix(GrapplingHookProjectile __instance, Collider hitCollider)
        {
            // Reset first, so the finalizer restores only a hook that this call switched off.
            _hookToRestore = null;
            if (__instance == null || !__instance.CanAttractCarryables || hitCollider == null || !PvpCombat.Active)
            {
                return;
            }
            try
            {
                // Hits on anything that is not a carryable item are ignored.
                CarryableObject target = HookTarget(__instance, hitCollider);
                if (target == null)
                {
                    return;
                }
                Player thrower = HookThrower(__instance);
                // The thrower's actor comes from its view's owner. If the thrower is not found,
                // the local actor is used.
                int actor = thrower != null && thrower.photonView != null
                    ? thrower.photonView.OwnerActorNr
                    : FleetShips.LocalActor;
                // The item is judged by its Grabbable when it has one, which makes ShipOf count it
                // by its socket; otherwise the carryable's own owner counts.
                Component centre = target.GetComponent<Grabbable>();
                if (centre == null)
                {
                    centre = target;
                }
                if (!IsEnemyOf(actor, ShipOf(centre)))
                {
                    return;
                }
                // Attraction is switched off for this hit only; the finalizer switches it back on
                // after TryHit.
                __instance.CanAttractCarryables = false;
                _hookToRestore = __instance;
                // Only the local player's own throws show a warning.
                if (thrower != null && thrower == LocalPlayer.Instance)
                {
                    Warn(centre, false);
                }
            }
            catch (Exception exception)
            {
                Log.Failure("Checking a grappling hook hit on the enemy ship", exception);
            }
        }

        // The lock is released after TryHit, whatever the game does with the
        // hit.
        [GamePatch(Feature, "GrapplingHookProjectile", "TryHit", PatchKind.Finalizer, Optional = true)]
        private static void HookHitFinalizer()
        {
            // A Harmony finalizer runs even when TryHit throws. Returning void leaves any
            // exception as it was, so the hook's flag is always restored.
            GrapplingHookProjectile hook = _hookToRestore;
            _hookToRestore = null;
            if (hook != null)
            {
                hook.CanAttractCarryables = true;
            }
        }

        private static CarryableObject HookTarget(GrapplingHookProjectile hook, Collider hit)
        {
            IDamageReceiver receiver;
            // While the hook is simulated, the damage receiver is looked up on the object that the
            // hit's ConnectedSimulationObject links to; otherwise it is looked up among the
            // collider's parents. Any receiver that is not a CarryableObject gives null.
            ConnectedSimulationObject simulated = hook.IsBeingSimulated
                ? hit.GetComponentInParent<ConnectedSimulationObject>()
                : null;
            if (simulated != null)
            {
                receiver = simulated.ConnectedObject != null
                    ? simulated.ConnectedObject.GetComponent<IDamageReceiver>()
                    : null;
            }
            else
            {
                receiver = hit.GetComponentInParent<IDamageReceiver>();
            }
            return receiver as CarryableObject;
        }

        private static Player HookThrower(GrapplingHookProjectile hook)
        {
            // Scans every player for the one whose grappling ability has this hook as its active
            // head projectile. The result is null without a game, or when nobody matches.
            ClientGame game = ClientGame.Current;
            if (game == null || game.Players == null)
            {
                return null;
            }
            foreach (Player player in game.Players)
            {
                if (player == null || player.Locomotion == null)
                {
                    continue;
                }
                ChannelGrapplingHook ability = player.Locomotion.GetAbility<ChannelGrapplingHook>();
                if (ability != null && ability.ActiveHeadProjectileInstance == (MonoBehaviour)hook)
                {
                    return player;
                }
            }
            return null;
        }

        // Picking up a blocked item of the enemy ship.
        [GamePatch(Feature, "CarryableInteract", "StartInteraction", PatchKind.Prefix, Optional = true,
            Arguments = new string[] { "CG.Client.Player.Interactions.AbstractInteractable", "System.Boolean" })]
        private static bool StartInteractionPrefix(AbstractInteractable interactable, LocalPlayer ___player)
        {
            // Only the local player's own CarryableInteract is checked.
            if (interactable == null || !PvpCombat.Active)
            {
                return true;
            }
            try
            {
                if (___player == null || ___player != LocalPlayer.Instance || !Blocked(interactable))
                {
                    return true;
                }
                // Quiet: a pick-up may be attempted again and again.
                Log.Verbose("PvP: blocked picking up " + interactable.GetType().Name + " of the enemy ship.");
                // Returning false skips the pick-up without a warning.
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Checking a pick-up on the enemy ship", exception);
                return true;
            }
        }

        // A module of the enemy ship is no valid upgrade target.
        [GamePatch(Feature, "CG.Ship.Object.InteractiveCarryableModuleUpgrader", "IsInvalidUpgradeTarget", PatchKind.Postfix)]
        private static void UpgradeTargetPostfix(CellModule module, ref bool __result)
        {
            // This can only turn a valid target into an invalid one, never the reverse.
            if (__result || module == null || !PvpCombat.Active)
            {
                return;
            }
            if (IsEnemyShip(FleetShips.OwnerOf(module)))
            {
                __result = true;
            }
        }

        // Door requests: another team opens only non-cockpit doors, and only
        // with hacked access; a refused client is told the door's state.
        [GamePatch(Feature, "DoorController", "RequestOpenOnMaster", PatchKind.Prefix)]
        private static bool DoorRequestPrefix(DoorController __instance, int index, PhotonMessageInfo info, List<AbstractDoor> ____shipDoors)
        {
            // A request with no sender passes. For example, a team 1 player asking to open a
            // non-cockpit door of team 0's ship passes once team 1 has access; a cockpit door, or
            // an index outside the list, is always refused.
            if (!PvpCombat.Active || info.Sender == null)
            {
                return true;
            }
            try
            {
                PlayerControlledShip ship = FleetShips.OwnerOf(__instance);
                if (!IsEnemyOf(info.Sender.ActorNumber, ship))
                {
                    return true;
                }
                AbstractDoor door = ____shipDoors != null && index >= 0 && index < ____shipDoors.Count
                    ? ____shipDoors[index]
                    : null;
                if (door != null && !PvpHack.IsCockpitDoor(door)
                    && PvpHack.HasAccess(FleetShips.TeamOfActor(info.Sender.ActorNumber), ship))
                {
                    return true;
                }
                // The client is told the door's state only when the index is in range. An
                // out-of-range request is refused without a reply.
                if (____shipDoors != null && index >= 0 && index < ____shipDoors.Count)
                {
                    __instance.GetComponent<PhotonView>().RPC("NotifyClientOfOutcome", info.Sender, new object[]
                    {
                        ____shipDoors[index].IsOpen,
                        index
                    });
                }
                LogRefusal("a door", ship, info.Sender.ActorNumber);
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Checking a door request", exception);
                return true;
            }
        }

        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.AirlockController", "NetworkAirlockOpenRequest", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.AirlockController", "NetworkStartPressurization", PatchKind.Prefix)]
        private static bool AirlockRequestPrefix(AirlockController __instance, PhotonMessageInfo info)
        {
            return AirlockRequest(__instance, info, true);
        }

        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.AirlockController", "NetworkSafetyRequest", PatchKind.Prefix)]
        private static bool AirlockSafetyPrefix(AirlockController __instance, PhotonMessageInfo info)
        {
            return AirlockRequest(__instance, info, false);
        }

        /// <summary>
        /// With accessAllows true, hacked access lets another team open and pressurize airlocks.
        /// The safety override passes false, so another team is always refused it.
        /// </summary>
        private static bool AirlockRequest(AirlockController __instance, PhotonMessageInfo info, bool accessAllows)
        {
            if (!PvpCombat.Active || info.Sender == null)
            {
                return true;
            }
            try
            {
                PlayerControlledShip ship = FleetShips.OwnerOf(__instance);
                if (!IsEnemyOf(info.Sender.ActorNumber, ship))
                {
                    return true;
                }
                if (accessAllows && PvpHack.HasAccess(FleetShips.TeamOfActor(info.Sender.ActorNumber), ship))
                {
                    return true;
                }
                LogRefusal(accessAllows ? "an airlock control" : "an airlock's safety override", ship, info.Sender.ActorNumber);
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Checking an airlock request", exception);
                return true;
            }
        }

        // Ship power.
        [GamePatch(Feature, "Gameplay.Power.PowerSystem", "RequestPowerChange", PatchKind.Prefix, Optional = true)]
        private static bool ShipPowerRequestPrefix(PowerSystem __instance)
        {
            // No holder is given, so another team's change to ship power passes only when the part
            // lies under an item or a character.
            return AllowRequest(__instance, __instance.photonView, "the ship's power", null);
        }

        // System power: the drain is its own holder, so a player at its
        // module's power switch is let through.
        [GamePatch(Feature, "Gameplay.Power.PowerDrain", "RequestSetPowerState", PatchKind.Prefix, Optional = true)]
        private static bool SystemPowerRequestPrefix(PowerDrain __instance)
        {
            return AllowRequest(__instance, __instance.photonView, "a system's power", __instance);
        }

        // Power lines.
        [GamePatch(Feature, "Gameplay.Power.PowerPropagator", "RequestSetPowerState", PatchKind.Prefix, Optional = true)]
        private static bool PowerLineRequestPrefix(PowerPropagator __instance)
        {
            // No holder is given, so power lines have no standing-at-the-switch exception.
            return AllowRequest(__instance, __instance.photonView, "a power line", null);
        }

        // Switchable enhancement panels.
        [GamePatch(Feature, "Gameplay.Enhancements.Enhancement", "StateChangePun", PatchKind.Prefix, Optional = true)]
        private static bool PanelStateRequestPrefix(Enhancement __instance)
        {
            // No holder is given, so another team's panel state change is refused unless the part
            // is carried.
            return AllowRequest(__instance, __instance.photonView, "a panel", null);
        }

        // Synced switch values: the component holding the changed value
        // decides whether a player standing at it is let through.
        [GamePatch(Feature, "ChangeResponsivePun", "RequestBool", PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "ChangeResponsivePun", "RequestByte", PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "ChangeResponsivePun", "RequestInt", PatchKind.Prefix, Optional = true)]
        private static bool SyncedValueRequestPrefix(ChangeResponsivePun __instance, int index, ChangeResponsivePun.ChangeResponsiveWrapper[] ___ChangeResponsives)
        {
            // A missing array, an out-of-range index or an empty wrapper gives a null holder, and
            // the request is then judged without the switch exception.
            ChangeResponsivePun.ChangeResponsiveWrapper wrapper = ___ChangeResponsives != null
                ? (index >= 0 && index < ___ChangeResponsives.Length ? ___ChangeResponsives[index] : null)
                : null;
            MonoBehaviour holder = wrapper != null && wrapper.changeResponsive != null
                ? wrapper.changeResponsive.Component
                : null;
            return AllowRequest(__instance, __instance.photonView, "a switch", holder);
        }

        // Refuses a request to change a part of a fleeted ship when it comes
        // from a player of another team, or from a player who has left.
        private static bool AllowRequest(Component part, PhotonView view, string what, Component holder)
        {
            // Order of the checks: the local player and the host pass; a part of an unfleeted ship
            // or of the sender's own team passes; parts under items or characters pass; a sender
            // standing at the part's switch passes; anything else is refused. For example, player
            // 7 of team 1 turning a module switch on team 0's ship passes when aboard, alive and
            // within 8 units of the switch, and is refused from 10 units away.
            if (!PvpCombat.Active || part == null)
            {
                return true;
            }
            int actor;
            bool cast = RpcSender.Of(view, out actor);
            // Without a known sender, only a request from a player who has
            // left the room is checked.
            if (!cast && !RpcSender.FromAbsentPlayer(view))
            {
                return true;
            }
            try
            {
                // Our own requests and the host's pass.
                if (cast && (actor == FleetShips.LocalActor || Net.FromHost(actor)))
                {
                    return true;
                }
                PlayerControlledShip ship = FleetShips.OwnerOf(part);
                int slot = FleetShips.Slot(ship);
                // The && binds before the ||. With no known sender the team check is skipped, so
                // an absent player's change to any fleeted ship's part is refused unless the part
                // is carried.
                if (slot < 0 || cast && FleetShips.TeamOfActor(actor) == FleetShips.TeamOfSlot(slot))
                {
                    return true;
                }
                // Parts of items and of characters are not the ship's.
                if (Carried(part) || holder != null && Carried(holder))
                {
                    return true;
                }
                // A player standing at the switch the part is used through may
                // change it.
                Component usable = cast ? UsableBy(holder) : null;
                if (cast && usable != null && AtPart(actor, ship, usable))
                {
                    return true;
                }
                string detail = cast
                    ? "asked by player " + actor + ", who is not on its team"
                    : "replayed from a player who has left the room";
                // The info line is keyed by the part kind and the actor, so each player's first
                // refusal of each kind reaches the normal log. Every refusal goes to the verbose
                // log.
                Log.InfoOnce("pvp refused " + what + " " + actor, "PvP: refused a change to " + what + " of " + FleetShips.Describe(ship) + " " + detail + " (further ones are only logged in verbose mode).");
                Log.Verbose("PvP: refused a change to " + what + " of " + FleetShips.Describe(ship) + " " + detail + ".");
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Checking a request from another team", exception);
                return true;
            }
        }

        // A part of an item or of a character, not of a ship.
        private static bool Carried(Component component)
        {
            // Searches parents for a CarryableObject or a Player, so a part anywhere inside an
            // item or a character counts as carried.
            return component.GetComponentInParent<CarryableObject>() != null
                || component.GetComponentInParent<Player>() != null;
        }

        // The switch a part is used through: the module power switch for a
        // power drain, the enhancement's interactable for its parts, nothing
        // for anything else.
        private static Component UsableBy(Component holder)
        {
            // A power drain is used through its module's switch, which may be null. An enhancement
            // part is used through its Enhancement's InteractableTransform, or through the part
            // itself when no Enhancement is among its parents. Anything else has no switch, so the
            // sender gets no exception.
            if (holder == null)
            {
                return null;
            }
            PowerDrain drain = holder as PowerDrain;
            if (drain != null)
            {
                return ModulePowerSwitchOf(drain);
            }
            if (!IsEnhancementPart(holder))
            {
                return null;
            }
            Enhancement enhancement = holder.GetComponentInParent<Enhancement>();
            return enhancement != null ? enhancement.InteractableTransform : holder;
        }

        // True when the player is alive, aboard the ship and within reach of
        // the part.
        private static bool AtPart(int actor, PlayerControlledShip ship, Component part)
        {
            // A dead player, a player aboard another ship or no ship, or an actor with no
            // character is never at the part. Distance runs from the character's root to the
            // part's transform.
            Player player = FleetShips.CharacterOf(actor);
            if (player == null || PlayerLife.IsDead(player) || FleetShips.AboardShip(player) != ship)
            {
                return false;
            }
            return (player.transform.position - part.transform.position).sqrMagnitude <= SwitchReach * SwitchReach;
        }

        // The power switch of a module mediator on the drain, other than the
        // central computer's.
        private static Component ModulePowerSwitchOf(PowerDrain drain)
        {
            // Searches only the drain's own GameObject, not its parents, and skips the central
            // computer. The first module with a power switch wins.
            foreach (IShipModuleMediator mediator in drain.GetComponents<IShipModuleMediator>())
            {
                if (mediator is CentralShipComputerMediator || mediator.Module is CentralShipComputerModule)
                {
                    continue;
                }
                Component sw = PowerSwitchOf(mediator);
                if (sw != null)
                {
                    return sw;
                }
            }
            return null;
        }

        // Seat requests from another team are refused.
        [GamePatch(Feature, "TakeoverChair", "RequestSitInChair", PatchKind.Prefix, Optional = true)]
        private static bool SeatRequestPrefix(TakeoverChair __instance, PhotonMessageInfo info)
        {
            // A request with no sender passes; unlike the door and socket checks, this one makes
            // no exception for the host.
            if (!PvpCombat.Active || info.Sender == null)
            {
                return true;
            }
            try
            {
                PlayerControlledShip ship = FleetShips.OwnerOf(__instance);
                // A chair with no owner of its own counts by the ship of the module it is
                // connected to.
                if (ship == null)
                {
                    ship = FleetShips.OwnerOf(((ChairBase)__instance).ConnectedModule);
                }
                int actor = info.Sender.ActorNumber;
                if (!IsEnemyOf(actor, ship))
                {
                    return true;
                }
                LogRefusal("the seat " + __instance.name, ship, actor);
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Checking a seat request", exception);
                return true;
            }
        }

        // Ownership requests for the item held in an enemy ship's socket are
        // refused to the other team.
        [GamePatch(Feature, "Gameplay.Carryables.Carrier", "OnOwnershipRequest", PatchKind.Prefix, Optional = true)]
        private static bool SocketItemRequestPrefix(Carrier __instance, PhotonView targetView, Photon.Realtime.Player requestingPlayer)
        {
            // A request with no player or no view passes.
            if (!PvpCombat.Active || requestingPlayer == null || targetView == null)
            {
                return true;
            }
            try
            {
                CarryableObject payload = __instance.Payload;
                // Only the owner of the view acts on this, and only when the view is the carrier's
                // current payload; every other request passes untouched.
                if (!targetView.IsMine || payload == null || payload.ViewID != targetView.ViewID)
                {
                    return true;
                }
                // A socket inside a carryable, or a carrier that is not a socket, gives no ship,
                // and the request then passes.
                PlayerControlledShip ship = SocketShip(__instance.Owner as CarryablesSocket);
                int actor = requestingPlayer.ActorNumber;
                if (Net.FromHost(actor) || !IsEnemyOf(actor, ship))
                {
                    return true;
                }
                LogRefusal("the item " + payload.name + " in a socket", ship, actor);
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Checking a request for an item in a socket", exception);
                return true;
            }
        }

        /// <summary>
        /// Each OnEvent call overwrites this field, with null for any other code. A socket handler
        /// therefore sees only the event being dispatched, and takes it once it has matched.
        /// </summary>
        private static EventData _carrierRequest;

        // Carrier requests (insert, release, eject) arrive as events: the
        // current one is kept for the handlers below, which check whose
        // socket it targets.
        [GamePatch(Feature, "Photon.Pun.PhotonNetwork", "OnEvent", PatchKind.Prefix, Optional = true, AfterGameLoad = true)]
        private static void CarrierRequestPrefix(EventData photonEvent)
        {
            // A null event reads as code 0 and clears the field.
            byte code = photonEvent != null ? photonEvent.Code : (byte)0;
            _carrierRequest = code >= 3 && code <= 5 ? photonEvent : null;
        }

        [GamePatch(Feature, "Gameplay.Carryables.CarrierCarryableHandler", "TryInsertCarryable", PatchKind.Prefix, Optional = true)]
        private static bool InsertRequestPrefix(PhotonView ___photonView, ICarrierComponent ___carrier, ref RSG.IPromise __result)
        {
            // Each handler passes the event code of its own request kind, so a call made outside
            // the dispatch of a matching event passes.
            return SocketRequest(3, ___photonView, ___carrier, ref __result);
        }

        [GamePatch(Feature, "Gameplay.Carryables.CarrierCarryableHandler", "TryReleaseCarryable", PatchKind.Prefix, Optional = true)]
        private static bool ReleaseRequestPrefix(PhotonView ___photonView, ICarrierComponent ___carrier, ref RSG.IPromise __result)
        {
            return SocketRequest(4, ___photonView, ___carrier, ref __result);
        }

        [GamePatch(Feature, "Gameplay.Carryables.CarrierCarryableHandler", "TryEjectCarryable", PatchKind.Prefix, Optional = true)]
        private static bool EjectRequestPrefix(PhotonView ___photonView, ICarrierComponent ___carrier, ref RSG.IPromise __result)
        {
            return SocketRequest(5, ___photonView, ___carrier, ref __result);
        }

        private static bool SocketRequest(byte code, PhotonView view, ICarrierComponent carrierComponent, ref RSG.IPromise result)
        {
            // The event must carry the code of this request kind, and its first custom datum must
            // be this handler's view id. For example, an insert event naming view 1001 is checked
            // by the handler of view 1001 and ignored by the one for view 1002.
            EventData eventData = _carrierRequest;
            if (eventData == null || eventData.Code != code || view == null || !PvpCombat.Active)
            {
                return true;
            }
            try
            {
                object[] args = eventData.CustomData as object[];
                if (args == null || args.Length == 0 || !(args[0] is int) || (int)args[0] != view.ViewID)
                {
                    return true;
                }
                // The event is taken here, so no later handler acts on it again.
                _carrierRequest = null;
                Carrier carrier = carrierComponent as Carrier;
                CarryablesSocket socket = carrier != null ? carrier.Owner as CarryablesSocket : null;
                PlayerControlledShip ship = SocketShip(socket);
                // The actor is the event's sender, so the host's requests pass.
                int actor = eventData.Sender;
                if (Net.FromHost(actor) || !IsEnemyOf(actor, ship))
                {
                    return true;
                }
                // A refused request answers with a rejected promise.
                RSG.Promise rejected = new RSG.Promise();
                rejected.Reject(new Exception("refused to a player of the other team"));
                result = rejected;
                LogRefusal("the socket " + socket.name, ship, actor);
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Checking a socket request", exception);
                return true;
            }
        }

        // Ownership requests (209) and transfers (210) of a view that can be
        // taken over are dropped when a player of another team asks for a
        // part of an enemy ship.
        [GamePatch(Feature, "Photon.Pun.PhotonNetwork", "OnEvent", PatchKind.Prefix, Optional = true, AfterGameLoad = true)]
        private static bool OwnershipEventPrefix(EventData photonEvent)
        {
            byte code = photonEvent != null ? photonEvent.Code : (byte)0;
            if (code != 209 && code != 210 || !PvpCombat.Active)
            {
                return true;
            }
            try
            {
                // The data is expected as ints: the view id first, then the actor named by the
                // event.
                int[] customData = photonEvent.CustomData as int[];
                if (customData == null || customData.Length < 2)
                {
                    return true;
                }
                // The request names its requester in the sender, the others
                // name them in the event itself.
                int actor = code == 209 ? photonEvent.Sender : customData[1];
                // An actor number of zero or less is treated as unknown and passes, as does the
                // host.
                if (actor <= 0 || Net.FromHost(actor))
                {
                    return true;
                }
                PhotonView view = PhotonView.Find(customData[0]);
                // Only views whose ownership can be taken over are checked; other views pass.
                if (view == null || view.OwnershipTransfer != OwnershipOption.Takeover)
                {
                    return true;
                }
                PlayerControlledShip ship = ShipOfView(view);
                if (!IsEnemyOf(actor, ship))
                {
                    return true;
                }
                LogRefusal(view.name, ship, actor);
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Checking a change of owner", exception);
                return true;
            }
        }

        private static PlayerControlledShip ShipOfView(PhotonView view)
        {
            // A view under a carryable counts by the socket that holds the item, so an item
            // outside any socket belongs to no ship. Any other view counts by its owner.
            CarryableObject carryable = view.GetComponentInParent<CarryableObject>();
            return carryable == null ? FleetShips.OwnerOf(view) : SocketShip(carryable.Carrier as CarryablesSocket);
        }

        private static PlayerControlledShip SocketShip(CarryablesSocket socket)
        {
            // A socket inside a carryable belongs to the item, not to a ship, and gives null.
            if (socket == null || socket.GetComponentInParent<CarryableObject>() != null)
            {
                return null;
            }
            return FleetShips.OwnerOf(socket);
        }

        // Taking apart, upgrading and building modules of an enemy ship are
        // refused to the other team.
        [GamePatch(Feature, "CG.Client.Player.Interactions.Build.BuildProcessController", "DeconstructModuleInternal", PatchKind.Prefix, Optional = true)]
        private static bool DeconstructRequestPrefix(int moduleViewId, PhotonMessageInfo info)
        {
            // Both module requests go through ModuleRequest with a description used only in the
            // log.
            return ModuleRequest(moduleViewId, info, "taking apart a module");
        }

        [GamePatch(Feature, "CG.Client.Player.Interactions.Build.BuildProcessController", "UpgradeModuleInternal", PatchKind.Prefix, Optional = true)]
        private static bool UpgradeRequestPrefix(int moduleViewId, PhotonMessageInfo info)
        {
            return ModuleRequest(moduleViewId, info, "upgrading a module");
        }

        private static bool ModuleRequest(int moduleViewId, PhotonMessageInfo info, string what)
        {
            if (!PvpCombat.Active)
            {
                return true;
            }
            try
            {
                // A view id that names no module passes.
                CellModule module = ObjectRegistry.FindByPhotonView<CellModule>(moduleViewId);
                return module == null || MayBuildOn(info.Sender, FleetShips.OwnerOf(module), what, module.name);
            }
            catch (Exception exception)
            {
                Log.Failure("Checking a request to work on a module", exception);
                return true;
            }
        }

        [GamePatch(Feature, "CG.Client.Player.Interactions.Build.BuildProcessController", "ConstructModuleInternal", PatchKind.Prefix, Optional = true)]
        private static bool ConstructRequestPrefix(int buildBoxViewID, PhotonMessageInfo info)
        {
            if (!PvpCombat.Active)
            {
                return true;
            }
            try
            {
                BuildBox box = ObjectRegistry.FindByPhotonView<BuildBox>(buildBoxViewID);
                // A build box counts by the ship socket it sits in. A box outside one gives a null
                // ship, and the request passes.
                return box == null || MayBuildOn(info.Sender, SocketShip(box.Carrier as CarryablesSocket), "building a module", box.name);
            }
            catch (Exception exception)
            {
                Log.Failure("Checking a request to build a module", exception);
                return true;
            }
        }

        private static bool MayBuildOn(Photon.Realtime.Player sender, PlayerControlledShip ship, string what, string thing)
        {
            // The local player and the host always pass. A missing sender reads as actor -1 and is
            // treated as a player who has left.
            int actor = sender != null ? sender.ActorNumber : -1;
            if (sender != null && (actor == FleetShips.LocalActor || Net.FromHost(actor)))
            {
                return true;
            }
            int slot = FleetShips.Slot(ship);
            // With no sender the team check is skipped, so an absent player is refused on any
            // fleeted ship, while a ship with no slot always passes.
            if (slot < 0 || sender != null && FleetShips.TeamOfActor(actor) == FleetShips.TeamOfSlot(slot))
            {
                return true;
            }
            string who = sender != null ? "player " + actor + ", who is not on its team" : "a player who has left the room";
            Log.InfoOnce("pvp refused " + what + " " + actor, "PvP: refused " + what + " (" + thing + ") of " + FleetShips.Describe(ship) + " asked by " + who + " (further ones are only logged in verbose mode).");
            Log.Verbose("PvP: refused " + what + " (" + thing + ") of " + FleetShips.Describe(ship) + " asked by " + who + ".");
            return false;
        }

        // A module removal is only taken from our own game or the host's;
        // one sent by anyone else is ignored.
        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "NotifyRemoveModule", PatchKind.Prefix, Optional = true)]
        private static bool RemoveModulePrefix(PlayerControlledShip __instance)
        {
            // A known sender passes only as the local player or the host. An unknown sender passes
            // unless the request is replayed from a player who has left. For example, player 4,
            // neither local nor host, is ignored.
            if (!PvpCombat.Active || __instance == null)
            {
                return true;
            }
            PhotonView view = __instance.photonView;
            int actor;
            bool cast = RpcSender.Of(view, out actor);
            if (cast ? actor == FleetShips.LocalActor || Net.FromHost(actor) : !RpcSender.FromAbsentPlayer(view))
            {
                return true;
            }
            string who = cast ? "player " + actor : "a player who has left the room";
            Log.InfoOnce("pvp refused module removal " + actor, "PvP: ignored a module removal on " + FleetShips.Describe(__instance) + " sent by " + who + ": only the host's game sends one (further ones are only logged in verbose mode).");
            Log.Verbose("PvP: ignored a module removal on " + FleetShips.Describe(__instance) + " sent by " + who + ".");
            return false;
        }

        /// <summary>
        /// The key includes the item, seat or socket name, so each named thing is reported once per
        /// player at info level; every refusal still reaches the verbose log.
        /// </summary>
        private static void LogRefusal(string what, PlayerControlledShip ship, int actor)
        {
            Log.InfoOnce("pvp refused " + what + " " + actor, "PvP: refused " + what + " of " + FleetShips.Describe(ship) + " to player " + actor + " of the other team (further ones are only logged in verbose mode).");
            Log.Verbose("PvP: refused " + what + " of " + FleetShips.Describe(ship) + " to player " + actor + ".");
        }
    }
}
