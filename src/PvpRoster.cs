using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VoidCrewFleet;

/// <summary>
/// Who plays on which ship, for the whole session - co-op game and PvP match alike.
/// The master client decides (see `RosterRules`) and publishes the roster as one room property; every
/// client reads it back from the room.
/// A player is bound to a player ID, not to their Photon actor number: a dropped player gets a fresh actor
/// number when they reconnect. Steam ID (hashed) when Steam is running, otherwise a random ID saved in the
/// settings.
/// </summary>
internal static class PvpRoster
{
    private const string KeyRoster = "VCF_Roster"; // this session's roster (JSON), published by the master client
    private const string KeyId = "VCF_Pid";        // this player's own ID (string), set on their own player

    /// <summary>How long a player who is not in the room keeps their place on their ship/team.</summary>
    public const int HoldSeconds = 180;

    private const int HoldMs = HoldSeconds * 1000;

    private const float ApplyCheckSeconds = 2f;

    private static List<RosterSeat> _seats;        // the master client's copy
    private static object _session;                // the GameSession the current copy belongs to
    private static string _published;              // what the master client last published
    private static string _localId;                // cached player ID (recomputed when Steam was not up yet)
    private static float _nextApplyCheck;

    // Parsed copy of the room's roster, cached on the value it was parsed from (`Read`).
    private static object _readValue, _readSession;
    private static List<RosterSeat> _readSeats;

    private static readonly Dictionary<string, RosterSeat> ById = new Dictionary<string, RosterSeat>();
    private static readonly HashSet<string> Present = new HashSet<string>();
    private static readonly List<RosterSeat> WaitingBefore = new List<RosterSeat>();
    private static readonly List<Player> Players = new List<Player>();
    private static readonly List<int> Alive = new List<int>();

    // The ID built from the PlayFab ID per actor number, together with the PlayFab ID it was built from.
    private static readonly Dictionary<int, KeyValuePair<object, string>> PlayFabIds = new Dictionary<int, KeyValuePair<object, string>>();

    // Players already reported for showing another player's ID.
    private static readonly HashSet<int> Refused = new HashSet<int>();

    // When this copy of the roster went up here (`KeepRoomCopy`).
    private static float _publishedAt = -100f;

    // Another player changing the room's roster copy puts it back.
    private static readonly RoomCopyCheck RosterCopy = new RoomCopyCheck();

    /// <summary>
    /// This player's own ID, the one they are matched by (`IdOf`): Steam's ID (hashed, see `Hashed`), and
    /// when Steam is not running a random local ID, saved to the settings the first time. Cached once it is
    /// known; an ID that is not known yet is retried on the next call.
    /// </summary>
    public static string LocalId
    {
        get
        {
            if (!string.IsNullOrEmpty(_localId)) return _localId;
            try
            {
                if (SteamAPI.IsSteamRunning()) _localId = "steam:" + Hashed(SteamUser.GetSteamID().m_SteamID.ToString());
            }
            catch
            {
                // Steam not ready: random ID below.
            }

            if (string.IsNullOrEmpty(_localId) && Settings.PlayerId != null)
            {
                if (string.IsNullOrEmpty(Settings.PlayerId.Value)) Settings.PlayerId.Value = Guid.NewGuid().ToString("N");
                _localId = "id:" + Settings.PlayerId.Value;
            }
            return _localId;
        }
    }

