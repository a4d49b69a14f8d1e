using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;

namespace VoidCrewFleet
{
    /// <summary>
    /// The fleet's place list - who holds which ship, and for how long a connection may be gone
    /// before its place goes to someone else - and the one thing players see about it.
    /// </summary>
    /// <remarks>
    /// <para>The place list lives in a custom property of the <b>room</b>, so a host that takes over
    /// carries on from the list rather than from scratch.</para>
    /// </remarks>
    internal static class PvpRoster
    {
        /// <summary>The feature name every log line of this file carries.</summary>
        public const string Feature = "PvP reconnects";

        private const string KeyRoster = "VCF_Roster";
        private const string KeyId = "VCF_Pid";

        /// <summary>How long a player's place is held for them when they lose their connection.</summary>
        public const int HoldSeconds = 180;

        private static List<RosterSeat> _seats;
        private static int _seatsPerTeam;

        // The session the roster belongs to, so a new mission, or the return to the hub, starts from
        // scratch instead of carrying yesterday's people.
        private static object _session;

        // The last value published to the room, so a steady fleet sets nothing.
        private static string _published;

        // This player's id, computed once.
        private static string _localId;

        /// <summary>
        /// This player's id: their Steam id where Steam is running, otherwise an id saved in the settings.
        /// </summary>
        public static string LocalId
        {
            get
            {
                if (!string.IsNullOrEmpty(_localId)) return _localId;
                try
                {
                    if (Steamworks.SteamAPI.IsSteamRunning())
                    {
                        _localId = "steam:" + Steamworks.SteamUser.GetSteamID().m_SteamID.ToString();
                    }
                }
                catch
                {
                }

                // Without Steam, an id is made once and kept in the settings.
                if (string.IsNullOrEmpty(_localId) && Settings.PlayerId != null)
                {
                    if (string.IsNullOrEmpty(Settings.PlayerId.Value))
                    {
                        Settings.PlayerId.Value = Guid.NewGuid().ToString("N");
                    }
                    _localId = "id:" + Settings.PlayerId.Value;
                }
                return _localId;
            }
        }

        /// <summary>
        /// Publishes this player's id into their custom properties.
        /// </summary>
        public static void PublishLocalId()
        {
            try
            {
                Player local = PhotonNetwork.LocalPlayer;
                if (local == null || !PhotonNetwork.InRoom) return;

                string id = LocalId;
                if (string.IsNullOrEmpty(id)) return;

                object current;
                if (local.CustomProperties.TryGetValue(KeyId, out current) && (current as string) == id) return;

                local.SetCustomProperties(new Hashtable { { KeyId, id } });
            }
            catch (Exception ex)
            {
                Log.Failure("Publishing this player's ID", ex);
            }
        }

        /// <summary>
        /// A remote player's ID, from their custom properties.
        /// </summary>
        /// <remarks>
        /// <para>Until they have published it this returns NULL, and so does a player who is not using
        /// this mod.</para>
        /// </remarks>
        public static string IdOf(Player player)
        {
            if (player == null || player.CustomProperties == null) return null;

            // A platform identity outranks the one this mod minted for itself, so a player is remembered
            // by what the platform says they are, and a rejoin finds the seat they had.
            object platform;
            if (player.CustomProperties.TryGetValue("PLAYFAB_ID", out platform) && platform is string
                && ((string)platform).Length > 0)
            {
                return "pf:" + platform;
            }

            object value;
            if (player.CustomProperties.TryGetValue(KeyId, out value) && value is string && ((string)value).Length > 0)
            {
                return (string)value;
            }

            // Nothing published yet: only this player's own id is known.
            return player.IsLocal ? LocalId : null;
        }

        // Photon's own clock, not the machine's: a person's watch is not to be trusted.
        private static long Now
        {
            get { return (uint)PhotonNetwork.ServerTimestamp; }
        }

