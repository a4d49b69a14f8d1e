// Starts the plug-in once per test run as its host does (the same steps as example/), on the
// stand-ins of stubs/, and keeps every line the plug-in logs so tests can read them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using CG.Client.Quests.Behaviours;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using ExitGames.Client.Photon;
using Gameplay.Hub;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoidCrewFleet.Tests
{
    internal static class Host
    {
        private static readonly object Gate = new object();
        private static readonly List<string> Lines = new List<string>();
        private static bool _started;

        public static string Root { get; private set; }
        public static GameStateMachine Machine { get; private set; }

        private sealed class Capture : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e)
            {
                lock (Lines) Lines.Add(e.Level + ": " + e.Data);
            }

            public void Dispose()
            {
            }
        }

        /// <summary>Boots the game, loads the plug-in and brings the game to its main menu, once.</summary>
        public static void Start()
        {
            lock (Gate)
            {
                if (_started) return;
                _started = true;
                BepInEx.Logging.Logger.Listeners.Add(new Capture());
                Root = Path.Combine(Path.GetTempPath(), "fleet-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Paths.SetRoot(Root);
                Machine = new GameObject("GameStateMachine").AddComponent<GameStateMachine>();
                UnityEngine.Object.DontDestroyOnLoad(Machine.gameObject);
                Machine.ChangeState<GSLoading>();
                PhotonHost.Connect("Host");
                Chainloader.LoadPlugin(typeof(Plugin));
                EngineLoop.Run(0.5f);
                Machine.ChangeState<GSMainMenu>();
                EngineLoop.Run(1f);
            }
        }

        public static void Run(float seconds) => EngineLoop.Run(seconds);

        /// <summary>
        /// Back to a known start for the next test: out of any room, the game at its main menu, the
        /// scene's objects gone (a scene load keeps only what is kept across loads), nothing sent.
        /// </summary>
        public static void Reset()
        {
            Start();
            if (PhotonNetwork.InRoom) PhotonHost.LeaveRoom();
            if (!(Machine.CurrentState is GSMainMenu)) Machine.ChangeState<GSMainMenu>();
            SceneManager.LoadScene("MainMenu");
            EngineLoop.Run(0.5f);
            PhotonHost.Outbox.Clear();
        }

        /// <summary>The local player hosts a room (actor 1, master) that the given other actors join.</summary>
        public static Room HostRoom(params int[] others)
        {
            Room room = PhotonHost.CreateRoom("Fleet test", 24);
            foreach (int actor in others) PhotonHost.AddPlayer(actor, "Player " + actor);
            EngineLoop.Run(0.3f);
            return room;
        }

        /// <summary>How many lines are logged so far; pass it to Since to read only newer lines.</summary>
        public static int Mark
        {
            get { lock (Lines) return Lines.Count; }
        }

        public static List<string> Since(int mark)
        {
            lock (Lines) return Lines.Skip(mark).ToList();
        }

        public static bool Logged(string text, int mark = 0) => Since(mark).Any(line => line.Contains(text));

        #region The hub, entered the game's own way (shared by the hub and mission issues)

        /// <summary>
        /// The local player hosts a room through the game's PhotonService (a room of the game's six,
        /// which the plug-in raises), the given actors join, and the game enters its hub as the host's
        /// menu has it do: the lobby session becomes the next one, the state machine goes through
        /// GSLoadingGame, the hub's scene comes up (terminals, ready room, the local character) and
        /// play begins (GSIngame, GameSessionManager.InHub); the hub's Start hooks have run on return.
        /// </summary>
        public static Room EnterHubAsHost(params int[] others)
        {
            PhotonService.Instance.CreateRoom(false, true);
            foreach (int actor in others) PhotonHost.AddPlayer(actor, "Player " + actor);
            LoadHub();
            return PhotonNetwork.CurrentRoom;
        }

        /// <summary>
        /// The local player (localActor) joins, as a client, a room that hostActor hosts, with the
        /// room's properties as the host left them, and the game enters the hub the same way.
        /// </summary>
        public static Room EnterHubAsClient(int hostActor, int localActor, Hashtable roomProperties = null, params int[] others)
        {
            PhotonHost.JoinRoomAsClient("Hub of player " + hostActor, 24, hostActor, "Player " + hostActor, localActor, roomProperties);
            foreach (int actor in others) PhotonHost.AddPlayer(actor, "Player " + actor);
            LoadHub();
            return PhotonNetwork.CurrentRoom;
        }

        private static void LoadHub()
        {
            GameSessionManager.Instance.SetNextGameSession(GameSessionLoadPromise.LoadLobbyData());
            Machine.ChangeState<GSLoadingGame>();
            EngineLoop.Run(0.5f);
        }

        /// <summary>The local character sits down in one of the ready room's chairs (0-3).</summary>
        public static void SitInReadyRoom(int chair = 0)
        {
            var seat = UnityEngine.Object.FindObjectOfType<QuestStartZone>().takeoverChairs[chair];
            var sitting = CG.Game.Player.LocalPlayer.Instance.Locomotion.GetAbility<SittingInChair>();
            sitting.chair = seat;
            sitting.StartAbility();
        }

        /// <summary>
        /// The host starts the hub's chosen mission as the ready room's countdown does (the
        /// terminal's quest and start type), and the game loads it: GSIngame with the mission's
        /// session on return.
        /// </summary>
        public static void LaunchMission()
        {
            var hub = HubQuestManager.Instance;
            hub.StartQuest(hub.SelectedQuest, hub.QuestStartType, hub.QuestSeed, hub.ChallengeSeed);
            EngineLoop.Run(0.2f);
        }

        #endregion
    }
}
