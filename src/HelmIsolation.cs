using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using CG.Client;
using CG.Client.Player.Interactions;
using CG.Game.Player;
using CG.Ship.Modules;
using Gameplay.Helm;
using UI.ObjectMarker;
using Gameplay.Ship;
using HarmonyLib;
using Opsive.UltimateCharacterController.Character.Abilities;
using Opsive.UltimateCharacterController.Traits.Damage;
using Photon.Pun;
using Steamworks;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.UIElements;
using Opsive.UltimateCharacterController.Character;
using CG.Game;
using CG.Space;
using CG.Ship;
using CG.Ship.TargetLocking;
using FMODUnity;
using Gameplay.Utilities;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
using UI.PilotHUD;
using CG.Ship.Scanning;

namespace VoidCrewFleet
{
    /// <summary>
    /// Everything of one ship has always been the local ship: the helm and its throttle, the HUD that
    /// goes with it, and even looking out the window.  Each of these is keyed off <em>which</em> helm
    /// you're flying or which ship your camera is on, and so a second ship used to answer to the keys of
    /// the first.
    ///
    /// A ship's HUD has always been matched to its own helm -- the game keeps a HUD per helm and you
    /// choose through each helm's console.  What was missing was a <em>source</em>: which of them a
    /// Periscope or an external view should cover, and which of them stays active when you simply turn
    /// your back on yours to look out.  A player's <see cref="InteractionMode.Helm"/> came to mean "any
    /// helm at all", and the game kept one outside image per ship but would put up whichever came last.
    /// The seat control modes still mean a helm by their own definition.  So the shared switches here
    /// only decide which image stays, keyed off <see cref="SeatShip"/> -- the helm you are flying, or
    /// the ship under your Periscope.
    /// </summary>
    internal static class HelmIsolation
    {
        public const string Feature = "Helm and outside camera per ship";

        /// <summary>
        /// The helm whose seat you are in.  A ship has always had a local player AT its helm, so the
        /// count of bodies inside a helm's zone says nothing about whether you fly it.
        /// </summary>
        public static Helm FlownHelm()
        {
            var player = LocalPlayer.Instance;
            var locomotion = player == null ? null : player.Locomotion;
            if (locomotion == null)
            {
                return null;
            }

            // The helm is taken from the active ControllingHelm ability, not from who stands in
            // the helm's zone. A value of -1 lets any index of the ability match.
            var ability = locomotion.GetAbility<ControllingHelm>(-1);

            return ability != null && ability.IsActive ? ability.AbilityActivator as Helm : null;
        }

        /// <summary>
        /// The camera you are seeing the outside of a ship through -- the one on the ship you are
        /// flying, or on the hull you are holding the Periscope up to.
        /// </summary>
        public static ShipExternalCamera UsedCamera()
        {
            var flown = FlownHelm();
            if (flown != null)
            {
                return flown.ExternalCamera;
            }

            var player = LocalPlayer.Instance;
            var locomotion = player == null ? null : player.Locomotion;
            if (locomotion == null)
            {
                return null;
            }

            var ability = locomotion.GetAbility<LookOutsideShip>(-1);
            if (ability == null || !ability.IsActive)
            {
                return null;
            }

            var periscope = ability.AbilityActivator as Periscope;
            return periscope != null ? periscope.ExternalCamera : null;
        }

        /// <summary>
        /// The ship the game is currently presenting: the one whose helm you are at, the one whose hull
        /// you are looking out over, or -- they agree when that is the only camera on -- your own.
        /// </summary>
        public static PlayerControlledShip SeatShip()
        {
            var shown = UsedCamera();
            // If no camera is in use, the ship you are aboard is the one presented.
            return shown != null ? FleetShips.OwnerOf(shown) : FleetShips.AboardShip(LocalPlayer.Instance);
        }

        /// <summary>
        /// The outside view belongs to the ship between the player and the hull.
        ///
        /// Every camera turns on from the same <c>GameplayEvents.ExternalViewToggle</c> event, and the
        /// game only ever had to show one at a time: leaving a helm turned the event off, and taking
        /// back your Periscope.  Letting a helm back in while you look out must not call the event,
        /// because the subscribers either start a fade to black they never finish or move the
        /// clearance both helms negotiate.  So the camera's own order is turned down here instead --
        /// it still builds its material, its cull mask and the state of the lights on that ship, and
        /// any other listener still hears it.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Helm.ShipExternalCamera", "OnShipExternalViewToggle", PatchKind.Prefix)]
        private static void ExternalViewPrefix(ShipExternalCamera __instance, ref ShipExternalCamera.CameraType cameraType)
        {
            // Only the External order is filtered; Local orders and a game without fleet ships
            // pass through untouched.
            if (cameraType != ShipExternalCamera.CameraType.External || !FleetShips.Active)
            {
                return;
            }

            try
            {
                var shown = UsedCamera();
                // The camera you are looking through decides the view. With no such camera, the
                // owner of this camera must be the ship the game presents. Every other camera is
                // turned down to Local rather than External, so the event still reaches the
                // camera.
                var decidedBy = shown != null ? shown == __instance : FleetShips.OwnerOf(__instance) == SeatShip();
                if (!decidedBy)
                {
                    // Rewriting the argument, and not skipping the method, keeps the material,
                    // cull mask and light state that the camera still builds.
                    cameraType = ShipExternalCamera.CameraType.Local;
                }
            }
            catch (Exception exception)
            {
                Log.Failure("Choosing which ship's outside camera to show", exception);
            }
        }

