/*
 * Decides the losing team of a PvP match and gives every player a result for their own team. A
 * team loses when ShipDeath.ShipLost leaves it no fighting ships, or, on the host, when Tick finds
 * its players gone for too long. The host records the loser in the room's properties, sends it to
 * the other players, announces it and ends the game after a delay. Guests take the loser from the
 * host's message or from the room, and a guest that becomes host adopts it through TakeOver.
 * Prefixes on ClientGame.EndGame and OnEvent drop endings from players other than the host and
 * rewrite each player's quest result. All state is static, and SyncSession resets it whenever the
 * active session object changes.
 */
using System.Collections;
using System.Linq;
using CG.Client.UserData;
using CG.Game;
using CG.Space;
using Photon.Pun;
using PhotonHashes = ExitGames.Client.Photon.Hashtable;
using UnityEngine;

namespace VoidCrewFleet
{
    // PvP: deciding which team lost, from its ships or from its players having left,
    // and giving each player the result for their own team.
    internal static class PvpMatch
    {
        public const string Feature = "PvP match result";

        // The losing team, kept in the room's properties so that a new host can read it.
        private const string KeyLoser = "VCF_LoserTeam";
        /// <summary>
        /// Seconds between a loss by ships and the host ending the game.
        /// </summary>
        private const float EndDelaySeconds = 12f;
        private const float ForfeitSeconds = 30f;  // how long an emptied team has before it forfeits

        /// <summary>
        /// The session object the fields below belong to, compared by reference in SyncSession.
        /// </summary>
        private static object _session;
        /// <summary>
        /// _ending lets EndSoon run once per session. _hosting and _wasGuest let Tick spot the
        /// first tick as host after having been a guest.
        /// </summary>
        private static bool _forfeit;
        private static bool _ending;
        private static bool _hosting;
        private static bool _wasGuest;
        /// <summary>
        /// Unscaled time at which the current empty team was first seen empty.
        /// </summary>
        private static float _emptySince;

        public static void Listen()
        {
            ShipDeath.ShipLost += OnShipLost;
            Net.On(Msg.MatchResult, (sender, data) =>
            {
                // Only results sent by the host in a PvP session are taken.
                if (!Net.FromHost(sender) || !FleetSession.IsPvP) return; // the host decides
                // A missing value defaults to -1, which the next check rejects like any team other
                // than 0 or 1.
                int team = Net.Get(data, 0, -1);
                if (team != 0 && team != 1) return;
                // The session is synced first, so a session change noticed later can't reset the
                // result that is about to be stored.
                SyncSession();
                _loserTeam = team;
                _forfeit = Net.Get<bool>(data, 1);
                Announce(team, _forfeit);
            });
        }

        // The losing team: as decided on this client, or else, on a guest, as the
        // room records it. -1 while the match runs.
        public static int LoserTeam
        {
            get
            {
                SyncSession();
                // The host returns its own value even when it is -1 and never reads the room; a
                // guest that missed the message but finds 1 in the room gets 1.
                if (_loserTeam >= 0 || PhotonNetwork.IsMasterClient) return _loserTeam;
                return RoomLoser();
            }
        }

        private static int RoomLoser()
        {
            Photon.Realtime.Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            // Only an int of 0 or 1 counts; a missing key or any other value gives -1.
            return room != null && room.CustomProperties.TryGetValue(KeyLoser, out object loser)
                && loser is int n && (n == 0 || n == 1) ? n : -1;
        }

        // A lost ship either leaves its team fighting on, or decides the match: the
        // host ends it, a guest notes the loser and waits for the host.
        private static void OnShipLost(PlayerControlledShip ship)
        {
            if (!FleetSession.IsPvP) return;
            SyncSession();

            // Ships that lie outside the slots don't decide matches; once the match
            // is decided, further losses change nothing.
            int slot = FleetShips.Slot(ship);
            // Slot, team and losses are all worked out per slot, so ships without a slot are
            // ignored.
            if (slot < 0) return;
            int team = FleetShips.TeamOfSlot(slot);
            if (_loserTeam >= 0)
            {
                // A loss on the winning side after the decision is only logged; the decided loser
                // stands.
                if (_loserTeam != team)
                    Log.Info("PvP: " + FleetSlots.Name(slot, true) + " is destroyed too, after the match was decided; the "
                             + PvpTeams.TeamName(1 - _loserTeam) + " team still wins.");
                return;
            }
            if (ShipDeath.TeamFightsOn(team, ship))
            {
                // The lost ship's slot is excluded in case it is still listed: with alive slots 2
                // and 3 and slot 3 lost, one ship is left.
                int left = FleetShips.AliveSlotsOfTeam(team).Count(s => s != slot);
                Notice.Show(FleetSlots.Name(slot, true) + " is destroyed! The " + PvpTeams.TeamName(team)
                            + " team fights on with " + left + (left == 1 ? " ship." : " ships."));
                return;
            }
            // Only the host ends the match; it waits EndDelaySeconds first.
            if (PhotonNetwork.IsMasterClient)
                EndSoon(team, false, EndDelaySeconds);
            else
            {
                // A guest keeps the first team it saw lose, for TakeOver to check if this client
                // later becomes host.
                if (_seenLoser < 0) _seenLoser = team;
                Log.Info("PvP: the " + PvpTeams.TeamName(team) + " team has no ships left here; the host announces the result.");
            }
        }

