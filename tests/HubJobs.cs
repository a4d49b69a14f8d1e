// The room and the hub, the host's choices (J03 J04 J07 J08 J09 J10 J41 J42). Each test enters the
// stand-in game's hub the game's own way (Host.EnterHubAsHost / EnterHubAsClient) and drives it as a
// player or the host would.
using System;
using System.Collections.Generic;
using System.Linq;
using CG.Client.Quests.Behaviours;
using CG.Game;
using CG.GameLoopStateMachine.GameStates;
using ExitGames.Client.Photon;
using Gameplay.Chat;
using Gameplay.Hub;
using Gameplay.NPC.AI;
using Gameplay.Quests;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using Xunit;

namespace VoidCrewFleet.Tests
{
    // Every test starts at the main menu and leaves the settings it changed as they were.
    public abstract class HubTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test method, so Reset runs before each test. Reset
        /// calls Host.Start itself, so whichever test runs first also boots the game and loads the
        /// plug-in.
        /// </summary>
        protected HubTest() => Host.Reset();

        /// <summary>
        /// xUnit calls Dispose after each test, even one that failed. It puts back the settings the
        /// tests change, so the next test's Reset begins from them. For example,
        /// HostedRoomHoldsTheSettingsPlayers expects 24.
        /// </summary>
        public void Dispose()
        {
            Settings.MaxPlayers.Value = 24;
            Settings.Ships.Value = 1;
            Settings.PvpShipsPerTeam.Value = 1;
            // Fleet Battle type choices are written into this string
            // (FleetBattleShipsPerTeamAndMirroredTypes checks it contains the Lancer's hex), so it
            // is emptied to keep them out of the next test.
            Settings.PvpShipTypes.Value = "";
            // ASavedRunStartsWithOneShip installs a saved run before entering the hub. Clearing it
            // keeps later hubs from offering that run.
            GameSessionManager.PreservedSession = null;
        }

        /// <summary>
        /// Room values come back as objects, so tests compare against boxed values of the exact
        /// type, such as (object)2 or (object)(byte)2. Assert.Null checks rely on an absent key
        /// reading as null.
        /// </summary>
        protected static object Prop(string key) => PhotonNetwork.CurrentRoom.CustomProperties[key];

        // The fleet messages this client sent to one actor, or to all the others (actor 0).
        protected static List<object[]> SentTo(int actor) => PhotonHost.Outbox
            .Where(s => s.Kind == PhotonHost.SentKind.Event && s.Code == Net.EventCode
                && (actor == 0 ? s.TargetActors == null && s.Receivers == ReceiverGroup.Others : s.TargetActors != null && s.TargetActors.Contains(actor)))
            .Select(s => (object[])s.Content).ToList();

        /// <summary>
        /// The fleet message content has the same layout Host.From builds: element 0 is the Msg
        /// byte and element 1 is the notice text. The text is matched as a substring, so a test can
        /// give just the end of a longer notice.
        /// </summary>
        protected static bool NoticeTo(int actor, string text) =>
            SentTo(actor).Any(c => (byte)c[0] == (byte)Msg.Notice && c[1] is string t && t.Contains(text));

        /// <summary>
        /// Looks only at local chat entries whose sender is "Fleet", matching by substring; lines
        /// from players never count.
        /// </summary>
        protected static bool InChat(string text) => TextChat.Instance.Log.Any(e => e.Sender == "Fleet" && e.Message.Contains(text));

        /// <summary>
        /// A loadout is picked by its ship's header and its own header, "Standard" by default.
        /// First throws when nothing matches, which fails the test rather than yielding null.
        /// </summary>
        protected static ShipLoadoutDataDef Loadout(string ship, string name = "Standard") => ShipLoadoutDataContainer.Instance.AssetDescriptions
            .First(d => d.ShipContextInfo.HeaderText == ship && d.ContextInfo.HeaderText == name);

        /// <summary>
        /// The ship type is read from that ship's Standard loadout, so the GUID is the same
        /// whichever loadout of the ship a test means.
        /// </summary>
        protected static GUIDUnion TypeOf(string ship) => Loadout(ship).ShipGuid;

        /// <summary>
        /// First throws if no quest has that header, failing the test at once.
        /// </summary>
        protected static QuestAssetDef Quest(string name) => QuestAssetContainer.Instance.AssetDescriptions.First(d => d.ContextInfo.HeaderText == name);

        // The host picks a mission at the mission terminal.
        protected static void Pick(string quest) => HubQuestManager.Instance.SelectQuest(Quest(quest).AssetGuid);