        /// <summary>
        /// If your Periscope is up when you sit at another ship's helm, the HUD must follow the helm
        /// you are at and not the hull on your back.  So a HUD whose own helm is not the one you are
        /// flying is hidden instead of shown.
        /// </summary>
        [GamePatch(Feature, "UI.PilotHUD.PilotHUD", "InteractionModeChanged", PatchKind.Prefix)]
        private static bool PilotHudPrefix(PilotHUD __instance, InteractionMode newMode, Helm ___helm)
        {
            // Only a switch into a mode with the Helm flag is filtered; every other mode change
            // runs as the game wrote it.
            if (!FleetShips.Active || (newMode & InteractionMode.Helm) == 0)
            {
                return true;
            }

            try
            {
                var shown = FlownHelm();
                // When you fly no helm, such as with only the Periscope up, or when you fly this
                // HUD's own helm, the game's handling runs.
                if (shown == null || shown == ___helm)
                {
                    return true;
                }

                // Skipping the original means its own show logic never runs for this HUD, so it is
                // hidden outright here.
                __instance.SetDisplay(false);
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Choosing which pilot HUD to show", exception);
                // On failure the game's original handler runs, so a fault here never leaves the
                // HUD stuck hidden.
                return true;
            }
        }

        /// <summary>
        /// A boost fires the afterburner the game was handed at load, however many ships you have
        /// joined.  This runs the boost on the owning hull's own engine instead.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBoosterController", "Booster", PatchKind.Prefix)]
        private static bool BoosterPrefix(ThrusterBoosterController __instance, float duration, ref IEnumerator __result)
        {
            if (!FleetShips.Active)
            {
                return true;
            }

            var ship = FleetShips.OwnerOf(__instance);
            var engine = ship != null ? ship.GetModule<ShipEngine>() : null;
            if (engine == null)
            {
                // With no owning ship or engine, the original boost runs on the afterburner the
                // game was given.
                return true;
            }

            __result = BoostEngine(engine, duration);
            return false;
        }

        private static IEnumerator BoostEngine(ShipEngine engine, float duration)
        {
            // The engine can be destroyed during the wait, because Unity compares destroyed
            // objects equal to null. The later check stops ClearBooster from running on a dead
            // engine.
            if (engine == null)
            {
                yield break;
            }

            engine.SetBooster();
            yield return new WaitForSeconds(duration);
            if (engine != null)
            {
                engine.ClearBooster();
            }
        }

        /// <summary>
        /// The flare and the trail of a boost belong to the hull that boosts.  A boost on a ship you are
        /// not aboard fires its own effects and runs on that ship's engine.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBoosterController", "PlayThrusterEffects", PatchKind.Prefix)]
        private static bool BoostEffectsPrefix(ThrusterBoosterController __instance, float duration)
        {
            if (!FleetShips.Active)
            {
                return true;
            }

            try
            {
                var ship = FleetShips.OwnerOf(__instance);
                // Boosts on the ship you are aboard keep the game's full effects; only other ships
                // take the path below.
                if (ship == null || FleetShips.AboardShip(LocalPlayer.Instance) == ship)
                {
                    return true;
                }

                // The fired event is still raised, so listeners hear of boosts on other ships.
                __instance.OnBoosterFired?.Invoke();
                var engine = ship.GetModule<ShipEngine>();
                if (engine != null)
                {
                    __instance.StartCoroutine(BoostEngine(engine, duration));
                }
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Playing a boost", exception);
                return true;
            }
        }

        /// <summary>
        /// Sitting and standing up both run the controls, so they have to belong to the hull that owns
        /// that chair.  These writers are what everything else keys off: the connection to a joining
        /// player's game, marker visibility, the inside lights, and the control mode itself.
        /// </summary>
        [GamePatch(Feature, "SittingInChair", "AbilityStarted", PatchKind.Prefix)]
        [GamePatch(Feature, "SittingInChair", "AbilityStopped", PatchKind.Prefix)]
        [GamePatch(Feature, "SittingInChair", "OnDestroy", PatchKind.Prefix)]
        private static void SeatPrefix(Component ___chair)
        {
            // A null override is begun when the fleet is inactive, so that each BeginOverride
            // still has a matching EndOverride in the finalizer.
            ShipRedirect.BeginOverride(FleetShips.Active && ___chair != null ? FleetShips.OwnerOf(___chair) : null);
        }

