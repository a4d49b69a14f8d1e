/*
 * Filters the game's ping, defect, breach and marker-visibility handling by ship and team, keeps
 * the HUD ship panel on the player's current ship, and gives each ship its own urgency marker
 * provider. The patch methods are Harmony prefixes, postfixes and finalizers tagged with
 * GamePatch. A prefix that returns false stops the game's handler, and the catch in each bool
 * prefix returns true so that handler still runs. Tick drives the per-call work: it re-points the
 * HUD and, once a template provider exists, prunes dead providers or adds missing ones. The
 * urgency code shares two static maps, one from ship to provider and one from target instance id
 * to ship, plus the template captured by Init.
 */
using System.Collections.Generic;
using System.Reflection;
using CG.Game;
using CG.Space;
using Gameplay.Carryables;
using Gameplay.Defects;
using Gameplay.Power;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UI.MainHUD;
using UI.ObjectMarker;

namespace VoidCrewFleet
{
    /// <summary>
    /// With more than one ship in a session, give each ship its own pings, ship markers, HUD ship info and power-recovery hint.
    /// </summary>
    /// <remarks>
    /// <para><b>Pings.</b> <c>PingComponent.SharedPing</c> is the receiving side of every ping. In a PvP session
    /// a ping from a player on the other team is dropped.</para>
    ///
    /// <para><b>Markers.</b> <c>DefectMarkerProvider.DefectChanged</c> and <c>HullMarkerProvider.BreachUpdated</c>
    /// make no marker for a defect or a breach of the enemy ship, and remove one that is already there. In a PvP
    /// session, damage, defect and ping markers that follow a part of the enemy ship are hidden.</para>
    ///
    /// <para><b>The hint.</b> <c>UrgencyMarkerProvider.Init</c> collects <i>every</i> target in the scene. Here a
    /// provider collects only its own ship's targets, and ignores targets, sockets and carried homunculi of another
    /// ship. The first provider belongs to the local ship; every further ship gets its own, copied from the first.</para>
    /// </remarks>
    internal static class ShipMarkers
    {
        /// <summary>
        /// Passed as the first argument of every GamePatch attribute in this class.
        /// </summary>
        public const string Feature = "Pings and ship markers per ship";

        /// <summary>
        /// Looked up by name through Harmony's AccessTools, which gives null when no such method
        /// exists; the prefixes then skip the removal but still block the new marker.
        /// </summary>
        private static readonly MethodInfo RemoveDefectMarker =
            AccessTools.Method(typeof(DefectMarkerProvider), "RemoveMarker");
        private static readonly MethodInfo RemoveBreachMarker =
            AccessTools.Method(typeof(HullMarkerProvider), "RemoveMarker");

        /// <summary>
        /// Gives false outside PvP. Only two non-negative teams that differ count as the other
        /// team: local 0 and sender 1 give true, while local 0 and sender -1 give false.
        /// </summary>
        private static bool IsOtherTeam(int actor)
        {
            if (!FleetSession.IsPvP)
            {
                return false;
            }
            var local = FleetShips.TeamOfActor(FleetShips.LocalActor);
            var sender = FleetShips.TeamOfActor(actor);
            return local >= 0 && sender >= 0 && local != sender;
        }

        /// <summary>True when the marker is for a part of the other ship, in the session we have.</summary>
        private static bool IsEnemyPart(Component part)
        {
            // A null part is never an enemy part.
            return part != null && PvpBoarding.IsEnemyShip(FleetShips.OwnerOf(part));
        }

        [GamePatch(Feature, "UI.Ping.PingComponent", "SharedPing", PatchKind.Prefix)]
        private static bool SharedPingPrefix(PhotonMessageInfo info)
        {
            try
            {
                // A ping with no sender passes. Otherwise it passes unless the sender is on the
                // other team, and returning false skips SharedPing, so that ping is not received
                // locally.
                return info.Sender == null || !IsOtherTeam(info.Sender.ActorNumber);
            }
            catch (System.Exception exception)
            {
                // On error the ping is let through rather than lost.
                Log.Failure("Checking whose ping this is", exception);
                return true;
            }
        }

