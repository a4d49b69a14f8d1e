/*
 * Decides, while PvP combat is active, which parts of another team's ship a player may use, and
 * enforces it both on the local client and on the host. Patches on the raycast handler, ability
 * activation, pick-up, grapple hits and module upgrades pass each candidate through Blocked.
 * Blocked finds the owning ship, lets System Enhancement parts and module power switches through,
 * and allows door controls only after the local team has hack access. Door, airlock-panel and
 * enhancement-activator patches fill instance-ID caches, so those objects are recognised only
 * after their Start, Initialize or Awake has run. Host-side prefixes repeat the door and airlock
 * checks against the sender's team.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CG.Client;
using CG.Client.Player.Interactions;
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
using Gameplay.Enhancements;
using Gameplay.SpacePlatforms;
using HarmonyLib;
using Opsive.UltimateCharacterController.Character;
using Photon.Pun;
using UnityEngine;

namespace VoidCrewFleet
{
    // The crew's side of boarding an enemy ship.
    // The crew may work the System Enhancements and the module power switches (that is how boarders slow a ship down),
    // but only the doors that hack has opened, and nothing else: no seats, helms, turrets, terminals, tubes, fuel or materials.
    // Picking things up is forbidden too.
    internal static class PvpBoarding
    {
        /// <summary>
        /// Passed as the first argument of every GamePatch attribute in this class, so all these
        /// patches are grouped under one feature name.
        /// </summary>
        public const string Feature = "PvP boarding rules";

        /// <summary>
        /// For example, a text shown at 10 s of unscaled time may show again only from 30 s on.
        /// </summary>
        private const float WarningSeconds = 20f;      // How often the same warning may show again.
        /// <summary>
        /// For example, a warning at 10 s suppresses every other warning, whatever its text, until
        /// 13 s.
        /// </summary>
        private const float WarningGapSeconds = 3f;    // Never two warnings at once.

        /// <summary>
        /// Maps Unity instance IDs to whether the component lies under an Enhancement. The
        /// activator Awake postfixes also write true here directly.
        /// </summary>
        private static readonly Dictionary<int, bool> EnhancementParts = new Dictionary<int, bool>();
        /// <summary>
        /// Maps SwitchClicker IDs to whether some module mediator exposes that clicker as its
        /// PowerSwitch. It stays false for the central computer's main switch.
        /// </summary>
        private static readonly Dictionary<int, bool> PowerSwitches = new Dictionary<int, bool>();
        /// <summary>
        /// Filled only as a side effect of IsModulePowerSwitch, so WarningText recognises a main
        /// switch only after it has been checked once.
        /// </summary>
        private static readonly HashSet<int> MainPowerSwitches = new HashSet<int>();             // Central computer switch
        /// <summary>
        /// Maps each door clicker's ID to the door it works, as registered by DoorActorPostfix. A
        /// null door makes IsDoorControl return false.
        /// </summary>
        private static readonly Dictionary<int, AbstractDoor> DoorControls = new Dictionary<int, AbstractDoor>();
        /// <summary>
        /// Airlock pressurization switches; IsDoorControl treats them as door controls.
        /// </summary>
        private static readonly HashSet<int> PressurizeLevers = new HashSet<int>();
        /// <summary>
        /// Airlock safety switches, used here only to choose the warning text.
        /// </summary>
        private static readonly HashSet<int> SafetySwitches = new HashSet<int>();
        /// <summary>
        /// Cache for IsStation, keyed by instance ID.
        /// </summary>
        private static readonly Dictionary<int, bool> Stations = new Dictionary<int, bool>();   // Seats, turrets and terminals
        /// <summary>
        /// Last unscaled time each distinct warning text was shown.
        /// </summary>
        private static readonly Dictionary<string, float> WarningShown = new Dictionary<string, float>();
        /// <summary>
        /// Starts far in the past so the very first warning passes the 3 s gap check, even at time
        /// zero.
        /// </summary>
        private static float _lastWarning = -100f;
        /// <summary>
        /// A single static slot that hands the paused hook from HookHitPrefix to HookHitFinalizer
        /// within one TryHit call.
        /// </summary>
        private static GrapplingHookProjectile _hookToRestore;

        /// <summary>
        /// A negative value means the local actor has no team.
        /// </summary>
        private static int LocalTeam { get { return FleetShips.TeamOfActor(FleetShips.LocalActor); } }

        // ---- what counts as the enemy's ----

        public static bool IsEnemyShip(PlayerControlledShip ship)
        {
            // Outside PvP combat, or with no ship, nothing is the enemy's, so every check built on
            // this lets the interaction through.
            if (ship == null || !PvpCombat.Active) return false;
            int team = LocalTeam;
            if (team < 0) return false;                          // Without a team nothing is the enemy's.
            // A negative slot means the ship is not in the fleet, so it is not an enemy.
            int slot = FleetShips.Slot(ship);
            return slot >= 0 && FleetShips.TeamOfSlot(slot) != team;
        }

        /// <summary>
        /// The same test for any actor. The host guards and the grapple use it, because there the
        /// acting player is the sender or thrower rather than the local player.
        /// </summary>
        public static bool IsEnemyOf(int actor, PlayerControlledShip ship)
        {
            if (ship == null || !PvpCombat.Active) return false;
            int team = FleetShips.TeamOfActor(actor);
            int slot = FleetShips.Slot(ship);
            // Both team and slot must be known. For example, an actor on team 1 and a ship whose
            // slot belongs to team 0 gives true, while an actor with team -1 gives false.
            return team >= 0 && slot >= 0 && team != FleetShips.TeamOfSlot(slot);
        }

        /// <summary>
        /// A null result means no ship, and IsEnemyShip turns that into not blocked.
        /// </summary>
        public static PlayerControlledShip ShipOf(Component component)
        {
            if (component == null) return null;

            // A grabbable stands for its carryable: the socket holding it, or the carryable itself, gives the ship.
            if (component is Grabbable grabbable)
            {
                CarryableObject carryable = grabbable.Carryable;
                if (carryable == null) return null;
                // An item sitting in a socket belongs to the socket's ship, so an item slotted
                // into an enemy ship counts as the enemy's.
                if (carryable.Carrier is CarryablesSocket socket) return FleetShips.OwnerOf(socket);
                if (carryable.Carrier is Player) return null;    // Carried by a player: no ship.
                // A loose carryable is judged by its own owner.
                return FleetShips.OwnerOf(carryable);
            }

            return FleetShips.OwnerOf(component);
        }

        // ---- the System Enhancement panels (cryptic display and the switch next to it) and the module power switches ----

        public static bool IsEnhancementPart(Component component)
        {
            if (component == null) return false;
            int key = component.GetInstanceID();
            if (EnhancementParts.TryGetValue(key, out bool cached)) return cached;

            cached = component.GetComponentInParent<Enhancement>() != null;
            EnhancementParts[key] = cached;
            return cached;
        }

        public static bool IsModulePowerSwitch(Component component)
        {
            // Only SwitchClicker components can be module power switches.
            if (!(component is SwitchClicker clicker)) return false;

            int key = clicker.GetInstanceID();
            if (PowerSwitches.TryGetValue(key, out bool cached)) return cached;

            cached = false;
            // Passing true includes inactive parents. GetProperty finds only a public property
            // named PowerSwitch, and mediators without one are skipped.
            foreach (IShipModuleMediator mediator in clicker.GetComponentsInParent<IShipModuleMediator>(true))
            {
                // Several mediators declare PowerSwitch.
                PropertyInfo property = mediator.GetType().GetProperty("PowerSwitch");
                // Compared by reference, so a mediator whose PowerSwitch is another switch is
                // skipped.
                if (property == null || property.GetValue(mediator, null) != clicker) continue;

                // The central computer's main power switch is not module equipment.
                if (mediator is CentralShipComputerMediator || mediator.Module is CentralShipComputerModule) MainPowerSwitches.Add(key);
                else cached = true;
                // The first matching mediator decides. For the central computer, cached stays
                // false, so its switch remains blocked.
                break;
            }

            // False results are cached too, so MainPowerSwitches is filled only on the first call
            // for a given switch.
            PowerSwitches[key] = cached;
            return cached;
        }

        // ---- the doors, which opening gives back ----

        private static bool IsDoorControl(Component component)
        {
            // A known door clicker is decided by its door and never reaches the lever check.
            int key = component.GetInstanceID();

            // Cockpit door clickers return false here, so Blocked refuses them even after a hack.
            if (DoorControls.TryGetValue(key, out AbstractDoor door)) return door != null && !PvpHack.IsCockpitDoor(door);
            return PressurizeLevers.Contains(key);               // Airlock pressurize levers
        }

        // ---- the decision ----

        private static bool Blocked(Component interactable)
        {
            // Returns true to refuse. The checks run in order: enemy ship, enhancement part,
            // module power switch, then door control with hack access.
            if (interactable == null || !PvpCombat.Active) return false;

            PlayerControlledShip ship = ShipOf(interactable);
            if (!IsEnemyShip(ship)) return false;
            if (IsEnhancementPart(interactable)) return false;
            if (IsModulePowerSwitch(interactable)) return false;

            // For example, on an enemy ship a clicker of a non-cockpit door is allowed once hacked
            // and refused before the hack. Anything that is not a door control is always refused.
            return !IsDoorControl(interactable) || !PvpHack.LocalHasAccess(ship);
        }

        // ---- the locked state of the doors ----

        // How many door controls of the ship the local team may use.
        public static string DescribeAccess(PlayerControlledShip ship)
        {
            int hacking = 0;
            int open = 0;

            foreach (KeyValuePair<int, AbstractDoor> entry in DoorControls)
            {
                if (entry.Value == null || FleetShips.OwnerOf(entry.Value) != ship) continue;
                hacking++;
                // Access is the same for every door of the ship, so without it no door counts as
                // open.
                if (PvpHack.IsCockpitDoor(entry.Value) || !PvpHack.LocalHasAccess(ship)) continue;
                open++;
            }

            return open + " of " + hacking + " door controls usable by the local team";
        }

        [GamePatch(Feature, "CG.Client.Ship.Interactions.DoorActor", "Start", PatchKind.Postfix)]
        private static void DoorActorPostfix(DoorActor __instance, List<ClickerInteractable> ___clickers)
        {
            // Reads the DoorActor's private clicker list after Start. A clicker registered again
            // keeps the later door.
            if (___clickers == null || __instance.Door == null) return;
            foreach (ClickerInteractable clicker in ___clickers)
                if (clicker != null) DoorControls[clicker.GetInstanceID()] = __instance.Door;
        }

        [GamePatch(Feature, "CG.Client.Ship.AirlockButtonPanel", "Initialize", PatchKind.Postfix)]
        private static void AirlockPanelPostfix(ClickerInteractable ___pressurizationSwitch, SwitchClicker ___safetySwitch)
        {
            // Both switches are recorded by ID once the panel has initialised.
            if (___pressurizationSwitch != null) PressurizeLevers.Add(___pressurizationSwitch.GetInstanceID());
            if (___safetySwitch != null) SafetySwitches.Add(___safetySwitch.GetInstanceID());
        }

        // ---- feedback ----

        // Once in a while, and never over their own hacking.
        private static void Warn(Component blocked, bool station)
        {
            // The global gap is checked before the text is built.
            if (blocked == null || Time.unscaledTime - _lastWarning < WarningGapSeconds) return;

            // Nothing is shown while the local player holds a hack terminal.
            if (HackTerminal.LocalHeld != null) return;

            string text = WarningText(blocked, station);
            // Each text is throttled on its own, so one text blocked at 10 s can return at 30 s
            // while another text may appear at 13 s.
            if (WarningShown.TryGetValue(text, out float shown) && Time.unscaledTime - shown < WarningSeconds) return;

            // Both timestamps change only when a warning is actually published.
            _lastWarning = Time.unscaledTime;
            WarningShown[text] = _lastWarning;

            // A failure while publishing is swallowed, so a warning never breaks the patched call.
            try
            {
                if (ViewEventBus.Instance != null) ViewEventBus.Instance.OnShowQuickWarning.Publish(text);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checked from the most specific case to the most general, and the first match wins. A
        /// cockpit door gets its own text even when the ship is hacked.
        /// </summary>
        private static string WarningText(Component blocked, bool station)
        {
            int key = blocked.GetInstanceID();
            if (DoorControls.TryGetValue(key, out AbstractDoor blockedDoor) && blockedDoor != null && PvpHack.IsCockpitDoor(blockedDoor))
                return "ENEMY COCKPIT: its doors never open for enemies.";
            if (SafetySwitches.Contains(key))
                return "ENEMY SHIP: the airlock safety override is for its own crew only.";
            if (MainPowerSwitches.Contains(key))
                return "ENEMY SHIP: the central computer's power switch is for its own crew only.";

            // Decides between the two door messages and the two fallback messages.
            bool hackedOpen = PvpHack.LocalHasAccess(ShipOf(blocked));

            // A non-cockpit door control on a hacked ship is not blocked, so this message applies
            // only before the hack.
            if (!hackedOpen && IsDoorControl(blocked)) return "ENEMY SHIP: hack one of its airlocks to use its doors.";
            if (blocked is Grabbable || blocked is SocketInteractable || blocked is CarryableObject)
                return "ENEMY SHIP: you can't take its items.";
            // The station flag from ActivateAbilitiesPrefix skips the hierarchy lookup.
            if (station || IsStation(blocked)) return "ENEMY SHIP: its seats, helm, turrets, terminals and clone tubes are for its own crew only.";

            return hackedOpen
                ? "ENEMY SHIP: only its doors, System Enhancement panels and power switches."
                : "ENEMY SHIP: only its System Enhancement panels and power switches (hack an airlock for its doors).";
        }

        /// <summary>
        /// True when some ancestor carries a component that implements IAbilityActivator. The
        /// result is cached per instance ID.
        /// </summary>
        private static bool IsStation(Component component)
        {
            int key = component.GetInstanceID();
            if (Stations.TryGetValue(key, out bool cached)) return cached;

            // The pattern test yields false when nothing is found.
            cached = component.GetComponentInParent<IAbilityActivator>() is Component;   // Seats, turret bases and terminals
            Stations[key] = cached;
            return cached;
        }

        // ---- the System Enhancement activators claim their parts outright ----

        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementCrypticActivator", "Awake", PatchKind.Postfix)]
        private static void CrypticActivatorPostfix(CrypticCore ___cryptic, ClickerInteractable ___crypticClicker)
        {
            // Marks the core and its clicker directly, so IsEnhancementPart accepts them even if
            // they do not lie under an Enhancement.
            if (___cryptic != null) EnhancementParts[___cryptic.GetInstanceID()] = true;
            if (___crypticClicker != null) EnhancementParts[___crypticClicker.GetInstanceID()] = true;
        }

        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementSwitchActivator", "Awake", PatchKind.Postfix)]
        private static void SwitchActivatorPostfix(SwitchClicker ___switchClicker)
        {
            // Marks the switch directly, in the same way as the cryptic parts.
            if (___switchClicker != null) EnhancementParts[___switchClicker.GetInstanceID()] = true;
        }

        [GamePatch(Feature, "CG.Client.Player.Interactions.RaycastHandler", "IsValidInteractableHit", PatchKind.Postfix)]
        private static void ValidHitPostfix(ref bool __result, ref AbstractInteractable interactable, float distance)
        {
            // Only hits already judged valid are checked.
            if (!__result || interactable == null) return;

            try
            {
                // A local copy: the reference is cleared below.
                AbstractInteractable target = interactable;
                // Allowed targets leave both the result and the reference untouched.
                if (!Blocked(target)) return;

                // Refused out of reach too; the warning only within reach (2.3 m).
                __result = false;
                interactable = null;
                // For example, a blocked hit at 1.8 m warns, while one at 3 m is refused silently.
                if (distance < 2.3f) Warn(target, false);
            }
            catch (Exception failure)
            {
                // If Blocked throws, the hit stays valid.
                Log.Failure("Checking an interaction on the enemy ship", failure);
            }
        }

        /// <summary>
        /// A second gate on the interactable the raycast found. It never warns; warnings come from
        /// the validity check.
        /// </summary>
        [GamePatch(Feature, "CG.Client.Player.Interactions.RaycastHandler", "FindInteractable", PatchKind.Postfix)]
        private static void FindInteractablePostfix(ref AbstractInteractable interactable)
        {
            if (interactable == null) return;

            try
            {
                if (Blocked(interactable)) interactable = null;
            }
            catch (Exception failure)
            {
                Log.Failure("Checking an interaction on the enemy ship", failure);
            }
        }

        // What actually triggers a station: the local character activating the ability its activator raises.
        [GamePatch(Feature, "CustomCharacterLocomotion", "OnActivateAbilities", PatchKind.Prefix)]
        private static bool ActivateAbilitiesPrefix(CustomCharacterLocomotion __instance, IAbilityActivator activator, bool activate)
        {
            // Returning false skips the original, so the ability does not start. Only activation
            // is checked, so deactivating, such as leaving a seat, always passes.
            if (!activate || !PvpCombat.Active) return true;

            try
            {
                LocalPlayer local = LocalPlayer.Instance;
                // Characters other than the local player's pass unchecked.
                if (local == null || __instance == null || __instance.gameObject != local.gameObject) return true;

                Component station = activator as Component;
                // An activator that is not a Component cannot be traced to a ship and passes.
                if (station == null || !Blocked(station)) return true;

                Log.Verbose("PvP: blocked " + station.GetType().Name + " on the enemy ship.");
                Warn(station, true);
                return false;
            }
            catch (Exception failure)
            {
                Log.Failure("Checking an action on the enemy ship", failure);
                // On failure the original runs.
                return true;
            }
        }

        // ---- the grapple cannot take an enemy ship's parts, however hard the thrower aims it ----

        // The prefix takes the hook's pull away, the finalizer always puts it back (even on the real hit,
        // or the next hook shot would pull nothing).
        [GamePatch(Feature, "GrapplingHookProjectile", "TryHit", PatchKind.Prefix, Optional = true)]
        private static void HookHitPrefix(GrapplingHookProjectile __instance, Collider hitCollider)
        {
            // Reset first, so the finalizer restores only a hook paused during this call.
            _hookToRestore = null;
            // A hook that cannot attract carryables is left alone and not saved, so the finalizer
            // never turns attraction on for it.
            if (__instance == null || !__instance.CanAttractCarryables || hitCollider == null || !PvpCombat.Active) return;

            try
            {
                CarryableObject target = HookTarget(__instance, hitCollider);
                if (target == null) return;

                Player thrower = HookThrower(__instance);
                // The thrower's Photon owner decides the team. An unknown thrower is treated as
                // the local actor.
                int thrownBy = thrower != null && thrower.photonView != null ? thrower.photonView.OwnerActorNr : FleetShips.LocalActor;

                // The Grabbable is preferred so that ShipOf applies its socket and carrier rules.
                Component piece = target.GetComponent<Grabbable>();
                if (piece == null) piece = target;

                if (!IsEnemyOf(thrownBy, ShipOf(piece))) return;

                // Only attraction is disabled for this hit; the finalizer turns it back on.
                __instance.CanAttractCarryables = false;
                _hookToRestore = __instance;
                // Only the local thrower sees a warning.
                if (thrower != null && thrower == LocalPlayer.Instance) Warn(piece, false);
            }
            catch (Exception failure)
            {
                Log.Failure("Checking a grappling hook hit on the enemy ship", failure);
            }
        }

        [GamePatch(Feature, "GrapplingHookProjectile", "TryHit", PatchKind.Finalizer, Optional = true)]
        private static void HookHitFinalizer()
        {
            // As a Harmony finalizer this runs whether TryHit returns or throws. It clears the
            // slot before restoring the hook.
            GrapplingHookProjectile hook = _hookToRestore;
            _hookToRestore = null;
            if (hook != null) hook.CanAttractCarryables = true;
        }

        /// <summary>
        /// For a simulated hook the collider belongs to a simulation object, so the receiver is
        /// looked up on its ConnectedObject. Any receiver that is not a CarryableObject gives null.
        /// </summary>
        private static CarryableObject HookTarget(GrapplingHookProjectile hook, Collider hit)
        {
            IDamageReceiver receiver;

            ConnectedSimulationObject simulated = hook.IsBeingSimulated ? hit.GetComponentInParent<ConnectedSimulationObject>() : null;
            if (simulated != null)
            {
                receiver = simulated.ConnectedObject != null ? simulated.ConnectedObject.GetComponent<IDamageReceiver>() : null;
            }
            else
            {
                receiver = hit.GetComponentInParent<IDamageReceiver>();
            }

            return receiver as CarryableObject;
        }

        /// <summary>
        /// Scans every player and matches, by reference, the active head projectile of their
        /// ChannelGrapplingHook ability.
        /// </summary>
        private static Player HookThrower(GrapplingHookProjectile hook)
        {
            ClientGame current = ClientGame.Current;
            if (current == null || current.Players == null) return null;

            foreach (Player player in current.Players)
            {
                if (player == null || player.Locomotion == null) continue;
                if (player.Locomotion.GetAbility<ChannelGrapplingHook>(-1) is ChannelGrapplingHook ability
                    && ability.ActiveHeadProjectileInstance == hook) return player;
            }
            return null;
        }

        // The pick-up key reacts next: an event on the object, not Interact (which the grapple never runs).
        [GamePatch(Feature, "CarryableInteract", "StartInteraction", PatchKind.Prefix, Optional = true, Arguments = new[] { "CG.Client.Player.Interactions.AbstractInteractable", "System.Boolean" })]
        private static bool StartInteractionPrefix(AbstractInteractable interactable, LocalPlayer ___player)
        {
            if (interactable == null || !PvpCombat.Active) return true;

            try
            {
                // Only the local player's own pick-ups are checked. Returning false cancels the
                // pick-up.
                if (___player == null || ___player != LocalPlayer.Instance) return true;
                if (!Blocked(interactable)) return true;

                Log.Verbose("PvP: blocked picking up " + interactable.GetType().Name + " of the enemy ship.");
                return false;
            }
            catch (Exception failure)
            {
                Log.Failure("Checking a pick-up on the enemy ship", failure);
                return true;
            }
        }

        // A carried module upgrade cannot target a module of the enemy ship.
        [GamePatch(Feature, "CG.Ship.Object.InteractiveCarryableModuleUpgrader", "IsInvalidUpgradeTarget", PatchKind.Postfix)]
        private static void UpgradeTargetPostfix(CellModule module, ref bool __result)
        {
            // Only turns a valid target invalid, never the reverse.
            if (__result || module == null || !PvpCombat.Active) return;
            if (IsEnemyShip(FleetShips.OwnerOf(module))) __result = true;
        }

        // ---- the real guards: what boarders could reach with a modded client ----

        // On the host: an enemy's door request passes only for a hacked ship and a door other than the cockpit's.
        [GamePatch(Feature, "DoorController", "RequestOpenOnMaster", PatchKind.Prefix)]
        private static bool DoorRequestPrefix(DoorController __instance, int index, PhotonMessageInfo info, List<AbstractDoor> ____shipDoors)
        {
            // Runs on the host for each request. A request with no sender passes.
            if (!PvpCombat.Active || info.Sender == null) return true;

            try
            {
                PlayerControlledShip ship = FleetShips.OwnerOf(__instance);
                if (!IsEnemyOf(info.Sender.ActorNumber, ship)) return true;

                // An out-of-range index gives no door, so the request is refused.
                AbstractDoor door = ____shipDoors != null && index >= 0 && index < ____shipDoors.Count ? ____shipDoors[index] : null;
                // Passes only for an existing, non-cockpit door when the sender's team has hack
                // access to this ship.
                if (door != null && !PvpHack.IsCockpitDoor(door) && PvpHack.HasAccess(FleetShips.TeamOfActor(info.Sender.ActorNumber), ship)) return true;

                // Only the sender is told the door's real state.
                if (____shipDoors != null && index >= 0 && index < ____shipDoors.Count)
                    __instance.GetComponent<PhotonView>().RPC("NotifyClientOfOutcome", info.Sender, ____shipDoors[index].IsOpen, index);
                Log.Info("PvP: refused a door of " + FleetShips.Describe(FleetShips.OwnerOf(__instance)) + " to enemy player " + info.Sender.ActorNumber + ".");
                return false;
            }
            catch (Exception failure)
            {
                Log.Failure("Checking a door request", failure);
                // If the check fails, the request goes through.
                return true;
            }
        }

        // Open and pressurize follow the hack; the safety never does.
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.AirlockController", "NetworkAirlockOpenRequest", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.AirlockController", "NetworkStartPressurization", PatchKind.Prefix)]
        private static bool AirlockRequestPrefix(AirlockController __instance, PhotonMessageInfo info)
        {
            // Open and pressurize pass for an enemy whose team has hack access.
            return AirlockRequest(__instance, info, true);
        }

        [GamePatch(Feature, "CG.Game.SpaceObjects.Controllers.AirlockController", "NetworkSafetyRequest", PatchKind.Prefix)]
        private static bool AirlockSafetyPrefix(AirlockController __instance, PhotonMessageInfo info)
        {
            // Safety requests from an enemy are refused even with hack access.
            return AirlockRequest(__instance, info, false);
        }

        /// <summary>
        /// Shared by all three airlock prefixes; accessAllows decides whether hack access can let
        /// an enemy through.
        /// </summary>
        private static bool AirlockRequest(AirlockController __instance, PhotonMessageInfo info, bool accessAllows)
        {
            if (!PvpCombat.Active || info.Sender == null) return true;

            try
            {
                PlayerControlledShip ship = FleetShips.OwnerOf(__instance);
                if (!IsEnemyOf(info.Sender.ActorNumber, ship)) return true;
                // With accessAllows false this line never passes, so the enemy falls through to
                // the refusal.
                if (accessAllows && PvpHack.HasAccess(FleetShips.TeamOfActor(info.Sender.ActorNumber), ship)) return true;

                // Nothing is announced back.
                Log.Info("PvP: refused an airlock control of " + FleetShips.Describe(FleetShips.OwnerOf(__instance)) + " to enemy player " + info.Sender.ActorNumber + ".");
                // Returning false skips the original network handler.
                return false;
            }
            catch (Exception failure)
            {
                Log.Failure("Checking an airlock request", failure);
                // If the check fails, the request goes through.
                return true;
            }
        }
    }
}