        [GamePatch(Feature, "CoopBuddyStatsSync", "ChairTaken", PatchKind.Prefix)]
        [GamePatch(Feature, "CoopBuddyStatsSync", "ChairFreed", PatchKind.Prefix)]
        private static void BuddyChairPrefix(Component chair)
        {
            ShipRedirect.BeginOverride(FleetShips.Active && chair != null ? FleetShips.OwnerOf(chair) : null);
        }

        [GamePatch(Feature, "SittingInChair", "AbilityStarted", PatchKind.Finalizer)]
        [GamePatch(Feature, "SittingInChair", "AbilityStopped", PatchKind.Finalizer)]
        [GamePatch(Feature, "SittingInChair", "OnDestroy", PatchKind.Finalizer)]
        [GamePatch(Feature, "CoopBuddyStatsSync", "ChairTaken", PatchKind.Finalizer)]
        [GamePatch(Feature, "CoopBuddyStatsSync", "ChairFreed", PatchKind.Finalizer)]
        private static void SeatFinalizer()
        {
            // As a finalizer this runs even when the patched method throws, so an override begun
            // by a prefix is never left open.
            ShipRedirect.EndOverride();
        }

        // ==============================================================
        //  One set of scan and target-lock markers, on the ship you are on
        //
        //  The game builds one set per ship you can ever board -- the marker
        //  controllers are components on the captain's station, which every
        //  ship carries -- and the viewer points each set at its own ship's
        //  scan and target lock and its own singleton's selection.  What it
        //  cannot do is choose which ship's sets to show: the scan markers
        //  stay on the local player's ship and the target locks stay with
        //  hull 1 (the viewer is bound once, on the local Shipyard).  So
        //  every other ship's markers are left on, and applied to the screen
        //  over whatever ship you are boarded -- asteroids, enemies and even
        //  your sighted ship all carried around after you changed ships.
        //
        //  One set now: re-point the game's own listeners at the ship the
        //  game is presenting.  The viewer has to be told for real -- hiding
        //  the others' markers is not enough, because its own sync hands
        //  every marker back straight after.
        // ==============================================================

        private static readonly FieldInfo ViewerScanField = GameMember.Field(typeof(ObjectMarkerViewer), "shipScanComponent");
        private static readonly FieldInfo ViewerHelmField = GameMember.Field(typeof(ObjectMarkerViewer), "helmModule");
        private static readonly FieldInfo ViewerLocksField = GameMember.Field(typeof(ObjectMarkerViewer), "targetLockComponent");
        private static readonly FieldInfo ViewerLockedField = GameMember.Field(typeof(ObjectMarkerViewer), "_lockedOnOrbitMarkers");
        private static readonly MethodInfo ViewerUpdateLock = GameMember.Method(typeof(ObjectMarkerViewer), "UpdateLock");
        private static readonly MethodInfo ViewerLockDamageChanged = GameMember.Method(typeof(ObjectMarkerViewer), "OnTargetLockDamageChanged");

        /// <summary>
        /// Keep the screen's sets on <see cref="FleetShips.ViewShip"/> while your own ship is not the
        /// view.  Before the ships connect -- and outside a voyage -- the game's own sets are checked,
        /// which also covers the Shipyard you are aboard.
        /// </summary>
        [GamePatch(Feature, "UI.ObjectMarker.ObjectMarkerViewer", "ModeChanged", PatchKind.Prefix)]
        private static void MarkerModePrefix(ObjectMarkerViewer __instance)
        {
            KeepMarkersOnViewShip(__instance);
        }

        public static void Tick()
        {
            // Polled every frame only when more than one ship is in the session, and only once the
            // feature's patches are ready, because the viewer's own sync can hand markers back
            // between mode changes.
            if (FleetSession.ShipCount > 1 && Patcher.IsReady(Feature))
            {
                KeepMarkersOnViewShip(ObjectMarkerViewer.Instance);
            }
        }

        private static void KeepMarkersOnViewShip(ObjectMarkerViewer viewer)
        {
            if (viewer == null || ViewerLocksField == null)
            {
                return;
            }

            try
            {
                var shown = ViewerLocksField.GetValue(viewer) as TargetLockComponent;
                if (shown == null)
                {
                    return;
                }

                var client = ClientGame.Current;
                // When the fleet is not active, the game's own player ship is the target. This
                // lets a viewer bound elsewhere, such as on the Shipyard, be brought back.
                var target = FleetShips.Active ? FleetShips.ViewShip : (client == null ? null : client.PlayerShip);
                // Nothing is done while the target ship is dying, and nothing is done when the
                // viewer already shows the target's locks. The second check is what keeps the
                // per-frame Tick from rebinding on every frame.
                if (target == null || target.StartedDeath || (shown != null && FleetShips.OwnerOf(shown) == target))
                {
                    return;
                }

                Rebind(viewer, shown, target);
            }
            catch (Exception exception)
            {
                Log.Failure("Moving the target-lock markers to the ship you're on", exception);
            }
        }

