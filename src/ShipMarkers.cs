/*
 * Keeps each ship's pings, defect and breach markers, HUD ship readout and power-recovery hint
 * bound to that ship, using Harmony patches on the game's UI classes. A prefix that returns true
 * lets the game's method run, and one that returns false skips it; most catch blocks return true
 * so that a failure leaves the game's own behaviour in place. Tick does the upkeep each frame: it
 * points the HUD at the viewed ship, prunes stale records and gives each ship that lacks one a
 * copy of the hint. The first game-made UrgencyMarkerProvider to run Init becomes the template
 * that later copies are cloned from. The dictionaries Hints, UrgencyByShip, TargetHome and Targets
 * are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UI.ObjectMarker;
using UI.MainHUD;
using CG.Game;
using CG.Objects;
using CG.Ship.Overheat;
using CG.Ship.Repair;
using CG.Space;

namespace VoidCrewFleet
{
    /// <summary>Each ship keeps its own markings while you fly another one.</summary>
    internal static class ShipMarkers
    {
        /// <summary>
        /// Every GamePatch attribute in this class passes this string as its feature label.
        /// </summary>
        public const string Feature = "Pings and ship markers per ship";

        // ---- Pings and damage markers ------------------------------------
        private static readonly MethodInfo RemoveDefectMarker =
            GameMember.Method(typeof(DefectMarkerProvider), "RemoveMarker");
        private static readonly MethodInfo RemoveBreachMarker =
            GameMember.Method(typeof(HullMarkerProvider), "RemoveMarker");

        /// <summary>
        /// Whether `actor` flies a ship of another team - always false outside a fight, so a
        /// shared co-op base never notices.
        /// </summary>
        private static bool IsOtherTeam(int actor)
        {
            // Outside PvP nothing is treated as another team, so pings in co-op always pass.
            if (!FleetSession.IsPvP)
                return false;
            int mine = FleetShips.TeamOfActor(FleetShips.LocalActor);
            int theirs = FleetShips.TeamOfActor(actor);
            // A negative team means no team. Example: mine = -1 and theirs = 2 gives true, while
            // mine = -1 and theirs = -1 gives false, because two actors with no team count as the
            // same side.
            return (mine >= 0 || theirs >= 0) && mine != theirs;
        }

        /// <summary>Whether this belongs to a ship you are fighting - PvP only; co-op targets stay shared.</summary>
        private static bool IsEnemyPart(Component part)
            => part != null && PvpBoarding.IsEnemyShip(FleetShips.OwnerOf(part));

        private static bool _noTeam;   // cached once per frame
        /// <summary>
        /// Starts at -1 so that the first call always computes, because Time.frameCount is never
        /// negative.
        /// </summary>
        private static int _teamFrame = -1;
        private static bool OnNoTeam()
        {
            int frame = Time.frameCount;
            if (frame == _teamFrame)
                return _noTeam;
            _teamFrame = frame;
            // True only while PvP combat is active and the local actor has no team. Then
            // MarkerVisiblePostfix hides every defect and hull marker.
            return _noTeam = PvpCombat.Active && FleetShips.TeamOfActor(FleetShips.LocalActor) < 0;
        }

        /// <summary>
        /// Returning false drops a ping from another team before the game's SharedPing runs. A ping
        /// with no sender always passes, and so does any ping when the check throws.
        /// </summary>
        [GamePatch(Feature, "UI.Ping.PingComponent", "SharedPing", PatchKind.Prefix)]
        private static bool SharedPingPrefix(PhotonMessageInfo info)
        {
            try { return info.Sender == null || !IsOtherTeam(info.Sender.ActorNumber); }
            catch (Exception ex) { Log.Failure("Checking whose ping this is", ex); return true; }
        }

        /// <summary>
        /// For a defect on an enemy ship, this removes any marker already shown and then skips the
        /// game's handler, so no marker is made or updated for it.
        /// </summary>
        [GamePatch(Feature, "UI.ObjectMarker.DefectMarkerProvider", "DefectChanged", PatchKind.Prefix)]
        private static bool DefectChangedPrefix(DefectMarkerProvider __instance, Gameplay.Defects.Defect defect)
        {
            try
            {
                if (defect == null || !IsEnemyPart(defect))
                    return true;
                if (__instance.Markers.ContainsKey(defect) && RemoveDefectMarker != null)
                    RemoveDefectMarker.Invoke(__instance, new object[] { defect });
                return false;
            }
            catch (Exception ex) { Log.Failure("Checking a defect marker", ex); return true; }
        }

        /// <summary>
        /// Unlike defects, a breach may not resolve to an owner directly, so ShipOfBreach falls
        /// back to a search. The check also needs PvpCombat.Active as well as the enemy test.
        /// </summary>
        [GamePatch(Feature, "UI.ObjectMarker.HullMarkerProvider", "BreachUpdated", PatchKind.Prefix)]
        private static bool BreachUpdatedPrefix(HullMarkerProvider __instance, HullBreach obj)
        {
            try
            {
                if (obj == null || !PvpCombat.Active || !PvpBoarding.IsEnemyShip(ShipOfBreach(obj)))
                    return true;
                if (__instance.Markers.ContainsKey(obj) && RemoveBreachMarker != null)
                    RemoveBreachMarker.Invoke(__instance, new object[] { obj });
                return false;
            }
            catch (Exception ex) { Log.Failure("Checking a hull breach marker", ex); return true; }
        }

        /// <summary>The ship a breach belongs to, or null.</summary>
        private static PlayerControlledShip ShipOfBreach(HullBreach breach)
        {
            // Tries the direct owner first. Only if that fails does it scan every ship's
            // HullDamageController breach list, which costs one GetComponentInChildren call per
            // ship.
            PlayerControlledShip home = FleetShips.OwnerOf(breach);
            if (home != null)
                return home;
            foreach (PlayerControlledShip ship in FleetShips.All)
            {
                HullDamageController damage = ship != null
                    ? ship.GetComponentInChildren<HullDamageController>() : null;
                if (damage != null && damage.Breaches != null && damage.Breaches.Contains(breach))
                    return ship;
            }
            return null;
        }

        [GamePatch(Feature, "UI.ObjectMarker.ObjectMarkerViewer", "IsVisible", PatchKind.Postfix)]
        private static void MarkerVisiblePostfix(ObjectMarkerData marker, ref bool __result)
        {
            try
            {
                // Any marker type that shares at least one bit with this mask counts as a defect
                // or hull marker. Every other marker type is left alone.
                const int defectAndHull = 2688;
                // The postfix only narrows visibility. It never turns false into true, and it does
                // nothing outside PvP.
                if (!__result || marker == null || ((int)marker.MarkerType & defectAndHull) == 0
                    || !FleetSession.IsPvP)
                    return;
                // With no team during combat, all such markers are hidden. Otherwise only markers
                // that follow a part of an enemy ship are hidden.
                if (OnNoTeam() || marker.FollowTarget != null && IsEnemyPart(marker.FollowTarget))
                    __result = false;
            }
            catch (Exception ex) { Log.Failure("Checking a ship marker's visibility", ex); }
        }

        // ---- The HUD's ship readout --------------------------------------
        private static ShipInfoHUD _hud;
        /// <summary>
        /// Once the OnEnable postfix has run, the FindObjectOfType fallback in KeepHudOnViewShip is
        /// never used again, even if _hud later becomes null.
        /// </summary>
        private static bool _hudCaught;
        /// <summary>
        /// The ship field and OnEnable/OnDisable are required for the HUD swap. The hull, breaker
        /// and power members are optional, and each step that uses one is skipped when it is
        /// missing.
        /// </summary>
        private static readonly FieldInfo HudShipField = GameMember.Field(typeof(ShipInfoHUD), "playerShip");
        private static readonly FieldInfo HudHullField = GameMember.Field(typeof(ShipInfoHUD), "hullDamageController");
        private static readonly FieldInfo HudBreakersField = GameMember.Field(typeof(ShipInfoHUD), "breakerInstances");
        private static readonly MethodInfo HudEnable = GameMember.Method(typeof(ShipInfoHUD), "OnEnable");
        private static readonly MethodInfo HudDisable = GameMember.Method(typeof(ShipInfoHUD), "OnDisable");
        private static readonly MethodInfo HudAddBreaker = GameMember.Method(typeof(ShipInfoHUD), "CreateBreakerEntry");
        private static readonly MethodInfo HudPowerChanged = GameMember.Method(typeof(ShipInfoHUD), "PowerChanged");

        /// <summary>
        /// Optional patch that records the live HUD instance whenever it is enabled.
        /// </summary>
        [GamePatch(Feature, "UI.MainHUD.ShipInfoHUD", "OnEnable", PatchKind.Postfix, Optional = true)]
        private static void HudEnabledPostfix(ShipInfoHUD __instance)
        {
            _hud = __instance;
            _hudCaught = true;
        }

        private static void KeepHudOnViewShip()
        {
            // The swap is only worth doing with two or more ships, and outside the hub.
            if (FleetSession.ShipCount < 2 || GameSessionManager.InHub || HudShipField == null || HudEnable == null || HudDisable == null)
                return;
            if (CG.Game.Player.LocalPlayer.Instance == null)
                return;
            ClientGame game = ClientGame.Current;
            PlayerControlledShip view = game != null ? game.PlayerShip : null;
            if (view == null || view.StartedDeath)
                return;
            if (_hud == null && !_hudCaught)
                _hud = UnityEngine.Object.FindObjectOfType<ShipInfoHUD>();
            if (_hud == null || !_hud.isActiveAndEnabled)
                return;
            // The playerShip field is read from the HUD instance. When it already holds the viewed
            // ship, the method returns early, so the rebuild below runs only after a change.
            if (HudShipField.GetValue(_hud) as PlayerControlledShip == view)
                return;
            try
            {
                // The hull controller is set between OnDisable and OnEnable, so that OnEnable runs
                // with the viewed ship's controller in place.
                HudDisable.Invoke(_hud, null);
                if (HudHullField != null)
                    HudHullField.SetValue(_hud, view.Transform.GetComponentInChildren<HullDamageController>());
                HudEnable.Invoke(_hud, null);

                // Old breaker rows are disposed when they are IDisposable, and the list is
                // cleared. Then the viewed ship's breakers are added. If the power system isn't a
                // ProtectedPowerSystem, the list is left empty, and without HudAddBreaker the old
                // rows are kept.
                System.Collections.IList stale = HudBreakersField != null
                    ? HudBreakersField.GetValue(_hud) as System.Collections.IList : null;
                if (stale != null && HudAddBreaker != null)
                {
                    foreach (object row in stale)
                    {
                        if (row is IDisposable disposable)
                            disposable.Dispose();
                    }
                    stale.Clear();
                    Gameplay.Power.ProtectedPowerSystem power = view.ShipsPowerSystem as Gameplay.Power.ProtectedPowerSystem;
                    if (power != null)
                    {
                        foreach (Gameplay.Power.PowerBreaker breaker in power.Breakers)
                            HudAddBreaker.Invoke(_hud, new object[] { breaker });
                    }
                }
                // Refreshes the power display after the rebuild so that it reflects the new ship.
                if (HudPowerChanged != null)
                    HudPowerChanged.Invoke(_hud, null);
                Log.Verbose("The HUD's ship info now shows " + FleetShips.Describe(view) + ".");
            }
            catch (Exception ex) { Log.Failure("Moving the HUD's ship info to the ship you're on", ex); }
        }

        /// <summary>
        /// The triple underscore is Harmony's injection of the private field. Hull-state events
        /// pass only when they come from the controller the HUD is bound to. When the fleet is
        /// inactive or either value is null, they always pass.
        /// </summary>
        [GamePatch(Feature, "UI.MainHUD.ShipInfoHUD", "OnHullStateChanged", PatchKind.Prefix)]
        private static bool HullStatePrefix(HullState hullState, HullDamageController ___hullDamageController)
            => !FleetShips.Active || hullState == null || ___hullDamageController == null
               || hullState == ___hullDamageController.State;

        /// <summary>
        /// This prefix opens a ShipEvents scope for the core module that fired. The matching
        /// finalizer closes it.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.CentralShipComputerModule", "OnRemoveCarryable", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Modules.CentralShipComputerModule", "OnAcquireCarryable", PatchKind.Prefix)]
        private static void CorePrefix(Component __instance)
        {
            ShipEvents.BeginFor(__instance);
        }

        /// <summary>
        /// A Harmony finalizer runs even when the patched method throws, so End always pairs with
        /// BeginFor.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.CentralShipComputerModule", "OnRemoveCarryable", PatchKind.Finalizer)]
        [GamePatch(Feature, "CG.Ship.Modules.CentralShipComputerModule", "OnAcquireCarryable", PatchKind.Finalizer)]
        private static void CoreFinalizer()
        {
            ShipEvents.End();
        }

        // ---- Breach / HUD warnings ---------------------------------------
        [GamePatch(Feature, "HUD_QuickWarning", "OnShowQuickWarning", PatchKind.Prefix)]
        private static bool QuickWarningPrefix() => !ShipEvents.ForeignToLocal();

        // ---- The power-recovery hint -------------------------------------
        private static readonly MethodInfo UrgencyInit =
            GameMember.Method(typeof(UrgencyMarkerProvider), "Init");
        /// <summary>
        /// Read by HideMarker to reach the marker data, so that its Enabled value can be switched
        /// off.
        /// </summary>
        private static readonly FieldInfo UrgencyMarkerField =
            GameMember.Field(typeof(UrgencyMarkerProvider), "_markerData");

        /// <summary>The one hint per ship.</summary>
        private static readonly Dictionary<PlayerControlledShip, UrgencyMarkerProvider> UrgencyByShip =
            new Dictionary<PlayerControlledShip, UrgencyMarkerProvider>();

        /// <summary>
        /// The session object that Targets was gathered for. MissionTargets compares it by
        /// reference to detect a new session.
        /// </summary>
        private static object _targetsSession;
        /// <summary>
        /// Maps a target transform's instance ID to its home ship. Only resolved, non-null homes
        /// are stored.
        /// </summary>
        private static readonly Dictionary<int, PlayerControlledShip> TargetHome =
            new Dictionary<int, PlayerControlledShip>();
        /// <summary>
        /// Every known urgency target, keyed by transform instance ID, with its source type.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<EUrgencyMarkerTargetSource, Transform>> Targets =
            new Dictionary<int, KeyValuePair<EUrgencyMarkerTargetSource, Transform>>();
        /// <summary>
        /// Limits the FindObjectsOfType scan of the scene to at most once per frame.
        /// </summary>
        private static int _searchFrame = -1;
        /// <summary>
        /// Reusable scratch list, so that PruneTargets does not allocate on every call.
        /// </summary>
        private static readonly List<int> Gone = new List<int>();

        /// <summary>The hint the other ships' hints are copied from.</summary>
        private static UrgencyMarkerProvider _urgencyTemplate;

        /// <summary>Gives every living ship that has none its own copy of the hint.</summary>
        private static void EnsureUrgencyPerShip()
        {
            UrgencyMarkerProvider template = _urgencyTemplate;
            // Copies need a template. They are never made in PvP.
            if (template == null || !FleetShips.Active || FleetSession.IsPvP || UrgencyInit == null)
                return;
            try
            {
                PruneUrgency();
                foreach (PlayerControlledShip ship in FleetShips.All)
                {
                    // Because && binds tighter than ||, this reads as: lost ship, or a live
                    // provider already present. Either case skips the ship.
                    if (IsLost(ship) || UrgencyByShip.TryGetValue(ship, out UrgencyMarkerProvider mine)
                        && mine != null)
                        continue;

                    // Built off the prefab's own fields - the same flags, delays and refs always.
                    UrgencyMarkerProvider provider = template.gameObject
                        .AddComponent<UrgencyMarkerProvider>();
                    provider.MarkerOnShipCoreInfo = template.MarkerOnShipCoreInfo;
                    provider.MarkerOnHomunculusInfo = template.MarkerOnHomunculusInfo;
                    provider.MarkerOnPowerButtonInfo = template.MarkerOnPowerButtonInfo;
                    provider.MarkerOnBreakersInfo = template.MarkerOnBreakersInfo;
                    provider.HomunculusRef = template.HomunculusRef;
                    provider.ShipCoreModuleRef = template.ShipCoreModuleRef;
                    provider.DisableBreakerMarkerDelayPreShutDown = template.DisableBreakerMarkerDelayPreShutDown;
                    provider.DisableBreakerMarkerDelayPostShutdown = template.DisableBreakerMarkerDelayPostShutdown;
                    provider.ForceActivateSystemTime = template.ForceActivateSystemTime;
                    // Tie and UrgencyByShip are set before Init. That way UrgencyInitPrefix finds
                    // an assigned owner and doesn't make the copy the new template. Init is
                    // patched, so the nested EnsureUrgencyPerShip in its postfix finds this ship
                    // already present and skips it.
                    Tie(provider, ship);
                    UrgencyByShip[ship] = provider;
                    UrgencyInit.Invoke(provider, null);
                    Log.Info("Co-op: " + FleetShips.Describe(ship) + " has its own power-recovery hint.");
                }
            }
            catch (Exception ex) { Log.Failure("Giving each ship its power-recovery hint", ex); }
        }

        /// <summary>Drops the remembered home of targets left by a destroyed ship.</summary>
        private static void PruneTargets()
        {
            // Nothing is cached, so there is nothing to prune.
            if (TargetHome.Count == 0 && Targets.Count == 0)
                return;
            // With no ships at all, every cached target and home is cleared.
            if (FleetShips.All.Count == 0)
            {
                TargetHome.Clear();
                Targets.Clear();
                return;
            }
            // Unity's null comparison is true for destroyed objects, so homes of destroyed ships
            // are collected here. They are removed in a second pass because a dictionary can't
            // change while it is being enumerated.
            foreach (KeyValuePair<int, PlayerControlledShip> entry in TargetHome)
            {
                if (entry.Value == null)
                    Gone.Add(entry.Key);
            }
            if (Gone.Count == 0)
                return;
            foreach (int id in Gone)
                TargetHome.Remove(id);
            Gone.Clear();
        }

        /// <summary>
        /// Tick compares this count with UrgencyByShip.Count to decide whether new copies are
        /// needed.
        /// </summary>
        private static int LivingShipCount()
        {
            int count = 0;
            foreach (PlayerControlledShip ship in FleetShips.All)
            {
                if (!IsLost(ship))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Returns the live Values view of Targets, not a copy, so Targets must not change while a
        /// caller enumerates it.
        /// </summary>
        private static System.Collections.Generic.Dictionary<int, System.Collections.Generic.KeyValuePair<EUrgencyMarkerTargetSource, Transform>>.ValueCollection MissionTargets(bool search)
        {
            object session = GameSessionManager.ActiveSession;
            // A new or missing session clears both caches and forces a search. Target IDs from an
            // old scene would not match the new one.
            if (session != _targetsSession || _targetsSession == null)
            {
                // No session, or a different one than when `Targets` was gathered: drop the
                // old cache and search again.
                _targetsSession = session;
                Targets.Clear();
                TargetHome.Clear();
                search = true;
            }

            // Even with search set, a second request in the same frame reuses that frame's scan.
            if (search && Time.frameCount != _searchFrame)
            {
                _searchFrame = Time.frameCount;
                foreach (UrgencyMarkerTarget target in UnityEngine.Object.FindObjectsOfType<UrgencyMarkerTarget>())
                {
                    if (target != null)
                        Targets[target.transform.GetInstanceID()] = new KeyValuePair<EUrgencyMarkerTargetSource, Transform>(
                            target.TargetSourceType, target.transform);
                }
            }
            return Targets.Values;
        }

        /// <summary>Ties a hint to its ship and gives it only that ship's targets.</summary>
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "Init", PatchKind.Prefix)]
        private static void UrgencyInitPrefix(UrgencyMarkerProvider __instance,
            Dictionary<EUrgencyMarkerTargetSource, Transform> ____markerTargets)
        {
            try
            {
                if (!FleetShips.Active)
                    return;
                PruneUrgency();
                // A provider with no assigned owner is the game's own. It is tied to the local
                // ship, or failing that the viewed ship, and it becomes the template for copies.
                PlayerControlledShip ship = FleetShips.AssignedOwner(__instance);
                if (ship == null)
                {
                    ship = FleetShips.LocalShip;
                    if (ship == null)
                        ship = FleetShips.ViewShip;
                    if (ship == null)
                        return;
                    Tie(__instance, ship);
                    _urgencyTemplate = __instance;
                }
                // The hint of a lost ship keeps its targets untouched and is not recorded.
                if (IsLost(ship))
                    return;
                UrgencyByShip[ship] = __instance;
                if (____markerTargets == null)
                    return;
                // Tries the cached targets first, and scans the scene only when none of them
                // belong to this ship. On the first Init of a session, the session check already
                // forces a scan.
                TakeTargets(____markerTargets, ship, false);
                if (____markerTargets.Count == 0)
                    TakeTargets(____markerTargets, ship, true);
                Log.Verbose("The power-recovery hint follows " + FleetShips.Describe(ship)
                    + " (" + ____markerTargets.Count + " targets).");
            }
            catch (Exception ex) { Log.Failure("Tying the power-recovery hint to its ship", ex); }
        }

        /// <summary>
        /// After the game's own Init, every other living ship gets its copy.
        /// </summary>
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "Init", PatchKind.Postfix)]
        private static void UrgencyInitPostfix()
        {
            EnsureUrgencyPerShip();
        }

        /// <summary>Remembers every mission target and keeps a hint to those of its own ship.</summary>
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "OnHintMarkerTargetRegistered", PatchKind.Prefix)]
        private static bool UrgencyTargetPrefix(UrgencyMarkerProvider __instance,
            EUrgencyMarkerTargetSource targetSource, Transform target)
        {
            // Records every target while a session is cached, including targets of other ships, so
            // that later copies can take them through TakeTargets.
            if (target != null && _targetsSession != null)
                Targets[target.GetInstanceID()] = new KeyValuePair<EUrgencyMarkerTargetSource, Transform>(targetSource, target);
            // A hint of a lost ship ignores new targets, so the game's handler is skipped.
            if (TiedToLostShip(__instance))
                return false;

            if (!FleetShips.Active || target == null)
                return true;

            PlayerControlledShip home = HomeShip(target);
            PlayerControlledShip provider = FleetShips.AssignedOwner(__instance);
            // The game's handler is skipped only when both ships are known and differ. An unknown
            // side lets the target through.
            return home == null || provider == null || home == provider;
        }

        private static void TakeTargets(Dictionary<EUrgencyMarkerTargetSource, Transform> markerTargets,
            PlayerControlledShip ship, bool search)
        {
            // The dictionary is keyed by source type, so one transform survives per source.
            // Example: two targets of the same source on this ship leave whichever was enumerated
            // last.
            markerTargets.Clear();
            foreach (KeyValuePair<EUrgencyMarkerTargetSource, Transform> target in MissionTargets(search))
            {
                if (target.Value != null && HomeShip(target.Value) == ship)
                    markerTargets[target.Key] = target.Value;
            }
        }

        /// <summary>
        /// Only a non-null home is cached, so a target that can't be resolved is looked up again on
        /// every call. A cached home that has since been destroyed fails the null test and is
        /// resolved afresh.
        /// </summary>
        private static PlayerControlledShip HomeShip(Transform target)
        {
            if (target == null)
                return null;
            int id = target.GetInstanceID();
            if (TargetHome.TryGetValue(id, out PlayerControlledShip cached) && cached != null)
                return cached;
            PlayerControlledShip home = FleetShips.OwnerOf(target);
            if (home == null)
            {
                // A target with no direct owner may sit inside carried cargo, so the owner of the
                // carryable parent is used instead.
                CarryableObject cargo = target.GetComponentInParent<CarryableObject>();
                if (cargo != null)
                    home = FleetShips.OwnerOf(cargo);
            }
            if (home != null)
                TargetHome[id] = home;
            return home;
        }

        /// <summary>A hint belongs to one ship and tells you about its sockets only.</summary>
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "OnCarryableInserted", PatchKind.Prefix)]
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "OnCarryableEjected", PatchKind.Prefix)]
        private static bool UrgencySocketPrefix(UrgencyMarkerProvider __instance, Gameplay.Carryables.ICarryablesSocket socket)
        {
            // A lost ship's hint ignores socket changes.
            if (TiedToLostShip(__instance))
                return false;
            if (!FleetShips.Active)
                return true;

            // A socket that isn't a Component casts to null, so home is null and the event is let
            // through.
            PlayerControlledShip home = FleetShips.OwnerOf(socket as Component);
            PlayerControlledShip provider = FleetShips.AssignedOwner(__instance);
            return home == null || provider == null || home == provider;
        }

        /// <summary>A homunculus of another ship is not this ship's hint's payload.</summary>
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "OnLocalPayloadChanged", PatchKind.Prefix)]
        private static bool UrgencyPayloadPrefix(UrgencyMarkerProvider __instance, ref CarryableObject carryable)
        {
            try
            {
                if (TiedToLostShip(__instance))
                    return false;
                // Only a carryable that matches this hint's HomunculusRef is checked. Any other
                // payload change passes unchanged.
                if (carryable == null || !FleetShips.Active || !__instance.HomunculusRef.IsInstanceOf(carryable))
                    return true;

                UrgencyMarkerTarget target = carryable.GetComponentInChildren<UrgencyMarkerTarget>();
                PlayerControlledShip home = target != null ? HomeShip(target.transform) : FleetShips.OwnerOf(carryable);
                PlayerControlledShip provider = FleetShips.AssignedOwner(__instance);
                // Setting the ref argument to null lets the game's handler run, but it sees no
                // payload, instead of tracking another ship's homunculus.
                if (home != null && provider != null && home != provider)
                    carryable = null;
            }
            catch (Exception ex) { Log.Failure("Checking a carried homunculus", ex); }
            return true;
        }

        /// <summary>A hint of a lost ship stays hidden.</summary>
        [GamePatch(Feature, "UI.ObjectMarker.UrgencyMarkerProvider", "CheckConditions", PatchKind.Prefix, Optional = true)]
        private static bool UrgencyConditionsPrefix(UrgencyMarkerProvider __instance)
        {
            // Once a hint's ship is lost, every later check hides its marker and skips the game's
            // logic.
            if (!TiedToLostShip(__instance))
                return true;

            HideMarker(__instance);
            return false;
        }

        // ---- Hints and markers: one per ship ------------------------------
        private static readonly Dictionary<int, Hint> Hints = new Dictionary<int, Hint>();

        /// <summary>
        /// Records ownership in two places: with FleetShips for the AssignedOwner lookups, and in
        /// Hints keyed by the provider's instance ID for TiedToLostShip.
        /// </summary>
        private static void Tie(UrgencyMarkerProvider provider, PlayerControlledShip ship)
        {
            FleetShips.AssignOwner(provider, ship);
            Hints[provider.GetInstanceID()] = new Hint { Provider = provider, Ship = ship };
        }

        private static bool IsLost(PlayerControlledShip ship)
            => ship == null || ship.StartedDeath;

        /// <summary>
        /// A provider that was never tied never counts as lost.
        /// </summary>
        private static bool TiedToLostShip(UrgencyMarkerProvider provider)
            => provider != null && Hints.TryGetValue(provider.GetInstanceID(), out Hint hint) && IsLost(hint.Ship);

        /// <summary>
        /// Drops entries whose provider has been destroyed, including those retired through
        /// Destroy. The removal list is allocated only when something needs removing.
        /// </summary>
        private static void PruneHints()
        {
            List<int> gone = null;
            foreach (KeyValuePair<int, Hint> entry in Hints)
            {
                if (entry.Value.Provider != null)
                    continue;
                if (gone == null)
                    gone = new List<int>();
                gone.Add(entry.Key);
            }
            if (gone == null)
                return;
            foreach (int id in gone)
                Hints.Remove(id);
        }

        /// <summary>Turns the hint's marker off.</summary>
        private static void HideMarker(UrgencyMarkerProvider provider)
        {
            // GameMember.Read is given null as its fallback, so a missing field or value leaves
            // nothing to hide.
            ObjectMarkerData data = GameMember.Read<ObjectMarkerData>(UrgencyMarkerField, provider, null);
            if (data != null && data.Enabled != null)
                data.Enabled.SetValue(false);
        }

        /// <summary>A destroyed ship takes its power-recovery hints with it.</summary>
        public static void OnShipLost(PlayerControlledShip ship)
        {
            if (ship == null)
                return;
            try
            {
                bool templateUp = false;
                // Iterates a snapshot of Hints. Each provider tied to this ship is retired, and
                // the template is noted if it is among them.
                foreach (Hint hint in new List<Hint>(Hints.Values))
                {
                    if (hint.Ship != ship || hint.Provider == null)
                        continue;
                    if (hint.Provider == _urgencyTemplate)
                        templateUp = true;
                    Retire(hint.Provider);
                    Log.Verbose("The power-recovery hint of " + FleetShips.Describe(ship) + " goes with it.");
                }

                UrgencyByShip.Remove(ship);
                // When the template went with the ship, another live hint takes its place. If none
                // is left, it becomes null, and Tick then stops making copies.
                if (templateUp)
                    _urgencyTemplate = AnyLiveHint();
            }
            catch (Exception ex) { Log.Failure("Removing a lost ship's power-recovery hint", ex); }
        }

        /// <summary>
        /// Returns the first live hint in the dictionary's own enumeration order, or null.
        /// </summary>
        private static UrgencyMarkerProvider AnyLiveHint()
        {
            foreach (KeyValuePair<PlayerControlledShip, UrgencyMarkerProvider> entry in UrgencyByShip)
            {
                if (entry.Value != null && !IsLost(entry.Key))
                    return entry.Value;
            }
            return null;
        }

        /// <summary>Forgets hints on destroyed ships (and any whose hint is gone).</summary>
        private static void PruneUrgency()
        {
            // Entries with a missing provider or a lost ship are removed in a second pass, after
            // enumeration ends.
            List<KeyValuePair<PlayerControlledShip, UrgencyMarkerProvider>> obsolete = null;
            foreach (KeyValuePair<PlayerControlledShip, UrgencyMarkerProvider> entry in UrgencyByShip)
            {
                if (entry.Value != null && !IsLost(entry.Key))
                    continue;
                if (obsolete == null)
                    obsolete = new List<KeyValuePair<PlayerControlledShip, UrgencyMarkerProvider>>();
                obsolete.Add(entry);
            }
            if (obsolete == null)
                return;
            foreach (KeyValuePair<PlayerControlledShip, UrgencyMarkerProvider> entry in obsolete)
            {
                UrgencyByShip.Remove(entry.Key);
                // The template loses its map entry but is not destroyed, so it stays available as
                // the source for new copies.
                if (entry.Value != null && entry.Value != _urgencyTemplate)
                    Retire(entry.Value);
            }
        }

        /// <summary>
        /// Hides the marker first so that it does not linger, then disables the provider and clears
        /// its owner. Unity's Destroy completes at the end of the frame, after which PruneHints
        /// drops its Hints entry.
        /// </summary>
        private static void Retire(UrgencyMarkerProvider provider)
        {
            HideMarker(provider);
            if (provider.enabled)
                provider.enabled = false;
            FleetShips.AssignOwner(provider, null);
            UnityEngine.Object.Destroy(provider);
        }

        /// <summary>Keeps the HUD on the ship you are on, cleans up, and gives new ships their hint.</summary>
        public static void Tick()
        {
            // Pruning runs before the count check, so lost ships and destroyed hints don't make
            // the map look complete.
            KeepHudOnViewShip();
            PruneHints();
            PruneUrgency();
            PruneTargets();
            if (_urgencyTemplate == null || !FleetShips.Active || FleetSession.IsPvP)
                return;
            // Copies are made only when fewer hints are mapped than there are living ships.
            if (UrgencyByShip.Count < LivingShipCount())
                EnsureUrgencyPerShip();
        }

        /// <summary>
        /// Pairs a provider with the ship it was tied to. The pair is kept after the ship dies, so
        /// that TiedToLostShip can still report it.
        /// </summary>
        private sealed class Hint
        {
            public UrgencyMarkerProvider Provider;
            public PlayerControlledShip Ship;
        }
    }
}
