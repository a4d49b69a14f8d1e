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
using CG.Game;
using CG.Game.Player;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using ExitGames.Client.Photon;
using Gameplay.Hub;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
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
        /// The plug-in keeps the last PvP arena chosen until the next quest is made: one made outside
        /// a match leaves none for the next test.
        /// </summary>
        public static void Reset()
        {
            Start();
            if (PhotonNetwork.InRoom) PhotonHost.LeaveRoom();
            if (!(Machine.CurrentState is GSMainMenu)) Machine.ChangeState<GSMainMenu>();
            SceneManager.LoadScene("MainMenu");
            EngineLoop.Run(0.5f);
            EndlessQuestGenerator.CreateEndlessQuest(0);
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

        /// <summary>A fleet message as another player sends it, delivered to this client.</summary>
        public static void From(int actor, Msg msg, params object[] args) =>
            PhotonHost.Deliver(actor, Net.EventCode, new object[] { (byte)msg }.Concat(args).ToArray());

        /// <summary>The fleet messages of one kind this client sent since the outbox mark.</summary>
        public static List<PhotonHost.Sent> Events(int outboxMark, Msg msg) => PhotonHost.Outbox.Skip(outboxMark)
            .Where(s => s.Kind == PhotonHost.SentKind.Event && s.Code == Net.EventCode && s.Content is object[] c && (byte)c[0] == (byte)msg).ToList();

        #region The hub, entered the game's own way (shared by the hub and mission tests)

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

        #region Missions: the stand-in game in a (fleet) mission, as the host or as a client

        /// <summary>A co-op plan of the given ships, or a PvP plan (slot i on team i % 2); every ship
        /// flies the game's default loadout.</summary>
        public static FleetPlan Plan(FleetMode mode, int ships, bool scaleEnemies = false)
        {
            var plan = new FleetPlan { Mode = mode, ScaleEnemies = scaleEnemies };
            for (int slot = 0; slot < ships; slot++)
                plan.Ships.Add(new ShipPlan { Slot = slot, Team = mode == FleetMode.PvP ? slot % 2 : 0, Loadout = GameContent.LoadoutA, Name = "SHIP " + (slot + 1) });
            return plan;
        }

        /// <summary>A new mission session (not the hub) that loads the game's default ship loadout and
        /// lists the mods its host requires.</summary>
        public static GameSession MissionSession()
        {
            ShipLoadoutDataDef ship = ShipLoadoutDataContainer.Instance.GetDefault();
            var session = new GameSession { ToLoadShipGuid = ship.AssetGuid, ToLoadShipData = ShipLoadout.FromJObject(ship.Asset.ShipLoadout.AsJObject()) };
            foreach (var mod in RuntimeAssetsRegister.Instance.GetRequiredExternalMods()) session.ExternalMods[mod.Key] = mod.Value;
            return session;
        }

        /// <summary>
        /// The local player (actor 1) hosts a room that the other actors join (or uses the room it
        /// hosts already) and plays a mission with the given plan (null: one ship). The plan is what
        /// the hub's launch would have attached: the session is made active and the plan attached
        /// here, and the game enters GSIngame directly (not through GSIngame.TransitionTo, whose
        /// HubFleet prefix would plan from the hub's choices instead). Entering play, the game's own
        /// classes do the rest: the master loads ship 1 through GameSession.LoadShip (the plug-in
        /// spawns the other ships and seats the crews there), the first sector is entered, the
        /// session data goes out, and the local player asks for its clone tube. In PvP, pvpSlots
        /// (actor to slot) are asked for through the team screen's requests and the host confirms
        /// them. Then every other player asks for a clone tube and its character arrives in the tube
        /// the host sent it to. session: the mission's session (default: MissionSession()).
        /// </summary>
        public static GameSession StartMission(FleetPlan plan, int[] others, IDictionary<int, int> pvpSlots = null, GameSession session = null)
        {
            if (!PhotonNetwork.InRoom) HostRoom(others);
            // Every other player runs the plug-in too, which publishes its player id on its player.
            foreach (int actor in others) PhotonHost.SetPlayerPropertiesAs(actor, new Hashtable { { "VCF_Pid", "id:player-" + actor } });
            session = session ?? MissionSession();
            GameSessionManager.SetActiveSession(session, null);
            FleetSession.Attach(session, plan);
            Machine.ChangeState<GSIngame>();
            Run(0.5f);
            if (pvpSlots != null)
            {
                foreach (var pick in pvpSlots)
                {
                    if (pick.Key == PhotonNetwork.LocalPlayer.ActorNumber) PvpTeams.Join(pick.Value);
                    else PhotonHost.Deliver(pick.Key, Net.EventCode, new object[] { (byte)Msg.CrewRequest, pick.Value });
                }
                PvpTeams.ForceConfirm();
                Run(1.2f);
            }
            foreach (int actor in others) SpawnOther(actor);
            Run(0.3f);
            return session;
        }

        public static GameSession StartMission(FleetPlan plan, params int[] others) => StartMission(plan, others, null);

        /// <summary>Another player asks the host for a clone tube (the game's RPC); when the host
        /// sends it one, that player's character arrives there. Returns the character, or null.</summary>
        public static CG.Game.Player.Player SpawnOther(int actor)
        {
            int mark = PhotonHost.Outbox.Count;
            PhotonHost.DeliverRpc(SpawnSystem.Instance.photonView, "RequestSpawnRpc", actor);
            PhotonHost.Sent sent = PhotonHost.Outbox.Skip(mark).LastOrDefault(s => s.Method == "RespawnPlayer" && s.TargetActors != null && s.TargetActors.Contains(actor));
            CloneTube tube = sent != null ? UnityEngine.Object.FindObjectsOfType<CloneTube>().FirstOrDefault(t => t.Index == (int)sent.Args[0]) : null;
            return tube != null ? ArriveCharacter(actor, tube.transform) : null;
        }

        /// <summary>Another player's character arrives over the network (its view is owned by that
        /// player, its locomotion with the tracker of the room it stands in, its hands and health come
        /// with it), standing at the given place on the platform (ship) there.</summary>
        public static CG.Game.Player.Player ArriveCharacter(int actor, Transform at)
        {
            var go = new GameObject("Player " + actor);
            go.transform.position = at.position;
            PhotonView view = go.AddComponent<PhotonView>();
            view.ViewID = actor * 1000 + 1;
            while (PhotonView.Find(view.ViewID) != view) view.ViewID++;
            view.OwnerActorNr = actor;
            view.CreatorActorNr = actor;
            go.AddComponent<CustomCharacterLocomotion>();
            go.AddComponent<CharacterAtmosphericDataTracker>();
            var character = go.AddComponent<CG.Game.Player.Player>();
            go.AddComponent<Gameplay.Carryables.Carrier>();
            go.AddComponent<CustomCharacterHealth>();
            character.State = CG.Ship.Object.LifeState.Alive;
            character.Platform = at.GetComponentInParent<Gameplay.SpacePlatforms.SpacePlatform>();
            character.ZonedPlatform = character.Platform;
            return character;
        }

        /// <summary>
        /// The local player joins actor master's room as actor local (with the others) and waits in
        /// the hub; the master's session data arrives through the game's RPC to the session manager,
        /// and this client loads that session as the game does (GSLoadingGame: the mission's scene
        /// replaces the hub's, character and all) and asks the master for a clone tube. Returns the
        /// session it plays.
        /// </summary>
        public static GameSession JoinMissionAsClient(JObject sessionData, int local, int master, params int[] others)
        {
            PhotonHost.JoinRoomAsClient("Fleet test", 24, master, "Host", local);
            foreach (int actor in others) PhotonHost.AddPlayer(actor, "Player " + actor);
            LoadHub();
            PhotonHost.DeliverRpc(GameSessionManager.Instance.photonView, "ReceiveSessionData", master, sessionData.ToString());
            GameSessionManager.Instance.SetNextGameSession(new GameSessionLoadPromise(GameSessionManager.ActiveSession, null));
            Machine.ChangeState<GSLoadingGame>();
            Run(0.3f);
            return GameSessionManager.ActiveSession;
        }

        #endregion
    }
}