        /// <summary>
        /// The seats a team has left, held places counted even with nobody on them.
        /// </summary>
        public static int HeldSeats(int team)
        {
            List<RosterSeat> seats = Seats();
            return seats == null ? 0 : RosterRules.Held(seats, team);
        }

        /// <summary>
        /// The roster, as this client knows it: the host's own copy, or the room's for everyone else.
        /// </summary>
        public static List<RosterSeat> Seats()
        {
            if (PhotonNetwork.IsMasterClient && _seats != null && ReferenceEquals(_session, GameSessionManager.ActiveSession))
            {
                return _seats;
            }

            int unused;
            return Read(out unused);
        }

        /// <summary>
        /// The plan for the mission whose place list this client is to keep.
        /// </summary>
        private static FleetPlan ActivePlan()
        {
            if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || GameSessionManager.InHub) return null;

            FleetPlan plan = FleetSession.Current;
            if (plan == null || plan.Mode == FleetMode.Off || FleetShips.All.Count == 0) return null;
            if (plan.Mode == FleetMode.PvP && !PvpTeams.Locked) return null;
            return plan;
        }

        /// <summary>
        /// Keeps the roster: follows join and leave, releases the held places of anyone gone too long,
        /// and decides the teams of anyone waiting.
        /// </summary>
        public static void Tick()
        {
            try
            {
                FleetPlan plan = ActivePlan();
                if (plan == null) return;
                bool pvp = plan.Mode == FleetMode.PvP;
                if (!Ready(pvp)) return;

                List<int> alive = FleetShips.AliveSlots();
                long now = Now;
                bool changed = RosterRules.ExpireHolds(_seats, now, HoldSeconds * 1000L);

                // Who is here now, by their own word.
                HashSet<string> present = new HashSet<string>();
                foreach (Player player in PhotonNetwork.PlayerList.OrderBy(p => p.ActorNumber))
                {
                    string id = IdOf(player);
                    if (string.IsNullOrEmpty(id)) continue;
                    present.Add(id);

                    RosterSeat before = _seats.FirstOrDefault(s => s.Id == id);
                    RosterSeat prior = before == null ? null : before.Clone();

                    RosterSeat seat = RosterRules.Arrive(_seats, id, player.ActorNumber, NameOf(player),
                        alive, pvp, _seatsPerTeam, now);

                    if (prior == null || seat.ToString() != prior.ToString())
                    {
                        changed = true;
                        // Outside PvP only a player whose ship is gone is told anything.
                        if (pvp || seat.State == CrewState.Dead)
                        {
                            Announce(player.ActorNumber, seat.Name, prior, seat);
                        }
                    }
                }

                // Who has gone: their place is theirs still, for now.
                foreach (RosterSeat seat in _seats)
                {
                    if (seat.Away || present.Contains(seat.Id)) continue;

                    RosterRules.Leave(_seats, seat.Id, now);
                    changed = true;
                    if (pvp && seat.State == CrewState.Playing)
                    {
                        Notice.ShowAll(seat.Name + " lost their connection: their place on the " +
                            PvpTeams.TeamName(seat.Team) + " team is held for " +
                            (HoldSeconds / 60).ToString() + " minutes.");
                    }
                }

                if (pvp)
                {
                    // Who was waiting is taken before the free places are filled, so each one placed
                    // can be reported below.
                    List<RosterSeat> waiting = _seats
                        .Where(s => !s.Away && s.State == CrewState.Waiting).Select(s => s.Clone()).ToList();

                    if (RosterRules.FillSeats(_seats, alive, _seatsPerTeam))
                    {
                        changed = true;
                        foreach (RosterSeat was in waiting)
                        {
                            RosterSeat now2 = _seats.First(s => s.Id == was.Id);
                            if (now2.State == CrewState.Playing)
                            {
                                Announce(now2.Actor, now2.Name, was, now2);
                            }
                        }
                    }
                }

                if (changed) Publish();
                Apply();
            }
            catch (Exception ex)
            {
                Log.Failure("Keeping the fleet's roster", ex);
            }
        }

