/*
 * Keeps each ship's voice lines, alarms, music, camera shakes and ship effects with that ship, so
 * a client only gets those of its own ship. It does this by patching game methods with prefixes
 * and finalizers. Matched prefix and finalizer pairs push and pop shared context: the
 * StartingShips stack around PlayerControlledShip.Start, SetupCounts and a ShipRedirect override
 * around status event setup, and ShipEvents Begin/End around ship part callbacks. Status events
 * created during a ship's Start are tagged with that ship in a weak table. Later prefixes compare
 * that tag, or the owner of the triggering object, with the ship an event comes from and skip the
 * game's method on a mismatch. Most checks log any exception and then let the game's method run.
 */
using CG;
using CG.Client.Audio;
using CG.Client.Quests.SectorTwists;
using CG.Ship.Modules;
using CG.Ship.Object;
using CG.Ship.Status;
using CG.Space;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VoidCrewFleet
{
    // Ship voice lines, alarms, music and effects, each tied to the ship they come from,
    // so that a client only hears and sees those of the ship it belongs to.
    static internal class ShipAudio
    {
        /// <summary>
        /// Passed as the first argument of every patch attribute in this class, so all of these
        /// patches share this one feature text.
        /// </summary>
        public const string Feature = "Ship voice and sounds per ship";

        // The ship whose notification controller set up each status event.
        static readonly ConditionalWeakTable<AbstractShipStatusEvent, PlayerControlledShip> EventShip = new ConditionalWeakTable<AbstractShipStatusEvent, PlayerControlledShip>();

        // Ships whose Start() is running right now, the innermost last.
        static readonly List<PlayerControlledShip> StartingShips = new List<PlayerControlledShip>();

        // The number of events each notification controller already held when its setup began.
        static readonly List<int> SetupCounts = new List<int>();

        /// <summary>
        /// Both fields are later read with GetValue(null), so they are used as static fields. If
        /// either lookup yields null, CalamityPrefix leaves the game's own method to run.
        /// </summary>
        static readonly FieldInfo ActiveTwistField = GameMember.Field(typeof(CalamityAmbienceController), "_activeSectorTwist");
        static readonly FieldInfo TimeChangedField = GameMember.Field(typeof(CalamityAmbienceController), "_timeChanged");

        /// <summary>
        /// The innermost ship whose Start is running, or null when no Start is in progress. If ship
        /// A's Start leads to ship B's Start, this returns B until B's finalizer pops it, and then
        /// A again.
        /// </summary>
        static PlayerControlledShip StartingShip => StartingShips.Count > 0 ? StartingShips[StartingShips.Count - 1] : null;

        // The ship a thing belongs to: the ship itself, a player aboard her, a carrier
        // on her platform, or a component of her.
        static PlayerControlledShip ShipOf (object thing)
        {
            // A null thing belongs to no ship, so the callers treat it as coming from no
            // particular ship.
            if (thing == null)
                return null;

            var ship = thing as PlayerControlledShip;
            if (ship != null)
                return ship;

            // A player is looked up by the actor number of its network view's owner first. The
            // number is -1 when the view or its owner is missing.
            var player = thing as CG.Game.Player.Player;
            if (player != null)
            {
                var through = FleetShips.ShipOfActor(player.photonView != null && player.photonView.Owner != null ? player.photonView.Owner.ActorNumber : -1);
                // If the actor number gives no ship, the ship the player is standing aboard is
                // used instead.
                return through != null ? through : FleetShips.AboardShip(player);
            }

            var carrier = thing as Gameplay.Carryables.ICarrier;
            if (carrier != null)
            {
                // The zoned platform is preferred over the plain platform. A platform counts only
                // if it carries a PlayerControlledShip component; otherwise the carrier falls
                // through to the Component check below.
                var platform = carrier.ZonedPlatform != null ? carrier.ZonedPlatform : carrier.Platform;
                var carried = platform != null ? platform.GetComponent<PlayerControlledShip>() : null;
                if (carried != null)
                    return carried;
            }

            var component = thing as Component;
            // Anything that is not a Component and was not matched above yields null.
            return component != null ? FleetShips.OwnerOf(component) : null;
        }

        /// <summary>
        /// Pushes the starting ship so that status event setup inside Start can find which ship it
        /// belongs to.
        /// </summary>
        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "Start", PatchKind.Prefix)]
        static void ShipStartPrefix (PlayerControlledShip __instance)
        {
            StartingShips.Add(__instance);
        }

        /// <summary>
        /// Pops the entry pushed by the prefix. As a finalizer it runs even when Start throws,
        /// which keeps the stack balanced for the next ship.
        /// </summary>
        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "Start", PatchKind.Finalizer)]
        static void ShipStartFinalizer ()
        {
            // Guards against popping an empty stack if the prefix did not run.
            if (StartingShips.Count > 0)
                StartingShips.RemoveAt(StartingShips.Count - 1);
        }

        [GamePatch(Feature, "CG.Ship.Status.ShipStatusNotificationController", "InitializeShipStatusEvents", PatchKind.Prefix)]
        static void InitEventsPrefix (List<AbstractShipStatusEvent> ___activeEvents)
        {
            // Records how many events the controller held before setup, so the finalizer tags only
            // the events setup adds. A null list counts as zero.
            SetupCounts.Add(___activeEvents != null ? ___activeEvents.Count : 0);
            // While setup runs, ship lookups are redirected to the starting ship. Outside any
            // Start this passes null.
            ShipRedirect.BeginOverride(StartingShip);
        }

        // Every event the controller added during its setup is remembered as the ship's own.
        [GamePatch(Feature, "CG.Ship.Status.ShipStatusNotificationController", "InitializeShipStatusEvents", PatchKind.Finalizer)]
        static void InitEventsFinalizer (List<AbstractShipStatusEvent> ___activeEvents)
        {
            // The override is closed first, before any early return below, so it never outlives
            // the setup call.
            ShipRedirect.EndOverride();
            // With no recorded count, every event in the list is tagged. For example, a controller
            // holding 3 events before setup and 5 after has indices 3 and 4 tagged.
            int first = 0;
            if (SetupCounts.Count > 0)
            {
                first = SetupCounts[SetupCounts.Count - 1];
                SetupCounts.RemoveAt(SetupCounts.Count - 1);
            }

            try
            {
                var ship = StartingShip;
                // Setup that happens outside any Start is tagged with the local client's own ship.
                if (ship == null && CG.Game.ClientGame.Current != null)
                    ship = CG.Game.ClientGame.Current.PlayerShip;
                if (ship == null || ___activeEvents == null)
                    return;

                for (int i = first; i < ___activeEvents.Count; i++)
                {
                    var statusEvent = ___activeEvents[i];
                    if (statusEvent == null)
                        continue;
                    // ConditionalWeakTable.Add throws on a key that is already present. Removing
                    // first lets a repeated setup re-tag an event with the current ship.
                    EventShip.Remove(statusEvent);
                    EventShip.Add(statusEvent, ship);
                }
            }
            catch (Exception exception)
            {
                // A failure leaves the events untagged; StatusEventAllowed then falls back to
                // checking only the source ship.
                Log.Failure("Tying the ship's voice lines to their ship", exception);
            }
        }

        /// <summary>
        /// Decides whether a status event may fire. An untagged event is judged only by its source
        /// ship. A tagged event is refused if its ship was destroyed, or if a source ship is given
        /// and differs from the tagged one.
        /// </summary>
        static bool StatusEventAllowed (AbstractShipStatusEvent statusEvent, PlayerControlledShip source)
        {
            PlayerControlledShip of;
            if (statusEvent == null || !EventShip.TryGetValue(statusEvent, out of))
                return !ShipEvents.ForeignToLocal(source);

            // The ship the event was set up for has been destroyed.
            if ((object)of != null && of == null)
                return false;

            // A line raised for another ship than the one the event belongs to.
            if (source != null && source != of)
                return false;

            // The event's own ship decides: it fires only if that ship is not foreign to the local
            // client.
            return !ShipEvents.ForeignToLocal(of);
        }

        /// <summary>
        /// Returns null for untagged events and for tags whose ship was destroyed, since Unity's ==
        /// treats a destroyed object as null.
        /// </summary>
        static PlayerControlledShip EventShipOf (AbstractShipStatusEvent statusEvent)
        {
            PlayerControlledShip of;
            return statusEvent != null && EventShip.TryGetValue(statusEvent, out of) && of != null ? of : null;
        }

        [GamePatch(Feature, "CG.Ship.Status.ShipStatusNotificationController", "Fire", PatchKind.Prefix)]
        static bool StatusFirePrefix (AbstractShipStatusEvent statusEvent)
        {
            try
            {
                // Only these three event kinds take the ship from the current ShipEvents context
                // as their source. All other events pass null, so only their tag is checked.
                var byScoop = statusEvent is GravityScoopEvent || statusEvent is PlayerShipExitVectorSetEvent || statusEvent is JumpTargetChangeEvent;
                return StatusEventAllowed(statusEvent, byScoop ? ShipEvents.Current : null);
            }
            catch (Exception exception)
            {
                Log.Failure("Choosing which ship a voice line belongs to", exception);
                // On error the line plays as it would without this patch.
                return true;
            }
        }

        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "ChangeActiveStateByIndex", PatchKind.Prefix)]
        static void JumpStatePrefix (Gameplay.Ship.VoidJump.VoidJumpSystem __instance)
        {
            // Opens a ShipEvents context for the jump system's ship, or null when the fleet is not
            // active. The matching End is in PartEventFinalizer.
            ShipEvents.Begin(FleetShips.Active ? __instance.PlayerShip : null);
        }

        [GamePatch(Feature, "CG.Ship.Modules.GravityScoopModule", "AttractorSocketsFull", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Modules.GravityScoopModule", "AttractorItemCaptured", PatchKind.Prefix)]
        [GamePatch(Feature, "Gameplay.AstralMap.AstralMapPUN", "DestinationSet", PatchKind.Prefix)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "SetDangerFactor", PatchKind.Prefix)]
        [GamePatch(Feature, "VoidDriveEnginePart", "Update", PatchKind.Prefix)]
        [GamePatch(Feature, "Gameplay.Power.ProtectedPowerSystem", "NotifyForcedShutDown", PatchKind.Prefix)]
        [GamePatch(Feature, "SilentMode", "LocalOnlyStateSwitch", PatchKind.Prefix)]
        static void PartEventPrefix (Component __instance)
        {
            // Sets the ship of the patched component as current for the duration of the call, so
            // events raised inside it, such as in StatusFirePrefix and ShakePrefix, can see which
            // ship they came from.
            ShipEvents.BeginFor(__instance);
        }

        [GamePatch(Feature, "ControllingHelm", "ActiveThrusters", PatchKind.Prefix)]
        static void BoostKeyPrefix (Helm ____helm)
        {
            // The helm's ship is used as the context for the boost key handling.
            ShipEvents.BeginFor(____helm);
        }

        [GamePatch(Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "ChangeActiveStateByIndex", PatchKind.Finalizer)]
        [GamePatch(Feature, "CG.Ship.Modules.GravityScoopModule", "AttractorSocketsFull", PatchKind.Finalizer)]
        [GamePatch(Feature, "CG.Ship.Modules.GravityScoopModule", "AttractorItemCaptured", PatchKind.Finalizer)]
        [GamePatch(Feature, "Gameplay.AstralMap.AstralMapPUN", "DestinationSet", PatchKind.Finalizer)]
        [GamePatch(Feature, "SpaceObjectDangerDetector", "SetDangerFactor", PatchKind.Finalizer)]
        [GamePatch(Feature, "VoidDriveEnginePart", "Update", PatchKind.Finalizer)]
        [GamePatch(Feature, "Gameplay.Power.ProtectedPowerSystem", "NotifyForcedShutDown", PatchKind.Finalizer)]
        [GamePatch(Feature, "SilentMode", "LocalOnlyStateSwitch", PatchKind.Finalizer)]
        [GamePatch(Feature, "ControllingHelm", "ActiveThrusters", PatchKind.Finalizer)]
        static void PartEventFinalizer ()
        {
            // Each method given a Begin prefix above has its finalizer here, so the context is
            // closed even when the method throws.
            ShipEvents.End();
        }

        [GamePatch(Feature, "CG.Ship.Status.DoorEvent", "OnDoorChanged", PatchKind.Prefix)]
        static bool DoorPrefix (AbstractShipStatusEvent __instance, CG.Ship.Hull.AbstractDoor obj)
        {
            // The door decides: the event runs only if the door's ship matches the event's tagged
            // ship.
            return Allowed(__instance, obj);
        }

        [GamePatch(Feature, "CG.Ship.Status.CarrierActionEvent", "OnCarryablePickUp", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.CarrierActionEvent", "OnCarryableDropped", PatchKind.Prefix)]
        static bool CarrierPrefix (AbstractShipStatusEvent __instance, Gameplay.Carryables.ICarrier carrier, CG.Objects.CarryableObject carryable)
        {
            var ship = ShipOf(carrier);
            // The carrier's ship is used when one can be found; otherwise the carried object is
            // resolved through ShipOf instead.
            return Allowed(__instance, ship != null ? (object)ship : carryable);
        }

        [GamePatch(Feature, "CG.Ship.Status.CarryableActionEvent", "OnCarryableInserted", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.CarryableActionEvent", "OnCarryableEjected", PatchKind.Prefix)]
        static bool SocketPrefix (AbstractShipStatusEvent __instance, Gameplay.Carryables.ICarryablesSocket socket)
        {
            return Allowed(__instance, socket);
        }

        [GamePatch(Feature, "CG.Ship.Status.CarryableConsumedEvent", "OnCarryableConsumed", PatchKind.Prefix)]
        static bool ConsumedPrefix (AbstractShipStatusEvent __instance, CG.Objects.CarryableObject orbitObject)
        {
            return Allowed(__instance, orbitObject);
        }

        [GamePatch(Feature, "CG.Ship.Status.CruisingModeEvent", "OnCruisingModeStatusChanged", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.ImpulseTravelEvent", "OnPlayerShipVoidJumpStateChanged", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.PlayerShipJumpStateChangedEvent", "OnPlayerShipVoidJumpStateChanged", PatchKind.Prefix)]
        static bool ShipArgumentPrefix (AbstractShipStatusEvent __instance, PlayerControlledShip playerShip)
        {
            return Allowed(__instance, playerShip);
        }

        [GamePatch(Feature, "CG.Ship.Status.LifeformStateEvent", "OnLifeformStateChanged", PatchKind.Prefix)]
        static bool LifeformPrefix (AbstractShipStatusEvent __instance, ILifeform lifeform)
        {
            return Allowed(__instance, lifeform);
        }

        [GamePatch(Feature, "CG.Ship.Status.PlayerEnteringLeavingShipEvent", "OnObjectEnteredSpace", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.PlayerEnteringLeavingShipEvent", "OnObjectLeftSpace", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.ObjectSpaceTransitionEvent", "OnObjectEnteredSpace", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.ObjectSpaceTransitionEvent", "OnObjectLeftSpace", PatchKind.Prefix)]
        static bool SpaceTransitionPrefix (AbstractShipStatusEvent __instance, CG.Ship.IEnvironmentalObject environmentalObject)
        {
            return Allowed(__instance, environmentalObject);
        }

        /// <summary>
        /// The shared check for event handlers. When the fleet is not active it always returns
        /// true, so the game behaves as usual. Otherwise the thing is resolved to its ship and
        /// compared with the event's tag.
        /// </summary>
        static bool Allowed (AbstractShipStatusEvent statusEvent, object thing)
        {
            try
            {
                return !FleetShips.Active || StatusEventAllowed(statusEvent, ShipOf(thing));
            }
            catch (Exception exception)
            {
                Log.Failure("Choosing which ship a voice line belongs to", exception);
                // On error the handler runs, so a voice line is played rather than lost.
                return true;
            }
        }

        // The hull and power breaker events read their values from the ship they were set up for.
        [GamePatch(Feature, "CG.Ship.Status.ShipHullEvent", "OnHitpointsChanged", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.PowerBreakerEvent", "BreakerFlipDown", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.PowerBreakerEvent", "OnPowerDrainChanged", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.PowerBreakerEvent", "SystemForcedShutdown", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.PowerBreakerEvent", "OnDisable", PatchKind.Prefix)]
        static void OwnShipPrefix (AbstractShipStatusEvent __instance)
        {
            // While the fleet is active, reads in these handlers are redirected to the ship the
            // event was tagged with, for example so that hull points come from that ship. Untagged
            // events pass null.
            ShipRedirect.BeginOverride(FleetShips.Active ? EventShipOf(__instance) : null);
        }

        [GamePatch(Feature, "CG.Ship.Status.ShipHullEvent", "OnHitpointsChanged", PatchKind.Finalizer)]
        [GamePatch(Feature, "CG.Ship.Status.PowerBreakerEvent", "BreakerFlipDown", PatchKind.Finalizer)]
        [GamePatch(Feature, "CG.Ship.Status.PowerBreakerEvent", "OnPowerDrainChanged", PatchKind.Finalizer)]
        [GamePatch(Feature, "CG.Ship.Status.PowerBreakerEvent", "SystemForcedShutdown", PatchKind.Finalizer)]
        [GamePatch(Feature, "CG.Ship.Status.PowerBreakerEvent", "OnDisable", PatchKind.Finalizer)]
        static void OwnShipFinalizer ()
        {
            // Closes the override opened by OwnShipPrefix, even when the handler throws.
            ShipRedirect.EndOverride();
        }

        [GamePatch(Feature, "PlayerShipEffects", "OnPlayerShipDangerState", PatchKind.Prefix)]
        [GamePatch(Feature, "AudioAlarmTrigger", "OnDangerProximity", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Client.Ship.Hull.LightSourceController", "OnSilentModeChanged", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBoosterController", "OnSilentModeChanged", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Modules.VoidDriveModule", "OnSilentModeChanged", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Scanning.ScanComponent", "OnSilentModeChanged", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Scanning.SignatureComponent", "SilentModeChange", PatchKind.Prefix)]
        [GamePatch(Feature, "Gameplay.Ship.ShipEngine", "SilentModeChange", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Modules.ThrusterBoosterController", "OnThrusterBoostActivatePressed", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Modules.Helm", "ThrustersActivated", PatchKind.Prefix)]
        static bool OwnShipOnlyPrefix (Component __instance)
        {
            try
            {
                // Skips the patched component's handler when its ship is foreign, as judged by
                // ShipEvents.ForeignTo.
                return !ShipEvents.ForeignTo(__instance);
            }
            catch (Exception exception)
            {
                Log.Failure("Checking which ship an event belongs to", exception);
                return true;
            }
        }

        [GamePatch(Feature, "VoidDriveEnginePart", "OnImpulseDriveEngineStateChanged", PatchKind.Prefix)]
        static bool EnginePartPrefix (VoidDriveModule driveModule, VoidDriveModule ____void)
        {
            // A drive part reacts only to state changes of its own drive module. If either module
            // is null, the game's method runs.
            return driveModule == null || ____void == null || driveModule == ____void;
        }

        [GamePatch(Feature, "CG.Client.Ship.Views.SyncChargeStateDiodeController", "OnImpulseSyncChanged", PatchKind.Prefix)]
        static bool SyncDiodePrefix (VoidDriveModule voidDriveModule, VoidDriveModule ___voidDriveModule)
        {
            // Same rule as the engine part: the diode follows only its own drive module, and a
            // null on either side lets it run.
            return voidDriveModule == null || ___voidDriveModule == null || voidDriveModule == ___voidDriveModule;
        }

        [GamePatch(Feature, "VoidJumpStateEvents", "OnPreviousStateRelevantJumpStateChanged", PatchKind.Prefix)]
        static bool TunnelPrefix (PlayerControlledShip playerShip, Gameplay.Ship.VoidJump.VoidJumpSystem ___voidJumpSystem)
        {
            // Tunnel state changes pass only for the ship of this jump system. Missing data lets
            // the method run.
            return ___voidJumpSystem == null || playerShip == null || playerShip == ___voidJumpSystem.PlayerShip;
        }

        [GamePatch(Feature, "CG.Client.Audio.EncounterMusicTrigger", "OnPlayerShipVoidJumpPhaseChanged", PatchKind.Prefix)]
        static bool EncounterMusicPrefix (PlayerControlledShip playerShip)
        {
            // Encounter music follows jump phases only of ships that are not foreign to the local
            // client.
            return !ShipEvents.ForeignToLocal(playerShip);
        }

        [GamePatch(Feature, "CG.Client.Audio.IdleMusicTrigger", "OnPlayerShipVoidJumpStateChanged", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Client.Audio.VoidJumpTransitionMusicTrigger", "OnPlayerShipVoidJumpStateChanged", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Client.Audio.VoidJumpTravelMusicTrigger", "OnPlayerShipVoidJumpStateChanged", PatchKind.Prefix)]
        static bool JumpMusicPrefix (PlayerControlledShip playerControlledShip)
        {
            // Idle, transition and travel music are held to the same rule as the encounter music
            // above.
            return !ShipEvents.ForeignToLocal(playerControlledShip);
        }

        [GamePatch(Feature, "HomunculusVisualEffect", "OnSpeakerEvent", PatchKind.Prefix)]
        static bool HomunculusSpeakerPrefix (CG.Objects.CarryableObject ___carryableObject)
        {
            // With no carried object the effect runs. Otherwise the object's owning ship must not
            // be foreign to the local client.
            return ___carryableObject == null || !ShipEvents.ForeignToLocal(FleetShips.OwnerOf(___carryableObject));
        }

        [GamePatch(Feature, "CentralShipComputerVoiceGizmo", "OnSpeakerEvent", PatchKind.Prefix)]
        static bool ComputerSpeakerPrefix (Component __instance)
        {
            // The computer voice gizmo speaks only for a ship that is not foreign to the local
            // client.
            return !ShipEvents.ForeignToLocal(FleetShips.OwnerOf(__instance));
        }

        [GamePatch(Feature, "HomunculusVisualEffect", "OnSystemForcedShutdown", PatchKind.Prefix)]
        static bool HomunculusShutdownPrefix (CG.Objects.CarryableObject ___carryableObject)
        {
            // Uses ForeignTo on the object itself, unlike the speaker check above, which resolves
            // the owning ship first.
            return ___carryableObject == null || !ShipEvents.ForeignTo(___carryableObject);
        }

        // Standing on a ship outside the hub leaves the boarding sound mix.
        [GamePatch(Feature, "CG.Client.Audio.SnapshotController", "OnPlatformSet", PatchKind.Prefix)]
        static bool SnapshotPlatformPrefix (SnapshotController __instance, Gameplay.SpacePlatforms.SpacePlatform newPlatform, ref Gameplay.SpacePlatforms.SpacePlatform ___currentWreckPlatform)
        {
            try
            {
                // The game's own handling is kept in the hub, when the fleet is inactive, for a
                // null platform, and for any platform that is not a ship.
                if (!FleetShips.Active || GameSessionManager.InHub || newPlatform == null || newPlatform.GetComponent<PlayerControlledShip>() == null)
                    return true;

                // Clears the tracked wreck platform before leaving the boarding mix. Returning
                // false then skips the game's method.
                ___currentWreckPlatform = null;
                __instance.ExitBoarding();
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Choosing the sound mix aboard a ship", exception);
                return true;
            }
        }

        // The storm sounds of the active sector twist are switched on only on the local ship.
        [GamePatch(Feature, "CG.Client.Audio.CalamityAmbienceController", "CheckConfig", PatchKind.Prefix)]
        static bool CalamityPrefix (CalamityAmbienceController __instance, CalamityAudioConfig[] ___ConfigsPerSectorTwist)
        {
            try
            {
                // Any missing piece hands the choice back to the game's own method.
                if (!FleetShips.Active || ___ConfigsPerSectorTwist == null || ActiveTwistField == null || TimeChangedField == null)
                    return true;

                var ship = FleetShips.OwnerOf(__instance);
                if (ship == null)
                    return true;

                var twist = ActiveTwistField.GetValue(null) as SectorTwist;
                // Right after the twist has cleared, within two seconds of the change, the check
                // is skipped and every group is left as it is.
                if (twist == null && Time.time - (float)TimeChangedField.GetValue(null) < 2f)
                    return false;

                // A config is switched on only on the local ship and only when its twist asset
                // matches the active twist's container. For example, with two configs and the
                // twist matching the second, the local ship turns the second on and the first off,
                // while a foreign ship turns both off.
                var local = !ShipEvents.ForeignToLocal(ship);
                foreach (var config in ___ConfigsPerSectorTwist)
                {
                    if (config == null)
                        continue;
                    var mine = local && twist != null && config.SectorTwist != null && config.SectorTwist.AssetGuid == twist.ContainerGuid;
                    SetActive(config.TransmitterGroups, mine);
                    SetActive(config.ReceiverGroups, mine);
                }
                // Returning false keeps the game's own check from overriding the groups set above.
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Switching a ship's storm sounds", exception);
                return true;
            }
        }

        /// <summary>
        /// Null arrays and null entries are skipped. Only groups whose state differs are switched,
        /// so unchanged groups are not toggled again.
        /// </summary>
        static void SetActive (GameObject[] groups, bool on)
        {
            if (groups == null)
                return;
            foreach (var group in groups)
                if (group != null && group.activeSelf != on)
                    group.SetActive(on);
        }

        // A shake raised for a ship shakes the camera only when the local player is aboard her.
        [GamePatch(Feature, "CameraShakeEffectController", "Shake", PatchKind.Prefix)]
        static bool ShakePrefix ()
        {
            // Current is the ship set by the surrounding ShipEvents context. With no context, or
            // with the fleet inactive, the shake always runs.
            var ship = ShipEvents.Current;
            if (ship == null || !FleetShips.Active)
                return true;

            // A local player who is not aboard any ship still gets the shake.
            var aboard = FleetShips.AboardShip(CG.Game.Player.LocalPlayer.Instance);
            return aboard == null || aboard == ship;
        }

        /// <summary>
        /// Arguments selects the overload that takes a single float.
        /// </summary>
        [GamePatch(Feature, "CameraShakeEffectTrigger", "TriggerCameraShake", PatchKind.Prefix, Arguments = new string[] { "System.Single" })]
        static bool ShakeTriggerPrefix (Component __instance, bool ___localPlayerMustBeInShip)
        {
            // Only triggers that require the local player to be in the ship are filtered; all
            // others run as usual.
            if (!FleetShips.Active || !___localPlayerMustBeInShip)
                return true;

            var ship = FleetShips.OwnerOf(__instance);
            // A trigger that belongs to no ship runs. Otherwise it runs only when the local player
            // is aboard that trigger's ship.
            return ship == null || FleetShips.AboardShip(CG.Game.Player.LocalPlayer.Instance) == ship;
        }

        [GamePatch(Feature, "VFX.PlayerShipHitEffectObserver", "OnPlayerShipHit", PatchKind.Prefix)]
        static bool HitEffectPrefix (PlayerControlledShip ____playership)
        {
            // With the fleet inactive or no ship recorded on the observer, the hit effect runs as
            // usual.
            if (!FleetShips.Active || ____playership == null)
                return true;

            var ship = FleetShips.AboardShip(CG.Game.Player.LocalPlayer.Instance);
            // A local player who is aboard no ship sees the effect. Otherwise it shows only for
            // hits on the ship the player is aboard.
            return ship == null || ship == ____playership;
        }
    }
}
