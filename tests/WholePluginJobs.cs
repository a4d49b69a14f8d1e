// The plug-in as a whole (J02 J43 J45 J46 J47). The runtime, the public API, the settings
// file, the self-test and the profiler, each started as the host starts the plug-in: in this test
// run (Host), or, where only the program's start shows it, by the example program on a fresh
// game folder with a settings file written before it runs.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using CG.GameLoopStateMachine.GameStates;
using Gameplay.Hub;
using Gameplay.Quests;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace VoidCrewFleet.Tests
{
    // A fresh game folder for the example program, with a settings file written before it starts; removed after.
    internal sealed class GameFolder : IDisposable
    {
        /// <summary>
        /// Each instance gets its own folder under the temp directory, named from eight hex
        /// characters of a new Guid, so one test's settings file is never read by another.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "fleet-whole-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        /// <summary>
        /// With settings null no file is written, and the example program starts from an empty
        /// config folder; the settings test then reads back the file the plug-in writes with its
        /// defaults.
        /// </summary>
        public GameFolder(string settings = null)
        {
            // CreateDirectory makes Root, BepInEx and config in one call, so the file can be
            // written straight after.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            if (settings != null) File.WriteAllText(SettingsFile, settings);
        }

        /// <summary>
        /// Same layout as the one TheSettingsFileCanStopThePlugin builds:
        /// &lt;Root&gt;/BepInEx/config/&lt;plug-in Guid&gt;.cfg, which the example program is given
        /// as its game folder.
        /// </summary>
        public string SettingsFile => Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg");

        // The game starts (the example program) and stays at its main menu for the seconds given; its output.
        public string Start(string menuSeconds = null) => StartTests.RunExample(Root, menuSeconds);

        /// <summary>
        /// Reads the file afresh on each call, so after Start it shows what the plug-in wrote back,
        /// such as values it clamped.
        /// </summary>
        public string Value(string key) => ValueIn(SettingsFile, key);

        // The value of a "Key = value" line of a settings file, or null.
        public static string ValueIn(string file, string key)
        {
            // Multiline lets ^ and $ match at every line, and Escape makes the key literal. For
            // "MaxPlayers = 48" and key MaxPlayers the group is "48". Only the first matching line
            // counts, and a missing file throws from ReadAllText.
            Match line = Regex.Match(File.ReadAllText(file), "^" + Regex.Escape(key) + " = (.*)$", RegexOptions.Multiline);
            // Null when no line has the key; the settings test relies on this to show an entry was
            // never written.
            return line.Success ? line.Groups[1].Value : null;
        }

        public void Dispose()
        {
            // Deletes recursively. An IOException, such as a file still open, is swallowed so
            // cleanup never fails a test; the folder is then left in the temp directory.
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
        }
    }

    // J02: one handler failing in play is switched off alone; the runtime object comes back.
    public class RuntimeTests : IDisposable
    {
        /// <summary>
        /// Owner id for the Harmony patch, so that Unpatch with this id removes only the patch
        /// these tests made.
        /// </summary>
        private const string Id = "tests.whole-plugin.runtime";
        /// <summary>
        /// Getter of GameSessionSuppliesManager.Instance, the member BreakSupplies patches.
        /// </summary>
        private static readonly MethodInfo Supplies = AccessTools.PropertyGetter(typeof(GameSessionSuppliesManager), "Instance");

        /// <summary>
        /// xUnit makes a new instance for every test, so each test starts from Host.Reset.
        /// </summary>
        public RuntimeTests() => Host.Reset();

        /// <summary>
        /// Runs after every test, even a failed one, so later tests see the supplies manager
        /// working again.
        /// </summary>
        public void Dispose() => new Harmony(Id).Unpatch(Supplies, HarmonyPatchType.All, Id);

        // The game's supplies manager breaks: every read of it throws (ShipResources.Frame reads it first).
        private static void BreakSupplies() => new Harmony(Id).Patch(Supplies, prefix: new HarmonyMethod(typeof(RuntimeTests), nameof(Broken)));

        /// <summary>
        /// Harmony prefix. It throws before the original getter can run, so every read of Instance
        /// throws while the patch is in place.
        /// </summary>
        private static bool Broken() => throw new InvalidOperationException("the supplies manager is broken");

        /// <summary>
        /// Prefix of the error lines for this handler. After it is switched off, none of these
        /// lines may appear.
        /// </summary>
        private const string Operation = "Running per-frame work (ShipResources.Frame)";

        // The periodic work still runs: a fleet change in the hub reaches FleetApi's subscribers.
        private static int ShipsChangedAfterAFleetChange(float seconds)
        {
            // The counter is captured by the lambda and read once Host.Run is over.
            int told = 0;
            Action count = () => told++;
            // ShipsChanged is a static event. The finally block removes the handler so it doesn't
            // count changes in later tests.
            FleetApi.ShipsChanged += count;
            try
            {
                // Pilgrimage takes the hub from one ship to two; callers check ShipCount is 2
                // afterwards.
                HubFleet.RequestVariant(HubVariant.FleetPilgrimage);
                Host.Run(seconds);
            }
            finally { FleetApi.ShipsChanged -= count; }
            return told;
        }

        [Fact]
        public void AHandlerThatKeepsFailingInPlayIsSwitchedOffAloneUntilPlayStartsAgain()
        {
            // Switching off applies only in play, so the failures start once the hub is entered;
            // FailuresOutsidePlayAreLoggedButNeverSwitchItOff covers the main menu.
            Host.EnterHubAsHost();
            // Host.Since(mark) later returns only the log lines written after this point.
            int mark = Host.Mark;
            BreakSupplies();
            // The expected message reports at least three digits of failures over a span of 10 to
            // 19 seconds, which 12 s of failing frames reaches.
            Host.Run(12f);
            // Assert.Single requires exactly one such line: once switched off, the handler says so
            // only once.
            string off = Assert.Single(Host.Since(mark), line => line.Contains("switched off"));
            Assert.Matches(@"^Error: ShipResources\.Frame \(per-frame work\) has failed \d{3,} times in a row, for 1\d s, so it is "
                + "switched off until the next hub or mission loads; the rest of the plugin keeps running", off);

            // 20 s are 1200 frames: a handler still failing would pass a 1000th failure and say so.
            mark = Host.Mark;
            // Exactly one ShipsChanged despite the broken getter. The periodic work outside
            // ShipResources.Frame still runs.
            Assert.Equal(1, ShipsChangedAfterAFleetChange(20f));
            Assert.Equal(2, FleetApi.ShipCount);
            // No failure line at all, which shows the switched-off handler isn't called even
            // though the getter still throws.
            Assert.DoesNotContain(Host.Since(mark), line => line.Contains(Operation));

            // Play starts again (the hub's ready room launches a mission, and the game loads it): it
            // gets another try, and is switched off again.
            mark = Host.Mark;
            // Choosing the endless quest before the launch gives the ready room a mission to
            // start.
            HubQuestManager.Instance.SelectQuest(DataTable<QuestTable>.Instance.EndlessQuest.AssetGuid);
            Host.LaunchMission();
            // Out of the hub means the mission is now the game's play.
            Assert.False(GameSessionManager.InHub);
            // Loading play again gives the handler a new try, and that is logged from the mark.
            Assert.True(Host.Logged("ShipResources.Frame (per-frame work, switched off after failing) runs again now that the game "
                + "is in play again; it is switched off again if it keeps failing.", mark));
            // The getter is still broken, so the handler fails again in the mission.
            Host.Run(11f);
            Assert.Contains(Host.Since(mark), line => line.Contains("ShipResources.Frame (per-frame work) has failed"));

            // Mended, and back for the next play.
            new Harmony(Id).Unpatch(Supplies, HarmonyPatchType.All, Id);
            // The patch is gone, so in the next hub the handler runs without failing.
            mark = Host.Mark;
            PlayAgain();
            // The re-enable line appears again because the handler was switched off again in the
            // mission.
            Assert.True(Host.Logged("ShipResources.Frame (per-frame work, switched off after failing) runs again", mark));
        }

        // Out of the hub to the main menu, and into a new hub.
        private static void PlayAgain()
        {
            // Leaving the room comes before the menu state change, so the next EnterHubAsHost
            // hosts a new room.
            PhotonHost.LeaveRoom();
            Host.Machine.ChangeState<GSMainMenu>();
            // Gives the main-menu state half a second of frames before a new hub is entered.
            Host.Run(0.5f);
            Host.EnterHubAsHost();
        }

        [Fact]
        public void FailuresOutsidePlayAreLoggedButNeverSwitchItOff()
        {
            // No hub is entered, so the broken getter fails at the main menu, outside play.
            int mark = Host.Mark;
            BreakSupplies();
            // At the main menu: 1020 failures in a row, so one of them is a 1000th (or the 1st or 10th).
            Host.Run(17f);
            // Logging is thinned; either the single-failure form or the running-count form counts.
            // At 60 fps, 17 s gives 1020 failures, which passes the 1000th.
            Assert.Contains(Host.Since(mark), line => line.StartsWith("Error: " + Operation) && (line.Contains(" failed: ") || line.Contains(" has now failed ")));
            // However many failures there are outside play, no switch-off is logged.
            Assert.DoesNotContain(Host.Since(mark), line => line.Contains("switched off"));
        }

        [Fact]
        public void ARuntimeObjectTheGameDestroysIsMadeAgainAndRunsTheWork()
        {
            GameObject before = GameObject.Find("VoidCrewFleet");
            int mark = Host.Mark;
            // Object.Destroy takes effect at the end of a frame, so a short Host.Run follows
            // before anything is checked.
            UnityEngine.Object.Destroy(before);
            Host.Run(0.5f);
            Assert.True(Host.Logged("The plugin's runtime object was destroyed by the game; recreating it.", mark));
            GameObject after = GameObject.Find("VoidCrewFleet");
            Assert.NotNull(after);
            // A different object was made, not the old one kept.
            Assert.NotSame(before, after);
            // The static Instance now points at the component on the new object.
            Assert.Same(after.GetComponent<FleetRuntime>(), FleetRuntime.Instance);
            Host.EnterHubAsHost();
            // One ShipsChanged within a second shows the new object runs the periodic work.
            Assert.Equal(1, ShipsChangedAfterAFleetChange(1f));
        }
    }

    // J43: another plug-in's questions answered from the room, and its events raised once per real change.
    public class ApiTests : HubTest
    {
        /// <summary>
        /// Expected colour of a red-team ship, checked against FleetApi.ShipColor(2) below.
        /// </summary>
        private static readonly Color Red = new Color(1f, 0.33f, 0.27f, 1f);

        /// <summary>
        /// Counts each FleetApi event for one using block; Dispose unsubscribes all three.
        /// </summary>
        private sealed class Told : IDisposable
        {
            public int Ships, Teams, Rules;
            /// <summary>
            /// The delegates are kept in fields because removing a handler needs the very delegate
            /// that was added.
            /// </summary>
            private readonly Action ships, teams, rules;

            public Told()
            {
                ships = () => Ships++;
                teams = () => Teams++;
                rules = () => Rules++;
                FleetApi.ShipsChanged += ships;
                FleetApi.TeamsChanged += teams;
                FleetApi.ShipRulesChanged += rules;
            }

            public void Dispose()
            {
                FleetApi.ShipsChanged -= ships;
                FleetApi.TeamsChanged -= teams;
                FleetApi.ShipRulesChanged -= rules;
            }
        }

        [Fact]
        public void AnswersFromTheHubsFleetBattleAndTellsOfARealChangeOnce()
        {
            // Host.From(2, …) below sends requests from actor 2.
            Host.EnterHubAsHost(2);
            HubFleet.RequestVariant(HubVariant.FleetBattle);
            // Two ships per team in a team battle gives the 4 ships asserted below.
            HubFleet.RequestShipsPerTeam(2);
            Host.From(2, Msg.CrewRequest, 0);
            Host.Run(1f);
            Assert.Equal(6, Prop("VCF_On"));
            Assert.Equal(4, FleetApi.ShipCount);
            Assert.True(FleetApi.IsTeamMatch);
            Assert.Equal("RED 1", FleetApi.ShipName(2));
            Assert.Equal(0, FleetApi.TeamOfShip(3));
            Assert.Equal(Red, FleetApi.ShipColor(2));
            Assert.Equal(0, FleetApi.TeamOf(2));
            Assert.Equal(1, FleetApi.ShipOfPlayer(2));
            Assert.False(FleetApi.CanEditShip(2, 2));
            Assert.True(FleetApi.CanEditShip(2, 3));
            Assert.Equal(TypeOf("Courier"), FleetApi.HullOfShip(2));
            Assert.Equal(TypeOf("Warden"), FleetApi.HullOfShip(3));

            using (var told = new Told())
            {
                // Revision is read first so the test can tell that the hub changed at all.
                int revision = HubFleet.Revision;
                HubFleet.RequestShipsPerTeam(1);
                Host.Run(1f);
                Assert.True(HubFleet.Revision > revision);
                // Going from two ships per team to one drops the count from 4 to 2, and
                // ShipsChanged fires once, not once per ship.
                Assert.Equal(1, told.Ships);
                Assert.Equal(2, FleetApi.ShipCount);
                // A hub change that leaves the ships as they were tells nothing.
                revision = HubFleet.Revision;
                // The revision still rises here, but no event fires: events follow changes to the
                // ships, teams or rules, not revisions.
                HubFleet.RequestMirror(false);
                Host.Run(1f);
                Assert.True(HubFleet.Revision > revision);
                Assert.Equal((1, 0, 0), (told.Ships, told.Teams, told.Rules));
            }
        }

        [Fact]
        public void TeamAndRuleChangesAreToldOnceAndTheRulesAnswerTheQueries()
        {
            Host.EnterHubAsHost(2, 3);
            HubFleet.RequestVariant(HubVariant.FleetBattle);
            Host.Run(1f);
            // With no ship rules every query gives its open answer. MaxStartAlloys at int.MaxValue
            // means no cap.
            Assert.False(FleetApi.ShipRulesActive);
            Assert.True(FleetApi.IsTierAllowed(3));
            Assert.Equal(2, FleetApi.FabricatorMaxLevel);
            Assert.Equal(int.MaxValue, FleetApi.MaxStartAlloys);
            using (var told = new Told())
            {
                try
                {
                    // A team pick by actor 3 changes the teams only, so only TeamsChanged fires.
                    Host.From(3, Msg.CrewRequest, 1);
                    Host.Run(1f);
                    Assert.Equal((0, 1, 0), (told.Ships, told.Teams, told.Rules));
                    Assert.Equal(1, FleetApi.TeamOf(3));
                    // One Change call that edits four rules raises ShipRulesChanged once.
                    ShipRules.Change(rules =>
                    {
                        rules.Tiers = "12";
                        rules.BlockedCategories.Add("hull");
                        rules.Banned.Add("Big Gun");
                        rules.MaxAlloys = 250;
                    });
                    Host.Run(1f);
                    Assert.Equal((0, 1, 1), (told.Ships, told.Teams, told.Rules));
                }
                finally { Settings.PvpShipRules.Value = ""; }
            }
            Assert.True(FleetApi.ShipRulesActive);
            // Tiers "12" allows tiers 1 and 2 and not 3. With all tiers allowed the level was 2;
            // now it is 1.
            Assert.False(FleetApi.IsTierAllowed(3));
            Assert.True(FleetApi.IsTierAllowed(2));
            Assert.Equal(1, FleetApi.FabricatorMaxLevel);
            // The category was added as "hull" and is asked for as "HULL", so category matching
            // ignores case.
            Assert.False(FleetApi.IsCategoryAllowed("HULL"));
            Assert.True(FleetApi.IsCategoryAllowed("WEAPONS"));
            // "Big Gun" is banned and "big gun" is refused, so item names also match without
            // regard to case.
            Assert.False(FleetApi.IsItemAllowed("big gun"));
            Assert.True(FleetApi.IsItemAllowed("small gun"));
            Assert.Equal(250, FleetApi.MaxStartAlloys);
        }

        [Fact]
        public void ShipsOutOfRangeAndPlayersWithoutTeamsGetTheNeutralAnswers()
        {
            // No variant is requested, so the hub's own one-ship mission applies.
            Host.EnterHubAsHost(2);
            // The hub's own mission: one ship and no teams.
            Assert.False(FleetApi.IsTeamMatch);
            Assert.Equal(1, FleetApi.ShipCount);
            Assert.Equal(-1, FleetApi.TeamOf(2));
            Assert.Equal(-1, FleetApi.TeamOfShip(1));
            Assert.True(FleetApi.CanEditShip(2, 1));
            Assert.Equal(Color.clear, FleetApi.ShipColor(1));
            // ShipCount is 1 here, yet ShipName(2) still gives a name ("SHIP 2").
            Assert.Equal("SHIP 2", FleetApi.ShipName(2));

            HubFleet.RequestVariant(HubVariant.FleetBattle);
            Host.Run(1f);
            Assert.Equal(2, FleetApi.ShipCount);
            // Ships are numbered 1 to ShipCount: index 0 and ShipCount + 1 give a null hull, and
            // TeamOfShip gives -1 for 0 and 7.
            Assert.True(FleetApi.HullOfShip(0).IsNull);
            Assert.True(FleetApi.HullOfShip(FleetApi.ShipCount + 1).IsNull);
            Assert.False(FleetApi.HullOfShip(1).IsNull);
            Assert.Equal(-1, FleetApi.TeamOfShip(7));
            Assert.Equal(-1, FleetApi.TeamOfShip(0));
            Assert.Equal(Color.clear, FleetApi.ShipColor(7));
            // Actor 2 has picked no team yet.
            Assert.Equal(-1, FleetApi.TeamOf(2));
            // In a team match a player without a team can't edit a ship, and ShipOfPlayer gives 0.
            Assert.False(FleetApi.CanEditShip(2, 1));
            Assert.Equal(0, FleetApi.ShipOfPlayer(2));
        }

        [Fact]
        public void AThrowingSubscriberIsLoggedAndTheOthersAreStillTold()
        {
            Host.EnterHubAsHost();
            int told = 0;
            Action throws = () => throw new InvalidOperationException("a broken listener");
            Action counts = () => told++;
            // The throwing handler is added first, so the counter runs after it has thrown.
            FleetApi.ShipsChanged += throws;
            FleetApi.ShipsChanged += counts;
            try
            {
                int mark = Host.Mark;
                HubFleet.RequestVariant(HubVariant.FleetPilgrimage);
                Host.Run(1f);
                // The counter is still told exactly once, so one failing subscriber doesn't stop
                // the rest.
                Assert.Equal(1, told);
                Assert.Equal(2, FleetApi.ShipCount);
                // The logged line gives the exception's type and message.
                Assert.True(Host.Logged("Telling another plugin that the ships changed failed: System.InvalidOperationException: a broken listener", mark));
            }
            finally
            {
                FleetApi.ShipsChanged -= throws;
                FleetApi.ShipsChanged -= counts;
            }
        }
    }

    // J45: the settings file.
    public class SettingsFileTests
    {
        /// <summary>
        /// Host.Start binds the settings in this test run. The file checks below use the example
        /// program on a GameFolder.
        /// </summary>
        public SettingsFileTests() => Host.Start();

        // Section, key and the default the file shows, for every entry bound at start.
        private static readonly string[][] Entries =
        {
            new[] { "General", "Enabled", "true" }, new[] { "Lobby", "MaxPlayers", "24" }, new[] { "Lobby", "PlayerId", "" },
            new[] { "Lobby", "Ships", "1" }, new[] { "Two ships", "ShipSpacing", "160" }, new[] { "Fleet Pilgrimage", "EnemyMultiplier", "1.6" },
            new[] { "PvP", "StartDistance", "3600" }, new[] { "PvP", "HullMultiplier", "4" }, new[] { "PvP", "ShipsPerTeam", "1" },
            new[] { "PvP", "ShipTypes", "" }, new[] { "PvP", "Arena", "auto" }, new[] { "PvP", "HackTerminalCost", "10" },
            new[] { "PvP", "ShipRules", "" }, new[] { "Crew list", "PlayersKey", "<Keyboard>/leftBracket" },
            new[] { "Crew list", "RedTeamKey", "<Keyboard>/rightBracket" }, new[] { "Diagnostics", "VerboseLogging", "false" },
            new[] { "Diagnostics", "AutoTest", "Off" }, new[] { "Diagnostics", "Profile", "false" },
        };

        [Fact]
        public void EveryEntryIsWrittenWithItsDefaultAndAnEditedFileIsWhatThePluginUses()
        {
            // No settings file is given, so every entry must appear with its default.
            using var game = new GameFolder();
            string first = game.Start();
            // Carriage returns are removed so the \n-based patterns also work on a file with CRLF
            // line ends.
            string text = File.ReadAllText(game.SettingsFile).Replace("\r", "");
            foreach (string[] entry in Entries)
            {
                // [Section] ... "## description", "# Setting type", "# Default value: x", (acceptable values), "Key = x".
                string section = text.Substring(text.IndexOf("[" + entry[0] + "]\n", StringComparison.Ordinal));
                // If a section header is missing, IndexOf returns -1 and Substring throws, which
                // fails the test. An empty default such as PlayerId must appear as "PlayerId = "
                // with nothing after.
                Assert.Matches(new Regex(@"\n## [^\n]+\n# Setting type: \w+\n# Default value: " + Regex.Escape(entry[2])
                    + @"\n(# [^\n]*\n)*" + Regex.Escape(entry[1]) + " = " + Regex.Escape(entry[2]) + "\n"), section);
            }
            // AutoTestJump belongs to the self-test and isn't written while AutoTest is Off.
            Assert.Null(game.Value("AutoTestJump"));
            Assert.DoesNotContain("[verbose]", first);

            // Edited in the file (two values out of range), then the game starts again.
            File.WriteAllText(game.SettingsFile, text.Replace("VerboseLogging = false", "VerboseLogging = true")
                .Replace("MaxPlayers = 24", "MaxPlayers = 60").Replace("ShipSpacing = 160", "ShipSpacing = 50"));
            // MaxPlayers 60 is above the range and comes back as 48; ShipSpacing 50 is below it
            // and comes back as 90. Both are written back into the file.
            string second = game.Start();
            // With verbose logging on, the patch line reports the clamped 48 rather than 60.
            Assert.Matches(@"\[verbose\] Patched \S+ \(48-player rooms, PlayerCap\.\w+\)\.", second);
            Assert.Equal("true", game.Value("VerboseLogging"));
            Assert.Equal("48", game.Value("MaxPlayers"));
            Assert.Equal("90", game.Value("ShipSpacing"));
        }
    }

    // J46: the self-test.
    public class AutoTestTests
    {
        /// <summary>
        /// Each test starts from Host.Reset, at the main menu.
        /// </summary>
        public AutoTestTests() => Host.Reset();

        [Fact]
        public void FromTheMainMenuItHostsItsTestRoomAndLogsEachStepAndItsVerdict()
        {
            // In a room at the main menu it waits (its first look is at once, its first line at 15 s of game time at the latest).
            Host.HostRoom();
            int mark = Host.Mark;
            // The self-test plans its own ship count, so Ships is saved here and restored in
            // finally.
            int ships = Settings.Ships.Value;
            Settings.AutoTest.Value = AutoTestMode.TwoShips;
            try
            {
                // It says so every 15 s.
                Host.Run(16f);
                // 16 s passes the 15-second mark, so at least one waiting line has been written
                // while a room is open.
                Assert.True(Host.Logged("[autotest] Waiting for the main menu: state GSMainMenu, Photon Joined, in a room True.", mark));
                Assert.False(Host.Logged("[autotest] Hosting", mark));

                // Only outside a room does the self-test host its own room.
                PhotonHost.LeaveRoom();
                Host.Run(0.5f);
                Assert.True(Host.Logged("[autotest] Hosting a private test room.", mark));
                Room room = PhotonNetwork.CurrentRoom;
                Assert.NotNull(room);
                Assert.True(PhotonNetwork.IsMasterClient);
                // The test room allows one player, is private, and puts the host straight into the
                // hub.
                Assert.Equal(1, room.MaxPlayers);
                Assert.True(GameSessionManager.InHub);

                // Its steps run on game time; it ends with a verdict (at most 300 s).
                for (int i = 0; i < 30 && !Host.Logged("[autotest] Done", mark); i++) Host.Run(10f);
                string[] steps = Host.Since(mark).Where(line => line.Contains("[autotest] ")).ToArray();
                string[] expected =
                {
                    "[autotest] Hosting", "[autotest] WaitHub", "[autotest] Starting a mission: TwoShips, 2 ships.", "[autotest] Starting",
                    "[autotest] Local pick 1, check: ok.", "[autotest] Crews locked: True,", "[autotest] Planned: Coop, 2 ships: SHIP 1 = ",
                    "[autotest] Done",
                };
                // Each step is searched for after the previous one, so the steps must appear in
                // this order.
                int at = -1;
                foreach (string step in expected)
                {
                    // A step's own line ends with its name; a report line holds the text.
                    at = Array.FindIndex(steps, at + 1, line => char.IsLetter(step[step.Length - 1]) ? line.EndsWith(step) : line.Contains(step));
                    Assert.True(at >= 0, step + " is missing:\n" + string.Join("\n", steps));
                }
                // Either verdict passes; the test checks that a verdict is given, not which one.
                Assert.Contains(steps, line => line.Contains("[autotest] FAILED: ") || line.Contains("[autotest] DONE."));
                // Default settings give no loadout entries, so nothing about them may be logged.
                Assert.DoesNotContain(steps, line => line.Contains("AutoTestLoadouts"));

                string folder = Path.Combine(Paths.BepInExRootPath, "fleet-autotest");
                foreach (string shot in new[] { "01-hub-crew-list.png", "02-hub-team-lists.png", "03-player-list.png", "06-hub.png" })
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(folder, shot)).Take(4).ToArray());
            }
            finally
            {
                Settings.AutoTest.Value = AutoTestMode.Off;
                Settings.Ships.Value = ships;
            }
        }

        [Fact]
        public void WrongLoadoutsAndShipNumbersAreNamedOrDroppedAndTheTestGoesOn()
        {
            // Written before the start: one loadout entry that isn't a GUID, and a destroy list
            // with 0, 9, a non-number and 3.
            using var game = new GameFolder("[Diagnostics]\nAutoTest = TwoShips\nAutoTestLoadouts = zzz\nAutoTestDestroy = 0, 9, x, 3\n");
            // The example program keeps the game at its main menu for 100 s, which leaves time for
            // the self-test to run.
            string output = game.Start("100");
            Assert.Contains("[autotest] Hosting a private test room.", output);
            Assert.Contains("[autotest] AutoTestLoadouts entry 2 is not a loadout GUID: zzz", output);
            Assert.Contains("[autotest] Planned: Coop, 2 ships: ", output);
            // No loadout was accepted, so none can be reported as not taken.
            Assert.DoesNotContain("loadout was not taken", output);
            // Of the ships to destroy only 1-6 are kept; the plan has no ship 3.
            Assert.Contains("[autotest] Ship 3 isn't there to destroy.", output);
            // The report after the destroy step is still written even though nothing was
            // destroyed.
            Assert.Contains("[autotest] ---- report (after destroying ship 3) ----", output);
            Assert.DoesNotContain("[autotest] Destroying ship", output);
            // The self-test's own entries are written once it isn't Off.
            Assert.Equal("zzz", game.Value("AutoTestLoadouts"));
            Assert.Equal("true", game.Value("AutoTestJump"));
            Assert.Equal("2", game.Value("AutoTestShips"));
        }
    }

    // J47: the profiler and verbose logging.
    public class ProfilerTests
    {
        /// <summary>
        /// Each test starts from Host.Reset.
        /// </summary>
        public ProfilerTests() => Host.Reset();

        [Fact]
        public void WithProfileOnItTimesThePluginAndLogsTheCostliestEvery10Seconds()
        {
            using var game = new GameFolder("[Diagnostics]\nProfile = true\n");
            // 12 s at the main menu spans at least one 10-second report.
            string output = game.Start("12");
            // Every hook is timed, and the timer's own cost was measured on a timed call.
            Match on = Regex.Match(output, @"Profiler on: timing [1-9]\d* patch methods and every periodic handler; the timer's own cost of ([\d.]+) µs");
            Assert.True(on.Success, output);
            // Parsed with the invariant culture because the log writes "." as its decimal mark.
            Assert.True(double.Parse(on.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 0);
            Assert.DoesNotContain("Profiler: can't time", output);
            Assert.DoesNotContain("couldn't measure", output);
            // The expected report shows 60 fps with a worst frame of 17 ms, which is 1000/60 ≈
            // 16.7 ms rounded.
            Match report = Regex.Match(output, @"Profiler, last 10 s: 60 fps \(worst frame 17 ms\), \d+ garbage collections\. Fleet code: [\d.]+ ms per second, "
                + @"[\d.]+ ms per frame, [\d.]+ KB allocated per second\. Mission, 0 ships, 0 players\.\r?\n((  [^\n]+\n)+)");
            Assert.True(report.Success, output);
            string[] rows = report.Groups[1].Value.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // At least two and at most 25 rows follow the report line.
            Assert.InRange(rows.Length, 2, 25);
            Assert.All(rows, row => Assert.Matches(@"^  [\d.]+ ms/s  \d+ calls/s  max [\d.]+ ms  [\d.]+ KB/s  \w+\.\w+", row));
            // Accepts the row with or without a trailing \r, since the output may use CRLF line
            // ends.
            Assert.Contains(rows, row => row.EndsWith("  FleetApi.Tick") || row.EndsWith("  FleetApi.Tick\r"));
            // Profiling doesn't switch verbose logging on.
            Assert.DoesNotContain("[verbose]", output);
        }

        [Fact]
        public void WithProfileOffNothingIsTimed()
        {
            // The in-process host starts with the default settings, where Profile is false.
            Assert.False(Settings.Profile.Value);
            Assert.False(FleetProfiler.On);
            // Since(0) covers everything logged since the host started.
            Assert.DoesNotContain(Host.Since(0), line => line.Contains("Profiler"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void VerboseLoggingAddsTheVerboseLines(bool verbose)
        {
            Host.EnterHubAsHost();
            // The same mission launch is checked once with verbose logging on and once with it
            // off; finally turns it off again for later tests.
            Settings.VerboseLogging.Value = verbose;
            try
            {
                int mark = Host.Mark;
                HubQuestManager.Instance.SelectQuest(DataTable<QuestTable>.Instance.EndlessQuest.AssetGuid);
                Host.LaunchMission();
                // The verbose line appears exactly when the setting is on.
                Assert.Equal(verbose, Host.Logged("Info: [verbose] This mission gives progression as usual.", mark));
            }
            finally { Settings.VerboseLogging.Value = false; }
        }
    }
}
