/*
 * Runs the game through one scripted session as a state machine that moves forward on each Tick.
 * Run reads _step and then does one of three things: it waits, it checks a time limit, or it
 * starts a coroutine on FleetRuntime and moves to a new step. Each coroutine sets the shared
 * _sequenceDone flag when it finishes. The matching step polls that flag against its own timeout
 * and then chains on: Report, then Tour, Fists or Respawning, then Cruisers, Deconstructing,
 * Destroying, then Returning or Jumping, then Done. Report and Screenshot are used at every stage,
 * so the log and the numbered PNGs record the whole run in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CG;
using CG.Client.Player.Input;
using CG.Client.Player.Interactions.Build;
using BepInEx;
using CG.Game;
using CG.Game.Player;
using CG.Game.Player.Interactions;
using CG.Game.Scenarios.Actions;
using CG.Game.SpaceObjects.Controllers;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using CG.Objects;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Ship.Object;
using CG.Space;
using Cinemachine;
using Gameplay.Atmosphere;
using Gameplay.Chat;
using Gameplay.CompositeWeapons;
using Gameplay.Hub;
using Gameplay.NPC.AI;
using Gameplay.Quests;
using Gameplay.Ship;
using Gameplay.Ship.VoidJump;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Character.Abilities;
using Photon.Pun;
using Photon.Realtime;
using PlatformAbstractionLayer;
using ResourceAssets;
using UI.MainHUD;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    // End-to-end test driver, entirely behind the AutoTest setting: hosts a
    // private room, starts a mission and runs the tests switched on in the
    // settings. Watch the log; screenshots land in BepInEx/fleet-autotest/.
    internal static class AutoTest
    {
        /// <summary>
        /// The declaration order matters: Run compares steps with _done &lt; Step.Tour and _done
        /// &lt; Step.Fists. Because Tour comes before Fists, setting _done to Tour still lets the
        /// fist test run, and setting it to Fists rules out both.
        /// </summary>
        private enum Step
        {
            WaitMenu,
            Hosting,
            WaitHub,
            Starting,
            WaitMission,
            Report,
            Tour,
            Fists,
            Respawning,
            Cruisers,
            Deconstructing,
            Destroying,
            Returning,
            Jumping,
            Done,
        }

        /// <summary>
        /// The stage that Run acts on. Once it is Done, Tick returns at once and the test never
        /// runs again in this session.
        /// </summary>
        private static Step _step = Step.WaitMenu;
        /// <summary>
        /// This is in unscaled time, so a paused or slowed game doesn't stretch the timeouts. It
        /// stays 0 until the first Go, so during WaitMenu Since counts from startup.
        /// </summary>
        private static float _stepStarted;
        /// <summary>
        /// One throttle timestamp shared by three steps: WaitMenu logs every 15 s, Report every 5
        /// s, and Jumping every 3 s or 10 s. Each of those steps overwrites it.
        /// </summary>
        private static float _lastReport;
        /// <summary>
        /// This is never reset. Once a test returns to Report, the counter is already at or past
        /// its limit, so the next report, 5 s later, moves straight on to the next test. The
        /// per-report extras at counts 0, 1 and 2 don't fire again.
        /// </summary>
        private static int _reports;
        /// <summary>
        /// Counts every screenshot taken so far and numbers the file names. The Jumping step checks
        /// this total, not a count of jump shots alone.
        /// </summary>
        private static int _shots;
        /// <summary>
        /// Index into DestroyList of the next ship to kill. It also tells the Destroying step
        /// whether a kill has happened that it should now report.
        /// </summary>
        private static int _destroyed;
        /// <summary>
        /// One flag for every coroutine. Each start clears it and each coroutine sets it at its
        /// end, so only one sequence can be tracked at a time.
        /// </summary>
        private static bool _sequenceDone;
        /// <summary>
        /// -1 means the PvP team screen hasn't been seen yet. After the teams are confirmed it is
        /// set to float.MaxValue, which makes the elapsed time negative so PickTeams does nothing
        /// more.
        /// </summary>
        private static float _teamScreenSeen = -1f;
        private static bool _teamJoined;
        /// <summary>
        /// The furthest of Tour and Fists already started, which keeps each of those tests to a
        /// single run even though Run comes back to Report after each one.
        /// </summary>
        private static Step _done = Step.WaitMenu;
        /// <summary>
        /// Chosen in StartJump. It sets both the report interval and the end condition of the
        /// Jumping step.
        /// </summary>
        private static bool _leverJump;
        /// <summary>
        /// Makes sure the hub crew-list preview starts only once. After that, WaitHub only waits
        /// for it to finish or for its own time limit.
        /// </summary>
        private static bool _hubPreviewStarted;
        private static Coroutine _deconstructRun;

        // The Fleet Battle cruiser spawner's profile and its tag.
        private const string CruiserProfile = "617c51d5b70105d46956fb25c40603f4";
        private const string CruiserTag = "1424f8c92ce67d142b620e2203ae8a11";

        /// <summary>
        /// Seconds since the current step began. Every timeout in Run is measured with this.
        /// </summary>
        private static float Since => Time.unscaledTime - _stepStarted;

        /// <summary>
        /// Also restarts the step timer. Calling it with the step that is already current, as the
        /// Destroying step does, restarts that step's wait.
        /// </summary>
        private static void Go(Step step)
        {
            _step = step;
            _stepStarted = Time.unscaledTime;
            Log.Info("[autotest] " + step);
        }

        /// <summary>
        /// Each call does at most one step's worth of work. The test does nothing if the setting is
        /// missing or Off.
        /// </summary>
        public static void Tick()
        {
            if (Settings.AutoTest == null || Settings.AutoTest.Value == AutoTestMode.Off || _step == Step.Done) return;
            try
            {
                Run();
            }
            catch (Exception e)
            {
                // The step is left as it is, so a step that throws is tried again on the next Tick
                // and may log a failure each time.
                Log.Failure("[autotest] step " + _step, e);
            }
        }

        /// <summary>
        /// Returns the type name of the game state machine's current state, or an empty string when
        /// there is none. Run compares this name against state names as plain strings.
        /// </summary>
        private static string StateName()
        {
            GameStateMachine machine = ToolClasses.Singleton<GameStateMachine>.Instance;
            return machine != null && machine.CurrentState != null ? machine.CurrentState.GetType().Name : "";
        }

        private static void Run()
        {
            switch (_step)
            {
                // Logs progress every 15 s while it waits for the conditions below.
                case Step.WaitMenu:
                    if (Time.unscaledTime - _lastReport >= 15f)
                    {
                        _lastReport = Time.unscaledTime;
                        Log.Info("[autotest] Waiting for the main menu: state " + StateName() +
                                 ", Photon " + PhotonNetwork.NetworkClientState + ", in a room " + PhotonNetwork.InRoom + ".");
                    }

                    // Hosting needs four things at once: the main menu state, a ready Photon
                    // connection, no room yet, and at least 3 s in this step. Before any Go, that
                    // last condition means 3 s of game time since startup.
                    if (StateName() == "GSMainMenu" && PhotonNetwork.IsConnectedAndReady && !PhotonNetwork.InRoom && Since >= 3f)
                    {
                        Host();
                        Go(Step.Hosting);
                    }
                    break;

                // Moves on only when the room, the hub session and the hub quest manager all
                // exist. If they don't within 90 s, the whole test fails.
                case Step.Hosting:
                    if (PhotonNetwork.InRoom && GameSessionManager.InHub && HubQuestManager.Instance != null)
                        Go(Step.WaitHub);
                    else if (Since > 90f) Fail("the hub never loaded");
                    break;

                // Waits 8 s in the hub, then starts the crew-list preview coroutine. Once that
                // reports done, or once 40 s have passed since WaitHub began, it starts the
                // mission. That leaves the preview about 32 s.
                case Step.WaitHub:
                    if (Since >= 8f)
                    {
                        if (!_hubPreviewStarted)
                        {
                            _hubPreviewStarted = true;
                            _sequenceDone = false;
                            FleetRuntime.Instance.StartCoroutine(HubCrewListSequence());
                        }
                        else if (_sequenceDone || Since >= 40f)
                        {
                            StartMission();
                            Go(Step.Starting);
                        }
                    }
                    break;

                // In a PvP start, the team screen can hold the mission back. While it shows,
                // PickTeams is called on every tick. The mission counts as started only outside
                // the hub, in GSIngame, with a local character.
                case Step.Starting:
                    if (!GameSessionManager.InHub && StateName() == "GSIngame" && LocalPlayer.Instance != null)
                    {
                        Go(Step.WaitMission);
                    }
                    else if (PvpTeams.Choosing && PvpTeamScreen.Visible)
                    {
                        PickTeams();
                    }
                    else if (Since > 180f) Fail("the mission never started");
                    break;

                // Gives the mission 10 s to settle before the first report.
                case Step.WaitMission:
                    if (Since >= 10f) Go(Step.Report);
                    break;

                // Writes one report every 5 s. Report 0 fills the crew list with test data, report
                // 1 is saved as the crew-list screenshot, and report 2 clears the data again.
                case Step.Report:
                    if (Time.unscaledTime - _lastReport >= 5f)
                    {
                        _lastReport = Time.unscaledTime;
                        Report("mission");
                        if (_reports == 0) CrewListPreview(true);
                        if (_reports == 2) CrewListPreview(false);
                        Screenshot(_reports == 1 ? "crew-list" : "mission");
                        // The hack test runs once, on the first PvP report only.
                        if (FleetSession.IsPvP && _reports == 0) StartHackTest();
                        // The limit is 10 reports in PvP, about 50 s, and 3 otherwise, about 15 s.
                        // After the limit, the chain goes to the first test that is enabled and
                        // hasn't run yet.
                        if (++_reports >= (FleetSession.IsPvP ? 10 : 3))
                        {
                            // Before respawning: the camera tour, then the fist test,
                            // each once.
                            if (Settings.AutoTestTour.Value && FleetSession.IsPvP && _done < Step.Tour)
                            {
                                _done = Step.Tour;
                                Go(Step.Tour);
                                _sequenceDone = false;
                                FleetRuntime.Instance.StartCoroutine(TourSequence());
                            }
                            else if (Settings.AutoTestFists.Value && FleetSession.IsPvP && _done < Step.Fists)
                            {
                                _done = Step.Fists;
                                Go(Step.Fists);
                                _sequenceDone = false;
                                FleetRuntime.Instance.StartCoroutine(FistSequence());
                            }
                            else if (Settings.AutoTestRespawn.Value)
                            {
                                Go(Step.Respawning);
                                _sequenceDone = false;
                                FleetRuntime.Instance.StartCoroutine(RespawnSequence());
                            }
                            else AfterRespawn();
                        }
                    }
                    break;

                // The tour gets 300 s. After it, Run returns to Report, which goes on to the next
                // test at the following report.
                case Step.Tour:
                    if (_sequenceDone || Since >= 300f)
                    {
                        if (!_sequenceDone) Log.Warn("[autotest] The camera tour didn't finish in 300 s.");
                        Go(Step.Report);
                    }
                    break;

                case Step.Fists:
                    if (_sequenceDone || Since >= 60f)
                    {
                        if (!_sequenceDone) Log.Warn("[autotest] The fist test didn't finish in 60 s.");
                        Go(Step.Report);
                    }
                    break;

                // When the respawn test ends, whether finished or timed out, the chain goes to
                // AfterRespawn, which picks the cruiser or deconstruct tests.
                case Step.Respawning:
                    if (_sequenceDone || Since >= 90f)
                    {
                        if (!_sequenceDone) Log.Warn("[autotest] The respawn test didn't finish in 90 s.");
                        AfterRespawn();
                    }
                    break;

                // On a timeout the coroutine may still be running. Its later write to
                // _sequenceDone then lands in whatever step is current.
                case Step.Cruisers:
                    if (_sequenceDone || Since >= 240f)
                    {
                        if (!_sequenceDone) Log.Warn("[autotest] The cruiser test didn't finish in 240 s.");
                        AfterCruisers();
                    }
                    break;

                case Step.Deconstructing:
                    if (_sequenceDone || Since >= 240f)
                    {
                        if (!_sequenceDone)
                        {
                            Log.Warn("[autotest] The deconstruct test didn't finish in 240 s.");
                            if (_deconstructRun != null) FleetRuntime.Instance.StopCoroutine(_deconstructRun);
                        }
                        Go(Step.Destroying);
                    }
                    break;

                // Waits 20 s between kills. Example with AutoTestDestroy "2,3": at 20 s it kills
                // ship 2 and restarts the step. At 40 s it reports "after destroying ship 2" and
                // kills ship 3. At 60 s it reports on ship 3 and moves on.
                case Step.Destroying:
                    if (Since >= 20f)
                    {
                        // On the first entry _destroyed is 0, so there is no kill to report yet.
                        if (_destroyed > 0)
                        {
                            Report("after destroying ship " + DestroyList()[_destroyed - 1]);
                            Screenshot("destroyed");
                        }

                        // Kills stop when the list runs out or the game is over. With no
                        // ClientGame at all, the kill is still tried.
                        if (_destroyed < DestroyList().Length && (ClientGame.Current == null || ClientGame.Current.GameState != ClientGameState.GameOver))
                        {
                            DestroyShip(DestroyList()[_destroyed++]);
                            Go(Step.Destroying);
                        }
                        else if (Settings.AutoTestReturn.Value && ClientGame.Current != null && ClientGame.Current.GameState != ClientGameState.GameOver)
                        {
                            Go(Step.Returning);
                            _sequenceDone = false;
                            FleetRuntime.Instance.StartCoroutine(ReturnSequence());
                        }
                        else if (Settings.AutoTestJump.Value && FleetSession.Mode == FleetMode.Coop && FleetShips.Active)
                        {
                            StartJump();
                        }
                        else Finish();
                    }
                    break;

                // ReturnSequence sets _sequenceDone only after landing in the hub and waiting 10 s
                // more. A timeout outside the hub is therefore reported as a failure, not a finish.
                case Step.Returning:
                    if (_sequenceDone || Since >= 180f)
                    {
                        if (!_sequenceDone && !GameSessionManager.InHub) Fail("never got back to the hub after RETURN TO HUB");
                        else Finish();
                    }
                    break;

                // The end condition is checked only inside the report throttle, so finishing can
                // lag by up to one interval. A debug jump ends 75 s after it starts. A lever jump
                // ends when its sequence is done, or after 240 s.
                case Step.Jumping:
                    if (Time.unscaledTime - _lastReport >= (_leverJump ? 10f : 3f))
                    {
                        _lastReport = Time.unscaledTime;
                        Report("jump");
                        // This caps the jump screenshots at the point where the run's total
                        // reaches 12 shots.
                        if (_shots < 12) Screenshot("jump");
                        if (_leverJump ? (_sequenceDone || Since > 240f) : Since > 75f)
                        {
                            if (_leverJump && !_sequenceDone) Log.Warn("[autotest] The lever jump didn't finish in 240 s.");
                            Finish();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Each Then runs after the one before it resolves, so the room exists before it is limited
        /// to one player and renamed. The lobby data load and the change to GSLoadingGame come
        /// last. Any rejection along the chain goes to Catch, which ends the test.
        /// </summary>
        private static void Host()
        {
            Log.Info("[autotest] Hosting a private test room.");
            ToolClasses.PunSingleton<PhotonService>.I.CreateRoom(false, false)
                .Then(() => { PAL.Matchmaking.CreateLobby(false); })
                .Then(() => { ToolClasses.PunSingleton<PhotonService>.I.SetCurrentRoomPlayerLimit(1); })
                .Then(() => { ToolClasses.PunSingleton<PhotonService>.I.SetCurrentRoomName("Fleet autotest"); })
                .Then(() =>
                {
                    GameSessionManager.Instance.SetNextGameSession(GameSessionLoadPromise.LoadLobbyData());
                    ToolClasses.Singleton<GameStateMachine>.Instance.ChangeState<GSLoadingGame>();
                })
                .Catch(e => Fail("hosting failed: " + e.Message));
        }

        /// <summary>
        /// Clamps the setting to 1 to 3. For example, 5 gives 3 and 0 gives 1.
        /// </summary>
        private static int TestShips => Mathf.Clamp(Settings.AutoTestShips.Value, 1, 3);

        /// <summary>
        /// Picks the hub variant for Fleet Pilgrimage or PvP, or the endless quest otherwise.
        /// StartSoon then sets the ships and launches the mission a few seconds later.
        /// </summary>
        private static void StartMission()
        {
            AutoTestMode mode = Settings.AutoTest.Value;
            Log.Info("[autotest] Starting a mission: " + mode + ", " + TestShips + (mode == AutoTestMode.PvP ? " ships per team." : " ships."));
            if (mode == AutoTestMode.FleetPilgrimage) HubFleet.RequestVariant(HubVariant.FleetPilgrimage);
            else if (mode == AutoTestMode.PvP) HubFleet.RequestVariant(HubVariant.FleetBattle);
            else HubQuestManager.Instance.SelectQuest(DataTable<QuestTable>.Instance.EndlessQuest.AssetGuid);
            FleetRuntime.Instance.StartCoroutine(StartSoon(mode));
        }

        // AutoTestLoadouts, comma-separated loadout GUIDs in crew order: [ship 2, ship 3].
        private static GUIDUnion[] LoadoutChoices()
        {
            // Index 0 of the result is ship 2 and index 1 is ship 3.
            string raw = (Settings.AutoTestLoadouts.Value ?? "").Trim();
            // An empty setting gives an empty array instead of one blank entry.
            string[] parts = raw.Length == 0 ? new string[0] : raw.Split(',');
            GUIDUnion[] result = new GUIDUnion[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                // Blank or unparsable entries keep the array's default value at that index, so the
                // positions of later entries are kept. For example, "A,,B" gives three entries
                // with the middle one left default.
                if (part.Length == 0) continue;
                try { result[i] = new GUIDUnion(part); }
                catch { Log.Warn("[autotest] AutoTestLoadouts entry " + (i + 2) + " is not a loadout GUID: " + part); }
            }
            return result;
        }

        // AutoTestDestroy, comma-separated crew numbers, in kill order.
        private static int[] DestroyList()
        {
            // Keeps the order and any duplicates, turns non-numbers into 0 and keeps only 1 to 6.
            // For example, "3, x, 1, 9, 3" gives [3, 1, 3]. The setting is read again on every
            // call.
            return (Settings.AutoTestDestroy.Value ?? "").Split(',')
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .Select(t => int.TryParse(t, out int n) ? n : 0)
                .Where(n => n >= 1 && n <= 6)
                .ToArray();
        }

        // Asks for the configured loadouts of the second and later ships, through
        // the same HubFleet.RequestLoadout path a lobby picker uses.
        private static void ChooseLoadouts()
        {
            // Entry i goes to crew i + 1, so the first ship, crew 0, is never changed here.
            GUIDUnion[] choices = LoadoutChoices();
            for (int i = 0; i < choices.Length; i++)
            {
                if (choices[i].IsNull) continue;
                int crew = i + 1;
                // A request is sent only when the current choice differs, so calling this twice,
                // as StartSoon does, is harmless once the choice has been taken.
                if (HubFleet.ChosenLoadout(crew) != choices[i]) HubFleet.RequestLoadout(crew, choices[i]);
            }
        }

        private static IEnumerator StartSoon(AutoTestMode mode)
        {
            // The 1.5 s pauses give the hub time to apply each request before the next one relies
            // on it.
            yield return new WaitForSeconds(1.5f);
            // Ships per side for PvP, in the whole crew for the Fleet missions.
            if (mode == AutoTestMode.PvP) HubFleet.RequestShipsPerTeam(TestShips);
            else HubFleet.RequestShipCount(Mathf.Max(2, TestShips));
            yield return new WaitForSeconds(1.5f);
            ChooseLoadouts();
            yield return new WaitForSeconds(1.5f);
            ChooseLoadouts();
            yield return new WaitForSeconds(1.5f);
            // After two requests, any loadout that still differs is logged as not taken. The
            // mission starts anyway.
            GUIDUnion[] chosen = LoadoutChoices();
            for (int i = 0; i < chosen.Length; i++)
                if (!chosen[i].IsNull && HubFleet.ChosenLoadout(i + 1) != chosen[i])
                    Log.Warn("[autotest] Ship " + (i + 2) + "'s loadout was not taken: " + chosen[i].AsHex() + ".");
            HubQuestManager hub = HubQuestManager.Instance;
            // StartMission selected the quest before this coroutine began. If no quest ended up
            // selected, the test stops here.
            if (hub == null || hub.SelectedQuest == null)
            {
                Fail("no mission is selected");
                yield break;
            }

            // In PvP the local player joins team 0 and the teams are force-confirmed. Then the hub
            // state is logged: the locks, the local team and slot, and which ships the player may
            // edit.
            if (mode == AutoTestMode.PvP)
            {
                Log.Info("[autotest] Hub lobby showing: " + PvpTeamScreen.Visible
                         + ", picking: " + PvpTeams.HubChoosing
                         + ", ships " + HubFleet.PlannedShips + ", check: " + (PvpTeams.CheckTeams() ?? "ok") + ".");
                Screenshot("hub-teams");
                PvpTeams.Join(0);
                yield return new WaitForSeconds(1.5f);
                Screenshot("hub-teams-picked");
                PvpTeams.ForceConfirm();
                yield return new WaitForSeconds(1.5f);
                Log.Info("[autotest] Hub teams locked: " + PvpTeams.Locked
                         + ", local team " + FleetShips.TeamOfActor(FleetShips.LocalActor)
                         + ", ship " + (FleetShips.CrewSlot(FleetShips.LocalActor) + 1)
                         + ", can edit ships " + string.Join(",", Enumerable.Range(1, HubFleet.PlannedShips)
                             .Select(n => n + ":" + FleetApi.CanEditShip(FleetShips.LocalActor, n)).ToArray()) + ".");
            }
            else if (HubFleet.PlannedShips > 1)
            {
                // The setting is 1-based and clamped to the planned ships. For example, 5 with 3
                // planned ships gives index 2, the third ship.
                int ship = Mathf.Clamp(Settings.AutoTestCrewShip.Value, 1, HubFleet.PlannedShips) - 1;
                Log.Info("[autotest] Crews screen showing: " + PvpTeamScreen.Visible
                         + ", picking: " + PvpTeams.HubChoosing
                         + ", check: " + (PvpTeams.CheckPicks() ?? "ok") + ".");
                Screenshot("hub-crews");
                PvpTeams.Join(ship);
                yield return new WaitForSeconds(1.5f);
                Screenshot("hub-crews-picked");
                Log.Info("[autotest] Local pick " + (FleetShips.CrewSlot(FleetShips.LocalActor) + 1) + ", check: " + (PvpTeams.CheckPicks() ?? "ok") + ".");
                PvpTeams.Confirm();
                yield return new WaitForSeconds(1.5f);
                Log.Info("[autotest] Crews locked: " + PvpTeams.Locked + ", screen showing " + PvpTeamScreen.Visible + ".");
            }

            Screenshot("hub");
            yield return new WaitForSeconds(0.5f);
            // Builds one entry per planned ship, "label = description", with the forced type added
            // when one is set.
            StringBuilder planned = new StringBuilder();
            for (int i = 0; i < HubFleet.PlannedShips; i++)
                planned.Append(i == 0 ? "" : "; ").Append(HubFleet.ShipLabel(i)).Append(" = ").Append(HubFleet.ShipDescription(i))
                    .Append(HubFleet.ForcedType(i).IsNull ? "" : " (type " + FleetSlots.TypeName(HubFleet.ForcedType(i), "SHIP TYPE") + ")");
            Log.Info("[autotest] Planned: " + HubFleet.PlannedMode + ", " + HubFleet.PlannedShips + " ships: " + planned + ".");
            // Launches the mission. The Starting step then waits for it to load.
            hub.StartQuest(hub.SelectedQuest, HubQuestManager.SessionStartType.LoadIntoMission, hub.QuestSeed, hub.ChallengeSeed);
        }

        private static void DestroyShip(int number)
        {
            // The number is 1-based, like the AutoTestDestroy setting, and is turned into a
            // 0-based slot here.
            PlayerControlledShip ship = FleetShips.BySlot(number - 1);
            // Only the master client kills a ship. On other clients every kill is logged as
            // missing.
            if (ship == null || !PhotonNetwork.IsMasterClient)
            {
                Log.Warn("[autotest] Ship " + number + " isn't there to destroy.");
                return;
            }

            Log.Info("[autotest] Destroying " + FleetShips.Describe(ship) + ".");
            ship.Kill();
        }

        /// <summary>
        /// Called on every tick while the team screen shows. The first call only records the time.
        /// After 3 s it takes a screenshot and joins team 0. After 6 s the host takes a second
        /// screenshot and force-confirms. Other clients join but never confirm.
        /// </summary>
        private static void PickTeams()
        {
            if (_teamScreenSeen < 0f)
            {
                _teamScreenSeen = Time.unscaledTime;
                Log.Info("[autotest] The PvP team screen is showing; spawning is on hold until the teams are confirmed.");
                return;
            }

            float elapsed = Time.unscaledTime - _teamScreenSeen;
            if (!_teamJoined && elapsed > 3f)
            {
                // The screenshot first, so it shows the empty columns.
                Screenshot("teams-empty");
                PvpTeams.Join(0);
                _teamJoined = true;
            }
            else if (_teamJoined && elapsed > 6f && PhotonNetwork.IsMasterClient)
            {
                Screenshot("teams-picked");
                Log.Info("[autotest] Confirming the teams (local player crew slot " + FleetShips.CrewSlot(FleetShips.LocalActor) + ").");
                PvpTeams.ForceConfirm();
                // Pushes the start time out of reach, so the elapsed time is negative and neither
                // branch runs again.
                _teamScreenSeen = float.MaxValue;
            }
        }

        // Runs once, at the mission's first report: a hacking terminal in front
        // of the player, the door access to the second ship, and the cockpit
        // lookup of every ship.
        private static void StartHackTest()
        {
            try
            {
                LocalPlayer lp = LocalPlayer.Instance;
                // The terminal is spawned only when the player, the spawner and a registered
                // terminal prefab all exist. It is placed 1.2 m ahead of the player and one unit
                // up.
                if (lp != null && PrefabSpawnerSync.Instance != null && HackTerminal.Registered)
                {
                    PrefabSpawnerSync.Instance.SpawnCloneStarObject(HackTerminal.Guid,
                        lp.transform.position + lp.transform.forward * 1.2f + lp.transform.up, Quaternion.identity);
                    Log.Info("[autotest] Spawned a hacking terminal in front of the player.");
                }

                Log.Info("[autotest] Hack: " + PvpHack.DebugAccess(FleetShips.BySlot(1), 0, 30f) + ".");
                Log.Info("[autotest] Cockpits: " + string.Join(", ", FleetShips.All
                    .Select(s => FleetShips.Describe(s) + " " + (PvpHack.CockpitRoom(s) != null)).ToArray()) + ".");
            }
            catch (Exception e)
            {
                Log.Failure("[autotest] hack test", e);
            }
        }

        private static string DescribeTerminals()
        {
            int n = 0;
            // Counts every carryable in the scene that HackTerminal recognises, not only the one
            // spawned by the test.
            foreach (CarryableObject carryable in UnityEngine.Object.FindObjectsOfType<CarryableObject>())
                if (HackTerminal.Is(carryable)) n++;
            return n + " hacking terminal item(s) in the world";
        }

        // Kills the local player, then asks to be cloned back, which must leave
        // them on their own ship.
        private static IEnumerator RespawnSequence()
        {
            // The ship the player should be cloned back onto is their crew ship, recorded before
            // the death.
            LocalPlayer player = LocalPlayer.Instance;
            PlayerControlledShip own = FleetShips.LocalShip;
            if (player == null || own == null)
            {
                Log.Warn("[autotest] Respawn test skipped: no character or no ship of their own.");
                _sequenceDone = true;
                yield break;
            }

            PlayerControlledShip before = FleetShips.AboardShip(player);
            Log.Info("[autotest] Killing the local player aboard " + FleetShips.Describe(before)
                     + "; they should be re-cloned on " + FleetShips.Describe(own) + ".");
            // The character is killed directly. After 4 s the dead state is reported and
            // photographed.
            player.Die(DeathCause.PhysicalDamage);
            yield return new WaitForSeconds(4f);
            Report("dead");
            Screenshot("dead");

            // Starts the clone tube respawn ability directly.
            player = LocalPlayer.Instance;
            // LocalPlayer.Instance is read again here instead of reusing the earlier reference.
            // The clone-tube ability is started directly, and whether it started is logged.
            ClonetubeRespawn request = player != null && player.Locomotion != null ? player.Locomotion.GetAbility<ClonetubeRespawn>() : null;
            Log.Info("[autotest] Asking to be re-cloned: " + (request != null && request.StartAbility()) + ".");
            // Polls every 0.5 s for up to 40 s until a living character exists. It then waits 4 s
            // more so the character is placed before the check.
            float clonedUntil = Time.unscaledTime + 40f;
            while (Time.unscaledTime < clonedUntil &&
                   (LocalPlayer.Instance == null || LocalPlayer.Instance.IsDead))
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(4f);

            player = LocalPlayer.Instance;
            PlayerControlledShip after = FleetShips.AboardShip(player);
            Log.Info("[autotest] Re-cloned: " + (player != null && !player.IsDead) + ", aboard " + FleetShips.Describe(after)
                     + " (should be " + FleetShips.Describe(own) + "): " + (after == own ? "RIGHT SHIP" : "WRONG SHIP") + ".");
            Report("re-cloned");
            Screenshot("recloned");
            _sequenceDone = true;
        }

        /// <summary>
        /// Takes the chain from the respawn test to the cruiser test when that is on and the mode
        /// is co-op. Otherwise it goes straight to AfterCruisers.
        /// </summary>
        private static void AfterRespawn()
        {
            // The cruiser test runs in the co-op modes only.
            if (Settings.AutoTestCruisers.Value && FleetSession.Mode == FleetMode.Coop)
            {
                Go(Step.Cruisers);
                _sequenceDone = false;
                FleetRuntime.Instance.StartCoroutine(CruiserSequence());
            }
            else AfterCruisers();
        }

        /// <summary>
        /// Runs the deconstruct test next when it is on, the mode is co-op and the fleet is active.
        /// Otherwise it goes to Destroying, which always comes last before the return or jump test.
        /// </summary>
        private static void AfterCruisers()
        {
            if (Settings.AutoTestDeconstruct.Value && FleetSession.Mode == FleetMode.Coop && FleetShips.Active)
            {
                Go(Step.Deconstructing);
                _sequenceDone = false;
                _deconstructRun = FleetRuntime.Instance.StartCoroutine(DeconstructSequence());
            }
            else Go(Step.Destroying);
        }

        // The deconstruct test, on every ship: find a built part that can be
        // taken apart, take it out of its slot, build it again, and check that
        // it ends up in that same slot.
        private static IEnumerator DeconstructSequence()
        {
            BuildProcessController builder = ClientGame.Current != null
                ? ClientGame.Current.GetComponent<BuildProcessController>() : null;
            // Falls back to the ship in slot 0 when the local player has no crew ship.
            PlayerControlledShip own = FleetShips.LocalShip ?? FleetShips.BySlot(0);
            // Needs the host, the build controller on the current game and a ship. Any one missing
            // skips the whole test.
            if (!PhotonNetwork.IsMasterClient || builder == null || own == null)
            {
                Log.Warn("[autotest] Deconstruct: skipped (host " + PhotonNetwork.IsMasterClient
                         + ", build controller " + (builder != null) + ", own ship " + (own != null) + ").");
                _sequenceDone = true;
                yield break;
            }

            // The local player's ship goes first, then every other living ship once.
            List<PlayerControlledShip> ships = new List<PlayerControlledShip> { own };
            foreach (int slot in FleetShips.AliveSlots())
            {
                PlayerControlledShip ship = FleetShips.BySlot(slot);
                if (ship != null && ship != own) ships.Add(ship);
            }

            // Each wait below lasts the game's deconstruct time plus 20 s. For a 10 s deconstruct
            // that is 30 s for removal and 30 s for the rebuild.
            float wait = ClientGame.Current.SharedConfiguration.DeconstructDuration + 20f;
            int passed = 0;
            int failed = 0;
            foreach (PlayerControlledShip ship in ships)
            {
                BuildSocket socket = TakeApartCandidate(ship, out string passedOver);
                if (socket == null)
                {
                    Log.Warn("[autotest] Deconstruct: nothing on " + FleetShips.Describe(ship) + " can be taken apart; skipped (" + passedOver + ").");
                    continue;
                }

                CellModule module = socket.InstalledModule;
                string name = module.DisplayName;
                // A part the ship came with is made removable, as if built in this mission.
                if (!module.BuildingConstraints.AllowDeconstruction)
                {
                    module.BuildingConstraints.AllowDeconstruction = true;
                    Log.Info("[autotest] Deconstruct: " + name + " came with the ship; made removable here, as if built in this mission.");
                }

                // Empty its item slots first.
                int stripped = 0;
                foreach (CarryablesSocket carried in module.ConnectedSockets)
                {
                    CarryableObject item = carried != null ? carried.Payload : null;
                    // Items that are already being destroyed are skipped, so they aren't counted
                    // twice.
                    if (item == null || item.DestroyRequested) continue;
                    item.Kill();
                    stripped++;
                }
                if (stripped > 0)
                {
                    Log.Info("[autotest] Deconstruct: emptied " + stripped + " item slot(s) of " + name + " first.");
                    // Gives the item kills 2 s to take effect before asking for the part to be
                    // removed.
                    yield return new WaitForSeconds(2f);
                }

                Log.Info("[autotest] Deconstruct: taking apart " + name + " on " + FleetShips.Describe(ship) + " (socket " + socket.Index + ").");
                bool asked = false;
                // The result of the request is only used in the failure log. The real check is
                // whether the part leaves its socket.
                try { asked = builder.TryDeconstructModule(module); }
                catch (Exception e) { Log.Failure("[autotest] asking to take apart " + name, e); }

                float started = Time.unscaledTime;
                // Polls once a second until the socket no longer holds this module, or the time
                // runs out.
                while (Time.unscaledTime - started < wait && StillIn(socket, module))
                    yield return new WaitForSeconds(1f);
                if (StillIn(socket, module))
                {
                    failed++;
                    Log.Error("[autotest] Deconstruct: FAILED on " + FleetShips.Describe(ship)
                              + ", " + name + " is still in its slot after " + wait.ToString("0") + " s (asked " + asked
                              + ", marked as being taken apart " + (module != null && module.IsBeingDeconstructed) + ").");
                    continue;
                }

                Log.Info("[autotest] Deconstruct: " + name + " came out of its slot on " + FleetShips.Describe(ship)
                         + " in " + (Time.unscaledTime - started).ToString("0") + " s.");
                // Wait for the builder to let go of the socket before building again.
                started = Time.unscaledTime;
                while (Time.unscaledTime - started < 15f && builder.IsWorkingOnSocket(socket))
                    yield return new WaitForSeconds(0.5f);

                // After removal the socket is expected to hold a BuildBox. If it holds anything
                // else, no rebuild is tried and the socket counts as a failure.
                BuildBox box = socket.Payload as BuildBox;
                bool rebuilding = false;
                // Retried a few times in case the build box isn't ready yet.
                for (int attempt = 0; attempt < 3 && box != null && !rebuilding; attempt++)
                {
                    if (attempt > 0) yield return new WaitForSeconds(2f);
                    try { rebuilding = builder.TryConstructModule(box); }
                    catch (Exception e) { Log.Failure("[autotest] building " + name + " again", e); }
                }
                started = Time.unscaledTime;
                // The wait happens only if a rebuild was accepted. Otherwise the check below sees
                // the socket empty at once.
                while (rebuilding && Time.unscaledTime - started < wait && socket.InstalledModule == null)
                    yield return new WaitForSeconds(1f);
                // Any module in the socket counts as a pass. The log names the module that is
                // actually there.
                if (socket.InstalledModule != null)
                {
                    passed++;
                    Log.Info("[autotest] Deconstruct: PASSED on " + FleetShips.Describe(ship)
                             + ", " + socket.InstalledModule.DisplayName + " is built in that slot again.");
                }
                else
                {
                    failed++;
                    Log.Error("[autotest] Deconstruct: FAILED on " + FleetShips.Describe(ship)
                              + ", the slot didn't take " + name + " back (build box " + (box != null) + ", building " + rebuilding + ").");
                }
            }

            Log.Info("[autotest] Deconstruct: " + passed + " passed, " + failed + " failed.");
            _sequenceDone = true;
        }

        /// <summary>
        /// True while this exact module still sits in the socket. A null module never counts as
        /// present.
        /// </summary>
        private static bool StillIn(BuildSocket socket, CellModule module)
        {
            return socket.InstalledModule == module && module != null;
        }

        // A ship part that can be taken apart, preferring a weapon, and one that is
        // already removable over one the ship came with. Skips the void drive, parts
        // without a build box, anything in use, being taken apart or with defects.
        private static BuildSocket TakeApartCandidate(PlayerControlledShip ship, out string passedOver)
        {
            // This text is filled in only after a full scan. An early return of a weapon leaves it
            // at "no sockets", but callers read it only when null is returned.
            passedOver = "no sockets";
            BuildSocketController controller = ship != null
                ? ship.GetComponent<BuildSocketController>() : null;
            if (controller == null || controller.Sockets == null) return null;
            BuildSocket debuggable = null;
            BuildSocket fallback = null;
            int empty = 0;
            int locked = 0;
            int inUse = 0;
            int damaged = 0;
            foreach (BuildSocket socket in controller.Sockets)
            {
                CellModule module = socket != null ? socket.InstalledModule : null;
                if (module == null) { empty++; continue; }
                // The void drive, parts without building constraints and parts without a build box
                // count as locked and are never picked.
                if (module is VoidDriveModule || module.BuildingConstraints == null
                    || module.BuildBoxRef == null || module.BuildBoxRef.IsNull) { locked++; continue; }
                if (module.IsInUse || module.IsBeingDeconstructed) { inUse++; continue; }
                if (module.DefectSystem != null && module.DefectSystem.ActiveDefectAmount > 0) { damaged++; continue; }
                bool weapon = module is CompositeWeaponModule;
                // The first removable weapon returns at once. Otherwise the first removable part
                // of any kind is kept.
                if (module.BuildingConstraints.AllowDeconstruction)
                {
                    if (weapon) return socket;
                    if (debuggable == null) debuggable = socket;
                }
                else
                {
                    // Among parts the ship came with, the first one is kept, then replaced by the
                    // first weapon if it wasn't a weapon. Example: [hull part, weapon, weapon]
                    // ends with the first weapon.
                    if (fallback == null || (weapon && !(fallback.InstalledModule is CompositeWeaponModule))) fallback = socket;
                }
            }
            passedOver = controller.Sockets.Count + " sockets: " + empty + " empty, "
                + locked + " can't be taken apart, " + inUse + " in use, " + damaged + " damaged";
            // Any removable part is preferred over a part the ship came with.
            return debuggable ?? fallback;
        }

        // Brings in the game's Fleet Battle cruiser spawner, waits for its first
        // cruiser, destroys it, and checks the next one comes in within 75 s.
        private static IEnumerator CruiserSequence()
        {
            AIDirector director = ToolClasses.Singleton<AIDirector>.I;
            // Reads the spawner's private fields by reflection. If either field can't be found,
            // the test is skipped.
            FieldInfo countField = GameMember.Field(typeof(Spawner), "currentIntensity");
            FieldInfo unitsField = GameMember.Field(typeof(Spawner), "trackedUnits");
            ScriptableObjectRef tag = new ScriptableObjectRef(new GUIDUnion(CruiserTag));
            GUIDUnion profileId = new GUIDUnion(CruiserProfile);
            SpawnerProfile profile = null;
            try
            {
                // The profile is looked up only if the container has it, so a missing asset skips
                // the test instead of throwing.
                if (ScriptableObjectContainer.Instance.HasItem(profileId))
                    profile = ScriptableObjectContainer.Instance.GetItem(profileId).Asset as SpawnerProfile;
            }
            catch (Exception e) { Log.Failure("[autotest] finding the Fleet Battle cruiser spawner", e); }

            PlayerControlledShip near = FleetShips.LocalShip ?? FleetShips.BySlot(0);
            // The test needs the host, the AI director, the profile, a ship to aim at, an active
            // sector and both fields.
            if (!PhotonNetwork.IsMasterClient || director == null || profile == null || near == null
                || GameSessionManager.ActiveSector == null || countField == null || unitsField == null)
            {
                Log.Warn("[autotest] Cruisers: skipped (host " + PhotonNetwork.IsMasterClient + ", AI Director " + (director != null)
                         + ", spawner profile " + (profile != null) + ", a ship to send them to " + (near != null)
                         + ", the spawner's fields " + (countField != null && unitsField != null) + ").");
                _sequenceDone = true;
                yield break;
            }
            // A spawner already in the sector is the game's own and isn't touched.
            if (director.GetSpawner(tag, true) != null)
            {
                Log.Warn("[autotest] Cruisers: skipped, this sector already has the Fleet Battle cruiser spawner.");
                _sequenceDone = true;
                yield break;
            }

            FleetPlan plan = FleetSession.Current;
            Log.Info("[autotest] Cruisers: Fleet Pilgrimage enemy scaling is " + (plan != null && plan.ScaleEnemies ? "on" : "OFF, so this only shows the game's own spawner")
                     + "; bringing in the Fleet Battle cruiser spawner.");
            // The spawner is created, then polled by its tag every 0.5 s for up to 10 s.
            director.CreateSpawner(profile);
            Spawner spawner = null;
            float deadline = Time.unscaledTime + 10f;
            while (spawner == null && Time.unscaledTime < deadline)
            {
                yield return new WaitForSeconds(0.5f);
                spawner = director.GetSpawner(tag, true);
            }
            if (spawner == null)
            {
                Log.Error("[autotest] Cruisers: FAILED, the spawner didn't start.");
                _sequenceDone = true;
                yield break;
            }

            // 1.5 km ahead of a ship, so the fight shows up in the screenshots.
            Vector3 at = near.WorldPosition + near.transform.forward * 1500f;
            // The spawn handle is set after the spawner exists, in the active sector, 1.5 km along
            // the ship's forward direction.
            director.SetSpawnerSpawnHandle(tag, new SpawnHandle(GameSessionManager.ActiveSector, at, Quaternion.identity));
            Log.Info("[autotest] Cruisers: the spawner is up (budget " + spawner.TargetIntensity + " of " + spawner.MaxIntensity + ", counts "
                     + SpawnerCount(countField, spawner).ToString("R") + "); its cruisers jump in 1.5 km ahead of " + FleetShips.Describe(near) + ".");

            // Waits up to 45 s, checking once a second, for a live unit in the spawner's tracked
            // list.
            OrbitObject first = null;
            deadline = Time.unscaledTime + 45f;
            while (first == null && Time.unscaledTime < deadline)
            {
                yield return new WaitForSeconds(1f);
                first = SpawnerUnit(unitsField, spawner, null);
            }
            if (first == null)
            {
                Log.Error("[autotest] Cruisers: FAILED, the spawner sent no cruiser in 45 s (it counts " + SpawnerCount(countField, spawner).ToString("R") + ").");
                EndCruiserTest(director, tag, unitsField, spawner);
                _sequenceDone = true;
                yield break;
            }
            Log.Info("[autotest] Cruisers: the first cruiser is " + first.name + " (the spawner counts " + SpawnerCount(countField, spawner).ToString("R") + ").");

            // Waits up to 40 s for the first cruiser to reach the active sector, or to be
            // destroyed before it does.
            deadline = Time.unscaledTime + 40f;
            while (first != null && !first.IsDestroyed && first.Sector != GameSessionManager.ActiveSector && Time.unscaledTime < deadline)
                yield return new WaitForSeconds(1f);
            // A destroyed Unity object compares equal to null, so a null reference here also
            // counts as destroyed.
            bool destroyed = first == null || first.IsDestroyed;
            bool arrived = !destroyed && first.Sector == GameSessionManager.ActiveSector;
            Log.Info("[autotest] Cruisers: it " + (destroyed ? "was destroyed already."
                                                  : (arrived ? "arrived, " + Vector3.Distance(first.WorldPosition, near.WorldPosition).ToString("0") + " m from " + FleetShips.Describe(near) : "did not arrive in 40 s")
                                                    + "; destroying it."));
            // The kill is skipped if the cruiser was already destroyed or its destruction was
            // already requested.
            if (!destroyed && !first.DestroyRequested) first.Kill();
            float died = Time.unscaledTime;

            yield return new WaitForSeconds(1f);
            // Read 1 s after the kill. Anything other than 0 is logged as still using budget. NaN
            // means the field couldn't be read.
            float afterDeath = SpawnerCount(countField, spawner);
            Log.Info("[autotest] Cruisers: with it gone the spawner counts " + afterDeath.ToString("R")
                     + (afterDeath == 0f ? " (nothing, right)." : " (should be 0: that's room taken from the next one)."));

            // Waits up to 75 s for a live unit other than the first. The time is measured from the
            // kill.
            OrbitObject next = null;
            deadline = Time.unscaledTime + 75f;
            while (next == null && Time.unscaledTime < deadline)
            {
                yield return new WaitForSeconds(1f);
                next = SpawnerUnit(unitsField, spawner, first);
            }
            if (next != null)
                Log.Info("[autotest] Cruisers: PASSED, the next cruiser came " + (Time.unscaledTime - died).ToString("0") + " s after the first one died.");
            else
                Log.Error("[autotest] Cruisers: FAILED, no next cruiser in 75 s; the spawner counts " + SpawnerCount(countField, spawner).ToString("R") + " of its budget " + spawner.TargetIntensity + ".");

            // Runs on both pass and fail, so the spawner and its units don't stay in the sector.
            EndCruiserTest(director, tag, unitsField, spawner);
            _sequenceDone = true;
        }

        private static float SpawnerCount(FieldInfo countField, Spawner spawner)
        {
            // Returns NaN when the field can't be read, so "R" formatting shows NaN in the logs.
            return GameMember.Read(countField, spawner, float.NaN);
        }

        /// <summary>
        /// Returns the first tracked unit that is alive, not marked for destruction and not the
        /// excluded one. If there is none, or the list can't be read, it returns null.
        /// </summary>
        private static OrbitObject SpawnerUnit(FieldInfo unitsField, Spawner spawner, OrbitObject except)
        {
            List<OrbitObject> units = GameMember.Read(unitsField, spawner, (List<OrbitObject>)null);
            if (units == null) return null;
            foreach (OrbitObject unit in units)
                if (unit != null && !unit.IsDestroyed && !unit.DestroyRequested && unit != except) return unit;
            return null;
        }

        private static void EndCruiserTest(AIDirector director, ScriptableObjectRef tag, FieldInfo unitsField, Spawner spawner)
        {
            try
            {
                List<OrbitObject> units = GameMember.Read(unitsField, spawner, (List<OrbitObject>)null);
                if (units != null)
                    foreach (OrbitObject unit in new List<OrbitObject>(units))
                        if (unit != null && !unit.IsDestroyed && !unit.DestroyRequested) unit.Kill();
                // The spawner is destroyed by the same tag used to create and find it. Errors are
                // only logged.
                director.DestroySpawner(tag);
                Log.Info("[autotest] Cruisers: the test's spawner and its cruisers are gone.");
            }
            catch (Exception e) { Log.Failure("[autotest] removing the cruiser test's spawner", e); }
        }

        // The fist test: leaves the clone tube if the character is in one, raises
        // the fists, punches three times, then lowers them.
        private static IEnumerator FistSequence()
        {
            LocalPlayer player = LocalPlayer.Instance;
            if (player != null)
            {
                // Only when the character is in a clone tube does it ask the tube to open. It then
                // polls for up to 15 s until the in-tube mode clears, and waits 1 s more.
                var tube = player.Locomotion != null ? player.Locomotion.GetAbility<InClonetube>() : null;
                if (tube != null && tube.ActiveClonetube != null &&
                    (player.InteractionState.ActiveModes & ActiveMode.InClonetube) != ActiveMode.None)
                {
                    tube.ActiveClonetube.RequestOpenDoorFromInside();
                    float until = Time.unscaledTime + 15f;
                    while (Time.unscaledTime < until &&
                           LocalPlayer.Instance != null && (LocalPlayer.Instance.InteractionState.ActiveModes & ActiveMode.InClonetube) != ActiveMode.None)
                        yield return new WaitForSeconds(0.25f);
                    yield return new WaitForSeconds(1f);
                    Log.Info("[autotest] Out of the clone tube: " + (LocalPlayer.Instance != null && (LocalPlayer.Instance.InteractionState.ActiveModes & ActiveMode.InClonetube) == ActiveMode.None) + ".");
                }
            }

            // Raises the fists, then waits 1.5 s so the pose has settled before it is logged and
            // photographed.
            PvpPunch.ForceStanceForTest(true);
            yield return new WaitForSeconds(1.5f);
            Log.Info("[autotest] Fists up: stance " + PvpPunch.LocalStanceUp + ", " + FistPose.Describe() + ".");
            Screenshot("fists-eyes");

            // The punch shots use a camera just ahead of the head, off to the side.
            GameObject rig = null;
            player = LocalPlayer.Instance;
            if (player != null)
            {
                // A Cinemachine virtual camera with priority 200 takes over the view while it
                // exists. Destroying the object later returns the view to the player.
                rig = new GameObject("__FleetAutotestCamera");
                var cam = rig.AddComponent<CinemachineVirtualCamera>();
                cam.Priority = 200;
                Transform head = player.transform;
                // The point 1.45 m above the character's transform is used as eye height. The
                // camera sits 1.6 m ahead and 0.5 m to the right and looks back at that point.
                Vector3 headAt = head.position + head.up * 1.45f;
                rig.transform.SetPositionAndRotation(headAt + head.forward * 1.6f + head.right * 0.5f, Quaternion.LookRotation(headAt - (headAt + head.forward * 1.6f + head.right * 0.5f), head.up));
            }

            yield return new WaitForSeconds(1f);
            Screenshot("fists-front");

            // Each punch is photographed 0.1 s after it starts, and the punches are 0.8 s apart.
            // The first two shots are taken from the side camera.
            PvpPunch.PunchForTest();
            yield return new WaitForSeconds(0.1f);
            Screenshot("punch-left");
            Log.Info("[autotest] Left punch: " + FistPose.Describe() + ".");
            yield return new WaitForSeconds(0.8f);
            PvpPunch.PunchForTest();
            yield return new WaitForSeconds(0.1f);
            Screenshot("punch-right");
            yield return new WaitForSeconds(0.8f);

            // The rig is removed before the third punch, so that punch is seen from the player's
            // own camera.
            if (rig != null) UnityEngine.Object.Destroy(rig);
            yield return new WaitForSeconds(0.5f);

            // Again through the player's own eyes.
            Screenshot("punch-eyes-before");
            PvpPunch.PunchForTest();
            yield return new WaitForSeconds(0.1f);
            Screenshot("punch-eyes");
            yield return new WaitForSeconds(0.8f);

            // Lowers the fists and waits 1.5 s so the final pose is settled before the last log
            // and screenshot.
            PvpPunch.ForceStanceForTest(false);
            yield return new WaitForSeconds(1.5f);
            Log.Info("[autotest] Fists down: stance " + PvpPunch.LocalStanceUp + ", " + FistPose.Describe() + ".");
            Screenshot("fists-down");

            _sequenceDone = true;
        }

        // The camera tour: one camera, set at points around the arena, a screenshot
        // from each, with the UI windows hidden. PvP only, where the arena exists.
        private static IEnumerator TourSequence()
        {
            List<PvpArena.TourSpot> spots = new List<PvpArena.TourSpot>();
            // Fills spots and gives the arena centre, the BLUE-to-RED direction and the supply
            // drop point. A null name means there is no arena.
            string arena = PvpArena.TourArena(out Vector3 centre, out Vector3 dir, out Vector3 drop, spots);
            if (arena == null)
            {
                Log.Warn("[autotest] Tour: this match has no PvP arena.");
                _sequenceDone = true;
                yield break;
            }
            Log.Info("[autotest] Tour of " + arena + ": centre " + centre.ToString("0") + ", BLUE to RED along " + dir.ToString("0.00") + ".");

            // Starts the supply drop now, so it has time to arrive before the last tour shots.
            PvpArena.DropNowForTest();

            // Hide whatever UI Toolkit windows are showing; re-shown at the end.
            var hidden = new Dictionary<VisualElement, StyleEnum<DisplayStyle>>();
            HideScreens(hidden);
            // Spectator.ShowShipsFromSpace is called once, before the tour camera is created.
            Spectator.ShowShipsFromSpace();

            GameObject rig = new GameObject("__FleetTourCamera");
            var tourCam = rig.AddComponent<CinemachineVirtualCamera>();
            // LensSettings is a struct, so it is copied, changed and assigned back. The 60 km far
            // plane keeps shots taken kilometres away from being clipped.
            var tourLens = tourCam.m_Lens;
            tourLens.FieldOfView = 60f;
            tourLens.NearClipPlane = 1f;
            tourLens.FarClipPlane = 60000f;
            tourCam.m_Lens = tourLens;
            // Priority 300 is above the fist test's 200, so this camera wins while it exists.
            tourCam.Priority = 300;
            rig.AddComponent<RoomPoint>();
            Transform view = rig.transform;

            // A horizontal vector across the arena. The two starts are taken 1.8 km either side of
            // the centre along dir.
            Vector3 right = Vector3.Cross(Vector3.up, dir).normalized;
            Vector3 blue = centre - dir * 1800f;
            Vector3 red = centre + dir * 1800f;

            // Straight above first, the whole arena: BLUE's start at the bottom of the
            // screen, RED's at the top.
            PlaceView(view, centre + Vector3.up * 5200f, centre, dir);
            // Gives the far scene 3 s to stream in before the first shot.
            yield return new WaitForSeconds(3f);

            yield return TourShot(view, centre + Vector3.up * 5200f, centre, dir, hidden,
                "tour-above", "the whole arena from 5.2 km straight above: BLUE's start at the bottom, RED's at the top");
            yield return TourShot(view, centre + right * 4500f + Vector3.up * 1500f, centre, Vector3.up, hidden,
                "tour-side", "the arena from the side, 4.5 km out: BLUE's start on one side of the centre, RED's on the other");
            yield return TourShot(view, centre + (right - dir).normalized * 3500f + Vector3.up * 2500f, centre, Vector3.up, hidden,
                "tour-diagonal", "the arena from high above BLUE's side, looking across to RED's");
            yield return TourShot(view, blue - dir * 500f + Vector3.up * 120f, centre, Vector3.up, hidden,
                "tour-behind-blue", "from behind BLUE's start, looking towards the centre and RED");
            yield return TourShot(view, red + dir * 500f + Vector3.up * 120f, centre, Vector3.up, hidden,
                "tour-behind-red", "from behind RED's start, looking towards the centre and BLUE");
            yield return TourShot(view, centre + Vector3.up * 60f, blue, Vector3.up, hidden,
                "tour-centre-to-blue", "from the centre of the arena, looking towards BLUE's start");
            yield return TourShot(view, centre + Vector3.up * 60f, red, Vector3.up, hidden,
                "tour-centre-to-red", "from the centre of the arena, looking towards RED's start");

            // Every ship, from ahead and above, framed to its size.
            foreach (PlayerControlledShip ship in FleetShips.All.ToList())
            {
                if (ship == null) continue;
                Bounds box;
                // Frames the ship's rendered bounds when there are any, otherwise its transform
                // position.
                Vector3 c = AutoTest.Extent(ship.gameObject, out box) ? box.center : ship.transform.position;
                // Places the camera 170 m from the centre, along a direction mostly ahead, a
                // little to the right and raised.
                Vector3 at = c + (ship.transform.forward * 0.75f + ship.transform.right * 0.55f + Vector3.up * 0.35f).normalized * 170f;
                string who = FleetShips.Describe(ship);
                yield return TourShot(view, at, c, Vector3.up, hidden, "tour-ship-" + who.Replace(' ', '-'),
                    who + " from ahead and above");
            }

            // Each planned spot, seen from its own team's side.
            foreach (PvpArena.TourSpot spot in spots)
            {
                GameObject target = AutoTest.NearestSpawned(spot.Prefab, spot.Position, 1500f);
                Bounds box2;
                if (target == null || !AutoTest.Extent(target, out box2))
                    box2 = new Bounds(target != null ? target.transform.position : spot.Position, Vector3.one * 60f);
                // Example: a 100 m object is shot from 120 m away. A 500 m object is clamped to
                // 420 m. Anything under about 33 m is shot from 40 m.
                float across = Mathf.Clamp(box2.size.magnitude, 25f, 900f);
                Vector3 home = spot.Team == 0 ? blue : red;
                // The view direction is flattened, so the camera sits on the team's side at the
                // same height and is then raised by the up term.
                Vector3 away = (home - box2.center);
                away.y = 0f;
                Vector3 at2 = box2.center + (away.normalized * 0.85f + Vector3.up * 0.5f).normalized * Mathf.Clamp(across * 1.2f, 40f, 420f);
                yield return TourShot(view, at2, box2.center, Vector3.up, hidden, "tour-" + spot.Label.Replace(' ', '-'),
                    spot.Label + (target == null ? " (not found: its planned spot)" : "") + ", seen from its team's side (about " + across.ToString("0") + " m across)");
            }

            // Waits up to a minute for the supply drop, then a few seconds more for
            // it to settle.
            GUIDUnion carePackage = DataTable<DefaultAssetTable>.Instance.DefaultCarePackageAsset.AssetGuid;
            float dropWait = Time.unscaledTime + 60f;
            // Polls once a second, within 600 m of the planned drop point, for up to 60 s.
            GameObject pod = AutoTest.NearestSpawned(carePackage, drop, 600f);
            while (pod == null && Time.unscaledTime < dropWait)
            {
                yield return new WaitForSeconds(1f);
                pod = AutoTest.NearestSpawned(carePackage, drop, 600f);
            }
            yield return new WaitForSeconds(6f);
            // After 6 s to settle, the search widens to 2 km in case the pod drifted.
            pod = AutoTest.NearestSpawned(carePackage, drop, 2000f);
            Vector3 spot2 = pod != null ? pod.transform.position : drop;
            Vector3 towardBlue = blue - spot2;
            towardBlue.y = 0f;
            yield return TourShot(view, spot2 + (towardBlue.normalized * 0.8f + Vector3.up * 0.6f).normalized * 120f, spot2, Vector3.up,
                hidden, "tour-supply-drop", (pod != null ? "the supply drop, arrived between the teams" : "the supply drop's spot (no drop arrived within a minute)"));
            yield return TourShot(view, spot2 + right * 900f + Vector3.up * 300f, spot2, Vector3.up,
                hidden, "tour-supply-drop-wide", "the supply drop's spot from further out");

            // End of the tour: the camera goes, and the windows come back.
            UnityEngine.Object.Destroy(rig);
            // Only roots that HideScreens recorded are restored, each to the display style it had
            // before the tour.
            foreach (var pair in hidden) pair.Key.style.display = pair.Value;
            Log.Info("[autotest] Tour done: " + _shots + " screenshots so far.");
            _sequenceDone = true;
        }

        /// <summary>
        /// Moves the camera, then waits 1.5 s for it and the scene to settle. It hides any windows
        /// that opened since, waits one frame so the hiding is drawn, then captures.
        /// </summary>
        private static IEnumerator TourShot(Transform view, Vector3 from, Vector3 at, Vector3 up,
            Dictionary<VisualElement, StyleEnum<DisplayStyle>> screens, string label, string what)
        {
            PlaceView(view, from, at, up);
            yield return new WaitForSeconds(1.5f);
            HideScreens(screens);
            yield return null;
            Screenshot(label);
            // _shots has already been increased by Screenshot, so this number matches the file's
            // prefix.
            Log.Info("[autotest] Tour " + _shots.ToString("00") + ": " + what + "; camera at " + from.ToString("0") + ", looking at " + at.ToString("0") + ".");
            yield return new WaitForSeconds(0.3f);
        }

        private static void PlaceView(Transform view, Vector3 from, Vector3 at, Vector3 up)
        {
            Vector3 forward = at - from;
            // When the two points almost coincide, a fixed forward direction is used instead, so
            // LookRotation never gets a zero vector.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            view.SetPositionAndRotation(from, Quaternion.LookRotation(forward.normalized, up));
        }

        private static void HideScreens(Dictionary<VisualElement, StyleEnum<DisplayStyle>> screens)
        {
            // Documents that render into a texture are skipped, so only windows drawn to the
            // screen are hidden.
            foreach (UIDocument document in UnityEngine.Object.FindObjectsOfType<UIDocument>())
            {
                if (document == null || document.panelSettings == null || document.panelSettings.targetTexture != null) continue;
                VisualElement root = document.rootVisualElement;
                // A root is recorded only once. Later calls during the tour therefore can't
                // overwrite its saved style with None.
                if (root == null || screens.ContainsKey(root)) continue;
                screens[root] = root.style.display;
                root.style.display = DisplayStyle.None;
            }
        }

        // Everything rendered under a GameObject, in world space, for framing shots.
        private static bool Extent(GameObject thing, out Bounds bounds)
        {
            // Only mesh and skinned mesh renderers count. If there are none, the method returns
            // false and the bounds stay default.
            bounds = default;
            bool any = false;
            foreach (Renderer renderer in thing.GetComponentsInChildren<Renderer>())
            {
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    // The first renderer sets the bounds and every later one widens them.
                    if (!any) bounds = renderer.bounds; else bounds.Encapsulate(renderer.bounds);
                    any = true;
                }
            }
            return any;
        }

        // The spawned object with that asset closest to a point, within a distance,
        // for framing shots.
        private static GameObject NearestSpawned(GUIDUnion prefab, Vector3 near, float within)
        {
            // Starting at the limit makes objects exactly at the distance, or beyond it, count as
            // not found.
            GameObject best = null;
            float bestDistance = within;
            foreach (AbstractCloneStarObject star in UnityEngine.Object.FindObjectsOfType<AbstractCloneStarObject>())
            {
                if (star == null || star.assetGuid != prefab) continue;
                float distance = Vector3.Distance(star.transform.position, near);
                if (distance >= bestDistance) continue;
                best = star.gameObject;
                bestDistance = distance;
            }
            return best;
        }

        // RETURN TO HUB: opens the escape menu, shows the return popup, closes the
        // menus, returns, and waits to land back in the hub.
        private static IEnumerator ReturnSequence()
        {
            Log.Info("[autotest] RETURN TO HUB available: " + FleetReturn.Available + ".");
            // Each menu action has its own catch, so a failure is logged and the sequence still
            // goes on to the next screenshot.
            try { MenuScreenController.Instance.Open<EscapeMenu>(); }
            catch (Exception e) { Log.Failure("[autotest] opening the escape menu", e); }
            yield return new WaitForSeconds(2f);
            Log.Info("[autotest] Escape menu open: " + MenuScreenController.IsOpen() + ", RETURN TO HUB shown: " + FleetReturn.ButtonShown + ".");
            Screenshot("escape-menu");

            FleetReturn.AskForTest();
            yield return new WaitForSeconds(2f);
            Screenshot("return-popup");

            // Closes the top menu until none is open, so the return isn't blocked by a menu.
            try { while (MenuScreenController.IsOpen()) MenuScreenController.Instance.CloseTop(true); }
            catch (Exception e) { Log.Failure("[autotest] closing the menus", e); }
            yield return new WaitForSeconds(1f);
            FleetReturn.ReturnNow();

            // Polls once a second for up to 170 s until the session is back in the hub.
            float until = Time.unscaledTime + 170f;
            bool tallied = false;
            while (Time.unscaledTime < until && !GameSessionManager.InHub)
            {
                // On the first sight of the tally screen it waits 3 s and takes a screenshot. It
                // then raises event code 10 once, cached in the room and sent reliably to every
                // client, this one included.
                if (!tallied && StateName() == "GSTallyScreen")
                {
                    tallied = true;
                    yield return new WaitForSeconds(3f);
                    Screenshot("tally");
                    PhotonNetwork.RaiseEvent((byte)10, new string[0],
                        new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCacheGlobal, Receivers = ReceiverGroup.All },
                        ExitGames.Client.Photon.SendOptions.SendReliable);
                }
                yield return new WaitForSeconds(1f);
            }
            // If the hub never loads, the flag is left unset, so the Returning step reports a
            // failure when its own time limit ends.
            if (!GameSessionManager.InHub) yield break;
            yield return new WaitForSeconds(10f);
            Log.Info("[autotest] Back in the hub (state " + StateName() + "), crews " + string.Join(", ", FleetShips.Crews().Values.Select(e => e.ToString()).ToArray()) + ".");
            Screenshot("hub-again");
            _sequenceDone = true;
        }

        // The jump test, either through the jump lever or the debug way, as set.
        private static void StartJump()
        {
            // The setting is read once here. The Jumping step then follows this choice for the
            // whole test.
            _leverJump = Settings.AutoTestLeverJump.Value;
            _sequenceDone = false;
            Go(Step.Jumping);
            FleetRuntime.Instance.StartCoroutine(_leverJump ? LeverJumpSequence() : JumpSequence());
        }

        // Sets the escape vector on the last ship, tries its jump with uncharged
        // drives, then with every drive charged, and makes the lead ship jump the
        // debug way so the others follow.
        private static IEnumerator JumpSequence()
        {
            // Uses the highest living slot. With no living ships, the test fails below.
            List<int> slots = FleetShips.AliveSlots();
            PlayerControlledShip last = slots.Count > 0 ? FleetShips.BySlot(slots[slots.Count - 1]) : null;
            VoidJumpSystem lastSystem = last != null ? last.GetComponentInChildren<VoidJumpSystem>() : null;
            VoidDriveModule lastDrive = last != null ? last.GetModule<VoidDriveModule>() : null;
            if (lastSystem == null || lastDrive == null)
            {
                Fail("the last ship has no void jump system");
                yield break;
            }

            Log.Info("[autotest] Setting the escape vector on " + FleetShips.Describe(last) + "'s system; every ship should take it.");
            // The escape vector is set on the last ship only. The report after 2 s shows whether
            // the other ships took it too.
            lastSystem.ExitVectorSet(true);
            yield return new WaitForSeconds(2f);
            Report("escape vector");

            foreach (PlayerControlledShip ship in FleetShips.All)
            {
                VoidDriveModule drive = ship.GetModule<VoidDriveModule>();
                // Draining every drive first means the lever pull that follows should be refused.
                if (drive != null) drive.JumpCharge = 0f;
            }
            Log.Info("[autotest] Pulling " + FleetShips.Describe(last) + "'s lever with uncharged drives: it should be refused.");
            lastDrive.TryStartImpulseJump();
            yield return new WaitForSeconds(2f);

            foreach (PlayerControlledShip ship in FleetShips.All)
            {
                VoidDriveModule drive = ship.GetModule<VoidDriveModule>();
                if (drive != null) drive.JumpCharge = 1f;
            }
            // The lead is recorded before the charged pull. If the jump doesn't start, the lead is
            // expected to stay as it was.
            int leadBefore = VoidJumpLink.LeaderSlot;
            Log.Info("[autotest] Pulling " + FleetShips.Describe(last) + "'s lever with every drive charged: it leads only if the game starts the jump (escape vector, power and a powered helm), otherwise the lead stays.");
            lastDrive.TryStartImpulseJump();
            yield return new WaitForSeconds(2f);
            VoidJumpSystem current = last.GetComponentInChildren<VoidJumpSystem>();
            // The jump counts as started once the last ship's system has left both the inactive
            // and the escape-vector states.
            bool started = current != null && current.ActiveState != null
                           && !(current.ActiveState is VoidJumpInactive) && !(current.ActiveState is VoidJumpExitVectorSet);
            Log.Info("[autotest] Lead ship now " + (VoidJumpLink.LeaderSlot + 1) + " (expected " + ((started ? FleetShips.Slot(last) : leadBefore) + 1)
                     + ": the jump " + (started ? "started" : "didn't start") + ").");
            Report("lever");

            PlayerControlledShip lead = FleetShips.BySlot(VoidJumpLink.LeaderSlot);
            VoidJumpSystem leadSystem = lead != null ? lead.GetComponentInChildren<VoidJumpSystem>() : null;
            if (leadSystem == null)
            {
                Fail("the lead ship has no void jump system");
                yield break;
            }
            Log.Info("[autotest] Making " + FleetShips.Describe(lead) + " jump (debug charge + travel); the other ships should follow.");
            // This coroutine never sets _sequenceDone. The Jumping step ends this test on time, 75
            // s after it began.
            leadSystem.DebugTransitionToRotatingState();
        }

        // The jump test through the jump lever: every ship powered and charged, the
        // escape vector plotted on the last ship's astral map, a refused pull with
        // one drive short, a real pull, then a destination picked in the void and
        // a last pull to arrive there.
        private static IEnumerator LeverJumpSequence()
        {
            // The lever handler is private, so it is called by reflection on the drive, as if the
            // lever were pulled.
            MethodInfo pull = GameMember.Method(typeof(VoidDriveModule), "OnJumpLeverPulled");
            List<int> slots = FleetShips.AliveSlots();
            // The last ship exists only when at least two slots are alive. With one ship the test
            // fails below.
            PlayerControlledShip last = slots.Count > 1 ? FleetShips.BySlot(slots[slots.Count - 1]) : null;
            // The local player's ship, or failing that the first living slot, is the ship whose
            // drive is left short for the refusal.
            PlayerControlledShip own = FleetShips.LocalShip ?? (slots.Count > 0 ? FleetShips.BySlot(slots[0]) : null);
            VoidDriveModule lastDrive = last != null ? last.GetModule<VoidDriveModule>() : null;
            VoidDriveModule ownDrive = own != null ? own.GetModule<VoidDriveModule>() : null;
            VoidJumpSystem lastSystem = last != null ? last.GetComponentInChildren<VoidJumpSystem>() : null;
            if (pull == null || lastDrive == null || ownDrive == null || lastSystem == null)
            {
                Fail("the lever jump needs two living ships with void drives");
                yield break;
            }
            Log.Info("[autotest] Lever jump led by " + FleetShips.Describe(last) + ". Astral maps: " + AstralMapLink.DescribeForTest() + ".");

            // Power, then charge, through the debug commands, ship by ship.
            foreach (PlayerControlledShip ship in FleetShips.All.ToList())
                ForShip("Powering", ship, () => { DebugInput.PowerShip(); DebugInput.PowerAllModules(); });
            yield return new WaitForSeconds(3f);
            foreach (PlayerControlledShip ship in FleetShips.All.ToList())
                ForShip("Charging", ship, DebugInput.ChargeEnginesOnce);
            yield return new WaitForSeconds(2f);
            Log.Info("[autotest] Powered and charged: " + DescribeDrives() + ".");

            // Escape vector through the map's button, then a check that every ship
            // has it.
            Log.Info("[autotest] Pressing PLOT VECTOR on " + FleetShips.Describe(last) + "'s astral map: "
                     + AstralMapLink.PressForTest(last, null) + ".");
            yield return new WaitForSeconds(2f);
            Log.Info("[autotest] Escape vector on every ship: " + EveryShipIn<VoidJumpExitVectorSet>()
                     + " (" + DescribeDrives() + "); astral maps: " + AstralMapLink.DescribeForTest() + ".");
            // If the map didn't set the vector on every ship, it is set directly on the last
            // ship's system so that the rest of the test can go on.
            if (!EveryShipIn<VoidJumpExitVectorSet>())
            {
                Log.Warn("[autotest] The map didn't set the escape vector everywhere; setting it on " + FleetShips.Describe(last) + "'s jump system.");
                lastSystem.ExitVectorSet(true);
                yield return new WaitForSeconds(2f);
            }

            // The refusal: the last ship pulls its lever with one drive short.
            ownDrive.JumpCharge = 0.9f;
            Log.Info("[autotest] Pulling " + FleetShips.Describe(last) + "'s lever with " + FleetShips.Describe(own)
                     + "'s drive at 90 %: it should be refused, naming " + FleetShips.Describe(own) + ".");
            pull.Invoke(lastDrive, null);
            yield return new WaitForSeconds(0.3f);
            Screenshot("lever-refused");
            // Wait for that drive to charge through again.
            float until = Time.unscaledTime + 15f;
            while (Time.unscaledTime < until && !ownDrive.IsFullyCharged) yield return new WaitForSeconds(0.25f);
            Log.Info("[autotest] " + FleetShips.Describe(own) + "'s drive full again: " + ownDrive.IsFullyCharged
                     + "; the jump didn't start: " + EveryShipIn<VoidJumpExitVectorSet>() + ".");
            // Waits 3.5 s more before the real pull.
            yield return new WaitForSeconds(3.5f);

            // The jump: the last ship pulls its lever with everything charged.
            int leadBefore = VoidJumpLink.LeaderSlot;
            Log.Info("[autotest] Pulling " + FleetShips.Describe(last) + "'s lever with every drive charged: the jump should start, led by it.");
            pull.Invoke(lastDrive, null);
            yield return new WaitForSeconds(2f);
            // The same started test as JumpSequence, applied to the last ship's system.
            bool started = !(lastSystem.ActiveState is VoidJumpInactive) && !(lastSystem.ActiveState is VoidJumpExitVectorSet);
            Log.Info("[autotest] Jump started: " + started + "; lead ship " + (VoidJumpLink.LeaderSlot + 1)
                     + " (expected " + ((started ? FleetShips.Slot(last) : leadBefore) + 1) + "); " + DescribeDrives() + ".");
            if (!started)
            {
                Log.Warn("[autotest] The lever didn't start the jump; making " + FleetShips.Describe(last) + " jump the debug way instead.");
                lastSystem.DebugTransitionToRotatingState();
            }
            // Waits up to 60 s until every living ship is travelling, stable or not.
            until = Time.unscaledTime + 60f;
            while (Time.unscaledTime < until && !EveryShipTravelling()) yield return new WaitForSeconds(0.5f);
            Log.Info("[autotest] Every ship in the void: " + EveryShipTravelling() + " (" + DescribeDrives() + ").");
            Report("in the void");
            Screenshot("void");

            // A destination picked on the astral map while in the void, then the
            // lever pulled again to arrive there.
            yield return new WaitForSeconds(4f);
            // A sector is picked on the last ship's map while the fleet is in the void. With
            // nothing to pick, the press is skipped and counts as false.
            GameSessionSector pick = AstralMapLink.PickableForTest(last);
            bool picked = pick != null && AstralMapLink.PressForTest(last, pick);
            Log.Info("[autotest] Picking " + (pick != null ? pick.Name + " (" + pick.Id + ")" : "a mission (none on the map)")
                     + " on " + FleetShips.Describe(last) + "'s astral map: " + picked + ".");
            yield return new WaitForSeconds(2f);
            Log.Info("[autotest] Astral maps after the pick: " + AstralMapLink.DescribeForTest() + ".");
            // Without a destination the test ends here, with the ships still in the void.
            if (GameSessionSectorManager.Instance == null || GameSessionSectorManager.Instance.DestinationSector == null)
            {
                Log.Warn("[autotest] No destination was picked, so the ships stay in the void.");
                _sequenceDone = true;
                yield break;
            }
            Log.Info("[autotest] Pulling " + FleetShips.Describe(last) + "'s lever again: every ship should arrive at the destination.");
            pull.Invoke(lastDrive, null);
            until = Time.unscaledTime + 60f;
            // Polls every 0.5 s for up to 60 s until there is an active sector and every living
            // ship is inactive again.
            while (Time.unscaledTime < until
                   && (GameSessionManager.ActiveSector == null || !EveryShipIn<VoidJumpInactive>())) yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(4f);
            bool arrived = GameSessionManager.ActiveSector != null && EveryShipIn<VoidJumpInactive>();
            Log.Info("[autotest] Arrived: " + arrived + ", in sector "
                     + (GameSessionManager.ActiveSector != null ? GameSessionManager.ActiveSector.Name + " (" + GameSessionManager.ActiveSector.Id + ")" : "none")
                     + " (picked " + (pick != null ? pick.Id.ToString() : "none") + ").");
            Report("arrived");
            Screenshot("arrived");
            _sequenceDone = true;
        }

        // Runs a debug command as if on that ship, always ending the redirect.
        private static void ForShip(string what, PlayerControlledShip ship, System.Action action)
        {
            // The redirect starts before the command runs. Because EndOverride is in finally, it
            // always ends, even when the command throws.
            ShipRedirect.BeginOverride(ship);
            try { action(); }
            catch (Exception e) { Log.Warn("[autotest] " + what + " " + FleetShips.Describe(ship) + " failed: " + e.GetType().Name + ": " + e.Message); }
            finally { ShipRedirect.EndOverride(); }
        }

        private static bool EveryShipIn<T>() where T : VoidJumpState
        {
            foreach (PlayerControlledShip ship in FleetShips.All)
            {
                // Null and dying ships are ignored, so a fleet with no living ships counts as
                // true.
                if (ship == null || ship.StartedDeath) continue;
                VoidJumpSystem system = ship.GetComponentInChildren<VoidJumpSystem>();
                // One living ship in any other state, or without a jump system, makes the whole
                // answer false.
                if (system == null || !(system.ActiveState is T)) return false;
            }
            return true;
        }

        // Every living ship travelling through the void, stable or not.
        private static bool EveryShipTravelling()
        {
            foreach (PlayerControlledShip ship in FleetShips.All)
            {
                if (ship == null || ship.StartedDeath) continue;
                VoidJumpSystem system = ship.GetComponentInChildren<VoidJumpSystem>();
                if (system == null || !(system.ActiveState is VoidJumpTravellingStable) && !(system.ActiveState is VoidJumpTravellingUnstable)) return false;
            }
            return true;
        }

        private static string DescribeDrives()
        {
            // Each ship is described inside its own try, so one ship that can't be read doesn't
            // lose the others.
            List<string> parts = new List<string>();
            foreach (PlayerControlledShip ship in FleetShips.All)
            {
                try
                {
                    VoidDriveModule drive = ship.GetModule<VoidDriveModule>();
                    ShipEngine engine = ship.GetModule<ShipEngine>();
                    Helm helm = ship.GetModule<Helm>();
                    VoidJumpSystem system = ship.GetComponentInChildren<VoidJumpSystem>();
                    parts.Add(FleetShips.Describe(ship)
                              + ": drive " + (drive != null ? (drive.JumpCharge * 100f).ToString("0.0") + " %" : "none")
                              + ", powered drive/engine/helm " + (drive != null && drive.IsPowered) + "/"
                              + (engine != null && engine.IsPowered) + "/" + (helm != null && helm.IsPowered)
                              + ", jump " + (system != null && system.ActiveState != null ? system.ActiveState.GetType().Name : "?"));
                }
                catch (Exception e) { parts.Add(FleetShips.Describe(ship) + ": can't be described (" + e.GetType().Name + ")"); }
            }
            return string.Join("; ", parts.ToArray());
        }

        private static void Finish()
        {
            // The report is guarded and the screenshot is taken anyway, so the run still reaches
            // Done.
            try { Report("final"); } catch (Exception e) { Log.Failure("[autotest] the final report", e); }
            Screenshot("final");
            Log.Info("[autotest] DONE. Leave the game running to look around, or close it.");
            Go(Step.Done);
        }

        /// <summary>
        /// Goes straight to Done with no final report or screenshot. Tick then stops running the
        /// test.
        /// </summary>
        private static void Fail(string why)
        {
            Log.Error("[autotest] FAILED: " + why);
            Go(Step.Done);
        }

        // Logs the session, every ship, the PvP or co-op state, the local player
        // and the UI surfaces.
        public static void Report(string label)
        {
            // Everything is built into one string and logged at the end, so a report appears as
            // one block in the log.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[autotest] ---- report (" + label + ") ----");
            sb.AppendLine("  mode " + FleetSession.Mode + ", plan " + (FleetSession.Current != null ? FleetSession.Current.ToString() : "none")
                          + ", ships registered " + FleetShips.All.Count + ", active " + FleetShips.Active);
            foreach (PlayerControlledShip ship in FleetShips.All)
            {
                // Each ship has its own try, so a ship that can't be described gets one line and
                // the rest of the report still appears.
                try
                {
                    VoidJumpSystem system = ship.GetComponentInChildren<VoidJumpSystem>();
                    CloneTubeModule tube = ship.GetModule<CloneTubeModule>();
                    sb.AppendLine("  " + FleetShips.Describe(ship) + ": view " + FleetShips.ViewId(ship) + ", pos " + ship.Platform.Position
                                  + ", sector " + (ship.Sector != null ? ship.Sector.Id.ToString() : "none")
                                  + ", jump " + (system != null && system.ActiveState != null ? system.ActiveState.GetType().Name : "?")
                                  + ", hp " + ship.HitPoints.ToString("0")
                                  + ", clone tubes " + (tube != null ? string.Join(",", tube.CloneTubes.Select(t => t.Index.ToString()).ToArray()) : "none")
                                  + ", crew " + FleetShips.CrewCount(FleetShips.Slot(ship))
                                  + ", team " + FleetShips.TeamOfSlot(FleetShips.Slot(ship))
                                  + ", faction " + ship.faction
                                  + (ship.StartedDeath ? ", DYING" : ""));
                }
                catch (Exception e) { sb.AppendLine("  " + FleetShips.Describe(ship) + ": can't be described here (" + e.GetType().Name + ")"); }
            }
            sb.AppendLine("  crews: " + string.Join(", ", FleetShips.Crews().Values.Select(e => e.ToString()).ToArray())
                          + "; lead ship " + (VoidJumpLink.LeaderSlot + 1)
                          + "; roster: " + string.Join(", ", (PvpRoster.Seats() ?? new List<RosterSeat>()).Select(r => r.ToString()).ToArray()));
            if (FleetShips.Active) sb.AppendLine("  resources: " + ShipResources.Describe() + (ShipResources.Active ? "" : " (per-ship resources off)"));
            if (FleetSession.IsPvP)
            {
                sb.AppendLine("  PvP: teams locked " + PvpTeams.Locked + ", choosing " + PvpTeams.Choosing
                              + ", team screen " + PvpTeamScreen.Visible + ", local team " + FleetShips.TeamOfActor(FleetShips.LocalActor)
                              + ", spectator " + FleetShips.IsSpectator(FleetShips.LocalActor)
                              + ", watching " + FleetShips.Describe(FleetShips.Watched)
                              + ", loser " + PvpMatch.LoserTeam
                              + ", local player faction " + (LocalPlayer.Instance != null ? LocalPlayer.Instance.faction.ToString() : "-"));
                // Pairs are filtered by slot, so each pair of ships in different slots is listed
                // once, from the lower slot.
                foreach (PlayerControlledShip ship in FleetShips.All)
                {
                    foreach (PlayerControlledShip other in FleetShips.All)
                        if (ship != other && FleetShips.Slot(ship) <= FleetShips.Slot(other))
                            sb.AppendLine("  PvP: " + FleetShips.Describe(ship) + " / " + FleetShips.Describe(other)
                                          + ": hostile " + ship.IsHostile(other) + "/" + other.IsHostile(ship)
                                          + ", " + Vector3.Distance(ship.transform.position, other.transform.position).ToString("0") + " m");
                    sb.AppendLine("  PvP: " + FleetShips.Describe(ship) + " parts " + FactionCounts(ship) + "; turrets " + PvpTurrets.DescribeShip(ship));
                }

                // Slot 1 is the ship that the BLUE access and hack lines check.
                PlayerControlledShip red = FleetShips.BySlot(1);
                sb.AppendLine("  PvP arena: " + PvpArena.Describe());
                if (red != null)
                    sb.AppendLine("  PvP hack: BLUE door access to RED 1 " + PvpHack.HasAccess(0, red)
                                  + "; " + PvpBoarding.DescribeAccess(red) + "; " + DescribeTerminals());
            }

            if (FleetSession.Mode == FleetMode.Coop)
            {
                sb.AppendLine("  co-op: local ship " + (FleetShips.CrewSlot(FleetShips.LocalActor) + 1) + ", spectator " + FleetShips.IsSpectator(FleetShips.LocalActor)
                              + ", watching " + FleetShips.Describe(FleetShips.Watched)
                              + ", RETURN TO HUB " + (FleetReturn.Available ? "available" : "not available"));
                if (FleetShips.Active) sb.AppendLine("  astral maps: " + AstralMapLink.DescribeForTest());
            }

            // Lists the game's player ship next to the local crew ship and the ship the character
            // is aboard, so a mismatch between them shows in one line.
            PlayerControlledShip playerShip = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
            LocalPlayer lp = LocalPlayer.Instance;
            sb.AppendLine("  game's player ship = " + FleetShips.Describe(playerShip) + ", local crew ship = " + FleetShips.Describe(FleetShips.LocalShip)
                          + ", aboard = " + FleetShips.Describe(FleetShips.AboardShip(lp))
                          + ", local character " + (lp == null ? "none" : (lp.IsDead ? "dead" : "alive") + " at " + lp.transform.position.ToString("0"))
                          + ", spectating " + Spectator.Active + ", game state " + StateName());
            sb.AppendLine("  active sector " + (GameSessionManager.ActiveSector != null ? GameSessionManager.ActiveSector.Id.ToString() : "none")
                          + ", room players " + PhotonNetwork.PlayerList.Length + "/" + (PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.MaxPlayers : 0));

            sb.AppendLine("  crew row: " + CrewBadge.Describe());
            sb.AppendLine("  crew list: " + CrewList.Describe());
            sb.AppendLine("  chat: " + DescribeChat());
            Log.Info(sb.ToString());
        }

        // Part counts by building faction, to say what a ship's players built.
        private static string FactionCounts(PlayerControlledShip ship)
        {
            // A sorted dictionary keeps the output in faction order, for example "faction 0 x40,
            // faction 3 x12".
            SortedDictionary<int, int> counts = new SortedDictionary<int, int>();
            List<OrbitObject> objects = new List<OrbitObject>(ship.GetComponentsInChildren<OrbitObject>(true));
            // Hull children are added to the ship's own objects, including inactive ones.
            if (ship.Hull != null) objects.AddRange(ship.Hull.GetComponentsInChildren<OrbitObject>(true));
            foreach (OrbitObject o in objects)
            {
                // TryGetValue leaves n at 0 for a faction not seen yet, so the first object counts
                // as 1.
                counts.TryGetValue(o.faction, out int n);
                counts[o.faction] = n + 1;
            }

            return string.Join(", ", counts.Select(p => "faction " + p.Key + " x" + p.Value).ToArray());
        }

        private static string DescribeChat()
        {
            try
            {
                TextChat chat = TextChat.Instance;
                // Reads the chat's private panel field. Without the field or the chat, the result
                // is "no panel" or "no chat".
                VisualElement panel = chat != null && ChatPanelField != null
                    ? ChatPanelField.GetValue(chat) as VisualElement : null;
                string shut = panel == null ? "no panel"
                    : panel.resolvedStyle.display == DisplayStyle.Flex && panel.panel != null ? "shown" : "hidden";
                return (chat != null ? "chat " + shut : "no chat")
                       + ", UI toggle " + MainHUDUI.UIToggleState + ", spectating " + Spectator.Active;
            }
            catch (Exception e) { return "unknown (" + e.Message + ")"; }
        }

        /// <summary>
        /// Looked up once. It is null if TextChat has no such private instance field, and
        /// DescribeChat then reports no panel.
        /// </summary>
        private static readonly FieldInfo ChatPanelField =
            typeof(TextChat).GetField("_chatUI", BindingFlags.NonPublic | BindingFlags.Instance);

        // The hub's crew list rows, the team lists and the player list panel, before
        // the mission starts.
        private static IEnumerator HubCrewListSequence()
        {
            // Each preview has 1 s to render before it is logged and photographed, with 0.5 s gaps
            // between previews.
            CrewList.PreviewForTest("everyone");
            yield return new WaitForSeconds(1f);
            Log.Info("[autotest] crew list: " + CrewList.Describe());
            Screenshot("hub-crew-list");

            yield return new WaitForSeconds(0.5f);
            CrewList.PreviewForTest("teams");
            yield return new WaitForSeconds(1f);
            Log.Info("[autotest] crew list: " + CrewList.Describe());
            Screenshot("hub-team-lists");

            yield return new WaitForSeconds(0.5f);
            PlayerListPanel.OpenPreview(PlayerListPanel.Kind.Blue, 12);
            yield return new WaitForSeconds(1f);
            Screenshot("player-list");

            yield return new WaitForSeconds(0.5f);
            // Closes the player list and clears the crew-list preview before setting the flag, so
            // the real mission UI starts without them.
            PlayerListPanel.Close();
            CrewList.PreviewForTest(null);
            _sequenceDone = true;
        }

        // Fills the crew list and the ship cards with test data for the mission
        // screenshots, or clears them again.
        private static void CrewListPreview(bool show)
        {
            // The one switch sets the crew list, the five test heads on the ship cards and, in PvP
            // only, the enemies-in-range flag.
            CrewList.PreviewForTest(show ? "own" : null);
            ShipCards.HeadsForTest = show ? 5 : 0;
            ShipCards.EnemiesInRangeForTest = show && FleetSession.IsPvP;
        }

        private static void Screenshot(string label)
        {
            try
            {
                string dir = Path.Combine(Paths.BepInExRootPath, "fleet-autotest");
                Directory.CreateDirectory(dir);
                // The counter is raised before the path is built, so shot three is named
                // "03-mission.png". Past 99 the prefix grows to three digits.
                string path = Path.Combine(dir, (++_shots).ToString("00") + "-" + label + ".png");
                // The capture is saved by Unity later, so this log line confirms the request, not
                // the file.
                ScreenCapture.CaptureScreenshot(path);
                Log.Info("[autotest] screenshot " + path);
            }
            catch (Exception e)
            {
                Log.Failure("[autotest] screenshot", e);
            }
        }
    }
}
