// Starts the plug-in once per test run as its host does (the same steps as example/), on the
// stand-ins of stubs/, and keeps every line the plug-in logs so tests can read them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using ExitGames.Client.Photon;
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
    }
}
