using System;
using System.Collections;
using System.Linq;
using CG.Client.UI;
using CG.Client.UserData;
using CG.Game;
using CG.Space;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// PvP ends with a winner when one team's ships are all destroyed, or when all
    /// of its players have left: the winners get a success, the others a failure.
    /// </summary>
    internal static class PvpMatch
    {
        public const string Feature = "PvP match result";

        private static object _session;
        private static int _loserTeam = -1;
        private static bool _ending;
        /// <summary>
        /// Only teams 0 and 1 exist here, which is why "1 - team" names the other side throughout.
        /// </summary>
        private static readonly bool[] TeamHadPlayers = new bool[2];
        private static int _emptyTeam = -1;
        private static float _emptySince;

        private const string KeyLoser = "VCF_LoserTeam";
        private const float EndDelaySeconds = 12f;
        private const float ForfeitSeconds = 30f;

        private const byte NotifyClientEventCode = 2;
        private const int EndGameCommand = 3;

        public static void Listen()
        {
            ShipDeath.ShipLost += OnShipLost;
        }

        /// <summary>The losing team: the one recorded in the room when there is one,
        /// else the one decided locally; -1 while the match is undecided.</summary>
        public static int LoserTeam
        {
            get
            {
                // The room property takes precedence so every client reports the result the master
                // client recorded.
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null &&
                    PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeyLoser, out var raw) &&
                    raw is int v)
                {
                    return v;
                }
                return _loserTeam;
            }
        }

        private static void OnShipLost(PlayerControlledShip ship)
        {
            if (!FleetSession.IsPvP) return;
            int slot = FleetShips.Slot(ship);
            if (slot < 0) return;
            int team = FleetShips.TeamOfSlot(slot);

            // Once a loser is decided, later ship losses never change it.
            if (LoserTeam >= 0)
            {
                if (LoserTeam != team)
                {
                    Log.Info("PvP: " + FleetSlots.Name(slot, true) + " is destroyed too, after the match " +
                             "was decided; the " + PvpTeams.TeamName(1 - LoserTeam) + " team still wins.");
                }
                return;
            }

            // Team-battle: the team fights on while crewed ships of the same team
            // remain; only when its last ship is gone does the other team have won.
            if (ShipDeath.TeamFightsOn(team, ship))
            {
                // The lost ship is excluded in case it is still listed among the alive slots.
                var left = FleetShips.AliveSlotsOfTeam(team).Count(s => s != slot);
                Notice.Show(FleetSlots.Name(slot, true) + " is destroyed! The " + PvpTeams.TeamName(team) +
                            " team fights on with " + left + (left == 1 ? " ship." : " ships."));
                return;
            }

            _loserTeam = team;
            Notice.Show("The " + PvpTeams.TeamName(team) + " team has no ships left: the " +
                        PvpTeams.TeamName(1 - team) + " team wins!");
            // Only the master client schedules the end; other clients show the notice and learn
            // the result from the room property.
            if (PhotonNetwork.IsMasterClient) EndSoon(team, EndDelaySeconds);
        }

        private static void EndSoon(int loser, float delay)
        {
            // _ending makes this run once per session; Tick clears it when the session changes.
            if (_ending || FleetRuntime.Instance == null) return;
            _ending = true;
            _loserTeam = loser;
            try
            {
                var room = PhotonNetwork.CurrentRoom;
                var props = new ExitGames.Client.Photon.Hashtable { { KeyLoser, loser } };
                // If recording fails it is logged, and the end is still scheduled with the locally
                // kept loser.
                room.SetCustomProperties(props, null, null);
            }
            catch (Exception ex) { Log.Failure("Recording the PvP result", ex); }

            FleetRuntime.Instance.StartCoroutine(EndAfter(delay));
        }

        private static IEnumerator EndAfter(float delay)
        {
            // Realtime wait, so a changed time scale does not stretch the delay.
            yield return new WaitForSecondsRealtime(delay);
            try
            {
                var game = ClientGame.Current;
                // Conditions are rechecked after the wait, since the master client may have
                // changed or the match may have stopped.
                if (game == null || !PhotonNetwork.IsMasterClient || !FleetSession.IsPvP ||
                    game.GameState == ClientGameState.NotStarted) yield break;
                Log.Info("PvP: the match is over; the " + PvpTeams.TeamName(1 - LoserTeam) + " team won.");
                game.EndGame(0);
            }
            catch (Exception ex) { Log.Failure("Ending the PvP match", ex); }
        }

        /// <summary>Master client, during a match: a team that had players and now has
        /// none loses after a grace period; one that comes back cancels it.</summary>
        public static void Tick()
        {
            object session = GameSessionManager.ActiveSession;
            if (session != _session)
            {
                // A new session starts with a clean result and no forfeit timer.
                _session = session;
                _loserTeam = -1;
                _ending = false;
                TeamHadPlayers[0] = TeamHadPlayers[1] = false;
                _emptyTeam = -1;
            }

            if (!FleetSession.IsPvP || !PvpTeams.Locked || GameSessionManager.InHub) return;
            for (int alpha = 0; alpha < 2; alpha++)
            {
                // A team must first have had players, so a team still empty at the start never
                // forfeits.
                if (TeamPresence(alpha) > 0) TeamHadPlayers[alpha] = true;
            }

            // A team that had players and now has none is the empty team.
            int empty = -1;
            for (int alpha = 0; alpha < 2; alpha++)
            {
                if (!TeamHadPlayers[alpha]) continue;
                // If both teams are empty, team 1 is taken as the empty one.
                if (TeamPresence(alpha) <= 0) empty = alpha;
            }

            if (!PhotonNetwork.IsMasterClient) return;
            var game = ClientGame.Current;
            if (game == null || game.GameState == ClientGameState.NotStarted || _ending) return;

            int decided = LoserTeam;
            // A loser known but not yet ending, for example recorded before this client became
            // master, ends after 3 seconds.
            if (decided >= 0) { EndSoon(decided, 3f); return; }   // a lagging win; shorter wait

            if (empty < 0)
            {
                _emptyTeam = -1;
                return;
            }
            // The first tick a team is empty only starts the timer; a different team becoming
            // empty restarts it.
            if (_emptyTeam != empty)
            {
                _emptyTeam = empty;
                _emptySince = Time.unscaledTime;
                Notice.ShowAll("Everyone on the " + PvpTeams.TeamName(empty) + " team has left. If nobody " +
                               "joins it within " + ((int)ForfeitSeconds) + " seconds, the " +
                               PvpTeams.TeamName(1 - empty) + " team wins.");
                return;
            }
            // For example, empty since 100 s of unscaled time, the forfeit happens at 130 s.
            if (Time.unscaledTime - _emptySince < ForfeitSeconds) return;

            Notice.ShowAll("The " + PvpTeams.TeamName(empty) + " team forfeits: the " +
                           PvpTeams.TeamName(1 - empty) + " team wins!");
            EndSoon(empty, 3f);
        }

        /// <summary>How many of a team's seats are taken by a live player: occupied
        /// ships, plus the held seats of players between scenes.</summary>
        private static int TeamPresence(int team)
        {
            // Only actors in ShipSpawn.PlayerActors count, so crew entries of players who have
            // left are ignored.
            var actors = new System.Collections.Generic.HashSet<int>(ShipSpawn.PlayerActors());
            int count = 0;
            foreach (var entry in FleetShips.Crews().Values)
            {
                if (entry.Team == team && actors.Contains(entry.Actor)) count++;
            }
            return count + PvpRoster.HeldSeats(team);
        }

        private static QuestResult LocalResult(int loser) =>
            FleetShips.TeamOfActor(FleetShips.LocalActor) == loser ? QuestResult.Failed : QuestResult.Success;

        /// <summary>Before the game assembles the match-over payload, make the local
        /// player's own result right for PvP.</summary>
        [GamePatch(Feature, "CG.Game.ClientGame", "EndGame", PatchKind.Prefix)]
        private static void EndGamePrefix(ref byte playerQuestResult)
        {
            try
            {
                int loser = LoserTeam;
                // The QuestResult is cast to the byte the game passes on; an undecided match keeps
                // the game's own result.
                if (FleetSession.IsPvP && loser >= 0) playerQuestResult = (byte)LocalResult(loser);
            }
            catch (Exception ex) { Log.Failure("Setting the PvP result", ex); }
        }

        /// <summary>When the match-over event arrives, rewrite the result for the
        /// local player before the handler reads it.</summary>
        [GamePatch(Feature, "CG.Game.ClientGame", "OnEvent", PatchKind.Prefix)]
        private static void GameEventPrefix(EventData photonEvent)
        {
            try
            {
                if (photonEvent == null || photonEvent.Code != NotifyClientEventCode ||
                    !FleetSession.IsPvP) return;
                if (!(photonEvent.CustomData is object[] data) || data.Length < 2) return;
                // Only the end-game command carries the result at index 1; other notify commands
                // pass through untouched.
                if (Convert.ToInt32(data[0]) != EndGameCommand) return;

                int loser = LoserTeam;
                // The event's array is changed in place, so the original handler reads the
                // per-player result.
                if (loser >= 0) data[1] = (byte)LocalResult(loser);
            }
            catch (Exception ex) { Log.Failure("Setting the PvP result", ex); }
        }

        /// <summary>Clears the recorded match result from the room.</summary>
        public static void ResetRoom()
        {
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
            var room = PhotonNetwork.CurrentRoom;
            // A null value removes the key from the room's custom properties, so LoserTeam falls
            // back to the local value.
            var props = new ExitGames.Client.Photon.Hashtable { { KeyLoser, null } };
            room.SetCustomProperties(props, null, null);
        }
    }
}
