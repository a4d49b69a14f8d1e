using System;
using System.Collections.Generic;
using CG.Game;
using CG.Game.Player;
using CG.Space;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// The player ships in one session.
    ///
    /// Every place that asks "which ship is mine?" asks this. With a single ship in play every one of
    /// these answers is that ship.
    /// </summary>
    internal static class FleetShips
    {
        public const string Feature = "Two player ships";

        /// <summary>Room property holding the ships' view ids in slot order.</summary>
        private const string KeyShips = "VCF_Ships";

        // Cached on the host, which is the only one writing the property; valid for the room it was written in.
        private static int[] _hostShips;
        private static string _hostShipsRoom;
        private static readonly List<PlayerControlledShip> Registered = new List<PlayerControlledShip>();
        private static readonly Dictionary<int, PlayerControlledShip> OwnerCache = new Dictionary<int, PlayerControlledShip>();
        private static readonly Dictionary<int, float> NotOnShip = new Dictionary<int, float>();
        private static readonly Dictionary<int, int> KnownSlots = new Dictionary<int, int>();

        /// <summary>More than one ship is registered.</summary>
        public static bool Active
        {
            get
            {
                Prune();
                return Registered.Count > 1;
            }
        }

        public static IList<PlayerControlledShip> All
        {
            get
            {
                Prune();
                return Registered;
            }
        }

        // A destroyed ship shows up as null in the list; drop it.
        private static void Prune()
        {
            for (int i = Registered.Count - 1; i >= 0; i--)
            {
                if (Registered[i] == null) Registered.RemoveAt(i);
            }
        }

        public static void Register(PlayerControlledShip ship)
        {
            // Registering a second ship changes who owns what, so both ownership caches start
            // over.
            if (ship == null || Registered.Contains(ship)) return;
            Registered.Add(ship);
            OwnerCache.Clear();
            NotOnShip.Clear();
            if (Registered.Count > 1) Log.Info("Player ship " + Registered.Count + " is in the game (view " + ViewId(ship) + ").");
        }

        public static void Unregister(PlayerControlledShip ship)
        {
            bool hadTwo = Registered.Count > 1;
            // Slot() stores the ship's slot in KnownSlots while its view id still resolves, so
            // later lookups by that view id keep the same answer.
            Slot(ship); // remember the slot before the ship disappears
            Registered.Remove(ship);
            OwnerCache.Clear();
            NotOnShip.Clear();
            Prune();
            // With no ships left, no remembered slot can apply to the next set of ships.
            if (Registered.Count <= 0) KnownSlots.Clear();
            // With only one ship left, it becomes everyone's ship.
            if (hadTwo && Registered.Count == 1)
            {
                try
                {
                    if (ClientGame.Current != null) ClientGame.Current.PlayerShip = Registered[0];
                    Log.Info("Only " + Describe(Registered[0]) + " is left; it is everyone's ship now.");
                }
                catch (Exception e) { Log.Failure("Making the remaining ship everyone's ship", e); }
            }
        }

        public static int ViewId(PlayerControlledShip ship)
        {
            // A ship whose view is gone or throws reads as view 0, so callers never need their own
            // try.
            try { return ship != null && ship.photonView != null ? ship.photonView.ViewID : 0; }
            catch { return 0; }
        }

        /// <summary>The ship list the host announced, index-aligned with everyone's slots; null when there is none.</summary>
        private static int[] PublishedShips()
        {
            // The host's own copy is used only in the room it was written for; in any other room,
            // or after losing host, it is dropped and the room property is read instead.
            if (_hostShips != null)
            {
                if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Name == _hostShipsRoom) return _hostShips;
                _hostShips = null;
            }
            object value;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null ||
                !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeyShips, out value)) return null;
            // A property of any other type reads as "nothing published" rather than failing.
            return value as int[];
        }

        /// <summary>Announce the ships in slot order. Host only.</summary>
        public static void PublishShips(IList<PlayerControlledShip> bySlot)
        {
            // A ship that cannot be resolved is published as view 0, which keeps the later slots
            // at their indices.
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null || bySlot == null) return;
            int[] views = new int[bySlot.Count];
            for (int i = 0; i < views.Length; i++) views[i] = ViewId(bySlot[i]);
            // The answers are about to change, so none of the remembered ones may stand.
            KnownSlots.Clear();
            // The host caches its own array because the room property is set asynchronously and
            // reads would otherwise lag behind the publish.
            _hostShips = views;
            _hostShipsRoom = PhotonNetwork.CurrentRoom.Name;
            PhotonNetwork.CurrentRoom.SetCustomProperties(
                new Hashtable { { KeyShips, views } }, null, null);
        }

        /// <summary>How many ships the host announced; 1 when it announced none.</summary>
        public static int PublishedCount
        {
            get
            {
                int[] views = PublishedShips();
                // Both "nothing published" and an empty list count as one ship, the single-ship
                // session.
                return views == null || views.Length == 0 ? 1 : views.Length;
            }
        }

        /// <summary>Clear what the previous expedition published. Host only - the properties are its to write.</summary>
        public static void ClearRoom()
        {
            // Local caches go on every machine; only the host goes on to clear the shared
            // properties.
            _hostCrew = null;
            _hostShips = null;
            KnownSlots.Clear();
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            // The host holds an empty crew for this room, so Crew() answers "nobody" at once
            // instead of the stale property.
            _hostCrew = new int[0];
            _hostCrewRoom = PhotonNetwork.CurrentRoom.Name;
            _hostShips = new int[0];
            _hostShipsRoom = PhotonNetwork.CurrentRoom.Name;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
            {
                { KeyShips, null }, { KeyCrew, null }, { "VCF_ResStart", null }
            }, null, null);
        }

        /// <summary>Which slot a ship occupies: the published list, then a remembered answer, then its rank by view id.</summary>
        public static int Slot(PlayerControlledShip ship)
        {
            if (ship == null) return -1;
            int view = ViewId(ship), known;

            // The published list first, and over anything remembered.
            int[] published = PublishedShips();
            if (published != null)
            {
                int i = Array.IndexOf(published, view);
                // A published index is remembered, so the ship keeps its slot after the list
                // changes or the ship leaves it.
                if (i >= 0) { KnownSlots[view] = i; return i; }
            }
            if (KnownSlots.TryGetValue(view, out known)) return known;

            Prune();
            // With nothing published or remembered, the slot is the count of registered ships with
            // a lower view id; e.g. views 1001, 2001 and 3001 give slots 0, 1 and 2.
            int slot = 0;
            foreach (PlayerControlledShip other in Registered)
            {
                if (other != ship && ViewId(other) < view) slot++;
            }
            return slot;
        }

        public static PlayerControlledShip BySlot(int slot)
        {
            if (slot < 0) return null;
            Prune();
            foreach (PlayerControlledShip s in Registered)
            {
                // If two ships report the same slot, the first registered wins.
                if (Slot(s) == slot) return s;
            }
            return null;
        }

        public static bool IsAlive(int slot)
        {
            PlayerControlledShip s = BySlot(slot);
            try { return s != null && !s.StartedDeath; }
            catch { return false; }
        }

        public static List<int> AliveSlots()
        {
            List<int> slots = new List<int>();
            Prune();
            foreach (PlayerControlledShip s in Registered)
            {
                int slot = Slot(s);
                bool dying;
                // A ship whose death state cannot be read is counted as dying.
                try { dying = s.StartedDeath; } catch { dying = true; }
                // Duplicate slots collapse to one, and the result is sorted ascending.
                if (slot >= 0 && !dying && !slots.Contains(slot)) slots.Add(slot);
            }
            slots.Sort();
            return slots;
        }

        // ---- PvP: which team a slot belongs to ----------------------------------------------------

        /// <summary>Team of a slot: 0 = A, 1 = B; 0 for every slot outside a team match, -1 for no slot.</summary>
        public static int TeamOfSlot(int slot)
        {
            return FleetSlots.TeamOf(slot, FleetApi.IsTeamMatch);
        }

        public static List<int> AliveSlotsOfTeam(int team)
        {
            List<int> all = AliveSlots();
            // Outside PvP every alive slot is returned whatever team is asked for.
            if (FleetSession.IsPvP) all.RemoveAll(delegate(int s) { return TeamOfSlot(s) != team; });
            return all;
        }

        // ---- Crews: who is flying which ship ------------------------------------------------------
        // The host publishes the whole crew list as one room property, so every machine reads the same answer.
        private const string KeyCrew = "VCF_Crew";

        // Cached on the host, for the same reason as the ship slots above.
        private static int[] _hostCrew;
        private static string _hostCrewRoom;

        /// <summary>
        /// The crew array is a flat run of 4-int entries; e.g. actor 3 on team 1 in slot 1,
        /// playing, is {3, 1, 1, state}. A trailing partial entry is ignored.
        /// </summary>
        private const int EntrySize = 4; // actor, team, slot, state

        /// <summary>The crew list as the host published it.</summary>
        private static int[] Crew()
        {
            if (_hostCrew != null)
            {
                if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Name == _hostCrewRoom) return _hostCrew;
                _hostCrew = null;
            }
            object value;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null ||
                !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeyCrew, out value)) return null;
            return value as int[];
        }

        public static Dictionary<int, CrewEntry> Crews()
        {
            Dictionary<int, CrewEntry> crews = new Dictionary<int, CrewEntry>();
            int[] raw = Crew();
            if (raw == null) return crews;
            for (int i = 0; i + EntrySize <= raw.Length; i += EntrySize)
            {
                CrewEntry e = new CrewEntry();
                // The state goes through byte, matching how PublishCrew writes it.
                e.Actor = raw[i]; e.Team = raw[i + 1]; e.Slot = raw[i + 2]; e.State = (CrewState)(byte)raw[i + 3];
                // A repeated actor number keeps its last entry.
                crews[raw[i]] = e;
            }
            return crews;
        }

        /// <summary>One player's entry; Team -1 when nobody has announced him.</summary>
        public static bool TryGetEntry(int actor, out CrewEntry entry)
        {
            int[] raw = Crew();
            if (raw != null)
            {
                for (int i = 0; i + EntrySize <= raw.Length; i += EntrySize)
                {
                    // Unlike Crews(), this returns the first entry for an actor.
                    if (raw[i] != actor) continue;
                    entry = new CrewEntry(); entry.Actor = actor; entry.Team = raw[i + 1]; entry.Slot = raw[i + 2]; entry.State = (CrewState)(byte)raw[i + 3];
                    return true;
                }
            }
            // Without an entry, the player is reported as playing with no team or slot, so callers
            // must check the return value.
            entry = new CrewEntry(); entry.Actor = actor; entry.Team = -1; entry.Slot = -1; entry.State = CrewState.Playing;
            return false;
        }

        /// <summary>The ship slot a player is flying, or -1 when he is not flying one.</summary>
        public static int CrewSlot(int actor)
        {
            CrewEntry e;
            if (!TryGetEntry(actor, out e) || e.State != CrewState.Playing) return -1;
            return e.Slot;
        }

        /// <summary>The PvP team a player belongs to, spectating included. -1 when unknown.</summary>
        public static int TeamOfActor(int actor)
        {
            CrewEntry e;
            return TryGetEntry(actor, out e) ? e.Team : -1;
        }

        public static bool IsSpectator(int actor)
        {
            CrewEntry e;
            return TryGetEntry(actor, out e) && e.IsSpectator;
        }

        /// <summary>Actor number -> slot, playing only.</summary>
        public static Dictionary<int, int> CrewMap()
        {
            Dictionary<int, int> map = new Dictionary<int, int>();
            foreach (CrewEntry e in Crews().Values)
            {
                if (e.State == CrewState.Playing && e.Slot >= 0) map[e.Actor] = e.Slot;
            }
            return map;
        }

        /// <summary>Publish a whole crew list. Host only.</summary>
        public static void PublishCrew(Dictionary<int, CrewEntry> crews)
        {
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            // Every entry in the dictionary is written, including spectators and entries with slot
            // -1.
            int[] raw = new int[crews.Count * EntrySize];
            int i = 0;
            foreach (CrewEntry e in crews.Values)
            {
                raw[i++] = e.Actor; raw[i++] = e.Team; raw[i++] = e.Slot; raw[i++] = (byte)e.State;
            }
            _hostCrew = raw;
            _hostCrewRoom = PhotonNetwork.CurrentRoom.Name;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KeyCrew, raw } }, null, null);
        }

        public static void ClearCrews()
        {
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            PublishCrew(new Dictionary<int, CrewEntry>());
        }

        public static CrewEntry Playing(int actor, int slot)
        {
            CrewEntry e = new CrewEntry();
            // The team follows from the slot, e.g. slot 3 in a team match is team 1.
            e.Actor = actor; e.Team = TeamOfSlot(slot); e.Slot = slot; e.State = CrewState.Playing;
            return e;
        }

        public static int CrewCount(int slot)
        {
            int count = 0;
            foreach (CrewEntry e in Crews().Values) if (e.State == CrewState.Playing && e.Slot == slot) count++;
            return count;
        }

        // ---- Which character is mine --------------------------------------------------------------

        public static PlayerControlledShip ShipOfActor(int actor)
        {
            int slot = CrewSlot(actor);
            return slot < 0 ? null : BySlot(slot);
        }

        public static int LocalActor
        {
            get { return PhotonNetwork.LocalPlayer == null ? -1 : PhotonNetwork.LocalPlayer.ActorNumber; }
        }

        /// <summary>The ship I am crewing - mine, not the ship closest to me.</summary>
        public static PlayerControlledShip LocalShip
        {
            get { return ShipOfActor(LocalActor); }
        }

        /// <summary>The ship whose platform carries this player - which is not always his own ship.</summary>
        public static PlayerControlledShip AboardShip(Player player)
        {
            if (player == null) return null;
            try
            {
                // The zoned platform wins over the platform the player stands on.
                Gameplay.SpacePlatforms.SpacePlatform platform = player.ZonedPlatform != null ? player.ZonedPlatform : player.Platform;
                return platform != null ? platform.GetComponent<PlayerControlledShip>() : null;
            }
            catch { return null; }
        }

        /// <summary>The ship the player chose to watch; it comes first in <see cref="ViewShip"/> while it is registered.</summary>
        public static PlayerControlledShip Watched;

        /// <summary>
        /// Which ship to frame when something asks for "the" ship.
        ///
        /// Order: the watched ship, then the ship the local player stands in (outside PvP), then his own
        /// ship, then in PvP an alive ship of his team, then the ship he stands in, then the first alive
        /// ship, then the first registered one.
        /// </summary>
        public static PlayerControlledShip ViewShip
        {
            get
            {
                // A watched ship that has been unregistered or destroyed is ignored, not cleared.
                if (Watched != null && Registered.Contains(Watched)) return Watched;

                PlayerControlledShip aboard;
                try { aboard = AboardShip(LocalPlayer.Instance); }
                catch { aboard = null; }
                // In PvP the ship a player stands in comes later, so standing on an enemy ship
                // does not reframe it.
                if (aboard != null && !FleetSession.IsPvP) return aboard;
                PlayerControlledShip mine = LocalShip;
                if (mine != null) return mine;

                // PvP: a player without a ship of his own still frames a ship of his team.
                if (FleetSession.IsPvP)
                {
                    int team = TeamOfActor(LocalActor);
                    if (team >= 0)
                    {
                        foreach (int slot in AliveSlotsOfTeam(team))
                        {
                            PlayerControlledShip own = BySlot(slot);
                            if (own != null) return own;
                        }
                    }
                }
                if (aboard != null) return aboard;
                foreach (int slot in AliveSlots())
                {
                    PlayerControlledShip s = BySlot(slot);
                    if (s != null) return s;
                }
                Prune();
                return Registered.Count > 0 ? Registered[0] : null;
            }
        }

        // ---- Ownership ----------------------------------------------------------------------------
        // An object can be attributed to a ship explicitly while it is being spawned, before it has any
        // hierarchy to walk; otherwise the hierarchy is the answer.
        private static readonly Dictionary<int, PlayerControlledShip> Assigned = new Dictionary<int, PlayerControlledShip>();

        public static void AssignOwner(Component component, PlayerControlledShip ship)
        {
            if (component == null) return;
            // Assigning null removes the explicit owner.
            if (ship == null) { Assigned.Remove(component.GetInstanceID()); return; }
            Assigned[component.GetInstanceID()] = ship;
        }

        /// <summary>The explicitly assigned ship, or null.</summary>
        public static PlayerControlledShip AssignedOwner(Component component)
        {
            PlayerControlledShip ship;
            return component != null && Assigned.TryGetValue(component.GetInstanceID(), out ship) && ship != null ? ship : null;
        }

        /// <summary>
        /// The ship an object belongs to - explicitly assigned, parented under one, orbiting one, inside its
        /// hull or carried on its platform - or null when it is none of these.
        ///
        /// Answers are cached, except for carryable objects, which can be dropped; an object on no ship is
        /// remembered as such for a second.
        /// </summary>
        public static PlayerControlledShip OwnerOf(Component component)
        {
            if (component == null) return null;
            int id;
            try { id = component.GetInstanceID(); }
            catch { return null; }
            PlayerControlledShip owner;
            // An explicit assignment outranks every cache and the hierarchy.
            if (Assigned.TryGetValue(id, out owner) && owner != null) return owner;
            if (OwnerCache.TryGetValue(id, out owner) && owner != null) return owner;
            float negative;
            // The negative answer expires after one second of unscaled time, so pausing the game
            // does not prolong it.
            if (NotOnShip.TryGetValue(id, out negative) && Time.unscaledTime < negative) return null;

            // The checks run in order: parent ship, orbit root, enclosing hull, then carried-on
            // platform.
            owner = component.GetComponentInParent<PlayerControlledShip>();
            if (owner == null)
            {
                OrbitObject orbit = component as OrbitObject;
                if (orbit != null) owner = orbit.GetRootSpatialParent() as PlayerControlledShip;
            }
            if (owner == null)
            {
                CG.Ship.Hull.ShipHull hull = component.GetComponentInParent<CG.Ship.Hull.ShipHull>();
                if (hull != null) owner = hull.Ship;
            }
            if (owner == null)
            {
                CG.Objects.CarryableObject carried = component as CG.Objects.CarryableObject;
                if (carried != null && carried.ParentPlatform != null) owner = carried.ParentPlatform.GetComponent<PlayerControlledShip>();
            }
            // A carried item can be dropped, and a dropped item is no longer on any ship at all.
            if (owner != null && !(component is CG.Objects.CarryableObject)) OwnerCache[id] = owner;
            if (owner == null && !(component is CG.Objects.CarryableObject))
            {
                // The negative cache is simply dropped once it exceeds 4096 entries, which bounds
                // its size.
                if (NotOnShip.Count > 4096) NotOnShip.Clear();
                NotOnShip[id] = Time.unscaledTime + 1f;
            }
            return owner;
        }

        /// <summary>
        /// Which ship's interior contains a point, or null when it is clear of every ship. Tested hull by
        /// hull, room by room.
        /// </summary>
        public static PlayerControlledShip InteriorAt(Vector3 point)
        {
            Prune();
            foreach (PlayerControlledShip ship in Registered)
            {
                try
                {
                    CG.Ship.Hull.ShipHull hull = ship.Hull;
                    Gameplay.Atmosphere.RoomCollection rooms = hull != null ? hull.RoomCollection : null;
                    if (rooms == null) continue;
                    Bounds b = rooms.Bounds;
                    // A 1-unit margin on the rooms' local bounds is a cheap reject before the
                    // per-room sphere tests.
                    b.Expand(1f);
                    if (!b.Contains(rooms.transform.InverseTransformPoint(point))) continue;
                    Vector3 at = default(Vector3);
                    foreach (Gameplay.Atmosphere.Room room in rooms.Rooms)
                    {
                        // Rooms open to space do not count as interior; the point is tested as a
                        // 0.25 sphere.
                        if (room != null && !room.InSpace && rooms.RoomSphereIntersect(room, point, 0.25f, ref at)) return ship;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>A short name for one ship: "ship 1", "ship 2"..., or the team name in PvP.</summary>
        public static string Describe(PlayerControlledShip ship)
        {
            int slot = Slot(ship);
            if (slot < 0) return "a ship";
            if (!FleetSession.IsPvP) return "ship " + (slot + 1);
            return FleetSlots.Name(slot, true);
        }

        /// <summary>The gameplay character behind an actor number, whichever actor it is.</summary>
        public static Player CharacterOf(int actor)
        {
            ClientGame game = ClientGame.Current;
            if (game == null || game.Players == null) return null;
            foreach (Player p in game.Players)
            {
                if (p == null) continue;
                PhotonView view = p.photonView;
                // The creator actor also matches, so a character still resolves after its view
                // changes owner.
                if (view != null && (view.OwnerActorNr == actor || view.CreatorActorNr == actor)) return p;
            }
            return null;
        }
    }
}
