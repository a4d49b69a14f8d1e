// The screens (J11 J12 J24 J37 J38 J40 J44). Each test enters the stand-in game's hub the game's own way
// and reads what the plug-in put on the stand-in UIElements trees (the loadout terminal, the hub's mission panel, the
// HUD, the lobby and player-list overlays), clicking their buttons as a player would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Gameplay.Hub;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using UI.MainHUD;
using UI.ShipLoadoutTerminal;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using VoidCrewShipCustomizer;
using Xunit;
using Object = UnityEngine.Object;

namespace VoidCrewFleet.Tests
{
    // Reading and clicking the stand-in screens.
    public abstract class ScreenTest : HubTest
    {
        /// <summary>
        /// The HUD root is read again on every access, so a test that removes an element from the
        /// HUD (CoopBuddiesContainer, TopPanel) sees the change on its next query.
        /// </summary>
        protected static VisualElement HudRoot => MainHUDUI.Instance.GetComponent<UIDocument>().rootVisualElement;

        /// <summary>
        /// Each access searches the scene again with FindObjectOfType, which gives null when no
        /// terminal exists, so Bar and Select then fail with a NullReferenceException.
        /// </summary>
        protected static ShipLoadoutTerminal Terminal => Object.FindObjectOfType<ShipLoadoutTerminal>();

        /// <summary>
        /// The plug-in's FLEET column inside the terminal's UI, found by its element name
        /// FleetShipBar; Q gives the first match or null.
        /// </summary>
        protected static VisualElement Bar => Terminal.Root.Q("FleetShipBar");

        // An overlay the plug-in made (the lobby screen, the player list), by its screen's name.
        protected static VisualElement Overlay(string name) =>
            Object.FindObjectsOfType<UIDocument>().Select(d => d.rootVisualElement.Q(name)).FirstOrDefault(e => e != null);

        /// <summary>
        /// A null element counts as hidden, so the result can be asserted directly on a Q result
        /// that may have found nothing. Only the element's own resolved display value is checked.
        /// </summary>
        protected static bool Shown(VisualElement element) => element != null && element.resolvedStyle.display != DisplayStyle.None;

        /// <summary>
        /// Matches the whole button text exactly and gives the first such button, or null. Calling
        /// Click on a missing button throws, so tests that need certainty assert NotNull first.
        /// </summary>
        protected static Button ButtonOf(VisualElement root, string text) => root.Query<Button>().ToList().FirstOrDefault(b => b.text == text);

        /// <summary>
        /// Every Label text under the root, in query order. Assert.Contains on this list compares
        /// whole label texts, so a notice must match one label exactly.
        /// </summary>
        protected static List<string> Texts(VisualElement root) => root.Query<Label>().ToList().Select(l => l.text).ToList();

        // The fleet's crew list as the room holds it: actor, team, slot, state.
        protected static int[] Seat(int actor)
        {
            // VCF_Crew is read through Prop as a flat int array, four values per seat; a missing
            // property becomes an empty array, so the search finds nothing and returns null.
            int[] crew = (int[])Prop("VCF_Crew") ?? new int[0];
            // The bound i + 3 < Length admits only complete groups of four. With 8 values, i takes
            // 0 and 4; with 7 values, only 0, and the partial group is skipped.
            for (int i = 0; i + 3 < crew.Length; i += 4)
                if (crew[i] == actor) return crew.Skip(i).Take(4).ToArray();
            // A null seat is what the tests assert for a refused or waiting player.
            return null;
        }

        // The FLEET column's visible rows, top to bottom: the title text of each.
        protected static List<string> Rows() => Bar.Query(className: "metem-list-entry").ToList()
            .Where(Shown).Select(r => r.Q<Label>("Title").text).ToList();

        /// <summary>
        /// Rows match by prefix, so "SHIP 2" finds the title "&lt;size=80%&gt;SHIP 2:
        /// COURIER&lt;/size&gt;\nSTANDARD". First throws InvalidOperationException when no shown
        /// row matches.
        /// </summary>
        protected static void ClickRow(string label) => Bar.Query(className: "metem-list-entry").ToList()
            .First(r => Shown(r) && r.Q<Label>("Title").text.StartsWith("<size=80%>" + label)).SimulateClick();

        // The player picks a loadout in the terminal's list and presses SELECT.
        protected static void Select(ShipLoadoutDataDef def)
        {
            // The three calls run in the order a player would act: click the ship entry by its
            // ShipGuid, pick the loadout, then Choose, which is the SELECT press that the plug-in
            // reacts to.
            ShipLoadoutList list = Terminal.LoadoutList;
            list.OnShipEntryClicked(def.ShipGuid);
            list.LoadoutPicked(def);
            list.Choose();
        }

        // A co-op plan of two ships, each flying the Courier's standard loadout (as the hub's launch plans it).
        private protected static FleetPlan CourierFleet()
        {
            // A co-op plan with two ships from the host's planner. Each ship's loadout is then
            // overwritten, so both cards and rows read COURIER in the mission tests.
            FleetPlan plan = Host.Plan(FleetMode.Coop, 2);
            foreach (ShipPlan ship in plan.Ships) ship.Loadout = Loadout("Courier").AssetGuid;
            return plan;
        }

