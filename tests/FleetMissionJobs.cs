// A fleet of player ships in a mission (J05 J06 J13 J14 J15 J16 J17), each job started
// the way the game reaches it: the host's mission (Host.StartMission), the game's own methods that
// the plug-in patched, and the messages and RPCs the other players send.
using System;
using System.Collections.Generic;
using System.Linq;
using CG.Client.Ship.Hull;
using CG.Game;
using CG.Game.Player;
using CG.GameLoopStateMachine.GameStates;
using CG.Profile;
using CG.Ship.Hull;
using CG.Ship.Shield;
using CG.Space;
using ExitGames.Client.Photon;
using Gameplay.SpacePlatforms;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;
using Xunit;

namespace VoidCrewFleet.Tests
{
    /// <summary>
    /// Helpers shared by the job classes below. They read the Photon room's custom properties and
    /// the outbox that records what this client sent. They also find ships by slot and list a
    /// ship's clone tubes.
    /// </summary>
    internal static class Mission
    {
        /// <summary>
        /// The as-cast makes a missing key and a value of another type both read as null. Callers
        /// can assert Null for a cleared key and still compare int arrays element by element.
        /// </summary>
        public static int[] RoomInts(string key) =>
            PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object v) ? v as int[] : null;

        /// <summary>
        /// A missing key reads as null. The jobs use this to check that a property was removed or
        /// was never set.
        /// </summary>
        public static object RoomValue(string key) =>
            PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object v) ? v : null;

        // The fleet notices this client sent to the others since the outbox mark.
        public static List<string> Notices(int outboxMark) => PhotonHost.Outbox.Skip(outboxMark)
            .Where(s => s.Kind == PhotonHost.SentKind.Event && s.Code == Net.EventCode && s.Content is object[] c && (byte)c[0] == (byte)Msg.Notice)
            .Select(s => (string)((object[])s.Content)[1]).ToList();

        // The RPCs of one method this client sent since the outbox mark.
        public static List<PhotonHost.Sent> Rpcs(int outboxMark, string method) =>
            PhotonHost.Outbox.Skip(outboxMark).Where(s => s.Method == method).ToList();

        /// <summary>
        /// Slots count from zero: slot 0 is the ship the log calls ship 1, and slot 1 is ship 2.
        /// For example, killing Ship(1) logs "ship 2 is destroyed".
        /// </summary>
        public static PlayerControlledShip Ship(int slot) => FleetShips.BySlot(slot);

        /// <summary>
        /// Passing true includes inactive children, so closed tubes are still listed. The index
        /// assertions depend on the order GetComponentsInChildren returns.
        /// </summary>
        public static List<CloneTube> TubesOf(PlayerControlledShip ship) =>
            ship.GetComponentsInChildren<CloneTube>(true).ToList();
    }

    // J05: a fleet, PvP or crowded mission gives no progression and is not saved.
    public class ProgressionJobs
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each fact, so Host.Reset runs before every
        /// test here and clears the static host state left by the previous one.
        /// </summary>
        public ProgressionJobs() => Host.Reset();

        /// <summary>
        /// A two-ship Coop mission with the host (actor 1) and actors 2, 3 and 4. Rewards must stay
        /// empty, the room must mark the session as having no progression, and preserving the
        /// session must be refused with a notice to the other players.
        /// </summary>
        [Fact]
        public void FleetMissionGivesNoRewardsAndIsNotSaved()
        {
            // The mark is taken before the mission starts, so Logged(..., mark) only matches lines
            // written from here on. The later check passes 0 and searches the whole log.
            int mark = Host.Mark;
            GameSession session = Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2, 3, 4);
            var rewards = new PlayerRewardsCollection();
            rewards.AddItem(GameContent.LoadoutB);
            // The outbox count is taken after the mission has started. Notices then sees only what
            // PreserveSession sends.
            int outbox = PhotonHost.Outbox.Count;
            GameSessionManager.Instance.PreserveSession();

            Assert.Empty(rewards.Items);
            // The room property holds this session's ID rather than a flag. Clients compare it
            // with their own session, as the last job in this class shows.
            Assert.Equal(session.GameSessionID, Mission.RoomValue("VCF_NoProg"));
            Assert.True(Host.Logged("This mission gives no progression (two or more ships, PvP or more than six players", mark));
            Assert.True(Host.Logged("Skipped mission rewards and XP: missions with two ships", 0));
            Assert.NotSame(session, GameSessionManager.PreservedSession?.Session);
            Assert.Contains("Fleet runs aren't saved: the game's save holds only one ship.", Mission.Notices(outbox));
        }

        /// <summary>
        /// Two cases that must keep progression. The first is a hub session reached through
        /// GSIngame. The second is a one-ship mission of six players (host plus actors 2 to 6), the
        /// largest crew the log message above still allows.
        /// </summary>
        [Fact]
        public void HubAndOneShipMissionOfSixKeepProgressionAndSaves()
        {
            Host.HostRoom(2);
            Host.Machine.GetState<GSIngame>().TransitionTo(GameSessionLoadPromise.LoadLobbyData().Session, null);
            // Running 0.3 s lets the state transition finish before rewards are added.
            Host.Run(0.3f);
            var rewards = new PlayerRewardsCollection();
            rewards.AddItem(GameContent.LoadoutB);
            Assert.Single(rewards.Items);

            // The reset between the two halves keeps the hub state out of the mission half.
            Host.Reset();
            GameSession session = Host.StartMission(null, 2, 3, 4, 5, 6);
            rewards.AddItem(GameContent.LoadoutA);
            Assert.True(new PlayerMetaquestData().SetQuestComplete(GameContent.LoadoutA));
            GameSessionManager.Instance.PreserveSession();
            Assert.Equal(2, rewards.Items.Count);
            Assert.Same(session, GameSessionManager.PreservedSession.Session);
            Assert.Null(Mission.RoomValue("VCF_NoProg"));
            // PreservedSession is static, so it is cleared here rather than left holding this
            // session after the job.
            GameSessionManager.PreservedSession = null;
        }

        /// <summary>
        /// A six-player mission starts with progression on. Actor 7 then joins and spawns, and the
        /// guard must pause progression for the rest of the mission. While paused, the game's
        /// tracker submission and quest completion are skipped.
        /// </summary>
        [Fact]
        public void SeventhListedPlayerPausesAMissionAndStopsItsTrackers()
        {
            Host.StartMission(null, 2, 3, 4, 5, 6);
            // The trackers are activated before the seventh player joins, so the checks below show
            // a change caused by the join.
            var tracker = new GameObject("Metrics").AddComponent<PlayerMetricTracker>();
            tracker.ActivateTrackers();
            Assert.True(tracker.TrackersActive);
            Assert.False(ProgressionGuard.Paused);

            int mark = Host.Mark;
            PhotonHost.AddPlayer(7, "Player 7");
            Host.SpawnOther(7);
            // Half a second of frames lets the guard notice the new player before the trackers are
            // finalised.
            Host.Run(0.5f);
            tracker.FinalizeTrackers();

            Assert.True(ProgressionGuard.Paused);
            Assert.True(Host.Logged("Quest and achievement tracking is off for the rest of this mission", mark));
            Assert.True(tracker.TrackersActive);   // the game's submission was skipped
            Assert.False(new PlayerMetaquestData().SetQuestComplete(GameContent.LoadoutA));
        }

        [Fact]
        public void AnswerLeftForAnotherSessionIsIgnoredButAClientFollowsItsHost()
        {
            Host.StartMission(null, 2);
            // Actor 2 writes an ID that isn't this session's. Progression must stay on because the
            // stored ID doesn't match.
            PhotonHost.SetRoomPropertiesAs(2, new Hashtable { { "VCF_NoProg", "an earlier session" } });
            Assert.False(ProgressionGuard.Paused);
            Host.Reset();

            // A client of a one-ship mission, before and after its host publishes this session's answer.
            GameSession hostSide = Host.MissionSession();
            // The client builds its session from the host's JSON, so both sides share one
            // GameSessionID. That JSON has no plan, so the ship count is 1.
            GameSession session = Host.JoinMissionAsClient(hostSide.AsJObject(), 2, 1);
            Assert.Equal(1, FleetSession.ShipCount);
            Assert.Equal(hostSide.GameSessionID, session.GameSessionID);
            Assert.False(ProgressionGuard.Paused);
            // Once actor 1, the host, publishes this session's ID, the client pauses at once, with
            // no frames run.
            PhotonHost.SetRoomPropertiesAs(1, new Hashtable { { "VCF_NoProg", hostSide.GameSessionID } });
            Assert.True(ProgressionGuard.Paused);
        }
    }

    // J06: the plan travels in the session's JSON to every player.
    public class FleetPlanJobs
    {
        public FleetPlanJobs() => Host.Reset();

        /// <summary>
        /// The host sends the session JSON as a string in the first argument of ReceiveSessionData.
        /// Its "vcf" object carries the protocol number, the mode (1 for this Coop plan) and one
        /// entry per ship. A fresh client that joins with that JSON must then report the same
        /// fleet.
        /// </summary>
        [Fact]
        public void ClientReadsTheHostsPlanFromTheSessionData()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2, scaleEnemies: true), 2);
            // Rpcs(0, ...) scans the whole outbox from the start, and the last ReceiveSessionData
            // sent is the one checked.
            PhotonHost.Sent sent = Mission.Rpcs(0, "ReceiveSessionData").Last();
            JObject json = JObject.Parse((string)sent.Args[0]);
            JObject vcf = (JObject)json["vcf"];
            Assert.Equal(6, (int)vcf["protocol"]);
            Assert.Equal(1, (int)vcf["mode"]);
            Assert.Equal(2, ((JArray)vcf["ships"]).Count);

            Host.Reset();
            // The mark is taken after the reset, so only the client's own log lines count.
            int mark = Host.Mark;
            Host.JoinMissionAsClient(json, 2, 1);
            Assert.True(Host.Logged("This mission is a fleet mission: 2 ships, Fleet Pilgrimage enemy scaling.", mark));
            // FleetSession and FleetApi both report two ships, so the plan can be seen through
            // either.
            Assert.Equal(2, FleetSession.ShipCount);
            Assert.Equal(2, FleetApi.ShipCount);
        }

        // The plan of a session read from JSON that carries vcf (the game's FromJObject).
        private static FleetPlan Read(JToken vcf)
        {
            // Builds a plain mission session's JSON, replaces "vcf" with the given token, and
            // parses it with the game's FromJObject. The result is installed as ActiveSession, so
            // FleetSession.Current shows what that parse produced.
            JObject json = Host.MissionSession().AsJObject();
            json["vcf"] = vcf;
            GameSessionManager.ActiveSession = GameSession.FromJObject(json);
            return FleetSession.Current;
        }

        [Fact]
        public void WrongOrOddPlansAreReadSafely()
        {
            // A string or an array where an object is expected yields no plan.
            Assert.Null(Read("x"));
            Assert.Null(Read(new JArray()));

            // Eight ship entries all claim slot 9, and entry 1 has an unreadable loadout. A plain
            // string is then inserted at index 2, making nine entries in all.
            var ships = new JArray();
            for (int i = 0; i < 8; i++) ships.Add(new JObject { ["slot"] = 9, ["loadout"] = i == 1 ? "not a guid" : GameContent.LoadoutB.AsHex(), ["name"] = "S" + i });
            ships.Insert(2, "not a ship");
            // Worked through: hull 25 is cut to 10. The string entry is dropped. Only the first
            // six ship objects (S0 to S5) are kept, and their slots are renumbered 0 to 5 by
            // position, ignoring the 9 given. S1's bad loadout becomes a null loadout while S2
            // keeps LoadoutB. Mode 2 with six ships prints as "PvP, 3 v 3".
            FleetPlan plan = Read(new JObject { ["mode"] = 2, ["ships"] = ships, ["hull"] = 25 });
            Assert.Equal(10f, plan.HullMultiplier);
            Assert.Equal(6, plan.Ships.Count);
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, plan.Ships.Select(s => s.Slot));
            Assert.True(plan.Ships[1].Loadout.IsNull);
            Assert.Equal(GameContent.LoadoutB, plan.Ships[2].Loadout);
            Assert.Equal("PvP, 3 v 3", plan.ToString());
            // A hull multiplier below 1 is raised to 1, so 0.5 reads as 1. With the clamp to 10
            // above, the accepted range is 1 to 10.
            Assert.Equal(1f, Read(new JObject { ["hull"] = 0.5 }).HullMultiplier);

            // A session without a plan keeps its JSON as it was.
            Assert.False(Host.MissionSession().AsJObject().ContainsKey("vcf"));
            // The active session is cleared so the plan read here doesn't carry into other jobs.
            GameSessionManager.ActiveSession = null;
        }
    }
    // J13: the host spawns the fleet around ship 1 and seats every player on a ship.
    public class SpawnJobs
    {
        public SpawnJobs() => Host.Reset();

        /// <summary>
        /// A two-ship Coop mission with four players. Ship 1 stands at x = -80 and ship 2 at x =
        /// 80, on a line centred on the origin. The ship list in the room follows slot order, and
        /// every player gets a playing crew entry on one of the two ships, standing aboard that
        /// ship.
        /// </summary>
        [Fact]
        public void LoadingShipOneSpawnsShipTwoBesideItAndSeatsEveryone()
        {
            int mark = Host.Mark;
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2, 3, 4);

            PlayerControlledShip one = Mission.Ship(0), two = Mission.Ship(1);
            Assert.Equal(new Vector3(-80f, 0f, 0f), one.transform.position);
            Assert.Equal(new Vector3(80f, 0f, 0f), two.transform.position);
            Assert.Equal(new[] { one.photonView.ViewID, two.photonView.ViewID }, Mission.RoomInts("VCF_Ships"));
            Dictionary<int, CrewEntry> crews = FleetShips.Crews();
            // Actor 1 is the host, and actors 2 to 4 are the players passed to StartMission.
            Assert.Equal(new[] { 1, 2, 3, 4 }, crews.Keys.OrderBy(a => a));
            Assert.Equal(new[] { 0, 1 }, crews.Values.Select(c => c.Slot).Distinct().OrderBy(x => x));
            Assert.All(crews.Values, c => Assert.Equal(CrewState.Playing, c.State));
            // Each actor's character must be aboard the ship of the slot in their crew entry, not
            // just any ship.
            Assert.All(crews.Keys, actor => Assert.Equal(Mission.Ship(crews[actor].Slot), FleetShips.AboardShip(FleetShips.CharacterOf(actor))));
            Assert.True(Host.Logged("Player ship 2 is in the game (view " + two.photonView.ViewID + ").", mark));
            Assert.True(Host.Logged("2 ships are in the world (2 ships); crews ", mark));
        }

        // A team match whose RED ship is gone (its spawn failed): RED's player goes to BLUE's ship,
        // which has room, rather than being left out.
        [Fact]
        public void APlayerWhoseSideHasNoShipIsSeatedOnAShipWithRoom()
        {
            var picks = new Dictionary<int, CrewEntry> { { 1, CrewEntry.Play(1, 0, 0) }, { 2, CrewEntry.Play(2, 1, 1) } };
            // Only slot 0 appears in the list of spawned ships. Actor 2's pick belongs to the side
            // whose ship is missing, so placement must move them to slot 0 instead of dropping
            // them.
            Dictionary<int, CrewEntry> crews = CrewRules.PlaceEveryone(picks, new[] { 1, 2 }, new[] { 0 }, true);
            Assert.Equal(0, crews[2].Slot);
        }

        [Fact]
        public void ShipsStandOnTheSpacingLineOrOnTwoTeamLines()
        {
            // The spacing setting is shared state. It is restored in finally so a failed assertion
            // doesn't leave 300 in place for later jobs.
            float spacing = Settings.ShipSpacing.Value;
            Settings.ShipSpacing.Value = 300f;
            try
            {
                Host.StartMission(Host.Plan(FleetMode.Coop, 3), 2);
                // Three ships spaced 300 apart and centred on the origin stand at -300, 0 and 300.
                // This also matches the -80 and 80 of the two-ship case above.
                Assert.Equal(new[] { -300f, 0f, 300f }, Enumerable.Range(0, 3).Select(slot => Mission.Ship(slot).transform.position.x));
            }
            finally
            {
                Settings.ShipSpacing.Value = spacing;
            }

            Host.Reset();
            // A four-ship PvP match with actors 1 to 4 assigned to slots 0 to 3. Even slots stand
            // on the line at z = -half and odd slots on the line at z = +half. Slots 0 and 2 share
            // a line and stand 250 apart along it. Slot 1 is turned 180 degrees about y to face
            // the other line.
            Host.StartMission(Host.Plan(FleetMode.PvP, 4), new[] { 2, 3, 4 }, new Dictionary<int, int> { { 1, 0 }, { 2, 1 }, { 3, 2 }, { 4, 3 } });
            float half = Settings.PvpStartDistance.Value / 2f;
            Vector3[] at = Enumerable.Range(0, 4).Select(slot => Mission.Ship(slot).transform.position).ToArray();
            Assert.Equal(new[] { -half, half, -half, half }, at.Select(p => p.z));
            Assert.Equal(250f, Vector3.Distance(at[0], at[2]), 3);
            Assert.Equal(180f, Mission.Ship(1).transform.rotation.eulerAngles.y, 1);
            // Each actor's team follows their slot: actors 1 to 4 sit in slots 0 to 3 and get
            // teams 0, 1, 0, 1.
            Assert.Equal(new[] { 0, 1, 0, 1 }, new[] { 1, 2, 3, 4 }.Select(FleetShips.TeamOfActor));
        }

        [Fact]
        public void EachShipSetsUpItsOwnPhysicsScene()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            MovingSpacePlatform one = Mission.Ship(0).Platform, two = Mission.Ship(1).Platform;
            Assert.NotEqual(one.SimulationSceneName, two.SimulationSceneName);
            Assert.Contains(two.gameObject.GetInstanceID().ToString(), two.SimulationSceneName);
            Assert.StartsWith("Player Ship ", two.gameObject.name);
            Assert.Equal(one.gameObject.name, two.gameObject.name);
        }

        [Fact]
        public void OneShipMissionClearsTheRoomsShipLists()
        {
            // The room is hosted first so it exists to hold the stale ship list, crew list and
            // jump lead from an earlier fleet mission. Starting a one-ship mission must then
            // remove all three.
            Host.HostRoom(2);
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "VCF_Ships", new[] { 1001, 1002 } }, { "VCF_Crew", new[] { 1, 0, 1, 0 } }, { "VCF_JumpLead", 1 } });
            Host.StartMission(null, 2);
            Assert.Single(FleetShips.All);
            Assert.Null(Mission.RoomValue("VCF_Ships"));
            Assert.Null(Mission.RoomValue("VCF_Crew"));
            Assert.Null(Mission.RoomValue("VCF_JumpLead"));
        }

        [Fact]
        public void ShipOneFailingToLoadSpawnsNoOtherShip()
        {
            int mark = Host.Mark;
            GameSession session = Host.MissionSession();
            // With no ship data to load, ship 1 fails to spawn. The fleet then spawns no other
            // ship and publishes no ship list.
            session.ToLoadShipData = null;
            // This overload takes the other players, no slot assignments (null), and the prepared
            // session.
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), new[] { 2 }, null, session);
            Assert.Empty(FleetShips.All);
            Assert.True(Host.Logged("Ship 1 did not spawn, so the other ships are not spawned either.", mark));
            Assert.Null(Mission.RoomValue("VCF_Ships"));
        }
    }
    // J14: each ship's clone tubes have numbers of their own, and a crew re-clones on its own ship.
    public class CloneTubeJobs
    {
        public CloneTubeJobs() => Host.Reset();

        // A player's request for a clone tube reaches the host (the game's RPC); the tube number sent back, or null.
        private static int? RequestTube(int actor)
        {
            // The outbox count is taken before delivery so that only the host's reply to this
            // request is read. The reply is a RespawnPlayer RPC whose first argument is the tube
            // index. No reply gives null.
            int outbox = PhotonHost.Outbox.Count;
            PhotonHost.DeliverRpc(SpawnSystem.Instance.photonView, "RequestSpawnRpc", actor);
            PhotonHost.Sent sent = Mission.Rpcs(outbox, "RespawnPlayer").LastOrDefault();
            return sent != null ? (int?)sent.Args[0] : null;
        }

        /// <summary>
        /// Each ship numbers its own tubes: ship 1's are 0 and 1, and ship 2's start at 100. A dead
        /// crew member of slot 1 who asks for a tube must get 100, the first tube of ship 2.
        /// </summary>
        [Fact]
        public void DeadPlayerOfShipTwoRespawnsInShipTwosTube()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2, 3, 4);
            Assert.Equal(new[] { 0, 1 }, Mission.TubesOf(Mission.Ship(0)).Select(t => t.Index));
            Assert.Equal(new[] { 100, 101 }, Mission.TubesOf(Mission.Ship(1)).Select(t => t.Index));

            int actor = FleetShips.Crews().Values.First(c => c.Slot == 1).Actor;
            FleetShips.CharacterOf(actor).Die(DeathCause.PhysicalDamage);
            Assert.Equal(100, RequestTube(actor));
        }

        [Fact]
        public void LivingPlayerGetsNoSecondTube()
        {
            int mark = Host.Mark;
            // Actor 11 joins with a living character. Their request gets no RespawnPlayer reply,
            // and the refusal is logged.
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2, 3, 11);
            Assert.Null(RequestTube(11));
            Assert.True(Host.Logged("Player 11 asked for a clone tube while their character is alive; refused.", mark));
        }

        /// <summary>
        /// A client told to respawn in a tube it doesn't know, or in a tube of a ship being
        /// destroyed, must keep its dead character and ask the host again instead of spawning.
        /// </summary>
        [Fact]
        public void RespawnInAnUnknownTubeOrOnADyingShipIsAskedForAgain()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            SpawnSystem spawn = SpawnSystem.Instance;
            LocalPlayer.Instance.Die(DeathCause.PhysicalDamage);
            // Tube 1 is known, so this respawn works. The character then dies again to set up the
            // case of an unknown tube.
            spawn.RespawnPlayer(1);   // a tube it knows: taken (and the count of refusals starts over)
            LocalPlayer.Instance.Die(DeathCause.PhysicalDamage);
            LocalPlayer dead = LocalPlayer.Instance;

            int mark = Host.Mark;
            spawn.RespawnPlayer(999);
            // Four tubes are known: two on each of the two ships. None of them is 999.
            Assert.True(Host.Logged("The host sent clone tube 999 but this client knows 4 tubes and none with that number; asking to spawn again.", mark));
            Assert.Same(dead, LocalPlayer.Instance);
            // After 1.2 s the client has asked again and respawned on ship 1 (slot 0), the host's
            // ship.
            Host.Run(1.2f);
            Assert.NotSame(dead, LocalPlayer.Instance);   // asked again a second later, and spawned
            Assert.Equal(Mission.Ship(0), FleetShips.AboardShip(LocalPlayer.Instance));

            spawn.RespawnPlayer(0);
            // Ship 2 is killed after a normal respawn. Its tube 100 still exists but must be
            // refused.
            Mission.Ship(1).Kill();
            mark = Host.Mark;
            spawn.RespawnPlayer(100);
            Assert.True(Host.Logged("The host sent clone tube 100 of ship 2, which is being destroyed; asking to spawn again.", mark));
        }

        [Fact]
        public void ClientWithNoCharacterYetAsksAgainUntilItArrives()
        {
            // A client that has joined has no character yet. A respawn RPC from the host (actor 1)
            // naming unknown tube 999 must lead to exactly one RequestSpawnRpc to the master
            // client once 1.2 s have passed.
            Host.JoinMissionAsClient(Host.MissionSession().AsJObject(), 2, 1);
            Assert.Null(LocalPlayer.Instance);
            SpawnSystem spawn = SpawnSystem.Instance;
            int outbox = PhotonHost.Outbox.Count;
            PhotonHost.DeliverRpc(spawn.photonView, "RespawnPlayer", 1, 999);
            Assert.True(Host.Logged("The host sent clone tube 999 but this client knows"));
            Host.Run(1.2f);
            Assert.Equal(RpcTarget.MasterClient, Mission.Rpcs(outbox, "RequestSpawnRpc").Single().Target);

            // Its character arrives (in a tube of a ship this client came to know) before the
            // second is up: it doesn't ask again.
            PhotonHost.DeliverRpc(spawn.photonView, "RespawnPlayer", 1, 999);
            outbox = PhotonHost.Outbox.Count;
            // The tube here is a bare CloneTube on a new object. The spawn only needs to give the
            // client a character before the retry comes due.
            spawn.SpawnPlayer(new GameObject("Clone tube").AddComponent<CloneTube>());
            Host.Run(1.2f);
            Assert.NotNull(LocalPlayer.Instance);
            // No retry is sent, because the character already exists when the delay runs out.
            Assert.Empty(Mission.Rpcs(outbox, "RequestSpawnRpc"));
        }

        [Fact]
        public void NoTubeIsHandedOutWhileTheTeamsAreChosen()
        {
            // A two-ship PvP match with actors 2 and 3. While teams are still being chosen, a tube
            // request gets no reply.
            Host.StartMission(Host.Plan(FleetMode.PvP, 2), 2, 3);
            Assert.True(PvpTeams.Choosing);
            Assert.Null(RequestTube(2));

            // A crew request event is the message byte followed by the wanted slot, delivered as
            // if sent by the actor given. Actor 2 asks for slot 1 and actor 3 for slot 0.
            PhotonHost.Deliver(2, Net.EventCode, new object[] { (byte)Msg.CrewRequest, 1 });
            PhotonHost.Deliver(3, Net.EventCode, new object[] { (byte)Msg.CrewRequest, 0 });
            PvpTeams.Join(0);
            int outbox = PhotonHost.Outbox.Count;
            PvpTeams.ForceConfirm();
            // After the host joins slot 0 and the choice is confirmed, 2.5 s of frames let the
            // spawns go out. Actor 2's tube is 100, the first tube of ship 2.
            Host.Run(2.5f);
            PhotonHost.Sent sent = Mission.Rpcs(outbox, "RespawnPlayer").Single(s => s.TargetActors.Contains(2));
            Assert.Equal(100, (int)sent.Args[0]);
        }
    }
    // J15: one ship is lost, the mission goes on while another ship lives.
    public class ShipLossJobs
    {
        public ShipLossJobs() => Host.Reset();

        [Fact]
        public void LosingShipTwoMarksItsCrewDeadAndTheFleetCarriesOn()
        {
            // Three ships with six players. Losing ship 2 must mark only its crew dead, send a
            // notice counting the two ships left, and close only ship 2's tubes. The mission must
            // go on, with the ship-loss condition unmet. After 12 s the ship object is gone while
            // its slot stays in the room's ship list.
            Host.StartMission(Host.Plan(FleetMode.Coop, 3), 2, 3, 4, 5, 6);
            PlayerControlledShip two = Mission.Ship(1);
            // Ship 2's crew are collected before the kill, so the later check can tell them from
            // everyone else.
            int[] crewOfTwo = FleetShips.Crews().Values.Where(c => c.Slot == 1).Select(c => c.Actor).ToArray();
            int mark = Host.Mark, outbox = PhotonHost.Outbox.Count;
            two.Kill();
            Host.Run(0.5f);

            Assert.True(Host.Logged("ship 2 is destroyed.", mark));
            // This keeps the Assert.All below from passing trivially if ship 2 had no crew.
            Assert.NotEmpty(crewOfTwo);
            Assert.All(FleetShips.Crews().Values, c => Assert.Equal(crewOfTwo.Contains(c.Actor) ? CrewState.Dead : CrewState.Playing, c.State));
            Assert.Contains("SHIP 2 is lost! Its crew can't be re-cloned this mission: they play on while they live, then watch. The fleet carries on with 2 ships.", Mission.Notices(outbox));
            // ShipLost is a private static field of ShipDeath, read through reflection. GetValue
            // takes null because the field is static.
            var lost = (Delegate)typeof(ShipDeath).GetField("ShipLost", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            string[] handlers = { "ShipResources", "Spectator", "FleetReturn", "ShipMarkers", "CloneTubeScreen" };
            // Only the five named handler classes are kept, in invocation order. Other handlers
            // may be subscribed, but these five must run in this order.
            Assert.Equal(handlers, lost.GetInvocationList().Select(d => d.Method.DeclaringType.Name).Where(handlers.Contains));
            Assert.True(FleetReturn.Available);
            Assert.All(Mission.TubesOf(two), t => Assert.True(t.Closed));
            Assert.All(Mission.TubesOf(Mission.Ship(0)), t => Assert.False(t.Closed));
            Assert.IsType<GSIngame>(Host.Machine.CurrentState);
            Assert.False(ClientGame.Current.ShipLoss.Met);

            Host.Run(12f);
            // Unity's overloaded == makes a destroyed object compare equal to null even though the
            // C# reference is still held.
            Assert.True(two == null);
            // The destroyed ship keeps its slot in the room list, which still has three entries.
            Assert.Equal(3, Mission.RoomInts("VCF_Ships").Length);
            Assert.True(FleetShips.IsLost(1));
        }

        [Fact]
        public void DestructionSentByAnotherPlayerIsIgnored()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2, 3, 4);
            PlayerControlledShip two = Mission.Ship(1);
            int mark = Host.Mark;
            // Actor 4 isn't the one allowed to send ship 2's destruction. The ship must not start
            // dying, and actor 2 on its crew keeps playing.
            PhotonHost.DeliverRpc(two.photonView, "NetPublishShipDeathBegan", 4);
            Assert.False(two.StartedDeath);
            Assert.True(Host.Logged("Player 4 sent the destruction of ship 2, which isn't theirs to send; ignored.", mark));
            Assert.Equal(CrewState.Playing, FleetShips.Crews()[2].State);
        }

        [Fact]
        public void LosingTheLastShipLosesTheMission()
        {
            // The host flies alone in a two-ship mission. When ship 2 is lost, ship 1 becomes
            // everyone's player ship. Losing ship 1 as well ends the mission in the tally screen
            // with a defeat.
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            PlayerControlledShip one = Mission.Ship(0);
            int mark = Host.Mark;
            Mission.Ship(1).Kill();
            Host.Run(10f);
            Assert.True(Host.Logged("Only ship 1 is left; it is everyone's ship now.", mark));
            Assert.Same(one, ClientGame.Current.PlayerShip);
            Assert.IsType<GSIngame>(Host.Machine.CurrentState);

            one.Kill();
            Host.Run(0.5f);
            Assert.IsType<GSTallyScreen>(Host.Machine.CurrentState);
            Assert.Equal(QuestResult.Defeat, ClientGame.Current.Result);
        }

        [Fact]
        public void CloneTubeScreenMovesToALivingShip()
        {
            // The clone tube screen starts on ship 1. When ship 1 is lost, it moves to ship 2
            // while the mission goes on.
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            Assert.Same(Mission.Ship(0), FleetShips.OwnerOf(ClonetubeUIController.Active));
            int mark = Host.Mark;
            Mission.Ship(0).Kill();
            Host.Run(0.5f);
            Assert.True(Host.Logged("The clone tube screen is drawn on ship 2 now (ship 1 is lost).", mark));
            Assert.Same(Mission.Ship(1), FleetShips.OwnerOf(ClonetubeUIController.Active));
            Assert.IsType<GSIngame>(Host.Machine.CurrentState);
        }

        [Fact]
        public void ThoseAboardDieWithTheShipThatTheHostThenRemoves()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            PlayerControlledShip two = Mission.Ship(1);
            // Both platform fields are set so the local player counts as standing on ship 2 when
            // it explodes.
            LocalPlayer.Instance.ZonedPlatform = LocalPlayer.Instance.Platform = two.Platform;
            int mark = Host.Mark;
            two.Kill();
            // At 7 s the local player is already dead but the ship still exists. By 10 s in total,
            // the host has removed it while ship 1 remains.
            Host.Run(7f);
            Assert.True(Host.Logged("The local player is caught in the explosion of ship 2.", mark));
            Assert.True(LocalPlayer.Instance.IsDead);
            Assert.False(two == null);
            Host.Run(3f);
            Assert.True(two == null);
            Assert.False(Mission.Ship(0) == null);
        }

        [Fact]
        public void WreckLeftByItsSequenceIsRemovedLater()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            PlayerControlledShip two = Mission.Ship(1);
            // The ship's death sequence object is destroyed first. Object.Destroy takes effect at
            // the end of the frame, so 0.1 s is run before the kill.
            UnityEngine.Object.Destroy(two.GetComponentInChildren<PlayerShipDeathSequence>().gameObject);
            Host.Run(0.1f);
            int mark = Host.Mark;
            two.Kill();
            // With no sequence to clear it, the wreck is still there at 11.5 s. By 12.5 s the host
            // has removed it and logged that.
            Host.Run(11.5f);
            Assert.False(two == null);
            Host.Run(1f);
            Assert.True(Host.Logged("The wreck of ship 2 was still there; the host removes it.", mark));
            Assert.True(two == null);
        }
    }
    // J16: the game's "player ship" is the right ship for the code that asks, and the fleet keeps together.
    public class RightShipJobs
    {
        public RightShipJobs() => Host.Reset();

        private static void StandOn(PlayerControlledShip ship)
        {
            // Both platform fields are set, then 0.05 s of frames lets per-frame code pick up the
            // ship the player stands on.
            LocalPlayer.Instance.ZonedPlatform = LocalPlayer.Instance.Platform = ship.Platform;
            Host.Run(0.05f);
        }

        [Fact]
        public void PlayerShipIsTheOneRunningOrStoodOnAndTheFleetEntersANewSectorTogether()
        {
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            PlayerControlledShip a = Mission.Ship(0), b = Mission.Ship(1);
            StandOn(b);
            Assert.Same(b, ClientGame.Current.PlayerShip);
            ShipRedirect.BeginOverride(a);
            Assert.Same(a, ClientGame.Current.PlayerShip);
            ShipRedirect.EndOverride();
            Assert.Same(b, ClientGame.Current.PlayerShip);

            var next = new GameSessionSector { Id = 1, Name = "Sector 2" };
            GameSessionSectorManager.Instance.TravelTo(next);
            Assert.Same(next, GameSessionManager.ActiveSector);
            Assert.Contains(a, next.OrbitObjects);
            Assert.Contains(b, next.OrbitObjects);
        }

        [Fact]
        public void OverridesNestAndAnUnbalancedEndIsIgnored()
        {
            // Overrides stack: a, then b, then null, which repeats b. Two ends pop null and b,
            // leaving a. A third end pops a, returning to the ship stood on, b. A fourth end has
            // nothing to pop, so it is logged and ignored, and b stays.
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            PlayerControlledShip a = Mission.Ship(0), b = Mission.Ship(1);
            StandOn(b);
            ShipRedirect.BeginOverride(a);
            ShipRedirect.BeginOverride(b);
            ShipRedirect.BeginOverride(null);   // repeats the ship running now
            Assert.Same(b, ClientGame.Current.PlayerShip);
            ShipRedirect.EndOverride();
            ShipRedirect.EndOverride();
            Assert.Same(a, ClientGame.Current.PlayerShip);
            ShipRedirect.EndOverride();
            ShipRedirect.EndOverride();
            Assert.Same(b, ClientGame.Current.PlayerShip);
            Assert.True(Host.Logged("A patch ended a \"player ship\" it never set; ignored (a Fleet patch is out of step)."));
        }

        [Fact]
        public void ShipPartsAnswerForTheirOwnShip()
        {
            // The local player stands on ship 1, yet ship 2's socket still reports ship 2. A
            // shield segment parented to ship 2 with a local offset of 5 is moved back to local
            // zero by SetSpatialParent.
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            PlayerControlledShip a = Mission.Ship(0), b = Mission.Ship(1);
            StandOn(a);
            Assert.Same(b, b.GetComponentInChildren<HomunculusAndBiomassSocket>().Ship);

            var segment = new GameObject("Shield segment");
            segment.transform.SetParent(b.transform, false);
            segment.transform.localPosition = new Vector3(5f, 0f, 0f);
            segment.AddComponent<ShieldDamagable>().SetSpatialParent(b);
            Assert.Equal(Vector3.zero, segment.transform.localPosition);

            // A scenario rule about a point acts on the ship nearest it.
            var damage = new CG.Game.Scenarios.Actions.DamageShip();
            var context = new CG.Game.Scenarios.Classifier.ClassifierContext
            {
                [CG.Game.Scenarios.Classifier.ClassifierContextParameter.ObjectPosition] = new Vector3(70f, 0f, 0f),
                [CG.Game.Scenarios.Classifier.ClassifierContextParameter.Target] = new Vector3(70f, 0f, 0f),
            };
            // The point (70, 0, 0) is 10 from ship 2 at x = 80 and 150 from ship 1 at x = -80, so
            // ship 2 is damaged.
            damage.Invoke(context);
            Assert.Same(b, damage.LastTarget);
        }

        [Fact]
        public void EveryShipOutsideThePlayAreaIsPulledBackAndADyingShipStaysBehind()
        {
            // The ships start at x = -80 and 80, both outside a play area of radius 50 centred on
            // the origin. After 0.05 s both must be inside it. Once ship 2 is dying, travel takes
            // only ship 1, and ship 2 is left behind but not yet destroyed.
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), 2);
            PlayerControlledShip a = Mission.Ship(0), b = Mission.Ship(1);
            var area = new GameObject("Play area").AddComponent<PlayableAreaController>();
            area.Area = new PlayableArea { Center = Vector3.zero, Radius = 50f };
            Host.Run(0.05f);
            Assert.True(a.transform.position.magnitude < 50f && b.transform.position.magnitude < 50f);
            UnityEngine.Object.Destroy(area.gameObject);

            b.Kill();
            var next = new GameSessionSector { Id = 1, Name = "Sector 2" };
            GameSessionSectorManager.Instance.TravelTo(next);
            Assert.Contains(a, next.OrbitObjects);
            Assert.DoesNotContain(b, next.OrbitObjects);
            Assert.False(b == null);
        }

        [Fact]
        public void StandingOnAnyFleetShipIsBeingAboard()
        {
            // A two-ship PvP match with actor 1 in slot 0 and actor 2 in slot 1. The local player
            // stands on the other team's ship, yet still counts as being on a player ship.
            Host.StartMission(Host.Plan(FleetMode.PvP, 2), new[] { 2 }, new Dictionary<int, int> { { 1, 0 }, { 2, 1 } });
            StandOn(Mission.Ship(1));
            Assert.Same(Mission.Ship(0), ClientGame.Current.PlayerShip);   // in a match, the crew's own ship
            Assert.True(LocalPlayer.Instance.IsOnPlayerShip());
        }
    }

    // J17: danger, lights and the homunculus stay with their own ship.
    public class ShipsApartJobs
    {
        public ShipsApartJobs() => Host.Reset();

        [Fact]
        public void OnlyTheThreatenedShipIsInDangerAndEachDispensesItsOwnHomunculus()
        {
            // Ship 2's plan gets HomunculusB. An enemy aggressive towards ship 2 must put only
            // ship 2 in danger and turn only its lights red. Ship 2's socket dispenses its planned
            // homunculus, while ship 1's socket dispenses HomunculusA.
            FleetPlan plan = Host.Plan(FleetMode.Coop, 2);
            plan.Ships[1].Homunculus = GameContent.HomunculusB;
            Host.StartMission(plan, 2);
            PlayerControlledShip a = Mission.Ship(0), b = Mission.Ship(1);
            var enemy = new GameObject("Enemy").AddComponent<SpaceCraft>();
            enemy.AggroFeedback = AggroFeedback.Ship;
            enemy.SetAggressiveTowards(b);
            // The enemy is added to the active sector's orbit objects. The 0.1 s run then lets the
            // danger state be computed.
            GameSessionManager.ActiveSector.AddOrbitObject(enemy);
            Host.Run(0.1f);

            Assert.False(a.InDanger);
            Assert.True(b.InDanger);
            Assert.False(a.GetComponentInChildren<LightSourceController>().Red);
            Assert.True(b.GetComponentInChildren<LightSourceController>().Red);

            HomunculusAndBiomassSocket socketA = a.GetComponentInChildren<HomunculusAndBiomassSocket>(), socketB = b.GetComponentInChildren<HomunculusAndBiomassSocket>();
            socketA.DispenseHomunculusNow();
            socketB.DispenseHomunculusNow();
            Assert.Equal(GameContent.HomunculusA, socketA.Dispensed.Single().AssetGuid);
            Assert.Equal(GameContent.HomunculusB, socketB.Dispensed.Single().AssetGuid);
        }

        [Fact]
        public void ShipWithoutAPlannedHomunculusTakesTheSessionsUnlessItIsShipOnesOwn()
        {
            // The session overrides the homunculus with HomunculusB, and ship 2's plan names none,
            // so ship 2's socket dispenses HomunculusB.
            GameSession session = Host.MissionSession();
            session.HomunculusOverride = GameContent.HomunculusB;
            Host.StartMission(Host.Plan(FleetMode.Coop, 2), new[] { 2 }, null, session);
            HomunculusAndBiomassSocket socket = Mission.Ship(1).GetComponentInChildren<HomunculusAndBiomassSocket>();
            socket.DispenseHomunculusNow();
            Assert.Equal(GameContent.HomunculusB, socket.Dispensed.Single().AssetGuid);

            // Ship 1's loadout brought that homunculus: ship 2 gets the game's default one.
            session.ToLoadShipData = ShipLoadoutDataContainer.Instance.GetItem(GameContent.LoadoutB).Asset.ShipLoadout;
            // Dispensed.Last is read below because this socket has already dispensed once. Ship 2
            // now gets HomunculusA while ship 1 gets HomunculusB.
            socket.DispenseHomunculusNow();
            Mission.Ship(0).GetComponentInChildren<HomunculusAndBiomassSocket>().DispenseHomunculusNow();
            Assert.Equal(GameContent.HomunculusA, socket.Dispensed.Last().AssetGuid);
            Assert.Equal(GameContent.HomunculusB, Mission.Ship(0).GetComponentInChildren<HomunculusAndBiomassSocket>().Dispensed.Single().AssetGuid);
        }
    }
}