        /// <summary>
        /// FindObjectOfType returns the first active countdown, or null outside the hub. Only call
        /// it after a hub has loaded.
        /// </summary>
        protected static QuestStartProcess Countdown => UnityEngine.Object.FindObjectOfType<QuestStartProcess>();
    }

    // J03: rooms past six players.
    public class RoomSizeTests : HubTest
    {
        /// <summary>
        /// The room's player limit is held between 1 and the setting (24 after Dispose): 100 gives
        /// 24, 12 stays 12, and 0 gives 1.
        /// </summary>
        [Fact]
        public void HostedRoomHoldsTheSettingsPlayersAndLimitWritesAreClamped()
        {
            // The mark is taken before entering, so the check below sees only lines logged by this
            // hub entry.
            int mark = Host.Mark;
            Room room = Host.EnterHubAsHost(2, 3);
            Assert.Equal(24, room.MaxPlayers);
            Assert.True(Host.Logged("Your room holds up to 24 players.", mark));
            PhotonService.Instance.SetCurrentRoomPlayerLimit(100);
            Assert.Equal(24, room.MaxPlayers);
            PhotonService.Instance.SetCurrentRoomPlayerLimit(12);
            Assert.Equal(12, room.MaxPlayers);
            PhotonService.Instance.SetCurrentRoomPlayerLimit(0);
            Assert.Equal(1, room.MaxPlayers);
        }

        [Fact]
        public void TheSettingIsHeldBetween4And48()
        {
            // A setting of 60 is held to the upper bound of 48, and the hosted room takes 48.
            // Dispose puts 24 back.
            Settings.MaxPlayers.Value = 60;
            Assert.Equal(48, Host.EnterHubAsHost().MaxPlayers);
        }

        [Fact]
        public void ARoomMadeAtAnotherSizeKeepsItAndBoundsTheLimit()
        {
            int mark = Host.Mark;
            // The room is made directly, not through the game's PhotonService, so its size of 10
            // is not raised to the setting.
            Room room = PhotonHost.CreateRoom("Ten seats", 10);
            Assert.Equal(10, room.MaxPlayers);
            Assert.True(Host.Logged("Your room holds up to 10 players.", mark));
            // The limit is capped at the setting (24), not at the size the room was made with
            // (10). So a raise above 10 is allowed, but 40 stops at 24.
            PhotonService.Instance.SetCurrentRoomPlayerLimit(40);
            Assert.Equal(24, room.MaxPlayers);
        }

        // The mission's difficulty row: players per ship in a fleet, else the room's count, held to the table.
        [Theory]
        [InlineData(2, 7, 4, 1.75f, "Difficulty uses the 4-player settings for 7 players.")]
        [InlineData(1, 6, 4, 1.75f, "Difficulty uses the 4-player settings for 6 players.")]
        [InlineData(1, 3, 3, 1.5f, null)]
        public void DifficultyIsAskedWithPlayersPerShip(int ships, int players, int row, float multiplier, string line)
        {
            // Range(2, players - 1) adds actors 2..players; with the local host that makes the
            // total. For example, 7 gives six others plus actor 1.
            Host.EnterHubAsHost(Enumerable.Range(2, players - 1).ToArray());
            HubFleet.RequestShipCount(ships);
            Pick("Salvage run");
            int mark = Host.Mark;
            Host.LaunchMission();
            Assert.Equal(ships, FleetSession.ShipCount);
            // The table is looked up with the room's whole count. In the cases above, 6 and 7 land
            // on its 4-player row and 3 on the 3-player row.
            int asked = players;
            var table = AIDirector.Instance.Difficulty.Table;
            Assert.Equal(row, table.GetConfig(asked).playerCount);
            // Compared to 3 decimal places, since the multiplier is a float.
            Assert.Equal(multiplier, AIDirector.Instance.Difficulty.GetSpawnGroupAmountMultiplier(), 3);
            // With no mark, Logged searches every line kept since Host.Start. The negative case
            // searches only lines since this launch.
            if (line != null) Assert.True(Host.Logged(line));
            else Assert.DoesNotContain(Host.Since(mark), l => l.Contains("Difficulty uses"));
        }
    }

    // J04: rooms marked modded.
    public class ModMarkTests : HubTest
    {
        /// <summary>
        /// These lines are logged when the plug-in loads in Host.Start, so Logged without a mark
        /// still finds them in any later test. The mod's own entry has no effect (None), yet the
        /// required lists report it as a version change.
        /// </summary>
        [Fact]
        public void RegisteredAtStartAndHostedRoomsRequireTheMod()
        {
            var register = RuntimeAssetsRegister.Instance;
            Assert.True(Host.Logged("Rooms you host are marked [mod_session] and need Void Crew Fleet; you can still join rooms without it."));
            Assert.Equal(SessionModificationEffect.None, register.ExternalMods[ModRegistration.ModId].Effect);
            Assert.IsType<FleetMarker>(register.GetAsset(ModRegistration.MarkerId));
            Assert.True(ModdingUtils.SessionModRegistered);
            // Outside a room the lists built carry the mod.
            Assert.Equal(SessionModificationEffect.VersionChange, register.GetRequiredExternalMods()[ModRegistration.ModId]);

            // Once hosting, the mod also appears in the required assets (through its marker) and
            // in the active session's mod list. SessionUsesFleet becomes true.
            Host.EnterHubAsHost(2);
            Assert.Equal(SessionModificationEffect.VersionChange, register.GetRequiredExternalMods()[ModRegistration.ModId]);
            Assert.Equal(SessionModificationEffect.VersionChange, register.GetRequiredAssets()[ModRegistration.MarkerId]);
            Assert.True(GameSessionManager.ActiveSession.ExternalMods.ContainsKey(ModRegistration.ModId));
            Assert.True(ModRegistration.SessionUsesFleet);
        }

        // A player in another's room needs the mod only when the host's session lists it.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AClientRequiresItOnlyWhenTheSessionListsIt(bool listed)
        {
            // The local player joins as actor 5 in the room hosted by actor 2.
            Host.EnterHubAsClient(2, 5);
            // A hub session that lists the mod only when listed is true.
            var hostSession = new GameSession { IsHub = true };
            if (listed) hostSession.ExternalMods[ModRegistration.ModId] = SessionModificationEffect.VersionChange;
            // The session arrives as the host's RPC from actor 2, the way the game sends it to
            // joining clients.
            PhotonHost.DeliverRpc(GameSessionManager.Instance.photonView, "ReceiveSessionData", 2, hostSession.AsJObject().ToString());
            var register = RuntimeAssetsRegister.Instance;
            // Both required lists follow the host's session: the mod and its marker appear only
            // when the session lists them.
            Assert.Equal(listed, register.GetRequiredExternalMods().ContainsKey(ModRegistration.ModId));
            Assert.Equal(listed, register.GetRequiredAssets().ContainsKey(ModRegistration.MarkerId));
        }
    }

    // J07: the host's fleet choices in the hub.
    public class HubChoiceTests : HubTest
    {
        [Fact]
        public void HostPublishesChangesAndPutsBackAnOverwrittenValue()
        {
            int mark = Host.Mark;
            Host.EnterHubAsHost(2, 3);
            // Entering the hub publishes VCF_On as 6 and a ship count of 1.
            Assert.Equal((object)6, Prop("VCF_On"));
            Assert.Equal((object)1, Prop("VCF_Count"));
            Assert.Equal(HubVariant.None, HubFleet.Variant);
            // HubFleet.Changed is a static event, so the handler is removed in finally. Otherwise
            // it would keep counting in later tests.
            int changes = 0;
            Action changed = () => changes++;
            HubFleet.Changed += changed;
            try
            {
                // One accepted request writes the room value and the saved setting and logs the
                // change.
                HubFleet.RequestShipCount(2);
                Assert.Equal((object)2, Prop("VCF_Count"));
                Assert.Equal(2, Settings.Ships.Value);
                Assert.True(Host.Logged("Ships: 2.", mark));
                Host.Run(0.5f);
                // After half a second Changed has fired exactly once for the single change.
                Assert.Equal(1, changes);

                // Choosing Fleet Battle stores its number as a byte (2), sets one ship per team
                // and fills VCF_Type1..6 with strings. It also selects the endless quest, so no
                // terminal pick is needed.
                HubFleet.RequestVariant(HubVariant.FleetBattle);
                Assert.Equal((object)(byte)2, Prop("VCF_Var"));
                Assert.Equal((object)1, Prop("VCF_PerTeam"));
                Assert.All(Enumerable.Range(1, 6), n => Assert.IsType<string>(Prop("VCF_Type" + n)));
                Assert.Same(DataTable<QuestTable>.Instance.EndlessQuest, HubQuestManager.Instance.SelectedQuest);
                Assert.True(Host.Logged("Mission: Fleet Battle (PvP).", mark));

                // Actor 3 writes a forged count. The room shows it at once, and the host puts its
                // own value back only on a later check.
                PhotonHost.SetRoomPropertiesAs(3, new Hashtable { ["VCF_Count"] = 3 });
                Assert.Equal((object)3, Prop("VCF_Count"));
                // Five seconds gives the host's check time to run and restore 2.
                Host.Run(5f);
                Assert.Equal((object)2, Prop("VCF_Count"));
                Assert.True(Host.Logged("The room's fleet choices differed from the host's (another player changed them?); the host put its own back (VCF_Count).", mark));
            }
            finally
            {
                HubFleet.Changed -= changed;
            }
        }

        [Fact]
        public void CountAndVariantRequestsAreChecked()
        {
            Host.EnterHubAsHost(2, 3);
            // A request for 5 ships with three players in the room shows 3 in the room, and the
            // saved setting stays 1.
            HubFleet.RequestShipCount(5);
            Assert.Equal((object)3, Prop("VCF_Count"));
            Assert.Equal(1, Settings.Ships.Value);
            // A count sent by player 3 changes nothing: only the host's requests are applied.
            Host.From(3, Msg.HubShipCount, 2);
            Assert.Equal((object)3, Prop("VCF_Count"));

            // A variant from player 3 is refused, and that player alone gets a notice.
            Host.From(3, Msg.HubVariant, (byte)HubVariant.FleetPilgrimage);
            Assert.True(NoticeTo(3, "Only the host can choose the mission."));
            // An undefined variant number (9) is ignored, so the key stays absent.
            HubFleet.RequestVariant((HubVariant)9);
            Assert.Null(Prop("VCF_Var"));

            // The Fleet Pilgrimage is number 1 and plans a co-op fleet.
            HubFleet.RequestVariant(HubVariant.FleetPilgrimage);
            Assert.Equal((object)(byte)1, Prop("VCF_Var"));
            Assert.Equal(FleetMode.Coop, HubFleet.PlannedMode);
            // Going down to one ship is refused while the Pilgrimage is chosen; the count stays 3
            // and the reason goes to the chat.
            HubFleet.RequestShipCount(1);
            Assert.Equal((object)3, Prop("VCF_Count"));
            Assert.True(InChat("The Fleet Pilgrimage needs at least two ships."));

            // Another mission picked at the terminal drops the variant.
            Pick("Salvage run");
            // A different pick writes 0 rather than removing the key, so Prop reads byte 0, not
            // null.
            Assert.Equal((object)(byte)0, Prop("VCF_Var"));
        }

        [Fact]
        public void ShipTypesAndLoadoutsOfTheOtherShips()
        {
            // Two ships: slot 0 is SHIP 1 and slot 1 is SHIP 2. Room keys count from 1, so slot 1
            // is VCF_Load2.
            Host.EnterHubAsHost(2, 3);
            HubFleet.RequestShipCount(2);
            string warden = Loadout("Warden").AssetGuid.AsHex();
            Host.From(3, Msg.HubShipLoadout, 0, warden);
            Host.From(3, Msg.HubShipLoadout, 2, warden);
            // Loadouts for slot 0 (the host's own ship) and slot 2 (past the two ships) are
            // dropped without a room value.
            Assert.Null(Prop("VCF_Load1"));
            Assert.Null(Prop("VCF_Load3"));
            // A GUID that matches no loadout is refused with a notice to the sender.
            Host.From(3, Msg.HubShipLoadout, 1, "0123456789abcdef0123456789abcdef");
            Assert.True(NoticeTo(3, "SHIP 2 can't use that loadout."));

            Host.From(3, Msg.HubShipType, 1, TypeOf("Courier").AsHex());
            HubFleet.RequestType(1, new GUIDUnion("0123456789abcdef0123456789abcdef"));
            // An unknown type GUID sets nothing. Player 3's type request above left the key absent
            // too, so only the host forces types.
            Assert.Null(Prop("VCF_Type2"));
            // A known type is stored as its hex string under the 1-based key.
            HubFleet.RequestType(1, TypeOf("Courier"));
            Assert.Equal(TypeOf("Courier").AsHex(), Prop("VCF_Type2"));
            // While SHIP 2 is forced to Courier, a Warden loadout is refused with a notice naming
            // the type.
            Host.From(3, Msg.HubShipLoadout, 1, warden);
            Assert.True(NoticeTo(3, "SHIP 2 must be a COURIER (the host's choice)."));

            int mark = Host.Mark;
            // The empty GUID lifts the forced type. After that the Warden loadout is stored with
            // its hex, its display name and a log line.
            HubFleet.RequestType(1, GUIDUnion.Empty());
            Host.From(3, Msg.HubShipLoadout, 1, warden);
            Assert.Equal(warden, Prop("VCF_Load2"));
            Assert.Equal("Warden - Standard", Prop("VCF_LoadName2"));
            Assert.True(Host.Logged("SHIP 2 is now Warden - Standard.", mark));
            // A forced type of another kind clears the chosen loadout.
            HubFleet.RequestType(1, TypeOf("Lancer"));
            // Forcing a type the chosen loadout doesn't belong to removes that loadout.
            Assert.Null(Prop("VCF_Load2"));
        }

        [Fact]
        public void FleetBattleShipsPerTeamAndMirroredTypes()
        {
            Host.EnterHubAsHost(2, 3);
            // Ships per team is ignored outside Fleet Battle, so the key stays absent.
            HubFleet.RequestShipsPerTeam(2);
            Assert.Null(Prop("VCF_PerTeam"));
            HubFleet.RequestVariant(HubVariant.FleetBattle);
            HubFleet.RequestShipsPerTeam(2);
            Assert.Equal((object)2, Prop("VCF_PerTeam"));
            Assert.Equal(2, Settings.PvpShipsPerTeam.Value);
            // Two teams of 2 ships plan 4 ships.
            Assert.Equal(4, HubFleet.PlannedShips);

            string lancer = TypeOf("Lancer").AsHex();
            // With mirroring on, a type for slot 2 (VCF_Type3) is copied to VCF_Type4 and saved in
            // the setting string.
            HubFleet.RequestType(2, TypeOf("Lancer"));
            Assert.Equal(lancer, Prop("VCF_Type3"));
            Assert.Equal(lancer, Prop("VCF_Type4"));
            Assert.Contains(lancer, Settings.PvpShipTypes.Value);
            HubFleet.RequestType(0, GUIDUnion.Empty());
            // In Fleet Battle, the empty type on slot 0 is written as the Courier, not left blank.
            Assert.Equal(TypeOf("Courier").AsHex(), Prop("VCF_Type1"));
            // Slot 1 is RED 1, and player 3 may not change it, so player 3 gets a notice.
            Host.From(3, Msg.HubShipLoadout, 1, Loadout("Courier", "Heavy").AssetGuid.AsHex());
            Assert.True(NoticeTo(3, "Only RED players can change the RED 1 ship."));

            // With mirroring off, a Warden on slot 2 leaves VCF_Type4 at the Lancer.
            HubFleet.RequestMirror(false);
            Assert.Equal((object)false, Prop("VCF_Mirror"));
            HubFleet.RequestType(2, TypeOf("Warden"));
            Assert.Equal(lancer, Prop("VCF_Type4"));
        }
    }

    // J08: only the host picks the mission and its mutators.
    public class HostOnlyMissionTests : HubTest
    {
        [Fact]
        public void AMissionPickFromAnotherPlayerIsRefused()
        {
            Host.EnterHubAsHost(2, 33);
            var quests = HubQuestManager.Instance;
            // The pick arrives as the game's RPC from actor 33. Reset made no pick, so
            // SelectedQuest stays null when it is refused.
            PhotonHost.DeliverRpc(quests.photonView, "SelectQuest", 33, Quest("Salvage run").AssetGuid);
            Assert.Null(quests.SelectedQuest);
            Assert.True(NoticeTo(33, HubFleet.OnlyHostChangesMission));
            Assert.True(Host.Logged("Refused a mission pick from player 33: only the host chooses the mission."));
            // The host's own terminal use (no remote sender) goes through.
            Pick("Salvage run");
            // Pick calls the manager directly, with no RPC sender, so the host's pick applies.
            Assert.Same(Quest("Salvage run"), quests.SelectedQuest);
        }

        [Fact]
        public void MutatorsFromAnotherPlayerAreRefusedAndTheHostsListIsSentBack()
        {
            Host.EnterHubAsHost(2, 34);
            var mutators = HubMutatorManager.Instance;
            // The four ints make one GUID, the form the assert below builds with new
            // GUIDUnion(mutator).
            int[] mutator = { 7, 7, 7, 7 };
            PhotonHost.DeliverRpc(mutators.photonView, "AddMutator", 34, mutator);
            Assert.Empty(mutators.SelectedMutators);
            Assert.True(NoticeTo(34, "Only the host can choose the mission's mutators."));
            // The host sends its mutator list back to player 34 alone, so that client's view shows
            // the host's choice again.
            Assert.Contains(PhotonHost.Outbox, s => s.Method == "UpdateMutatorList" && s.TargetActors != null && s.TargetActors.SequenceEqual(new[] { 34 }));
            // From the host itself, the pick is the game's.
            PhotonHost.DeliverRpc(mutators.photonView, "AddMutator", 1, mutator);
            Assert.Equal(new[] { new GUIDUnion(mutator) }, mutators.SelectedMutators);
        }

        [Fact]
        public void InFleetBattleOnlyBluePlayersChangeShip1()
        {
            Host.EnterHubAsHost(2, 35);
            HubFleet.RequestVariant(HubVariant.FleetBattle);
            var ships = HubShipManager.Instance;
            PhotonHost.DeliverRpc(ships.photonView, "SelectShip", 35, Loadout("Courier", "Heavy").AssetGuid.AsIntArray());
            // The selection stays at the Courier's Standard loadout. Slot 0 is BLUE 1, which
            // player 35 may not change.
            Assert.Same(Loadout("Courier"), ships.CurrentShipSelected);
            Assert.True(NoticeTo(35, "Only BLUE players can change the BLUE 1 ship."));
        }
    }

    // J09: the ready room's countdown waits for confirmed crews. The plug-in looks for the ready room
    // at most every 5 s and repeats a notice at most every 10 s, so the host waits before sitting down.
    public class ReadyRoomTests : HubTest
    {
        [Fact]
        public void NobodyCountsUntilTheCrewsAreConfirmedThenEveryoneDoes()
        {
            // Host and three others make 4 players for 2 ships.
            Host.EnterHubAsHost(2, 3, 4);
            HubFleet.RequestShipCount(2);
            // Ten seconds lets the plug-in's 5-second lookup find the ready room and clears the
            // 10-second gap between repeated notices.
            Host.Run(10f);
            Host.SitInReadyRoom();
            Host.Run(1f);
            // Before the crews are confirmed, nobody counts and the countdown reads -1, so it has
            // not started.
            Assert.Equal(0, Countdown.PlayersInZone);
            Assert.Equal(-1f, Countdown.Remaining);
            Assert.True(InChat("Confirm the crews first (CONFIRM CREWS on the crew screen; CREWS on the FLEET panel brings it back); then sit down here to start."));

            PvpTeams.AutoBalance();
            PvpTeams.Confirm();
            Host.Run(0.5f);
            // After confirmation all 4 players count, though only the host sat down, and the
            // countdown runs.
            Assert.Equal(4, Countdown.PlayersInZone);
            Assert.True(Countdown.Remaining > 0f);
        }

        [Theory]
        [InlineData("teams", "Confirm the teams first (CONFIRM TEAMS on the team screen); then sit down here to start the match.")]
        [InlineData("crowd", "This mission can't start: 30 players are more than co-op takes (3 ships of 8, 24 players at most)")]
        [InlineData("no loadout", null)]
        [InlineData("host standing", null)]
        public void TheCountStaysAtNothing(string why, string notice)
        {
            // Raising the limit to 48 lets the 30-player room of the crowd case be made.
            Settings.MaxPlayers.Value = 48;
            // The crowd case adds actors 2..30 for 30 players; the other cases have 3. Thirty is
            // above the 24 that 3 ships of 8 can take.
            Host.EnterHubAsHost(Enumerable.Range(2, why == "crowd" ? 29 : 2).ToArray());
            if (why == "teams") HubFleet.RequestVariant(HubVariant.FleetBattle);
            // Clearing the ship selection leaves no loadout to start with.
            if (why == "no loadout") HubShipManager.Instance.SelectShip(null);
            Host.Run(10f);
            // Chair 1 is taken from the zone on the countdown's own object, so player 2 sits there
            // while the host stays standing.
            TakeoverChair chair = Countdown.GetComponent<QuestStartZone>().takeoverChairs[1];
            if (why == "host standing") PhotonHost.DeliverRpc(chair.photonView, "RequestSitInChair", 2);
            else Host.SitInReadyRoom();
            Host.Run(1f);
            Assert.Equal(0, Countdown.PlayersInZone);
            // The no-loadout and host-standing cases have no notice to check; only the count of 0
            // is asserted.
            if (notice != null) Assert.True(InChat(notice));
        }

        [Fact]
        public void UnreadableChairsLeaveTheGamesCount()
        {
            Host.EnterHubAsHost(2);
            Host.SitInReadyRoom();
            QuestStartProcess process = Countdown;
            // Unity destroys at the end of the frame, so the zone is gone only after the short Run
            // below.
            UnityEngine.Object.Destroy(process.GetComponent<QuestStartZone>());
            Host.Run(0.1f);
            int seated = 1;
            // With the seats unreadable, the game's own count of 1 passes through unchanged, and
            // the plug-in logs why.
            process.UpdateQuestProcess(ref seated);
            Assert.Equal(1, process.PlayersInZone);
            Assert.True(Host.Logged("The ready room's seats couldn't be read (the game may have changed), so every seated player counts for the start, as in the game."));
        }

        // On a client in a fleet hub the countdown is the host's alone.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AClientsCountdownRunsOnlyOutsideAFleetHub(bool fleet)
        {
            // VCF_On in the host's room properties makes the hub a fleet hub for this client.
            Host.EnterHubAsClient(2, 5, fleet ? new Hashtable { ["VCF_On"] = 6 } : null);
            Host.SitInReadyRoom();
            Host.Run(0.5f);
            // In a fleet hub the client's own countdown counts nobody and never starts. Otherwise
            // the client's seated player counts and it starts.
            Assert.Equal(fleet ? 0 : 1, Countdown.PlayersInZone);
            Assert.Equal(fleet, Countdown.Remaining < 0f);
        }
    }

    // J10: the hub's choices become the mission's fleet plan.
    public class LaunchTests : HubTest
    {
        [Fact]
        public void NinePlayersOnOneShipLaunchWithTwo()
        {
            // Nine players: the host and actors 2..9.
            Host.EnterHubAsHost(2, 3, 4, 5, 6, 7, 8, 9);
            Pick("Salvage run");
            // The wait lets the plug-in find the ready room before the host sits down.
            Host.Run(5f);
            int mark = Host.Mark;
            Host.SitInReadyRoom();
            // Six seconds is expected to cover the countdown and the load into the mission.
            Host.Run(6f);
            Assert.IsType<GSIngame>(Host.Machine.CurrentState);
            Assert.False(GameSessionManager.InHub);
            FleetPlan plan = FleetSession.Current;
            Assert.Equal(FleetMode.Coop, plan.Mode);
            // Nine players on ships of 8 need ceil(9 / 8) = 2 ships, so the plan has 2 although
            // one was chosen.
            Assert.Equal(2, plan.ShipCount);
            string crowd = "9 players is more than 1 ship's crews of 8, so this mission uses 2 ships.";
            Assert.True(Host.Logged(crowd, mark));
            // Actor 0 means the notice went to all the other players.
            Assert.True(NoticeTo(0, crowd));
            Assert.True(Host.Logged("Starting a fleet mission: 2 ships. SHIP 1: Courier - Standard; SHIP 2: a copy of ship 1 (Courier - Standard).", mark));
            // The session everyone gets carries the plan.
            Assert.Contains(PhotonHost.Outbox, s => s.Method == "ReceiveSessionData" && ((string)s.Args[0]).Contains("\"vcf\""));
        }

        [Fact]
        public void ChosenLoadoutsAndFleetBattleTypesGoIntoThePlan()
        {
            Host.EnterHubAsHost(2, 3);
            HubFleet.RequestShipCount(2);
            // Player 2 may choose SHIP 2's loadout, and that choice reaches Ships[1] of the plan.
            Host.From(2, Msg.HubShipLoadout, 1, Loadout("Warden").AssetGuid.AsHex());
            Pick("Salvage run");
            int mark = Host.Mark;
            Host.LaunchMission();
            Assert.Equal(Loadout("Warden").AssetGuid, FleetSession.Current.Ships[1].Loadout);
            Assert.True(Host.Logged("Starting a fleet mission: 2 ships. SHIP 1: Courier - Standard; SHIP 2: Warden - Standard.", mark));

            // Reset in the middle of the test starts a second hub from the main menu.
            Host.Reset();
            Host.EnterHubAsHost(2, 3);
            HubFleet.RequestVariant(HubVariant.FleetBattle);
            HubFleet.RequestType(1, TypeOf("Lancer"));
            // No pick here: choosing Fleet Battle already selected the endless quest.
            Host.LaunchMission();
            FleetPlan plan = FleetSession.Current;
            Assert.Equal(FleetMode.PvP, plan.Mode);
            // The two PvP ships are on teams 0 and 1.
            Assert.Equal(new[] { 0, 1 }, plan.Ships.Select(s => s.Team));
            Assert.Equal(Loadout("Lancer").AssetGuid, plan.Ships[1].Loadout);
        }

        [Fact]
        public void ASavedRunStartsWithOneShip()
        {
            var saved = new GameSession { SessionQuestAsset = Quest("Salvage run") };
            // The saved run is installed before entering the hub; Dispose clears it.
            GameSessionManager.PreservedSession = new PreservedGameSession { Session = saved };
            Host.EnterHubAsHost(2, 3);
            HubFleet.RequestShipCount(2);
            // Choosing the saved quest overrides the two requested ships with a one-ship plan.
            HubQuestManager.Instance.NotifyPreservedQuestSelected();
            Assert.Equal(FleetMode.OneShip, HubFleet.PlannedMode);
            Host.LaunchMission();
            // The saved session itself is played and no fleet plan is attached.
            Assert.Same(saved, GameSessionManager.ActiveSession);
            Assert.Null(FleetSession.Current);
            Assert.True(NoticeTo(0, "Saved runs continue with one ship: the game's save holds only one."));
        }

        [Fact]
        public void AShipThatCantBePreparedLeavesOneShip()
        {
            Host.EnterHubAsHost(2, 3);
            HubFleet.RequestShipCount(2);
            // With no ship selected, SHIP 2 can't be prepared. The mission still leaves the hub,
            // with one ship and no plan.
            HubShipManager.Instance.SelectShip(null);
            Pick("Salvage run");
            Host.LaunchMission();
            Assert.False(GameSessionManager.InHub);
            Assert.Null(FleetSession.Current);
            Assert.True(NoticeTo(0, "Ship 2 could not be prepared, so this mission starts with 1 ship."));
        }
    }

    // J41: fleet notices.
    public class NoticeTests : HubTest
    {
        [Fact]
        public void ShowAllPutsItInTheChatAndSendsItToTheOthers()
        {
            Host.EnterHubAsHost(2, 3);
            // One call puts the notice in the local chat as "Fleet", sends it to the others and
            // logs it.
            Notice.ShowAll("Fleet notice for everyone.");
            LogEntry entry = TextChat.Instance.Log.Last();
            Assert.Equal("Fleet", entry.Sender);
            Assert.Equal("Fleet notice for everyone.", entry.Message);
            Assert.Contains(SentTo(0), c => (byte)c[0] == (byte)Msg.Notice && (string)c[1] == "Fleet notice for everyone.");
            Assert.True(Host.Logged("Fleet notice for everyone."));
        }

        [Theory]
        [InlineData(2, "From the host.", true)]
        [InlineData(3, "From another player.", false)]
        [InlineData(2, "", false)]
        public void AClientShowsOnlyTheHostsNotices(int sender, object text, bool shown)
        {
            // This client is actor 5, actor 2 hosts, and actor 3 is another player.
            Host.EnterHubAsClient(2, 5, null, 3);
            int before = TextChat.Instance.Log.Count;
            // Text is an object so the theory can pass it unchanged as the message's second
            // element.
            Host.From(sender, Msg.Notice, text);
            // Only a non-empty notice from the host adds a chat entry. Notices from player 3, and
            // an empty one, add none.
            Assert.Equal(shown ? before + 1 : before, TextChat.Instance.Log.Count);
            if (shown) Assert.Equal(text, TextChat.Instance.Log.Last().Message);
        }
    }

    // J42: the host's authority against forged values and calls.
    public class HostAuthorityTests : HubTest
    {
        [Theory]
        [InlineData("VCF_Count", "the host put its own back (VCF_Count).")]
        [InlineData("VCF_TeamsLocked", "The room's copy of whether the teams (or crews) are confirmed differed from the host's")]
        [InlineData("VCF_Crew", "The room's crew list differed from the host's (another player changed it?); the host put its own back.")]
        public void AForgedRoomValueIsWrittenBack(string key, string warning)
        {
            // Two ships, balanced and confirmed crews, and 3.5 s let the host publish the count,
            // crew list and lock flag first.
            Host.EnterHubAsHost(2, 3);
            HubFleet.RequestShipCount(2);
            PvpTeams.AutoBalance();
            PvpTeams.Confirm();
            Host.Run(3.5f);
            // The host's value is kept for comparison. For VCF_Crew, xUnit compares arrays element
            // by element.
            object mine = Prop(key);
            int mark = Host.Mark;
            // The forged values are 3 ships, a crew list of {3, 0, 0, 0}, or null for the lock
            // flag.
            PhotonHost.SetRoomPropertiesAs(3, new Hashtable { [key] = key == "VCF_Count" ? 3 : key == "VCF_Crew" ? new[] { 3, 0, 0, 0 } : null });
            Assert.NotEqual(mine, Prop(key));
            // The host's periodic check writes its own value back within 2.5 s and logs a warning.
            Host.Run(2.5f);
            Assert.Equal(mine, Prop(key));
            Assert.True(Host.Logged(warning, mark));
        }

        [Fact]
        public void TheEndOfAFleetMissionFromALeaverOrAnotherPlayerIsDropped()
        {
            // Actors 2, 3 and 23 join; 3 will leave and 23 stays as an ordinary player.
            Host.EnterHubAsHost(2, 3, 23);
            HubFleet.RequestShipCount(2);
            Pick("Salvage run");
            Host.LaunchMission();
            Assert.Equal(FleetMode.Coop, FleetSession.Mode);
            ClientGame game = ClientGame.Current;
            // Player 3 is removed first, so its end-of-mission RPC comes from someone no longer in
            // the room.
            PhotonHost.RemovePlayer(3);
            PhotonHost.DeliverRpc(game.photonView, "EndGame", 3, (byte)QuestResult.Defeat);
            PhotonHost.DeliverRpc(game.photonView, "EndGame", 23, (byte)QuestResult.Defeat);
            // Neither RPC ends the game: it is not Ending and the state machine stays in GSIngame.
            Assert.NotEqual(ClientGameState.Ending, game.GameState);
            Assert.IsType<GSIngame>(Host.Machine.CurrentState);
            Assert.True(Host.Logged("A player who has left sent the end of the mission, which only the host's game may end; ignored."));
            Assert.True(Host.Logged("Player 23 sent the end of the mission, which only the host's game may end; ignored."));
        }
    }
}
