/*
 * Tracks which ship each player sits on in a multi-ship fleet, and whether the host has confirmed
 * those seats, for both team matches and cooperative crews. Clients send seat requests and moves
 * to the host through Net. The host checks them with CrewRules, edits the dictionary from
 * FleetShips.Crews(), drops players who left, and publishes the result. Confirmation is a
 * host-side flag mirrored into a room custom property. Clients read that property and remember the
 * match session they saw confirmed. On its frame-driven pass the host puts its own copies back and
 * seats late joiners in the hub. Everything that changes state runs only on the master client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// The teams and the crews. In a team match two teams of ships fight; in a mission every ship is on the same
    /// side and the players just sit down for it. Either way the host picks the ship count, the seats are chosen
    /// (by request, by a move, or by auto-balance), and the host confirms them.
    /// </summary>
    internal static class PvpTeams
    {
        // The host confirmed these: from now until the match ends, nobody joins or leaves.
        private const string KeyLocked = "VCF_TeamsLocked";

        // The host's own copy of the lock, and the room it belongs to.
        private static bool _hostLocked;
        /// <summary>
        /// Name of the room the host's lock applies to. When the current room's name differs,
        /// Locked re-reads the room through AdoptRoomLock. Clients set it to null, so a player
        /// promoted to host always adopts on its first read.
        /// </summary>
        private static string _hostLockedRoom;

        // The match session a client last saw confirmed.
        private static object _lockedMatch;

        // The room the late-joiner check last ran for.
        private static string _hubRoom;

        /// <summary>Every player in the room, in player-list order (the same on everyone). Empty outside one.</summary>
        public static void RoomPlayers(List<Player> into)
        {
            // Cleared first, so a reused list never keeps players from an earlier call or from
            // outside a room.
            into.Clear();
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || room.Players == null)
                return;
            foreach (Player player in room.Players.Values)
                into.Add(player);
            // The room's player dictionary has no guaranteed enumeration order, so sorting by
            // actor number gives every peer the same list.
            into.Sort(ByActor.Instance);
        }

        /// <summary>Every player's actor number (no ship lookups), in player-list order. Empty outside a room.</summary>
        public static void RoomActors(List<int> into)
        {
            into.Clear();
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || room.Players == null)
                return;
            foreach (int actor in room.Players.Keys)
                into.Add(actor);
            // Ascending ints, which is the same order ByActor gives RoomPlayers.
            into.Sort();
        }

        /// <summary>Every player's actor number, in player-list order (the same on everyone); empty outside a room.</summary>
        private static List<int> PlayerActors()
        {
            // Returns a fresh list, unlike the shared HubActors buffer, so callers may keep or
            // change it.
            List<int> actors = new List<int>();
            RoomActors(actors);
            return actors;
        }

        // On the host, its own copy of the lock (taken over from the room when the host changes rooms). On a client,
        // the room's copy; a match session once seen confirmed stays confirmed while it runs.
        public static bool Locked
        {
            get
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
                    return false;
                // Client branch. It clears _hostLockedRoom so that a later promotion adopts the
                // room's lock.
                if (!PhotonNetwork.IsMasterClient)
                {
                    _hostLockedRoom = null;
                    object match = MatchSession();
                    // With the room property gone, the client stays locked only while the same
                    // session object runs. For example, confirmed in match A with the property
                    // then cleared: A still running gives true, a new session B gives false.
                    if (!RoomLocked())
                        return match != null && match == _lockedMatch;
                    // In the hub MatchSession is null, so this stores null, and the match != null
                    // test keeps a hub confirmation from sticking.
                    _lockedMatch = match;
                    return true;
                }

                // Host branch. The first read in a new room, or after being a client, takes over
                // the room's state.
                if (PhotonNetwork.CurrentRoom.Name != _hostLockedRoom)
                    AdoptRoomLock();
                return _hostLocked;
            }
        }

        // True when the room's property copy says the host confirmed the choices.
        private static bool RoomLocked()
        {
            object raw;
            // Only a boxed true counts. A missing key, which is what SetLocked leaves for "off",
            // reads as unlocked.
            return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeyLocked, out raw) && raw is bool && (bool)raw;
        }

        // The running match session outside the hub, or null.
        private static object MatchSession()
        {
            try
            {
                // Any exception from the session lookups is treated as no match running.
                return FleetSession.IsPvP && !GameSessionManager.InHub ? GameSessionManager.ActiveSession : null;
            }
            catch { return null; }
        }

        /// <summary>Takes over the room's lock for a host that has not read this room yet; a match already under way stays confirmed.</summary>
        private static void AdoptRoomLock()
        {
            bool roomLocked = RoomLocked();
            bool keptLocally = false;
            try
            {
                object match = MatchSession();
                // The host keeps the match confirmed against an unlocked room when a match is
                // running and either it is the session this player saw confirmed or PvpRoster
                // already has seats.
                keptLocally = !roomLocked && match != null && (match == _lockedMatch || PvpRoster.Seats() != null);
            }
            catch { }
            _hostLocked = roomLocked | keptLocally;
            _hostLockedRoom = PhotonNetwork.CurrentRoom.Name;
            // Resets the timestamp KeepRoomCopies hands to LockCopy.PutBack to its initial value.
            _lockedAt = -100f;
            if (keptLocally)
                Log.Warn("This player hosts the match now; the room said its teams weren't confirmed, but the match is under way, so they stay confirmed.");
        }

        // The host puts the lock on (or takes it off) and tells the room, which tells every player's copy of it.
        private static void SetLocked(bool locked)
        {
            // The local copy, time and room are set before the room write, so Locked keeps this
            // value instead of re-adopting the not-yet-updated property.
            _hostLocked = locked;
            _lockedAt = Time.realtimeSinceStartup;
            _hostLockedRoom = PhotonNetwork.CurrentRoom.Name;
            // Writing null rather than false removes the key from the room's custom properties.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [KeyLocked] = locked ? true : (object)null });
        }

        /// <summary>On the host, puts back the room's copies of what the host decided when they differ from the host's own:
        /// the crews, whether the teams are confirmed, and the roster.</summary>
        private static void KeepRoomCopies()
        {
            try
            {
                // Runs on every peer. The host check after it gates only the lock and roster
                // copies, and clients clear _hostLockedRoom on the way out.
                FleetShips.KeepRoomCopies();
                Room room = PhotonNetwork.CurrentRoom;
                if (!PhotonNetwork.InRoom || room == null || !PhotonNetwork.IsMasterClient)
                {
                    _hostLockedRoom = null;
                    return;
                }

                // Reading Locked may adopt the room's lock first, so the comparison below uses the
                // host's settled value.
                bool locked = Locked;
                // PutBack decides from the mismatch, the time of the last local change, the
                // current time, and whether the message queue is paused. A put-back restamps
                // _lockedAt.
                if (LockCopy.PutBack(RoomLocked() != locked, _lockedAt, Time.realtimeSinceStartup, !PhotonNetwork.IsMessageQueueRunning))
                {
                    _lockedAt = Time.realtimeSinceStartup;
                    room.SetCustomProperties(new Hashtable { [KeyLocked] = locked ? true : (object)null });
                    Log.WarnOnce("room lock " + room.Name, "The room's copy of whether the teams (or crews) are confirmed differed from the host's (another player changed it?); the host put its own back (" + (locked ? "confirmed" : "not confirmed") + ").");
                }
                // The roster keeps its own room copy, after the lock.
                PvpRoster.KeepRoomCopy();
            }
            catch (Exception e) { Log.Failure("Keeping the room's copies of the host's choices", e); }
        }

        /// <summary>True while a match's teams and ships are being chosen (not confirmed, outside the hub).</summary>
        public static bool Choosing
        {
            // Only PvP sessions outside the hub are ever choosing.
            get { return FleetSession.IsPvP && !Locked && !GameSessionManager.InHub; }
        }

        /// <summary>True while the host, in the hub, has planned a fleet of more than one ship.</summary>
        public static bool HubFleetPlanned
        {
            // Any exception from the hub lookups counts as no fleet planned.
            get { try { return GameSessionManager.InHub && HubFleet.HostHasFleet && HubFleet.PlannedMode != FleetMode.OneShip; } catch { return false; } }
        }

        /// <summary>The hub fleet's crews being chosen (planned, not locked).</summary>
        public static bool HubChoosing
        {
            get { return HubFleetPlanned && !Locked; }
        }

        /// <summary>True while the crews are being picked (the match session, or the host's plan in the hub).</summary>
        public static bool PickingTeams
        {
            get { return Choosing || HubChoosing; }
        }

        /// <summary>The fleet's ship count: the host's plan in the hub, the session's otherwise.</summary>
        public static int ShipCount
        {
            // In the hub the count is the host's plan, so clients read whatever HubFleet reports
            // for them.
            get { return GameSessionManager.InHub ? HubFleet.PlannedShips : FleetSession.ShipCount; }
        }

        /// <summary>
        /// Team 0 is BLUE and 1 is RED; any other value, such as -1, is NO TEAM.
        /// </summary>
        public static string TeamName(int team)
        {
            if (team == 0) return "BLUE";
            if (team == 1) return "RED";
            return "NO TEAM";
        }

        /// <summary>
        /// Removes every "METEM " in the name. If any lookup throws, the name is the 1-based slot
        /// number, for example slot 2 gives "ship 3".
        /// </summary>
        public static string ShipName(int slot)
        {
            try
            {
                if (GameSessionManager.InHub)
                {
                    // A slot that copies ship 1 is named after ship 1's loadout.
                    if (HubFleet.CopiesShip1(slot))
                        return "as ship 1 (" + HubFleet.DescribeLoadout(HubFleet.ShipADef).Replace("METEM ", "") + ")";
                    return HubFleet.ShipDescription(slot).Replace("METEM ", "");
                }

                // Outside the hub a named ship plan wins; otherwise the loadout the active session
                // loads is described.
                FleetPlan plan = FleetSession.Current;
                ShipPlan ship = plan != null ? plan.Ship(slot) : null;
                if (ship != null && !string.IsNullOrEmpty(ship.Name))
                    return ship.Name.Replace("METEM ", "");
                GameSession session = GameSessionManager.ActiveSession;
                return HubFleet.DescribeLoadout(HubFleet.LoadoutDef(session != null ? session.ToLoadShipGuid : GUIDUnion.Empty())).Replace("METEM ", "");
            }
            catch { return "ship " + (slot + 1).ToString(); }
        }

        // ----- client: ask to join / leave -----

        public static void Join(int slot)
        {
            // Only asks. The seat changes when the host publishes the crews.
            Net.ToHost(Msg.CrewRequest, slot);
        }

        public static void Move(int actor, int slot)
        {
            // Sent through the host even when the host calls it; the handler ignores every other
            // sender.
            Net.ToHost(Msg.CrewMove, actor, slot);
        }

        // What the host (and every client's narration) calls a ship.
        private static string ShipLabel(int slot)
        {
            return FleetSlots.Name(slot, FleetApi.IsTeamMatch);
        }

        // ----- server: handle the requests, keep the picks, publish them -----

        public static void Listen()
        {
            // The handlers are registered on every peer, but only the host, while picks are open,
            // acts on them.
            Net.On(Msg.CrewRequest, (sender, data) =>
            {
                if (!PhotonNetwork.IsMasterClient || !PickingTeams)
                    return;
                // A missing slot reads as -1 and is left to CrewRules.CanJoin to refuse.
                int slot = Net.Get<int>(data, 0, -1);
                // A seat asked for again by the player already there changes nothing.
                Dictionary<int, CrewEntry> current = FleetShips.Crews();
                CrewEntry asked;
                // A repeat request for the seat already held returns before any refusal or
                // republish.
                if (current.TryGetValue(sender, out asked) && asked.Slot == slot && asked.State == CrewState.Playing)
                    return;
                bool teams = FleetApi.IsTeamMatch;
                List<int> room = PlayerActors();
                // CanJoin returns refusal text or null. A refusal is sent only to the requester,
                // and nothing is published.
                string refusal = CrewRules.CanJoin(current, room, sender, slot, ShipCount, teams, ShipLabel, TeamName);
                if (refusal != null)
                {
                    Net.ToActor(sender, Msg.Notice, refusal);
                    return;
                }
                // The team follows from the slot through TeamOf, and the entry goes into the
                // fetched dictionary, which is then published.
                current[sender] = CrewEntry.Play(sender, CrewRules.TeamOf(slot, teams), slot);
                PublishPicks(current, room);
            });

            Net.On(Msg.CrewMove, (sender, data) =>
            {
                if (!PhotonNetwork.IsMasterClient || !PickingTeams)
                    return;
                // Only the host itself moves players.
                if (PhotonNetwork.LocalPlayer == null || sender != PhotonNetwork.LocalPlayer.ActorNumber)
                    return;
                int actor = Net.Get<int>(data, 0, -1);
                int slot = Net.Get<int>(data, 1, -1);
                Dictionary<int, CrewEntry> current = FleetShips.Crews();
                // A slot outside 0..ShipCount-1, including a missing -1, removes the pick, so
                // Move(actor, -1) unseats a player. An actor not in the room is dropped again by
                // PublishPicks.
                if (slot >= 0 && slot < ShipCount)
                    current[actor] = CrewEntry.Play(actor, CrewRules.TeamOf(slot, FleetApi.IsTeamMatch), slot);
                else
                    current.Remove(actor);
                PublishPicks(current, PlayerActors());
            });
        }

        // Keep only the players still in the room, then publish the picks.
        private static void PublishPicks(Dictionary<int, CrewEntry> crews, ICollection<int> players)
        {
            // Absent players are removed before publishing, so a published crew names only players
            // in the room.
            DropAbsent(crews, players);
            FleetShips.PublishCrew(crews);
        }

        // Drop a pick whose player has left; returns whether anything was dropped.
        /// <summary>Removes crew picks for players who are no longer in the room.</summary>
        private static bool DropAbsent(Dictionary<int, CrewEntry> crews, ICollection<int> players)
        {
            // Keys are collected before removal, because a Dictionary can't change while its keys
            // are enumerated. The list is created lazily, so the usual case allocates nothing.
            List<int> gone = null;
            foreach (int actor in crews.Keys)
                if (!players.Contains(actor))
                {
                    if (gone == null) gone = new List<int>();
                    gone.Add(actor);
                }
            if (gone == null)
                return false;
            foreach (int actor in gone)
                crews.Remove(actor);
            return true;
        }

        // ----- server: balance, check, confirm, or force -----

        public static void AutoBalance()
        {
            if (!PhotonNetwork.IsMasterClient || !PickingTeams)
                return;
            // Balance gets the current picks, room actors, ship count and mode, and its returned
            // crews are published as they are.
            FleetShips.PublishCrew(CrewRules.Balance(FleetShips.Crews(), PlayerActors(), ShipCount, FleetApi.IsTeamMatch));
        }

        // Why the host can't confirm the picks yet, or null if it can.
        public static string CheckTeams()
        {
            // Null means the picks pass.
            return CrewRules.CheckTeams(FleetShips.Crews(), PlayerActors(), ShipCount, ShipLabel);
        }

        public static string CheckCrews()
        {
            return CrewRules.CheckCrews(FleetShips.Crews(), PlayerActors(), ShipCount, ShipLabel);
        }

        /// <summary>Confirm's pick half of the checks: the teams for a match, the crews otherwise.</summary>
        public static string CheckPicks()
        {
            return FleetApi.IsTeamMatch ? CheckTeams() : CheckCrews();
        }

        public static void Confirm()
        {
            if (!PhotonNetwork.IsMasterClient || !PickingTeams)
                return;
            // Read before SetLocked, because locking turns HubChoosing false and the message below
            // still needs it.
            bool hub = HubChoosing;
            bool teams = FleetApi.IsTeamMatch;
            string problem = CheckPicks();
            if (problem != null)
            {
                // A failed check is shown only to the host; the success messages use ShowAll.
                Notice.Show("Can't confirm yet: " + problem);
                return;
            }
            List<int> room = PlayerActors();
            Dictionary<int, CrewEntry> crews = FleetShips.Crews();
            // The final, checked picks, without departed players, are published before the lock
            // goes on.
            PublishPicks(crews, room);
            SetLocked(true);
            if (!teams)
            {
                // With two ships holding 1 and 3 players this reads "Crews confirmed: 1 player on
                // X, 3 players on Y." followed by the terminal hint.
                Notice.ShowAll("Crews confirmed: " + string.Join(", ", Enumerable.Range(0, ShipCount).Select(slot =>
                {
                    int crew = CrewRules.CrewOf(crews, room, slot);
                    return crew.ToString() + (crew == 1 ? " player on " : " players on ") + ShipLabel(slot);
                }).ToArray()) + ". Set up your ship at the loadout terminal, then sit in the ready room to start.");
                return;
            }
            int blue = CrewRules.TeamSize(crews, room, 0, false);
            int red = CrewRules.TeamSize(crews, room, 1, false);
            Notice.ShowAll("Teams confirmed: " + TeamName(0) + " " + blue.ToString() + " against " + TeamName(1) + " " + red.ToString()
                + ". " + (hub ? "Set up your ship at the loadout terminal (the FLEET panel lists every ship). The host starts the match by sitting in the ready room." : "Destroy every enemy ship to win!"));
        }

        public static void ForceConfirm()
        {
            // Skips CheckPicks but publishes and locks the same way. The log records what
            // CheckPicks would have said.
            if (!PhotonNetwork.IsMasterClient || !PickingTeams)
                return;
            PublishPicks(FleetShips.Crews(), PlayerActors());
            SetLocked(true);
            Log.Info("[autotest] Teams locked without the checks: " + (CheckPicks() ?? "they would have passed") + ".");
        }

        // ----- late joiners, hosts, and a lock the room doesn't confirm -----

        // While the hub fleet's crews are confirmed, a player without a seat gets the first free one, or waits
        // (and is told so) when every crew is full.
        /// <summary>While the teams are confirmed, gives a late joiner a ship in the room.</summary>
        public static void KeepHubTeamsComplete()
        {
            // Runs on every call, even when no late-joiner work follows.
            KeepRoomCopies();
            try
            {
                // When the host or the confirmed hub fleet is lost, the waiting set clears and
                // _hubPlayers returns to -1, forcing a full pass next time.
                if (!PhotonNetwork.IsMasterClient || !HubFleetPlanned || HubShipManager.Instance == null || !Locked)
                {
                    if (HubWaiting.Count > 0)
                        HubWaiting.Clear();
                    _hubPlayers = -1;
                    return;
                }
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null)
                    return;
                // Nothing to do while the room and its players are unchanged and everyone is placed or waiting.
                int ships = ShipCount;
                // Fast path. It needs the same room and player count, and EveryoneAccountedFor
                // also catches a seat lost while the count stayed the same.
                if (room.Name == _hubRoom && room.PlayerCount == _hubPlayers && EveryoneAccountedFor(room, ships))
                    return;
                _hubRoom = room.Name;
                _hubPlayers = room.PlayerCount;
                bool teams = FleetApi.IsTeamMatch;
                Dictionary<int, CrewEntry> crews = FleetShips.Crews();
                RoomPlayers(HubPlayers);
                RoomActors(HubActors);
                // Waiting players who left the room are forgotten.
                HubWaiting.RemoveWhere(actor => !HubActors.Contains(actor));
                // Starts true when absent picks were dropped, so their removal is published even
                // if nobody is placed.
                bool changed = DropAbsent(crews, HubActors);
                List<int> shipSlots = Enumerable.Range(0, ships).ToList();
                foreach (Player player in HubPlayers)
                {
                    int actor = player.ActorNumber;
                    CrewEntry current;
                    // Players already in a live seat keep it.
                    if (crews.TryGetValue(actor, out current) && current.Slot >= 0 && current.Slot < ships)
                        continue;
                    // A negative result means every crew is full.
                    int slot = CrewRules.PlaceFor(crews, HubActors, shipSlots, teams);
                    if (slot < 0)
                    {
                        // HashSet.Add returns false for a player already waiting, so the
                        // full-crews notice goes out once.
                        if (HubWaiting.Add(actor))
                            TellCrewsFull(player, teams, ships, HubActors.Count);
                        continue;
                    }
                    HubWaiting.Remove(actor);
                    crews[actor] = CrewEntry.Play(actor, CrewRules.TeamOf(slot, teams), slot);
                    changed = true;
                    // The notice names the team by slot % 2; for example, slot 3 gives RED.
                    if (teams)
                        Net.ToActor(actor, Msg.Notice, "You joined the " + TeamName(slot % 2) + " team on " + FleetSlots.Name(slot, true) + " (the teams were already confirmed). Set it up at the loadout terminal.");
                    else
                        Net.ToActor(actor, Msg.Notice, "You fly " + FleetSlots.Name(slot, false) + " (the crews were already confirmed). Set it up at the loadout terminal.");
                }
                // Publishes only when a pick was dropped or added.
                if (changed)
                    FleetShips.PublishCrew(crews);
            }
            catch (Exception e) { Log.Failure("Giving a late joiner a ship", e); }
        }

        // Every player is accounted for: placed in a live seat, or set aside as waiting for a crew spot to open.
        private static bool EveryoneAccountedFor(Room room, int ships)
        {
            // Waiting players count as accounted for without a seat. Everyone else needs a slot in
            // 0..ships-1.
            foreach (Player player in room.Players.Values)
            {
                if (HubWaiting.Contains(player.ActorNumber))
                    continue;
                CrewEntry entry;
                if (!FleetShips.TryGetEntry(player.ActorNumber, out entry) || entry.Slot < 0 || entry.Slot >= ships)
                    return false;
            }
            return true;
        }

        // The waiting player gets the full line; the host (unless it is the waiting player) is told who waits and why.
        private static void TellCrewsFull(Player player, bool teams, int ships, int players)
        {
            Net.ToActor(player.ActorNumber, Msg.Notice, "Every crew is full (" + 8.ToString() + " players a ship), so you wait for a free place: you get the first one that opens, here or in the " + (teams ? "match." : "mission."));
            // A host that is itself waiting gets only the first notice.
            if (player.IsLocal)
                return;
            string name = string.IsNullOrEmpty(player.NickName) ? "Player " + player.ActorNumber.ToString() : player.NickName;
            // A team match suggests more ships per team. Co-op with under 3 ships and at most 24
            // players says the mission adds one, so 2 ships and 17 players gives that line. Any
            // other case gives the cap line.
            string hint = teams ? "More ships per team (TEAMS & RULES on the FLEET panel) would give them one."
                : ships < 3 && players <= 24 ? "The mission adds a ship for them when it starts."
                : "Co-op takes " + 24.ToString() + " players at most.";
            Notice.Show(name + " joined, but every crew is full (" + 8.ToString() + " players a ship), so they wait for a free place. " + hint);
        }

        /// <summary>Clears the lock (unless the teams are kept) and the room's match state: only the host does this.</summary>
        public static void Reset(bool keepTeams = false)
        {
            // Only a host inside a room resets.
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null)
                return;
            // keepTeams leaves the lock alone; the match, sabotage and hack room state resets
            // either way.
            if (!keepTeams)
                SetLocked(false);
            PvpMatch.ResetRoom();
            PvpSabotage.ResetRoom();
            PvpHack.ResetRoom();
        }

        // ----- ordering by actor number -----

        private sealed class ByActor : IComparer<Player>
        {
            /// <summary>
            /// One shared, stateless comparer, so sorting allocates none.
            /// </summary>
            public static readonly ByActor Instance = new ByActor();
            public int Compare(Player a, Player b)
            {
                return a.ActorNumber.CompareTo(b.ActorNumber);
            }
        }

        /// <summary>
        /// Real time of the host's last lock change or put-back, which is passed to
        /// LockCopy.PutBack.
        /// </summary>
        private static float _lockedAt = -100f;
        private static readonly RoomCopyCheck LockCopy = new RoomCopyCheck();

        // The hub's late-joiner bookkeeping (one host at a time, so one set suffices).
        private static readonly HashSet<int> HubWaiting = new HashSet<int>();
        /// <summary>
        /// -1 can never equal a real PlayerCount, so the first pass is always a full one.
        /// </summary>
        private static int _hubPlayers = -1;

        // Reused (cleared every call on this frame-driven path) so the check doesn't allocate lists on every tick.
        private static readonly List<Player> HubPlayers = new List<Player>();
        /// <summary>
        /// Also handed to DropAbsent and PlaceFor, and its count feeds the co-op hint in
        /// TellCrewsFull.
        /// </summary>
        private static readonly List<int> HubActors = new List<int>();
    }
}