        /// <summary>
        /// Only events carrying the plug-in's Net.EventCode that were sent to the MasterClient are
        /// kept. Each content is cast to object[], whose element 0 is the Msg byte that tests
        /// compare. Tests clear the Outbox first when they need only the messages sent after that
        /// point.
        /// </summary>
        protected static List<object[]> SentToHost() => PhotonHost.Outbox
            .Where(s => s.Kind == PhotonHost.SentKind.Event && s.Code == Net.EventCode && s.Receivers == ReceiverGroup.MasterClient)
            .Select(s => (object[])s.Content).ToList();
    }

    // The ship customizer, installed as BepInEx lists a loaded plug-in. The link looks for it once after the game
    // is ready, so installing or removing it makes the link look again, as a fresh start would.
    internal static class Customizer
    {
        /// <summary>
        /// The default API version is 1; passing 0 installs the customizer without the API that a
        /// second ship needs. Relink runs last so that the link looks for the plug-in again.
        /// </summary>
        public static void Install(int apiVersion = 1)
        {
            // ApiVersion is static and outlives the test, which is why Remove sets it back to 1.
            ShipCustomizerApi.ApiVersion = apiVersion;
            Chainloader.LoadPlugin(typeof(ShipCustomizerPlugin));
            Relink();
        }

        public static void Remove()
        {
            // When the plug-in was never loaded, Remove does nothing here except reset the version
            // and relink.
            if (Chainloader.PluginInfos.TryGetValue(ShipCustomizerPlugin.Guid, out var info))
            {
                Object.Destroy(info.Instance);
                Chainloader.PluginInfos.Remove(ShipCustomizerPlugin.Guid);
            }
            ShipCustomizerApi.ApiVersion = 1;
            Relink();
        }

        /// <summary>
        /// Clears the link's cached lookup: each private static bool becomes false and each private
        /// static MethodInfo becomes null. Fields of any other type are left as they are.
        /// </summary>
        private static void Relink()
        {
            foreach (FieldInfo field in typeof(CustomizerLink).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            {
                // Constants are skipped because setting a literal field through reflection throws
                // FieldAccessException.
                if (field.IsLiteral) continue;
                if (field.FieldType == typeof(bool)) field.SetValue(null, false);
                else if (field.FieldType == typeof(MethodInfo)) field.SetValue(null, null);
            }
        }
    }

    // J11: the FLEET column at the loadout terminal and the hub's mission panel.
    public class FleetPanelTests : ScreenTest
    {
        /// <summary>
        /// The host is actor 1, and actors 2 and 3 join. The test grows the fleet from the
        /// terminal, sets up SHIP 2, and then reads the hub's mission panel.
        /// </summary>
        [Fact]
        public void TheHostSetsUpShip2AtTheTerminal()
        {
            Host.EnterHubAsHost(2, 3);
            // Opens the terminal the way the game does when a player uses it, which must happen
            // before the bar is read.
            Terminal.OnEnterUI();
            // The count button's text is the current count. The same button object is later read
            // as "SHIPS: 2", so its text is updated in place.
            Button count = ButtonOf(Bar, "SHIPS: 1");
            Assert.NotNull(count);
            Assert.Contains("One ship, up to 8 players. SHIPS adds a second or third ship.", Texts(Bar));
            count.Click();
            // Half a second of updates lets the room property change arrive and the rows rebuild.
            Host.Run(0.5f);
            // Prop returns object, so the expected value is boxed as well; an Equal on object
            // compares with Equals, which needs the same type.
            Assert.Equal((object)2, Prop("VCF_Count"));
            Assert.Equal("SHIPS: 2", count.text);
            // Until SHIP 2 gets its own pick, its row shows the loadout "AS SHIP 1".
            Assert.Equal(new[] { "<size=80%>SHIP 1: COURIER</size>\nSTANDARD", "<size=80%>SHIP 2: COURIER</size>\nAS SHIP 1" }, Rows());
            Assert.True(Shown(ButtonOf(Bar, "CREWS")));

            ClickRow("SHIP 2");
            Assert.Contains("Setting up SHIP 2: pick a ship and loadout, then SELECT. CREWS: who flies which ship.", Texts(Bar));
            // Host.Mark records the current log position, so Logged checks only the lines written
            // after it.
            int mark = Host.Mark;
            Select(Loadout("Warden"));
            // Ship picks are stored per ship in one-based room properties (VCF_Load2 for SHIP 2)
            // as the hex of the loadout's asset guid.
            Assert.Equal(Loadout("Warden").AssetGuid.AsHex(), Prop("VCF_Load2"));
            Assert.True(Host.Logged("SHIP 2 is now Warden - Standard.", mark));
            // A pick for SHIP 2 leaves the game's own current selection on the Courier.
            Assert.Same(Loadout("Courier"), HubShipManager.Instance.CurrentShipSelected);
            Host.Run(0.5f);
            Assert.Contains("<size=80%>SHIP 2: WARDEN</size>\nSTANDARD", Rows());

            // The hub's mission panel lists both ships, then names the fleet mission.
            VisualElement panel = Object.FindObjectOfType<HUBFlowDisplay>().GetComponent<UIDocument>().rootVisualElement;
            // The mission panel's SelectedShip label lists both ships on separate lines. SHIP 1
            // shows only its variant, and SHIP 2 shows its type in bold followed by the variant.
            Assert.Equal("<color=#C9B27A>SHIP 1</color>  Standard\n<color=#C9B27A>SHIP 2</color>  <B>WARDEN</B>: STANDARD", panel.Q<Label>("SelectedShip").text);
            // Choosing the fleet variant renames the panel's quest label after the next updates.
            HubFleet.RequestVariant(HubVariant.FleetPilgrimage);
            Host.Run(0.5f);
            Assert.Equal("<b>FLEET PILGRIMAGE</b>", panel.Q<Label>("SelectedQuest").text);
        }

