/*
 * Runs the hacking of enemy airlocks in ship battles. The host checks plug and pull requests that
 * arrive over the network. It keeps each hack, and the door access the hack buys, as an Entry with
 * a PhotonNetwork.Time deadline, advances them in Tick, and publishes the whole list as one room
 * custom property. Every client parses that property back into Entries through ReadRoom, and each
 * Frame it draws a blinking model for each hack in progress, shows a timer panel, turns a held
 * fire button into plug or pull requests, and pushes a local boarder out of an enemy cockpit. An
 * airlock is named across the network only by its ship's view id and its index in that ship's
 * airlock array, packed into one long key. Listen registers the message handlers, and ResetRoom
 * clears every cache.
 */
using System;
using System.Collections.Generic;
using CG.Client.Ship;
using CG.Objects;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Space;
using ExitGames.Client.Photon;
using Gameplay.Atmosphere;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    // PVP HACKING TERMINAL
    //
    // A hacking terminal held against the outside panel of an enemy ship's airlock
    // is plugged in there.  For the next minute that ship's own crew can pull it out
    // again; if nobody does, the hacking team may open that ship's doors from
    // outside for five minutes.
    //
    // Both clocks run on the host and travel in the room's own properties.

    internal static class PvpHack
    {
        public const string Feature = "PvP hacking terminal";
        /// <summary>
        /// The single room custom property that carries every entry, as an object array of
        /// Entry.ToData arrays, or null when there are none.
        /// </summary>
        const string RoomKey = "VCF_Hack";
        /// <summary>
        /// The farthest distance from the eye at which InSight still offers to pull out a
        /// plugged-in enemy terminal.
        /// </summary>
        const float Reach = 2.6f;
        // The host's request travels late by the round trip; its own check allows
        // for it.
        const float HostReach = 5f;
        // How long the fire button has to be held to plug a terminal in, and to pull
        // one out.
        const float PlugHold = 1.5f;
        const float PullHold = 3f;
        // How far off the view an airlock's outside panel counts as being aimed at.
        const float AimAngle = 16f;
        /// <summary>
        /// Layer bits 10, 12 and 27: the linecasts in FindPanel and InSight treat colliders on
        /// these layers as blocking the view.
        /// </summary>
        const int SightMask = 1 << 10 | 1 << 12 | 1 << 27;

        // How long a hack takes, and how long the access it buys lasts.
        public const float HackSeconds = 60f;
        public const float AccessSeconds = 300f;

        // How far from a ship's rooms, in their own space, its airlocks are still
        // looked at.
        const float NearShip = 30f;

        // How often the timer panel's text is made again.
        const float TimerSeconds = 0.25f;

        // Every hack in progress and every access one bought, keyed by the ship's
        // view id and the airlock's place in its array, never by a local object.
        static readonly Dictionary<long, Entry> Entries = new Dictionary<long, Entry>();

        // What the host last wrote, so it does not re-read room state every frame.
        static readonly object NotRead = new object();
        /// <summary>
        /// The last room property value parsed into Entries, or written by the host. NotRead is a
        /// private object that no property value can equal by reference, so assigning it forces the
        /// next ReadRoom to parse, even when the property is null.
        /// </summary>
        static object _roomData;
        /// <summary>
        /// True from a WriteRoom until HostHasLatest finds this client is no longer the same master
        /// of the same room; while it is true, ReadRoom leaves Entries as they are.
        /// </summary>
        static bool   _hostWrote;
        // The host can find itself not to be the room's master client any more, most
        // obviously on a host migration: it must stop writing then, and start reading
        // again.
        static int     _hostActor = -1;
        /// <summary>
        /// The room name taken at the last write; a different current room makes HostHasLatest drop
        /// the host state.
        /// </summary>
        static string  _hostRoom;

        /// <summary>
        /// The timer panel text, rebuilt at most every TimerSeconds, and at once whenever a read,
        /// write or reset sets _nextTimers to 0.
        /// </summary>
        static string _timerText;
        static float  _nextTimers;
        // Who was being hacked, and for how long left, when `_takenText` was made.
        static long   _takenKey;
        /// <summary>
        /// A count of whole seconds is never below 0, so -1 never matches one.
        /// </summary>
        static int    _takenSeconds = -1;
        static string _takenText;

        /// <summary>
        /// Packs the ship view id into the high bits and the airlock index into the low 8 bits. For
        /// example, ship 1001 with index 2 gives 1001 × 256 + 2 = 256258, and HandleInput unpacks
        /// it with &gt;&gt; 8 and &amp; 0xff. Only the low 8 bits of the index are kept, so indexes
        /// 0 to 255 each get their own key.
        /// </summary>
        static long KeyOf(int ship, int index) => ((long)ship << 8) | (uint)(index & 0xff);

        /// <summary>
        /// All three conditions must hold. When this is false, Frame tears down everything local,
        /// and OnPlug, OnPull and Tick do nothing.
        /// </summary>
        public static bool Active => PvpCombat.Active && HackTerminal.Registered && PvpTeams.Locked;

        /// <summary>
        /// True while the local player aims at something they can plug into or pull out.
        /// HandleInput sets it every frame, and Frame clears it when the feature is inactive.
        /// </summary>
        public static bool Busy { get; private set; }

        /// <summary>
        /// The values start at 1, so a byte of 0 in room data is neither state. ToData stores the
        /// state as a byte, and FromData checks it as a byte.
        /// </summary>
        enum State : byte { Hacking = 1, Access }

        /// <summary>
        /// One hack, or one grant of door access, shared with every client through the room
        /// property. Only the host creates or changes entries; clients rebuild them from the data.
        /// </summary>
        sealed class Entry
        {
            public int    Ship;
            public int    Index;
            public State  State;
            /// <summary>
            /// A PhotonNetwork.Time deadline: the end of the hack while Hacking, the end of door
            /// access while Access.
            /// </summary>
            public double Until;
            /// <summary>
            /// The actor who plugged the terminal in; Team holds that actor's team, which is the
            /// team that gains access.
            /// </summary>
            public int    Actor;
            public int    Team;
            // The terminal, in the ship's own space.
            public Vector3    Position;
            public Quaternion Rotation;

            /// <summary>
            /// The dictionary key for this entry, computed the same way on the host and on every
            /// client.
            /// </summary>
            public long Key => KeyOf(Ship, Index);

            /// <summary>
            /// Flattens the entry into Photon-serialisable values: four ints, a byte, a double and
            /// one float array of seven numbers (position x, y, z, then rotation x, y, z, w).
            /// FromData reads back exactly this order.
            /// </summary>
            public object[] ToData()
            {
                return new object[] {
                    Ship, Index, (byte)State, Until, Actor, Team,
                    new[] { Position.x, Position.y, Position.z, Rotation.x, Rotation.y, Rotation.z, Rotation.w }
                };
            }

            /// <summary>
            /// Returns null instead of throwing for any array that is too short or holds a value of
            /// the wrong type, so ReadRoom can skip that entry and keep the rest.
            /// </summary>
            public static Entry FromData(object entry)
            {
                object[] data = entry as object[];
                if (data == null || data.Length < 7) return null;
                float[] pose = data[6] as float[];
                // Each slot must hold the exact boxed type that ToData wrote. For example, an int
                // where the byte belongs fails the is test, and the whole entry is dropped.
                if (!(data[0] is int) || !(data[1] is int) || !(data[2] is byte) ||
                    !(data[3] is double) || !(data[4] is int) || !(data[5] is int) ||
                    pose == null || pose.Length < 7)
                    return null;
                return new Entry
                {
                    Ship = (int)data[0], Index = (int)data[1], State = (State)(byte)data[2],
                    Until = (double)data[3], Actor = (int)data[4], Team = (int)data[5],
                    Position = new Vector3(pose[0], pose[1], pose[2]),
                    Rotation = new Quaternion(pose[3], pose[4], pose[5], pose[6])
                };
            }
        }

        // The model each player sees for a hack in progress.
        static readonly Dictionary<long, Shown> Models = new Dictionary<long, Shown>();
        /// <summary>
        /// Model is the terminal's GameObject. Materials holds the materials taken from its
        /// renderers, so SetGlow can blink them and DestroyModel can destroy them.
        /// </summary>
        sealed class Shown { public GameObject Model; public Material[] Materials; }

        /// <summary>
        /// The emission colour, built on first use; ResetRoom sets it back to null.
        /// </summary>
        static Color?  _glow;
        /// <summary>
        /// The overlay document and label for the timer panel. ShowTimers builds them on first use
        /// and rebuilds the label once it is no longer attached to a panel.
        /// </summary>
        static UIDocument _timerDocument;
        static Label   _timerLabel;

        // Airlocks are found through a component query of the whole ship, and they
        // rarely change: the list is found once, per ship, and kept.
        static readonly Dictionary<int, ShipAirlocks> AirlocksByShip = new Dictionary<int, ShipAirlocks>();
        /// <summary>
        /// Ship is kept so a destroyed ship can be noticed, because a destroyed Unity object
        /// compares equal to null.
        /// </summary>
        sealed class ShipAirlocks { public CG.Space.PlayerControlledShip Ship; public CG.Client.Ship.Airlock[] Airlocks; }

        // An airlock's outside panel and which way is out, found from the doors'
        // orientations and kept for a little while.
        static readonly Dictionary<int, Outside> OutsideByAirlock = new Dictionary<int, Outside>();
        sealed class Outside
        {
            public CG.Client.Ship.Airlock Airlock;
            public CG.Client.Ship.AirlockButtonPanel Panel;
            public Vector3 Middle;  // the panel's middle, panel local
            public Vector3 Outward; // which way is out, airlock local
            /// <summary>
            /// The unscaled time after which OutsideOf searches the airlock's panels again.
            /// </summary>
            public float Until;
        }

        // Which room of each ship is its cockpit, found once per ship.
        static readonly Dictionary<int, Room> CockpitRooms = new Dictionary<int, Room>();

        /// <summary>
        /// How many seconds an Outside result is reused before OutsideOf searches again.
        /// </summary>
        const float PanelSeconds = 10f;

        /// <summary>
        /// A linear search of FleetShips.All for the ship with that view id. Every caller treats a
        /// null result as the entry's ship being gone.
        /// </summary>
        static PlayerControlledShip ShipOfView(int view)
        {
            foreach (var ship in FleetShips.All)
                if (ship != null && FleetShips.ViewId(ship) == view) return ship;
            return null;
        }

        // The airlock a ship's view id and its place in the ship's airlocks name
        // between them.  null when there is no such airlock any more.
        static Airlock AirlockAt(int ship, int index)
        {
            var owner = ShipOfView(ship);
            if (owner == null) return null;
            var airlocks = AirlocksOf(owner);
            // An index out of range, including the -1 fallback for missing message data, gives
            // null rather than throwing.
            if (index < 0 || index >= airlocks.Length) return null;
            return airlocks[index];
        }

        static Airlock[] AirlocksOf(PlayerControlledShip ship)
        {
            // Keyed by the Unity instance id, which exists only on this client; only the index
            // into the array is sent over the network.
            int key = ship.GetInstanceID();
            ShipAirlocks found;
            // The cached array is reused only while the ship lives and none of its airlocks has
            // been destroyed. Otherwise the array is found again, and airlocks after a removed one
            // can move to new indexes.
            if (AirlocksByShip.TryGetValue(key, out found) && found.Ship != null && AllThere(found.Airlocks))
                return found.Airlocks;
            // A ship not seen before: drop whatever was kept for ships that are gone.
            if (found == null) ForgetLostShips();
            // Inactive children are included (true), so an airlock that is switched off still
            // takes its place in the index order.
            found = new ShipAirlocks { Ship = ship, Airlocks = ship.GetComponentsInChildren<Airlock>(true) };
            AirlocksByShip[key] = found;
            return found.Airlocks;
        }

        // A Unity object that has been destroyed still reads as a reference, and an
        // array built before still looks the right length.
        static bool AllThere(Airlock[] airlocks)
        {
            foreach (var a in airlocks) if (a == null) return false;
            return true;
        }

        // Drop every answer whose ship or airlock is not there any more.
        static void ForgetLostShips()
        {
            // Keys are collected first and removed afterwards, because a Dictionary cannot be
            // changed while it is being enumerated; the same holds for both caches.
            var gone = new List<int>();
            foreach (var pair in AirlocksByShip) if (pair.Value.Ship == null) gone.Add(pair.Key);
            foreach (var key in gone) AirlocksByShip.Remove(key);

            var goneOutside = new List<int>();
            foreach (var pair in OutsideByAirlock) if (pair.Value.Airlock == null) goneOutside.Add(pair.Key);
            foreach (var key in goneOutside) OutsideByAirlock.Remove(key);
        }

        static AirlockDoor Door(Airlock airlock, AirlockDoorType type)
        {
            // Returns the first door of that type, or null when the airlock has none.
            if (airlock == null || airlock.airlockDoors == null) return null;
            foreach (var door in airlock.airlockDoors)
                if (door != null && door.airlockDoorType == type) return door;
            return null;
        }

        // Where a door is: its portal, or the door itself when it has none.
        static UnityEngine.Vector3 DoorPoint(AbstractDoor door)
        {
            return door.Portal != null ? door.Portal.transform.position : door.transform.position;
        }

        // Which way from `door` is out to space: the door's own facing, turned away
        // from the ship's air next to the airlock, else from the airlock's inner
        // door, else from the middle of the ship's rooms.
        static Vector3 Outward(Airlock airlock, AirlockDoor door)
        {
            // Decides the sign of the outer door's forward axis from which side of the door a
            // known inside point lies on. A positive dot of (door − inside point) with forward
            // means forward already points away from the inside. For example, with the door at
            // (0,0,5), the air point at (0,0,2) and forward (0,0,1), side is 3, so forward is out;
            // with forward (0,0,−1), side is −3 and −forward is returned.
            Vector3 forward = door.transform.forward;
            Vector3 point = DoorPoint(door);
            float side = 0;
            string how = null;

            // The ship's air point next to the airlock.
            var air = airlock.ShipAtmospherePoint;
            if (air != null)
            {
                side = Vector3.Dot(point - air.transform.position, forward);
                how = "the ship's air next to the airlock";
            }

            // Otherwise the airlock's own inner door, which is on the ship's side.
            if (Mathf.Abs(side) < 0.1f)
            {
                // A dot product smaller than 0.1 in size means the reference point lies almost in
                // the door's plane and cannot tell the two sides apart, so the next reference is
                // tried.
                var inner = Door(airlock, AirlockDoorType.Inner);
                if (inner != null) { side = Vector3.Dot(point - DoorPoint(inner), forward); how = "the airlock's inner door"; }
            }

            // Last, the middle of the ship's own rooms.
            if (Mathf.Abs(side) < 0.1f)
            {
                var ship = FleetShips.OwnerOf(airlock);
                var rooms = ship != null && ship.Hull != null ? ship.Hull.RoomCollection : null;
                if (rooms != null)
                {
                    // Bounds.center is in the room collection's local space, so it is turned into
                    // world space before it is compared with the door point.
                    side = Vector3.Dot(point - rooms.transform.TransformPoint(rooms.Bounds.center), forward);
                    how = "the middle of the ship";
                }
            }

            if (Mathf.Abs(side) < 0.1f)
            {
                // Nothing inside the ship to go by: the outer door's own facing.
                Log.InfoOnce("hack outward door", "PvP: an airlock's outside is taken from its outer door's own facing (nothing inside the ship to go by).");
                return forward;
            }

            Log.InfoOnce("hack outward " + how, "PvP: an airlock's outside is found from " + how + ".");
            return side > 0 ? forward : -forward;
        }

        // A component's bounds from its renderers; a small box at its position when
        // it has none.
        static Bounds BoundsOf(Component component)
        {
            // The world-space union of every renderer's bounds under the component; the default
            // call leaves out inactive renderers.
            var renderers = component.GetComponentsInChildren<Renderer>();
            // A box 0.3 along each side, centred on the component.
            if (renderers.Length == 0) return new Bounds(component.transform.position, Vector3.one * 0.3f);
            var bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            return bounds;
        }

        // Whether a Unity object was there once and has since been destroyed.
        static bool Destroyed(UnityEngine.Object thing) => (object)thing != null && thing == null;

        // The airlock's outside panel, found once, and kept for `PanelSeconds`.
        static Outside OutsideOf(Airlock airlock)
        {
            if (airlock == null) return null;
            int key = airlock.GetInstanceID();
            Outside found;
            // A cached answer is reused while it is under PanelSeconds old, its airlock exists and
            // its panel has not been destroyed. A panel that was null from the start never counts
            // as destroyed, so an airlock with no outside panel is searched again only after the
            // ten seconds run out.
            if (OutsideByAirlock.TryGetValue(key, out found) && Time.unscaledTime < found.Until &&
                found.Airlock != null && !Destroyed(found.Panel))
                return found;

            Vector3 outward;
            var panel = FindOutsidePanel(airlock, out outward);
            // Outward is kept in the airlock's local space and Middle in the panel's local space,
            // so both stay correct while the ship moves and turns during the caching time.
            found = new Outside
            {
                Airlock = airlock, Panel = panel,
                Outward = airlock.transform.InverseTransformDirection(outward),
                Until = Time.unscaledTime + PanelSeconds
            };
            // With no panel, Middle stays the zero vector; callers skip such a result by its null
            // Panel.
            if (panel != null)
                found.Middle = panel.transform.InverseTransformPoint(BoundsOf(panel).center);
            OutsideByAirlock[key] = found;
            return found;
        }

        // An airlock's outside panel, and which way out is.  null when the airlock has
        // no outside panel that can be found.
        static AirlockButtonPanel OutsidePanel(Airlock airlock, out Vector3 outward)
        {
            var found = OutsideOf(airlock);
            // Turns the cached airlock-local direction back into world space. Vector3.forward is
            // only a placeholder here, and callers then get a null panel.
            outward = found != null ? airlock.transform.TransformDirection(found.Outward) : Vector3.forward;
            return found != null ? found.Panel : null;
        }

        static AirlockButtonPanel FindOutsidePanel(Airlock airlock, out Vector3 outward)
        {
            // Callers get Vector3.forward when there is no outer door or no button panels.
            outward = Vector3.forward;
            var outer = Door(airlock, AirlockDoorType.Outer);
            if (outer == null || airlock.ButtonPanels == null) return null;

            outward = Outward(airlock, outer);
            Vector3 outerPoint = DoorPoint(outer);

            // The panel whose middle is farthest beyond the outer door along the
            // outward axis; one less than 0.3 beyond it is not outside.
            AirlockButtonPanel best = null;
            // Panels are compared by the distance of their middle along outward from the outer
            // door. For example, with panels at −0.8 (inside), 0.2 and 0.5, only the one at 0.5
            // beats the starting 0.3, so that one is returned.
            float bestDistance = 0.3f;
            foreach (var panel in airlock.ButtonPanels)
            {
                if (panel == null) continue;
                float distance = Vector3.Dot(BoundsOf(panel).center - outerPoint, outward);
                if (distance <= bestDistance) continue;
                bestDistance = distance;
                best = panel;
            }
            return best;
        }

        // Where the hacking terminal rests against a panel: its outward face, centred
        // on it, turned so the terminal's own screen faces out.
        static void PanelPose(AirlockButtonPanel panel, Vector3 outward, out Vector3 point, out Quaternion rotation)
        {
            var bounds = BoundsOf(panel);
            var extents = bounds.extents;
            // The distance from the bounds' centre to its face along outward: for an axis-aligned
            // box, the sum of each |outward component| times the matching half-extent. With
            // outward (0,0,1) and extents (0.2,0.3,0.05) this is 0.05, so the terminal sits 0.06
            // out from the centre, 0.01 clear of the face.
            float towards = Mathf.Abs(outward.x) * extents.x + Mathf.Abs(outward.y) * extents.y + Mathf.Abs(outward.z) * extents.z;
            point = bounds.center + outward * (towards + 0.01f);
            var ship = FleetShips.OwnerOf(panel);
            // LookRotation turns the terminal's forward outward, keeping the ship's up as up, or
            // world up when there is no ship.
            rotation = Quaternion.LookRotation(outward,
                ship != null ? ship.transform.up : Vector3.up);
        }

        // ---- the cockpit --------------------------------------------------------
        //
        // A ship's cockpit is the room its helm is in.

        public static Room CockpitRoom(PlayerControlledShip ship)
        {
            if (ship == null) return null;
            Room found;
            // The result is cached per ship instance, null included, so the search and its log
            // line run once for each ship.
            if (CockpitRooms.TryGetValue(ship.GetInstanceID(), out found)) return found;
            found = null;
            try
            {
                var helm = ship.GetModule<Helm>();
                var rooms = ship.Hull != null ? ship.Hull.RoomCollection : null;
                if (helm != null && rooms != null)
                    foreach (var room in rooms.Rooms)
                    {
                        if (room == null) continue;
                        Vector3 hit = Vector3.zero;
                        // The cockpit is the first room touched by a sphere of radius 0.5 placed
                        // half a unit above the helm along the ship's up.
                        if (rooms.RoomSphereIntersect(room, helm.transform.position + ship.transform.up * 0.5f, 0.5f, ref hit))
                        {
                            found = room;
                            break;
                        }
                    }
            }
            catch (Exception e) { Log.Failure("Finding a ship's cockpit", e); }

            // Cached even when there is not one, for this ship's life (a bad hull can
            // throw on every frame otherwise).
            CockpitRooms[ship.GetInstanceID()] = found;
            // The door count is only used in the log line.
            int doors = 0;
            if (found != null)
                foreach (var door in ship.GetComponentsInChildren<AbstractDoor>(true))
                    if (IsCockpitDoor(door, found)) doors++;
            Log.Info("PvP: " + FleetShips.Describe(ship) + "'s cockpit is " +
                     (found != null ? found.name + " (" + doors + " door(s) into it)" : "not found") + ".");
            return found;
        }

        // A door belongs to a cockpit when its portal links it to that room.
        static bool IsCockpitDoor(AbstractDoor door, Room cockpit)
        {
            // Any door whose portal lists the cockpit among its room connections counts, whichever
            // side of the portal the door is on.
            return door != null && cockpit != null && door.Portal != null &&
                   door.Portal.RoomConnections != null && door.Portal.RoomConnections.Contains(cockpit);
        }

        public static bool IsCockpitDoor(AbstractDoor door)
        {
            // On the first call for a ship this finds and caches its cockpit. A door with no
            // owner, or whose owner has no cockpit found, is never a cockpit door.
            return door != null && IsCockpitDoor(door, CockpitRoom(FleetShips.OwnerOf(door)));
        }

        // ---- access ---------------------------------------------------------

        // Whether a team may open and close a ship's doors from outside.
        public static bool HasAccess(int team, PlayerControlledShip ship)
        {
            // With no team (a negative value), no ship or no entries at all, this returns false
            // before reading the network clock.
            if (team < 0 || ship == null || Entries.Count == 0) return false;
            int view = FleetShips.ViewId(ship);
            // Deadlines are compared with the shared PhotonNetwork.Time. An Access entry past its
            // Until grants nothing, even before the host's Tick removes it.
            double now = PhotonNetwork.Time;
            foreach (var entry in Entries.Values)
                if (entry.State == State.Access && entry.Ship == view && entry.Team == team && now < entry.Until)
                    return true;
            return false;
        }

        public static bool LocalHasAccess(PlayerControlledShip ship)
        {
            // Reads the room first so the answer reflects the latest property; ReadRoom returns at
            // once when nothing has changed.
            ReadRoom();
            return HasAccess(FleetShips.TeamOfActor(FleetShips.LocalActor), ship);
        }

        // ---- who writes ---------------------------------------------------------

        // Whether this client wrote the room's hacks last and is still the master
        // client of that same room.  Anything else reads the room first.
        static bool HostHasLatest()
        {
            if (!_hostWrote) return false;
            var room = PhotonNetwork.CurrentRoom;
            var master = PhotonNetwork.MasterClient;
            // Every part must still match: a current room, this client as master, the same actor
            // number that wrote, and the same room name. A host migration or a new room fails one
            // of these.
            if (room != null && PhotonNetwork.IsMasterClient && master != null &&
                master.ActorNumber == _hostActor && room.Name == _hostRoom)
                return true;
            // Read the room again.
            _hostWrote = false;
            // NotRead makes the next ReadRoom parse the property even if it is null, rather than
            // matching an old reference.
            _roomData = NotRead;
            return false;
        }

        static void ReadRoom()
        {
            // The host that wrote last already has Entries exactly as it wrote them, so it never
            // parses its own data again.
            if (HostHasLatest()) return;
            object data = null;
            var room = PhotonNetwork.CurrentRoom;
            if (room != null && room.CustomProperties != null)
                room.CustomProperties.TryGetValue(RoomKey, out data);
            // The same object as last time means nothing changed, so Entries and the timer clock
            // are left alone. Any new reference, null included, is parsed from scratch.
            if (ReferenceEquals(data, _roomData)) return;
            _roomData = data;
            // Forces the timer text to be rebuilt from the new entries on the next Frame.
            _nextTimers = 0;
            Entries.Clear();
            var list = data as object[];
            if (list == null) return;
            foreach (var entry in list)
            {
                var parsed = Entry.FromData(entry);
                // Entries that fail to parse are skipped, and for a repeated key the later entry
                // is kept.
                if (parsed != null) Entries[parsed.Key] = parsed;
            }
        }

        // Only the HOST owns the clocks: it alone writes them back, and everyone else
        // reads them as they are.
        static void WriteRoom()
        {
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            var list = new List<object>();
            foreach (var entry in Entries.Values) list.Add(entry.ToData());
            // An empty list is written as null, which ReadRoom parses into no entries.
            object data = list.Count > 0 ? (object)list.ToArray() : null;
            var room = PhotonNetwork.CurrentRoom;
            var properties = new Hashtable();
            properties.Add(RoomKey, data);
            // The whole list is written under one key every time, so any change, however small,
            // sends every entry again.
            room.SetCustomProperties(properties);
            // Recorded so HostHasLatest can later tell whether this client is still the same
            // master in the same room.
            _roomData = data;
            _hostWrote = true;
            _hostRoom = PhotonNetwork.CurrentRoom.Name;
            _hostActor = FleetShips.LocalActor;
            _nextTimers = 0;   // the timer panel carries clocks made from the new list
        }

        // ---- lifecycle ----------------------------------------------------------

        public static void ResetRoom()
        {
            // Wipes the shared entries and every per-ship cache, so no answer keyed by an old
            // instance id survives into the next room.
            Entries.Clear();
            AirlocksByShip.Clear();
            OutsideByAirlock.Clear();
            CockpitRooms.Clear();
            _roomData = NotRead;
            _glow = null;
            _nextTimers = 0;
            // On the host this writes null, meaning an empty list, to the room. On other clients
            // WriteRoom returns at once, and the next ReadRoom parses again because of NotRead.
            WriteRoom();
        }

        // Host <- client: I am plugging my hacking terminal in here.
        static void OnPlug(int sender, object[] data)
        {
            // Only the master client handles plug requests, and only while the feature is active.
            if (!PhotonNetwork.IsMasterClient || !Active) return;
            ReadRoom();
            // -1 is the fallback given for each value; a -1 ship or index finds no airlock, so the
            // request fails the first check.
            int terminalView = Net.Get<int>(data, 0, -1);
            int shipView = Net.Get<int>(data, 1, -1);
            int index = Net.Get<int>(data, 2, -1);
            Airlock airlock = AirlockAt(shipView, index);
            PlayerControlledShip ship = ShipOfView(shipView);
            Vector3 outward = Vector3.forward;
            AirlockButtonPanel panel = airlock != null ? OutsidePanel(airlock, out outward) : null;
            PhotonView photonView = PhotonView.Find(terminalView);
            CarryableObject terminal = photonView != null ? photonView.GetComponent<CarryableObject>() : null;
            string error = null;
            // The checks run in order, and only the first failure is sent back to the sender: the
            // airlock, the ship being an enemy's, the airlock being free, a terminal owned by the
            // sender, and then a distance of 5 or less to the panel's middle.
            if (airlock == null || ship == null || panel == null) error = "That airlock can't be hacked.";
            else if (!PvpBoarding.IsEnemyOf(sender, ship)) error = "That's your own ship's airlock.";
            else if (Entries.ContainsKey(KeyOf(shipView, index))) error = "That airlock is being hacked already, or is hacked.";
            else if (!HackTerminal.Is(terminal) || photonView.OwnerActorNr != sender) error = "You need to be holding a hacking terminal.";
            else if (!Near(sender, panel, 5)) error = "Get closer to the airlock's outside panel.";
            if (error != null)
            {
                Net.ToActor(sender, Msg.Notice, new object[] { error });
                return;
            }
            Vector3 point;
            Quaternion rotation;
            // The pose is worked out once on the host and stored in the ship's local space, so
            // every client places the model the same way by parenting it to the ship.
            PanelPose(panel, outward, out point, out rotation);
            // Until is the host's network time plus 60 seconds of hacking; Tick turns the entry
            // into access once that time passes.
            Entries[KeyOf(shipView, index)] = new Entry
            {
                Ship = shipView,
                Index = index,
                State = State.Hacking,
                Until = PhotonNetwork.Time + 60,
                Actor = sender,
                Team = FleetShips.TeamOfActor(sender),
                Position = ship.transform.InverseTransformPoint(point),
                Rotation = Quaternion.Inverse(ship.transform.rotation) * rotation
            };
            // Written to the room at once, so every client shows the model and the timers.
            WriteRoom();
            // Only the sender is told; OnTaken on the sender's client consumes the held terminal.
            Net.ToActor(sender, Msg.HackTaken, new object[] { terminalView });
            Log.Info("PvP: " + NameOf(sender) + " started hacking an airlock of " + FleetShips.Describe(ship) + ".");
            Notice.ShowAll(NameOf(sender) + " (" + PvpTeams.TeamName(FleetShips.TeamOfActor(sender)) + ") is hacking " + FleetShips.Describe(ship) + "'s airlock: one minute to pull the terminal out!");
        }

        // Client <- host: that terminal is plugged in and consumed.
        static void OnTaken(int sender, object[] data)
        {
            // Handled only when Net.FromHost accepts the sender.
            if (!Net.FromHost(sender)) return;
            PhotonView photonView = PhotonView.Find(Net.Get<int>(data, 0, -1));
            CarryableObject terminal = photonView != null ? photonView.GetComponent<CarryableObject>() : null;
            // Only a hacking terminal is consumed; a view id of -1, or any other object, leaves
            // nothing to consume.
            if (HackTerminal.Is(terminal))
                HackTerminal.Consume(terminal);
        }

        // Host <- client: pulling the hack out.
        static void OnPull(int sender, object[] data)
        {
            if (!PhotonNetwork.IsMasterClient || !Active) return;
            ReadRoom();
            long key = KeyOf(Net.Get<int>(data, 0, -1), Net.Get<int>(data, 1, -1));
            Entry entry;
            // Only a hack still in progress can be pulled out. One with less than a quarter second
            // left is refused and goes on to Tick's change to access.
            if (!Entries.TryGetValue(key, out entry) || entry.State != State.Hacking || PhotonNetwork.Time > entry.Until - 0.25)
                return;
            Airlock airlock = AirlockAt(entry.Ship, entry.Index);
            PlayerControlledShip ship = ShipOfView(entry.Ship);
            Vector3 outward = Vector3.forward;
            AirlockButtonPanel panel = airlock != null ? OutsidePanel(airlock, out outward) : null;
            // The puller must be battling, on the team that owns the ship's slot, and within 5 of
            // the panel. A failed check returns without any message to the sender, unlike OnPlug.
            if (ship == null || Spectator.WatchState(sender) != Tweaks.WatchState.Battling ||
                FleetShips.TeamOfActor(sender) != FleetShips.TeamOfSlot(FleetShips.Slot(ship)) || !Near(sender, panel, 5f))
                return;
            // Removing the entry ends the hack; each client's ShowModels drops the model once it
            // reads the new property.
            Entries.Remove(key);
            WriteRoom();
            Log.Info("PvP: " + NameOf(sender) + " pulled a hacking terminal out of " + FleetShips.Describe(ship) + "'s airlock.");
            Notice.ShowAll(NameOf(sender) + " pulled the hacking terminal out of " + FleetShips.Describe(ship) + "'s airlock.");
        }

        // Whether `actor` is within `reach` of the middle of `target`.
        static bool Near(int actor, Component target, float reach)
        {
            if (target == null) return false;
            var character = FleetShips.CharacterOf(actor);
            // Measured from the character's position to the middle of the target's renderer
            // bounds; an actor with no character is never near.
            return character != null && Vector3.Distance(character.transform.position, BoundsOf(target).center) <= reach;
        }

        static string NameOf(int actor)
        {
            var player = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(actor) : null;
            // A missing player or an empty nickname reads as "A player".
            return player != null && !string.IsNullOrEmpty(player.NickName) ? player.NickName : "A player";
        }

        // ---- the clocks ---------------------------------------------------------

        public static void Tick()
        {
            // Host only: clients never advance the clocks, they only read what the host wrote.
            if (!PhotonNetwork.IsMasterClient || !Active) return;
            try
            {
                ReadRoom();
                if (Entries.Count == 0) return;
                bool changed = false;
                double now = PhotonNetwork.Time;
                // Iterates over a copy, because entries are removed from the dictionary inside the
                // loop.
                foreach (var entry in new List<Entry>(Entries.Values))
                {
                    var ship = ShipOfView(entry.Ship);
                    // An entry whose ship or airlock has gone is dropped without any notice.
                    if (ship == null || AirlockAt(entry.Ship, entry.Index) == null)
                    {
                        Entries.Remove(entry.Key);
                        changed = true;
                    }
                    else if (now >= entry.Until)
                    {
                        // A hack that reaches its deadline becomes access with a fresh five
                        // minutes counted from now, not from the old deadline. Access that reaches
                        // its deadline is removed.
                        if (entry.State == State.Hacking)
                        {
                            entry.State = State.Access;
                            entry.Until = now + AccessSeconds;
                            Log.Info("PvP: " + PvpTeams.TeamName(entry.Team) + " hacked an airlock of " + FleetShips.Describe(ship) + ".");
                            Notice.ShowAll(PvpTeams.TeamName(entry.Team) + " hacked " + FleetShips.Describe(ship) + "'s airlock: " +
                                           PvpTeams.TeamName(entry.Team) + " can open its doors for five minutes!");
                        }
                        else
                        {
                            Entries.Remove(entry.Key);
                            Notice.ShowAll(PvpTeams.TeamName(entry.Team) + "'s door access to " + FleetShips.Describe(ship) + " is over.");
                        }
                        changed = true;
                    }
                }
                // One write for all of this tick's changes, and none when nothing changed.
                if (changed) WriteRoom();
            }
            catch (Exception e) { Log.Failure("Running hacks", e); }
        }

        // ---- models -------------------------------------------------------------

        // A plugged-in hacking terminal is visible to EVERYONE in the battle: the
        // crew being hacked sees one plugged into its airlock too, not only the hacker.
        static void ShowModels()
        {
            // First pass: destroy the models of entries that are gone or no longer hacking. Their
            // keys are gathered and removed afterwards, because Models cannot change while it is
            // being enumerated.
            List<long> remove = null;
            foreach (var pair in Models)
            {
                Entry entry;
                bool keep = Entries.TryGetValue(pair.Key, out entry) && entry.State == State.Hacking;
                if (!keep)
                {
                    DestroyModel(pair.Value);
                    (remove = remove ?? new List<long>()).Add(pair.Key);
                }
            }
            if (remove != null) foreach (var key in remove) Models.Remove(key);

            foreach (var entry in Entries.Values)
            {
                if (entry.State != State.Hacking) continue;
                Shown shown;
                // A model is built when none is kept or the kept one was destroyed, so a model
                // lost along with its ship's object is built again once the ship is found.
                if (!Models.TryGetValue(entry.Key, out shown) || shown.Model == null)
                {
                    var ship = ShipOfView(entry.Ship);
                    if (ship == null) continue;
                    shown = new Shown { Model = HackTerminal.BuildModel() };
                    // Parented to the ship's own object, so it moves with the ship.
                    shown.Model.transform.SetParent(ship.transform, false);
                    // Entry.Position and Rotation are already in the ship's local space, so
                    // setting local values after parenting with worldPositionStays false puts the
                    // model where the host placed it.
                    shown.Model.transform.localPosition = entry.Position;
                    shown.Model.transform.localRotation = entry.Rotation;
                    var materials = new List<Material>();
                    // Renderer.materials returns material instances for each renderer, which is
                    // why DestroyModel destroys them as well.
                    foreach (var render in shown.Model.GetComponentsInChildren<Renderer>()) materials.AddRange(render.materials);
                    shown.Materials = materials.ToArray();
                    Models[entry.Key] = shown;
                    // The warning fires only when the model is built here, so once per hack on
                    // each client. The crew of the hacked ship gets the pull-it-out message; a
                    // player for whom that ship is not an enemy ship gets the general one.
                    if (FleetShips.Slot(ship) == FleetShips.CrewSlot(FleetShips.LocalActor))
                        BigWarning("THE ENEMY IS HACKING OUR AIRLOCK! PULL THEIR TERMINAL OUT OF THE OUTSIDE PANEL");
                    else if (!PvpBoarding.IsEnemyShip(ship))
                        BigWarning("THE ENEMY IS HACKING " + FleetShips.Describe(ship) + "'S AIRLOCK!");
                }
                // Blinks by Time.time: lit while the fractional part is under 0.5, so half a
                // second on and half a second off.
                SetGlow(shown, Mathf.Repeat(Time.time, 1) < 0.5f);
            }
        }

        static Color Glow
        {
            get {
                // An HDR colour: the light cyan multiplied by 6 gives channels of 1.2, 5.4 and 6,
                // above the usual 0 to 1 range.
                if (_glow == null)
                    _glow = new Color(0.2f, 0.9f, 1f) * 6f;
                return _glow.Value;
            }
        }

        static void SetGlow(Shown shown, bool lit)
        {
            if (shown.Materials == null) return;
            var colour = lit ? Glow : Color.black;
            foreach (var material in shown.Materials)
                if (material != null && material.HasProperty("_EmissiveColor"))
                    material.SetColor("_EmissiveColor", colour);
        }

        static void DestroyModel(Shown shown)
        {
            // The material instances are destroyed along with the model, because destroying the
            // GameObject does not destroy instanced materials.
            if (shown.Materials != null) foreach (var m in shown.Materials) if (m != null) UnityEngine.Object.Destroy(m);
            if (shown.Model != null) UnityEngine.Object.Destroy(shown.Model);
        }

        static void ClearModels()
        {
            foreach (var shown in Models.Values) DestroyModel(shown);
            Models.Clear();
        }

        // The game's own big warning; a plain notice when its view event bus fails.
        static void BigWarning(string text)
        {
            try
            {
                // Any exception from the game's bus is caught here, so a warning never stops
                // ShowModels' loop.
                if (CG.Client.ViewEventBus.Instance != null)
                    CG.Client.ViewEventBus.Instance.OnWarningMessage.Publish(text, (Sprite)null, 4000);
            }
            catch { Notice.Show(text); }
        }

        // ---- per frame ----------------------------------------------------------

        public static void Frame()
        {
            HostHasLatest();   // drops a host clock that lost the host's status, even while the battle is over
            if (!Active)
            {
                // While inactive, the models, the timer panel, the hack hint and Busy are all
                // cleared every frame, so nothing carries over into the next battle.
                if (Models.Count > 0) ClearModels();
                // A team's timer panel must never outlive the battle it is about.
                ShowTimers(null);
                _nextTimers = 0;
                ActionHint.Set("hack", 10, null);
                Busy = false;
                return;
            }
            try
            {
                // The order matters: entries are read first, models are built from them, the timer
                // text uses them, and FindStep in HandleInput looks for the models that ShowModels
                // has just made.
                ReadRoom();
                ShowModels();
                // Rebuilt at most four times a second (TimerSeconds is 0.25), because the clocks
                // it shows change only by whole seconds.
                if (Time.unscaledTime >= _nextTimers)
                {
                    _timerText = TimerText();
                    _nextTimers = Time.unscaledTime + TimerSeconds;
                }
                // Called every frame, so a null text hides the panel as soon as no clock applies.
                ShowTimers(_timerText);
                HandleInput();
                KeepOutOfCockpit();
            }
            catch (Exception e) { Log.Failure("Hacking terminals", e); }
        }

        // ---- the trespasser -----------------------------------------------------
        //
        // A local player aboard an enemy ship is kept out of its cockpit: pushed away
        // from the helm at first, then, after a little over a second, put through the
        // best doorway out.
        static float _nextPush;
        /// <summary>
        /// -1 means the player is not in a cockpit; otherwise it holds the unscaled time the stay
        /// began.
        /// </summary>
        static float _inCockpitSince = -1;
        /// <summary>
        /// Starts far in the past, so the first warning shows at once.
        /// </summary>
        static float _lastCockpitWarning = -100;

        // A point just past one of the cockpit's doorways, in the room beyond.  The
        // doorway nearest `from` wins, and a point checked to be in the next room
        // beats any that is not.
        static bool CockpitExit(PlayerControlledShip ship, Room cockpit, Vector3 from, out Vector3 exit)
        {
            exit = Vector3.zero;
            var rooms = ship.Hull != null ? ship.Hull.RoomCollection : null;
            if (rooms == null || cockpit.PortalConnections == null) return false;
            Vector3 cockpitMiddle;
            // When the room has no usable middle, the cockpit's middle falls back to the helm, and
            // then to the room's own transform.
            if (!RoomMiddle(cockpit, out cockpitMiddle))
            {
                var helm = ship.GetModule<Helm>();
                cockpitMiddle = helm != null ? helm.transform.position : cockpit.transform.position;
            }

            float bestDistance = float.MaxValue;
            string how = null;
            foreach (var portal in cockpit.PortalConnections)
            {
                if (portal == null || portal.RoomConnections == null) continue;
                // The distance from the player to the portal decides between doorways.
                float toPortal = Vector3.Distance(from, portal.transform.position);
                foreach (var other in portal.RoomConnections)
                {
                    if (other == null || other == cockpit || other.InSpace) continue;
                    Vector3 point;
                    string psHow;
                    bool inside;
                    if (!PastDoorway(rooms, cockpit, other, portal, cockpitMiddle, ship.transform.up, out point, out psHow, out inside)) continue;
                    // A point not checked to be in the next room only counts where
                    // there is no better one.
                    float score = inside ? toPortal : toPortal + 1000;
                    // For example, a checked exit 8 away scores 8 and beats an unchecked one 2
                    // away, which scores 1002; between two checked exits, the nearer portal wins.
                    if (score >= bestDistance) continue;
                    bestDistance = score; exit = point; how = psHow;
                }
            }
            // No doorway gave any point, so the player is left where they are.
            if (how == null) return false;
            Log.InfoOnce("cockpit exit " + how, "PvP: an enemy is put out of a cockpit " + how + ".");
            return true;
        }

        // A point a metre and a half from a portal, flat along the ship's deck, that
        // is in the room past the portal and clear of the cockpit.  Three aims are
        // tried in turn: away from the cockpit's middle, toward the next room's point
        // at the doorway, toward the next room's middle.  When none is checked to be
        // in the next room, the first one that could be aimed is given.
        static bool PastDoorway(RoomCollection rooms, Room cockpit, Room other, RoomPortal portal, Vector3 middle, Vector3 up,
                                out Vector3 point, out string how, out bool inside)
        {
            Vector3 at = portal.transform.position;
            Vector3 point2;
            // PortalConnectionPoints holds the next room's point for this portal in the portal's
            // local space; here it becomes an offset from the portal.
            Vector3 past = other.PortalConnectionPoints != null && other.PortalConnectionPoints.TryGetValue(portal, out point2)
                ? portal.transform.TransformPoint(point2) - at : Vector3.zero;
            // A connection point farther off than the portal reaches is not used.
            if (past.magnitude > portal.RoomConnectRadius + 0.5f) past = Vector3.zero;
            Vector3 otherMiddle;
            // Zero when the next room has no usable middle; the loop below skips a zero aim.
            Vector3 toOther = RoomMiddle(other, out otherMiddle) ? otherMiddle - at : Vector3.zero;

            var aims = new[] { at - middle, past, toOther };
            var words = new[]
            {
                "away from the cockpit's middle", "toward the next room's point at the doorway",
                "toward the next room's middle"
            };
            point = at;
            how = null;
            inside = false;
            for (int i = 0; i < aims.Length; i++)
            {
                var flat = Vector3.ProjectOnPlane(aims[i], up);
                // An aim that is zero, or points almost straight up or down, is shorter than 0.1
                // on the deck plane and is skipped.
                if (flat.sqrMagnitude < 0.01f) continue;
                // The candidate lies 1.5 from the portal along the flattened aim.
                var candidate = at + flat.normalized * 1.5f;
                Vector3 hit = Vector3.zero;
                // A candidate counts as inside when a sphere of 0.3 there touches the next room
                // and a sphere of 0.1 touches no part of the cockpit. The first aim that passes is
                // returned.
                if (rooms.RoomSphereIntersect(other, candidate, 0.3f, ref hit) &&
                    !rooms.RoomSphereIntersect(cockpit, candidate, 0.1f, ref hit))
                {
                    point = candidate;
                    how = words[i];
                    inside = true;
                    return true;
                }
                // Otherwise the first aim that could be made is kept as an unchecked fallback; a
                // later aim replaces it only by passing the check.
                if (how == null) { point = candidate; how = words[i] + " (not checked to be in the next room)"; }
            }
            // False only when all three aims were too short to use.
            return how != null;
        }

        // A room's middle: its collider's bounds, or for a box room its own centre.
        static bool RoomMiddle(Room room, out Vector3 middle)
        {
            middle = room.transform.position;
            var collider = room.GetComponent<Collider>();
            if (collider != null)
            {
                var bounds = collider.bounds;
                // A collider whose bounds are almost zero in size does not count.
                if (bounds.size.sqrMagnitude > 0.01f) { middle = bounds.center; return true; }
            }
            // Without a usable collider, only a box room has a centre to offer; any other room
            // returns false with the transform position.
            if (room.ColliderType != ColliderType.Box) return false;
            middle = room.transform.TransformPoint(room.Center);
            return true;
        }

        static void KeepOutOfCockpit()
        {
            // Checked ten times a second rather than every frame.
            if (Time.unscaledTime < _nextPush) return;
            _nextPush = Time.unscaledTime + 0.1f;
            var local = CG.Game.Player.LocalPlayer.Instance;
            // A dead or absent player is never pushed.
            var ship = local != null && !local.IsDead ? FleetShips.AboardShip(local) : null;
            var cockpit = PvpBoarding.IsEnemyShip(ship) ? CockpitRoom(ship) : null;
            var rooms = ship != null && ship.Hull != null ? ship.Hull.RoomCollection : null;
            Vector3 hit = Vector3.zero;
            // Tested with a sphere of 0.3 placed one unit along the player's up from their
            // position. Leaving the cockpit, or any missing piece, resets the stay clock.
            if (cockpit == null || rooms == null || !rooms.RoomSphereIntersect(cockpit, local.transform.position + local.transform.up, 0.3f, ref hit))
            {
                _inCockpitSince = -1;
                return;
            }
            if (_inCockpitSince < 0) _inCockpitSince = Time.unscaledTime;
            // Away from the helm, along the deck.
            var helm = ship.GetModule<Helm>();
            // Flattened onto the deck plane, so the push never lifts or sinks the player; with no
            // helm, the ship's origin is used instead.
            Vector3 away = Vector3.ProjectOnPlane(
                local.transform.position - (helm != null ? helm.transform.position : ship.transform.position),
                ship.transform.up);
            // A player standing right on the helm's vertical line has no direction away, so the
            // push goes backwards from where they face.
            if (away.sqrMagnitude < 0.01f) away = -local.transform.forward;
            try
            {
                // After more than 1.2 s inside, the player is moved to the exit. The clock
                // restarts even when no exit is found, so another 1.2 s of pushing follows.
                if (Time.unscaledTime - _inCockpitSince > 1.2f)
                {
                    Vector3 exit;
                    if (CockpitExit(ship, cockpit, local.transform.position, out exit))
                        local.Locomotion.SetPositionAndRotation(exit, local.transform.rotation, true, true);
                    _inCockpitSince = -1;
                }
                else if (local.Character != null) local.Character.AddForce(away.normalized * 0.5f, 1, true);
            }
            catch (Exception e) { Log.Failure("Keeping an enemy out of the cockpit", e); }

            // At most one warning every 3 s while the player stays inside.
            if (Time.unscaledTime - _lastCockpitWarning > 3)
            {
                _lastCockpitWarning = Time.unscaledTime;
                // The game's own quick warning; its view event bus may not be there.
                try
                {
                    if (CG.Client.ViewEventBus.Instance != null)
                        CG.Client.ViewEventBus.Instance.OnShowQuickWarning.Publish(
                            "ENEMY COCKPIT: YOU CAN'T GO IN HERE");
                }
                catch { }
            }
        }

        // ---- input ----------------------------------------------------------

        static float _nextRequest;
        /// <summary>
        /// Set once a request has been sent: the fire button must be let go before another hold can
        /// start.
        /// </summary>
        static bool  _needRelease;
        /// <summary>
        /// What is being held for, on which target and since when; any change of step or target
        /// restarts the hold.
        /// </summary>
        static Step  _holding;
        static long  _holdTarget;
        static float _holdStart;

        enum Step : byte { None, Plug, Pull }

        // The hint for an airlock that is being hacked or already hacked: which, and
        // how long is left on its clock.
        static string TakenText(Entry entry)
        {
            // Whole seconds left, rounded up and never below 0; 12.3 s left shows as 13.
            int seconds = Mathf.Max(0, Mathf.CeilToInt((float)(entry.Until - PhotonNetwork.Time)));
            // The string is rebuilt only when the airlock or the whole second changes, not every
            // frame.
            if (_takenText == null || entry.Key != _takenKey || seconds != _takenSeconds)
            {
                _takenKey = entry.Key;
                _takenSeconds = seconds;
                _takenText = (entry.State == State.Hacking ? "AIRLOCK BEING HACKED " : "AIRLOCK ALREADY HACKED ") + Clock(seconds);
            }
            return _takenText;
        }

        static void HandleInput()
        {
            var fire = PvpPunch.Fire();
            long target = 0;
            string taken = null;
            // Nothing is offered unless PvpPunch allows an action right now.
            Step step = PvpPunch.CanPunch() ? FindStep(out target, out taken) : Step.None;
            Busy = step != Step.None;
            // Holding fire while LocalStanceUp is true does not count as holding.
            bool holding = fire != null && fire.IsPressed() && !PvpPunch.LocalStanceUp;

            // Whatever the finger started on never counts for anything that begins
            // before it is let go of.
            if (!holding) _needRelease = false;
            // With nothing to act on, the hold is dropped and the hint shows the taken airlock's
            // clock, or nothing.
            if (step == Step.None)
            {
                _holding = Step.None;
                ActionHint.Set("hack", 10, taken);
                return;
            }
            // Let go, still blocked since the last request, a new step or a new target: the hold
            // restarts from now, and it counts only while the button is down and free.
            if (!holding || _needRelease || step != _holding || target != _holdTarget)
            {
                _holding = holding && !_needRelease ? step : Step.None;
                _holdTarget = target;
                _holdStart = Time.unscaledTime;
            }
            float need = step == Step.Plug ? PlugHold : PullHold;
            // For example, holding on a panel for 0.75 s of the 1.5 s plug gives 0.5 and shows
            // 50%; a pull needs 3 s.
            float progress = _holding == step ? Mathf.Clamp01((Time.unscaledTime - _holdStart) / need) : 0;
            ActionHint.Set("hack", 10, "HOLD " + PvpPunch.FireName(fire) + "  " + (step == Step.Plug
                ? "PLUG IN THE HACKING TERMINAL" : "PULL OUT THE ENEMY TERMINAL") +
                (progress > 0 ? "  " + Mathf.RoundToInt(progress * 100) + "%" : ""));

            // Even at full progress, the request waits for the 1 s cooldown since the last one.
            if (progress < 1 || Time.unscaledTime < _nextRequest) return;
            _needRelease = true;
            _holding = Step.None;
            _nextRequest = Time.unscaledTime + 1;
            // Unpacks the key made by KeyOf back into the view id and the airlock index.
            int ship = (int)(target >> 8);
            int index = (int)(target & 0xff);
            if (step == Step.Plug)
            {
                // The terminal's view id is sent so the host can check that the sender owns it.
                var held = HackTerminal.LocalHeld;
                if (held != null && held.photonView != null)
                    Net.ToHost(Msg.HackPlug, held.photonView.ViewID, ship, index);
            }
            else Net.ToHost(Msg.HackPull, ship, index);
        }

        // What the local player is looking at that is worth acting on: an enemy
        // terminal plugged into one of the team's own airlocks, to pull out, or an
        // enemy airlock's outside panel, to plug a held terminal into.  Pulling out
        // is looked for first.
        static Step FindStep(out long target, out string taken)
        {
            target = 0;
            taken = null;
            var local = CG.Game.Player.LocalPlayer.Instance;
            Vector3 eye, aim;
            if (local == null || !Aim.Get(out eye, out aim)) return Step.None;
            int team = FleetShips.TeamOfActor(FleetShips.LocalActor);
            // A player without a team, or not battling, is offered nothing.
            if (team < 0 || Spectator.WatchState(FleetShips.LocalActor) != Tweaks.WatchState.Battling) return Step.None;

            // With empty hands, or holding a hacking terminal or anything else that
            // is not usable, an enemy terminal can be pulled out.
            var held = local.Payload;
            if (held == null || !(held is CG.Ship.Object.InteractiveCarryable) || HackTerminal.Is(held))
            {
                foreach (var pair in Models)
                {
                    // Models exist only for hacks in progress, and ShowModels has just brought
                    // them up to date.
                    if (pair.Value.Model == null) continue;
                    Entry entry;
                    if (!Entries.TryGetValue(pair.Key, out entry)) continue;
                    var owner = ShipOfView(entry.Ship);
                    int slot = FleetShips.Slot(owner);
                    // Only models on ships of the local player's team count; a ship without a slot
                    // is skipped.
                    if (slot < 0 || FleetShips.TeamOfSlot(slot) != team) continue;
                    // The first model in sight wins, not the nearest.
                    if (!InSight(eye, aim, pair.Value.Model.transform.position)) continue;
                    target = pair.Key;
                    return Step.Pull;
                }
            }
            // Plugging in needs a hacking terminal in hand.
            if (!HackTerminal.Is(held)) return Step.None;

            // The best angle so far starts at AimAngle, so only panels within 16 degrees of the
            // aim are considered.
            float best = AimAngle;
            foreach (var ship in FleetShips.All)
            {
                // Ships whose rooms are more than 30 from the eye are skipped before their
                // airlocks are looked at.
                if (!PvpBoarding.IsEnemyShip(ship) || FarFrom(ship, eye)) continue;
                var airlocks = AirlocksOf(ship);
                int view = FleetShips.ViewId(ship);
                FindPanel(airlocks, view, eye, aim, ref best, ref target);
            }
            if (target == 0) return Step.None;
            // An airlock already being hacked, or hacked, only shows how long is left.
            Entry existing;
            // A free airlock becomes the plug target. A taken one only fills the hint text, and
            // the target is cleared so nothing is held for.
            if (!Entries.TryGetValue(target, out existing)) return Step.Plug;
            taken = TakenText(existing);
            target = 0;
            return Step.None;
        }

        // The outside panel closest to the view's aim, on any of these airlocks: its
        // middle within three metres and in plain sight.
        static void FindPanel(Airlock[] airlocks, int view, Vector3 eye, Vector3 aim, ref float bestAngle, ref long target)
        {
            for (int i = 0; i < airlocks.Length; i++)
            {
                var outside = OutsideOf(airlocks[i]);
                if (outside == null || outside.Panel == null) continue;
                var panel = outside.Panel;
                Vector3 middle = panel.transform.TransformPoint(outside.Middle);
                Vector3 to = middle - eye;
                // Only panels within 3 of the eye are considered.
                if (to.magnitude > 3) continue;
                float angle = Vector3.Angle(aim, to);
                if (angle >= bestAngle) continue;
                // The line stops 0.25 short of the panel's middle, so the panel's own surface does
                // not block it; trigger colliders are ignored.
                if (Physics.Linecast(eye, middle - to.normalized * 0.25f, SightMask, QueryTriggerInteraction.Ignore)) continue;
                bestAngle = angle;
                target = KeyOf(view, i);
            }
        }

        // Whether `point` is more than `NearShip` from a ship's rooms, in their own
        // space.  A ship without rooms, or with empty bounds, is never far.
        static bool FarFrom(PlayerControlledShip ship, Vector3 point)
        {
            var rooms = ship.Hull != null ? ship.Hull.RoomCollection : null;
            if (rooms == null) return false;
            var bounds = rooms.Bounds;
            var size = bounds.size;
            // A bounds box that is flat or empty cannot be measured, so such a ship is always
            // looked at.
            if (size.x <= 0 || size.y <= 0 || size.z <= 0) return false;
            // The point is turned into the rooms' local space, where Bounds is expressed. 30f *
            // 30f is NearShip squared, compared with the squared distance.
            return bounds.SqrDistance(rooms.transform.InverseTransformPoint(point)) > 30f * 30f;
        }

        static bool InSight(Vector3 eye, Vector3 aim, Vector3 point)
        {
            var to = point - eye;
            float distance = to.magnitude;
            // Within 1 of the eye, the allowed angle doubles to 32 degrees; beyond Reach, nothing
            // counts.
            if (distance > Reach || Vector3.Angle(aim, to) > (distance < 1 ? 32f : AimAngle)) return false;
            // The line stops 0.15 short of the point, so anything right at the point does not
            // count as blocking.
            return !Physics.Linecast(eye, point - to.normalized * 0.15f, SightMask, QueryTriggerInteraction.Ignore);
        }

        // The clocks this team cares about, one line each: its own hacks and door
        // access, and the enemy's on this team's ships.
        static string TimerText()
        {
            int team = FleetShips.TeamOfActor(FleetShips.LocalActor);
            if (team < 0 || Entries.Count == 0) return null;
            double now = PhotonNetwork.Time;
            var lines = new List<string>();
            foreach (var entry in Entries.Values)
            {
                double left = entry.Until - now;
                // Clocks that have run out but are still waiting for the host's Tick are not
                // shown.
                if (left <= 0) continue;
                // Entries on ships with no slot are skipped.
                int slot = FleetShips.Slot(ShipOfView(entry.Ship));
                if (slot < 0) continue;
                string ship = FleetSlots.Name(slot, true);
                // theirs means the ship belongs to the local player's team.
                bool theirs = FleetShips.TeamOfSlot(slot) == team;
                if (entry.State == State.Hacking)
                {
                    // Shows the local team's own hacks and access, and the enemy's hacks and
                    // access on the local team's ships; hacks between other teams show nothing.
                    if (entry.Team == team) lines.Add("<color=#BDE7FB>HACKING " + ship + "'S AIRLOCK  " + Clock(left) + "</color>");
                    else if (theirs) lines.Add("<color=#F6AE3C>ENEMY HACKING " + ship + "'S AIRLOCK  " + Clock(left) + "</color>");
                }
                else if (entry.Team == team) lines.Add("<color=#83C886>DOOR ACCESS TO " + ship + "  " + Clock(left) + "</color>");
                else if (theirs) lines.Add("<color=#EC1E24>THE ENEMY CAN OPEN " + ship + "'S DOORS  " + Clock(left) + "</color>");
            }
            // null hides the panel.
            return lines.Count > 0 ? string.Join("\n", lines.ToArray()) : null;
        }

        static void ShowTimers(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                if (_timerLabel != null) _timerLabel.style.display = DisplayStyle.None;
                return;
            }
            // The label is rebuilt when it was never made or is no longer attached to a panel.
            if (_timerLabel == null || _timerLabel.panel == null)
            {
                if (_timerDocument == null) _timerDocument = Ui.CreateOverlay("Void Crew Fleet hack timers", 3900);
                if (_timerDocument == null || _timerDocument.rootVisualElement == null) return;
                var root = _timerDocument.rootVisualElement;
                // PickingMode.Ignore lets pointer events pass through the overlay to the game.
                root.pickingMode = PickingMode.Ignore;
                _timerLabel = Ui.HudLabel("", 20, Color.white);
                _timerLabel.style.position = Position.Absolute;
                _timerLabel.style.left = 0;
                _timerLabel.style.right = 0;
                // The label spans the full width, 9% down from the top, with its text centred.
                _timerLabel.style.top = new Length(9, LengthUnit.Percent);
                _timerLabel.style.unityTextAlign = TextAnchor.UpperCenter;
                root.Add(_timerLabel);
            }
            _timerLabel.text = text;
            _timerLabel.style.display = DisplayStyle.Flex;
        }

        static string Clock(double seconds)
        {
            // Rounded up to whole seconds and never negative: 61.2 s becomes 62 and shows as 1:02,
            // and 0.4 s shows as 0:01.
            int s = Mathf.Max(0, Mathf.CeilToInt((float)seconds));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        // ---- net ----------------------------------------------------------------

        public static void Listen()
        {
            // Registers the host's handlers for plug and pull requests, and the client's handler
            // for a consumed terminal.
            Net.On(Msg.HackPlug, OnPlug);
            Net.On(Msg.HackTaken, OnTaken);
            Net.On(Msg.HackPull, OnPull);
        }

        // Gives a team door access to a ship's first airlock for a while (host only).
        public static string DebugAccess(PlayerControlledShip ship, int team, float seconds)
        {
            if (!PhotonNetwork.IsMasterClient || ship == null) return "not the host, or no ship";
            var airlocks = AirlocksOf(ship);
            if (airlocks.Length == 0) return "the ship has no airlock";
            ReadRoom();
            int view = FleetShips.ViewId(ship);
            // Always uses airlock 0, with no terminal pose, replacing any entry already on that
            // airlock. The access still covers the whole ship, because HasAccess looks only at the
            // ship and the team.
            Entries[KeyOf(view, 0)] = new Entry
            {
                Ship = view,
                Index = 0,
                State = State.Access,
                Until = PhotonNetwork.Time + seconds,
                Actor = PhotonNetwork.LocalPlayer.ActorNumber,
                Team = team,
                Position = Vector3.zero,
                Rotation = Quaternion.identity
            };
            WriteRoom();
            // Counts the airlocks that have an outside panel, for the report; the lookup also
            // fills the OutsideOf cache.
            int panels = 0;
            foreach (var airlock in airlocks)
            {
                Vector3 outward;
                if (OutsidePanel(airlock, out outward) != null) panels++;
            }
            return PvpTeams.TeamName(team) + " has door access to " + FleetShips.Describe(ship) + " for " + seconds +
                   " s (" + airlocks.Length + " airlocks, " + panels + " with an outside panel)";
        }
    }
}
