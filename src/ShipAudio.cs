/*
 * Harmony prefixes and finalizers on game methods decide, ship by ship, whether a status
 * announcement, alarm, music cue, storm ambience, sound mix change or camera shake goes ahead.
 * Status events are tied to a ship while that ship's Start runs. The Start prefix pushes the ship
 * onto a stack, the setup prefix records how many events already existed, and the setup finalizer
 * maps every newer event's instance id to the ship. Later, handler prefixes find the ship of
 * whatever raised the event, with per-frame caches, and compare it with the event's ship and the
 * local ship through ShipEvents. Prefixes on ship parts open a ShipEvents sender window, and hull
 * and power prefixes open a ShipRedirect override; matching finalizers close both even when the
 * game method throws. Almost every prefix catches its own exceptions and then lets the game run
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CG.Client.Audio;
using CG.Client.Quests.SectorTwists;
using CG.Client.Ship.Hull;
using CG.Client.Ship.Views;
using CG.Game;
using CG.Game.Player;
using CG.Objects;
using CG.Ship;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Ship.Object;
using CG.Ship.Scanning;
using CG.Ship.Status;
using CG.Space;
using Gameplay.Ship.VoidJump;
using UnityEngine;

using Gameplay.Carryables;
using Gameplay.SpacePlatforms;
using HarmonyLib;
using Photon.Pun;
using ResourceAssets;
using AccessTools = HarmonyLib.AccessTools;
using Component = UnityEngine.Component;
using Time = UnityEngine.Time;

namespace VoidCrewFleet
{
    /// <summary>
    /// Keeps each ship's own sounds with it: its computer's voice, its homunculus's
    /// complaints, its alarms, and the storm raging over it -- and keeps foreign copies
    /// of those sounds away from your own ears.
    /// </summary>
    internal static class ShipAudio
    {
        /// <summary>
        /// Passed as the first argument of every GamePatch here, so all of these patches are
        /// registered under one feature name.
        /// </summary>
        public const string Feature = "Ship voice and sounds per ship";

        /// <summary>The ship someone is looking out of.</summary>
        private static PlayerControlledShip ViewShipThisFrame
        {
            get
            {
                // The first read in a frame asks FleetShips.ViewShip, and later reads in that
                // frame return the stored answer, even when it is null. Because _viewFrame starts
                // at -1, the very first read always asks. For example, two reads in frame 100 ask
                // once, and a read in frame 101 asks again.
                int frame = Time.frameCount;
                if (frame != _viewFrame) { _viewFrame = frame; _viewShip = FleetShips.ViewShip; }
                return _viewShip;
            }
        }

        // A game field that a newer build renames should mean those sounds play as they
        // always did, not that the whole mod stops loading.
        private static AccessTools.FieldRef<T> StaticRef<T>(FieldInfo field)
        {
            // A field that GameMember could not find arrives as null and yields a null accessor;
            // CalamityPrefix checks for that and hands the storm sounds back to the game.
            if (field == null) return null;
            // Any exception from building the accessor is logged and turned into null, so a
            // mismatched field costs only this feature's storm switching.
            try { return AccessTools.StaticFieldRefAccess<T>(field); }
            catch (Exception e)
            {
                Log.Warn($"Game field {field.DeclaringType.Name}.{field.Name} can't be read directly ({e.Message}); the game may have changed.");
                return null;
            }
        }

        /// <summary>The ship a sound-emitting thing belongs to: itself, the ship it carries,
        /// or the ship it rides.</summary>
        private static PlayerControlledShip ShipOf(object thing)
        {
            // The checks run in a fixed order: the thing is a ship itself, then a player, then a
            // carrier on a ship platform, then any component whose owner FleetShips knows. A
            // Player is matched before the carrier branch, so the carrier branch never handles a
            // player.
            if (thing == null) return null;

            PlayerControlledShip ship = thing as PlayerControlledShip;
            if (ship != null) return ship;

            Player player = thing as Player;
            if (player != null)
            {
                // A player without a photon view or owner passes -1 as the actor number. When no
                // ship answers to the actor, the ship the player is aboard is used instead.
                PlayerControlledShip mine = FleetShips.ShipOfActor(player.photonView != null && player.photonView.Owner != null
                    ? player.photonView.Owner.ActorNumber : -1);
                return mine != null ? mine : FleetShips.AboardShip(player);
            }

            ICarrier carrier = thing as ICarrier;
            if (carrier != null)
            {
                // What it stands on.
                SpacePlatform platform = carrier.ZonedPlatform != null ? carrier.ZonedPlatform : carrier.Platform;
                // A carrier on a platform that is not a player ship falls through to the component
                // lookup below.
                PlayerControlledShip onShip = platform != null ? platform.GetComponent<PlayerControlledShip>() : null;
                if (onShip != null) return onShip;
            }

            Component component = thing as Component;
            return component != null ? FleetShips.OwnerOf(component) : null;
        }

        // The answers below are asked again and again within one frame, so each is cached
        // for the frame it was asked in.
        private static PlayerControlledShip _viewShip;
        private static int _viewFrame = -1;
        /// <summary>
        /// This cache holds a single entry: the last object asked about, its ship and the frame it
        /// was asked in.
        /// </summary>
        private static object _thing;
        private static PlayerControlledShip _thingShip;
        private static int _thingFrame = -1;

        /// <summary>
        /// The cached answer is reused only when the frame matches and the same object reference is
        /// asked about again. Asking about A, then B, then A again in one frame computes A twice. A
        /// null answer is cached like any other.
        /// </summary>
        private static PlayerControlledShip ShipOfThisFrame(object thing)
        {
            int frame = Time.frameCount;
            // The parameter is typed object, so == compares references here and not Unity's
            // destroyed-object equality.
            if (frame == _thingFrame && thing == _thing) return _thingShip;

            _thingShip = ShipOf(thing);
            _thing = thing;
            _thingFrame = frame;
            return _thingShip;
        }

        // The ship whose start is running, so that the status events it sets up can be
        // tied to it.
        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "Start", PatchKind.Prefix)]
        private static void ShipStartPrefix(PlayerControlledShip __instance, out bool __state)
        {
            // Pushing onto a list and popping in the finalizer lets a ship's Start that runs
            // inside another ship's Start tie its events to the inner ship and then hand back to
            // the outer one.
            StartingShips.Add(__instance);
            // The finalizer pops only when this is true, so a finalizer whose prefix never ran
            // leaves the stack alone.
            __state = true;
        }

        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "Start", PatchKind.Finalizer)]
        private static void ShipStartFinalizer(bool __state)
        {
            // As a Harmony finalizer this runs even when Start throws, so the stack never keeps a
            // ship whose Start has ended.
            if (__state && StartingShips.Count > 0) StartingShips.RemoveAt(StartingShips.Count - 1);
        }

        /// <summary>
        /// The ship whose Start is innermost right now, or null when no ship's Start is running.
        /// </summary>
        private static PlayerControlledShip StartingShip =>
            StartingShips.Count > 0 ? StartingShips[StartingShips.Count - 1] : null;

        private static readonly List<PlayerControlledShip> StartingShips = new List<PlayerControlledShip>();

        // The ship each status event was set up for, by the event's instance id.
        private static readonly Dictionary<int, PlayerControlledShip> EventShip = new Dictionary<int, PlayerControlledShip>();

        // How many status events each controller had when its setup began, so that the
        // ones it makes while running are the ones tied to that ship. The count rides
        // along the prefix and finalizer pair, since the setup can throw half way through.
        private static readonly List<int> SetupCounts = new List<int>();

        // Each ship's own copies of its event objects, so its own can be switched off
        // again when the ship is no longer among those up here.
        private static readonly Dictionary<int, EventCopies> CopiesByShip = new Dictionary<int, EventCopies>();

        /// <summary>
        /// Null when the game has no such method; ShipDestroyPrefix then keeps a lost ship's events
        /// instead of destroying them.
        /// </summary>
        private static readonly MethodInfo DestroyEvent =
            GameMember.Method(typeof(ShipStatusNotificationController), "Destroy");

        /// <summary>A ship's status controller and the events it set up for that ship.</summary>
        private sealed class EventCopies
        {
            /// <summary>
            /// Compared with Unity's null check in ForgetGoneCopies, so a destroyed controller
            /// counts as gone.
            /// </summary>
            public ShipStatusNotificationController Controller;
            /// <summary>
            /// Events from every setup run for the same ship pile up here and are never trimmed,
            /// apart from being forgotten with the whole record.
            /// </summary>
            public readonly List<AbstractShipStatusEvent> Events = new List<AbstractShipStatusEvent>();
        }

        [GamePatch(Feature, "CG.Ship.Status.ShipStatusNotificationController", "InitializeShipStatusEvents", PatchKind.Prefix)]
        private static void InitEventsPrefix(List<AbstractShipStatusEvent> ___activeEvents, out bool __state)
        {
            // A null event list counts as zero, so every event found after setup is tied to the
            // ship.
            SetupCounts.Add(___activeEvents != null ? ___activeEvents.Count : 0);
            // While the setup runs, ShipRedirect points at the ship whose Start is running, which
            // may be null when setup happens outside a ship's Start.
            ShipRedirect.BeginOverride(StartingShip);
            __state = true;
        }

        [GamePatch(Feature, "CG.Ship.Status.ShipStatusNotificationController", "InitializeShipStatusEvents", PatchKind.Finalizer)]
        private static void InitEventsFinalizer(
            ShipStatusNotificationController __instance, List<AbstractShipStatusEvent> ___activeEvents, bool __state)
        {
            // False only when the prefix didn't run, and then there is no override to end and no
            // count to pop.
            if (!__state) return;
            // Ended first, before anything below can throw, so the override from the prefix is
            // always closed.
            ShipRedirect.EndOverride();

            // Taken off the list whether or not the tying-up below gets that far.
            int before = 0;
            if (SetupCounts.Count > 0)
            {
                // For example, when the list held 3 events before setup and 10 after, indices 3 to
                // 9 are tied to the ship.
                before = SetupCounts[SetupCounts.Count - 1];
                SetupCounts.RemoveAt(SetupCounts.Count - 1);
            }

            try
            {
                PlayerControlledShip ship = StartingShip;
                // A setup that runs outside any ship's Start ties its events to the game's own
                // player ship.
                if (ship == null && ClientGame.Current != null) ship = ClientGame.Current.PlayerShip;
                if (ship == null || ___activeEvents == null) return;

                // Records of ships that are gone are dropped before this one's are added.
                ForgetGoneCopies();
                // Records are keyed by the ship's instance id, so a second setup for the same ship
                // adds to the existing record.
                if (!CopiesByShip.TryGetValue(ship.GetInstanceID(), out EventCopies copies))
                {
                    copies = new EventCopies();
                    CopiesByShip[ship.GetInstanceID()] = copies;
                }
                // The latest controller replaces any earlier one and is the one asked to destroy
                // the events when the ship goes.
                copies.Controller = __instance;

                for (int i = before; i < ___activeEvents.Count; i++)
                {
                    AbstractShipStatusEvent statusEvent = ___activeEvents[i];
                    if (statusEvent == null) continue;
                    // A later setup that sees the same event again ties it to the later ship.
                    EventShip[statusEvent.GetInstanceID()] = ship;
                    copies.Events.Add(statusEvent);
                }
            }
            catch (Exception e) { Log.Failure("Tying the ship's voice lines to their ship", e); }
        }

        // Drops the records whose controller or ship has been destroyed.
        private static void ForgetGoneCopies()
        {
            // Keys are gathered first and removed afterwards, because a Dictionary throws when it
            // is changed while being enumerated.
            List<int> gone = null;
            foreach (KeyValuePair<int, EventCopies> pair in CopiesByShip)
            {
                // A destroyed controller compares equal to null, which marks its whole record as
                // gone.
                if (pair.Value.Controller != null) continue;
                if (gone == null) gone = new List<int>();
                gone.Add(pair.Key);
            }
            if (gone != null)
            {
                foreach (int key in gone)
                {
                    // The record's events are dropped from EventShip as well, so they count as
                    // tied to no ship from then on.
                    ForgetEvents(CopiesByShip[key]);
                    CopiesByShip.Remove(key);
                }
                // Cleared and not set to null, so the second pass can reuse the same list.
                gone.Clear();
            }

            // The second pass drops every event whose tied ship has been destroyed, including
            // events left behind when ShipDestroyPrefix stopped early.
            foreach (KeyValuePair<int, PlayerControlledShip> pair in EventShip)
            {
                if (pair.Value != null) continue;
                if (gone == null) gone = new List<int>();
                gone.Add(pair.Key);
            }
            if (gone == null) return;
            foreach (int key in gone) EventShip.Remove(key);
        }

        private static void ForgetEvents(EventCopies copies)
        {
            foreach (AbstractShipStatusEvent statusEvent in copies.Events)
            {
                // Each live event's entry is removed by instance id; null entries in the list are
                // skipped.
                if (statusEvent != null) EventShip.Remove(statusEvent.GetInstanceID());
            }
        }

        // A destroyed ship's events go with it, as long as another ship lives on.
        [GamePatch(Feature, "CG.Space.PlayerControlledShip", "OnDestroy", PatchKind.Prefix, Optional = true)]
        private static void ShipDestroyPrefix(PlayerControlledShip __instance)
        {
            // The record is taken out of the table even when the checks below stop before any
            // event is destroyed.
            if (__instance == null || !CopiesByShip.TryGetValue(__instance.GetInstanceID(), out EventCopies copies)) return;
            CopiesByShip.Remove(__instance.GetInstanceID());
            // Events are destroyed only when the controller is still alive, the Destroy method was
            // found and some other ship still lives; otherwise they remain until ForgetGoneCopies
            // finds their ship gone.
            if (copies.Controller == null || DestroyEvent == null || !FleetShips.AnotherLivingShip(__instance)) return;
            // During teardown the events are left for the game to clear.
            if (FleetShips.TearingDown) return;

            // Counts only calls that returned; an exception stops the loop part way, and the
            // entries are still forgotten below.
            int removed = 0;
            try
            {
                foreach (AbstractShipStatusEvent statusEvent in copies.Events)
                {
                    if (statusEvent == null) continue;
                    // The controller's Destroy is called by reflection with one event as its
                    // argument.
                    DestroyEvent.Invoke(copies.Controller, new object[] { statusEvent });
                    removed++;
                }
            }
            catch (Exception e) { Log.Failure("Removing a lost ship's voice-line events", e); }

            ForgetEvents(copies);
            Log.Verbose($"{removed} voice-line events of {FleetShips.Describe(__instance)} went with it.");
        }

        private static bool StatusEventAllowed(AbstractShipStatusEvent statusEvent, PlayerControlledShip source)
        {
            // An event tied to a ship speaks only when no different sender is known, its ship
            // still exists, and that ship passes ShipEvents.ForeignToLocal. For example, an event
            // tied to ship A is blocked for sender B, decided by A when the sender is null, and
            // blocked once A is destroyed.
            PlayerControlledShip owner;
            if (statusEvent == null || !EventShip.TryGetValue(statusEvent.GetInstanceID(), out owner))
            {
                // An event tied to no ship goes by its sender alone.
                return !ShipEvents.ForeignToLocal(source);
            }
            // A known sender has to be the event's own ship.
            if (source != null && source != owner) return false;
            if (owner == null) return false; // that ship is gone and its copies went with it
            return !ShipEvents.ForeignToLocal(owner);
        }

        private static PlayerControlledShip EventShipOf(AbstractShipStatusEvent statusEvent)
        {
            PlayerControlledShip owner;
            // Null both for an event tied to no ship and for one whose ship has been destroyed.
            return statusEvent != null && EventShip.TryGetValue(statusEvent.GetInstanceID(), out owner) && owner != null
                ? owner : null;
        }

        [GamePatch(Feature, "CG.Ship.Status.ShipStatusNotificationController", "Fire", PatchKind.Prefix)]
        private static bool StatusFirePrefix(AbstractShipStatusEvent statusEvent)
        {
            // A false return from a Harmony prefix skips Fire, so the announcement is never
            // played; an exception lets it play.
            try
            {
                // These events are checked against the ship whose part is raising them.
                bool explicitSender = statusEvent is GravityScoopEvent
                    || statusEvent is PlayerShipExitVectorSetEvent
                    || statusEvent is JumpTargetChangeEvent;
                // For these three kinds the sender is the ship ShipEvents.Current holds while a
                // patched part method runs, set by the prefixes below; every other kind is judged
                // by its tied ship alone.
                return StatusEventAllowed(statusEvent, explicitSender ? ShipEvents.Current : null);
            }
            catch (Exception e) { Log.Failure("Choosing which ship a voice line belongs to", e); return true; }
        }

        // A jump state change speaks for the ship whose jump system it is.
        [GamePatch(
            Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "ChangeActiveStateByIndex",
            PatchKind.Prefix)]
        private static void JumpStatePrefix(VoidJumpSystem __instance, out bool __state)
        {
            // When the fleet is not active, Begin receives null. It is always paired with the End
            // in PartEventFinalizer.
            ShipEvents.Begin(FleetShips.Active ? __instance.PlayerShip : null);
            __state = true;
        }

        // A ship's part raising events: while it runs, the ship it belongs to is the
        // current sender, until the finalizer below ends it.
        [GamePatch(
            Feature, "CG.Ship.Modules.GravityScoopModule", "AttractorSocketsFull",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Modules.GravityScoopModule", "AttractorItemCaptured",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "Gameplay.AstralMap.AstralMapPUN", "DestinationSet",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "SpaceObjectDangerDetector", "SetDangerFactor",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "VoidDriveEnginePart", "Update",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "Gameplay.Power.ProtectedPowerSystem", "NotifyForcedShutDown",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "SilentMode", "LocalOnlyStateSwitch",
            PatchKind.Prefix)]
        private static void PartEventPrefix(Component __instance, out bool __state)
        {
            // BeginFor receives the part component itself, and the ship it belongs to becomes the
            // current sender until the finalizer runs.
            ShipEvents.BeginFor(__instance);
            __state = true;
        }

        // A thruster boost speaks for the ship of the helm it was pressed at.
        [GamePatch(
            Feature, "ControllingHelm", "ActiveThrusters",
            PatchKind.Prefix)]
        private static void BoostKeyPrefix(Helm ____helm, out bool __state)
        {
            // The helm is read from the ControllingHelm's own _helm field, so the boost is
            // credited to that helm's ship.
            ShipEvents.BeginFor(____helm);
            __state = true;
        }

        /// <summary>
        /// Every method that has a Begin prefix above appears in this list, so each sender window
        /// is closed even when the game method throws.
        /// </summary>
        [GamePatch(
            Feature, "Gameplay.Ship.VoidJump.VoidJumpSystem", "ChangeActiveStateByIndex",
            PatchKind.Finalizer)]
        [GamePatch(
            Feature, "CG.Ship.Modules.GravityScoopModule", "AttractorSocketsFull",
            PatchKind.Finalizer)]
        [GamePatch(
            Feature, "CG.Ship.Modules.GravityScoopModule", "AttractorItemCaptured",
            PatchKind.Finalizer)]
        [GamePatch(
            Feature, "Gameplay.AstralMap.AstralMapPUN", "DestinationSet",
            PatchKind.Finalizer)]
        [GamePatch(
            Feature, "SpaceObjectDangerDetector", "SetDangerFactor",
            PatchKind.Finalizer)]
        [GamePatch(
            Feature, "VoidDriveEnginePart", "Update",
            PatchKind.Finalizer)]
        [GamePatch(
            Feature, "Gameplay.Power.ProtectedPowerSystem", "NotifyForcedShutDown",
            PatchKind.Finalizer)]
        [GamePatch(
            Feature, "SilentMode", "LocalOnlyStateSwitch",
            PatchKind.Finalizer)]
        [GamePatch(
            Feature, "ControllingHelm", "ActiveThrusters",
            PatchKind.Finalizer)]
        private static void PartEventFinalizer(bool __state)
        {
            // Skipped when the prefix didn't run, so End is never called without a matching Begin.
            if (__state) ShipEvents.End();
        }

        // A door slid open, a door slammed shut, a ship jumped away. Each names the ship
        // it is about and says that ship's line; the copy aboard the other one knows only
        // its own, and saying it too is the same sound played twice.
        [GamePatch(
            Feature, "CG.Ship.Status.DoorEvent", "OnDoorChanged",
            PatchKind.Prefix)]
        private static bool DoorPrefix(AbstractShipStatusEvent __instance, AbstractDoor obj)
        {
            // The door is resolved through ShipOfThisFrame, normally by FleetShips.OwnerOf.
            return Allowed(__instance, obj);
        }

        [GamePatch(
            Feature, "CG.Ship.Status.CarrierActionEvent", "OnCarryablePickUp",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Status.CarrierActionEvent", "OnCarryableDropped",
            PatchKind.Prefix)]
        private static bool CarrierPrefix(AbstractShipStatusEvent __instance, ICarrier carrier, CarryableObject carryable)
        {
            // A carry has its own cache, keyed on the frame and the carrier and carryable pair,
            // apart from the single-object cache that ShipOfThisFrame uses.
            try
            {
                // With the fleet inactive every carry line plays, and the cache is not touched.
                if (!FleetShips.Active) return true;
                int frame = Time.frameCount;
                if (frame != _carryFrame || carrier != _carrier || carryable != _carried)
                {
                    _carryShip = CarrierShip(carrier, carryable);
                    _carrier = carrier;
                    _carried = carryable;
                    _carryFrame = frame;
                }
                // The resolved ship is the sender, so an event tied to another ship is silenced.
                return StatusEventAllowed(__instance, _carryShip);
            }
            catch (Exception e) { Log.Failure("Choosing which ship a voice line belongs to", e); return true; }
        }

        // The ship a carry belongs to, cached for the frame it was asked in.
        private static CarryableObject _carried;
        private static ICarrier _carrier;
        private static PlayerControlledShip _carryShip;
        private static int _carryFrame = -1;

        private static PlayerControlledShip CarrierShip(ICarrier carrier, CarryableObject carryable)
        {
            // Unlike ShipOf, a carrying player is first placed by the platform under them, and
            // only then by the object carried or their own actor ship.
            PlayerControlledShip ship = null;
            if (carrier != null)
            {
                // The platform the carrier stands on first, then the object, then the player.
                SpacePlatform platform = carrier.ZonedPlatform != null ? carrier.ZonedPlatform : carrier.Platform;
                ship = platform != null ? platform.GetComponent<PlayerControlledShip>() : null;
            }
            // A carrier standing on no ship platform falls back to the ship that owns the carried
            // object.
            if (ship == null && carryable != null) ship = FleetShips.OwnerOf(carryable);
            // The pattern test is followed by Unity's null check, so a destroyed player isn't
            // passed to ShipOf.
            if (ship == null && carrier is Player player && player != null) ship = ShipOf(player);
            return ship;
        }

        [GamePatch(
            Feature, "CG.Ship.Status.CarryableActionEvent", "OnCarryableInserted",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Status.CarryableActionEvent", "OnCarryableEjected",
            PatchKind.Prefix)]
        private static bool SocketPrefix(AbstractShipStatusEvent __instance, ICarryablesSocket socket)
        {
            // The socket is resolved through ShipOfThisFrame, which uses its owner when it is a
            // component.
            return Allowed(__instance, socket);
        }

        [GamePatch(
            Feature, "CG.Ship.Status.CarryableConsumedEvent", "OnCarryableConsumed",
            PatchKind.Prefix)]
        private static bool ConsumedPrefix(AbstractShipStatusEvent __instance, CarryableObject orbitObject)
        {
            return Allowed(__instance, orbitObject);
        }

        [GamePatch(
            Feature, "CG.Ship.Status.CruisingModeEvent", "OnCruisingModeStatusChanged",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Status.ImpulseTravelEvent", "OnPlayerShipVoidJumpStateChanged",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Status.PlayerShipJumpStateChangedEvent", "OnPlayerShipVoidJumpStateChanged",
            PatchKind.Prefix)]
        private static bool ShipArgumentPrefix(AbstractShipStatusEvent __instance, PlayerControlledShip playerShip)
        {
            // Here the game passes the ship, so ShipOf returns it directly.
            return Allowed(__instance, playerShip);
        }

        [GamePatch(
            Feature, "CG.Ship.Status.LifeformStateEvent", "OnLifeformStateChanged",
            PatchKind.Prefix)]
        private static bool LifeformPrefix(AbstractShipStatusEvent __instance, ILifeform lifeform)
        {
            return Allowed(__instance, lifeform);
        }

        [GamePatch(Feature, "CG.Ship.Status.PlayerEnteringLeavingShipEvent", "OnObjectEnteredSpace", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.PlayerEnteringLeavingShipEvent", "OnObjectLeftSpace", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.ObjectSpaceTransitionEvent", "OnObjectEnteredSpace", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Ship.Status.ObjectSpaceTransitionEvent", "OnObjectLeftSpace", PatchKind.Prefix)]
        private static bool SpaceTransitionPrefix(AbstractShipStatusEvent __instance, IEnvironmentalObject environmentalObject)
        {
            // Both the player-specific and the general transition event use the object that
            // entered or left as the sender.
            return Allowed(__instance, environmentalObject);
        }

        /// <summary>Whether a status event's announcement is for the ship you are in.</summary>
        private static bool Allowed(AbstractShipStatusEvent statusEvent, object thing)
        {
            // Shared by the handler prefixes that pass one sender object. The result is true when
            // the fleet is inactive or anything throws, so a failure lets the line play.
            try
            {
                if (!FleetShips.Active) return true;
                return StatusEventAllowed(statusEvent, ShipOfThisFrame(thing));
            }
            catch (Exception e) { Log.Failure("Choosing which ship a voice line belongs to", e); }
            return true;
        }

        // --- Hull damage

        // A hull event speaks only for the ship that was damaged, and reads that ship's
        // state while it does.
        [GamePatch(Feature, "CG.Ship.Status.ShipHullEvent", "OnHitpointsChanged", PatchKind.Prefix)]
        private static bool HullPrefix(AbstractShipStatusEvent __instance, IDamageable affectedObject, out bool __state)
        {
            // Stays false unless an override is begun, so OwnShipFinalizer ends only what this
            // prefix started.
            __state = false;
            PlayerControlledShip target = affectedObject as PlayerControlledShip;
            // A hit on anything that isn't a player ship skips the announcement, and this check
            // comes before the fleet-active check.
            if (target == null) return false;
            try
            {
                if (!FleetShips.Active) return true;
                // The ship is read straight from the table here, so a tied event whose ship is
                // destroyed reaches the check below with own null.
                if (__instance == null || !EventShip.TryGetValue(__instance.GetInstanceID(), out PlayerControlledShip own))
                {
                    // Tied to no ship: it reads the ship you are looking out of.
                    ShipRedirect.BeginOverride(FleetShips.ViewShip);
                    __state = true;
                    return true;
                }
                // For example, an event tied to ship A is skipped when ship B is hit; it opens no
                // override and leaves __state false.
                if (own != target || own == null) return false;
                ShipRedirect.BeginOverride(own);
                __state = true;
                return true;
            }
            catch (Exception e) { Log.Failure("Checking whose hull a voice line is about", e); return true; }
        }

        // The power breaker speaks for its own ship's system and reads that ship's state.
        [GamePatch(
            Feature, "CG.Ship.Status.PowerBreakerEvent", "BreakerFlipDown",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Status.PowerBreakerEvent", "OnPowerDrainChanged",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Status.PowerBreakerEvent", "SystemForcedShutdown",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Status.PowerBreakerEvent", "OnDisable",
            PatchKind.Prefix)]
        private static void OwnShipPrefix(AbstractShipStatusEvent __instance, out bool __state)
        {
            // Returns void, so the game method always runs; this prefix only chooses which ship it
            // reads while it runs.
            __state = false;
            if (!FleetShips.Active) return;
            // An event tied to no ship reads the ship you are looking out of.
            PlayerControlledShip ship = null;
            try
            {
                if (__instance != null && EventShip.TryGetValue(__instance.GetInstanceID(), out PlayerControlledShip own)) ship = own;
                // An untied event, and a tied one whose ship is destroyed, reads the view ship
                // instead.
                if (ship == null) ship = FleetShips.ViewShip;
            }
            catch (Exception e) { Log.Failure("Checking whose power a voice line is about", e); }
            // Begun even after an exception above, with whatever ship was found by then, which can
            // be null, so the finalizer always has an override to end.
            ShipRedirect.BeginOverride(ship);
            __state = true;
        }

        [GamePatch(Feature, "CG.Ship.Status.ShipHullEvent", "OnHitpointsChanged", PatchKind.Finalizer)]
        [GamePatch(Feature, "CG.Ship.Status.PowerBreakerEvent", "BreakerFlipDown", PatchKind.Finalizer)]
        [GamePatch(Feature, "CG.Ship.Status.PowerBreakerEvent", "OnPowerDrainChanged", PatchKind.Finalizer)]
        [GamePatch(Feature, "CG.Ship.Status.PowerBreakerEvent", "SystemForcedShutdown", PatchKind.Finalizer)]
        [GamePatch(Feature, "CG.Ship.Status.PowerBreakerEvent", "OnDisable", PatchKind.Finalizer)]
        private static void OwnShipFinalizer(bool __state)
        {
            // Shared by the hull and power prefixes; each sets __state only after BeginOverride.
            if (__state) ShipRedirect.EndOverride();
        }

        // The klaxons, the alarms, the silent-mode switches and the thruster boosters
        // all answer the ship they belong to while it is the one the event is for.
        [GamePatch(
            Feature, "PlayerShipEffects", "OnPlayerShipDangerState",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "AudioAlarmTrigger", "OnDangerProximity",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Client.Ship.Hull.LightSourceController", "OnSilentModeChanged",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Modules.ThrusterBoosterController", "OnSilentModeChanged",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Modules.VoidDriveModule", "OnSilentModeChanged",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Scanning.ScanComponent", "OnSilentModeChanged",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Scanning.SignatureComponent", "SilentModeChange",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "Gameplay.Ship.ShipEngine", "SilentModeChange",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Modules.ThrusterBoosterController", "OnThrusterBoostActivatePressed",
            PatchKind.Prefix)]
        [GamePatch(
            Feature, "CG.Ship.Modules.Helm", "ThrustersActivated",
            PatchKind.Prefix)]
        private static bool OwnShipOnlyPrefix(Component __instance)
        {
            try
            {
                // Each component's own owning ship is checked with ShipEvents.ForeignTo, so a
                // handler whose ship isn't the one the event is for is skipped. An exception lets
                // the handler run.
                return !ShipEvents.ForeignTo(__instance);
            }
            catch (Exception e) { Log.Failure("Checking which ship an event belongs to", e); }
            return true;
        }

        // The impulse drive's engines each hear every drive's state change; only the
        // engine whose drive it is takes it.
        [GamePatch(
            Feature, "VoidDriveEnginePart", "OnImpulseDriveEngineStateChanged",
            PatchKind.Prefix)]
        private static bool EnginePartPrefix(VoidDriveModule driveModule, VoidDriveModule ____void)
        {
            // When either drive is unknown the handler runs. For example, engine parts of drives X
            // and Y both receive X's change, and only X's part takes it.
            return driveModule == null || ____void == null || driveModule == ____void;
        }

        // Each charge diode answers the drive it is wired to.
        [GamePatch(Feature, "CG.Client.Ship.Views.SyncChargeStateDiodeController", "OnImpulseSyncChanged", PatchKind.Prefix)]
        private static bool SyncDiodePrefix(VoidDriveModule voidDriveModule, VoidDriveModule ___voidDriveModule)
        {
            // The charge diode's own voidDriveModule field is compared with the drive that raised
            // the change; either side null lets it through.
            return voidDriveModule == null || ___voidDriveModule == null || voidDriveModule == ___voidDriveModule;
        }

        // The tunnel's jump events answer only the ship of their own jump system.
        [GamePatch(
            Feature, "VoidJumpStateEvents", "OnPreviousStateRelevantJumpStateChanged",
            PatchKind.Prefix)]
        private static bool TunnelPrefix(PlayerControlledShip playerShip, VoidJumpSystem ___voidJumpSystem)
        {
            // The ship passed to the handler must be the one recorded by this component's own jump
            // system.
            return ___voidJumpSystem == null || playerShip == null || playerShip == ___voidJumpSystem.PlayerShip;
        }

        // Encounter music swells while a danger hangs over the ship you are on; another
        // ship's danger must not start it.
        [GamePatch(
            Feature, "CG.Client.Audio.EncounterMusicTrigger", "OnPlayerShipVoidJumpPhaseChanged",
            PatchKind.Prefix)]
        private static bool EncounterMusicPrefix(PlayerControlledShip playerShip)
        {
            // The ship passed to the trigger is checked against the local one; a foreign ship's
            // jump phase leaves the music as it is.
            return !ShipEvents.ForeignToLocal(playerShip);
        }

        // The idle, transition and travel music answer only the local ship's jumps.
        [GamePatch(Feature, "CG.Client.Audio.IdleMusicTrigger", "OnPlayerShipVoidJumpStateChanged", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Client.Audio.VoidJumpTransitionMusicTrigger", "OnPlayerShipVoidJumpStateChanged", PatchKind.Prefix)]
        [GamePatch(Feature, "CG.Client.Audio.VoidJumpTravelMusicTrigger", "OnPlayerShipVoidJumpStateChanged", PatchKind.Prefix)]
        private static bool JumpMusicPrefix(PlayerControlledShip playerControlledShip)
        {
            // The three music triggers share one check on the ship the jump change is about.
            return !ShipEvents.ForeignToLocal(playerControlledShip);
        }

        // --- Homunculus voice

        // A homunculus speaks from whichever ship its body is on; the ship is looked up
        // from the body, because the body is what follows the ship.
        [GamePatch(Feature, "HomunculusVisualEffect", "OnSpeakerEvent", PatchKind.Prefix)]
        private static bool HomunculusSpeakerPrefix(CarryableObject ___carryableObject)
        {
            // An unset carryable object lets the voice play; otherwise its ship must not be
            // foreign to the local one.
            return ___carryableObject == null || !ShipEvents.ForeignToLocal(FleetShips.OwnerOf(___carryableObject));
        }

        [GamePatch(Feature, "CentralShipComputerVoiceGizmo", "OnSpeakerEvent", PatchKind.Prefix)]
        private static bool ComputerSpeakerPrefix(Component __instance)
        {
            // The voice gizmo is placed by its own owning ship.
            return !ShipEvents.ForeignToLocal(FleetShips.OwnerOf(__instance));
        }

        [GamePatch(
            Feature, "HomunculusVisualEffect", "OnSystemForcedShutdown",
            PatchKind.Prefix)]
        private static bool HomunculusShutdownPrefix(CarryableObject ___carryableObject)
        {
            // A shutdown line is checked with ShipEvents.ForeignTo against the body's ship, the
            // same check the alarm prefixes use.
            return ___carryableObject == null || !ShipEvents.ForeignTo(___carryableObject);
        }

        // Stepping onto a player ship's platform gives the normal sound mix, not the
        // boarding one.
        [GamePatch(
            Feature, "CG.Client.Audio.SnapshotController", "OnPlatformSet",
            PatchKind.Prefix)]
        private static bool SnapshotPlatformPrefix(
            SnapshotController __instance, SpacePlatform newPlatform, ref SpacePlatform ___currentWreckPlatform)
        {
            try
            {
                // Everything outside a fleet session, in the hub, with no platform, or on a
                // platform that isn't a player ship goes to the game's own handler.
                if (!FleetShips.Active || GameSessionManager.InHub || newPlatform == null || newPlatform.GetComponent<PlayerControlledShip>() == null)
                    return true;

                // `ExitBoarding` is the branch the game takes when a platform hands the
                // mix back to normal.
                ___currentWreckPlatform = null;
                __instance.ExitBoarding();
                // Returning false skips the game's OnPlatformSet, so its boarding branch never
                // runs for a player ship.
                return false;
            }
            catch (Exception e) { Log.Failure("Choosing the sound mix aboard a ship", e); return true; }
        }

        // The storm of a sector twist is heard only on the ship you are looking out of;
        // every other ship's storm sounds are switched off.
        /// <summary>
        /// Each storm controller's ship, and what it was last switched to.
        /// </summary>
        private sealed class StormSounds
        {
            /// <summary>
            /// The ship the controller belongs to, fixed when its entry is made.
            /// </summary>
            public PlayerControlledShip Own;
            /// <summary>
            /// False until the first switch, so a new entry always switches once, even when nothing
            /// looks changed.
            /// </summary>
            public bool Set;
            /// <summary>
            /// The twist and the mine flag last switched to, compared on each check to skip
            /// unchanged calls.
            /// </summary>
            public SectorTwist Twist;
            public bool Mine;
        }

        /// <summary>
        /// Keyed by the controller's instance id.
        /// </summary>
        private static readonly Dictionary<int, StormSounds> Storms = new Dictionary<int, StormSounds>();

        /// <summary>
        /// Read as static fields, so every controller sees the same active twist and change time;
        /// only the owning ship differs between them.
        /// </summary>
        private static readonly FieldInfo ActiveTwistField =
            GameMember.Field(typeof(CalamityAmbienceController), "_activeSectorTwist");
        private static readonly FieldInfo TimeChangedField =
            GameMember.Field(typeof(CalamityAmbienceController), "_timeChanged");

        private static readonly AccessTools.FieldRef<SectorTwist> ActiveTwist = StaticRef<SectorTwist>(ActiveTwistField);
        private static readonly AccessTools.FieldRef<float> TimeChanged = StaticRef<float>(TimeChangedField);

        [GamePatch(Feature, "CG.Client.Audio.CalamityAmbienceController", "CheckConfig", PatchKind.Prefix)]
        private static bool CalamityPrefix(
            CalamityAmbienceController __instance, CalamityAudioConfig[] ___ConfigsPerSectorTwist)
        {
            try
            {
                // When a field or the config array is missing, the game's own CheckConfig runs.
                if (!FleetShips.Active || ___ConfigsPerSectorTwist == null || ActiveTwist == null || TimeChanged == null) return true;

                CalamityAmbienceController controller = __instance;
                int key = controller.GetInstanceID();
                StormSounds sounds;
                if (!Storms.TryGetValue(key, out sounds))
                {
                    // A controller on no ship is left to the game.
                    PlayerControlledShip owner = FleetShips.OwnerOf(controller);
                    // No entry is made for a controller without an owner, so its owner is looked
                    // up again on every check.
                    if (owner == null) return true;

                    // Entries are never taken out one by one, so the table is emptied
                    // now and then; anything still wanted is added again on its next check.
                    if (Storms.Count >= 32) Storms.Clear();

                    sounds = new StormSounds();
                    sounds.Own = owner;
                    Storms[key] = sounds;
                }
                PlayerControlledShip own = sounds.Own;
                SectorTwist twist = ActiveTwist();
                PlayerControlledShip view = ViewShipThisFrame;
                // For example, with a twist active and the view on ship A, a controller on ship B
                // gets false and all its configs are switched off; with no view ship at all, every
                // ship's storm plays.
                bool mine = twist != null && (view == null || view == own);

                // Nothing changed since the last switch.
                if (sounds.Set && twist == sounds.Twist && mine == sounds.Mine) return false;

                // Shortly after the twist ended, the sounds are left as they are.
                if (twist == null && UnityEngine.Time.time - TimeChanged() < 2f) return false;

                foreach (CalamityAudioConfig config in ___ConfigsPerSectorTwist)
                {
                    if (config == null) continue;
                    // Only the config of the active twist is switched on, and only on
                    // the ship it belongs to.
                    bool carrying = mine && config.SectorTwist != null
                        && config.SectorTwist.AssetGuid == twist.ContainerGuid;
                    // Transmitters and receivers of one config are always switched together.
                    SetActive(config.TransmitterGroups, carrying);
                    SetActive(config.ReceiverGroups, carrying);
                }

                sounds.Set = true;
                sounds.Twist = twist;
                sounds.Mine = mine;
                // The game's CheckConfig is always skipped once this prefix has switched the
                // groups itself.
                return false;
            }
            catch (Exception e) { Log.Failure("Switching a ship's storm sounds", e); }
            // Reached only after an exception, when the game's own CheckConfig runs.
            return true;
        }

        private static void SetActive(GameObject[] groups, bool on)
        {
            if (groups == null) return;
            for (int i = 0; i < groups.Length; i++)
            {
                GameObject group = groups[i];
                // Only groups whose own active flag differs are touched, and null entries are
                // skipped.
                if (group != null && group.activeSelf != on) group.SetActive(on);
            }
        }

        // A camera shake raised for a ship plays only for the players aboard it.
        [GamePatch(Feature, "CameraShakeEffectController", "Shake", PatchKind.Prefix)]
        private static bool ShakePrefix()
        {
            // The sender is set only while a patched part method runs; any shake outside such a
            // window plays as usual.
            PlayerControlledShip ship = ShipEvents.Current;
            if (ship == null || !FleetShips.Active) return true;
            PlayerControlledShip aboard = FleetShips.AboardShip(LocalPlayer.Instance);
            // A local player aboard no ship feels every shake.
            return aboard == null || aboard == ship;
        }

        /// <summary>
        /// Arguments picks the TriggerCameraShake overload that takes a single float.
        /// </summary>
        [GamePatch(
            Feature, "CameraShakeEffectTrigger", "TriggerCameraShake",
            PatchKind.Prefix, Arguments = new[] { "System.Single" })]
        private static bool ShakeTriggerPrefix(Component __instance, bool ___localPlayerMustBeInShip)
        {
            // A trigger that asks for the player to be in the ship asks for its own ship.
            if (!FleetShips.Active || !___localPlayerMustBeInShip) return true;
            PlayerControlledShip ship = FleetShips.OwnerOf(__instance);
            // A trigger on no ship runs; otherwise the local player must be aboard its ship, so a
            // player aboard no ship feels none of these shakes.
            return ship == null || FleetShips.AboardShip(LocalPlayer.Instance) == ship;
        }

        [GamePatch(Feature, "VFX.PlayerShipHitEffectObserver", "OnPlayerShipHit", PatchKind.Prefix)]
        private static bool HitEffectPrefix(PlayerControlledShip ____playership)
        {
            // A hit is felt only aboard the ship that was hit.
            if (!FleetShips.Active || ____playership == null) return true;
            PlayerControlledShip aboard = FleetShips.AboardShip(LocalPlayer.Instance);
            // As with ShakePrefix, a local player aboard no ship still sees every hit effect.
            return aboard == null || aboard == ____playership;
        }
    }
}