        [Fact]
        public void AClientsPickForShip2GoesToTheHost()
        {
            // The hex form of the guid is what the client puts in its message to the host.
            string warden = Loadout("Warden").AssetGuid.AsHex();
            // The client's crew flies SHIP 2: walking up to the terminal shows that ship.
            Host.EnterHubAsClient(2, 5, new Hashtable { ["VCF_On"] = 6, ["VCF_Count"] = 2, ["VCF_Crew"] = new[] { 5, 0, 1, 0 } });
            // The room above seats actor 5, this client, at slot 1, so the terminal opens on SHIP
            // 2 without any row being clicked.
            Terminal.OnEnterUI();
            Host.Run(0.2f);
            Assert.Contains("Setting up SHIP 2: pick a ship and loadout, then SELECT. CREWS: who flies which ship.", Texts(Bar));
            Select(Loadout("Warden"));
            // On a client the pick is sent to the host, not set: the message is [HubShipLoadout,
            // slot 1, hex]. The slot is zero-based here, while the room property name is
            // one-based.
            Assert.Contains(SentToHost(), c => (byte)c[0] == (byte)Msg.HubShipLoadout && (int)c[1] == 1 && (string)c[2] == warden);
            // The client's game-side selection stays untouched (null) by the SHIP 2 pick.
            Assert.Null(HubShipManager.Instance.CurrentShipSelected);
            // SHIP 1 stays with the game: its pick is the game's own.
            ClickRow("SHIP 1");
            // A SHIP 1 pick goes through the game's own HubShipManager, even on a client.
            Select(Loadout("Lancer"));
            Assert.Same(Loadout("Lancer"), HubShipManager.Instance.CurrentShipSelected);
        }

        // A pick the plug-in refuses is explained and goes nowhere.
        [Theory]
        [InlineData("forced type", "SHIP 2", "SHIP 2 must be a COURIER (the host's choice).")]
        [InlineData("other team", "RED 1", "Only RED players can change RED 1.")]
        [InlineData("no team", "RED 1", "Pick a ship first: only a ship's own team can change its loadout.")]
        public void ARefusedPickIsExplained(string why, string row, string notice)
        {
            // Each case builds a two-ship hub, makes the Warden pick for its row unacceptable, and
            // checks that only a chat notice results.
            Host.EnterHubAsHost(2, 3);
            HubFleet.RequestShipCount(2);
            // Forcing slot 1 (SHIP 2) to the Courier type refuses a Warden pick. The other cases
            // switch to Fleet Battle, where rows are named by team, such as RED 1.
            if (why == "forced type") HubFleet.RequestType(1, TypeOf("Courier"));
            else HubFleet.RequestVariant(HubVariant.FleetBattle);
            // Team 0 is BLUE, so the host is outside RED. In the "no team" case the host joins no
            // team at all.
            if (why == "other team") PvpTeams.Join(0);
            Host.Run(0.5f);
            Terminal.OnEnterUI();
            ClickRow(row);
            // Clearing the outbox right before the pick leaves only what that pick sends for
            // SentToHost to check.
            PhotonHost.Outbox.Clear();
            Select(Loadout("Warden"));
            Assert.True(InChat(notice));
            // In every case VCF_Load2 stays unset and nothing goes to the master client.
            Assert.Null(Prop("VCF_Load2"));
            Assert.Empty(SentToHost());
        }
    }

    // J12: the fleet missions on the galaxy map.
    public class GalaxyMapTests : ScreenTest
    {
        private static GalaxyMapUIController Map => Object.FindObjectOfType<GalaxyMapUIController>();

        /// <summary>
        /// Steps through the map's entries, showing each until one has the wanted quest type. A
        /// match stays shown for ActivateShownGamemode; with no match the last entry stays shown
        /// and the result is false.
        /// </summary>
        private static bool Show(string type)
        {
            for (int i = 0; i < Map.EntryCount; i++)
            {
                Map.ShowEntry(i);
                if (Map.ShownQuestType == type) return true;
            }
            return false;
        }

