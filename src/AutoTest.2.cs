/*
 * Drives an unattended multi-ship mission test as a step machine: each call to Tick runs the
 * current Step's case in Run, which waits on game state or elapsed unscaled time and then moves on
 * with Go. Hosting, hub setup, the optional fist, respawn and return checks, and the jump check
 * hand their slow work to coroutines on FleetRuntime. The step that started a coroutine polls the
 * shared _sequenceDone flag against its own timeout. Report logs the fleet's state and Screenshot
 * saves numbered PNGs along the way. Finish and Fail both end at Step.Done, after which Tick does
 * nothing.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using CG;
using CG.Game;
using CG.Ship.Modules;
using CG.Space;
using Gameplay.Hub;
using Gameplay.Quests;
using Gameplay.Ship.VoidJump;
using Photon.Pun;
using ResourceAssets;
using ToolClasses;
using UnityEngine;

namespace VoidCrewFleet;

/// <summary>
/// A sequence for exercising a multi-ship mission without a second player: host a private
/// room, start a mission, wait for the ships to spawn, report what came out,
/// destroy ships, check that the survivors carry on, then leave the game running.
/// Switched on with AutoTest. Screenshots go to BepInEx/fleet-autotest/.
/// </summary>
internal static class AutoTest
{
    /// <summary>
    /// Declaration order matters, because Run compares steps with less-than when it checks _done
    /// against Step.Fists.
    /// </summary>
    enum Step { WaitMenu, Hosting, WaitHub, Starting, WaitMission, Report, Fists, Respawning, Destroying, Returning, Jumping, Done }
    /// <summary>
    /// The step Run dispatches on; only Go changes it.
    /// </summary>
    static Step _step = Step.WaitMenu;
    /// <summary>
    /// Unscaled time at which Go last entered a step; Since measures from here, and starts at zero
    /// before the first Go.
    /// </summary>
    static float _stepStarted;
    /// <summary>
    /// Time of the last periodic report, which spaces reports in the Report step (5 s) and the
    /// Jumping step (3 s).
    /// </summary>
    static float _lastReport;
    /// <summary>
    /// Reports made in the Report step so far; the first starts the PvP hack test, and the count
    /// sets when the step moves on.
    /// </summary>
    static int _reports;
    /// <summary>
    /// Screenshots taken in this run, used as the file number prefix and as the cap while jumping.
    /// </summary>
    static int _shots;
    /// <summary>
    /// How many DestroyList entries have been used, which is also the index of the next ship to
    /// destroy.
    /// </summary>
    static int _destroyed;
    /// <summary>
    /// Set by the fist, respawn and return coroutines when they end; the waiting step moves on
    /// early once it is true.
    /// </summary>
    static bool _sequenceDone;
    /// <summary>
    /// Whether PickTeams has already joined a team, so it joins once and then waits to confirm.
    /// </summary>
    static bool _teamJoined;
    /// <summary>
    /// The furthest optional step already started; it keeps the fist test from running again when
    /// Fists goes back to Report.
    /// </summary>
    static Step _done = Step.WaitMenu;

    /// <summary>
    /// Unscaled time, so a changed time scale does not stretch or shrink these waits.
    /// </summary>
    static float Since => Time.unscaledTime - _stepStarted;

    /// <summary>
    /// Go also restarts the timer when it re-enters the same step, which is how Destroying waits 20
    /// s before each kill.
    /// </summary>
    static void Go(Step step)
    {
        _step = step;
        _stepStarted = Time.unscaledTime;
        Log.Info("[autotest] " + step);
    }

    public static void Tick()
    {
        // Inactive when the setting is missing or Off, and once the run has reached Done.
        if (Settings.AutoTest == null || Settings.AutoTest.Value == AutoTestMode.Off || _step == Step.Done) return;
        // An exception is logged with the step name but leaves the step unchanged, so the next
        // Tick tries the same step again.
        try { Run(); }
        catch (Exception e) { Log.Failure("[autotest] step " + _step, e); }
    }

    static string StateName()
    {
        // Returns the current game state's class name, or an empty string when there is no state
        // machine or state, which matches none of the names Run checks.
        var machine = Singleton<CG.GameLoopStateMachine.GameStateMachine>.Instance;
        return machine != null && machine.CurrentState != null ? machine.CurrentState.GetType().Name : "";
    }

    static void Run()
    {
        // Each case either returns to wait for a later Tick or calls Go; the checked timeouts end
        // in Fail rather than waiting forever.
        switch (_step)
        {
            case Step.WaitMenu:
                // Hosting waits until the main menu is showing, Photon is ready, no room is
                // joined, and 3 s have passed.
                if (StateName() != "GSMainMenu") return;
                if (!PhotonNetwork.IsConnectedAndReady || PhotonNetwork.InRoom) return;
                if (Since < 3) return;
                Host();
                Go(Step.Hosting);
                break;

            case Step.Hosting:
                // The hub counts as ready only when all three hold; after 90 s of waiting the run
                // fails.
                if (PhotonNetwork.InRoom && GameSessionManager.InHub && HubQuestManager.Instance != null) { Go(Step.WaitHub); break; }
                if (Since > 90) Fail("the hub never loaded");
                break;

            case Step.WaitHub:
                if (Since < 8) return;               // let the hub finish setting up
                // StartMission only makes requests; the mission itself starts later in the
                // StartSoon coroutine.
                StartMission();
                Go(Step.Starting);
                break;

            case Step.Starting:
                // In-game means out of the hub, in the GSIngame state, and with a local character
                // present.
                if (!GameSessionManager.InHub && StateName() == "GSIngame" &&
                    CG.Game.Player.LocalPlayer.Instance != null) { Go(Step.WaitMission); break; }
                // Called every Tick while the PvP team screen is up; PickTeams keeps its own
                // timing.
                if (PvpTeams.Choosing && PvpTeamScreen.Visible) { PickTeams(); break; }
                if (Since > 180) Fail("the mission never started");
                break;

            case Step.WaitMission:
                // Gives the mission 10 s to settle before the first report.
                if (Since < 10) return;
                Go(Step.Report);
                break;

            case Step.Report:
                // Reports at most every 5 s, so co-op makes three reports about 10 s apart and PvP
                // makes ten.
                if (Time.unscaledTime - _lastReport < 5f) return;
                _lastReport = Time.unscaledTime;
                Report("mission");
                Screenshot("mission");
                // The hack test runs only with the first PvP report.
                if (FleetSession.IsPvP && _reports == 0) StartHackTest();
                // For example, in co-op the third report raises _reports to 3, which is not below
                // 3, so the step goes on to the optional checks.
                if (++_reports < (FleetSession.IsPvP ? 10 : 3)) return;
                // Setting _done first means that when Fists returns here, this branch is skipped;
                // _reports is already past the limit, so the next report moves straight on.
                if (Settings.AutoTestFists.Value && FleetSession.IsPvP && _done < Step.Fists)
                {
                    _done = Step.Fists; Go(Step.Fists); _sequenceDone = false;
                    // Coroutines run on FleetRuntime because this static class has no
                    // MonoBehaviour of its own.
                    FleetRuntime.Instance.StartCoroutine(FistSequence());
                    break;
                }
                if (Settings.AutoTestRespawn.Value)
                {
                    Go(Step.Respawning); _sequenceDone = false;
                    FleetRuntime.Instance.StartCoroutine(RespawnSequence());
                    break;
                }
                Go(Step.Destroying);
                break;

            case Step.Fists:
                // Waits for the fist coroutine for up to 60 s and then carries on anyway with a
                // warning.
                if (!_sequenceDone && Since < 60f) return;
                if (!_sequenceDone) Log.Warn("[autotest] The fist test didn't finish in 60 s.");
                Go(Step.Report);
                break;

            case Step.Respawning:
                // Same wait as Fists with a 90 s limit; after it, destroying begins whether or not
                // the respawn check finished.
                if (!_sequenceDone && Since < 90f) return;
                if (!_sequenceDone) Log.Warn("[autotest] The respawn test didn't finish in 90 s.");
                Go(Step.Destroying);
                break;

            case Step.Destroying:
                if (Since < 20f) return;                 // let the destroyed ship settle
                // After the wait, reports the ship destroyed on the previous pass.
                if (_destroyed > 0)
                {
                    Report("after destroying ship " + DestroyList()[_destroyed - 1]);
                    Screenshot("destroyed");
                }
                // DestroyList is read again on each pass. For "2,3": destroy ship 2, wait 20 s,
                // report; destroy ship 3, wait 20 s, report; then go on. A failed shutdown stops
                // the destroying early.
                if (_destroyed < DestroyList().Length && ClientGame.Current?.GameState != ClientGameState.FailedShutdown)
                {
                    DestroyShip(DestroyList()[_destroyed++]);
                    Go(Step.Destroying);
                    break;
                }
                // The return check needs a live game that is not shutting down.
                if (Settings.AutoTestReturn.Value && ClientGame.Current != null && ClientGame.Current.GameState != ClientGameState.FailedShutdown)
                {
                    Go(Step.Returning); _sequenceDone = false;
                    FleetRuntime.Instance.StartCoroutine(ReturnSequence());
                    break;
                }
                // The jump check is only for co-op with the fleet active; otherwise the run ends
                // here.
                if (Settings.AutoTestJump.Value && FleetSession.Mode == FleetMode.Coop && FleetShips.Active) { StartJump(); break; }
                Finish();
                break;

            case Step.Returning:
                if (!_sequenceDone && Since < 180f) return;
                // Fails only if the sequence timed out and the game is also not back in the hub;
                // reaching the hub counts as success even without the final coroutine report.
                if (!_sequenceDone && !GameSessionManager.InHub) { Fail("never got back to the hub after RETURN TO HUB"); break; }
                Finish();
                break;

            case Step.Jumping:
                // Reports every 3 s while the jump plays out, takes screenshots only while fewer
                // than 12 have been taken in the run, and ends 75 s after Jumping began.
                if (Time.unscaledTime - _lastReport < 3f) return;
                _lastReport = Time.unscaledTime;
                Report("jump");
                if (_shots < 12) Screenshot("jump");
                if (Since > 75f) Finish();
                break;
        }
    }

    static void Host()
    {
        Log.Info("[autotest] Hosting a private test room.");
        // Each stage runs after the one before it succeeds; an error at any stage goes to Catch
        // and fails the run.
        PunSingleton<PhotonService>.I.CreateRoom(false, false)
            .Then(() => { PlatformAbstractionLayer.PAL.Matchmaking.CreateLobby(false); })
            .Then(() => { PunSingleton<PhotonService>.I.SetCurrentRoomPlayerLimit(1); })
            .Then(() => { PunSingleton<PhotonService>.I.SetCurrentRoomName("Fleet autotest"); })
            .Then(() =>
            {
                // Queues the lobby session before switching to the loading state that will load
                // it.
                GameSessionManager.Instance.SetNextGameSession(GameSessionLoadPromise.LoadLobbyData());
                Singleton<CG.GameLoopStateMachine.GameStateMachine>.Instance.ChangeState<CG.GameLoopStateMachine.GameStates.GSLoadingGame>();
            })
            .Catch(e => Fail("hosting failed: " + e.Message));
    }

    /// <summary>
    /// How many ships the test asks for, clamped to what the game allows (one to three).
    /// In PvP it is how many ships each team gets.
    /// </summary>
    static int TestShips => Mathf.Clamp(Settings.AutoTestShips.Value, 1, 3);

    static void StartMission()
    {
        // The mode setting picks the hub variant here and the team or crew handling in StartSoon.
        var mode = Settings.AutoTest.Value;
        Log.Info("[autotest] Starting a mission: " + mode + ", " + TestShips + (mode == AutoTestMode.PvP ? " ships per team." : " ships."));
        // The fleet variants set up the hub themselves; otherwise the endless quest is picked.
        if (mode == AutoTestMode.FleetPilgrimage) HubFleet.RequestVariant(HubVariant.FleetPilgrimage);
        else if (mode == AutoTestMode.PvP) HubFleet.RequestVariant(HubVariant.FleetBattle);
        else HubQuestManager.Instance.SelectQuest(DataTable<QuestTable>.Instance.EndlessQuest.AssetGuid);
        // The hub needs time to apply each request, so the remaining steps are spaced out in a
        // coroutine.
        FleetRuntime.Instance.StartCoroutine(StartSoon(mode));
    }

    /// <summary>
    /// GUIDs of hub loadouts (CharacterLayoutLoadout assets) to choose for ship 2 and
    /// onwards, from the AutoTestLoadouts setting, comma separated. Empty entries keep
    /// the ship's current loadout.
    /// </summary>
    static GUIDUnion[] LoadoutChoices()
    {
        // A null setting counts as empty, and empty text gives no entries instead of one blank
        // entry from Split.
        var text = (Settings.AutoTestLoadouts.Value ?? "").Trim();
        var parts = text.Length == 0 ? new string[0] : text.Split(',');
        // Index i holds the loadout for ship i + 2; blank or unreadable entries leave their
        // element unset.
        var guids = new GUIDUnion[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i].Trim();
            if (part.Length == 0) continue;
            // For "a,,b": ship 2 gets a, ship 3 keeps its loadout, ship 4 gets b, and a bad GUID
            // is logged with its ship number.
            try { guids[i] = new GUIDUnion(part); }
            catch { Log.Warn("[autotest] AutoTestLoadouts entry " + (i + 2) + " is not a loadout GUID: " + part); }
        }
        return guids;
    }

    /// <summary>AutoTestDestroy: ship numbers to destroy, comma separated, one per pass of the loop.</summary>
    static int[] DestroyList()
    {
        // For " 2, x,7,3": "x" becomes 0 and is dropped, 7 is out of the 1 to 6 range and is
        // dropped, giving [2, 3]. Duplicates are kept.
        return (Settings.AutoTestDestroy.Value ?? "").Split(',')
            .Select(t => t.Trim()).Where(t => t.Length > 0)
            .Select(t => int.TryParse(t, out var n) ? n : 0)
            .Where(n => n >= 1 && n <= 6).ToArray();
    }

    static void ChooseLoadouts()
    {
        var guids = LoadoutChoices();
        for (var i = 0; i < guids.Length; i++)
            if (!guids[i].IsNull && HubFleet.ChosenLoadout(i + 1) != guids[i])
                HubFleet.RequestLoadout(i + 1, guids[i]);
    }

    /// <summary>
    /// Asks the hub for what this test needs, gives it time to apply, then starts.
    /// </summary>
    static IEnumerator StartSoon(AutoTestMode mode)
    {
        // Each request gets 1.5 s to take effect before the next one, so loadouts are set after
        // the ship count.
        yield return new WaitForSeconds(1.5f);
        // Co-op asks for at least two ships, so a setting of 1 still gives a fleet.
        if (mode == AutoTestMode.PvP) HubFleet.RequestShipsPerTeam(TestShips);
        else HubFleet.RequestShipCount(Mathf.Max(2, TestShips));
        yield return new WaitForSeconds(1.5f);
        ChooseLoadouts();
        yield return new WaitForSeconds(1.5f);            // ask again in case the first request was reset
        ChooseLoadouts();
        yield return new WaitForSeconds(1.5f);
        // Checks every requested loadout again and warns about each one the hub did not keep.
        var guids = LoadoutChoices();
        for (var i = 0; i < guids.Length; i++)
            if (!guids[i].IsNull && HubFleet.ChosenLoadout(i + 1) != guids[i])
                Log.Warn("[autotest] Ship " + (i + 2) + "'s loadout was not taken: " + guids[i].AsHex() + ".");

        var hub = HubQuestManager.Instance;
        // Without a selected quest there is nothing to start, so the run fails and the coroutine
        // stops.
        if (hub == null || hub.SelectedQuest == null) { Fail("no mission is selected"); yield break; }

        if (mode == AutoTestMode.PvP)
        {
            Log.Info("[autotest] Hub lobby showing: " + PvpTeamScreen.Visible + ", picking: " + PvpTeams.HubChoosing +
                     ", ships " + HubFleet.PlannedShips + ", check: " + (PvpTeams.CheckTeams() ?? "ok") + ".");
            Screenshot("hub-teams");
            // Joins the first team, then confirms as host without waiting for other players.
            PvpTeams.Join(0);
            yield return new WaitForSeconds(1.5f);
            Screenshot("hub-teams-picked");
            PvpTeams.ForceConfirm();
            yield return new WaitForSeconds(1.5f);
            Log.Info("[autotest] Hub teams locked: " + PvpTeams.Locked + ", local team " +
                     FleetShips.TeamOfActor(FleetShips.LocalActor) + ", ship " + (FleetShips.CrewSlot(FleetShips.LocalActor) + 1) +
                     ", can edit ships " + string.Join(",", Enumerable.Range(1, HubFleet.PlannedShips).Select(n => n + ":" + FleetApi.CanEditShip(FleetShips.LocalActor, n))) + ".");
        }
        else if (HubFleet.PlannedShips > 1)
        {
            // The co-op test crews one of the ships itself; AutoTestCrewShip picks which.
            var who = Mathf.Clamp(Settings.AutoTestCrewShip.Value, 1, HubFleet.PlannedShips) - 1;
            // Logs the crew picker before and after joining, so a failed pick shows in the log.
            Log.Info("[autotest] Crews screen showing: " + PvpTeamScreen.Visible + ", picking: " + PvpTeams.HubChoosing +
                     ", check: " + (PvpTeams.CheckPicks() ?? "ok") + ".");
            Screenshot("hub-crews");
            // who is zero-based and clamped; for example AutoTestCrewShip 5 with 3 planned ships
            // gives 3, so who is 2.
            PvpTeams.Join(who);
            yield return new WaitForSeconds(1.5f);
            Screenshot("hub-crews-picked");
            Log.Info("[autotest] Local pick " + (FleetShips.CrewSlot(FleetShips.LocalActor) + 1) + ", check: " + (PvpTeams.CheckPicks() ?? "ok") + ".");
            PvpTeams.Confirm();
            yield return new WaitForSeconds(1.5f);
            Log.Info("[autotest] Crews locked: " + PvpTeams.Locked + ", screen showing " + PvpTeamScreen.Visible + ".");
        }

        Screenshot("hub");
        yield return new WaitForSeconds(0.5f);
        // Builds one line describing every planned ship, naming a type only where the hub forces
        // one.
        var plan = new StringBuilder();
        for (var i = 0; i < HubFleet.PlannedShips; i++)
            plan.Append(i == 0 ? "" : "; ").Append(HubFleet.ShipLabel(i)).Append(" = ")
                .Append(HubFleet.ShipDescription(i)).Append(HubFleet.ForcedType(i).IsNull ? "" : " (type " + FleetSlots.TypeName(HubFleet.ForcedType(i)) + ")");
        Log.Info("[autotest] Planned: " + HubFleet.PlannedMode + ", " + HubFleet.PlannedShips + " ships: " + plan + ".");
        // Starts the selected quest with the hub's own seeds; the Starting step then watches for
        // the mission.
        hub.StartQuest(hub.SelectedQuest, HubQuestManager.SessionStartType.Standard, hub.QuestSeed, hub.ChallengeSeed);
    }

    static void DestroyShip(int number)
    {
        // Ship numbers are one-based while BySlot is zero-based; only the master client destroys,
        // and anyone else just logs a warning.
        var ship = FleetShips.BySlot(number - 1);
        if (ship == null || !PhotonNetwork.IsMasterClient) { Log.Warn("[autotest] Ship " + number + " isn't there to destroy."); return; }
        Log.Info("[autotest] Destroying " + FleetShips.Describe(ship) + ".");
        ship.Kill();
    }

    /// <summary>
    /// The team screen is up. Pick a team a little while after it appears, and, as the host,
    /// confirm a little later.
    /// </summary>
    static float _teamScreenSeen = -1f;

    static void PickTeams()
    {
        // -1 means the screen has not been seen yet; the first sighting only records the time.
        if (_teamScreenSeen < 0) { _teamScreenSeen = Time.unscaledTime; Log.Info("[autotest] The PvP team screen is showing; spawning is on hold until the teams are confirmed."); return; }
        var elapsed = Time.unscaledTime - _teamScreenSeen;
        // Joins the first slot 3 s after the screen appeared.
        if (!_teamJoined && elapsed > 3f)
        {
            Screenshot("teams-empty");
            PvpTeams.Join(0);                       // take the first slot
            _teamJoined = true;
            return;
        }
        // Only the host confirms, 6 s after the screen appeared; any other client keeps waiting.
        if (_teamJoined && elapsed > 6f && PhotonNetwork.IsMasterClient)
        {
            Screenshot("teams-picked");
            Log.Info("[autotest] Confirming the teams (local player crew slot " + FleetShips.CrewSlot(FleetShips.LocalActor) + ").");
            PvpTeams.ForceConfirm();
            // float.MaxValue makes elapsed negative, so neither branch runs again in this run.
            _teamScreenSeen = float.MaxValue;
        }
    }

    /// <summary>
    /// Drops a hacking terminal on the floor in front of the player, then logs the hack
    /// access and which ships have a cockpit room.
    /// </summary>
    static void StartHackTest()
    {
        // Errors here are logged but do not stop the run.
        try
        {
            var me = CG.Game.Player.LocalPlayer.Instance;
            if (me != null && PrefabSpawnerSync.Instance != null && HackTerminal.Registered)
            {
                // The terminal is placed 1.2 m ahead of the player and one unit up along the
                // player's up axis.
                PrefabSpawnerSync.Instance.SpawnCloneStarObject(HackTerminal.Guid,
                    me.transform.position + me.transform.forward * 1.2f + me.transform.up, Quaternion.identity);
                Log.Info("[autotest] Spawned a hacking terminal in front of the player.");
            }
            // Slot 1 is the second ship, checked from side 0, with 30 passed to the debug check.
            Log.Info("[autotest] Hack: " + PvpHack.DebugAccess(FleetShips.BySlot(1), 0, 30) + ".");
            Log.Info("[autotest] Cockpits: " + string.Join(", ", FleetShips.All.Select(s => FleetShips.Describe(s) + " " + (PvpHack.CockpitRoom(s) != null))) + ".");
        }
        catch (Exception e) { Log.Failure("[autotest] hack test", e); }
    }

    /// <summary>How many hacking terminals are in the world right now.</summary>
    static string DescribeTerminals()
    {
        var n = 0;
        // Scans every carryable object in the scene and counts those HackTerminal recognises.
        foreach (var item in UnityEngine.Object.FindObjectsOfType<CG.Objects.CarryableObject>()) if (HackTerminal.Is(item)) n++;
        return n + " hacking terminal item(s) in the world";
    }

    /// <summary>
    /// Kills the local player, waits for the re-clone, and says which ship they came back
    /// on, which should be the ship they crew.
    /// </summary>
    static IEnumerator RespawnSequence()
    {
        var player = CG.Game.Player.LocalPlayer.Instance;
        var own = FleetShips.LocalShip;
        // Every exit from this coroutine sets _sequenceDone, so Respawning does not have to wait
        // out its 90 s.
        if (player == null || own == null) { Log.Warn("[autotest] Respawn test skipped: no character or no ship of their own."); _sequenceDone = true; yield break; }
        Log.Info("[autotest] Killing the local player aboard " + FleetShips.Describe(FleetShips.AboardShip(player)) +
                 "; they should be re-cloned on " + FleetShips.Describe(own) + ".");
        // Remembers the crew ship first, then kills the character and waits 4 s before reporting
        // the death.
        player.Die(CG.Game.DeathCause.Killed);
        yield return new WaitForSeconds(4f);
        Report("dead");
        Screenshot("dead");

        // Ask to be re-cloned by starting the respawn ability directly.
        player = CG.Game.Player.LocalPlayer.Instance;
        // Looks the character up again after the death, so the ability comes from whatever
        // LocalPlayer.Instance is now; without a ability the log says false.
        var ability = player != null && player.Locomotion != null ? player.Locomotion.GetAbility<ClonetubeRespawn>() : null;
        Log.Info("[autotest] Asking to be re-cloned: " + (ability != null && ability.StartAbility()) + ".");

        // Checks every 0.5 s for up to 40 s until a living character exists, then waits 4 s more
        // before checking the ship.
        var until = Time.unscaledTime + 40f;
        while (Time.unscaledTime < until && (CG.Game.Player.LocalPlayer.Instance == null || CG.Game.Player.LocalPlayer.Instance.IsDead))
            yield return new WaitForSeconds(0.5f);
        yield return new WaitForSeconds(4f);

        player = CG.Game.Player.LocalPlayer.Instance;
        var back = FleetShips.AboardShip(player);
        Log.Info("[autotest] Re-cloned: " + (player != null && !player.IsDead) + ", aboard " + FleetShips.Describe(back) +
                 " (should be " + FleetShips.Describe(own) + "): " + (back == own ? "RIGHT SHIP" : "WRONG SHIP") + ".");
        Report("re-cloned");
        Screenshot("recloned");
        _sequenceDone = true;
    }

    /// <summary>
    /// Raises the fists, punches three times, puts the fists back down, taking screenshots
    /// from the player's eyes and from a camera in front.
    /// </summary>
    static IEnumerator FistSequence()
    {
        // The whole sequence takes about 7 s, well inside the 60 s the Fists step allows.
        PvpPunch.ForceStanceForTest(true);
        yield return new WaitForSeconds(1.5f);
        Log.Info("[autotest] Fists up: stance " + PvpPunch.LocalStanceUp + ", " + FistPose.Describe() + ".");
        Screenshot("fists-eyes");

        // A camera from in front of the player shows the fists from the outside.
        GameObject rig = null;
        var player = CG.Game.Player.LocalPlayer.Instance;
        if (player != null)
        {
            // A Cinemachine virtual camera with priority 200 takes over the view while it exists;
            // destroying it later returns the view to the player's eyes.
            rig = new GameObject("__FleetAutotestCamera");
            var cam = rig.AddComponent<Cinemachine.CinemachineVirtualCamera>();
            cam.Priority = 200;
            var t = player.transform;
            // The eye point is 1.45 m up; the camera sits 1.6 m ahead and 0.5 m to the right,
            // turned back to face the eyes.
            var eyes = t.position + t.up * 1.45f;
            rig.transform.SetPositionAndRotation(eyes + t.forward * 1.6f + t.right * 0.5f,
                Quaternion.LookRotation(eyes - (eyes + t.forward * 1.6f + t.right * 0.5f), t.up));
        }

        yield return new WaitForSeconds(1f);
        Screenshot("fists-front");
        PvpPunch.PunchForTest();
        // The 0.1 s delay lets each screenshot catch the punch under way.
        yield return new WaitForSeconds(0.1f);
        Screenshot("punch-left");
        Log.Info("[autotest] Left punch: " + FistPose.Describe() + ".");
        yield return new WaitForSeconds(0.8f);
        PvpPunch.PunchForTest();
        yield return new WaitForSeconds(0.1f);
        Screenshot("punch-right");
        yield return new WaitForSeconds(0.8f);

        // Removing the camera before the last punch gives the first-person view of it.
        if (rig != null) UnityEngine.Object.Destroy(rig);
        yield return new WaitForSeconds(0.5f);
        Screenshot("punch-eyes-before");
        PvpPunch.PunchForTest();
        yield return new WaitForSeconds(0.1f);
        Screenshot("punch-eyes");
        yield return new WaitForSeconds(0.8f);

        // Releases the forced stance and waits before the final log and screenshot.
        PvpPunch.ForceStanceForTest(false);
        yield return new WaitForSeconds(1.5f);
        Log.Info("[autotest] Fists down: stance " + PvpPunch.LocalStanceUp + ", " + FistPose.Describe() + ".");
        Screenshot("fists-down");
        _sequenceDone = true;
    }

    /// <summary>
    /// Opens the escape menu, brings up RETURN TO HUB, closes the menus, returns to the hub
    /// and waits for it, then reports the crews.
    /// </summary>
    static IEnumerator ReturnSequence()
    {
        Log.Info("[autotest] RETURN TO HUB available: " + FleetReturn.Available + ".");
        // A failure to open the menu is logged, and the sequence still goes on to the return.
        try { MenuScreenController.Instance.Open<EscapeMenu>(); }
        catch (Exception e) { Log.Failure("[autotest] opening the escape menu", e); }
        yield return new WaitForSeconds(2f);
        Log.Info("[autotest] Escape menu open: " + MenuScreenController.IsOpen() + ", RETURN TO HUB shown: " + FleetReturn.ButtonShown + ".");
        Screenshot("escape-menu");

        // Bring up the RETURN TO HUB prompt for a screenshot, then close the menus and return directly.
        FleetReturn.AskForTest();
        yield return new WaitForSeconds(2f);
        Screenshot("return-popup");
        try
        {
            while (MenuScreenController.IsOpen()) MenuScreenController.Instance.CloseTop(true);
        }
        catch (Exception e) { Log.Failure("[autotest] closing the menus", e); }
        yield return new WaitForSeconds(1f);
        // Starts the return once the menus have had 1 s to close.
        FleetReturn.ReturnNow();

        // Waits up to 170 s, just inside the Returning step's 180 s, checking every second.
        var until = Time.unscaledTime + 170f;
        var tallied = false;
        while (Time.unscaledTime < until && !GameSessionManager.InHub)
        {
            // The tally screen is photographed once, 3 s after it first appears.
            if (!tallied && StateName() == "GSTallyScreen")
            {
                tallied = true;
                yield return new WaitForSeconds(3f);
                Screenshot("tally");
            }
            yield return new WaitForSeconds(1f);
        }
        // If the hub never came back, _sequenceDone stays false and Returning fails when its
        // timeout runs out.
        if (!GameSessionManager.InHub) yield break;
        // Gives the hub 10 s to load before logging the crews.
        yield return new WaitForSeconds(10f);
        Log.Info("[autotest] Back in the hub (state " + StateName() + "), crews " +
                 string.Join(", ", FleetShips.Crews().Values.Select(e => e.ToString())) + ".");
        Screenshot("hub-again");
        _sequenceDone = true;
    }

    static void StartJump()
    {
        // The step is set before the coroutine starts, so Jumping's timer covers the whole
        // sequence.
        Go(Step.Jumping);
        FleetRuntime.Instance.StartCoroutine(JumpSequence());
    }

    static IEnumerator JumpSequence()
    {
        var ships = FleetShips.AliveSlots();
        // Uses the highest-numbered live slot, the last entry in AliveSlots.
        var last = ships.Count > 0 ? FleetShips.BySlot(ships[ships.Count - 1]) : null;
        var system = last != null ? last.GetComponentInChildren<VoidJumpSystem>() : null;
        var lastDrive = last != null ? last.GetModule<VoidDriveModule>() : null;
        // Without a jump system and drive on that ship the check cannot run, so the run fails.
        if (system == null || lastDrive == null) { Fail("the last ship has no void jump system"); yield break; }

        Log.Info("[autotest] Setting the escape vector on " + FleetShips.Describe(last) + "'s system; every ship should take it.");
        // The exit vector is set only on the last ship's system; the next report shows what the
        // others took.
        system.ExitVectorSet(true);
        yield return new WaitForSeconds(2f);
        Report("escape vector");

        // Pull the last ship's lever first with every drive uncharged, then with every drive charged.

        foreach (var s in FleetShips.All)
        {
            var d = s.GetModule<VoidDriveModule>();
            // Clears every drive's charge so the first lever pull has nothing charged to work
            // with.
            if (d != null) d.JumpCharge = 0f;
        }
        Log.Info("[autotest] Pulling " + FleetShips.Describe(last) + "'s lever with uncharged drives: it should be refused.");
        lastDrive.TryStartImpulseJump();
        yield return new WaitForSeconds(2f);
        foreach (var s in FleetShips.All)
        {
            var d = s.GetModule<VoidDriveModule>();
            // Then charges every drive fully before the same ship's lever is pulled again.
            if (d != null) d.JumpCharge = 1f;
        }
        Log.Info("[autotest] Pulling " + FleetShips.Describe(last) + "'s lever with every drive charged: it should lead.");
        lastDrive.TryStartImpulseJump();
        yield return new WaitForSeconds(2f);
        // Slots are zero-based, so both numbers are shown one-based.
        Log.Info("[autotest] Lead ship now " + (VoidJumpLink.LeaderSlot + 1) + " (expected " + (FleetShips.Slot(last) + 1) + ").");
        Report("lever");

        // Now make the leader actually jump, so the others follow.

        var leader = FleetShips.BySlot(VoidJumpLink.LeaderSlot);
        var leaderSys = leader != null ? leader.GetComponentInChildren<VoidJumpSystem>() : null;
        if (leaderSys == null) { Fail("the lead ship has no void jump system"); yield break; }
        Log.Info("[autotest] Making " + FleetShips.Describe(leader) + " jump (debug charge + travel); the other ships should follow.");
        // The coroutine ends here; the Jumping step keeps reporting until 75 s have passed.
        leaderSys.DebugTransitionToRotatingState();
    }

    static void Finish()
    {
        // Makes a last report and screenshot, then moves to Done, which stops Tick but leaves the
        // game running.
        Report("final");
        Screenshot("final");
        Log.Info("[autotest] DONE. Leave the game running to look around, or close it.");
        Go(Step.Done);
    }

    static void Fail(string why)
    {
        // Moves to Done, so there are no further steps or timeouts once a failure is logged.
        Log.Error("[autotest] FAILED: " + why);
        Go(Step.Done);
    }

    /// <summary>
    /// Builds one multi-line log entry: per-ship lines, then crews, resources, PvP or co-op
    /// details, and the local view.
    /// </summary>
    public static void Report(string label)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[autotest] ---- report (" + label + ") ----");
        sb.AppendLine("  mode " + FleetSession.Mode + ", plan " + (FleetSession.Current != null ? FleetSession.Current.ToString() : "none") +
                      ", ships registered " + FleetShips.All.Count + ", active " + FleetShips.Active);
        // One line per registered ship; "?" means no jump system or active jump state.
        foreach (var s in FleetShips.All)
        {
            var system = s.GetComponentInChildren<VoidJumpSystem>();
            var tubes = s.GetModule<CloneTubeModule>();
            sb.AppendLine("  " + FleetShips.Describe(s) +
                          ": view " + FleetShips.ViewId(s) +
                          ", pos " + s.Platform.Position +
                          ", sector " + (s.Sector != null ? s.Sector.Id.ToString() : "none") +
                          ", jump " + (system != null && system.ActiveState != null ? system.ActiveState.GetType().Name : "?") +
                          ", hp " + s.HitPoints.ToString("0") +
                          ", clone tubes " + (tubes != null ? string.Join(",", tubes.CloneTubes.Select(t => t.Index)) : "none") +
                          ", crew " + FleetShips.CrewCount(FleetShips.Slot(s)) +
                          ", team " + FleetShips.TeamOfSlot(FleetShips.Slot(s)) +
                          ", faction " + s.faction +
                          (s.StartedDeath ? ", DYING" : ""));
        }
        sb.AppendLine("  crews: " + string.Join(", ", FleetShips.Crews().Values.Select(e => e.ToString())) +
                      "; lead ship " + (VoidJumpLink.LeaderSlot + 1) +
                      "; roster: " + string.Join(", ", (PvpRoster.Seats() ?? new System.Collections.Generic.List<RosterSeat>()).Select(r => r.ToString())));
        if (FleetShips.Active) sb.AppendLine("  resources: " + ShipResources.Describe() + (ShipResources.Active ? "" : " (per-ship resources off)"));
        if (FleetSession.IsPvP)
        {
            sb.AppendLine("  PvP: teams locked " + PvpTeams.Locked + ", choosing " + PvpTeams.Choosing +
                          ", team screen " + PvpTeamScreen.Visible + ", local team " + FleetShips.TeamOfActor(FleetShips.LocalActor) +
                          ", spectator " + FleetShips.IsSpectator(FleetShips.LocalActor) + ", watching " + FleetShips.Describe(FleetShips.Watched) +
                          ", loser " + PvpMatch.LoserTeam + ", local player faction " +
                          (CG.Game.Player.LocalPlayer.Instance != null ? CG.Game.Player.LocalPlayer.Instance.faction.ToString() : "-"));
            // Within each pair, the line is only written when the slot of a is not above that of
            // b, so each pair appears once.
            foreach (var a in FleetShips.All)
            {
                // A ship should only be hostile to the other team's ships.
                foreach (var b in FleetShips.All)
                    if (a != b && FleetShips.Slot(a) <= FleetShips.Slot(b))
                        sb.AppendLine("  PvP: " + FleetShips.Describe(a) + " / " + FleetShips.Describe(b) +
                                      ": hostile " + a.IsHostile(b) + "/" + b.IsHostile(a) +
                                      ", " + Vector3.Distance(a.transform.position, b.transform.position).ToString("0") + " m");
                // Which faction each of the ship's parts carries.
                sb.AppendLine("  PvP: " + FleetShips.Describe(a) + " parts " + FactionCounts(a) + "; turrets " + PvpTurrets.DescribeShip(a));
            }
            // Slot 1 is the second ship, which this line calls RED 1.
            var p1 = FleetShips.BySlot(1);
            sb.AppendLine("  PvP arena: " + PvpArena.Describe());
            if (p1 != null)
                sb.AppendLine("  PvP hack: BLUE door access to RED 1 " + PvpHack.HasAccess(0, p1) +
                              "; " + PvpBoarding.DescribeAccess(p1) + "; " + DescribeTerminals());
        }
        if (FleetSession.Mode == FleetMode.Coop)
            sb.AppendLine("  co-op: local ship " + (FleetShips.CrewSlot(FleetShips.LocalActor) + 1) +
                          ", spectator " + FleetShips.IsSpectator(FleetShips.LocalActor) +
                          ", watching " + FleetShips.Describe(FleetShips.Watched) +
                          ", RETURN TO HUB " + (FleetReturn.Available ? "available" : "not available"));
        // Puts side by side the ship the game thinks is the player's, the crew's ship, and the
        // ship the character is actually aboard.
        var gameShip = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
        var player = CG.Game.Player.LocalPlayer.Instance;
        sb.AppendLine("  game's player ship = " + FleetShips.Describe(gameShip) + ", local crew ship = " + FleetShips.Describe(FleetShips.LocalShip) +
                      ", aboard = " + FleetShips.Describe(FleetShips.AboardShip(player)) +
                      ", local character " + (player == null ? "none" : (player.IsDead ? "dead" : "alive") + " at " + player.transform.position.ToString("0")) +
                      ", spectating " + Spectator.Active +
                      ", game state " + StateName());
        // Reads 0 for the player limit when there is no room.
        sb.AppendLine("  active sector " + (GameSessionManager.ActiveSector != null ? GameSessionManager.ActiveSector.Id.ToString() : "none") +
                      ", room players " + PhotonNetwork.PlayerList.Length + "/" + (PhotonNetwork.CurrentRoom?.MaxPlayers ?? 0));
        Log.Info(sb.ToString());
    }

    /// <summary>
    /// How many pieces of each faction a ship and its hull carry.
    /// </summary>
    static string FactionCounts(PlayerControlledShip ship)
    {
        // Sorted by faction id so the output order is stable; inactive children are counted too.
        var counts = new System.Collections.Generic.SortedDictionary<int, int>();
        var all = new System.Collections.Generic.List<OrbitObject>(ship.GetComponentsInChildren<OrbitObject>(true));
        if (ship.Hull != null) all.AddRange(ship.Hull.GetComponentsInChildren<OrbitObject>(true));
        // For example, parts with factions 2, 2 and 5 give "faction 2 x2, faction 5 x1".
        foreach (var part in all) counts[part.faction] = counts.TryGetValue(part.faction, out var n) ? n + 1 : 1;
        return string.Join(", ", counts.Select(p => "faction " + p.Key + " x" + p.Value));
    }

    static void Screenshot(string label)
    {
        try
        {
            // The folder is created on every call, so deleting it in the middle of a run is fine.
            var dir = Path.Combine(Paths.BepInExRootPath, "fleet-autotest");
            Directory.CreateDirectory(dir);
            // File names look like "07-mission.png"; the counter goes up before the capture, so a
            // failed capture still uses up its number.
            var path = Path.Combine(dir, (++_shots).ToString("00") + "-" + label + ".png");
            // Unity writes the file at the end of the frame, so the image shows the frame in which
            // this was called.
            ScreenCapture.CaptureScreenshot(path);
            Log.Info("[autotest] screenshot " + path);
        }
        catch (Exception e) { Log.Failure("[autotest] screenshot", e); }
    }
}