    /// <summary>The player ID in a form the host's log cannot be reversed from.</summary>
    private static string Hashed(string raw)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes("VoidCrewFleet|" + raw));
            var hex = new StringBuilder(32);
            for (var i = 0; i < 16; i++) hex.Append(bytes[i].ToString("x2"));
            return hex.ToString();
        }
    }

    /// <summary>
    /// Publishes this player's ID on their own player, so the master client can match them to their place.
    /// Does nothing when the same ID is already published.
    /// </summary>
    public static void PublishLocalId()
    {
        try
        {
            var me = PhotonNetwork.LocalPlayer;
            if (me == null || !PhotonNetwork.InRoom || !ModRegistration.IsFleetRoom) return;
            var id = LocalId;
            if (string.IsNullOrEmpty(id) || (me.CustomProperties.TryGetValue(KeyId, out var mine) && (mine as string) == id)) return;
            me.SetCustomProperties(new Hashtable { { KeyId, id } });
        }
        catch (Exception e)
        {
            Log.Failure("Publishing this player's ID", e);
        }
    }

    /// <summary>A player's ID (built from PLAYFAB_ID when the player has published one), or null when it is not known yet.</summary>
    public static string IdOf(Player player)
    {
        if (player == null || player.CustomProperties == null) return null;
        if (player.CustomProperties.TryGetValue("PLAYFAB_ID", out var playfabId) && playfabId is string pid && pid.Length > 0)
        {
            if (PlayFabIds.TryGetValue(player.ActorNumber, out var h) && h.Key == playfabId) return h.Value;
            var hash = "pf:" + playfabId?.ToString();
            PlayFabIds[player.ActorNumber] = new KeyValuePair<object, string>(playfabId, hash);
            return hash;
        }
        if (player.CustomProperties.TryGetValue(KeyId, out var v) && v is string s && s.Length > 0) return s;
        // A player's own custom properties can be empty for a moment while they connect; for the local player
        // the ID is known anyway. For the other players their ID arrives with their own properties, not before.
        return player.IsLocal ? LocalId : null;
    }

    private static int Now => PhotonNetwork.ServerTimestamp;

    /// <summary>
    /// The fleet's roster as it is known right now: the master client's own copy, otherwise what the room
    /// published (null when there is no roster).
    /// </summary>
    public static List<RosterSeat> Seats()
    {
        if (PhotonNetwork.IsMasterClient && _seats != null && _session == GameSessionManager.ActiveSession) return _seats;
        return Read();
    }

    private static FleetPlan ActivePlan()
    {
        if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || GameSessionManager.InHub) return null;
        var plan = FleetSession.Current;
        if (plan == null || plan.Mode == FleetMode.OneShip || FleetShips.All.Count == 0) return null;
        if (plan.Mode == FleetMode.PvP && !PvpTeams.Locked) return null;
        return plan;
    }

    /// <summary>Per tick: watches who is in the room and holds the roster up to date (master client).</summary>
    public static void Tick()
    {
        try
        {
            // No longer the master client: drop the cached copy.
            if (!PhotonNetwork.IsMasterClient && _seats != null)
            {
                _seats = null;
                _session = null;
                _published = null;
            }

            var plan = ActivePlan();
            if (plan == null) return;

            var pvp = plan.Mode == FleetMode.PvP;
            if (!Ready(pvp)) return;

            var alive = Alive;
            FleetShips.AliveSlots(alive);
            var now = Now;

            var changed = RosterRules.ExpireHolds(_seats, now, HoldMs);
            if (RosterRules.DropGone(_seats, now, HoldMs)) changed = true;
            if (LoseGoneShips(alive)) changed = true;

            ById.Clear();
            foreach (var s in _seats) ById[s.Id] = s;
            PvpTeams.RoomPlayers(Players);
            Present.Clear();
            foreach (var p in Players)
            {
                var id = IdOf(p);
                if (!string.IsNullOrEmpty(id)) Present.Add(id);
            }

            // On the roster but not in the room: away (with hold).
            foreach (var s in _seats)
            {
                if (s.Away || Present.Contains(s.Id)) continue;
                RosterRules.Leave(_seats, s.Id, now);
                changed = true;
                if (pvp && s.State == CrewState.Playing)
                    Notice.ShowAll(s.Name + " lost their connection: their place on the " + PvpTeams.TeamName(s.Team) + " team is held for " + (HoldMs / 60000) + " minutes.");
            }

            // Seats are handed out before new arrivals take their places.
            if (FillSeats(alive, now, pvp)) changed = true;

            // In the room: on the roster, refreshed (new name), or arriving (new or back from a hold).
            foreach (var p in Players)
            {
                var id = IdOf(p);
                if (string.IsNullOrEmpty(id)) continue;
                var name = NameOf(p);
                if (ById.TryGetValue(id, out var old) && !old.Away)
                {
                    // A seat only moves to another actor when its own actor is no longer in the room.
                    if (old.Actor != p.ActorNumber)
                    {
                        if (InRoomNow(old.Actor)) RefuseCopy(old, p);
                        else
                        {
                            old.Actor = p.ActorNumber;
                            old.Name = name;
                            changed = true;
                        }
                    }
                    else if (old.Name != name)
                    {
                        old.Name = name;
                        changed = true;
                    }
                }
                else
                {
                    RosterSeat was = old?.Clone();
                    var seat = RosterRules.Arrive(_seats, id, p.ActorNumber, name, alive, pvp, now);
                    ById[id] = seat;
                    changed = true;
                    if (pvp || seat.State != CrewState.Playing) Announce(p.ActorNumber, seat.Name, was, seat);
                }
            }

            // Arrivals can have freed or taken places: seat whoever is still waiting.
            if (FillSeats(alive, now, pvp)) changed = true;

            if (changed) Publish();
            Apply(changed);
        }
        catch (Exception e)
        {
            Log.Failure("Keeping the fleet's roster", e);
        }
    }

    /// <summary>Whether a player is in the room right now (a player who has gone is still in the room as an inactive player).</summary>
    private static bool InRoomNow(int actor)
    {
        var room = PhotonNetwork.CurrentRoom;
        return room != null && room.Players != null && room.Players.TryGetValue(actor, out var p) && p != null && !p.IsInactive;
    }

    /// <summary>A player showing somebody else's player ID: reported once per actor.</summary>
    private static void RefuseCopy(RosterSeat seat, Player player)
    {
        if (!Refused.Add(player.ActorNumber)) return;
        Log.Warn(NameOf(player) + " (" + player.ActorNumber + ") shows the same player ID as " + seat.Name + " (" + seat.Actor
            + "), who has that place: " + NameOf(player) + " gets none while " + seat.Name + " is in the room.");
    }

    /// <summary>
    /// A ship that was lost takes its roster entries with it. Normally this already happens when the ship dies
    /// (`OnShipLost`); it is needed when a roster still has players on a lost slot, for instance under a new host.
    /// </summary>
    private static bool LoseGoneShips(List<int> alive)
    {
        if (alive.Count == 0 || !InGame()) return false;
        var slots = FleetShips.PublishedCount;
        if (slots < 2) return false;
        var changed = false;
        for (var slot = 0; slot < slots; slot++)
        {
            if (!FleetShips.IsLost(slot) || !PlayingOn(slot)) continue;
            RosterRules.ShipLost(_seats, slot);
            changed = true;
            Log.Info(FleetSlots.Name(slot, FleetSession.IsPvP) + " is lost but its crew was still playing on the roster (a new host?): they are out (DEAD) now.");
        }
        return changed;
    }

    /// <summary>Somebody on the roster is still playing on the slot.</summary>
    private static bool PlayingOn(int slot)
    {
        foreach (var s in _seats)
            if (s.Slot == slot && s.State == CrewState.Playing) return true;
        return false;
    }

    /// <summary>Whether the game loop is in its in-game state.</summary>
    private static bool InGame()
    {
        var loop = ToolClasses.Singleton<CG.GameLoopStateMachine.GameStateMachine>.Instance;
        return loop != null && loop.CurrentState is CG.GameLoopStateMachine.GameStates.GSIngame;
    }

    /// <summary>Seats whoever is waiting for a place (vacant place), and announces.</summary>
    private static bool FillSeats(List<int> alive, int now, bool pvp)
    {
        WaitingBefore.Clear();
        foreach (var s in _seats)
            if (!s.Away && s.State == CrewState.Waiting) WaitingBefore.Add(s.Clone());
        if (WaitingBefore.Count == 0 || !RosterRules.FillSeats(_seats, alive, now, pvp)) return false;
        foreach (var was in WaitingBefore)
            if (ById.TryGetValue(was.Id, out var seat) && seat.State == CrewState.Playing)
                Announce(seat.Actor, seat.Name, was, seat);
        return true;
    }

    /// <summary>
    /// Whether the roster exists for the active session. Builds or takes the roster over when the session has
    /// no copy yet.
    /// </summary>
    private static bool Ready(bool pvp)
    {
        var session = GameSessionManager.ActiveSession;
        if (session == _session && _seats != null) return true;
        _session = session;
        _published = null;
        _seats = null;
        _nextApplyCheck = 0f;
        Refused.Clear();
        return Start(pvp);
    }

    /// <summary>
    /// Publishes the crews the roster gives every ship (FleetShips.PublishCrew) when they differ from the
    /// current ones. Checked when something changed and otherwise every two seconds.
    /// </summary>
    private static void Apply(bool changed)
    {
        if (!changed && Time.unscaledTime < _nextApplyCheck) return;
        _nextApplyCheck = Time.unscaledTime + ApplyCheckSeconds;
        var crews = RosterRules.Crews(_seats);
        if (!SameCrews(crews, FleetShips.Crews())) FleetShips.PublishCrew(crews);
    }

    /// <summary>Takes over the room's roster copy, or builds it from the current crews the first time.</summary>
    private static bool Start(bool pvp)
    {
        var copy = Read();
        if (copy != null)
        {
            _seats = copy.Select(s => s.Clone()).ToList();
            _published = _readValue as string;
            _publishedAt = Time.realtimeSinceStartup;
            Log.Info("Fleet roster taken over: " + string.Join(", ", _seats.Select(s => s.ToString()).ToArray()) + ".");
            return true;
        }

        var crews = FleetShips.Crews();
        if (crews.Count == 0) return false; // ships not known yet
        _seats = new List<RosterSeat>();
        var now = Now;
        PvpTeams.RoomPlayers(Players);
        foreach (var p in Players)
        {
            var id = IdOf(p);
            if (string.IsNullOrEmpty(id) || !crews.TryGetValue(p.ActorNumber, out var e)) continue;
            var existing = _seats.FirstOrDefault(s => s.Id == id);
            if (existing != null)
            {
                // Two players under one player ID: the first keeps the place.
                RefuseCopy(existing, p);
                continue;
            }
            _seats.Add(new RosterSeat { Id = id, Actor = p.ActorNumber, Name = NameOf(p), Team = e.Team, Slot = e.Slot, State = e.State, WaitingSince = now });
        }

        Log.Info("Fleet roster: " + _seats.Count + " players" + (pvp ? ", " + RosterRules.Active(_seats, 0) + " against " + RosterRules.Active(_seats, 1) : "") + ".");
        Publish();
        return true;
    }

    /// <summary>Telling everyone that somebody has a place (or is still waiting for one).</summary>
    private static void Announce(int actor, string name, RosterSeat before, RosterSeat seat)
    {
        if (seat.State == CrewState.Dead)
        {
            if (before != null && before.Away)
                Net.ToActor(actor, Msg.Notice, "You're back. Your ship was destroyed in this mission, so you watch the rest of it.");
            return;
        }

        var pvp = FleetSession.IsPvP;
        if (seat.State == CrewState.Waiting)
        {
            Notice.ShowAll(name + " is waiting for a free place" + (pvp
                ? (seat.Team >= 0 ? " on the " + PvpTeams.TeamName(seat.Team) + " team." : ".")
                : ": every ship's crew is full (" + 8 + " a ship)."));
            return;
        }

        if (!pvp)
        {
            if (before != null && before.State == CrewState.Waiting)
                Notice.ShowAll(name + " gets a free place, on " + FleetSlots.Name(seat.Slot, false) + ".");
            return;
        }

        if (before == null)
            Notice.ShowAll(name + " joins the " + PvpTeams.TeamName(seat.Team) + " team, on " + FleetSlots.Name(seat.Slot, true) + ".");
        else if (before.Away)
            Notice.ShowAll(name + " is back on the " + PvpTeams.TeamName(seat.Team) + " team, on " + FleetSlots.Name(seat.Slot, true) + ".");
        else if (before.State == CrewState.Waiting)
            Notice.ShowAll(name + " gets a free place on the " + PvpTeams.TeamName(seat.Team) + " team, on " + FleetSlots.Name(seat.Slot, true) + ".");
    }

    private static string NameOf(Player player) => player != null ? (string.IsNullOrEmpty(player.NickName) ? "Player " + player.ActorNumber : player.NickName) : "A player";

    /// <summary>A ship was lost (master client): its crew is out.</summary>
    public static bool OnShipLost(int slot)
    {
        var plan = ActivePlan();
        if (plan == null) return false;
        if (!Ready(plan.Mode == FleetMode.PvP)) return false;
        RosterRules.ShipLost(_seats, slot);
        Publish();
        Apply(true);
        return true;
    }

    private static bool SameCrews(Dictionary<int, CrewEntry> a, Dictionary<int, CrewEntry> b)
    {
        if (a.Count != b.Count) return false;
        foreach (var kv in a)
        {
            if (!b.TryGetValue(kv.Key, out var o)) return false;
            var e = kv.Value;
            if (o.Actor != e.Actor || o.Team != e.Team || o.Slot != e.Slot || o.State != e.State) return false;
        }
        return true;
    }

    private static void Publish()
    {
        if (_seats == null || PhotonNetwork.CurrentRoom == null) return;
        var players = new JArray();
        foreach (var s in _seats)
            players.Add(new JObject
            {
                ["id"] = s.Id,
                ["name"] = s.Name ?? "",
                ["actor"] = s.Actor,
                ["team"] = s.Team,
                ["slot"] = s.Slot,
                ["state"] = (int)s.State,
                ["away"] = s.Away,
                ["since"] = s.AwaySince,
                ["expired"] = s.Expired,
                ["waiting"] = s.WaitingSince
            });
        var session = GameSessionManager.ActiveSession;
        var value = new JObject { ["v"] = 2, ["session"] = session != null ? session.GameSessionID.ToString() : "", ["players"] = players }.ToString(Formatting.None);
        if (value == _published) return;
        _published = value;
        _publishedAt = Time.realtimeSinceStartup;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KeyRoster, value } });
    }

    /// <summary>
    /// Master client: puts the published roster back when the room's copy differs from it
    /// (`RoomCopyCheck` decides when).
    /// </summary>
    public static void KeepRoomCopy()
    {
        var room = PhotonNetwork.CurrentRoom;
        var ours = PhotonNetwork.IsMasterClient && room != null && _seats != null && _published != null && _session == GameSessionManager.ActiveSession;
        object seen = null;
        if (ours) ((RoomInfo)room).CustomProperties.TryGetValue(KeyRoster, out seen);
        if (!RosterCopy.PutBack(ours && (seen as string) != _published, _publishedAt, Time.realtimeSinceStartup, !PhotonNetwork.IsMessageQueueRunning)) return;
        _publishedAt = Time.realtimeSinceStartup;
        room.SetCustomProperties(new Hashtable { { KeyRoster, _published } });
        Log.WarnOnce("room roster " + room.Name, "The room's fleet roster differed from the host's (another player changed it?); the host put its own back.");
    }

    private static List<RosterSeat> Read()
    {
        object value = null;
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null) PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeyRoster, out value);
        var session = GameSessionManager.ActiveSession;
        if (value != _readValue || session != _readSession)
        {
            _readValue = value;
            _readSession = session;
            _readSeats = Parse(value as string, session);
        }
        return _readSeats;
    }

    private static List<RosterSeat> Parse(string text, GameSession session)
    {
        if (text == null || session == null) return null;
        try
        {
            var o = JObject.Parse(text);
            if ((string)o["session"] != session.GameSessionID.ToString()) return null;
            var list = new List<RosterSeat>();
            foreach (JObject s in (JArray)o["players"])
                list.Add(new RosterSeat
                {
                    Id = (string)s["id"],
                    Name = (string)s["name"],
                    Actor = (int)s["actor"],
                    Team = (int)s["team"],
                    Slot = (int)s["slot"],
                    State = (CrewState)(byte)(int)s["state"],
                    Away = (bool)s["away"],
                    AwaySince = ServerTime(s["since"]),
                    Expired = (bool)s["expired"],
                    WaitingSince = ServerTime(s["waiting"])
                });
            return list;
        }
        catch (Exception e)
        {
            Log.Failure("Reading the fleet's roster", e);
            return null;
        }
    }

    private static int ServerTime(JToken token) => (int)(long)token;

    /// <summary>Leaving the room: drop the copy and clear it.</summary>
    public static void ClearRoom()
    {
        _seats = null;
        _session = null;
        _published = null;
        PlayFabIds.Clear();
        if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KeyRoster, null } });
    }
}