        [Fact]
        public void TheHostActivatesAFleetMission()
        {
            Host.EnterHubAsHost(2, 3);
            // Three entries are on the map; the asserts below find the two fleet ones by their
            // types.
            Assert.Equal(3, Map.EntryCount);
            Assert.True(Show("PVP · TEAMS"));
            Assert.True(Show("PILGRIMAGE · FLEET"));
            int mark = Host.Mark;
            // This activates the entry that Show left on screen, which is PILGRIMAGE · FLEET.
            Map.ActivateShownGamemode();
            Host.Run(0.5f);
            // VCF_Var is stored as a byte, 1 here and 2 for PVP · TEAMS below. The expected value
            // is cast to byte because a boxed int 1 would not equal it.
            Assert.Equal((object)(byte)1, Prop("VCF_Var"));
            Assert.True(Host.Logged("Mission: Fleet Pilgrimage (several ships, more enemies).", mark));
            Assert.Equal("PILGRIMAGE · FLEET", Map.ActivatedQuestType);
            Show("PVP · TEAMS");
            Map.ActivateShownGamemode();
            Host.Run(0.5f);
            Assert.Equal((object)(byte)2, Prop("VCF_Var"));
            Assert.Equal("PVP · TEAMS", Map.ActivatedQuestType);
        }

        // On a client only the host picks; in a room whose host has no fleet the entry explains itself.
        [Theory]
        [InlineData(true, "Only the host can choose the mission.")]
        [InlineData(false, "The host of this room doesn't run this version of Void Crew Fleet, so fleet missions aren't available here.")]
        public void AClientCantActivateIt(bool fleetHost, string notice)
        {
            // With fleetHost the room carries VCF_On; otherwise null is passed and the room has no
            // fleet properties.
            Host.EnterHubAsClient(2, 5, fleetHost ? new Hashtable { ["VCF_On"] = 6 } : null);
            Show("PILGRIMAGE · FLEET");
            Map.ActivateShownGamemode();
            Host.Run(0.5f);
            Assert.True(InChat(notice));
            // The refused activation sends no HubVariant message, and the map keeps ENDLESS
            // active.
            Assert.DoesNotContain(SentToHost(), c => (byte)c[0] == (byte)Msg.HubVariant);
            Assert.Equal("ENDLESS", Map.ActivatedQuestType);
        }
    }

    // J24: the HUD's crew list, the full player list and its keys.
    public class CrewListTests : ScreenTest
    {
        /// <summary>
        /// The game's own HUD crew list, which the plug-in keeps to what fits.
        /// </summary>
        private static VisualElement List => HudRoot.Q("CoopBuddiesContainer");

        /// <summary>
        /// Only direct children that are shown and have a PlayerName label count, so the prompt row
        /// is left out of the names.
        /// </summary>
        private static List<string> ShownNames(VisualElement list) => list.Children().Where(r => Shown(r) && r.Q<Label>("PlayerName") != null)
            .Select(r => r.Q<Label>("PlayerName").text).ToList();

        [Fact]
        public void TheListKeepsToWhatFitsAndTheKeyOpensEveryone()
        {
            Host.EnterHubAsHost(2, 3, 4, 5);
            // Range(6, 5) adds actors 6 through 10 after the hub has loaded, making ten players
            // with the host.
            foreach (int actor in Enumerable.Range(6, 5)) PhotonHost.AddPlayer(actor, "Player " + actor);   // after the hub loaded
            Host.Run(0.5f);
            // With ten players, seven names are shown, and the prompt offers the full list under
            // the "[" key.
            Assert.Equal(7, ShownNames(List).Count);
            var prompt = List.Q("FleetPlayersPrompt");
            Assert.True(Shown(prompt));
            Assert.Equal("[", prompt.Q<Label>("Key").text);
            Assert.Equal("ALL 10 PLAYERS", prompt.Q<Label>("Action").text);

            InputSystem.StandInPress("<Keyboard>/leftBracket");
            Host.Run(0.1f);
            Assert.True(PlayerListPanel.IsOpen);
            VisualElement panel = Overlay("FleetPlayerList");
            Assert.True(Shown(panel));
            Assert.Contains("10 PLAYERS", Texts(panel));
            // The full list has one PlayerName label for each of the ten players.
            Assert.Equal(10, panel.Query<Label>("PlayerName").ToList().Count);

            // The menu key closes the list instead of opening the menu.
            Object.FindObjectOfType<ToggleInGameMenu>().TryToggleMenu();
            // TryToggleMenu closes the open list and does not open the game menu.
            Assert.False(PlayerListPanel.IsOpen);
            Assert.False(MenuScreenController.IsOpen());
            Assert.False(Shown(panel));

            // Two players leave: the eight left all fit, so the prompt goes.
            PhotonHost.RemovePlayer(2);
            PhotonHost.RemovePlayer(3);
            // Eight players remain, all eight names are listed, and the prompt is hidden.
            Host.Run(0.5f);
            Assert.Equal(8, ShownNames(List).Count);
            Assert.DoesNotContain("Player 2", ShownNames(List));
            Assert.False(Shown(prompt));
        }