        [GamePatch(Feature, "UI.ObjectMarker.DefectMarkerProvider", "DefectChanged", PatchKind.Prefix)]
        private static bool DefectChangedPrefix(DefectMarkerProvider __instance, Defect defect)
        {
            try
            {
                // A null defect, or one not on the enemy ship, goes to the game's handler
                // unchanged.
                if (defect == null || !IsEnemyPart(defect))
                {
                    return true;
                }
                // Invoking RemoveMarker drops the marker the provider already holds for this
                // defect; the Markers check keeps it from being called for a defect that has none.
                if (__instance.Markers.ContainsKey(defect) && RemoveDefectMarker != null)
                {
                    RemoveDefectMarker.Invoke(__instance, new object[] { defect });
                }
                // Skips DefectChanged, so no marker is made or updated for the enemy defect.
                return false;
            }
            catch (System.Exception exception)
            {
                Log.Failure("Checking a defect marker", exception);
                return true;
            }
        }

        [GamePatch(Feature, "UI.ObjectMarker.HullMarkerProvider", "BreachUpdated", PatchKind.Prefix)]
        private static bool BreachUpdatedPrefix(HullMarkerProvider __instance, CG.Ship.Repair.HullBreach obj)
        {
            try
            {
                // Breach ownership comes from ShipOfBreach, which searches the fleet's hulls when
                // the direct owner lookup finds nothing.
                if (obj == null || !PvpBoarding.IsEnemyShip(ShipOfBreach(obj)))
                {
                    return true;
                }
                if (__instance.Markers.ContainsKey(obj) && RemoveBreachMarker != null)
                {
                    RemoveBreachMarker.Invoke(__instance, new object[] { obj });
                }
                return false;
            }
            catch (System.Exception exception)
            {
                Log.Failure("Checking a hull breach marker", exception);
                return true;
            }
        }

        /// <summary>
        /// Tries OwnerOf first. If that gives null, it scans every fleet ship's
        /// HullDamageController for one whose Breaches contains this breach and returns the first
        /// match, or null if none does. The scan calls GetComponentInChildren once per ship on each
        /// call.
        /// </summary>
        private static PlayerControlledShip ShipOfBreach(CG.Ship.Repair.HullBreach breach)
        {
            var ship = FleetShips.OwnerOf(breach);
            if (ship != null)
            {
                return ship;
            }
            foreach (var candidate in FleetShips.All)
            {
                var hull = candidate != null ? candidate.GetComponentInChildren<CG.Ship.Repair.HullDamageController>() : null;
                if (hull != null && hull.Breaches != null && hull.Breaches.Contains(breach))
                {
                    return candidate;
                }
            }
            return null;
        }

        [GamePatch(Feature, "UI.ObjectMarker.ObjectMarkerViewer", "IsVisible", PatchKind.Postfix)]
        private static void MarkerVisiblePostfix(ObjectMarkerData marker, ref bool __result)
        {
            // Only a marker that is visible so far, has any of the Damage, Defect or Ping flag
            // bits, has a follow target, and is in PvP gets checked. A Ping-only marker gives a
            // nonzero mask and goes on to the check.
            if (!__result || marker == null
                || (marker.MarkerType & (ObjectMarkerType.Damage | ObjectMarkerType.Defect | ObjectMarkerType.Ping)) == 0
                || marker.FollowTarget == null
                || !FleetSession.IsPvP)
            {
                return;
            }
            // Only the result is changed; the marker itself is kept and can show again once its
            // target no longer counts as enemy.
            if (IsEnemyPart(marker.FollowTarget))
            {
                __result = false;
            }
        }

        // --- the ship the HUD reads from ---------------------------------------------------------------