        private static bool Ready(bool pvp)
        {
            object session = GameSessionManager.ActiveSession;
            if (ReferenceEquals(session, _session) && _seats != null) return true;

            _session = session;
            _published = null;
            _seats = null;

            return Start(pvp);
        }

        /// <summary>
        /// Puts the roster's decisions to work, publishing the crews only when they differ from the
        /// ships' current ones.
        /// </summary>
        private static void Apply()
        {
            Dictionary<int, CrewEntry> crews = RosterRules.Crews(_seats);
            if (!SameCrews(crews, FleetShips.Crews()))
            {
                FleetShips.PublishCrew(crews);
            }
        }

        /// <summary>
        /// Takes the roster over from the room, or builds it from the ships' current crews.
        /// </summary>
        private static bool Start(bool pvp)
        {
            int seatsPerTeam;
            List<RosterSeat> read = Read(out seatsPerTeam);
            if (read != null)
            {
                _seats = read;
                _seatsPerTeam = seatsPerTeam;
                Log.Info("Fleet roster taken over: " + string.Join(", ", _seats.Select(s => s.ToString()).ToArray()) + ".");
                return true;
            }

            Dictionary<int, CrewEntry> ships = FleetShips.Crews();
            if (ships.Count == 0) return false;

            _seats = new List<RosterSeat>();
            long now = Now;
            foreach (Player player in PhotonNetwork.PlayerList)
            {
                string id = IdOf(player);
                if (string.IsNullOrEmpty(id)) continue;

                CrewEntry crew;
                if (!ships.TryGetValue(player.ActorNumber, out crew)) continue;

                _seats.Add(new RosterSeat
                {
                    Id = id,
                    Actor = player.ActorNumber,
                    Name = NameOf(player),
                    Team = crew.Team,
                    Slot = crew.Slot,
                    State = crew.State,
                    WaitingSince = now
                });
            }

            int red = _seats.Count(s => s.Team == 0);
            int blue = _seats.Count(s => s.Team == 1);
            _seatsPerTeam = pvp ? Math.Max(1, Math.Max(red, blue)) : 0;

            Log.Info("Fleet roster: " + _seats.Count.ToString() + " players" +
                (pvp ? ", " + _seatsPerTeam.ToString() + " seats per team" : "") + ".");
            Publish();
            return true;
        }

        // How a person's change of place is put to the rest of the fleet.
        private static void Announce(int actor, string name, RosterSeat before, RosterSeat seat)
        {
            if (seat.State == CrewState.Dead)
            {
                // Only the player coming back to a lost ship is told, and only them.
                if (before != null && before.Away)
                {
                    Net.ToActor(actor, Msg.Notice, "You're back. Your ship was destroyed in this mission, so you watch the rest of it.");
                }
                return;
            }
            if (seat.State == CrewState.Waiting)
            {
                Notice.ShowAll(name + " is waiting for a free place" +
                    (seat.Team >= 0 ? " on the " + PvpTeams.TeamName(seat.Team) + " team." : "."));
                return;
            }

            if (before == null)
            {
                Notice.ShowAll(name + " joins the " + PvpTeams.TeamName(seat.Team) + " team, on " +
                    FleetSlots.Name(seat.Slot, true) + ".");
            }
            else if (before.Away)
            {
                Notice.ShowAll(name + " is back on the " + PvpTeams.TeamName(seat.Team) + " team, on " +
                    FleetSlots.Name(seat.Slot, true) + ".");
            }
            else if (before.State == CrewState.Waiting)
            {
                Notice.ShowAll(name + " gets a free place on the " + PvpTeams.TeamName(seat.Team) +
                    " team, on " + FleetSlots.Name(seat.Slot, true) + ".");
            }
        }