        [Fact]
        public void OnceTheTeamsAreConfirmedRedGoesRightAndHasItsOwnKey()
        {
            // Four players with the host. AutoBalance then Confirm locks the teams, after which
            // red is moved to its own list.
            Host.EnterHubAsHost(2, 3, 4);
            HubFleet.RequestVariant(HubVariant.FleetBattle);
            PvpTeams.AutoBalance();
            PvpTeams.Confirm();
            Host.Run(0.5f);
            VisualElement red = HudRoot.Q("FleetRedList");
            Assert.True(Shown(red));
            // The order is not asserted, so the names are sorted before they are compared with
            // Player 2 and Player 4.
            Assert.Equal(new[] { "Player 2", "Player 4" }, ShownNames(red).OrderBy(n => n));
            Assert.Equal(2, ShownNames(List).Count);

            // "]" opens the full list on the red team. "[" then switches it to blue, and a second
            // "[" closes it.
            InputSystem.StandInPress("<Keyboard>/rightBracket");
            Host.Run(0.1f);
            VisualElement panel = Overlay("FleetPlayerList");
            Assert.Contains("RED TEAM", Texts(panel));
            InputSystem.StandInPress("<Keyboard>/leftBracket");
            Host.Run(0.1f);
            Assert.Contains("BLUE TEAM", Texts(panel));
            InputSystem.StandInPress("<Keyboard>/leftBracket");
            Host.Run(0.1f);
            Assert.False(PlayerListPanel.IsOpen);
        }

        // With two ships, your own crew are listed and the other ship has a card: its name, type, crew and hull.
        [Fact]
        public void InAFleetMissionTheListShowsYourCrewAndACardForTheOtherShip()
        {
            // A two-ship Courier mission with four players, whose split between the ships is read
            // back from FleetShips.
            Host.StartMission(CourierFleet(), 2, 3, 4);
            Host.Run(0.5f);
            Dictionary<int, CrewEntry> crews = FleetShips.Crews();
            // 1 - mine holds only for two ships: slot 0 gives 1, and slot 1 gives 0.
            int mine = crews[1].Slot, other = 1 - mine;
            // Your own list shows your ship's crew except yourself (actor 1), in the order of the
            // crew dictionary.
            Assert.Equal(crews.Values.Where(c => c.Slot == mine && c.Actor != 1).Select(c => "Player " + c.Actor), ShownNames(List));
            // The card is named FleetShipCard1 whichever slot the other ship has; its title uses
            // the one-based ship number.
            VisualElement card = List.Q("FleetShipCards").Q("FleetShipCard1");
            Assert.True(Shown(card));
            Assert.Equal("<b>SHIP " + (other + 1) + "</b>  COURIER", card.Q<Label>("FleetShipCard1Name").text);
            Assert.Equal(crews.Values.Count(c => c.Slot == other), card.Q("FleetShipCard1Crew").childCount);
            Assert.Equal("100%", card.Q<Label>("FleetShipCard1Amount").text);
            // With these four players the key opens no full list.
            InputSystem.StandInPress("<Keyboard>/leftBracket");
            Host.Run(0.1f);
            Assert.False(PlayerListPanel.IsOpen);

            FleetShips.BySlot(other).Kill();
            Host.Run(0.5f);
            // After the other ship is destroyed, the hull amount reads LOST instead of a
            // percentage.
            Assert.Equal("LOST", card.Q<Label>("FleetShipCard1Amount").text);
        }

        [Fact]
        public void AHudWithoutACrewListIsLeftAlone()
        {
            Host.EnterHubAsHost(2);
            int mark = Host.Mark;
            // Removing the crew list leaves the plug-in with nothing to trim, so it only logs why,
            // and the key opens nothing.
            List.RemoveFromHierarchy();
            Host.Run(0.5f);
            Assert.True(Host.Logged("The game's HUD has no crew list (CoopBuddiesContainer), so it isn't kept to what fits.", mark));
            InputSystem.StandInPress("<Keyboard>/leftBracket");
            Host.Run(0.1f);
            Assert.False(PlayerListPanel.IsOpen);
        }
    }

    // J37: the crew and team lobby screen, and late joiners.
    public class CrewScreenTests : ScreenTest
    {
        /// <summary>
        /// The plug-in's lobby overlay, found in whichever UIDocument holds FleetTeamScreen.
        /// </summary>
        private static VisualElement Lobby => Overlay("FleetTeamScreen");