        // The match ends once: the loser is recorded in the room, sent to the others,
        // announced here, and the game is ended after the delay.
        private static void EndSoon(int loser, bool forfeit, float delay)
        {
            // Without a runtime to run the coroutine it returns before setting _ending, so a later
            // call can still end the match.
            if (_ending || FleetRuntime.Instance == null) return;
            _ending = true;
            // Set before anything else, so LoserTeam and Tick see the decision even if the room
            // update fails.
            _loserTeam = loser;
            _forfeit = forfeit;

            try
            {
                // A failure here is logged, and the message, the announcement and the ending still
                // go ahead.
                var room = PhotonNetwork.CurrentRoom;
                PhotonHashes next = new PhotonHashes();
                next.Add(KeyLoser, loser);
                room.SetCustomProperties(next);
            }
            catch (System.Exception exception) { Log.Failure("Recording the PvP result", exception); }

            // The other players get this through the MatchResult handler in Listen.
            Net.ToOthers(Msg.MatchResult, loser, forfeit);
            Announce(loser, forfeit);
            FleetRuntime.Instance.StartCoroutine(EndAfter(delay));
        }

        // Each result is announced once.
        private static void Announce(int loser, bool forfeit)
        {
            // The host announces from EndSoon and guests from the message. The check keeps
            // repeated messages or calls from showing a result twice.
            if (_shownLoser == loser) return;
            _shownLoser = loser;
            // With loser 0, 1 - loser names team 1 as the winner.
            Notice.Show("The " + PvpTeams.TeamName(loser) + (forfeit ? " team forfeits" : " team has no ships left")
                        + ": the " + PvpTeams.TeamName(1 - loser) + " team wins!");
        }

        // After the delay the host ends the game, unless it is already ending.
        private static IEnumerator EndAfter(float delay)
        {
            // Real time, so the wait is unaffected by the game's time scale.
            yield return new WaitForSecondsRealtime(delay);
            try
            {
                ClientGame game = ClientGame.Current;
                // Checked again after the wait, because the host or the session may have changed
                // in the meantime.
                if (game == null || !PhotonNetwork.IsMasterClient || !FleetSession.IsPvP)
                    yield break;
                if (game.GameState == ClientGameState.Ending) yield break;
                Log.Info("PvP: the match is over; the " + PvpTeams.TeamName(1 - _loserTeam) + " team won.");
                // EndGamePrefix replaces the result argument with this client's own result when a
                // loser is known.
                game.EndGame(0);
            }
            catch (System.Exception exception) { Log.Failure("Ending the PvP match", exception); }
        }

        private static void SyncSession()
        {
            object session = GameSessionManager.ActiveSession;
            if (session == _session) return;
            _session = session;
            // A new session starts with no loser, no announcement, no empty-team tracking and no
            // host history.
            _loserTeam = -1;
            _forfeit = false;
            _seenLoser = -1;
            _shownLoser = -1;
            _ending = false;
            _hosting = false;
            _wasGuest = false;
            TeamHadPlayers[0] = TeamHadPlayers[1] = false;
            _emptyTeam = -1;
        }

        /// <summary>
        /// A team counts as emptied only after it once had players, so a team that never filled
        /// never forfeits.
        /// </summary>
        private static readonly bool[] TeamHadPlayers = new bool[2];
        /// <summary>
        /// Recomputed by CountPresence on every PvP tick.
        /// </summary>
        private static readonly int[] Presence = new int[2];
        private static int _emptyTeam = -1;