        // The HUD panel shows one ship at a time: it stays on whatever ship it was turned on for. So when
        // the player's ship is a different one and is not mid-death (<c>StartedDeath</c>), the panel is
        // turned off, pointed at that ship's hull and breakers, and turned on again.
        private static readonly FieldInfo HudShipField = GameMember.Field(typeof(ShipInfoHUD), "playerShip");
        private static readonly FieldInfo HudHullField = GameMember.Field(typeof(ShipInfoHUD), "hullDamageController");
        private static readonly FieldInfo HudBreakersField = GameMember.Field(typeof(ShipInfoHUD), "breakerInstances");
        private static readonly MethodInfo HudEnable = GameMember.Method(typeof(ShipInfoHUD), "OnEnable");
        private static readonly MethodInfo HudDisable = GameMember.Method(typeof(ShipInfoHUD), "OnDisable");
        private static readonly MethodInfo HudAddBreaker = GameMember.Method(typeof(ShipInfoHUD), "CreateBreakerEntry");
        private static readonly MethodInfo HudPowerChanged = GameMember.Method(typeof(ShipInfoHUD), "PowerChanged");
        /// <summary>
        /// Found once with FindObjectOfType and searched for again only when Unity's null check
        /// fails, for example after the HUD object is destroyed.
        /// </summary>
        private static ShipInfoHUD _hud;

        /// <summary>
        /// Called from Tick. Returns at once with fewer than two ships, in the hub, or when a
        /// needed reflected member is missing.
        /// </summary>
        private static void KeepHudOnViewShip()
        {
            if (FleetSession.ShipCount < 2 || GameSessionManager.InHub
                || HudShipField == null || HudEnable == null || HudDisable == null)
            {
                return;
            }
            var game = ClientGame.Current;
            var ship = game != null ? game.PlayerShip : null;
            if (ship == null || ship.StartedDeath)
            {
                return;
            }
            if (_hud == null)
            {
                _hud = Object.FindObjectOfType<ShipInfoHUD>();
            }
            if (_hud == null || !_hud.isActiveAndEnabled)
            {
                return;
            }
            // playerShip is read from the HUD instance. If it already names this ship, nothing is
            // redone each tick.
            if ((HudShipField.GetValue(_hud) as PlayerControlledShip) == ship)
            {
                return;
            }
            try
            {
                // The hull field is set between OnDisable and OnEnable, so OnEnable runs with the
                // new hull already in place.
                HudDisable.Invoke(_hud, null);
                if (HudHullField != null)
                {
                    HudHullField.SetValue(_hud, ship.Transform.GetComponentInChildren<CG.Ship.Repair.HullDamageController>());
                }
                HudEnable.Invoke(_hud, null);
                // The breaker list is rebuilt here. Each IDisposable entry is disposed, the list
                // is cleared, and one entry is made per breaker of the ship's
                // ProtectedPowerSystem. With any other power system type the list stays empty.
                var entries = HudBreakersField != null ? HudBreakersField.GetValue(_hud) as System.Collections.IList : null;
                if (entries != null && HudAddBreaker != null)
                {
                    foreach (var entry in entries)
                    {
                        var disposable = entry as System.IDisposable;
                        if (disposable != null)
                        {
                            disposable.Dispose();
                        }
                    }
                    entries.Clear();
                    var power = ship.ShipsPowerSystem as ProtectedPowerSystem;
                    if (power != null)
                    {
                        foreach (PowerBreaker breaker in power.Breakers)
                        {
                            HudAddBreaker.Invoke(_hud, new object[] { breaker });
                        }
                    }
                }
                // Invoked last, once the new hull and breaker entries are in place.
                if (HudPowerChanged != null)
                {
                    HudPowerChanged.Invoke(_hud, null);
                }
                Log.Verbose("The HUD's ship info now shows " + FleetShips.Describe(ship) + ".");
            }
            catch (System.Exception exception)
            {
                // Only logged. The next tick tries again unless the playerShip check above already
                // finds this ship.
                Log.Failure("Moving the HUD's ship info to the ship you're on", exception);
            }
        }