        [Fact]
        public void PlayersPickTheirShipsAndTheHostConfirms()
        {
            // Four players and two ships make crews of two each, and the crew screen opens.
            Host.EnterHubAsHost(2, 3, 4);
            HubFleet.RequestShipCount(2);
            Host.Run(0.5f);
            Assert.True(Shown(Lobby));
            Assert.Contains("FLEET CREWS", Texts(Lobby));
            Host.From(3, Msg.CrewRequest, 1);
            // The seat is checked before any Host.Run, so handling the request writes VCF_Crew at
            // once: actor 3, team 0, slot 1.
            Assert.Equal(new[] { 3, 0, 1, 0 }, Seat(3));
            Host.Run(0.5f);
            // The host's own button puts actor 1 at slot 0; afterwards the button reads YOU FLY
            // SHIP 1.
            ButtonOf(Lobby, "JOIN SHIP 1").Click();
            Assert.Equal(new[] { 1, 0, 0, 0 }, Seat(1));
            Host.From(2, Msg.CrewRequest, 0);
            Host.From(4, Msg.CrewRequest, 1);
            Host.Run(0.5f);
            Assert.NotNull(ButtonOf(Lobby, "YOU FLY SHIP 1"));

            // Confirming sets VCF_TeamsLocked, announces the split in chat, and hides the screen
            // after the next updates.
            ButtonOf(Lobby, "CONFIRM CREWS").Click();
            Assert.Equal((object)true, Prop("VCF_TeamsLocked"));
            string confirmed = "Crews confirmed: 2 players on SHIP 1, 2 players on SHIP 2. Set up your ship at the loadout terminal, then sit in the ready room to start.";
            Assert.True(InChat(confirmed));
            Assert.True(NoticeTo(0, confirmed));
            Host.Run(0.5f);
            Assert.False(Shown(Lobby));

            // Both ships hold two players, and the late joiner gets SHIP 1 along with a notice
            // explaining why.
            PhotonHost.AddPlayer(5, "Player 5");
            Host.Run(1f);
            Assert.Equal(new[] { 5, 0, 0, 0 }, Seat(5));
            Assert.True(NoticeTo(5, "You fly SHIP 1 (the crews were already confirmed). Set it up at the loadout terminal."));
        }

        [Fact]
        public void RequestsAndTheConfirmationAreChecked()
        {
            Host.EnterHubAsHost(2, 3, 4);
            HubFleet.RequestShipCount(2);
            // Slot 5 does not exist with two ships, so the request is refused with a notice.
            Host.From(3, Msg.CrewRequest, 5);
            Assert.True(NoticeTo(3, "That ship isn't in this mission."));
            Host.From(2, Msg.CrewRequest, 1);
            Host.From(4, Msg.CrewRequest, 1);
            Host.From(3, Msg.CrewRequest, 1);
            // Actors 2 and 4 filled slot 1, so actor 3's request for it breaks the two-each cap
            // and is refused; actor 3 stays unseated.
            Assert.True(NoticeTo(3, "SHIP 2 is full: crews stay even (2 players each). Pick another ship."));
            Assert.Null(Seat(3));
            // A CrewMove sent by actor 3 still leaves it without a seat.
            Host.From(3, Msg.CrewMove, 3, 0);
            Assert.Null(Seat(3));

            PvpTeams.Join(0);
            Host.Run(0.5f);
            // With actor 3 unseated, the CONFIRM CREWS button is disabled, and a direct Confirm is
            // refused with a count of the players still waiting.
            Assert.False(ButtonOf(Lobby, "CONFIRM CREWS").enabledSelf);
            PvpTeams.Confirm();
            Assert.True(InChat("Can't confirm yet: 1 player hasn't picked a ship yet."));
            Assert.Null(Prop("VCF_TeamsLocked"));
        }

        [Fact]
        public void WhenEveryCrewIsFullALateJoinerWaits()
        {
            // Range(2, 15) adds actors 2 through 16, so with the host sixteen players fill two
            // crews of eight.
            Host.EnterHubAsHost(Enumerable.Range(2, 15).ToArray());
            HubFleet.RequestShipCount(2);
            PvpTeams.AutoBalance();
            PvpTeams.Confirm();
            PhotonHost.AddPlayer(17, "Player 17");
            Host.Run(1f);
            // Actor 17 gets no seat; it is told it waits, and the chat tells the room.
            Assert.Null(Seat(17));
            Assert.True(NoticeTo(17, "Every crew is full (8 players a ship), so you wait for a free place: you get the first one that opens, here or in the mission."));
            Assert.True(InChat("Player 17 joined, but every crew is full (8 players a ship), so they wait for a free place. The mission adds a ship for them when it starts."));
        }
    }

    // J38: the Fleet Battle ship rules, on the lobby screen's SHIP RULES tab (it lists what the ship customizer offers).
    public class ShipRulesTests : ScreenTest, IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with the customizer
        /// installed.
        /// </summary>
        public ShipRulesTests() => Customizer.Install();

        /// <summary>
        /// Removes the customizer and clears the saved PvpShipRules setting, which
        /// TheHostTurnsATierOff writes, then runs the inherited Dispose.
        /// </summary>
        void IDisposable.Dispose()
        {
            Customizer.Remove();
            Settings.PvpShipRules.Value = "";
            Dispose();
        }

        /// <summary>
        /// Hosts a Fleet Battle hub, opens the lobby's SHIP RULES tab, and gives back the lobby
        /// root for its buttons.
        /// </summary>
        private static VisualElement RulesTab()
        {
            Host.EnterHubAsHost(2, 3);
            HubFleet.RequestVariant(HubVariant.FleetBattle);
            Host.Run(0.5f);
            VisualElement lobby = Overlay("FleetTeamScreen");
            ButtonOf(lobby, "SHIP RULES").Click();
            return lobby;
        }