        /// <summary>
        /// What the viewer's own <c>Awake</c> does for its station: the game's handlers, both ways.
        /// </summary>
        private static void Rebind(ObjectMarkerViewer viewer, TargetLockComponent oldLocks, PlayerControlledShip ship)
        {
            // Both handlers are built over the viewer's own private methods, so adding and
            // removing them here hooks up and unhooks exactly what the viewer registers for
            // itself.
            Action<TargetLock> locksChanged = (Action<TargetLock>)Delegate.CreateDelegate(typeof(Action<TargetLock>), viewer, ViewerUpdateLock);
            Action lockDamageChanged = (Action)Delegate.CreateDelegate(typeof(Action), viewer, ViewerLockDamageChanged);

            // Unhook the old ship's lock events before anything else, so the previous ship's lock
            // changes no longer add markers to the screen once the viewer points at the new ship.
            oldLocks.TargetLockChanged -= locksChanged;
            var oldHelm = ViewerHelmField.GetValue(viewer) as Helm;
            if (oldHelm != null)
            {
                // Remove the same handler that line 399 adds; Delegate.Remove matches on target
                // and method, so a freshly created delegate over the same viewer and method takes
                // off the earlier one. Without this, the old helm's lock damage would keep driving
                // the viewer after the move.
                oldHelm.TargetLockDamage.OnValueChange = (Action)Delegate.Remove(oldHelm.TargetLockDamage.OnValueChange, lockDamageChanged);
            }

            // Take down the lock markers another ship's selection put up -- markers for sights you may
            // not even be able to make out on the ship you moved to.
            if (ViewerLockedField.GetValue(viewer) is List<OrbitObjectMarker> locked)
            {
                foreach (var marker in locked)
                {
                    marker.TargetLock = null;
                    marker.ShowLockOnStyles = false;
                    var data = marker.Ve;
                    if (data != null)
                    {
                        data.SetLockOn(null);
                        data.Data.MarkerModifierStyles.UpdateStyle(data, ObjectMarkerData.EMarkerModifiers.None);
                    }
                }
                // Clearing the list after resetting each marker keeps the viewer from touching
                // these markers again as if they were still locked.
                locked.Clear();
            }

            ViewerScanField.SetValue(viewer, ship.Transform.GetComponent<ScanComponent>());
            var helm = ship.GetModule<Helm>();
            ViewerHelmField.SetValue(viewer, helm);
            if (helm != null)
            {
                helm.TargetLockDamage.OnValueChange = (Action)Delegate.Combine(helm.TargetLockDamage.OnValueChange, lockDamageChanged);
            }

            var locks = ship.GetComponent<TargetLockComponent>();
            ViewerLocksField.SetValue(viewer, locks);
            if (locks != null)
            {
                locks.TargetLockChanged += locksChanged;
                foreach (var targeted in locks.TargetLocks)
                {
                    locksChanged(targeted);
                }
            }

            Log.Verbose("Target locks and scan markers now show " + FleetShips.Describe(ship) + "'s.");
        }

        /// <summary>
        /// While a scan update runs for a player that is not the local one, the viewer's own toggling
        /// of the scan markers is skipped, so another ship's scan does not switch the markers shown.
        /// </summary>
        [GamePatch(Feature, "Gameplay.TacticalTargeting.TacticalScan", "Update", PatchKind.Prefix)]
        private static void ScanUpdatePrefix(LocalPlayer ___LocalPlayer)
        {
            // Set for the length of one Update and cleared by the finalizer, including when Update
            // throws, so the flag cannot leak into the local player's scans.
            _remoteScanUpdate = FleetShips.Active && ___LocalPlayer != null && !___LocalPlayer.IsMine;
        }

        [GamePatch(Feature, "Gameplay.TacticalTargeting.TacticalScan", "Update", PatchKind.Finalizer)]
        private static void ScanUpdateFinalizer()
        {
            _remoteScanUpdate = false;
        }

        [GamePatch(Feature, "UI.ObjectMarker.ObjectMarkerViewer", "ToggleScanVisibility", PatchKind.Prefix)]
        private static bool ToggleScanPrefix()
        {
            // Returning false skips the viewer's toggle while a remote player's scan is updating.
            return !_remoteScanUpdate;
        }

        private static bool _remoteScanUpdate;
    }
}