        private static string NameOf(Player player)
        {
            return player == null ? "A player" : (!string.IsNullOrEmpty(player.NickName) ? player.NickName : "Player " + player.ActorNumber.ToString());
        }

        /// <summary>
        /// Reports a lost ship to the roster, which publishes and applies the result. Returns false when
        /// there is no roster to keep.
        /// </summary>
        public static bool OnShipLost(int slot)
        {
            FleetPlan plan = ActivePlan();
            if (plan == null) return false;
            if (!Ready(plan.Mode == FleetMode.PvP)) return false;

            RosterRules.ShipLost(_seats, slot);
            Publish();
            Apply();
            return true;
        }

        // A crew where the thing that matters - who holds each slot - is the same on both sides.
        private static bool SameCrews(Dictionary<int, CrewEntry> a, Dictionary<int, CrewEntry> b)
        {
            if (a.Count != b.Count) return false;
            foreach (KeyValuePair<int, CrewEntry> entry in a)
            {
                CrewEntry crew;
                if (!b.TryGetValue(entry.Key, out crew)) return false;
                if (crew.ToString() != entry.Value.ToString()) return false;
            }
            return true;
        }

        // Written whole, because the comparison is on the whole. Published only when they differ.
        private static void Publish()
        {
            if (_seats == null || PhotonNetwork.CurrentRoom == null) return;

            JArray players = new JArray();
            foreach (RosterSeat seat in _seats)
            {
                players.Add(new JObject
                {
                    ["id"] = seat.Id,
                    ["name"] = seat.Name ?? "",
                    ["actor"] = seat.Actor,
                    ["team"] = seat.Team,
                    ["slot"] = seat.Slot,
                    ["state"] = (int)seat.State,
                    ["away"] = seat.Away,
                    ["since"] = seat.AwaySince,
                    ["expired"] = seat.Expired,
                    ["waiting"] = seat.WaitingSince
                });
            }

            GameSession session = GameSessionManager.ActiveSession;
            string text = new JObject
            {
                ["v"] = 1,
                ["session"] = session == null ? "" : session.GameSessionID.ToString(),
                ["seats"] = _seatsPerTeam,
                ["players"] = players
            }.ToString(Formatting.None);

            if (text == _published) return;
            _published = text;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KeyRoster, text } });
        }

        // The room's copy, whoever is reading it, provided it belongs to this mission's session.
        private static List<RosterSeat> Read(out int seatsPerTeam)
        {
            seatsPerTeam = 0;
            try
            {
                object value;
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null ||
                    !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeyRoster, out value) || !(value is string))
                {
                    return null;
                }

                JObject data = JObject.Parse((string)value);
                GameSession session = GameSessionManager.ActiveSession;
                if (session == null || (string)data["session"] != session.GameSessionID.ToString()) return null;

                seatsPerTeam = (int)data["seats"];

                List<RosterSeat> seats = new List<RosterSeat>();
                foreach (JObject entry in (JArray)data["players"])
                {
                    seats.Add(new RosterSeat
                    {
                        Id = (string)entry["id"],
                        Name = (string)entry["name"],
                        Actor = (int)entry["actor"],
                        Team = (int)entry["team"],
                        Slot = (int)entry["slot"],
                        State = (CrewState)(byte)(int)entry["state"],
                        Away = (bool)entry["away"],
                        AwaySince = (long)entry["since"],
                        Expired = (bool)entry["expired"],
                        WaitingSince = (long)entry["waiting"]
                    });
                }
                return seats;
            }
            catch (Exception ex)
            {
                Log.Failure("Reading the fleet's roster", ex);
                return null;
            }
        }

        // Cleared with the fleet it was written for. The room's is the host's to clear: nobody else
        // may write custom properties of the room.
        public static void ClearRoom()
        {
            _seats = null;
            _session = null;
            _published = null;

            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KeyRoster, null } });
        }
    }
}
