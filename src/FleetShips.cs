/*
 * Tracks the player ships on this machine and the host's ship and crew lists, and answers each
 * ship's slot, team and crew, which ship owns an object or point, and which ship the camera
 * follows. The host writes both lists as int arrays under room custom properties. It also keeps
 * its own copies, which it prefers while it is still master client in the same room, and
 * KeepRoomCopies writes them back when the room's copies drift. Other machines read the room
 * properties directly. Registered ships are pruned of destroyed entries at most once per frame,
 * and the view ship is cached per frame and reset by ViewChanged whenever lists, registrations or
 * the watched ship change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Game.Player;
using CG.GameLoopStateMachine;
using CG.Objects;
using CG.Ship.Hull;
using CG.Space;
using ExitGames.Client.Photon;
using Gameplay.Atmosphere;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using Photon.Realtime;
using ToolClasses;
using UnityEngine;
using Player = CG.Game.Player.Player;
using Room = Photon.Realtime.Room;

namespace VoidCrewFleet
{
    /// The player ships: the ships in the game, the host's published ship and crew lists, which
    /// one a position or an object belongs to, and the one the camera looks out of.
    internal static class FleetShips
    {
        public const string Feature = "Several player ships";

        // host
        private const string KeyShips = "VCF_Ships";
        private const string KeyCrew = "VCF_Crew";     // the published crew list: 4 ints per person
        /// <summary>
        /// Host's own copy of the ship list, valid only while this machine is master client in the
        /// room named by _hostShipsRoom.
        /// </summary>
        private static int[] _hostShips;
        private static string _hostShipsRoom;

        /// The ships on the host's copy of the list, or else the room's.
        private static int[] PublishedShips()
        {
            // The host's copy is used only while this machine is still master client in the same
            // room; after a host switch or room change it is dropped and the room property is read
            // instead.
            if (_hostShips != null)
            {
                if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null
                    && PhotonNetwork.CurrentRoom.Name == _hostShipsRoom)
                    return _hostShips;
                _hostShips = null;
            }
            object v;
            // A missing property or a value that is not an int array gives null, which callers
            // treat as no published list.
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeyShips, out v) ? v as int[] : null;
        }

        /// <summary>Host only: writes the ship list to the room, one view id per ship, in slot order.</summary>
        public static void PublishShips(IList<PlayerControlledShip> bySlot)
        {
            Room room = PhotonNetwork.CurrentRoom;
            // Only the master client writes, and a null list does nothing.
            if (!PhotonNetwork.IsMasterClient || room == null || bySlot == null) return;
            // Each slot holds the ship's view id, or 0 when the ship has no view; IsLost never
            // reports a 0 entry as lost.
            var ids = new int[bySlot.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = ViewId(bySlot[i]);
            KnownSlots.Clear();   // slots are about to be renumbered
            // The local copy is set before the room write, so this machine sees the new list at
            // once without waiting for the property update to return; hostShipsAt records when the
            // host last wrote it.
            _hostShips = ids;
            _hostShipsRoom = PhotonNetwork.CurrentRoom.Name;
            hostShipsAt = Time.realtimeSinceStartup;
            // Forces the view ship to be found again on its next request, since slots may have
            // moved.
            ViewChanged();
            Room r = PhotonNetwork.CurrentRoom;
            r.SetCustomProperties(new Hashtable { { KeyShips, ids } }, null, null);
        }

        /// How many ships the host has put on, whatever the ones here are doing.
        public static int PublishedCount
        {
            // No list, or an empty one, counts as 1: the single ship of an unchanged game.
            // Example: [1001, 2001] gives 2, and null gives 1.
            get { int[] ids = PublishedShips(); return ids == null || ids.Length == 0 ? 1 : ids.Length; }
        }

        /// Empties the room's ships and crew, so a new one starts from the same place as a fresh
        /// original. Only the host writes the room.
        public static void ClearRoom()
        {
            // Local state is cleared on every machine; only the room write below needs the host.
            _hostCrew = null;
            _hostShips = null;
            KnownSlots.Clear();
            ViewChanged();
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;

            // The host keeps an empty crew array rather than null, so KeepRoomCopies still guards
            // it and restores it if the room later holds an old crew; the ship copy stays null and
            // is not guarded.
            _hostCrew = new int[0];
            _hostCrewRoom = PhotonNetwork.CurrentRoom.Name;
            hostCrewAt = Time.realtimeSinceStartup;
            // The ship and crew keys and two further keys are all set to null in one call.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
            {
                { KeyShips, null }, { KeyCrew, null },
                { "VCF_ResStart", null }, { "VCF_JumpLead", null },
            }, null, null);
        }

        /// Is a published ship lost? Lost ships stay on the list so the others keep their numbers; it
        /// only counts when more than one ship was published.
        public static bool PublishedShipLost()
        {
            int[] ids = PublishedShips();
            // With fewer than two published ships nothing counts as lost, even a single ship that
            // is dying.
            if (ids == null || ids.Length < 2) return false;
            // Example: ids [1001, 2001] where slot 1's ship has started dying returns true at i =
            // 1.
            for (int i = 0; i < ids.Length; i++)
                if (IsLost(i)) return true;
            return false;
        }

        /// <summary>Is this slot's ship lost? The slots line up with the view ids published at the start.</summary>
        public static bool IsLost(int slot)
        {
            int[] ids = PublishedShips();
            // Lost means the published entry is nonzero and BySlot finds no ship on that slot or
            // finds one that has started dying.
            return ids != null && slot >= 0 && slot < ids.Length && ids[slot] != 0 && !IsAlive(slot);
        }

        // every ship in the game, from the first one to the last
        private static readonly List<PlayerControlledShip> Registered = new List<PlayerControlledShip>();
        /// <summary>
        /// Component instance id to the ship found above it; cleared whenever a ship registers or
        /// unregisters.
        /// </summary>
        private static readonly Dictionary<int, PlayerControlledShip> OwnerCache = new Dictionary<int, PlayerControlledShip>();
        /// <summary>
        /// Component instance id to the unscaled time until which OwnerOf answers null without
        /// searching again.
        /// </summary>
        private static readonly Dictionary<int, float> NotOnShip = new Dictionary<int, float>();
        /// <summary>
        /// View id to the last published slot seen for it, so a ship that leaves the list keeps its
        /// number; cleared when the list is republished or the room is cleared.
        /// </summary>
        private static readonly Dictionary<int, int> KnownSlots = new Dictionary<int, int>();

        /// <summary>Is there more than one ship right now? Everything else checks this before it does anything.</summary>
        public static bool Active
        {
            // Pruning first means a destroyed ship still on the list does not count.
            get { PruneOncePerFrame(); return Registered.Count > 1; }
        }

        public static List<PlayerControlledShip> All
        {
            // Returns the registry itself, not a copy, so a caller that changes it changes the
            // registry.
            get { PruneOncePerFrame(); return Registered; }
        }

        // The callers outnumber the frames that can change the list (some ask every frame), so clean
        // it at most once per frame.
        private static int prunedFrame = -1;

        private static void PruneOncePerFrame() { PruneAt(Time.frameCount); }

        private static void PruneAt(int frame)
        {
            // Example: ten calls in frame 500 run Prune once, and the first call in frame 501 runs
            // it again.
            if (frame == prunedFrame) return;
            prunedFrame = frame;
            Prune();
        }

        // Drops ships that have been destroyed.
        private static void Prune()
        {
            // Walks backwards so RemoveAt does not skip the entry after a removed one; Unity's ==
            // null is true for destroyed objects as well as null references.
            for (int i = Registered.Count - 1; i >= 0; i--)
                if (Registered[i] == null) { Registered.RemoveAt(i); ViewChanged(); }
        }

        public static void Register(PlayerControlledShip ship)
        {
            // A ship already on the list is ignored, so registering twice changes nothing.
            if (ship == null || Registered.Contains(ship)) return;
            Registered.Add(ship);
            OwnerCache.Clear();   // and not-on-a-ship entries: a verdict about an inside can change
            NotOnShip.Clear();    //   when a ship arrives
            ViewChanged();
            // Logs only from the second ship on.
            if (Registered.Count > 1) Log.Info("Player ship " + Registered.Count + " is in the game (view " + ViewId(ship) + ").");
        }

        public static void Unregister(PlayerControlledShip ship)
        {
            // Whether there were several ships before this removal, used below to catch the drop
            // to exactly one.
            bool second = Registered.Count > 1;
            Slot(ship);   // cache the slot while we still have the answer
            Registered.Remove(ship);
            OwnerCache.Clear();
            NotOnShip.Clear();
            // Also drops any other destroyed ships, so the counts below are accurate.
            Prune();
            ViewChanged();
            if (Registered.Count == 0)
            {
                KnownSlots.Clear();                // no ships left: nothing to remember
                // Component bindings go too, since every ship they could name is gone.
                Assigned.Clear();
            }
            // Only the change from several ships to exactly one goes on; removing the only ship,
            // or going from three to two, stops here.
            if (!second || Registered.Count != 1) return;

            // Down to one again: the remaining ship is the player's for real.
            try
            {
                if (ClientGame.Current != null) ClientGame.Current.PlayerShip = Registered[0];
                // The hand-over still happens during teardown, but it is not logged then.
                if (!TearingDown) Log.Info("Only " + Describe(Registered[0]) + " is left; it is everyone's ship now.");
            }
            catch (Exception e) { Log.Failure("Making the remaining ship everyone's ship", e); }
        }

        /// <summary>
        /// The run is ending: the game is exiting, the session is ending, or the game is quitting to
        /// the menu or has lost its connection.
        /// </summary>
        public static bool TearingDown
        {
            // Any exception while reading game state counts as not tearing down.
            get { try { return MissionClosing(); } catch { return false; } }
        }

        /// <summary>
        /// NoInlining keeps this a separate method, so a failure to load the game types it uses
        /// comes up at its call, where the try in TearingDown catches it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool MissionClosing()
        {
            if (GameExitController.IsExiting) return true;
            GameSession session = GameSessionManager.ActiveSession;
            if (session != null && session.IsEnding) return true;
            GameStateMachine gsm = Singleton<GameStateMachine>.Instance;
            string state = gsm != null && gsm.CurrentState != null ? gsm.CurrentState.GetType().Name : null;
            // The state is matched by its type's name.
            return state == "GSQuitFromMenu" || state == "GSPhotonDisconnected";
        }

        /// The id a network peer addresses this ship by; peers agree on which is which.
        public static int ViewId(PlayerControlledShip ship)
        {
            // 0 means no ship or no view, and any exception also gives 0.
            try { return ship != null && ship.photonView != null ? ship.photonView.ViewID : 0; }
            catch { return 0; }
        }

        /// The index of a ship: its place on the published list, else the one it last had, else its
        /// place among the ships here ordered by network id, which every peer agrees on.
        public static int Slot(PlayerControlledShip ship)
        {
            // -1 means no ship.
            if (ship == null) return -1;
            int id = ViewId(ship);
            int[] ids = PublishedShips();
            if (ids != null)
            {
                // Example: list [1001, 2001, 3001] and a ship with view 2001 gives slot 1, which
                // is also remembered in KnownSlots.
                int i = Array.IndexOf(ids, id);
                if (i >= 0)
                {
                    int prior;
                    // The dictionary is written only when the slot is new or has changed.
                    if (!KnownSlots.TryGetValue(id, out prior) || prior != i) KnownSlots[id] = i;
                    return i;
                }
            }
            // Not on the published list: what it was still keeps its number.
            int kept;
            if (KnownSlots.TryGetValue(id, out kept)) return kept;
            PruneOncePerFrame();
            // Last fallback: count the other ships here with a smaller view id. Example: ships
            // with views 1001, 2001 and 3001 and no list give 3001 slot 2.
            int slot = 0;
            for (int n = 0; n < Registered.Count; n++)
                if (Registered[n] != ship && ViewId(Registered[n]) < id) slot++;
            return slot;
        }

        public static PlayerControlledShip BySlot(int slot)
        {
            if (slot < 0) return null;
            PruneOncePerFrame();
            // Calls Slot for every ship, so each call repeats the list lookup per ship; the first
            // ship whose slot matches wins.
            for (int i = 0; i < Registered.Count; i++) if (Slot(Registered[i]) == slot) return Registered[i];
            return null;
        }

        /// <summary>Is the ship on this slot still there and not dying?</summary>
        public static bool IsAlive(int slot)
        {
            PlayerControlledShip ship = BySlot(slot);
            // A missing ship, or an exception while reading StartedDeath, counts as not alive.
            try { return ship != null && !ship.StartedDeath; } catch { return false; }
        }

        /// <summary>Is there a living ship other than this one?</summary>
        public static bool AnotherLivingShip(PlayerControlledShip ship)
        {
            PruneOncePerFrame();
            for (int i = 0; i < Registered.Count; i++)
            {
                PlayerControlledShip s = Registered[i];
                // Destroyed ships and the ship passed in are skipped; with a null argument any
                // living ship counts.
                if (s != null && s != ship && !s.StartedDeath) return true;
            }
            return false;
        }


        /// <summary>The slots of the living ships, in ascending order, so it is the same on every
        /// machine.</summary>
        public static List<int> AliveSlots()
        {
            var slots = new List<int>();
            AliveSlots(slots);
            return slots;
        }

        /// <summary>Fills a caller-owned list. The overload above allocates on every call, so nothing
        /// that runs per frame per ship may use it.</summary>
        public static void AliveSlots(List<int> slots)
        {
            slots.Clear();
            PruneOncePerFrame();   // iterated directly: BySlot's per-call prune would be N prunes now
            for (int i = 0; i < Registered.Count; i++)
            {
                var s = Registered[i];
                if (s == null) continue;
                int slot = Slot(s);
                // An exception while reading StartedDeath counts as dead, as in IsAlive.
                bool dead; try { dead = s.StartedDeath; } catch { dead = true; }
                // The fallbacks in Slot can give two ships the same slot, so repeats are dropped.
                if (slot >= 0 && !dead && !slots.Contains(slot)) slots.Add(slot);
            }
            slots.Sort();
        }

        /// <summary>Which team a ship's slot is on.</summary>
        public static int TeamOfSlot(int slot)
        {
            return FleetSlots.TeamOf(slot, FleetApi.IsTeamMatch);
        }

        /// <summary>Who here is still fighting: the living ships of one team. Outside a match that is
        /// every living ship and nothing else changes.</summary>
        public static List<int> AliveSlotsOfTeam(int team)
        {
            // The list is new on each call, so removing entries here touches no caller's list.
            var slots = AliveSlots();
            if (!FleetSession.IsPvP) return slots;
            // Walks backwards so RemoveAt is safe; the team comes from the slot, not from the crew
            // list.
            for (int i = slots.Count - 1; i >= 0; i--)
                if (TeamOfSlot(slots[i]) != team) slots.RemoveAt(i);
            return slots;
        }

        // The crew list: four ints per person - their Photon actor, their team, the slot of their
        // ship, their state. The host publishes it; everyone reads it.
        private const int EntrySize = 4;
        /// <summary>
        /// Host's own crew array; like _hostShips it is used only in the room named by
        /// _hostCrewRoom.
        /// </summary>
        private static int[] _hostCrew;
        private static string _hostCrewRoom;
        /// <summary>
        /// Each list has its own check, so their write-back timing is kept apart.
        /// </summary>
        private static readonly RoomCopyCheck CrewCopy = new RoomCopyCheck();
        private static readonly RoomCopyCheck ShipsCopy = new RoomCopyCheck();
        private static float hostCrewAt = -100f;
        private static float hostShipsAt = -100f;
        /// <summary>
        /// The room seen on the previous KeepRoomCopies call; a new name makes the host take the
        /// room's lists.
        /// </summary>
        private static string lastRoom;

        /// The crew on the host's copy of the list, or else the room's.
        private static int[] Crew()
        {
            // Same rule as PublishedShips: the host copy counts only while this machine is master
            // client in the same room.
            if (_hostCrew != null)
            {
                if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null
                    && PhotonNetwork.CurrentRoom.Name == _hostCrewRoom)
                    return _hostCrew;
                _hostCrew = null;
            }
            object v;
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeyCrew, out v) ? v as int[] : null;
        }

        /// <summary>The crew list as it stands; a different object once it has changed.</summary>
        public static object CrewStamp { get { return Crew(); } }

        /// <summary>Everyone on the crew list, by actor.</summary>
        public static Dictionary<int, CrewEntry> Crews()
        {
            var crews = new Dictionary<int, CrewEntry>();
            int[] list = Crew();
            if (list == null) return crews;
            // Reads whole groups of four only, so trailing ints that do not fill an entry are
            // ignored. Example: [7, 0, 1, 0] gives actor 7, team 0, slot 1, state 0.
            for (int i = 0; i + EntrySize <= list.Length; i += EntrySize)
                crews[list[i]] = new CrewEntry { Actor = list[i], Team = list[i + 1], Slot = list[i + 2], State = (CrewState)list[i + 3] };
            return crews;
        }

        /// <summary>A person's entry on the crew list; without one, a playing entry with no team and
        /// no ship.</summary>
        public static bool TryGetEntry(int actor, out CrewEntry entry)
        {
            int[] list = Crew();
            if (list != null)
            {
                for (int i = 0; i + EntrySize <= list.Length; i += EntrySize)
                {
                    // The first matching entry is returned, whereas in Crews a later one wins.
                    if (list[i] != actor) continue;
                    entry = new CrewEntry { Actor = actor, Team = list[i + 1], Slot = list[i + 2], State = (CrewState)list[i + 3] };
                    return true;
                }
            }
            // The default is still written to entry, so callers that read it after false get no
            // team, no ship and a playing state.
            entry = new CrewEntry { Actor = actor, Team = -1, Slot = -1, State = CrewState.Playing };
            return false;
        }

        /// <summary>The slot of the ship a person is playing aboard, or -1.</summary>
        public static int CrewSlot(int actor)
        {
            CrewEntry entry;
            // Only a Playing entry has a ship; other states and missing entries give -1.
            return TryGetEntry(actor, out entry) && entry.State == CrewState.Playing ? entry.Slot : -1;
        }

        /// <summary>A person's team, or -1.</summary>
        public static int TeamOfActor(int actor)
        {
            CrewEntry entry;
            return TryGetEntry(actor, out entry) ? entry.Team : -1;
        }

        public static bool IsSpectator(int actor)
        {
            CrewEntry entry;
            // A person with no entry is never a spectator.
            return TryGetEntry(actor, out entry) && entry.IsSpectator;
        }

        /// <summary>Host only: writes the crew list to the room.</summary>
        public static void PublishCrew(Dictionary<int, CrewEntry> crews)
        {
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            // Entries follow the dictionary's enumeration order; readers look them up by actor,
            // not by position.
            var list = new int[crews.Count * EntrySize];
            int n = 0;
            foreach (CrewEntry c in crews.Values)
            {
                list[n++] = c.Actor;
                list[n++] = c.Team;
                list[n++] = c.Slot;
                list[n++] = (int)c.State;
            }
            // As in PublishShips, the local copy comes first so this machine reads the new list at
            // once.
            _hostCrew = list;
            _hostCrewRoom = PhotonNetwork.CurrentRoom.Name;
            hostCrewAt = Time.realtimeSinceStartup;
            ViewChanged();
            Room r = PhotonNetwork.CurrentRoom;
            r.SetCustomProperties(new Hashtable { { KeyCrew, list } }, null, null);
        }

        /// <summary>
        /// Host only: on entering a room, takes the room's lists as its own; after that, puts its own
        /// crew and ship lists back whenever the room's copies differ from them.
        /// </summary>
        public static void KeepRoomCopies()
        {
            Room r = PhotonNetwork.CurrentRoom;
            // Leaving the room or losing the host role drops both host copies, so a later host
            // starts again from the room's lists.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || r == null) { lastRoom = null; _hostCrew = null; _hostShips = null; return; }

            float now = Time.realtimeSinceStartup;
            // First call in a new room: the host takes what the room holds and writes nothing this
            // time.
            if (r.Name != lastRoom)
            {
                lastRoom = r.Name;
                // A missing crew list becomes an empty one so it is guarded; a missing ship list
                // stays null and is not guarded.
                if (_hostCrew == null || _hostCrewRoom != r.Name) { _hostCrew = RoomInts(KeyCrew) ?? new int[0]; _hostCrewRoom = r.Name; hostCrewAt = now; }
                int[] live = RoomInts(KeyShips);
                if (_hostShips == null || _hostShipsRoom != r.Name) { if (live != null) { _hostShips = live; _hostShipsRoom = r.Name; hostShipsAt = now; } }
                return;
            }
            // While the message queue is paused the room's copies may not be up to date yet.
            bool busy = !PhotonNetwork.IsMessageQueueRunning;
            // PutBack gets whether the room's crew differs from the host's, the host's last write
            // time, the time now and whether messages are paused; when it agrees, the host writes
            // its copy again and restarts the timer.
            if (CrewCopy.PutBack(_hostCrew != null && _hostCrewRoom == r.Name && !SameInts(RoomInts(KeyCrew), _hostCrew),
                                 hostCrewAt, now, busy)) { hostCrewAt = now; r.SetCustomProperties(new Hashtable { { KeyCrew, _hostCrew } }, null, null); Log.WarnOnce("room crew " + r.Name, "The room's crew list differed from the host's (another player changed it?); the host put its own back."); }
            if (ShipsCopy.PutBack(_hostShips != null && _hostShipsRoom == r.Name && !SameInts(RoomInts(KeyShips), _hostShips),
                                  hostShipsAt, now, busy)) { hostShipsAt = now; r.SetCustomProperties(new Hashtable { { KeyShips, _hostShips } }, null, null); Log.WarnOnce("room ships " + r.Name, "The room's ship list differed from the host's (another player changed it?); the host put its own back."); }
        }

        // What the room itself holds under a key
        private static int[] RoomInts(string key)
        {
            Room r = PhotonNetwork.CurrentRoom;
            object v;
            // A missing room, a missing property or a value that is not an int array gives null.
            return r != null && r.CustomProperties != null && r.CustomProperties.TryGetValue(key, out v) ? v as int[] : null;
        }

        private static bool SameInts(int[] a, int[] b)
        {
            // A null array and an empty one count as equal. Example: SameInts(null, new int[0]) is
            // true.
            int n = a != null ? a.Length : 0;
            if (n != (b != null ? b.Length : 0)) return false;
            for (int i = 0; i < n; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>Host only: empties the crew list, so a fresh run starts without last run's
        /// crew and team choices.</summary>
        public static void ClearCrews()
        {
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            // Goes through PublishCrew, so the host copy, its write time and the view reset are
            // updated the same way.
            PublishCrew(new Dictionary<int, CrewEntry>());
        }

        /// <summary>How many people are playing aboard the ship on this slot.</summary>
        public static int CrewCount(int slot)
        {
            int n = 0;
            // Builds the whole dictionary on each call.
            foreach (var c in Crews().Values) if (c.State == CrewState.Playing && c.Slot == slot) n++;
            return n;
        }

        /// <summary>Is anyone playing aboard this slot's ship who is still in the room? The crew list
        /// can keep people who have left.</summary>
        public static bool HasCrewInRoom(int slot)
        {
            Room r = PhotonNetwork.CurrentRoom;
            if (r == null) return false;
            foreach (var c in Crews().Values)
                if (c.State == CrewState.Playing && c.Slot == slot && r.GetPlayer(c.Actor, false) != null) return true;
            return false;
        }

        /// <summary>Which ship a given person is aboard, or null.</summary>
        public static PlayerControlledShip ShipOfActor(int actor)
        {
            int slot = CrewSlot(actor);
            // No playing entry means no ship, without a search.
            return slot < 0 ? null : BySlot(slot);
        }

        /// <summary>Your own Photon actor number (the shared key), or -1.</summary>
        public static int LocalActor { get { return PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1; } }

        /// <summary>The ship your own crew is aboard, or null.</summary>
        public static PlayerControlledShip LocalShip { get { return ShipOfActor(LocalActor); } }

        /// <summary>
        /// Which ship a character is standing on, if the game says so: the platform of the zone it is
        /// in, else its own platform.
        /// </summary>
        public static PlayerControlledShip AboardShip(Player player)
        {
            if (player == null) return null;
            try
            {
                // The zone's platform comes first, else the character's own; any exception gives
                // null.
                SpacePlatform platform = player.ZonedPlatform != null ? player.ZonedPlatform : player.Platform;
                return platform != null ? platform.GetComponent<PlayerControlledShip>() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The ship picked for the camera to look at; while it is one of the ships here, the view
        /// follows it.
        /// </summary>
        private static PlayerControlledShip _watched;
        public static PlayerControlledShip Watched
        {
            get { return _watched; }
            // Compares references, and only a real change clears the cached view ship.
            set { if (ReferenceEquals(_watched, value)) return; _watched = value; ViewChanged(); }
        }

        /// <summary>
        /// The ship the game shell should answer to right now: the HUD, the camera mode, the scope, the
        /// communication overlays - everything which exists once per player. Null only when there is
        /// no ship to answer for.
        /// </summary>
        public static PlayerControlledShip ViewShip { get { return ViewShipAt(Time.frameCount); } }

        /// <summary>
        /// The ship the game shell should answer to, or null when there is no second ship at all.
        /// </summary>
        public static PlayerControlledShip ActiveViewShip
        {
            get
            {
                int frame = Time.frameCount;
                PruneAt(frame);
                return Registered.Count > 1 ? ViewShipAt(frame) : null;
            }
        }

        // Several things ask this in the same frame: answer once a frame, or again when the answer
        // has been destroyed.
        private static int _viewFrame = -1;
        private static readonly List<int> ViewSlots = new List<int>();
        private static PlayerControlledShip _view;
        private static PlayerControlledShip ViewShipAt(int frame)
        {
            // Recomputes on a new frame, or when the cached ship has been destroyed:
            // ReferenceEquals sees a real reference while Unity's == null reports it destroyed.
            if (frame != _viewFrame || (!ReferenceEquals(_view, null) && _view == null))
            {
                _viewFrame = frame;
                _view = FindViewShip();
            }
            return _view;
        }

        /// <summary>
        /// The next ViewShipAt call recomputes, since frameCount is never -1.
        /// </summary>
        private static void ViewChanged() { _viewFrame = -1; }
        private static PlayerControlledShip FindViewShip()
        {
            // A watched ship wins only while it is still registered.
            if (_watched != null && Registered.Contains(_watched)) return _watched;
            PlayerControlledShip ship;
            // Next comes the ship under the local character, which outside a match settles it.
            try { ship = AboardShip(LocalPlayer.Instance); } catch { ship = null; }
            if (ship != null && !FleetSession.IsPvP) return ship;   // own ship: one camera, one HUD
            // In a match the crew list decides, not where you stand.
            PlayerControlledShip own = LocalShip;
            if (own != null) return own;
            // Not on the crew list: in a match, the first living ship of your team.
            AliveSlots(ViewSlots);
            if (FleetSession.IsPvP)
            {
                int team = TeamOfActor(LocalActor);
                // A person with no team skips this step.
                if (team >= 0)
                    for (int k = 0; k < ViewSlots.Count; k++)
                        if (TeamOfSlot(ViewSlots[k]) == team)
                        {
                            PlayerControlledShip mine = BySlot(ViewSlots[k]);
                            if (mine != null) return mine;
                        }
            }
            // In a match with no crew entry and no team ship, the ship the character stands on is
            // the fallback.
            if (ship != null) return ship;
            // Then the ship on the lowest living slot.
            for (int k = 0; k < ViewSlots.Count; k++)
            {
                PlayerControlledShip s = BySlot(ViewSlots[k]);
                if (s != null) return s;
            }
            PruneOncePerFrame();   // Count is about to be read (empty guard)
            // Last of all the first registered ship, even a dying one; null only when none is
            // registered.
            return Registered.Count > 0 ? Registered[0] : null;
        }

        /// <summary>
        /// Component instance id to its bound ship; cleared when the last ship unregisters.
        /// </summary>
        private static readonly Dictionary<int, PlayerControlledShip> Assigned =
            new Dictionary<int, PlayerControlledShip>();

        /// <summary>
        /// Binds a component to its ship for good, whatever the geometric answers below would say. A
        /// component nobody has assigned answers the geometry as before; passing null clears a binding.
        /// </summary>
        public static void AssignOwner(Component component, PlayerControlledShip ship)
        {
            if (component == null) return;
            if (ship == null) Assigned.Remove(component.GetInstanceID());
            else Assigned[component.GetInstanceID()] = ship;
        }

        /// <summary>The assigned vessel, or null (no binding, or its vessel is gone).</summary>
        public static PlayerControlledShip AssignedOwner(Component component)
        {
            PlayerControlledShip ship;
            // A destroyed vessel gives null, but its binding stays in the table.
            return component != null && Assigned.TryGetValue(component.GetInstanceID(), out ship) && ship != null
                ? ship : null;
        }

        /// <summary>
        /// Which ship an object belongs to: the one it is assigned to, else the ship it sits under, the
        /// root of its orbit, the hull it stands on, or the platform a carried object is on.
        /// </summary>
        public static PlayerControlledShip OwnerOf(Component component)
        {
            if (component == null) return null;
            int id = component.GetInstanceID();
            // An assigned vessel holds whatever the geometry says.
            PlayerControlledShip assigned;
            // A binding to a destroyed ship falls through to the lookups below.
            if (Assigned.TryGetValue(id, out assigned) && assigned != null) return assigned;
            PlayerControlledShip cached;
            if (OwnerCache.TryGetValue(id, out cached) && cached != null) return cached;
            float retry;
            // A component recently found on no ship answers null without searching until its time
            // runs out.
            if (NotOnShip.TryGetValue(id, out retry) && Time.unscaledTime < retry) return null;
            PlayerControlledShip ship = component.GetComponentInParent<PlayerControlledShip>();
            OrbitObject orbit = component as OrbitObject;
            // An orbit object with no ship above it uses the root of its spatial parents.
            if (ship == null && orbit != null) ship = orbit.GetRootSpatialParent() as PlayerControlledShip;
            if (ship == null)
            {
                // A component which is not itself a ship is settled by the hull it stands on.
                ShipHull hull = component.GetComponentInParent<ShipHull>();
                if (hull != null) ship = hull.Ship;
            }
            // A loose object hangs off nothing: it belongs to the platform it is on. Carried objects
            // move, so their answer is not cached.
            CarryableObject carried = component as CarryableObject
                ?? component.GetComponentInParent<CarryableObject>();
            // Only reached when the parents, orbit root and hull gave nothing.
            if (ship == null && carried != null && carried.ParentPlatform != null)
                ship = carried.ParentPlatform.GetComponent<PlayerControlledShip>();
            // Example: a console under ship A is cached, while a crate on A's platform is looked
            // up again on every call.
            if (ship != null && carried == null) OwnerCache[id] = ship;
            else if (ship == null && carried == null)
            {
                // Not on a ship: do not ask again for a second.
                if (NotOnShip.Count > 4096) NotOnShip.Clear();
                // The table is wiped past 4096 entries to bound its size. Example: a miss at
                // unscaled time 20.0 is not searched again until 21.0.
                NotOnShip[id] = Time.unscaledTime + 1f;
            }
            return ship;
        }

        /// <summary>
        /// The ship whose interior contains a point: one of its rooms, not open to space, touches it.
        /// </summary>
        public static PlayerControlledShip InteriorAt(Vector3 point)
        {
            PruneOncePerFrame();   // iterated directly
            // Passed by ref to RoomSphereIntersect; the hit point it receives is not used.
            Vector3 hit = default(Vector3);
            foreach (var s in Registered)
            {
                try
                {
                    ShipHull hull = s.Hull;
                    RoomCollection rooms = hull != null ? hull.RoomCollection : null;
                    if (rooms == null) continue;
                    // A quick bounds test, grown by 1 in size and done in the room collection's
                    // local space, rejects far ships before the per-room tests.
                    Bounds area = rooms.Bounds;
                    area.Expand(1f);
                    if (!area.Contains(rooms.transform.InverseTransformPoint(point))) continue;
                    // The first ship with a room not open to space within 0.25 of the point wins.
                    foreach (Gameplay.Atmosphere.Room room in rooms.Rooms)
                        if (room != null && !room.InSpace && rooms.RoomSphereIntersect(room, point, 0.25f, ref hit))
                            return s;
                }
                catch { /* a bad entry cannot mask the one which would answer */ }
            }
            return null;
        }

        // ---------------------------------------------------------------
        // Identity
        // ---------------------------------------------------------------

        /// <summary>Which ship this is, the way anybody can tell them apart.</summary>
        public static string Describe(PlayerControlledShip ship)
        {
            int slot = Slot(ship);
            if (slot < 0) return "a ship";
            // Example: slot 0 outside a match reads "ship 1".
            if (!FleetSession.IsPvP) return "ship " + (slot + 1);   // PvE keeps its reading
            // In a match the name comes from FleetSlots.
            return FleetSlots.Name(slot, true);
        }

        /// <summary>The character a peer is playing, whether it has walked through a door or not.</summary>
        public static Player CharacterOf(int actor)
        {
            ClientGame game = ClientGame.Current;
            if (game == null || game.Players == null) return null;
            foreach (Player p in game.Players)
            {
                if (p == null) continue;
                PhotonView photonView = p.photonView;
                // Matches either the owner or the creator actor, so a character whose owner
                // changed is still found by its creator.
                if (photonView != null && (photonView.OwnerActorNr == actor || photonView.CreatorActorNr == actor))
                    return p;
            }
            return null;
        }
    }
}