        // On the host: a decided match is ended, and a team whose players have all
        // left is warned once and forfeits if it stays empty.
        public static void Tick()
        {
            SyncSession();
            bool host = PhotonNetwork.IsMasterClient;
            // True only on the first tick as host after being a guest in this session.
            bool takeover = host && !_hosting && _wasGuest;
            _hosting = host;
            if (!host) _wasGuest = true;
            if (!FleetSession.IsPvP || !PvpTeams.Locked || GameSessionManager.InHub) return;

            CountPresence();
            int empty = -1;
            for (int t = 0; t < 2; t++)
                if (Presence[t] > 0) TeamHadPlayers[t] = true;
                else if (TeamHadPlayers[t]) empty = t;

            // Guests still update TeamHadPlayers above, so a guest that becomes host knows which
            // teams had players.
            if (!host) return;

            ClientGame game = ClientGame.Current;
            if (game == null || game.GameState == ClientGameState.Ending || _ending) return;

            // TakeOver runs only when this client holds no decision yet.
            if (takeover && _loserTeam < 0) TakeOver();
            // Any decision, whether adopted or received while a guest, ends the game after 3
            // seconds; _ending has already been checked, so EndSoon goes ahead.
            if (_loserTeam >= 0) { EndSoon(_loserTeam, _forfeit, 3f); return; }

            // A team that refills clears the countdown.
            if (empty < 0) { _emptyTeam = -1; return; }
            // The first tick a team is empty, or the empty team switches, warns everyone and
            // restarts the timer; the forfeit comes only on a later tick.
            if (_emptyTeam != empty)
            {
                _emptyTeam = empty;
                _emptySince = Time.unscaledTime;
                Notice.ShowAll("Everyone on the " + PvpTeams.TeamName(empty) + " team has left. If nobody joins it within "
                               + Mathf.RoundToInt(ForfeitSeconds) + " seconds, the " + PvpTeams.TeamName(1 - empty) + " team wins.");
                return;
            }
            // For example, a team empty since time 100 forfeits on the first tick at or after time
            // 130.
            if (Time.unscaledTime - _emptySince < ForfeitSeconds) return;
            EndSoon(empty, true, 3f);
        }

        // A new host adopts a loser the room records, or one this client saw, as long
        // as that team has really lost.
        private static void TakeOver()
        {
            int roomLoser = RoomLoser();
            bool roomForfeit;
            // The room's loser stands only if that team has really lost now; roomForfeit then says
            // whether it was by forfeit.
            if (roomLoser >= 0 && HasLost(roomLoser, out roomForfeit))
                Log.Info("PvP: taking over as host while the match ends; the last host's result stands: the "
                         + PvpTeams.TeamName(roomLoser) + " team lost.");
            else
            {
                if (roomLoser >= 0)
                    Log.Warn("PvP: the room says the " + PvpTeams.TeamName(roomLoser) + " team lost, but it hasn't; the new host ignores it.");
                roomLoser = _seenLoser;
                // Otherwise the loser this client saw as a guest is tried under the same test; if
                // neither holds, nothing is adopted.
                if (roomLoser < 0 || !HasLost(roomLoser, out roomForfeit)) return;
                Log.Info("PvP: taking over as host; the " + PvpTeams.TeamName(roomLoser) + " team has no ships left, so it loses.");
            }
            _loserTeam = roomLoser;
            _forfeit = roomForfeit;
        }

        // A team has lost when it has no ships alive, or forfeits when its players have all left.
        private static bool HasLost(int team, out bool forfeit)
        {
            forfeit = false;
            // An empty fleet list never counts as a team having no ships.
            if (FleetShips.All.Count > 0 && FleetShips.AliveSlotsOfTeam(team).Count == 0) return true;
            // Otherwise the team loses only by forfeit, once it has had players and now has none.
            forfeit = TeamHadPlayers[team] && Presence[team] == 0;
            return forfeit;
        }

        // The players of each team in the room, plus the roster seats each team holds.
        private static void CountPresence()
        {
            // Counts start from zero on every call.
            Presence[0] = Presence[1] = 0;
            Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
            if (room != null)
                foreach (int actorNumber in room.Players.Keys)
                    if (FleetShips.TryGetEntry(actorNumber, out CrewEntry entry) && (entry.Team == 0 || entry.Team == 1))
                        Presence[entry.Team]++;

            var seats = PvpRoster.Seats();
            if (seats == null) return;

            // A held seat counts for its team, even before its player has arrived.
            Presence[0] += RosterRules.Held(seats, 0);
            Presence[1] += RosterRules.Held(seats, 1);
        }

        // The local player's result: a victory unless their team is the loser.
        private static QuestResult LocalResult(int loser)
        {
            // With loser 0, a player on team 1 gets Victory and a player on team 0 gets Defeat; a
            // player with no team (-1) gets Defeat.
            int team = FleetShips.TeamOfActor(FleetShips.LocalActor);
            return team >= 0 && team != loser ? QuestResult.Victory : QuestResult.Defeat;
        }