        [Fact]
        public void TheHostTurnsATierOff()
        {
            // ShipRulesChanged is static, so the handler is removed in finally to keep it from
            // counting in later tests.
            int raised = 0;
            Action changed = () => raised++;
            FleetApi.ShipRulesChanged += changed;
            try
            {
                VisualElement lobby = RulesTab();
                Host.Run(0.5f);
                // Changes raised while the tab was being set up are not counted.
                raised = 0;
                int mark = Host.Mark;
                ButtonOf(lobby, "MK III").Click();
                // Turning MK III off leaves "12" in t, matching the logged "MK I + MK II". The
                // same string goes to the room and to the saved setting.
                const string json = "{\"t\":\"12\",\"c\":[],\"b\":[],\"a\":2147483647}";
                Assert.Equal(json, Prop("VCF_Rules"));
                Assert.Equal(json, Settings.PvpShipRules.Value);
                Assert.True(Host.Logged("Ship rules: MK I + MK II.", mark));
                Assert.False(FleetApi.IsTierAllowed(3));
                Assert.True(FleetApi.IsTierAllowed(2));
                Assert.Equal(1, FleetApi.FabricatorMaxLevel);
                Host.Run(0.5f);
                // The change is raised once, and only after the updates that follow the click.
                Assert.Equal(1, raised);
                Assert.Contains("SHIP RULES: MK I + MK II", Texts(lobby));
            }
            finally
            {
                FleetApi.ShipRulesChanged -= changed;
            }
        }

        [Fact]
        public void TheLastTierStays()
        {
            VisualElement lobby = RulesTab();
            ButtonOf(lobby, "MK III").Click();
            ButtonOf(lobby, "MK II").Click();
            ButtonOf(lobby, "MK I").Click();
            // The third click, on MK I, is refused: t stays "1" and the lobby explains why.
            Assert.Equal("{\"t\":\"1\",\"c\":[],\"b\":[],\"a\":2147483647}", Prop("VCF_Rules"));
            Assert.Contains("At least one tier stays allowed.", Texts(lobby));
            Assert.True(FleetApi.IsTierAllowed(1));
        }

        [Fact]
        public void UnreadableRulesInTheRoomAreIgnored()
        {
            int mark = Host.Mark;
            // The client's room has a team match (VCF_Var 2) and rules that cannot be read.
            Host.EnterHubAsClient(2, 5, new Hashtable { ["VCF_On"] = 6, ["VCF_Var"] = (byte)2, ["VCF_Rules"] = "{\"t\": [unreadable" });
            Assert.True(FleetApi.IsTeamMatch);
            // Unreadable rules allow every tier and leave rules inactive, logging the parse
            // failure.
            Assert.True(FleetApi.IsTierAllowed(3));
            Assert.False(FleetApi.ShipRulesActive);
            Assert.True(Host.Logged("Ignoring unreadable ship rules (", mark));
        }
    }

    // J40: the team and ship row on the HUD.
    public class CrewBadgeTests : ScreenTest
    {
        /// <summary>
        /// The plug-in's team and ship row on the HUD.
        /// </summary>
        private static VisualElement Row => HudRoot.Q("FleetCrewPanel");

        [Fact]
        public void TheHubRowNamesTheTeamAndTheShip()
        {
            Host.EnterHubAsHost(2);
            HubFleet.RequestVariant(HubVariant.FleetBattle);
            PvpTeams.Join(0);
            Host.Run(0.5f);
            Assert.True(Shown(Row));
            // In the hub the row sits under TopPanel; in a mission it moves under ShipInfo.
            Assert.Equal("TopPanel", Row.parent.name);
            // Joining team 0 shows BLUE TEAM and the ship name BLUE 1, with the ship's type on the
            // right.
            Assert.Equal(new[] { "BLUE TEAM", "BLUE 1" }, Row.Q("FleetCrewPlate").Query<Label>().ToList().Select(l => l.text));
            Assert.Equal("COURIER", Row.Q<Label>("FleetCrewValue").text);
        }

        // In a fleet mission the row names your ship and its type, and LOST once it is destroyed.
        [Fact]
        public void InAFleetMissionTheRowNamesYourShip()
        {
            Host.StartMission(CourierFleet(), 2);
            Host.Run(0.5f);
            int mine = FleetShips.CrewSlot(1);
            Assert.Equal("ShipInfo", Row.parent.name);
            // In a co-op mission only the ship label is shown; it is one-based, from the host's
            // slot.
            Assert.Equal(new[] { "SHIP " + (mine + 1) }, Row.Q("FleetCrewPlate").Query<Label>().ToList().Where(Shown).Select(l => l.text));
            Assert.Equal("COURIER", Row.Q<Label>("FleetCrewValue").text);
            FleetShips.BySlot(mine).Kill();
            Host.Run(0.5f);
            Assert.Equal("LOST", Row.Q<Label>("FleetCrewValue").text);
        }

        // The row shows with a seat of your own and goes without it; so it does while a window is open.
        [Theory]
        [InlineData("no seat")]
        [InlineData("window open")]
        public void NoRowWithoutASeat(string why)
        {
            Host.EnterHubAsHost(2);
            HubFleet.RequestVariant(HubVariant.FleetBattle);
            PvpTeams.Join(0);
            Host.Run(0.5f);
            Assert.True(Shown(Row));
            // The "window open" case sets the local player's WindowOpen mode; "no seat" moves
            // actor 1 to -1.
            if (why == "window open") CG.Game.Player.LocalPlayer.Instance.InteractionState.SetMode(CG.Game.Player.PlayerInteractionState.Mode.WindowOpen, true);
            else PvpTeams.Move(1, -1);
            Host.Run(0.5f);
            Assert.False(Shown(Row));
        }