        /// <summary>Lets a hull state through only when it is the state of the hull the panel shows.</summary>
        [GamePatch(Feature, "UI.MainHUD.ShipInfoHUD", "OnHullStateChanged", PatchKind.Prefix)]
        private static bool HullStatePrefix(CG.Ship.Repair.HullState hullState, CG.Ship.Repair.HullDamageController ___hullDamageController)
        {
            // Outside an active fleet, or with either reference null, the game's handler runs as
            // before. Otherwise the state is compared by reference with the shown hull's State, so
            // a change from another hull is dropped.
            return !FleetShips.Active || hullState == null || ___hullDamageController == null
                || ReferenceEquals(hullState, ___hullDamageController.State);
        }

        [GamePatch(Feature, "CG.Ship.Modules.CentralShipComputerModule", "OnRemoveCarryable", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Modules.CentralShipComputerModule", "OnAcquireCarryable", PatchKind.Prefix)]
        private static void CorePrefix(Component __instance)
        {
            // Opens a ShipEvents scope for this core module before its carryable handler runs.
            ShipEvents.BeginFor(__instance);
        }

        [GamePatch(Feature, "CG.Ship.Modules.CentralShipComputerModule", "OnRemoveCarryable", PatchKind.Finalizer)]
        [GamePatch(Feature, "CG.Ship.Modules.CentralShipComputerModule", "OnAcquireCarryable", PatchKind.Finalizer)]
        private static void CoreFinalizer()
        {
            // Harmony runs a finalizer even when the original method throws, so End is always
            // paired with the BeginFor above.
            ShipEvents.End();
        }

        [GamePatch(Feature, "HUD_QuickWarning", "OnShowQuickWarning", PatchKind.Prefix)]
        private static bool QuickWarningPrefix()
        {
            // Returning false drops the warning, so it shows only while ShipEvents.ForeignToLocal
            // is false.
            return !ShipEvents.ForeignToLocal();
        }

        // --- the urgency targets ------------------------------------------------------------------------

        private static readonly Dictionary<PlayerControlledShip, UrgencyMarkerProvider> UrgencyByShip =
            new Dictionary<PlayerControlledShip, UrgencyMarkerProvider>();
        /// <summary>
        /// Keyed by Transform instance id. HomeShip adds entries and nothing here removes them; a
        /// destroyed ship's entry is only replaced on its next lookup.
        /// </summary>
        private static readonly Dictionary<int, PlayerControlledShip> TargetHome =
            new Dictionary<int, PlayerControlledShip>();
        /// <summary>
        /// Null when the method is not found, which turns EnsureUrgencyPerShip into a no-op.
        /// </summary>
        private static readonly MethodInfo UrgencyInit =
            GameMember.Method(typeof(UrgencyMarkerProvider), "Init");

        // the first provider to run Init with no ship of its own; every other ship's provider is
        // copied from it, so the prefab values are everywhere without being restated
        private static UrgencyMarkerProvider _urgencyTemplate;

        /// <summary>Ties a provider to its ship and collects only that ship's targets.</summary>
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "Init", PatchKind.Prefix)]
        private static void UrgencyInitPrefix(UrgencyMarkerProvider __instance,
            Dictionary<EUrgencyMarkerTargetSource, Transform> ____markerTargets)
        {
            try
            {
                // With no active fleet the game's Init collects targets as usual.
                if (!FleetShips.Active)
                {
                    return;
                }
                // Pruning first stops a destroyed ship or provider from keeping its slot.
                PruneUrgency();
                // A provider already assigned, such as one made by EnsureUrgencyPerShip, keeps its
                // ship. An unassigned provider takes the local ship, or else the view ship, and is
                // recorded as the template, replacing any earlier one.
                var ship = FleetShips.AssignedOwner(__instance);
                if (ship == null)
                {
                    ship = FleetShips.LocalShip;
                    if (ship == null)
                    {
                        ship = FleetShips.ViewShip;
                    }
                    if (ship == null)
                    {
                        return;
                    }
                    FleetShips.AssignOwner(__instance, ship);
                    _urgencyTemplate = __instance;
                }
                // Registering again for a ship overwrites the earlier provider entry without
                // destroying that provider.
                UrgencyByShip[ship] = __instance;
                if (____markerTargets == null)
                {
                    return;
                }
                // The game's target map is emptied and refilled before Init runs, keeping only
                // targets whose HomeShip is this ship. If one ship has two targets of the same
                // source type, the last one found is kept.
                ____markerTargets.Clear();
                foreach (var target in Object.FindObjectsOfType<UrgencyMarkerTarget>())
                {
                    if (target != null && HomeShip(target.transform) == ship)
                    {
                        ____markerTargets[target.TargetSourceType] = target.transform;
                    }
                }
                Log.Verbose("The power-recovery hint follows " + FleetShips.Describe(ship)
                    + " (" + ____markerTargets.Count + " targets).");
            }
            catch (System.Exception exception)
            {
                Log.Failure("Tying the power-recovery hint to its ship", exception);
            }
        }

        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "Init", PatchKind.Postfix)]
        private static void UrgencyInitPostfix()
        {
            // Runs after every Init, including the Init that EnsureUrgencyPerShip itself invokes.
            EnsureUrgencyPerShip();
        }

        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "OnHintMarkerTargetRegistered", PatchKind.Prefix)]
        private static bool UrgencyTargetPrefix(UrgencyMarkerProvider __instance, Transform target)
        {
            // A target with no known ship, or a provider with no owner, is let through; only a
            // known mismatch between the two is blocked.
            if (!FleetShips.Active || target == null)
            {
                return true;
            }
            var home = HomeShip(target);
            var owner = FleetShips.AssignedOwner(__instance);
            return home == null || owner == null || home == owner;
        }

        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "OnCarryableInserted", PatchKind.Prefix)]
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "OnCarryableEjected", PatchKind.Prefix)]
        private static bool UrgencySocketPrefix(UrgencyMarkerProvider __instance, ICarryablesSocket socket)
        {
            if (!FleetShips.Active)
            {
                return true;
            }
            // Same rule as for targets: a socket is blocked only when both its ship and the
            // provider's owner are known and differ.
            var home = FleetShips.OwnerOf(socket as Component);
            var owner = FleetShips.AssignedOwner(__instance);
            return home == null || owner == null || home == owner;
        }

        /// <summary>Hides a carried homunculus of another ship from this ship's provider.</summary>
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "OnLocalPayloadChanged", PatchKind.Prefix)]
        private static void UrgencyPayloadPrefix(UrgencyMarkerProvider __instance, ref CG.Objects.CarryableObject carryable)
        {
            try
            {
                // Only a carryable matching HomunculusRef is checked; any other payload passes
                // untouched.
                if (carryable == null || !FleetShips.Active || !__instance.HomunculusRef.IsInstanceOf(carryable))
                {
                    return;
                }
                var target = carryable.GetComponentInChildren<UrgencyMarkerTarget>(true);
                // The ship is taken from an UrgencyMarkerTarget child, inactive ones included,
                // when there is one, and from the carryable itself otherwise.
                var home = target != null ? HomeShip(target.transform) : FleetShips.OwnerOf(carryable);
                var owner = FleetShips.AssignedOwner(__instance);
                if (home != null && owner != null && home != owner)
                {
                    // Because the parameter is by ref, the game's handler receives null instead of
                    // the other ship's homunculus.
                    carryable = null;
                }
            }
            catch (System.Exception exception)
            {
                Log.Failure("Checking a carried homunculus", exception);
            }
        }

        /// <summary>The ship a target belongs to, remembered once found.</summary>
        private static PlayerControlledShip HomeShip(Transform target)
        {
            if (target == null)
            {
                return null;
            }
            PlayerControlledShip ship;
            var id = target.GetInstanceID();
            // A cached entry is used only while its ship passes Unity's null check; a destroyed
            // ship falls through to a fresh lookup.
            if (TargetHome.TryGetValue(id, out ship) && ship != null)
            {
                return ship;
            }
            ship = FleetShips.OwnerOf(target);
            if (ship == null)
            {
                // A target with no owner of its own takes the owner of the carryable it sits
                // under.
                var carryable = target.GetComponentInParent<CG.Objects.CarryableObject>();
                if (carryable != null)
                {
                    ship = FleetShips.OwnerOf(carryable);
                }
            }
            // Misses are not cached, so an unowned target is looked up again on every call.
            if (ship != null)
            {
                TargetHome[id] = ship;
            }
            return ship;
        }

        /// <summary>Drops the registry's entries for ships or providers that are gone.</summary>
        private static void PruneUrgency()
        {
            // Iterates a copy of the keys because entries are removed inside the loop.
            foreach (var ship in new List<PlayerControlledShip>(UrgencyByShip.Keys))
            {
                var provider = UrgencyByShip[ship];
                // Unity's null check also catches a ship or provider that has been destroyed but
                // not yet dropped from the map.
                if (ship == null || provider == null)
                {
                    UrgencyByShip.Remove(ship);
                    // The template is never destroyed, even when its own ship is gone, because
                    // later providers are copied from it; other orphaned providers are removed as
                    // components.
                    if (provider != null && provider != _urgencyTemplate)
                    {
                        Object.Destroy(provider);
                    }
                }
            }
        }

        /// <summary>Gives every ship without one a provider of its own, copied from the template.</summary>
        private static void EnsureUrgencyPerShip()
        {
            var template = _urgencyTemplate;
            // Does nothing in PvP, without a template, or when Init could not be found.
            if (template == null || !FleetShips.Active || FleetSession.IsPvP || UrgencyInit == null)
            {
                return;
            }
            try
            {
                PruneUrgency();
                foreach (var ship in FleetShips.All)
                {
                    if (ship == null)
                    {
                        continue;
                    }
                    UrgencyMarkerProvider existing;
                    if (UrgencyByShip.TryGetValue(ship, out existing) && existing != null)
                    {
                        continue;
                    }
                    // The new provider goes on the template's GameObject. Only the listed fields
                    // are copied from the template, and any other field keeps its default.
                    var provider = template.gameObject.AddComponent<UrgencyMarkerProvider>();
                    provider.MarkerOnShipCoreInfo = template.MarkerOnShipCoreInfo;
                    provider.MarkerOnHomunculusInfo = template.MarkerOnHomunculusInfo;
                    provider.MarkerOnPowerButtonInfo = template.MarkerOnPowerButtonInfo;
                    provider.MarkerOnBreakersInfo = template.MarkerOnBreakersInfo;
                    provider.HomunculusRef = template.HomunculusRef;
                    provider.ShipCoreModuleRef = template.ShipCoreModuleRef;
                    provider.DisableBreakerMarkerDelayPreShutDown = template.DisableBreakerMarkerDelayPreShutDown;
                    provider.DisableBreakerMarkerDelayPostShutdown = template.DisableBreakerMarkerDelayPostShutdown;
                    provider.ForceActivateSystemTime = template.ForceActivateSystemTime;
                    FleetShips.AssignOwner(provider, ship);
                    // Registered before Init is invoked because Init's postfix calls this method
                    // again; without the entry, that nested call would make a second provider for
                    // this ship.
                    UrgencyByShip[ship] = provider;
                    UrgencyInit.Invoke(provider, null);
                    Log.Info("Co-op: " + FleetShips.Describe(ship) + " has its own power-recovery hint.");
                }
            }
            catch (System.Exception exception)
            {
                Log.Failure("Giving each ship its power-recovery hint", exception);
            }
        }

        /// <summary>
        /// Runs the HUD check on every call. The urgency work waits for a template. With no active
        /// fleet it only prunes. Outside PvP it adds providers while fewer are registered than
        /// ships: 2 registered for 3 ships calls EnsureUrgencyPerShip.
        /// </summary>
        public static void Tick()
        {
            KeepHudOnViewShip();
            if (_urgencyTemplate == null)
            {
                return;
            }
            if (!FleetShips.Active)
            {
                PruneUrgency();
                return;
            }
            if (!FleetSession.IsPvP && UrgencyByShip.Count < FleetShips.All.Count)
            {
                EnsureUrgencyPerShip();
            }
        }
    }
}
