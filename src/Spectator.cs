/*
 * Runs a spectator camera for a local player who has a spectator crew entry and either has no
 * character while a spawn has been requested, or is dead and their ship is gone or the death scene
 * has run its time. Frame is called every frame: ShouldWatch decides, and Begin or End switches
 * over only when that decision changes. While watching, Follow rereads the living ships at most
 * every quarter second, orders them by team, reads the cycle, look and zoom input, and places a
 * Cinemachine virtual camera behind the watched ship, while the overlay label and notice lines are
 * kept current. The Harmony patches read the shared _active flag to keep the game's HUD screens
 * off, block respawning and the spawn queue, stop the spawn state timing out, and show the ships'
 * hulls from outside. HandleMatchEnd finishes the match for a player who has no character when the
 * mission ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using CG.Client;
using CG.Client.Audio;
using CG.Client.Player.HUD;
using CG.Client.UI;
using CG.Game;
using CG.Game.Player;
using CG.GameLoopStateMachine.GameStates;
using CG.Graphics;
using CG.Space;
using CG.Ship.Modules;
using Cinemachine;
using Gameplay.Atmosphere;
using Gameplay.Chat;
using HarmonyLib;
using Photon.Realtime;
using Knife.HDRPOutline.Core;
using UI.Core;
using UI.MainHUD;
using UI.PilotHUD;
using UI.ObjectMarker;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Opsive.Shared.Events;
using Label = UnityEngine.UIElements.Label;

namespace VoidCrewFleet
{
    /// <summary>
    /// All state is static, so there is one spectator view per game client. Frame is the only entry
    /// point that changes _active; the patches only read it.
    /// </summary>
    internal static class Spectator
    {
        public const string Feature = "Spectators";

        /// <summary>
        /// Priority given to the virtual camera while watching; End sets it back to 0, and the
        /// Cinemachine brain follows whichever active virtual camera has the highest priority.
        /// </summary>
        private const int CameraPriority = 100;
        /// <summary>
        /// Unscaled seconds a dead spectator whose ship still exists waits before the camera takes
        /// over; a death first seen at 100 s starts the view after 115 s.
        /// </summary>
        private const float DeathSceneSeconds = 15f;
        /// <summary>
        /// Height above the averaged fleet position where the camera sits when no ship is chosen;
        /// FarClipPlane in EnsureRig is set beyond it.
        /// </summary>
        private const float NeutralHeight = 20000f;
        /// <summary>
        /// Minimum unscaled seconds between two throttled ship reads in ReadShips.
        /// </summary>
        private const float ShipReadSeconds = 0.25f;
        /// <summary>
        /// Each notice line lives this long after it arrives.
        /// </summary>
        private const float NoticeSeconds = 10f;
        /// <summary>
        /// Opacity is the remaining time divided by this, clamped to 1, so a line stays fully
        /// opaque for its first 8 seconds and is at 0.5 with 1 second left.
        /// </summary>
        private const float NoticeFadeSeconds = 2f;
        /// <summary>
        /// Sets the size of the notice arrays and the number of subtitle textboxes built by
        /// MakeLabel.
        /// </summary>
        private const int NoticeLines = 3;
        /// <summary>
        /// Game members looked up by name for reflection; every use checks them for null before
        /// using them.
        /// </summary>
        private static readonly MethodInfo GsIngameEnded = GameMember.Method(typeof(GSIngame), "OnGameEnded");
        private static readonly FieldInfo ForceRespawnButton = GameMember.Field(typeof(MainMenu), "_forceRespawnButton");
        private static readonly MethodInfo PlayerEnteredRoomMethod = GameMember.Method(typeof(LocalPlayer), "PlayerEnteredRoom");
        /// <summary>
        /// The static method the transpiler calls in place of LocalPlayer.PlayerEnteredRoom.
        /// </summary>
        private static readonly MethodInfo EnteredRoomMethod = AccessTools.Method(typeof(Spectator), nameof(EnteredRoom));

        // ---------------------------------------------------------------------
        // The camera
        // ---------------------------------------------------------------------

        private static GameObject _rig;
        /// <summary>
        /// Made once by EnsureRig, together with _rig, and kept across scene loads.
        /// </summary>
        private static CinemachineVirtualCamera _camera;
        private static bool _active;
        /// <summary>
        /// Slot of the ship being watched; -1 means no ship is chosen and the camera hangs above
        /// the fleet.
        /// </summary>
        private static int _watching = -1;
        /// <summary>
        /// Camera yaw in degrees, which Watch sets to the ship's heading so the view starts from
        /// behind it.
        /// </summary>
        private static float _yaw;
        /// <summary>
        /// Pitch in degrees, kept within -75 to 75 by Follow; positive values look down on the
        /// ship.
        /// </summary>
        private static float _pitch = 12f;
        /// <summary>
        /// Distance from the target, kept within 40 to 400 by the mouse wheel.
        /// </summary>
        private static float _distance = 110f;
        /// <summary>
        /// Unscaled time the local player was first seen dead; -1 means no death is being timed.
        /// </summary>
        private static float _deadSince = -1f;
        /// <summary>
        /// Cache for Target, valid only while _targetShip is the ship being watched.
        /// </summary>
        private static Transform _target;
        private static PlayerControlledShip _targetShip;

        /// <summary>
        /// Living ship slots, refilled by ReadShips; FindShips and FleetMiddle read it.
        /// </summary>
        private readonly static List<int> LivingSlots = new List<int>();
        /// <summary>
        /// Negative infinity makes the next throttled ReadShips call read again.
        /// </summary>
        private static float _shipsReadAt = float.NegativeInfinity;
        /// <summary>
        /// The watch order FindShips builds each frame: own team first, then the others.
        /// </summary>
        private readonly static List<int> ShipList = new List<int>();

        // ---------------------------------------------------------------------
        // The screen
        // ---------------------------------------------------------------------

        private static float _nextPrepare;
        /// <summary>
        /// Keeps HandleMatchEnd to one run per match end; it is cleared once the game leaves the
        /// return-to-menu state.
        /// </summary>
        private static bool _endHandled;
        /// <summary>
        /// The overlay holding the label and notices, made once and then only shown or hidden.
        /// </summary>
        private static UIDocument _document;
        /// <summary>
        /// Whether a menu was open when the label was last shown or hidden, so ShowLabel runs only
        /// when that changes.
        /// </summary>
        private static bool _labelUnderMenu;
        private static Label _header;
        private static Label _title;
        /// <summary>
        /// Set to null by GiveKeys when the prompts can't be given keys; UpdateLabel then names the
        /// keys as text.
        /// </summary>
        private static KeyBindVE _previousPrompt;
        private static KeyBindVE _nextPrompt;
        /// <summary>
        /// Set once GiveKeys has made its one attempt, whether it worked or not.
        /// </summary>
        private static bool _keysGiven;
        private static Label _shipKeys;
        private static Label _look;
        /// <summary>
        /// The HUD canvas HideGameScreens turned off, so RestoreHudWhenPlaying can turn it back on.
        /// </summary>
        private static Canvas _hiddenCanvas;
        /// <summary>
        /// Set by End; while set, every idle frame checks whether the HUD can be brought back.
        /// </summary>
        private static bool _restoreHud;

        /// <summary>
        /// Read by other code, for example to decide whether a notice is worth sending.
        /// </summary>
        public static bool Active
        {
            get { return _active; }
        }

        private static int LocalActor
        {
            get { return FleetShips.LocalActor; }
        }

        // ---------------------------------------------------------------------
        // Who is watching which ship
        // ---------------------------------------------------------------------

        public static bool CrewsSet
        {
            // True only for a fleet of at least two ships: always in Coop, and in PvP once the
            // teams are locked. No plan, a single ship or an unlocked PvP match all give false.
            get
            {
                FleetPlan plan = FleetSession.Current;
                if (plan == null || plan.ShipCount < 2)
                    return false;
                if (plan.Mode == FleetMode.Coop)
                    return true;
                return plan.Mode == FleetMode.PvP && PvpTeams.Locked;
            }
        }

        /// <summary>
        /// Reports Playing unless crews are set, the actor has a spectator entry and their
        /// character is missing or dead; only then is the entry's own state returned.
        /// </summary>
        public static CrewState WatchState(int actor)
        {
            CrewEntry entry;
            if (!CrewsSet || !FleetShips.TryGetEntry(actor, out entry) || !entry.IsSpectator)
                return CrewState.Playing;
            // The local actor's character comes from LocalPlayer.Instance and everyone else's from
            // FleetShips.
            CG.Game.Player.Player body = actor == LocalActor ? LocalPlayer.Instance : FleetShips.CharacterOf(actor);
            if (body != null && !PlayerLife.IsDead(body))
                return CrewState.Playing;
            return entry.State;
        }

        // ---------------------------------------------------------------------
        // The loop that decides, each frame, whether this player is watching
        // ---------------------------------------------------------------------

        public static void Frame()
        {
            // Any exception is logged and the frame is dropped; the next frame tries again with
            // the state left as it was.
            try
            {
                CrewEntry entry;
                bool should = ShouldWatch(out entry);
                // Begin and End run only when the decision changes, so each runs once per switch.
                if (should && !_active)
                    Begin(entry);
                else if (!should && _active)
                    End();

                // While watching, the camera and the notice fading run each frame. Otherwise the
                // rig and overlay are built ahead of time and the HUD is restored once there is a
                // living character again.
                if (_active)
                {
                    Follow(entry);
                    FadeNotices();
                }
                else
                {
                    if (_restoreHud)
                        RestoreHudWhenPlaying();
                    Prepare();
                }
                // Runs in both states, because the match can end for a player with no character
                // before the camera has started.
                HandleMatchEnd();
            }
            catch (Exception ex)
            {
                Log.Failure("Running the spectator view", ex);
            }
        }

        /// <summary>
        /// entry is filled whenever the player has a crew entry, even when the answer is false;
        /// Frame passes it on to Follow.
        /// </summary>
        private static bool ShouldWatch(out CrewEntry entry)
        {
            entry = default(CrewEntry);
            // Leaving the fleet match clears the death clock, so a later death starts a new
            // 15-second count.
            if (!CrewsSet || GameSessionManager.InHub || !FleetRuntime.GameReady)
            {
                _deadSince = -1f;
                return false;
            }
            ClientGame game = ClientGame.Current;
            // A game on its way back to the main menu never starts or keeps the view.
            if (game == null || game.GameState == ClientGameState.ReturnToMainMenu)
                return false;

            // Only a player with a spectator crew entry is ever watched for.
            if (!FleetShips.TryGetEntry(LocalActor, out entry) || !entry.IsSpectator)
            {
                _deadSince = -1f;
                return false;
            }

            LocalPlayer local = LocalPlayer.Instance;
            if (local == null)
            {
                // No character yet: the camera belongs here only during the
                // spawn state, once a spawn has been requested.
                var machine = ToolClasses.Singleton<CG.GameLoopStateMachine.GameStateMachine>.Instance;
                var spawning = machine != null ? (machine.CurrentState as GSSpawn) : null;
                return spawning != null && spawning.requestedSpawn;
            }

            if (!local.IsDead)
                return false; // a living player needs no spectator camera
            // Dead: watch at once if their ship is gone, otherwise once the
            // death scene has had its time.
            if (_deadSince < 0f)
                _deadSince = Time.unscaledTime;
            // If the crew's ship no longer exists the view starts at once; otherwise only after 15
            // seconds, for example at 115.1 s for a death first seen at 100 s.
            return FleetShips.BySlot(entry.Slot) == null || Time.unscaledTime - _deadSince > DeathSceneSeconds;
        }

        /// <summary>
        /// Called once on the frame ShouldWatch turns true. The rig must exist before its priority
        /// is set, and _watching is reset before the ships are read so that Watch starts on the
        /// first ship in the list.
        /// </summary>
        private static void Begin(CrewEntry entry)
        {
            _active = true;
            _restoreHud = false;
            // Clearing _labelSet makes the next UpdateLabel rewrite the label even if nothing has
            // changed since the last session.
            _labelSet = false;
            EnsureRig();
            _rig.SetActive(true);
            _camera.Priority = CameraPriority;

            _watching = -1;
            // Passing true skips the quarter-second throttle, so the first frame sees the ships as
            // they are now.
            ReadShips(true);
            FindShips(entry);
            // With an empty list (a waiting crew with no team) no ship is chosen and Follow hangs
            // the camera above the fleet.
            Watch(ShipList.Count > 0 ? ShipList[0] : -1, true);

            try
            {
                // The screen is faded to clear over one second; a failure is only logged, and
                // Begin carries on.
                if (ToolClasses.Singleton<FadeController>.Instance != null)
                    ToolClasses.Singleton<FadeController>.Instance.FadeToClear(null, 1f);
            }
            catch (Exception ex)
            {
                Log.Failure("Fading the spectator view in", ex);
            }
            // The HUD goes first, then the ships are switched to their outside look so the hulls
            // show from the camera's position.
            HideGameScreens(entry.State);
            ShowShipsFromSpace();
            // The game's audio is told the spawn sequence is over; a failure
            // here is ignored.
            try
            {
                if (SnapshotController.Instance != null)
                    SnapshotController.Instance.OnSpawnSequenceCompleted();
            }
            catch { }
            // Starting from "no menu" means Follow's first frame hides the label again if a menu
            // is in fact open.
            _labelUnderMenu = false;
            ShowLabel(true);
            // A log line that records which ship is watched first, or that none is.
            Log.Info("Spectating (" + entry.State + "): " + (_watching >= 0
                ? FleetShips.Describe(FleetShips.BySlot(_watching))
                : "no ship until they are on a team") + ".");
        }

        /// <summary>
        /// Undoes Begin: the camera loses its priority, the watched ship and the Target cache are
        /// cleared, notices are dropped and the label is hidden.
        /// </summary>
        private static void End()
        {
            _active = false;
            _deadSince = -1f;
            _labelSet = false;
            if (_rig != null)
            {
                // _camera is only checked through _rig, as EnsureRig always makes the two
                // together.
                _camera.Priority = 0;
                _rig.SetActive(false);
            }
            FleetShips.Watched = null;
            _target = null;
            _targetShip = null;
            ClearNotices();
            ShowLabel(false);
            OutlineObject.ForceAllDisabled = false;
            // Put the game's screens back once they have a character again.
            _restoreHud = CrewsSet && !GameSessionManager.InHub;
            Log.Info("Spectating ended.");
        }

        /// <summary>
        /// The game's own screens are drawn for a player with a character, and
        /// left alone they sit on top of the spectator view. They are switched
        /// off here, and the text chat is kept on.
        /// </summary>
        private static void HideGameScreens(CrewState state)
        {
            // The text chat is switched back on: through the HUD's toggle state
            // while a menu is open, otherwise through the same event the menus
            // use.
            try
            {
                // Which of the two routes is used depends on whether a menu screen is open at the
                // moment the view starts.
                if (MenuScreenController.IsOpen())
                    MainHUDUI.UIToggleState = true;
                else if (ViewEventBus.Instance != null)
                    ViewEventBus.Instance.OnUIToggle.Publish(true);
            }
            catch (Exception ex)
            {
                Log.Failure("Switching the game's text chat back on for the spectator view", ex);
            }
            // The HUD's canvas, the main HUD and the spawn queue display go.
            try
            {
                HUD_LayoutContainer layout = HUD_LayoutContainer.Instance;
                // The Canvas above the HUD layout is switched off and remembered so it can be
                // switched back on later.
                Canvas screen = layout != null ? layout.GetComponentInParent<Canvas>() : null;
                if (screen != null)
                {
                    screen.enabled = false;
                    _hiddenCanvas = screen;
                }

                MainHUDUI main = ToolClasses.Singleton<MainHUDUI>.Instance;
                // The main HUD's UIDocument is hidden through KeepHudHidden, which
                // HudEnablePostfix repeats whenever the HUD enables itself.
                KeepHudHidden(main != null ? main.GetComponent<UIDocument>() : null);

                // Publishing false takes the spawn queue display down.
                if (ViewEventBus.Instance != null)
                    ViewEventBus.Instance.OnLocalPlayerSpawnQueueChanged.Publish(false);

                // The loading screen, if it is still up, is switched off too.
                Scene loading = SceneManager.GetSceneByBuildIndex(CloneStarConstants.LoadingScreenSceneIndex);
                // The loading screen's roots are only deactivated here; HandleMatchEnd is the code
                // that unloads that scene.
                if (loading.IsValid() && loading.isLoaded)
                    foreach (GameObject root in loading.GetRootGameObjects())
                        root.SetActive(false);
            }
            catch (Exception ex)
            {
                Log.Failure("Lifting the game's screens for the spectator view", ex);
            }
        }

        // ---------------------------------------------------------------------
        // The camera over the fleet
        // ---------------------------------------------------------------------

        /// <summary>
        /// Hides the HUD's document, switches every outline off and tells the
        /// voice panel its conditions are not met. The HUD switches itself back
        /// on while the spectator view is up, so this runs again each time it
        /// does (see HudEnablePostfix).
        /// </summary>
        private static void KeepHudHidden(UIDocument hud)
        {
            // Setting display to None hides the whole document without destroying it.
            if (hud != null && hud.rootVisualElement != null)
                hud.rootVisualElement.style.display = DisplayStyle.None;
            // This flag is global, so outlines are switched off everywhere, not just on the
            // watched ship.
            OutlineObject.ForceAllDisabled = true;
            if (ViewEventBus.Instance != null)
                ViewEventBus.Instance.VoipPanelConditionsChanged.Publish(
                    VoipPanelController.VoipPanelShowStates.ConditionNotMet, true);
        }

        /// <summary>
        /// Called each idle frame while _restoreHud is set, and only clears it once the HUD has
        /// actually been restored.
        /// </summary>
        private static void RestoreHudWhenPlaying()
        {
            // Once out of a fleet match, the pending restore and the remembered canvas are both
            // dropped.
            if (GameSessionManager.InHub || !CrewsSet)
            {
                _restoreHud = false;
                _hiddenCanvas = null;
                return;
            }
            LocalPlayer local = LocalPlayer.Instance;
            // Keeps waiting while there is no character yet or the character is dead.
            if (local == null || local.IsDead)
                return;
            MainHUDUI hud = ToolClasses.Singleton<MainHUDUI>.Instance;
            if (hud != null && !hud.enabled)
                return; // still being set up

            // Cleared before the try, so a failure is logged once instead of being retried every
            // frame.
            _restoreHud = false;
            try
            {
                if (_hiddenCanvas != null)
                    _hiddenCanvas.enabled = true;
                _hiddenCanvas = null;
                if (ViewEventBus.Instance != null)
                    ViewEventBus.Instance.OnUIToggle.Publish(true);
            }
            catch (Exception ex)
            {
                Log.Failure("Bringing the game's HUD back after the spectator view", ex);
            }
        }

        /// <summary>
        /// Harmony passes the patched instance's private doc field through the triple-underscore
        /// parameter, so the document being enabled is hidden again.
        /// </summary>
        [GamePatch(Feature, "UI.MainHUD.MainHUDUI", "EnableUI", PatchKind.Postfix, Optional = true)]
        private static void HudEnablePostfix(UIDocument ___doc)
        {
            if (!_active)
                return;
            try { KeepHudHidden(___doc); }
            catch (Exception ex) { Log.Failure("Keeping the game's HUD hidden for the spectator view", ex); }
        }

        /// <summary>
        /// The game's other screens - the context prompt, the object markers,
        /// the weapon and pilot HUDs and the HUD toggle - are kept switched off
        /// while the spectator view is up.
        /// </summary>
        [GamePatch(Feature, "ContextInfoDisplay", "EnableUI", PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "UI.ObjectMarker.ObjectMarkerViewer", "EnableUI", PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "UI.PilotHUD.WeaponHUD", "EnableUI", PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "UI.PilotHUD.PilotHUD", "EnableUI", PatchKind.Prefix, Optional = true)]
        [GamePatch(Feature, "Code.Gameplay.Player.HUD.HUD_ToggleBehavior", "EnableUI", PatchKind.Prefix, Optional = true)]
        private static void ScreenTogglePrefix(ref bool enable)
        {
            // Every enable request made while watching becomes a disable; disable requests and all
            // requests outside the view pass through unchanged.
            if (_active)
                enable = false;
        }

        private static void EnsureRig()
        {
            // Built only once; DontDestroyOnLoad keeps the rig alive across scene changes.
            if (_rig != null)
                return;
            _rig = new GameObject("__FleetSpectatorCamera");
            _rig.layer = 0;
            UnityEngine.Object.DontDestroyOnLoad(_rig);
            _camera = _rig.AddComponent<CinemachineVirtualCamera>();
            // m_Lens is a struct, so it is copied, changed and written back.
            var lens = _camera.m_Lens;
            lens.FieldOfView = 70f;
            lens.NearClipPlane = 0.1f;
            // Far enough to see the fleet from the 20000-unit neutral height.
            lens.FarClipPlane = 60000f;
            _camera.m_Lens = lens;
            _camera.Priority = 0;
            // A room point of its own, so the atmosphere is read from where
            // the camera is.
            _rig.AddComponent<RoomPoint>();
            // Left inactive until Begin turns it on.
            _rig.SetActive(false);
        }

        /// <summary>
        /// now = true ignores the throttle; otherwise a read at 10.2 s after one at 10.1 s is
        /// skipped, while one at 10.36 s goes ahead.
        /// </summary>
        private static void ReadShips(bool now)
        {
            float now_t = Time.unscaledTime;
            if (!now && now_t - _shipsReadAt < ShipReadSeconds)
                return;
            _shipsReadAt = now_t;
            FleetShips.AliveSlots(LivingSlots);
        }

        /// <summary>
        /// A spectator watches the ships of their own team first, then the
        /// others. A crew still waiting for a place sees only its own team, and
        /// nothing while it has none.
        /// </summary>
        private static void FindShips(CrewEntry entry)
        {
            // For example, with living slots 0 to 3 on teams 0, 1, 1, 0 and a lost crew on team 1,
            // the list is 1, 2, 0, 3. A waiting crew on team 1 gets 1, 2, and a waiting crew with
            // no team gets nothing.
            ShipList.Clear();
            if (entry.State == CrewState.Waiting && entry.Team < 0)
                return;
            foreach (int slot in LivingSlots)
                if (FleetShips.TeamOfSlot(slot) == entry.Team)
                    ShipList.Add(slot);
            if (entry.State == CrewState.Waiting)
                return;
            foreach (int slot in LivingSlots)
                if (FleetShips.TeamOfSlot(slot) != entry.Team)
                    ShipList.Add(slot);
        }

        /// <summary>
        /// Also publishes the ship through FleetShips.Watched. With turnBehind the yaw matches the
        /// ship's heading, so the camera starts right behind it.
        /// </summary>
        private static void Watch(int slot, bool turnBehind)
        {
            _watching = slot;
            var ship = FleetShips.BySlot(slot);
            FleetShips.Watched = ship;
            if (ship != null && turnBehind)
                _yaw = ship.transform.eulerAngles.y;
        }

        /// <summary>The helm's external camera where the ship has one,
        /// otherwise the ship itself.</summary>
        private static Transform Target(PlayerControlledShip ship)
        {
            // The cache is used only while the same ship is asked for and the cached Transform
            // still exists. A change of ship, or a destroyed transform, makes it look the target
            // up again.
            if (ship == _targetShip && _target != null)
                return _target;
            _targetShip = ship;
            _target = ship.transform;
            // If the helm lookup throws, the ship's own transform stays as the target.
            try
            {
                Helm helm = ship.GetModule<Helm>();
                if (helm != null && helm.ExternalCamera != null)
                    _target = helm.ExternalCamera.transform;
            }
            catch { }
            return _target;
        }

        /// <summary>
        /// Averages the positions of the living ships that can still be found. Ships at x = 0 and x
        /// = 100 give x = 50. If none can be found it returns false and the camera is not moved.
        /// </summary>
        private static bool FleetMiddle(out Vector3 middle)
        {
            middle = Vector3.zero;
            int n = 0;
            foreach (int slot in LivingSlots)
            {
                PlayerControlledShip ship = FleetShips.BySlot(slot);
                if (ship == null)
                    continue;
                middle += ship.transform.position;
                n++;
            }
            if (n == 0)
                return false;
            middle /= n;
            return true;
        }

        private static bool Typing
        {
            get
            {
                TextChat chat = TextChat.Instance;
                return chat != null && chat.TextingEnabled;
            }
        }

        /// <summary>
        /// Called every frame while watching. It rebuilds the watch list from the cached slots,
        /// handles cycling, look and zoom, places the rig, and finally refreshes the label.
        /// </summary>
        private static void Follow(CrewEntry entry)
        {
            ReadShips(false);
            FindShips(entry);
            // With no ships left the camera stays where it is. The only exception is a waiting
            // crew with no team, which goes on to the overhead view above the fleet.
            if (ShipList.Count == 0)
            {
                // There is no ship left to watch: the camera holds where it is,
                // unless they are still waiting for a team.
                if (_watching >= 0)
                    Watch(-1, false);
                if (entry.State != CrewState.Waiting || entry.Team >= 0)
                    return;
            }
            else if (!ShipList.Contains(_watching))
            {
                Watch(ShipList[0], true);
            }

            // Later checks overwrite earlier ones, so pressing E and Q in the same frame gives -1.
            int cycle = 0;

            // While a menu is open the label is hidden and the view takes no
            // input.
            bool underMenu = MenuScreenController.IsOpen();
            if (underMenu != _labelUnderMenu)
            {
                _labelUnderMenu = underMenu;
                ShowLabel(!underMenu);
            }
            // While the spectator is typing, the keys and the mouse belong to
            // the chat.
            bool blocking = underMenu || Typing;
            // Null devices mean that no input of any kind is read while a menu is open or the
            // player is typing.
            Keyboard key = blocking ? null : Keyboard.current;
            Mouse mouse = blocking ? null : Mouse.current;
            Gamepad pad = blocking ? null : Gamepad.current;
            if (key != null && (key.eKey.wasPressedThisFrame || key.rightArrowKey.wasPressedThisFrame))
                cycle = 1;
            if (key != null && (key.qKey.wasPressedThisFrame || key.leftArrowKey.wasPressedThisFrame))
                cycle = -1;
            if (mouse != null && mouse.leftButton.wasPressedThisFrame)
                cycle = 1;
            if (mouse != null && mouse.rightButton.wasPressedThisFrame)
                cycle = -1;
            if (pad != null && pad.rightShoulder.wasPressedThisFrame)
                cycle = 1;
            if (pad != null && pad.leftShoulder.wasPressedThisFrame)
                cycle = -1;
            if (cycle != 0 && ShipList.Count > 1)
            {
                // Adding Count keeps the index from going negative: with three ships, index 0 and
                // cycle -1 give (0 - 1 + 3) % 3 = 2, which wraps round to the last ship.
                int at = (ShipList.IndexOf(_watching) + cycle + ShipList.Count) % ShipList.Count;
                Watch(ShipList[at], true);
            }

            Vector2 look = Vector2.zero;
            if (mouse != null)
                look += mouse.delta.ReadValue() * 0.12f;
            if (pad != null)
                look += pad.rightStick.ReadValue() * (120f * Time.unscaledDeltaTime);
            _yaw += look.x;
            // Upward movement lowers the pitch; from the default of 12, an upward look of 20
            // degrees gives -8, and the result never goes past ±75.
            _pitch = Mathf.Clamp(_pitch - look.y, -75f, 75f);
            if (mouse != null)
            {
                float wheel = mouse.scroll.ReadValue().y;
                // Each wheel step scales the distance by 0.9 toward the ship or 1.1 away from it,
                // so 110 becomes 99 or 121, always within 40 to 400.
                if (Mathf.Abs(wheel) > 0.01f)
                    _distance = Mathf.Clamp(_distance * (1f - Mathf.Sign(wheel) * 0.1f), 40f, 400f);
            }

            PlayerControlledShip watched = FleetShips.BySlot(_watching);
            if (watched != null)
            {
                // Behind the ship and looking at it. _yaw and _pitch are the
                // offset directly.
                Quaternion offset = Quaternion.Euler(_pitch, _yaw, 0f);
                _rig.transform.SetPositionAndRotation(
                    Target(watched).position - offset * Vector3.forward * _distance, offset);
            }
            else
            {
                // The watched ship is gone: the ships are read again on the
                // next frame. With no ship chosen at all, the camera sits high
                // above the middle of the fleet.
                if (_watching >= 0)
                {
                    // A chosen ship that can't be found forces a fresh read next frame, and the
                    // camera and label are left as they are for this one.
                    _shipsReadAt = float.NegativeInfinity;
                    return;
                }
                Vector3 middle;
                if (!FleetMiddle(out middle))
                    return;
                // The camera looks straight down on the fleet, turned by _yaw.
                _rig.transform.SetPositionAndRotation(
                    middle + Vector3.up * NeutralHeight, Quaternion.Euler(90f, _yaw, 0f));
            }
            // Passes -1 when no ship is shown, so the label shows the waiting text.
            UpdateLabel(entry, watched != null ? _watching : -1);
        }

        // ---------------------------------------------------------------------
        // The identification along the top
        // ---------------------------------------------------------------------

        private static bool _labelSet;
        /// <summary>
        /// The values last written to the label; UpdateLabel skips the rewrite while all of them
        /// match and _labelSet is true.
        /// </summary>
        private static CrewState _labelState;
        private static int _labelTeam;
        private static int _labelSlot;
        private static int _labelShips;

        /// <summary>
        /// The overlay is made on demand. Keys are given only after it is displayed, because
        /// GiveKeys needs the prompts to be on a panel.
        /// </summary>
        private static void ShowLabel(bool show)
        {
            if (show)
                MakeLabel();
            if (_document != null && _document.rootVisualElement != null)
                _document.rootVisualElement.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (show)
                GiveKeys();
        }

        /// <summary>
        /// Builds the rig and the overlay early, at most once per second and only in the in-game
        /// state, so Begin has nothing heavy to do.
        /// </summary>
        private static void Prepare()
        {
            // Once both exist this returns at once on every frame.
            if (_document != null && _rig != null)
                return;
            if (Time.unscaledTime < _nextPrepare || !FleetShips.Active || GameSessionManager.InHub)
                return;
            _nextPrepare = Time.unscaledTime + 1f;

            // The rig and the overlay are made once the game is in play.
            var machine = ToolClasses.Singleton<CG.GameLoopStateMachine.GameStateMachine>.Instance;
            if (machine == null || !(machine.CurrentState is GSIngame))
                return;

            // The rig is made even if the overlay failed, so Begin always finds one.
            EnsureRig();
            if (_document != null)
                return;
            MakeLabel();
            // Made now, hidden until it is needed.
            if (_document != null && _document.rootVisualElement != null)
                _document.rootVisualElement.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Builds the overlay once: a panel along the top with the header, the title and key
        /// prompts, and three subtitle boxes near the bottom.
        /// </summary>
        private static void MakeLabel()
        {
            if (_document != null)
                return;
            _document = Ui.CreateOverlay("Void Crew Fleet spectator", 4000);
            if (_document == null || _document.rootVisualElement == null)
                return;
            VisualElement panel = _document.rootVisualElement;
            // Clicks pass through to the game.
            panel.pickingMode = PickingMode.Ignore;
            // The game's own styles, so its panels look like its panels.
            Ui.UseGameStyles(panel);
            PvpTeamScreen.UseGameSheets(panel, "VoidFlowStyles", "SubtitlesStyles");

            // Along the top of the screen: what is being watched, and the keys.
            VisualElement holder = new VisualElement { pickingMode = PickingMode.Ignore };
            holder.style.position = Position.Absolute;
            holder.style.left = 0f;
            holder.style.right = 0f;
            holder.style.top = 35f;
            holder.style.flexDirection = FlexDirection.Row;
            holder.style.justifyContent = Justify.Center;

            // The game's menu panel: its outline, the header band, and the
            // selected-row plate behind the ship's name.
            VisualElement box = new VisualElement { name = "Panel", pickingMode = PickingMode.Ignore };
            box.AddToClassList("voidflow-panel");
            VisualElement frame = new VisualElement { name = "Outline", pickingMode = PickingMode.Ignore };
            frame.AddToClassList("voidflow-panel-outline");
            box.Add(frame);
            _header = Ui.GameLabel("", "ui-text-size__small-plus", "voidflow-panel-header");
            box.Add(_header);
            _title = Ui.GameLabel("", "ui-text-size__mediumPlus", "voidflow-panel-selected");
            box.Add(_title);
            // The game's own key prompts.
            VisualElement keys = new VisualElement { pickingMode = PickingMode.Ignore };
            keys.AddToClassList("keybind-container");
            keys.style.alignItems = Align.Center;
            keys.style.marginBottom = 12f;
            // The two prompts start with no key; GiveKeys gives them Q and E once they are on a
            // panel.
            _previousPrompt = new KeyBindVE("FleetSpectatorPrevious", "", true) { pickingMode = PickingMode.Ignore };
            keys.Add(_previousPrompt);
            _nextPrompt = new KeyBindVE("FleetSpectatorNext", "", false) { pickingMode = PickingMode.Ignore };
            keys.Add(_nextPrompt);
            // The fallback, for when the prompts cannot be given a key (see
            // GiveKeys).
            _shipKeys = Ui.GameLabel("Q / E: OTHER SHIP", "keybind-action-name");
            // Hidden until UpdateLabel finds that ship cycling is possible but the prompts have no
            // keys.
            _shipKeys.style.display = DisplayStyle.None;
            keys.Add(_shipKeys);
            _look = Ui.GameLabel("", "keybind-action-name");
            _look.style.marginLeft = 20f;
            keys.Add(_look);
            box.Add(keys);
            holder.Add(box);
            panel.Add(holder);

            // Near the bottom, on the game's subtitle textboxes: notices, three
            // lines at a time, newest at the bottom, ten seconds each with a
            // fade at the end.
            VisualElement notices = new VisualElement { pickingMode = PickingMode.Ignore };
            notices.style.position = Position.Absolute;
            notices.style.left = 0f;
            notices.style.right = 0f;
            notices.style.bottom = 77f;
            notices.style.alignItems = Align.Center;
            // Index 0 is the top box and the last index the bottom one, where ShowNotice puts the
            // newest line.
            for (int line = 0; line < NoticeLines; line++)
            {
                VisualElement textbox = new VisualElement { pickingMode = PickingMode.Ignore };
                textbox.AddToClassList("subtitles-textbox");
                textbox.style.marginTop = 6f;
                textbox.style.display = DisplayStyle.None;
                Label text = Ui.GameLabel("", "subtitles-label");
                // Rich text is off, so a notice's text is shown exactly as written, tags included.
                text.enableRichText = false;
                textbox.Add(text);
                NoticeBoxes[line] = textbox;
                NoticeLabels[line] = text;
                notices.Add(textbox);
            }
            panel.Add(notices);

            // A freshly built overlay has prompts without keys, so the next ShowLabel(true) tries
            // again.
            _keysGiven = false;
        }

        /// <summary>
        /// Gives the prompts their keys: Q and E on the keyboard, the shoulder
        /// buttons on a gamepad. A prompt can only be given a key once it is on
        /// a panel. If it cannot be done, the prompts are hidden and the keys
        /// are named as text instead.
        /// </summary>
        private static void GiveKeys()
        {
            // Before the prompts are attached to a panel this returns without marking anything, so
            // a later call can try again.
            if (_keysGiven || _previousPrompt == null || _previousPrompt.panel == null)
                return;
            // Marked before the attempt, so a failing attempt is not repeated on every ShowLabel.
            _keysGiven = true;
            try
            {
                // Both or neither.
                bool one = ActionHint.GiveKey(_previousPrompt, "<Keyboard>/q",
                    ActionHint.KeyAction("<Keyboard>/q", "<Gamepad>/leftShoulder"))
                    && ActionHint.GiveKey(_nextPrompt, "<Keyboard>/e",
                    ActionHint.KeyAction("<Keyboard>/e", "<Gamepad>/rightShoulder"));
                // Only the next prompt's action text is set, so one "OTHER SHIP" reads across both
                // keys.
                Label next = _nextPrompt.Q<Label>("Action");
                if (next != null)
                    next.text = "OTHER SHIP";
                if (one)
                    return;
                Log.WarnOnce("spectator prompts",
                    "The game's key prompts can't be given a key any more; the spectator view names its keys as text.");
            }
            catch (Exception ex)
            {
                Log.Failure("Giving the spectator view's key prompts their keys", ex);
            }
            // Reached on a failure or an exception. The prompts are hidden and dropped so
            // UpdateLabel falls back to text, and clearing _labelSet makes it redraw.
            _previousPrompt.style.display = DisplayStyle.None;
            _nextPrompt.style.display = DisplayStyle.None;
            _previousPrompt = null;
            _nextPrompt = null;
            _labelSet = false;
        }

        /// <summary>
        /// Rewrites the label only when the crew state, team, shown slot or ship count has changed.
        /// </summary>
        private static void UpdateLabel(CrewEntry entry, int slot)
        {
            if (_title == null)
                return;
            int ships = ShipList.Count;
            // This check keeps the label from being rewritten on every frame.
            if (_labelSet && _labelState == entry.State && _labelTeam == entry.Team
                && _labelSlot == slot && _labelShips == ships)
                return;
            _labelSet = true;
            _labelState = entry.State;
            _labelTeam = entry.Team;
            _labelSlot = slot;
            _labelShips = ships;

            // In PvP, a crew with a team sees the team named, for example "WAITING FOR A PLACE ON
            // THE … TEAM".
            string near = "WAITING FOR A PLACE"
                + (entry.Team >= 0 && FleetSession.IsPvP ? " ON THE " + PvpTeams.TeamName(entry.Team) + " TEAM" : "");
            // There is nothing to cycle to without a second ship to watch, so
            // the controls line only says what is being watched.
            bool cycling = slot >= 0 && ships > 1;
            // The prompts are shown when they have their keys; otherwise the
            // keys are named as text.
            bool giveKeys = _previousPrompt != null && _keysGiven;
            if (_previousPrompt != null)
                _previousPrompt.style.display = cycling && giveKeys ? DisplayStyle.Flex : DisplayStyle.None;
            if (_nextPrompt != null)
                _nextPrompt.style.display = cycling && giveKeys ? DisplayStyle.Flex : DisplayStyle.None;
            _shipKeys.style.display = cycling && !giveKeys ? DisplayStyle.Flex : DisplayStyle.None;
            _look.style.marginLeft = cycling ? 20f : 0f;
            // With no ship shown, the label explains the wait instead of naming a ship.
            if (slot < 0)
            {
                _header.text = near;
                _title.text = "YOU GET A TEAM WHEN A PLACE OPENS";
                _look.text = "MOUSE: LOOK AROUND";
                return;
            }
            string name = FleetSlots.Name(slot, FleetSession.IsPvP);
            FleetPlan plan = FleetSession.Current;
            ShipPlan gave = plan != null ? plan.Ship(slot) : null;
            // The ship type from the plan is added only when the plan names one.
            if (gave != null && !gave.Type.IsNull)
                name = name + " (" + FleetSlots.TypeName(gave.Type, "SHIP TYPE") + ")";
            // A lost crew sees that its ship is lost; any other spectator sees the waiting text
            // above the watched ship's name.
            _header.text = entry.State == CrewState.Dead ? "YOUR SHIP IS LOST" : near;
            _title.text = "WATCHING " + name;
            _look.text = "MOUSE: LOOK AROUND     WHEEL: ZOOM";
        }

        // ---------------------------------------------------------------------
        // Notices shown to a spectator
        // ---------------------------------------------------------------------

        private static readonly VisualElement[] NoticeBoxes = new VisualElement[NoticeLines];
        private static readonly Label[] NoticeLabels = new Label[NoticeLines];
        /// <summary>
        /// Unscaled time at which each line expires; 0 marks a line as empty.
        /// </summary>
        private static readonly float[] NoticeUntil = new float[NoticeLines];

        public static void ShowNotice(string message)
        {
            // Does nothing unless the view is up and the notice boxes exist; without those checks
            // a notice would have nowhere to go.
            if (!_active || string.IsNullOrEmpty(message) || NoticeLabels[NoticeLines - 1] == null)
                return;
            try
            {
                // Up a line, and the newest line in at the bottom with its own
                // clock - three at most, the oldest pushed out.
                for (int line = 0; line < NoticeLines - 1; line++)
                {
                    NoticeLabels[line].text = NoticeLabels[line + 1].text;
                    NoticeUntil[line] = NoticeUntil[line + 1];
                }
                NoticeLabels[NoticeLines - 1].text = message;
                NoticeUntil[NoticeLines - 1] = Time.unscaledTime + NoticeSeconds;
                _noticesShown = true;
                // Called at once so the new line shows this frame, without waiting for Follow.
                FadeNotices();
            }
            catch (Exception ex)
            {
                Log.Failure("Showing a notice to a spectator", ex);
            }
        }

        /// <summary>
        /// Lets FadeNotices skip its loop entirely while no line is shown.
        /// </summary>
        private static bool _noticesShown;

        /// <summary>
        /// Shows, fades or hides each box from the time it has left; once every line has expired
        /// the flag clears and the loop stops running.
        /// </summary>
        private static void FadeNotices()
        {
            if (!_noticesShown)
                return;
            float now = Time.unscaledTime;
            bool any = false;
            for (int line = 0; line < NoticeLines; line++)
            {
                VisualElement textbox = NoticeBoxes[line];
                if (textbox == null)
                    continue;
                float left = NoticeUntil[line] - now;
                textbox.style.display = left > 0f ? DisplayStyle.Flex : DisplayStyle.None;
                // Five seconds left gives full opacity, one second gives 0.5.
                textbox.style.opacity = Mathf.Clamp01(left / NoticeFadeSeconds);
                if (left > 0f)
                    any = true;
            }
            _noticesShown = any;
        }

        private static void ClearNotices()
        {
            for (int line = 0; line < NoticeLines; line++)
            {
                // The text is left in place, but a zero expiry keeps it hidden even if it is
                // shifted later.
                NoticeUntil[line] = 0f;
                if (NoticeBoxes[line] != null)
                    NoticeBoxes[line].style.display = DisplayStyle.None;
            }
            _noticesShown = false;
        }

        // ---------------------------------------------------------------------
        // Respawning
        // ---------------------------------------------------------------------

        /// <summary>
        /// Switches off the menu's force-respawn button.
        /// </summary>
        private static void DisableForceRespawn(MainMenu menu)
        {
            // The button is read from a private field by reflection, and any failure is ignored,
            // so the menu itself is never disturbed.
            try
            {
                Button button = ForceRespawnButton != null
                    ? ForceRespawnButton.GetValue(menu) as Button : null;
                if (button != null)
                    button.SetEnabled(false);
            }
            catch { }
        }

        /// <summary>
        /// Only ever turns an allowed respawn into a refusal, never the other way round.
        /// </summary>
        [GamePatch(Feature, "ClonetubeRespawn", "CanStartAbility", PatchKind.Postfix)]
        private static void CanRespawnPostfix(ref bool __result)
        {
            // A crew whose ship is lost has nothing to respawn into.
            if (__result && LocalShipLost())
                __result = false;
        }

        /// <summary>
        /// True only for a crew whose entry is in the Dead state, which is the state the label
        /// reports as "YOUR SHIP IS LOST".
        /// </summary>
        private static bool LocalShipLost()
        {
            CrewEntry entry;
            return CrewsSet && FleetShips.TryGetEntry(LocalActor, out entry) && entry.State == CrewState.Dead;
        }

        /// <summary>
        /// Returning false skips the game's method and switches the force-respawn button off
        /// instead.
        /// </summary>
        [GamePatch(Feature, "MainMenu", "TryEnableRespawn", PatchKind.Prefix)]
        private static bool TryEnableRespawnPrefix(MainMenu __instance)
        {
            // Respawning is left to the game only for a player with a
            // character who is not spectating and whose ship is not lost.
            if (LocalPlayer.Instance != null && !_active && !LocalShipLost())
                return true;
            DisableForceRespawn(__instance);
            return false;
        }

        /// <summary>
        /// The same rule as TryEnableRespawnPrefix, applied to the forced respawn itself.
        /// </summary>
        [GamePatch(Feature, "MainMenu", "ForceRespawn", PatchKind.Prefix, Optional = true)]
        private static bool ForceRespawnPrefix(MainMenu __instance)
        {
            if (LocalPlayer.Instance != null && !_active && !LocalShipLost())
                return true;
            DisableForceRespawn(__instance);
            return false;
        }

        // ---------------------------------------------------------------------
        // Waiting for the next start
        // ---------------------------------------------------------------------

        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "DestroyLocalCharacter", PatchKind.Prefix)]
        private static bool DestroyLocalCharacterPrefix()
        {
            // Nothing to destroy without a local character.
            return LocalPlayer.Instance != null;
        }

        /// <summary>
        /// SpawnPlayer hands a newcomer to the local player. That call is
        /// replaced by EnteredRoom, which still raises the game's event when
        /// there is no local character.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "SpawnPlayer", PatchKind.Transpiler, Optional = true)]
        private static IEnumerable<CodeInstruction> EnteredRoomTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // A transpiler that changes nothing says so.
            int replaced = 0;
            // Each call to PlayerEnteredRoom becomes a static call to EnteredRoom. The object the
            // call was made on is the first value on the stack, so it arrives as EnteredRoom's
            // local parameter, and a null there no longer fails the call.
            foreach (CodeInstruction instruction in instructions)
            {
                if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                    && PlayerEnteredRoomMethod != null && Equals(instruction.operand, PlayerEnteredRoomMethod))
                {
                    CodeInstruction call = new CodeInstruction(OpCodes.Call, EnteredRoomMethod);
                    // Keep the original's labels and exception blocks.
                    call.labels.AddRange(instruction.labels);
                    call.blocks.AddRange(instruction.blocks);
                    yield return call;
                    replaced++;
                }
                else
                {
                    yield return instruction;
                }
            }
            if (replaced == 0)
                Patcher.NothingReplaced(Feature, original, "passes a newcomer to the local character");
        }

        /// <summary>
        /// Passes a newcomer to the local player, or, without one, raises the
        /// game's own OnPlayerEnteredRoom event for its other subscribers.
        /// </summary>
        private static void EnteredRoom(LocalPlayer local, Photon.Realtime.Player owner, GameObject character)
        {
            // With a local player, the game's own method runs as before.
            if (local != null)
                local.PlayerEnteredRoom(owner, character);
            else
                Opsive.Shared.Events.EventHandler.ExecuteEvent("OnPlayerEnteredRoom", owner, character);
        }

        /// <summary>
        /// Runs before every UpdateState, so the field is set to zero again on every pass, not just
        /// once.
        /// </summary>
        [GamePatch(Feature, "CG.GameLoopStateMachine.GameStates.GSSpawn", "UpdateState", PatchKind.Prefix)]
        private static void SpawnStatePrefix(ref float ___timeout)
        {
            // A spectator, or a crew still waiting for a seat, never times out
            // of the spawn state.
            if (_active || WaitingForSeat())
                ___timeout = 0f;
        }

        /// <summary>
        /// True for any spectator entry while crews are set, so a crew whose ship is lost counts as
        /// well as a waiting one.
        /// </summary>
        private static bool WaitingForSeat()
        {
            CrewEntry entry;
            return CrewsSet && FleetShips.TryGetEntry(LocalActor, out entry) && entry.IsSpectator;
        }

        /// <summary>
        /// Returning false skips the game's queued-player notice while watching or while the crew
        /// holds a spectator entry.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "NotifyQueuedPlayer", PatchKind.Prefix)]
        private static bool QueuedPrefix()
        {
            return !_active && !WaitingForSeat();
        }

        /// <summary>
        /// When the mission ends while this player has no character and the
        /// game is still in its spawn state, the loading screen is unloaded and
        /// the in-game state is told the game ended.
        /// </summary>
        private static void HandleMatchEnd()
        {
            // Leaving the return-to-menu state re-arms the handler for the next match end.
            ClientGame game = ClientGame.Current;
            if (game == null || game.GameState != ClientGameState.ReturnToMainMenu)
            {
                _endHandled = false;
                return;
            }
            // Only a player with no character in a fleet of two or more ships is handled; anyone
            // else goes through the game's normal path.
            if (_endHandled || LocalPlayer.Instance != null || FleetSession.ShipCount < 2)
                return;
            var machine = ToolClasses.Singleton<CG.GameLoopStateMachine.GameStateMachine>.Instance;
            // The game must still be in its spawn state, and the private OnGameEnded method must
            // have been found.
            if (machine == null || !(machine.CurrentState is GSSpawn) || GsIngameEnded == null)
                return;
            // Marked before the try, so a failure is logged once and not retried on every frame.
            _endHandled = true;
            try
            {
                Scene loading = SceneManager.GetSceneByBuildIndex(CloneStarConstants.LoadingScreenSceneIndex);
                if (loading.IsValid() && loading.isLoaded)
                    SceneManager.UnloadSceneAsync(loading);
                // The private OnGameEnded method is invoked on the state machine's in-game state
                // with ReturnToMainMenu, so it runs as if the game had ended from in-game.
                GsIngameEnded.Invoke(machine.GetState<GSIngame>(), new object[] { ClientGameState.ReturnToMainMenu });
                Log.Info("The mission ended while this player watched without a character.");
            }
            catch (Exception ex)
            {
                Log.Failure("Ending the match for a waiting spectator", ex);
            }
        }

        // ---------------------------------------------------------------------
        // The ships seen from outside
        // ---------------------------------------------------------------------

        private static readonly FieldInfo OcclusionNodesField = GameMember.Field(typeof(LocalPlayerOcclusionController), "_occlusionNodes");
        /// <summary>
        /// A field accessor built from the reflected field; a null accessor turns the occlusion
        /// handling into a no-op.
        /// </summary>
        private static readonly AccessTools.FieldRef<LocalPlayerOcclusionController, List<IOcclusionNode>> OcclusionNodes =
            PvpCombat.FieldRef<LocalPlayerOcclusionController, List<IOcclusionNode>>(OcclusionNodesField);
        /// <summary>
        /// Maps a controller's instance ID to the node count it had when it was last shown from
        /// space; a change in that count means the controller is shown again.
        /// </summary>
        private static readonly Dictionary<int, int> ShownFromSpace = new Dictionary<int, int>();

        [GamePatch(Feature, "CG.Graphics.LocalPlayerOcclusionController", "UpdateOcclusion", PatchKind.Prefix)]
        private static bool OcclusionPrefix(LocalPlayerOcclusionController __instance)
        {
            // In normal play the cache is emptied and the game's own occlusion update runs.
            if (!_active && LocalPlayer.Instance != null)
            {
                if (ShownFromSpace.Count > 0)
                    ShownFromSpace.Clear();
                return true;
            }
            try
            {
                List<IOcclusionNode> nodes = OcclusionNodes != null ? OcclusionNodes(__instance) : null;
                int shown;
                // A controller last shown with 40 nodes and now holding 41 is shown again, so a
                // newly registered part also gets its outside look.
                if (nodes != null
                    && (!ShownFromSpace.TryGetValue(__instance.GetInstanceID(), out shown) || shown != nodes.Count))
                    ShowFromSpace(__instance);
            }
            catch (Exception ex)
            {
                Log.Failure("Showing the ships to a spectator", ex);
            }
            // While watching, or with no character, the game's own occlusion update never runs.
            return false;
        }

        /// <summary>
        /// Clears the cache and then shows the current controller and every ship's own controller
        /// once each.
        /// </summary>
        internal static void ShowShipsFromSpace()
        {
            try
            {
                ShownFromSpace.Clear();
                LocalPlayerOcclusionController current = LocalPlayerOcclusionController.Instance;
                if (current != null)
                    ShowFromSpace(current);
                foreach (PlayerControlledShip ship in FleetShips.All)
                {
                    LocalPlayerOcclusionController controller = ship != null
                        ? ship.GetComponentInChildren<LocalPlayerOcclusionController>() : null;
                    // The current controller is skipped here because it has already been shown
                    // above.
                    if (controller != null && controller != current)
                        ShowFromSpace(controller);
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Showing the ships to a spectator", ex);
            }
        }

        private static void ShowFromSpace(LocalPlayerOcclusionController controller)
        {
            try
            {
                List<IOcclusionNode> nodes = OcclusionNodes != null && controller != null
                    ? OcclusionNodes(controller) : null;
                if (nodes == null)
                    return;
                foreach (IOcclusionNode node in nodes)
                    node.ToggleRenderers(!node.HideOnLocalPlayerIsInSpace);
                ShownFromSpace[controller.GetInstanceID()] = nodes.Count;
            }
            catch (Exception ex)
            {
                Log.Failure("Showing the ships to a spectator", ex);
            }
        }

        /// <summary>
        /// When the ship owning the current occlusion controller is lost, the
        /// controller of another remaining ship takes its place, and the hull
        /// parts of the other ships are registered with it.
        /// </summary>
        public static void OnShipLost(PlayerControlledShip dying)
        {
            try
            {
                // Acts only when the dying ship owns the controller that is currently the
                // Instance.
                LocalPlayerOcclusionController current = LocalPlayerOcclusionController.Instance;
                if (current == null || FleetShips.OwnerOf(current) != dying || OcclusionNodes == null)
                    return;
                // Instance is set through its setter, fetched by reflection with non-public access
                // allowed; if there is no setter, nothing is changed.
                PropertyInfo instance = typeof(LocalPlayerOcclusionController).GetProperty("Instance",
                    BindingFlags.Static | BindingFlags.Public);
                MethodInfo setInstance = instance != null ? instance.GetSetMethod(true) : null;
                if (setInstance == null)
                    return;
                foreach (PlayerControlledShip ship in FleetShips.All)
                {
                    // The dying ship, and any ship that has already started dying, can't take over
                    // the controller.
                    if (ship == null || ship == dying || ship.StartedDeath)
                        continue;
                    // Passing true also finds a controller on an inactive object.
                    LocalPlayerOcclusionController next = ship.GetComponentInChildren<LocalPlayerOcclusionController>(true);
                    if (next == null)
                        continue;
                    setInstance.Invoke(null, new object[] { next });
                    // The nodes are read from the old controller after the Instance has already
                    // moved to the new one.
                    List<IOcclusionNode> nodes = OcclusionNodes(current);
                    int moved = 0;
                    if (nodes != null)
                    {
                        // The loop works on a copy of the old list. Nodes that aren't Components,
                        // and parts of the dying ship, stay behind.
                        foreach (IOcclusionNode node in nodes.ToList())
                        {
                            Component part = node as Component;
                            if (part == null || FleetShips.OwnerOf(part) == dying)
                                continue;
                            next.Register(node);
                            moved++;
                        }
                    }
                    Log.Info("The hull parts of the remaining ships (" + moved + ") now answer to "
                        + FleetShips.Describe(ship) + "'s occlusion controller.");
                    // The first suitable ship takes over, and the loop ends there.
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Handing the ships' hull parts to another occlusion controller", ex);
            }
        }
    }
}