        [GamePatch(Feature, "CG.Game.ClientGame", nameof(ClientGame.EndGame), PatchKind.Prefix)]
        private static bool EndGamePrefix(ClientGame __instance, ref byte playerQuestResult)
        {
            try
            {
                // Without fleet combat the game's own end runs untouched.
                if (FleetSession.Mode == FleetMode.OneShip) return true;

                // Only this client or the host may end the mission; an end sent by
                // anyone else, or by a player who has left, is ignored.
                PhotonView view = __instance != null ? __instance.photonView : null;
                // When the sender is known, the end is allowed only from this client or the host.
                // When it isn't, the end is dropped only if it came from a player who has left.
                // Returning false skips the game's EndGame.
                if (RpcSender.Of(view, out int sender)
                        ? sender != FleetShips.LocalActor && !Net.FromHost(sender)
                        : RpcSender.FromAbsentPlayer(view))
                {
                    Log.WarnOnce("end game from " + sender, (sender >= 0 ? "Player " + sender : "A player who has left") +
                        " sent the end of the mission, which only the host's game may end; ignored.");
                    return false;
                }

                // Non-PvP fleet modes get the sender check but keep the game's result.
                if (!FleetSession.IsPvP) return true;
                int loser = LoserTeam;
                if (loser >= 0) playerQuestResult = (byte)LocalResult(loser);
            }
            catch (System.Exception exception) { Log.Failure("Setting the PvP result", exception); }
            // A failure in the checks lets the game's own EndGame run.
            return true;
        }

        // The game's state changes arrive as events too; they get the same checks and
        // the same result.
        [GamePatch(Feature, "CG.Game.ClientGame", nameof(ClientGame.OnEvent), PatchKind.Prefix)]
        private static bool GameEventPrefix(ExitGames.Client.Photon.EventData photonEvent)
        {
            try
            {
                // Only events with code 2 are inspected, and only in a fleet mode.
                if (photonEvent == null || photonEvent.Code != 2 || FleetSession.Mode == FleetMode.OneShip) return true;

                // A state change from a player in the room who isn't the host is ignored.
                int sender = photonEvent.Sender;
                Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
                // A sender counts as present only with a positive actor number that the room still
                // has.
                bool present = sender > 0 && room != null && room.GetPlayer(sender) != null;
                if (present && !Net.FromHost(sender))
                {
                    Log.WarnOnce("game state from " + sender, "Player " + sender +
                        " sent a change of the mission's state, which only the host's game sends; ignored.");
                    return false;
                }

                // An end from no present sender is accepted only once the room says the
                // session is over.
                object[] data = photonEvent.CustomData as object[];
                // The event counts as an end only when its first data item converts to 3.
                bool ending = data != null && data.Length >= 1 && data[0] != null && System.Convert.ToInt32(data[0]) == 3;
                // An end from an absent sender is dropped unless SessionOver reads the room's flag
                // as over.
                if (ending && !present && !SessionOver(room))
                {
                    Log.WarnOnce("game end while the session is on", "The end of the mission arrived from the " +
                        "room's keeping (or from a player who has left) while the room says the mission is " +
                        "still on, which the host's own end never does; ignored.");
                    return false;
                }

                // The result in data[1] is rewritten in place, before the game's handler reads it;
                // shorter data is left alone.
                if (!FleetSession.IsPvP || !ending || data.Length < 2) return true;
                int loser = LoserTeam;
                if (loser >= 0) data[1] = (byte)LocalResult(loser);
            }
            catch (System.Exception exception) { Log.Failure("Setting the PvP result", exception); }
            return true;
        }

        // Whether the room's session flag says the session is over.
        private static bool SessionOver(Photon.Realtime.Room room)
        {
            object value;
            // Only a bool false under the key means over; a missing key or a non-bool value means
            // not over.
            return room != null && room.CustomProperties != null
                && room.CustomProperties.TryGetValue("R_Sa", out value) && value is bool alive && !alive;
        }

        // Clears the recorded loser from the room, so it doesn't carry into the next match.
        public static void ResetRoom()
        {
            // Only the host writes room properties here.
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            var room = PhotonNetwork.CurrentRoom;
            PhotonHashes props = new PhotonHashes();
            props.Add(KeyLoser, null); // Photon clears by null
            room.SetCustomProperties(props);
        }

        /// <summary>
        /// -1 means no decision yet; SyncSession sets all three back to -1.
        /// </summary>
        private static int _loserTeam = -1;
        /// <summary>
        /// The first team a guest saw lose, kept for TakeOver.
        /// </summary>
        private static int _seenLoser = -1;
        private static int _shownLoser = -1; // last announced loser team, or -1
    }
}
