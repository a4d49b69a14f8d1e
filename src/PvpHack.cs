/*
 * Runs the airlock-hacking rule of PvP. A client aims at an enemy airlock's outside panel while
 * holding a terminal and sends a plug request to the host, or aims at a plugged-in terminal on its
 * own ship and sends a pull request. The master checks each request, keeps one Entry per airlock
 * in Entries and publishes them in the room's custom properties. Tick moves an entry from hacking
 * to door access and then removes it as Photon's server clock passes each deadline. Every client
 * reads the properties back into Entries and uses them for the blinking terminal models, the HUD
 * countdowns and HasAccess. Frame runs on every client, while Tick and the message handlers act
 * only on the master; the airlock, outside-panel and cockpit lookups are cached by instance id and
 * dropped when the session changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CG.Client;
using CG.Client.Ship;
using CG.Game.Player;
using CG.Objects;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Ship.Object;
using CG.Space;
using Gameplay.Atmosphere;
using Photon.Pun;
using ToolClasses;
using UI;
using UI.MainHUD;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using ExitGames.Client.Photon;

namespace VoidCrewFleet
{
    // PvP: hacking an enemy's airlock. A player holding a hacking terminal plugs it into the
    // airlock's outside panel by holding the use button. The host checks that the hacker is on the
    // enemy's team, holds the terminal and is near the panel; the terminal is used up, and unless
    // the defenders pull it out within a minute, the hacker's team can open that ship's doors for
    // five minutes.
    //
    // The outside panel is the airlock's button panel beside its outer door (AirlockButtonPanel).
    internal static class PvpHack
    {
        public const string Feature = "PvP hacking terminal";

        /// <summary>
        /// Holds an array of Entry.ToData arrays, or null when there are no hacks; only WriteRoom
        /// sets it and only ReadRoom parses it.
        /// </summary>
        private const string RoomKey = "VCF_Hack";       // master-only room state
        /// <summary>
        /// Holds the view ids of plugged-in terminals as an int array, or null when there are none.
        /// </summary>
        private const string UsedKey = "VCF_HackUsed";   // see UsedTerminals below
        /// <summary>
        /// Used on the client only, by InSight, measured from the eye to the model. The host checks
        /// the larger HostReach with Near instead, from the character's position to the panel's
        /// bounds centre.
        /// </summary>
        private const float Reach = 2.6f;         // how near a plugged-in terminal has to be to pull it out
        private const float HostReach = 5f;       // how near the panel the host wants the player
        private const float PlugHold = 1.5f;      // seconds held to plug a terminal in
        private const float PullHold = 3f;        // seconds held to pull one out
        /// <summary>
        /// In degrees. FindPanel accepts a panel only when it is aimed at more closely than this,
        /// and InSight uses it as its limit beyond 1 m.
        /// </summary>
        private const float AimAngle = 16f;
        /// <summary>
        /// The public second values and the private millisecond values below describe the same two
        /// durations; only HackMs and AccessMs are used with the clock, so the two pairs must be
        /// changed together.
        /// </summary>
        public const float HackSeconds = 60f;
        public const float AccessSeconds = 300f;

        private const int HackMs = 60_000;
        private const int AccessMs = 300_000;
        private const float RemoveSeconds = 3f;  // a plugged-in terminal must go within this long
        private const float NearShip = 30f;      // panels of ships farther than this aren't looked at
        private const float PanelSeconds = 10f;  // how long an airlock's outside panel is remembered for
        /// <summary>
        /// Frame rebuilds the countdown lines at most this often, about four times a second, unless
        /// _nextTimers is reset to 0 to force the next frame.
        /// </summary>
        private const float TimerSeconds = 0.25f;

        // All the hacks in the room, keyed by KeyOf, matching what's on the room properties.
        private static readonly Dictionary<long, Entry> Entries = new Dictionary<long, Entry>();

        // The models shown for the hacks going on: a terminal on the airlock's outside panel, for everyone.
        private static readonly Dictionary<long, Shown> Models = new Dictionary<long, Shown>();

        /// <summary>
        /// The objects last read from or written to the room properties. ReadRoom compares them by
        /// reference, so unchanged properties are never parsed twice.
        /// </summary>
        private static object _roomData;
        private static object _roomUsed;
        /// <summary>
        /// A sentinel that no property value can equal; putting it in _roomData or _roomUsed makes
        /// the next ReadRoom parse both keys again.
        /// </summary>
        private static readonly object NotRead = new object();
        /// <summary>
        /// Set by WriteRoom. While the same actor is still master in the same room, HostHasLatest
        /// lets ReadRoom skip reading back what this client wrote.
        /// </summary>
        private static bool _hostWrote;
        private static string _hostRoom;
        private static int _hostActor = -1;
        /// <summary>
        /// The last GameSessionManager.ActiveSession seen, compared by reference in SyncSession.
        /// </summary>
        private static object _session;

        // Cached lookups: a ship's airlocks, an airlock's outside panel and a ship's cockpit.
        private static readonly Dictionary<int, ShipAirlocks> AirlocksByShip = new Dictionary<int, ShipAirlocks>();
        /// <summary>
        /// Keyed by the airlock's instance id; each record expires after PanelSeconds.
        /// </summary>
        private static readonly Dictionary<int, Outside> OutsideByAirlock = new Dictionary<int, Outside>();
        /// <summary>
        /// Keyed by the ship's instance id. A null result is cached too, so a ship without a found
        /// cockpit is not searched again until ForgetShips runs.
        /// </summary>
        private static readonly Dictionary<int, Room> CockpitRooms = new Dictionary<int, Room>();
        /// <summary>
        /// One hack on one airlock, identified by the ship's view id and the airlock's index in
        /// AirlocksOf. It is Hacking until Until, then Access until a new Until, and is then
        /// removed by RunHacks.
        /// </summary>
        private sealed class Entry
        {
            public int Ship;
            public int Index;
            public State State;
            public int Until;       // when it ends or the access does: Photon's clock, not Time.time
            /// <summary>
            /// The hacker's team from TeamOfActor; both HasAccess and the countdowns compare it
            /// with the local team.
            /// </summary>
            public int Team;
            public Vector3 Position;    // where the terminal sits on the panel,
            public Quaternion Rotation; // in the ship's own space

            /// <summary>
            /// The same key used for Entries and Models, so an entry and its shown model always
            /// pair up.
            /// </summary>
            public long Key { get { return KeyOf(Ship, Index); } }

            /// <summary>
            /// Six items: three ints around a State byte, the team int, and seven floats for the
            /// pose. This is the form FromData reads when it sees no double in the fourth slot.
            /// </summary>
            public object[] ToData()
            {
                return new object[]
                {
                    Ship, Index, (byte) State, Until, Team,
                    new[] { Position.x, Position.y, Position.z, Rotation.x, Rotation.y, Rotation.z, Rotation.w }
                };
            }

            public static Entry FromData(object entry)
            {
                object[] a = entry as object[];
                if (a == null || a.Length < 6) return null;
                // In an array of seven or more items whose fourth item is a double, the team is
                // read from a[5] and the pose from a[6], and a[4] is never read. Otherwise the
                // team comes from a[4] and the pose from a[5].
                bool seconds = a.Length >= 7 && a[3] is double;
                int end = seconds ? 5 : 4;
                float[] p = a[end + 1] as float[];
                // Every type is checked before any cast, so a malformed item gives null, which
                // ReadRoom skips, instead of an exception.
                if (!(a[0] is int) || !(a[1] is int) || !(a[2] is byte)
                    || (!seconds && !(a[3] is int)) || !(a[end] is int) || p == null || p.Length < 7) return null;
                // An older form held the time as seconds in a double; still read, as milliseconds.
                return new Entry
                {
                    Ship = (int) a[0], Index = (int) a[1], State = (State) (byte) a[2],
                    Until = seconds ? (int) (long) Math.Round((double) a[3] * 1000) : (int) a[3], Team = (int) a[end],
                    Position = new Vector3(p[0], p[1], p[2]),
                    Rotation = new Quaternion(p[3], p[4], p[5], p[6]),
                };
            }
        }

        // A ship's airlocks, cached.
        private sealed class ShipAirlocks
        {
            /// <summary>
            /// Kept so the cache can tell, through Unity's null check, that the ship has been
            /// destroyed.
            /// </summary>
            public PlayerControlledShip Ship;
            public Airlock[] Airlocks;
        }

        // An airlock's outside panel: the button panel farthest out past its outer door. Remembered
        // for PanelSeconds.
        private sealed class Outside
        {
            public Airlock Airlock;
            public AirlockButtonPanel Panel;
            /// <summary>
            /// Both are kept in local space, so they stay right as the ship moves and turns.
            /// OutsidePanel and FindPanel turn them back into world space.
            /// </summary>
            public Vector3 Middle;      // the middle of the panel, in the panel's own space
            public Vector3 Outward;     // away from the door, in the airlock's own space
            /// <summary>
            /// Compared with Time.unscaledTime.
            /// </summary>
            public float Until;
        }

        // A shown model and its material copies: Materials are those with an emissive colour, which
        // blink; Lit records which way they were last set.
        private sealed class Shown
        {
            public GameObject Model;
            /// <summary>
            /// Only the materials with _EmissiveColor, which SetGlow switches. AllMaterials holds
            /// every copy taken from the renderers, so DestroyModel can free them all.
            /// </summary>
            public Material[] Materials;
            public Material[] AllMaterials;
            /// <summary>
            /// Null until the first pass, so the first frame of ShowModels always sets the glow.
            /// </summary>
            public bool? Lit;
        }

        // The countdowns among the missions on the player's HUD, built from the game's own mission
        // markup so they look like the rest of it.
        private static UIDocument _timerHud;
        /// <summary>
        /// The document and root the countdown entry was added to. If the HUD hands out a different
        /// one, EnsureTimerEntry builds the entry again.
        /// </summary>
        private static VisualElement _timerHudRoot;
        private static VisualElement _timerEntry;
        private static VisualElement _timerBody;
        /// <summary>
        /// The game's objective row template, or null when it can't be used, in which case
        /// MakeTimerRow builds each row by hand.
        /// </summary>
        private static VisualTreeAsset _objectiveTemplate;
        private static bool _timersShown;
        /// <summary>
        /// EnsureTimerEntry makes at most one build attempt a second.
        /// </summary>
        private static float _nextTimerBuild;
        /// <summary>
        /// Rows are reused across updates. The list only grows, except when the entry is rebuilt,
        /// and rows beyond the current lines are hidden rather than removed.
        /// </summary>
        private static readonly List<TimerRow> TimerRows = new List<TimerRow>();
        private sealed class TimerRow
        {
            public VisualElement Root;
            public Label Name;
            public Label Timer;
            /// <summary>
            /// False until the row is first filled in, so its first write sets both the name and
            /// the timer text.
            /// </summary>
            public bool Written;
            public TimerLine Shown;
        }

        /// <summary>
        /// The byte values are what goes into the room properties; 0 is never used.
        /// </summary>
        private enum State : byte { Hacking = 1, Access = 2 }

        private enum Step : byte { None = 0, Plug = 1, Pull = 2 }

        /// <summary>
        /// Hacking and Access are the local team's own hacks; the Enemy kinds are other teams
        /// acting on the local team's ships.
        /// </summary>
        private enum TimerKind : byte { Hacking, EnemyHacking, Access, EnemyAccess }

        // One countdown line: what it's about, for which ship slot, and the seconds left.
        private struct TimerLine
        {
            public TimerKind Kind;
            public int Slot;
            public int Seconds;
        }
        /// <summary>
        /// The lines last written to the rows. UpdateTimers compares a freshly built TimerLines
        /// with it to skip rewriting the rows.
        /// </summary>
        private static readonly List<TimerLine> ShownTimerLines = new List<TimerLine>();
        private static readonly List<TimerLine> TimerLines = new List<TimerLine>();

        // The text last built by TakenText, and what it was built for.
        private static int _takenSeconds = -1;

        // The mission list's prefabs, for the game's mission markup.
        private static readonly FieldInfo MissionPrefabsField = GameMember.Field(typeof(MissionListUIController), "missionPrefabs");

        // The host's: the entries being gone through, and the used terminals with when to remove them.
        private static readonly List<Entry> TickEntries = new List<Entry>();
        /// <summary>
        /// UsedTerminals and UsedRemoveAt are parallel lists: the same index means the same
        /// terminal, so every add and remove must touch both.
        /// </summary>
        private static readonly List<int> UsedTerminals = new List<int>();
        private static readonly List<float> UsedRemoveAt = new List<float>();

        /// <summary>
        /// Starts far in the past so the first cockpit warning shows at once. _inCockpitSince is -1
        /// while the player is not in an enemy cockpit.
        /// </summary>
        private static float _lastCockpitWarning = -100f;
        private static float _inCockpitSince = -1f;
        private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
        /// <summary>
        /// Built once on first use by Glow, and reset by ResetRoom.
        /// </summary>
        private static Color? _glow;
        /// <summary>
        /// The button label for the hint is looked up again only when the step changes.
        /// </summary>
        private static Step _hintStep;
        private static string _hintKey;
        /// <summary>
        /// The cache for TakenText: the text is rebuilt only when the entry or its whole seconds
        /// change.
        /// </summary>
        private static long _takenKey;
        private static string _takenText;
        /// <summary>
        /// The hold in progress: which step, on which target key, and since when, in unscaled time.
        /// </summary>
        private static Step _holding;
        private static long _holdTarget;
        private static float _holdStart;
        /// <summary>
        /// Set once a request is sent, and cleared only when the button is up. A button still held
        /// after a request therefore starts no new hold.
        /// </summary>
        private static bool _needRelease;
        /// <summary>
        /// Throttles: plug and pull requests go out at most once a second, and cockpit pushes
        /// happen every 0.1 s.
        /// </summary>
        private static float _nextRequest;
        private static float _nextPush;
        private static float _nextTimers;

        /// <summary>
        /// The ship's view id goes in the upper bits and the index's low 8 bits in the bottom byte.
        /// Example: ship 1001, index 2 gives 1001 × 256 + 2 = 256258. HandleInput splits a key back
        /// with &gt;&gt; 8 and &amp; 0xff.
        /// </summary>
        private static long KeyOf(int ship, int index) { return ((long) ship << 8) | (uint) (index & 0xff); }

        // Photon's shared clock, so the countdowns agree (it's in milliseconds).
        private static int Now { get { return PhotonNetwork.ServerTimestamp; } }

        /// <summary>
        /// Positive while the deadline is ahead. C# int subtraction is unchecked, so the difference
        /// stays right even when the server timestamp wraps round.
        /// </summary>
        private static int MsUntil(int time) { return time - Now; }

        /// <summary>
        /// All three must hold. When they don't, Frame clears the models, countdowns and hint, and
        /// Tick and the host handlers do nothing.
        /// </summary>
        public static bool Active { get { return PvpCombat.Active && HackTerminal.Registered && PvpTeams.Locked; } }

        // The ship with this photon view, or null.
        private static PlayerControlledShip ShipOfView(int view)
        {
            // A linear scan over every fleet ship, comparing each one's FleetShips.ViewId with the
            // given id.
            IList<PlayerControlledShip> ships = FleetShips.All;
            for (int i = 0; i < ships.Count; i++)
            {
                PlayerControlledShip ship = ships[i];
                if (ship != null && FleetShips.ViewId(ship) == view) return ship;
            }
            return null;
        }

        private static Airlock AirlockAt(int ship, int index)
        {
            PlayerControlledShip owner = ShipOfView(ship);
            if (owner == null) return null;
            Airlock[] airlocks = AirlocksOf(owner);
            // An index that is negative or past the end gives null, as does an unknown ship view.
            return index < 0 || index >= airlocks.Length ? null : airlocks[index];
        }

        // The airlocks in a ship, in the order `GetComponentsInChildren` gives them, so an airlock's
        // index means the same airlock on every client; cached per ship.
        private static Airlock[] AirlocksOf(PlayerControlledShip ship)
        {
            // The cached array is used only while the ship and every one of its airlocks still
            // exist.
            int id = ship.GetInstanceID();
            ShipAirlocks cached;
            if (AirlocksByShip.TryGetValue(id, out cached) && cached.Ship != null && AllThere(cached.Airlocks))
                return cached.Airlocks;
            // Only when this ship had no record at all are the records of destroyed ships and
            // airlocks swept out first.
            if (cached == null) ForgetLostShips();
            // Inactive airlocks are included, so that indexes don't shift when parts of the ship
            // are switched off.
            cached = new ShipAirlocks { Ship = ship, Airlocks = ship.GetComponentsInChildren<Airlock>(true) };
            AirlocksByShip[id] = cached;
            return cached.Airlocks;
        }

        private static bool AllThere(Airlock[] airlocks)
        {
            foreach (Airlock a in airlocks) if (a == null) return false;
            return true;
        }

        // Drops the cached records of ships and airlocks that are gone.
        private static void ForgetLostShips()
        {
            // The keys are gathered first because a Dictionary can't be changed while it is being
            // enumerated.
            List<int> gone = new List<int>();
            foreach (KeyValuePair<int, ShipAirlocks> e in AirlocksByShip)
                if (e.Value.Ship == null) gone.Add(e.Key);
            foreach (int id in gone) AirlocksByShip.Remove(id);
            List<int> goneDoors = new List<int>();
            foreach (KeyValuePair<int, Outside> e in OutsideByAirlock)
                if (e.Value.Airlock == null) goneDoors.Add(e.Key);
            foreach (int id in goneDoors) OutsideByAirlock.Remove(id);
        }

        private static AirlockDoor Door(Airlock airlock, AirlockDoorType type)
        {
            if (airlock == null || airlock.airlockDoors == null) return null;
            // The first door of the requested type wins; null when the airlock has none.
            foreach (AirlockDoor door in airlock.airlockDoors)
                if (door != null && door.airlockDoorType == type) return door;
            return null;
        }

        // A door's point: its portal's position, or its own when it has no portal.
        private static Vector3 DoorPoint(AbstractDoor door)
        {
            return door.Portal != null ? door.Portal.transform.position : door.transform.position;
        }

        /// <summary>
        /// Gives the world direction pointing out of the airlock from its outer door. The sign of
        /// the dot product of (door point − a point inside) with the door's forward says which way
        /// forward faces. Example: door 2 m ahead of the ship's air point along forward gives +2,
        /// so forward is kept; 1.5 m behind gives −1.5, so −forward is used.
        /// </summary>
        private static Vector3 Outward(Airlock airlock, AirlockDoor door)
        {
            Vector3 forward = door.transform.forward;
            Vector3 doorPoint = DoorPoint(door);
            // Which way the door's own facing points isn't known for sure, so it's told apart from the
            // ship's air by the airlock first, then from its inner door, then from the middle of the ship.
            float sign = 0f;
            string how = null;
            RoomPoint room = airlock.ShipAtmospherePoint;
            if (room != null)
            {
                sign = Vector3.Dot(doorPoint - room.transform.position, forward);
                how = "the ship's air next to the airlock";
            }
            // A magnitude under 0.1 means the inside point lies almost in the door's plane, which
            // is too close to tell, so the next reference is tried.
            if (Mathf.Abs(sign) < 0.1f)
            {
                AirlockDoor inner = Door(airlock, AirlockDoorType.InternalDoor);
                if (inner != null)
                {
                    sign = Vector3.Dot(doorPoint - DoorPoint(inner), forward);
                    how = "the airlock's inner door";
                }
            }
            if (Mathf.Abs(sign) < 0.1f)
            {
                PlayerControlledShip ship = FleetShips.OwnerOf(airlock);
                RoomCollection rooms = ship != null && ship.Hull != null ? ship.Hull.RoomCollection : null;
                if (rooms != null)
                {
                    sign = Vector3.Dot(doorPoint - rooms.transform.TransformPoint(rooms.Bounds.center), forward);
                    how = "the middle of the ship";
                }
            }
            if (Mathf.Abs(sign) < 0.1f)
            {
                // Logged once. The facing of the door itself is then taken as outward, unchecked.
                Log.InfoOnce("hack outward door", "PvP: an airlock's outside is taken from its outer door's own facing (nothing inside the ship to go by).");
                return forward;
            }
            // Logged once for each way that was used to find the outside.
            Log.InfoOnce("hack outward " + how, "PvP: an airlock's outside is found from " + how + ".");
            return sign > 0 ? forward : -forward;
        }

        // A component's bounds from its renderers and everything under it, or a small box at it
        // when it has none.
        private static Bounds BoundsOf(Component component)
        {
            // Unity's GetComponentsInChildren without its include-inactive argument skips inactive
            // objects, so only active renderers count. The result is a world-space box that
            // combines all their bounds.
            Renderer[] renderers = component.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return new Bounds(component.transform.position, Vector3.one * 0.3f);
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            return bounds;
        }

        // Whether a Unity object was there and has since been destroyed.
        private static bool Destroyed(UnityEngine.Object thing) { return (object) thing != null && thing == null; }

        // Which panel is an airlock's outside one is found once every PanelSeconds, not at every check.
        private static Outside OutsideOf(Airlock airlock)
        {
            if (airlock == null) return null;
            int id = airlock.GetInstanceID();
            Outside cached;
            // A cached record is returned while it hasn't expired, its airlock exists and its
            // panel isn't destroyed. A record with no panel found is also kept until expiry, so
            // that search is repeated at most once every PanelSeconds.
            if (OutsideByAirlock.TryGetValue(id, out cached) && Time.unscaledTime < cached.Until
                && cached.Airlock != null && !Destroyed(cached.Panel)) return cached;
            Vector3 found;
            AirlockButtonPanel panel = FindOutsidePanel(airlock, out found);
            // Outward is stored in the airlock's local space and turned back into world space by
            // OutsidePanel.
            cached = new Outside { Airlock = airlock, Panel = panel, Outward = airlock.transform.InverseTransformDirection(found), Until = Time.unscaledTime + PanelSeconds };
            // Where to aim at it: the middle of the panel's bounds, in its own space.
            if (panel != null) cached.Middle = panel.transform.InverseTransformPoint(BoundsOf(panel).center);
            OutsideByAirlock[id] = cached;
            return cached;
        }

        private static AirlockButtonPanel OutsidePanel(Airlock airlock, out Vector3 outward)
        {
            // The cached outside panel, with its outward direction in world space.
            Outside cached = OutsideOf(airlock);
            // Vector3.forward is returned only when there is no record, which happens only for a
            // null airlock.
            outward = cached != null ? airlock.transform.TransformDirection(cached.Outward) : Vector3.forward;
            return cached == null ? null : cached.Panel;
        }

        /// <summary>
        /// Picks the panel whose bounds centre lies farthest out along outward from the outer
        /// door's point. The panel must be more than 0.3 m out, so panels inside the airlock or
        /// flush with the door are never chosen. Example: panels at −1.2 m and +0.6 m give the +0.6
        /// one; a single panel at +0.2 m gives null.
        /// </summary>
        private static AirlockButtonPanel FindOutsidePanel(Airlock airlock, out Vector3 outward)
        {
            outward = Vector3.forward;
            AirlockDoor outer = Door(airlock, AirlockDoorType.ExternalDoor);
            if (outer == null || airlock.ButtonPanels == null) return null;
            outward = Outward(airlock, outer);
            Vector3 doorPoint = DoorPoint(outer);
            AirlockButtonPanel best = null;
            float bestDistance = 0.3f;
            foreach (AirlockButtonPanel panel in airlock.ButtonPanels)
            {
                if (panel == null) continue;
                float distance = Vector3.Dot(BoundsOf(panel).center - doorPoint, outward);
                if (distance <= bestDistance) continue;
                bestDistance = distance;
                best = panel;
            }
            return best;
        }

        // Where a terminal plugged into this panel is put, and which way it points: just in front of
        // the panel's bounds, facing out.
        private static void PanelPose(AirlockButtonPanel panel, Vector3 outward, out Vector3 point, out Quaternion rotation)
        {
            Bounds bounds = BoundsOf(panel);
            Vector3 extents = bounds.extents;
            // The half-depth of the bounds box along outward. Example: extents (0.1, 0.3, 0.05)
            // with outward (0, 0, 1) give 0.05, so the terminal sits 6 cm ahead of the centre;
            // outward (0.6, 0, 0.8) gives 0.06 + 0.04 = 0.1.
            float along = Mathf.Abs(outward.x) * extents.x
                           + Mathf.Abs(outward.y) * extents.y
                           + Mathf.Abs(outward.z) * extents.z;
            // On the front of the panel, not in its middle.
            point = bounds.center + outward * (along + 0.01f);
            PlayerControlledShip owner = FleetShips.OwnerOf(panel);
            // The terminal's up follows the owning ship's up, so it sits upright relative to the
            // ship whatever the ship's attitude.
            rotation = Quaternion.LookRotation(outward, owner != null ? owner.transform.up : Vector3.up);
        }

        // A ship's cockpit: the room its helm is in, cached per ship.
        public static Room CockpitRoom(PlayerControlledShip ship)
        {
            // The first call per ship does the search and logs the result; later calls return the
            // cached room, null included.
            if (ship == null) return null;
            int key = ship.GetInstanceID();
            Room found;
            if (CockpitRooms.TryGetValue(key, out found)) return found;
            found = null;
            try
            {
                Helm helm = ship.GetModule<Helm>();
                RoomCollection rooms = ship.Hull != null ? ship.Hull.RoomCollection : null;
                if (helm != null && rooms != null)
                {
                    // Just above the helm.
                    Vector3 here = helm.transform.position + ship.transform.up * 0.5f;
                    // Receives the nearest point from RoomSphereIntersect, which this method
                    // doesn't use. The first room that isn't space and overlaps a 0.5 m sphere
                    // just above the helm is taken.
                    Vector3 near = Vector3.zero;
                    foreach (Room room in rooms.Rooms)
                    {
                        if (room == null || room.InSpace) continue;
                        if (rooms.RoomSphereIntersect(room, here, 0.5f, ref near)) { found = room; break; }
                    }
                }
            }
            catch (Exception failure) { Log.Failure("Finding a ship's cockpit", failure); }
            CockpitRooms[key] = found;
            // The doors into the cockpit are counted only for the log line.
            int doors = 0;
            if (found != null)
                foreach (AbstractDoor door in ship.GetComponentsInChildren<AbstractDoor>(true))
                    if (IsCockpitDoor(door, found)) doors++;
            Log.Info("PvP: " + FleetShips.Describe(ship) + "'s cockpit is " + (found != null ? found.name + " (" + doors + " door(s) into it)" : "not found") + ".");
            return found;
        }

        // A door whose portal connects to the cockpit.
        private static bool IsCockpitDoor(AbstractDoor door, Room cockpit)
        {
            // A door counts only when its portal lists the cockpit among its connected rooms.
            return door != null && cockpit != null
                && door.Portal != null
                && door.Portal.RoomConnections != null && door.Portal.RoomConnections.Contains(cockpit);
        }

        // Whether a door leads into its own ship's cockpit.
        public static bool IsCockpitDoor(AbstractDoor door)
        {
            // Finds the door's owning ship and checks against that ship's cockpit, which is cached
            // after the first lookup.
            return door != null && IsCockpitDoor(door, CockpitRoom(FleetShips.OwnerOf(door)));
        }

        // Whether a team has door access to a ship right now.
        public static bool HasAccess(int team, PlayerControlledShip ship)
        {
            // A negative team means no team. With no entries the answer is false without computing
            // the ship's view id.
            if (team < 0 || ship == null || Entries.Count == 0) return false;
            int view = FleetShips.ViewId(ship);
            foreach (Entry entry in Entries.Values)
                if (entry.State == State.Access && entry.Ship == view && entry.Team == team && MsUntil(entry.Until) > 0) return true;
            return false;
        }

        public static bool LocalHasAccess(PlayerControlledShip ship)
        {
            // The room is read first, so the answer reflects the latest properties even when Frame
            // hasn't run yet this frame.
            ReadRoom();
            return HasAccess(FleetShips.TeamOfActor(FleetShips.LocalActor), ship);
        }

        // True while this client is the host that last wrote the room properties, in the same room.
        private static bool HostHasLatest()
        {
            // Once this client is no longer master, or the room has changed, the host flag is
            // dropped and both caches are set to NotRead. The next ReadRoom then parses the
            // properties fresh instead of trusting what this client wrote.
            if (!_hostWrote) return false;
            Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
            Photon.Realtime.Player master = PhotonNetwork.MasterClient;
            if (room != null && PhotonNetwork.IsMasterClient && master != null
                && master.ActorNumber == _hostActor && room.Name == _hostRoom) return true;
            _hostWrote = false;
            _roomData = NotRead;
            _roomUsed = NotRead;
            return false;
        }

        // ---- Room ----

        private static void ReadRoom()
        {
            // The host that last wrote the properties keeps its own Entries, which are the newer
            // copy.
            if (HostHasLatest()) return;
            object data = null;
            object used = null;
            Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
            if (room != null && room.CustomProperties != null)
            {
                room.CustomProperties.TryGetValue(RoomKey, out data);
                room.CustomProperties.TryGetValue(UsedKey, out used);
            }
            // The used list is compared by reference, just like the hacks.
            if (used != _roomUsed) { _roomUsed = used; ReadUsed(used as int[]); }
            // Unchanged data means nothing to do. Otherwise Entries is rebuilt from scratch and
            // the countdowns are forced to update on the next frame.
            if (data == _roomData) return;
            _roomData = data;
            _nextTimers = 0f;
            Entries.Clear();
            object[] entries = data as object[];
            // Null or non-array data, such as when there are no hacks, leaves Entries empty.
            if (entries == null) return;
            foreach (object raw in entries)
            {
                Entry entry = Entry.FromData(raw);
                // If two items share a key, the later one replaces the earlier.
                if (entry != null) Entries[entry.Key] = entry;
            }
        }

        // The used terminals from the room: those no longer listed are dropped, and each newly listed
        // one is due for removal RemoveSeconds from now.
        private static void ReadUsed(int[] views)
        {
            // Walks backwards, so RemoveAt doesn't shift items still to be checked, and removes
            // from both parallel lists at the same index.
            for (int i = UsedTerminals.Count - 1; i >= 0; i--)
                if (views == null || Array.IndexOf(views, UsedTerminals[i]) < 0)
                {
                    UsedTerminals.RemoveAt(i);
                    UsedRemoveAt.RemoveAt(i);
                }
            if (views == null) return;
            // Every client keeps these lists, so a client that becomes master already has a
            // removal time for each used terminal.
            foreach (int view in views)
                if (!UsedTerminals.Contains(view))
                {
                    UsedTerminals.Add(view);
                    UsedRemoveAt.Add(Time.unscaledTime + RemoveSeconds);
                }
        }

        // Master only: the hacks and the used terminals, to the room properties.
        private static void WriteRoom()
        {
            // Only the master writes. Both keys are written together, each as null when empty.
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            List<object> list = new List<object>();
            foreach (Entry entry in Entries.Values) list.Add(entry.ToData());
            object data = list.Count > 0 ? (object) list.ToArray() : null;
            object used = UsedTerminals.Count > 0 ? (object) UsedTerminals.ToArray() : null;
            Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
            Hashtable properties = new Hashtable
            {
                { RoomKey, data },
                { UsedKey, used },
            };
            room.SetCustomProperties(properties);
            // The written objects become the cached ones, so the host's ReadRoom sees them as
            // unchanged.
            _roomData = data;
            _roomUsed = used;
            _hostWrote = true;
            _hostRoom = PhotonNetwork.CurrentRoom.Name;
            // Records the host's identity so HostHasLatest can tell when it no longer holds.
            _hostActor = FleetShips.LocalActor;
            _nextTimers = 0f;
        }

        // From the start, so a rematch doesn't carry it over.
        public static void ResetRoom()
        {
            // On every client this clears the local state. The room properties are rewritten empty
            // only when this client is the master, since WriteRoom returns early otherwise.
            Entries.Clear();
            ForgetShips();
            UsedTerminals.Clear();
            UsedRemoveAt.Clear();
            _roomData = NotRead;
            _roomUsed = NotRead;
            _glow = null;
            _nextTimers = 0f;
            WriteRoom();
        }

        // Forgets the cached airlocks, outside panels and cockpits.
        private static void ForgetShips()
        {
            // The instance ids in these caches belong to the ships of a session, so all three are
            // cleared together.
            AirlocksByShip.Clear();
            OutsideByAirlock.Clear();
            CockpitRooms.Clear();
        }

        private static void SyncSession()
        {
            // The session is compared by reference. On a change the caches and the cockpit timer
            // are reset.
            object session = GameSessionManager.ActiveSession;
            if (session == _session) return;
            _session = session;
            ForgetShips();
            _inCockpitSince = -1f;
        }


        // ---- Client ----

        public static void Frame()
        {
            // Runs even while inactive, so a client that lost master status stops skipping room
            // reads.
            HostHasLatest();
            SyncSession();
            if (!Active)
            {
                // While the rule is off, no models, countdowns or hint stay on screen.
                if (Models.Count > 0) ClearModels();
                HideTimers();
                _nextTimers = 0f;
                SetHint(Step.None, null);
                return;
            }
            try
            {
                // The order matters: ReadRoom fills Entries, then ShowModels builds the models
                // that FindStep looks for as pull targets, before HandleInput runs.
                ReadRoom();
                ShowModels();
                if (Time.unscaledTime >= _nextTimers) { _nextTimers = Time.unscaledTime + TimerSeconds; UpdateTimers(); }
                HandleInput();
                KeepOutOfCockpit();
            }
            catch (Exception error) { Log.Failure("Hacking terminals", error); }
        }

        // A blinking terminal model on the panel of each airlock being hacked; the material copies
        // are destroyed along with the model when the hack ends.
        private static void ShowModels()
        {
            // Leftovers whose hack is over.
            List<long> gone = null;
            // Models whose entry is gone or has moved on to Access are destroyed, and their keys
            // are collected to be removed after the loop.
            foreach (KeyValuePair<long, Shown> entry in Models)
            {
                Entry hack;
                if (!Entries.TryGetValue(entry.Key, out hack) || hack.State != State.Hacking)
                {
                    DestroyModel(entry.Value);
                    if (gone == null) gone = new List<long>();
                    gone.Add(entry.Key);
                }
            }
            if (gone != null) foreach (long key in gone) Models.Remove(key);
            foreach (Entry entry in Entries.Values)
            {
                if (entry.State != State.Hacking) continue;
                Shown shown;
                // A model is made again if the earlier one was destroyed elsewhere.
                if (!Models.TryGetValue(entry.Key, out shown) || shown.Model == null)
                {
                    PlayerControlledShip ship = ShipOfView(entry.Ship);
                    if (ship == null) continue;
                    shown = new Shown { Model = HackTerminal.BuildModel() };
                    // Parented to the ship with the entry's local pose, so it moves with the ship.
                    shown.Model.transform.SetParent(ship.transform, false);
                    shown.Model.transform.localPosition = entry.Position;
                    shown.Model.transform.localRotation = entry.Rotation;
                    // Every material of the model, to destroy later; the glowing ones are those with
                    // an emissive colour.
                    List<Material> all = new List<Material>();
                    // Unity's Renderer.materials hands out instanced copies, which is why they are
                    // all kept and destroyed with the model.
                    foreach (Renderer renderer in shown.Model.GetComponentsInChildren<Renderer>()) all.AddRange(renderer.materials);
                    shown.AllMaterials = all.ToArray();
                    shown.Materials = all.FindAll(m => m != null && m.HasProperty(EmissiveColorId)).ToArray();
                    Models[entry.Key] = shown;
                    // Warns only when the model is made. The local crew's own ship gets the
                    // pull-out warning; another ship that isn't an enemy gets a named warning;
                    // enemy ships get none.
                    if (FleetShips.Slot(ship) == FleetShips.CrewSlot(FleetShips.LocalActor))
                        BigWarning("THE ENEMY IS HACKING OUR AIRLOCK! PULL THEIR TERMINAL OUT OF THE OUTSIDE PANEL");
                    else if (!PvpBoarding.IsEnemyShip(ship))
                        BigWarning("THE ENEMY IS HACKING " + FleetShips.Describe(ship) + "'S AIRLOCK!");
                }
                // Half a second lit, half a second dark, on the scaled clock. SetGlow runs only
                // when this flips.
                bool lit = Mathf.Repeat(Time.time, 1f) < 0.5f;
                if (shown.Lit != lit) { shown.Lit = lit; SetGlow(shown, lit); }
            }
        }

        // The terminal's lit colour.
        private static Color Glow { get { if (!_glow.HasValue) _glow = new Color(0.2f, 0.9f, 1f) * 6f; return _glow.Value; } }

        private static void SetGlow(Shown shown, bool lit)
        {
            if (shown.Materials == null) return;
            // Black turns the emission off.
            Color color = lit ? Glow : Color.black;
            foreach (Material material in shown.Materials)
                if (material != null) material.SetColor(EmissiveColorId, color);
        }

        private static void DestroyModel(Shown shown)
        {
            // The material copies are destroyed first, then the model.
            if (shown.AllMaterials != null)
                foreach (Material material in shown.AllMaterials) if (material != null) UnityEngine.Object.Destroy(material);
            if (shown.Model != null) UnityEngine.Object.Destroy(shown.Model);
        }

        private static void ClearModels()
        {
            foreach (Shown shown in Models.Values) DestroyModel(shown);
            Models.Clear();
        }

        // The red warning on the HUD.
        private static void BigWarning(string text)
        {
            try
            {
                // When no event bus exists, nothing is shown. The plain notice is used only if
                // publishing throws.
                if (ViewEventBus.Instance != null) ViewEventBus.Instance.OnWarningMessage.Publish(text, null, 4000);
            }
            catch { Notice.Show(text); }
        }

        // m:ss for however many seconds are left of a countdown.
        private static string Clock(double seconds)
        {
            // Rounds up and never goes below zero. Example: 64.2 s gives 65, shown as "1:05"; −3
            // gives "0:00".
            int left = Mathf.Max(0, Mathf.CeilToInt((float) seconds));
            return (left / 60) + ":" + (left % 60).ToString("00");
        }

        // The countdowns: the local team's own hacks and door access, and those against its ships,
        // as missions on the HUD.
        private static void UpdateTimers()
        {
            // The lines are rebuilt from Entries each time, in the dictionary's order. With no
            // local team, the list stays empty and the countdowns hide.
            TimerLines.Clear();
            int team = FleetShips.TeamOfActor(FleetShips.LocalActor);
            if (team >= 0)
            {
                foreach (Entry entry in Entries.Values)
                {
                    int left = MsUntil(entry.Until);
                    if (left <= 0) continue;
                    int slot = FleetShips.Slot(ShipOfView(entry.Ship));
                    // Entries on ships without a slot, including ships that can't be found, are
                    // skipped.
                    if (slot < 0) continue;
                    TimerKind kind;
                    if (entry.Team == team)
                        kind = entry.State == State.Hacking ? TimerKind.Hacking : TimerKind.Access;
                    else if (FleetShips.TeamOfSlot(slot) == team)
                        kind = entry.State == State.Hacking ? TimerKind.EnemyHacking : TimerKind.EnemyAccess;
                    else continue;
                    // Milliseconds are rounded up to whole seconds: 59001 ms shows as 60.
                    TimerLines.Add(new TimerLine { Kind = kind, Slot = slot, Seconds = Mathf.Max(0, Mathf.CeilToInt(left / 1000f)) });
                }
            }
            // The same list, still on the page (or nothing to show): nothing for the rows to do.
            if (SameLines(TimerLines, ShownTimerLines) && (TimerLines.Count == 0 || (_timerEntry != null && _timerEntry.panel != null))) return;
            // When the lines are the same and the entry is still on a panel, or there is nothing
            // to show, the rows are left as they are.
            if (TimerLines.Count == 0) { HideTimers(); return; }
            // On failure ShownTimerLines keeps the old list, so the next update tries again.
            if (!WriteTimers()) return;
            ShownTimerLines.Clear();
            for (int i = 0; i < TimerLines.Count; i++) ShownTimerLines.Add(TimerLines[i]);
        }

        /// <summary>
        /// Order matters: the same lines in a different order count as a change.
        /// </summary>
        private static bool SameLines(List<TimerLine> a, List<TimerLine> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].Kind != b[i].Kind || a[i].Slot != b[i].Slot || a[i].Seconds != b[i].Seconds) return false;
            return true;
        }

        private static void HideTimers()
        {
            // Clearing the shown lines makes the next non-empty list be written even if it matches
            // the old one.
            ShownTimerLines.Clear();
            if (!_timersShown) return;
            _timersShown = false;
            if (_timerEntry != null) _timerEntry.style.display = DisplayStyle.None;
        }

        // The countdown rows, whatever is in them this time; True when they're showing, False when
        // the block couldn't be built (then the old list stands).
        private static bool WriteTimers()
        {
            // Needs a live entry first; rows are then made as needed and filled line by line.
            try
            {
                if (!EnsureTimerEntry()) return false;
                while (TimerRows.Count < TimerLines.Count) TimerRows.Add(MakeTimerRow());
                // Rows past the current line count are hidden, not removed.
                for (int i = 0; i < TimerRows.Count; i++)
                {
                    TimerRow row = TimerRows[i];
                    if (i >= TimerLines.Count) { row.Root.style.display = DisplayStyle.None; continue; }
                    TimerLine line = TimerLines[i];
                    row.Root.style.display = DisplayStyle.Flex;
                    // The name is what the line is about; the timer is the number that changes, so only
                    // the one that did gets written.
                    if (!row.Written || row.Shown.Kind != line.Kind || row.Shown.Slot != line.Slot)
                    {
                        // The name and colour change only with the kind or slot.
                        row.Name.text = TimerName(line);
                        row.Timer.style.color = TimerColour(line.Kind);
                    }
                    // The same m:ss form as Clock, from whole seconds. Example: 125 gives "2:05".
                    if (!row.Written || row.Shown.Seconds != line.Seconds) row.Timer.text = (line.Seconds / 60) + ":" + (line.Seconds % 60).ToString("00");
                    row.Shown = line;
                    row.Written = true;
                }
                if (!_timersShown) { _timersShown = true; _timerEntry.style.display = DisplayStyle.Flex; }
                return true;
            }
            catch (Exception failure) { Log.Failure("Showing the hack countdowns", failure); return false; }
        }

        private static string TimerName(TimerLine line)
        {
            // The slot's name is wrapped in a colour tag of its team's colour, written as RGB hex.
            Color colour = FleetApi.TeamColor(FleetShips.TeamOfSlot(line.Slot));
            string who = "<color=#" + ColorUtility.ToHtmlStringRGB(colour) + ">" + FleetSlots.Name(line.Slot, true) + "</color>";
            switch (line.Kind)
            {
                case TimerKind.Hacking: return "Hacking " + who + "'s airlock";
                case TimerKind.EnemyHacking: return "The enemy is hacking " + who + "'s airlock: pull their terminal out";
                case TimerKind.Access: return "Door access to " + who;
                default: return "The enemy can open " + who + "'s doors";
            }
        }

        /// <summary>
        /// One fixed colour per kind; the enemy hacking line uses the game's orange.
        /// </summary>
        private static Color TimerColour(TimerKind kind)
        {
            switch (kind)
            {
                case TimerKind.Hacking: return new Color32(0xBD, 0xE7, 0xFB, 0xFF);
                case TimerKind.EnemyHacking: return Ui.GameOrange;
                case TimerKind.Access: return new Color32(0x83, 0xC8, 0x86, 0xFF);
                default: return new Color32(0xEC, 0x1E, 0x24, 0xFF);
            }
        }

        // The countdown block: an entry like the mission list's own (from the game's mission
        // template when it can be used), added to the HUD's mission list, hidden until written;
        // True when it's there. One attempt a second at most.
        private static bool EnsureTimerEntry()
        {
            // The existing entry is reused only while the HUD's document and root are the same and
            // the entry is still on a panel.
            MainHUDUI hud = Singleton<MainHUDUI>.Instance;
            UIDocument doc = hud != null ? hud.GetComponent<UIDocument>() : null;
            VisualElement root = doc != null ? doc.rootVisualElement : null;
            if (root == null) return false;
            if (_timerEntry != null && doc == _timerHud && root == _timerHudRoot && _timerEntry.panel != null) return true;
            // Failed or repeated builds are tried at most once a second.
            if (Time.unscaledTime < _nextTimerBuild) return false;
            _nextTimerBuild = Time.unscaledTime + 1f;
            // Any old entry is taken off the HUD, and its rows are forgotten along with it.
            if (_timerEntry != null) _timerEntry.RemoveFromHierarchy();
            _timerEntry = null;
            _timerBody = null;
            TimerRows.Clear();
            _timersShown = false;
            _timerHud = doc;
            _timerHudRoot = root;
            VisualElement list = root.Q("MissionList");
            if (list == null)
            {
                Log.WarnOnce("hack timers place", "The game's HUD has no mission list (MissionList), so the hack countdowns don't show there.");
                return false;
            }
            // The game's mission prefabs are read through MissionPrefabsField; their MainObjective
            // template is later used for the rows.
            MissionListUIController controller = hud.GetComponent<MissionListUIController>();
            MissionDisplayPrefabs prefabs = controller != null ? GameMember.Read<MissionDisplayPrefabs>(MissionPrefabsField, controller) : null;
            _objectiveTemplate = prefabs != null ? prefabs.MainObjective : null;
            Label name = null;
            VisualElement entry = null;
            try
            {
                // The game's mission template is kept only if it has both a MissionName label and
                // a MissionBody.
                entry = prefabs != null && prefabs.Mission != null ? prefabs.Mission.InstantiateWithIgnore(true) : null;
                if (entry != null)
                {
                    name = entry.Q<Label>("MissionName");
                    _timerBody = entry.Q("MissionBody");
                    if (name == null || _timerBody == null) entry = null;
                }
            }
            catch (Exception failure) { entry = null; Log.WarnOnce("hack timers template", "The game's mission template couldn't be used for the hack countdowns (" + failure.Message + "); they use its classes instead."); }
            // When the template can't be used, the objective template is dropped as well, so the
            // entry and its rows are built the same way.
            if (entry == null)
            {
                _objectiveTemplate = null;
                entry = BuildEntry(out name, out _timerBody);
            }
            // The body is emptied so it holds only the countdown rows.
            _timerBody.Clear();
            name.text = "AIRLOCK HACKS";
            // Hidden until WriteTimers shows it.
            entry.style.display = DisplayStyle.None;
            list.Add(entry);
            _timerEntry = entry;
            return true;
        }

        // The game's own markup for a mission entry, by its classes, when the game's template
        // itself can't be used.
        private static VisualElement BuildEntry(out Label header, out VisualElement body)
        {
            // PickingMode.Ignore keeps every hand-built element from taking pointer events.
            VisualElement entry = new VisualElement { pickingMode = PickingMode.Ignore };
            entry.AddToClassList("ui-text-dropshadow");
            entry.style.backgroundColor = new Color(0f, 0f, 0f, 0.63f);
            entry.style.paddingTop = PanelSeconds;
            entry.style.paddingBottom = PanelSeconds;
            entry.style.marginBottom = 20f;
            VisualElement mainHeader = new VisualElement { name = "MissionNameHeader", pickingMode = PickingMode.Ignore };
            header = new Label { name = "MissionName", pickingMode = PickingMode.Ignore };
            mainHeader.Add(header);
            entry.Add(mainHeader);
            VisualElement divider = new VisualElement { pickingMode = PickingMode.Ignore };
            divider.style.borderTopWidth = 1f;
            divider.style.borderTopColor = Ui.GameOrange;
            Ui.Margin(divider, 4f, 4f, 6f, 0f);
            entry.Add(divider);
            body = new VisualElement { name = "MissionBody", pickingMode = PickingMode.Ignore };
            entry.Add(body);
            return entry;
        }

        /// <summary>
        /// Uses the game's objective template when it has both ObjectiveName and BodyContainer;
        /// otherwise builds the same names and class by hand. Either way a timer label is added and
        /// the row is appended to _timerBody, so EnsureTimerEntry must have succeeded first.
        /// </summary>
        private static TimerRow MakeTimerRow()
        {
            VisualElement row = null;
            Label name = null;
            VisualElement objectiveBody = null;
            try { row = _objectiveTemplate != null ? _objectiveTemplate.InstantiateWithIgnore(true) : null; name = row != null ? row.Q<Label>("ObjectiveName") : null; objectiveBody = row != null ? row.Q("BodyContainer") : null; }
            catch (Exception failure) { _objectiveTemplate = null; Log.WarnOnce("hack timers objective", "The game's objective template couldn't be used for the hack countdowns (" + failure.Message + "); they use its classes instead."); }
            if (name == null || objectiveBody == null)
            {
                row = new VisualElement { name = "MainObjective", pickingMode = PickingMode.Ignore };
                row.AddToClassList("mission-behaviour__main");
                VisualElement icon = new VisualElement { name = "ObjectiveIcon", pickingMode = PickingMode.Ignore };
                icon.style.width = 18f;
                icon.style.flexShrink = 0f;
                row.Add(icon);
                objectiveBody = new VisualElement { name = "BodyContainer", pickingMode = PickingMode.Ignore };
                objectiveBody.style.flexShrink = 1f;
                objectiveBody.style.flexGrow = 1f;
                row.Add(objectiveBody);
                name = new Label { name = "ObjectiveName", pickingMode = PickingMode.Ignore };
                objectiveBody.Add(name);
            }
            Label timer = new Label { name = "ObjectiveTimer", pickingMode = PickingMode.Ignore };
            objectiveBody.Add(timer);
            _timerBody.Add(row);
            return new TimerRow { Root = row, Name = name, Timer = timer };
        }

        /// <summary>
        /// Each frame finds what the aim offers, times how long the fire button is held on it,
        /// shows progress in the hint, and sends one request to the host when the hold completes.
        /// </summary>
        private static void HandleInput()
        {
            InputAction fire = PvpPunch.Fire();
            long target = 0;
            string taken = null;
            // Nothing can be done while PvpPunch says punching isn't possible; the button doesn't
            // count while LocalStanceUp is set.
            Step step = PvpPunch.CanPunch() ? FindStep(out target, out taken) : Step.None;
            bool held = fire != null && fire.IsPressed() && !PvpPunch.LocalStanceUp;
            if (!held) _needRelease = false;
            if (step == Step.None) { _holding = Step.None; SetHint(Step.None, taken); return; }
            // The hold restarts whenever the button is up, a release is still owed, or the step or
            // target has changed. Example: a plug hold started at 10.0 s reaches 50% at 10.75 s
            // and completes at 11.5 s.
            if (!held || _needRelease || step != _holding || target != _holdTarget)
            {
                _holding = held && !_needRelease ? step : Step.None;
                _holdTarget = target;
                _holdStart = Time.unscaledTime;
            }
            float needed = step == Step.Plug ? PlugHold : PullHold;
            float progress = _holding == step ? Mathf.Clamp01((Time.unscaledTime - _holdStart) / needed) : 0f;
            if (step != _hintStep)
            {
                bool gamepad = PvpPunch.UsingGamepad;
                // The gamepad binding is used as it stands; otherwise the left mouse button is
                // passed as the fallback path.
                _hintKey = PvpPunch.KeyPath(fire, gamepad, gamepad ? null : "<Mouse>/leftButton");
            }
            // Rounded to whole percents.
            int percent = progress > 0f ? Mathf.RoundToInt(progress * 100f) : 0;
            // The progress shown is rounded to whole percents before being passed to the hint.
            SetHint(step, step == Step.Plug ? "PLUG IN THE HACKING TERMINAL" : "PULL OUT THE ENEMY TERMINAL", percent / 100f);
            // A completed hold also waits out the one-request-a-second throttle.
            if (progress < 1f || Time.unscaledTime < _nextRequest) return;
            _needRelease = true;
            _holding = Step.None;
            _nextRequest = Time.unscaledTime + 1f;
            // The key is split back into the ship's view id and the airlock index.
            int view = (int) (target >> 8);
            int index = (int) (target & 0xff);
            // A plug sends the held terminal's view id along with the key; with no terminal or
            // view, nothing is sent. The host checks everything again.
            if (step == Step.Plug)
            {
                CarryableObject terminal = HackTerminal.LocalHeld;
                if (terminal != null && terminal.photonView != null)
                    Net.ToHost(Msg.HackPlug, terminal.photonView.ViewID, view, index);
            }
            else Net.ToHost(Msg.HackPull, view, index);
        }

        /// <summary>
        /// The button label is shown only while there is a step.
        /// </summary>
        private static void SetHint(Step step, string text, float progress = 0f)
        {
            _hintStep = step;
            ActionHint.Set("hack", 10, step == Step.None ? null : _hintKey, step != Step.None, text, progress);
        }

        /// <summary>
        /// Returns the step the aim offers now and, in target, the key it applies to. When the aim
        /// falls on an airlock that is already taken, it returns None with taken set to the text to
        /// show instead.
        /// </summary>
        private static Step FindStep(out long target, out string taken)
        {
            target = 0;
            taken = null;
            LocalPlayer player = LocalPlayer.Instance;
            Vector3 eye, aim;
            if (player == null || !Aim.Get(out eye, out aim)) return Step.None;
            int team = FleetShips.TeamOfActor(FleetShips.LocalActor);
            // The local player must be on a team and must be watching themselves.
            if (team < 0 || Spectator.WatchState(FleetShips.LocalActor) != CrewState.Playing) return Step.None;
            CarryableObject held = player.Payload;

            // A terminal being pulled out of one of the team's own airlocks, with nothing in hand, a
            // terminal, or anything but an interactive carryable.
            if (held == null || !(held is InteractiveCarryable) || HackTerminal.Is(held))
            {
                // The first shown model, in Models order, on one of the local team's ships that is
                // in sight becomes the pull target.
                foreach (KeyValuePair<long, Shown> entry in Models)
                {
                    if (entry.Value.Model == null) continue;
                    Entry hack;
                    if (!Entries.TryGetValue(entry.Key, out hack)) continue;
                    int shipSlot = FleetShips.Slot(ShipOfView(hack.Ship));
                    if (shipSlot < 0 || FleetShips.TeamOfSlot(shipSlot) != team || !InSight(eye, aim, entry.Value.Model.transform.position)) continue;
                    target = entry.Key;
                    return Step.Pull;
                }
            }

            // Only a held hacking terminal can be plugged in.
            if (!HackTerminal.Is(held)) return Step.None;

            // The airlock panel aimed at most closely, on a nearby enemy ship.
            float bestAngle = AimAngle;
            // bestAngle is narrowed across all nearby enemy ships, so the panel aimed at most
            // closely over every ship wins.
            IList<PlayerControlledShip> ships = FleetShips.All;
            for (int s = 0; s < ships.Count; s++)
            {
                PlayerControlledShip ship = ships[s];
                if (!PvpBoarding.IsEnemyShip(ship) || FarFrom(ship, eye)) continue;
                Airlock[] airlocks = AirlocksOf(ship);
                int view = FleetShips.ViewId(ship);
                FindPanel(airlocks, view, eye, aim, ref bestAngle, ref target);
            }
            if (target == 0) return Step.None;
            Entry taking;
            // An airlock with no entry can be plugged. One already hacking or hacked offers no
            // step, only its countdown text.
            if (!Entries.TryGetValue(target, out taking)) return Step.Plug;
            taken = TakenText(taking);
            target = 0;
            return Step.None;
        }

        /// <summary>
        /// Narrows bestAngle and sets target for any outside panel within 3 m, aimed at more
        /// closely than the best so far, with nothing in the way. The index used is the airlock's
        /// place in AirlocksOf, the same one the host looks up.
        /// </summary>
        private static void FindPanel(Airlock[] airlocks, int view, Vector3 eye, Vector3 aim, ref float bestAngle, ref long target)
        {
            for (int i = 0; i < airlocks.Length; i++)
            {
                Outside panel = OutsideOf(airlocks[i]);
                if (panel == null || panel.Panel == null) continue;
                // Aimed at the middle of the panel, within 3 m and in sight.
                Vector3 point = panel.Panel.transform.TransformPoint(panel.Middle);
                // The line-of-sight check below stops 0.25 m short of the point, so nothing within
                // that last stretch, such as the panel itself, counts as a blocker.
                Vector3 toIt = point - eye;
                if (toIt.magnitude > 3f) continue;
                float angle = Vector3.Angle(aim, toIt);
                if (angle >= bestAngle || Physics.Linecast(eye, point - toIt.normalized * 0.25f, 134222848, QueryTriggerInteraction.Ignore)) continue;
                bestAngle = angle;
                target = KeyOf(view, i);
            }
        }

        // Whether a point is more than NearShip away from the bounds of a ship's rooms.
        private static bool FarFrom(PlayerControlledShip ship, Vector3 point)
        {
            // The distance is taken in the room collection's local space against its Bounds. With
            // no rooms or empty bounds the ship is never treated as far. Example: a point 40 m
            // past the box gives 1600 > 900, so it counts as far.
            RoomCollection rooms = ship.Hull != null ? ship.Hull.RoomCollection : null;
            if (rooms == null) return false;
            Bounds bounds = rooms.Bounds;
            Vector3 size = bounds.size;
            if (size.x <= 0f || size.y <= 0f || size.z <= 0f) return false;
            return bounds.SqrDistance(rooms.transform.InverseTransformPoint(point)) > 30f * 30f;
        }

        // "AIRLOCK BEING HACKED 1:04" / "AIRLOCK ALREADY HACKED ...": the aim at an airlock already
        // taken, rebuilt only when the seconds change.
        private static string TakenText(Entry entry)
        {
            // Milliseconds are rounded up to whole seconds. Example: 63,400 ms gives 64 and the
            // text "AIRLOCK BEING HACKED 1:04".
            int secondsTen = Mathf.Max(0, Mathf.CeilToInt(MsUntil(entry.Until) / 1000f));
            if (_takenText == null || entry.Key != _takenKey || secondsTen != _takenSeconds)
            {
                _takenKey = entry.Key;
                _takenSeconds = secondsTen;
                _takenText = (entry.State == State.Hacking ? "AIRLOCK BEING HACKED " : "AIRLOCK ALREADY HACKED ") + Clock(secondsTen);
            }
            return _takenText;
        }

        /// <summary>
        /// Within Reach, aimed within 32° closer than 1 m or AimAngle farther out, and with a clear
        /// line stopping 0.15 m short of the point.
        /// </summary>
        private static bool InSight(Vector3 eye, Vector3 aim, Vector3 point)
        {
            Vector3 toIt = point - eye;
            float distance = toIt.magnitude;
            if (distance > Reach || Vector3.Angle(aim, toIt) > (distance < 1f ? 32f : AimAngle)) return false;
            return !Physics.Linecast(eye, point - toIt.normalized * 0.15f, 134222848, QueryTriggerInteraction.Ignore);
        }

        // An enemy aboard a ship can't stay in its cockpit: pushed away from the helm, and after
        // 1.2 s put out past a doorway; warned every 3 s.
        private static void KeepOutOfCockpit()
        {
            // Runs every 0.1 s. It acts only when the local player is alive and aboard an enemy
            // ship whose cockpit was found, with a 0.3 m sphere 1 m above their feet inside that
            // cockpit.
            if (Time.unscaledTime < _nextPush) return;
            _nextPush = Time.unscaledTime + 0.1f;
            LocalPlayer local = LocalPlayer.Instance;
            PlayerControlledShip ship = local != null && !local.IsDead ? FleetShips.AboardShip(local) : null;
            Room cockpit = PvpBoarding.IsEnemyShip(ship) ? CockpitRoom(ship) : null;
            RoomCollection rooms = ship != null && ship.Hull != null ? ship.Hull.RoomCollection : null;
            Vector3 unused = Vector3.zero;
            if (cockpit == null || rooms == null || !rooms.RoomSphereIntersect(cockpit, local.transform.position + local.transform.up, 0.3f, ref unused))
            {
                _inCockpitSince = -1f;
                return;
            }
            if (_inCockpitSince < 0f) _inCockpitSince = Time.unscaledTime;
            Helm helm = ship.GetModule<Helm>();
            // A direction away from the helm, flattened onto the ship's floor plane. When the
            // player stands right on the helm, backwards is used instead.
            Vector3 away = Vector3.ProjectOnPlane(local.transform.position - (helm != null ? helm.transform.position : ship.transform.position), ship.transform.up);
            if (away.sqrMagnitude < 0.01f) away = -local.transform.forward;
            try
            {
                // For the first 1.2 s the player is pushed about every 0.1 s, roughly twelve
                // times. After that they are moved past a doorway.
                if (Time.unscaledTime - _inCockpitSince > 1.2f)
                {
                    Vector3 exit;
                    if (CockpitExit(ship, cockpit, local.transform.position, out exit))
                        local.Locomotion.SetPositionAndRotation(exit, local.transform.rotation, true, true);
                    // The timer is reset even when no exit was found, so another 1.2 s of pushing
                    // comes before the next try.
                    _inCockpitSince = -1f;
                }
                else if (local.Character != null) local.Character.AddForce(away.normalized * 0.5f, 1, true);
            }
            catch (Exception failure) { Log.Failure("Keeping an enemy out of the cockpit", failure); }
            // While the player stays inside, the warning repeats at most every 3 s.
            if (Time.unscaledTime - _lastCockpitWarning > 3f)
            {
                _lastCockpitWarning = Time.unscaledTime;
                try { if (ViewEventBus.Instance != null) ViewEventBus.Instance.OnShowQuickWarning.Publish("ENEMY COCKPIT: YOU CAN'T GO IN HERE"); }
                catch { }
            }
        }

        // Where an enemy in the cockpit is put: past one of its doorways, the nearest first, and
        // preferring a spot checked to be inside the next room.
        private static bool CockpitExit(PlayerControlledShip ship, Room cockpit, Vector3 from, out Vector3 exit)
        {
            // Every cockpit portal and every non-space room beyond it is tried. Each spot scores
            // its portal's distance from the player, plus 1000 when it wasn't confirmed inside the
            // next room. Example: a confirmed spot 8 m away scores 8 and beats an unconfirmed one
            // 2 m away at 1002.
            exit = Vector3.zero;
            RoomCollection rooms = ship.Hull != null ? ship.Hull.RoomCollection : null;
            if (rooms == null || cockpit.PortalConnections == null) return false;
            Vector3 middle;
            if (!RoomMiddle(cockpit, out middle))
            {
                Helm seat = ship.GetModule<Helm>();
                middle = seat != null ? seat.transform.position : cockpit.transform.position;
            }
            float best = float.MaxValue;
            string how = null;
            foreach (RoomPortal portal in cockpit.PortalConnections)
            {
                if (portal == null || portal.RoomConnections == null) continue;
                float dist = Vector3.Distance(from, portal.transform.position);
                foreach (Room other in portal.RoomConnections)
                {
                    if (other == null || other == cockpit || other.InSpace) continue;
                    Vector3 place;
                    string via;
                    bool inside;
                    if (!PastDoorway(rooms, cockpit, other, portal, middle, ship.transform.up, out place, out via, out inside)) continue;
                    float score = inside ? dist : dist + 1000f;
                    if (score >= best) continue;
                    best = score;
                    exit = place;
                    how = via;
                }
            }
            // No candidate at all means the player is left where they are.
            if (how == null) return false;
            Log.InfoOnce("cockpit exit " + how, "PvP: an enemy is put out of a cockpit " + how + ".");
            return true;
        }

        // A spot on the far side of a doorway, flat from the ship's point of view: away from the
        // cockpit's middle, toward the next room's point at the doorway, or toward its middle; the
        // first one inside the next room and not in the cockpit, else the first one found.
        // False when none could be made.
        private static bool PastDoorway(RoomCollection rooms, Room cockpit, Room other, RoomPortal portal, Vector3 middle, Vector3 up,
            out Vector3 point, out string how, out bool inside)
        {
            // The second direction uses the next room's connection point for this portal, taken
            // from the portal's space. It is used only when it lies within RoomConnectRadius + 0.5
            // of the door; otherwise it is zero and gets skipped below.
            Vector3 door = portal.transform.position;
            Vector3 otherPoint;
            Vector3 optionTwo = other.PortalConnectionPoints != null && other.PortalConnectionPoints.TryGetValue(portal, out otherPoint)
                                && portal.transform.TransformPoint(otherPoint) - door is Vector3 t && t.magnitude <= portal.RoomConnectRadius + 0.5f
                ? t : Vector3.zero;
            Vector3 inner;
            Vector3 middleOfOther = RoomMiddle(other, out inner) ? inner - door : Vector3.zero;
            Vector3[] directions = { door - middle, optionTwo, middleOfOther };
            string[] names = { "away from the cockpit's middle", "toward the next room's point at the doorway", "toward the next room's middle" };
            point = door;
            how = null;
            inside = false;
            Vector3 found = Vector3.zero;
            // Each direction is flattened onto the plane across up; one shorter than 0.1 m is
            // skipped. The spot is 1.2 m from the door, and it counts as inside when a 0.3 m
            // sphere meets the next room and a 0.1 m sphere doesn't meet the cockpit. The first
            // unchecked spot is kept as the fallback.
            for (int i = 0; i < directions.Length; i++)
            {
                Vector3 flat = Vector3.ProjectOnPlane(directions[i], up);
                if (flat.sqrMagnitude < 0.01f) continue;
                Vector3 spot = door + flat.normalized * 1.2f;
                if (rooms.RoomSphereIntersect(other, spot, 0.3f, ref found) && !rooms.RoomSphereIntersect(cockpit, spot, 0.1f, ref found))
                { point = spot; how = names[i]; inside = true; return true; }
                if (how == null) { point = spot; how = names[i] + " (not checked to be in the next room)"; }
            }
            return how != null;
        }

        // A room's middle: its collider's middle, else a box room's own Center, else where it is.
        private static bool RoomMiddle(Room room, out Vector3 middle)
        {
            // Starts at the room's position, which is what is left in middle when false is
            // returned. A collider whose bounds are near zero in size doesn't count.
            middle = room.transform.position;
            Collider collider = room.GetComponent<Collider>();
            if (collider != null)
            {
                Bounds bounds = collider.bounds;
                if (bounds.size.sqrMagnitude > 0.01f) { middle = bounds.center; return true; }
            }
            if (room.ColliderType != ColliderType.BoxCollider) return false;
            middle = room.transform.TransformPoint(room.Center);
            return true;
        }

        /// <summary>
        /// Registers the three messages. HackPlug and HackPull act only on an active master;
        /// HackTaken goes from the host back to the client that plugged in.
        /// </summary>
        public static void Listen()
        {
            Net.On(Msg.HackPlug, delegate (int sender, object[] data)
            {
                // The room is read first so the checks see the current entries and used terminals.
                if (!PhotonNetwork.IsMasterClient || !(Active)) return;
                ReadRoom();
                // Missing values default to −1, which fail the lookups and lead to the first
                // refusal.
                int terminalView = Net.Get<int>(data, 0, -1);
                int shipView = Net.Get<int>(data, 1, -1);
                int index = Net.Get<int>(data, 2, -1);
                Airlock airlock = AirlockAt(shipView, index);
                PlayerControlledShip ship = ShipOfView(shipView);
                Vector3 outward = Vector3.forward;
                AirlockButtonPanel panel = airlock != null ? OutsidePanel(airlock, out outward) : null;
                CarryableObject terminal = HackTerminal.Find(terminalView);

                string refusal = null;
                // The first failing check, in this order, is sent back to the sender as a notice
                // and the request is dropped.
                if (airlock == null || ship == null || panel == null) refusal = "That airlock can't be hacked.";
                else if (!PvpBoarding.IsEnemyOf(sender, ship)) refusal = "That's your own ship's airlock.";
                else if (Entries.ContainsKey(KeyOf(shipView, index))) refusal = "That airlock is being hacked already, or is hacked.";
                else if (terminal == null || terminal.photonView.OwnerActorNr != sender || !CarriedBy(sender, terminal)) refusal = "You need to be holding a hacking terminal.";
                else if (UsedTerminals.Contains(terminalView)) refusal = "That hacking terminal has been used already.";
                else if (!Near(sender, panel, HostReach)) refusal = "Get closer to the airlock's outside panel.";
                if (refusal != null)
                {
                    Net.ToActor(sender, Msg.Notice, refusal);
                    return;
                }
                Vector3 point;
                Quaternion rotation;
                // The pose is found in world space and stored relative to the ship, so every
                // client places the model on its own copy of the ship.
                PanelPose(panel, outward, out point, out rotation);
                // The hack runs for HackMs from the host's reading of the shared clock.
                Entries[KeyOf(shipView, index)] = new Entry
                {
                    Ship = shipView, Index = index, State = State.Hacking, Until = Now + HackMs,
                    Team = FleetShips.TeamOfActor(sender),
                    Position = ship.transform.InverseTransformPoint(point),
                    Rotation = Quaternion.Inverse(ship.transform.rotation) * rotation,
                };
                // From now on the same terminal is refused, and the host destroys it after
                // RemoveSeconds if it's still there.
                UsedTerminals.Add(terminalView);
                UsedRemoveAt.Add(Time.unscaledTime + RemoveSeconds);
                // Written to the room so every client shows the model and countdowns, before the
                // sender is told to consume the terminal.
                WriteRoom();
                Net.ToActor(sender, Msg.HackTaken, terminalView);
                Log.Info("PvP: " + NameOf(sender) + " started hacking an airlock of " + FleetShips.Describe(ship) + ".");
                Notice.ShowAll(NameOf(sender) + " (" + PvpTeams.TeamName(FleetShips.TeamOfActor(sender)) + ") is hacking " + FleetShips.Describe(ship) + "'s airlock: one minute to pull the terminal out!");
            });

            // Given up: just removed.
            Net.On(Msg.HackTaken, delegate (int sender, object[] data)
            {
                // Only a message from the host is acted on.
                if (!Net.FromHost(sender)) return;
                CarryableObject terminal = HackTerminal.Find(Net.Get<int>(data, 0, -1));
                if (terminal != null) HackTerminal.Consume(terminal);
            });

            Net.On(Msg.HackPull, delegate (int sender, object[] data)
            {
                if (!PhotonNetwork.IsMasterClient || !(Active)) return;
                ReadRoom();
                long key = KeyOf(Net.Get<int>(data, 0, -1), Net.Get<int>(data, 1, -1));
                Entry entry;
                // A pull is ignored for an unknown key, an entry already in Access, or one with
                // under 250 ms left, which then goes on to access.
                if (!Entries.TryGetValue(key, out entry) || entry.State != State.Hacking || MsUntil(entry.Until) < 250) return;
                Airlock airlock = AirlockAt(entry.Ship, entry.Index);
                PlayerControlledShip ship = ShipOfView(entry.Ship);
                Vector3 outward = Vector3.forward;
                AirlockButtonPanel panel = airlock != null ? OutsidePanel(airlock, out outward) : null;
                // The sender must be watching themselves, be on the ship's team, and be within
                // HostReach of the outside panel; otherwise the pull is dropped without a notice.
                // A missing panel fails Near.
                if (ship == null || Spectator.WatchState(sender) != CrewState.Playing
                    || FleetShips.TeamOfActor(sender) != FleetShips.TeamOfSlot(FleetShips.Slot(ship)) || !Near(sender, panel, HostReach)) return;
                Entries.Remove(key);
                WriteRoom();
                Log.Info("PvP: " + NameOf(sender) + " pulled a hacking terminal out of " + FleetShips.Describe(ship) + "'s airlock.");
                Notice.ShowAll(NameOf(sender) + " pulled the hacking terminal out of " + FleetShips.Describe(ship) + "'s airlock.");
            });
        }

        /// <summary>
        /// Measured from the character's position to the centre of the target's renderer bounds; a
        /// dead or missing character always fails.
        /// </summary>
        private static bool Near(int actor, Component target, float reach)
        {
            if (target == null) return false;
            Player player = FleetShips.CharacterOf(actor);
            return player != null && !PlayerLife.IsDead(player) && Vector3.Distance(player.transform.position, BoundsOf(target).center) <= reach;
        }

        private static bool CarriedBy(int actor, CarryableObject item)
        {
            Player player = FleetShips.CharacterOf(actor);
            // True only when the item is exactly the character's current payload.
            return player != null && !PlayerLife.IsDead(player) && player.Carrier != null && player.Carrier.Payload == item;
        }

        // Master only: forgets used terminals that are gone, and removes any still there
        // RemoveSeconds after being used. Whether the list changed.
        private static bool RemoveUsedTerminals()
        {
            // Terminals that no longer exist are dropped from both lists, which counts as a change
            // and gets written. Those still present past their time are destroyed, and their time
            // is pushed on, so the list only shrinks on a later pass once Find returns null.
            bool changed = false;
            for (int i = UsedTerminals.Count - 1; i >= 0; i--)
            {
                CarryableObject terminal = HackTerminal.Find(UsedTerminals[i]);
                if (terminal == null) { UsedTerminals.RemoveAt(i); UsedRemoveAt.RemoveAt(i); changed = true; continue; }
                if (Time.unscaledTime < UsedRemoveAt[i]) continue;
                // Tried again after another RemoveSeconds if it's still there.
                UsedRemoveAt[i] = Time.unscaledTime + RemoveSeconds;
                HackTerminal.Destroy(terminal);
                Log.Info(
                    "PvP: a plugged-in hacking terminal was still there after " + RemoveSeconds +
                    " s; the host removed it."
                );
            }
            return changed;
        }

        private static string NameOf(int actor)
        {
            Photon.Realtime.Player player = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(actor) : null;
            // Falls back to "A player" when there is no room, no such player or no nickname.
            return player == null || string.IsNullOrEmpty(player.NickName) ? "A player" : player.NickName;
        }

        public static void Tick()
        {
            // Master only, at most one write per tick, covering both the used list and the hacks.
            if (!PhotonNetwork.IsMasterClient || !(Active)) return;
            try
            {
                ReadRoom();
                bool changed = RemoveUsedTerminals();
                if (Entries.Count > 0) changed |= RunHacks();
                if (changed) WriteRoom();
            }
            catch (Exception error) { Log.Failure("Running hacks", error); }
        }

        // Master only, after ReadRoom.
        private static bool RunHacks()
        {
            // The entries are copied first because entries are removed inside the loop. Entries
            // whose ship or airlock has gone are dropped. An expired hack becomes Access with a
            // deadline of now plus AccessMs, counted from the tick that notices it; an expired
            // Access is removed. Example: plugged at 1,000,000 ms, Until 1,060,000; a tick at
            // 1,060,050 sets Until to 1,360,050.
            bool changed = false;
            TickEntries.Clear();
            foreach (Entry entry in Entries.Values) TickEntries.Add(entry);
            try
            {
                foreach (Entry entry in TickEntries)
                {
                    PlayerControlledShip ship = ShipOfView(entry.Ship);
                    if (ship == null || AirlockAt(entry.Ship, entry.Index) == null) { Entries.Remove(entry.Key); changed = true; continue; }
                    if (MsUntil(entry.Until) > 0) continue;
                    if (entry.State == State.Hacking)
                    {
                        entry.State = State.Access;
                        entry.Until = Now + AccessMs;
                        Log.Info("PvP: " + PvpTeams.TeamName(entry.Team) + " hacked an airlock of " + FleetShips.Describe(ship) + ".");
                        Notice.ShowAll(PvpTeams.TeamName(entry.Team) + " hacked " + FleetShips.Describe(ship) + "'s airlock: " + PvpTeams.TeamName(entry.Team) + " can open its doors for five minutes!");
                    }
                    else
                    {
                        Entries.Remove(entry.Key);
                        Notice.ShowAll(PvpTeams.TeamName(entry.Team) + "'s door access to " + FleetShips.Describe(ship) + " is over.");
                    }
                    changed = true;
                }
            }
            finally { TickEntries.Clear(); }
            return changed;
        }

        // Debug: the host gives a team door access to a ship for seconds.
        public static string DebugAccess(PlayerControlledShip ship, int team, float seconds)
        {
            // Writes an Access entry for airlock 0 with a zero pose, replacing any entry there;
            // Access entries never get a model. Seconds become milliseconds, truncated toward
            // zero. The panel count is only for the returned report.
            if (!PhotonNetwork.IsMasterClient || ship == null) return "not the host, or no ship";
            Airlock[] airlocks = AirlocksOf(ship);
            if (airlocks.Length == 0) return "the ship has no airlock";
            ReadRoom();
            int view = FleetShips.ViewId(ship);
            Entries[KeyOf(view, 0)] = new Entry
            {
                Ship = view, Index = 0, State = State.Access, Until = Now + (int) (seconds * 1000),
                Team = team, Position = Vector3.zero, Rotation = Quaternion.identity,
            };
            WriteRoom();
            Vector3 unused;
            int panels = 0;
            foreach (Airlock airlock in airlocks) if (OutsidePanel(airlock, out unused) != null) panels++;
            return PvpTeams.TeamName(team) + " has door access to " + FleetShips.Describe(ship) + " for " + seconds + " s (" + airlocks.Length + " airlocks, " + panels + " with an outside panel)";
        }
    }
}