        [Fact]
        public void AHubHudWithoutTopPanelGetsNoRow()
        {
            Host.EnterHubAsHost(2);
            HubFleet.RequestShipCount(2);
            // Two ships with no team match: joining 1 names the row SHIP 2.
            PvpTeams.Join(1);
            Host.Run(0.5f);
            Assert.Equal(new[] { "SHIP 2" }, Row.Q("FleetCrewPlate").Query<Label>().ToList().Where(Shown).Select(l => l.text));
            int mark = Host.Mark;
            HudRoot.Q("TopPanel").RemoveFromHierarchy();
            Host.Run(0.5f);
            // Once TopPanel is gone, the row has nowhere to go in the hub, and the plug-in logs
            // that instead.
            Assert.True(Host.Logged("The team and ship row has no place in the hub's HUD (no TopPanel), so it isn't shown there.", mark));
        }
    }

    // J44: the link to the ship customizer.
    public class CustomizerTests : ScreenTest, IDisposable
    {
        /// <summary>
        /// Each test installs the customizer itself; Remove resets the link and API version for the
        /// next test.
        /// </summary>
        void IDisposable.Dispose()
        {
            Customizer.Remove();
            Dispose();
        }

        [Fact]
        public void Ship3WearsACustomLoadout()
        {
            // The mark is taken before Install because the "found" line is logged by the plug-in's
            // search for the customizer.
            int mark = Host.Mark;
            Customizer.Install();
            ShipLoadoutDataDef raider = ShipCustomizerApi.MakeCustom(Loadout("Warden"), "Raider", 140);
            Host.EnterHubAsHost(2, 3);
            HubFleet.RequestShipCount(3);
            Terminal.OnEnterUI();
            ClickRow("SHIP 3");
            // Clicking the SHIP 3 row tells the customizer which ship the terminal is setting up;
            // this is one-based.
            Assert.Equal(3, ShipCustomizerApi.TerminalShip);
            Select(raider);
            Assert.True(Host.Logged("Ship Customizer found: every ship can use a CUSTOM loadout of its own.", mark));
            Assert.Equal(raider.AssetGuid.AsHex(), Prop("VCF_Load3"));
            // The customizer records the custom loadout against ship number 3.
            Assert.Equal(raider.AssetGuid, ShipCustomizerApi.ShipsWearing[3]);
            Assert.True(Host.Logged("SHIP 3 is now Warden - Raider.", mark));

            Pick("Salvage run");
            Host.LaunchMission();
            // The session's ship list is zero-based, so index 2 is SHIP 3, and it keeps the custom
            // loadout and its name.
            ShipPlan ship3 = FleetSession.Current.Ships[2];
            Assert.Equal(raider.AssetGuid, ship3.Loadout);
            Assert.Equal("Warden - Raider", ship3.Name);
        }

        [Fact]
        public void SwitchingCustomOffGivesTheShipItsStandIn()
        {
            Customizer.Install();
            ShipLoadoutDataDef raider = ShipCustomizerApi.MakeCustom(Loadout("Warden"), "Raider", 140);
            Host.EnterHubAsHost(2, 3);
            HubFleet.RequestShipCount(3);
            // Actor 3 asks for slot 2 (zero-based, SHIP 3), which the host stores as VCF_Load3.
            Host.From(3, Msg.HubShipLoadout, 2, raider.AssetGuid.AsHex());
            Assert.Equal(raider.AssetGuid.AsHex(), Prop("VCF_Load3"));
            int mark = Host.Mark;
            // Switching the custom loadout off falls back to the base ship's standard loadout and
            // logs the change.
            ShipCustomizerApi.SwitchOff(3);
            Assert.Equal(Loadout("Warden").AssetGuid.AsHex(), Prop("VCF_Load3"));
            Assert.True(Host.Logged("SHIP 3's CUSTOM loadout was switched off by Ship Customizer; it is now Warden - Standard.", mark));
        }

        [Fact]
        public void ACustomizerWithoutItsApiGivesNoCustomToOtherShips()
        {
            int mark = Host.Mark;
            // API version 0 refuses a custom loadout for any ship other than the first, with a
            // notice to the requester, and sets no property.
            Customizer.Install(apiVersion: 0);
            ShipLoadoutDataDef raider = ShipCustomizerApi.MakeCustom(Loadout("Warden"), "Raider", 140);
            Host.EnterHubAsHost(2, 3);
            HubFleet.RequestShipCount(3);
            Host.From(3, Msg.HubShipLoadout, 2, raider.AssetGuid.AsHex());
            Assert.True(NoticeTo(3, "SHIP 3 can't have a CUSTOM loadout of its own with this version of Ship Customizer: update it."));
            Assert.Null(Prop("VCF_Load3"));
            Assert.True(Host.Logged("Ship Customizer is installed without its API for a second ship", mark));
        }
    }
}
