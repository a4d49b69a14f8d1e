using System;
using System.Linq;
using System.Reflection;
using CG.Client;
using CG.Client.Audio;
using CG.Client.Player.HUD;
using CG.Client.UI;
using CG.Game;
using CG.Game.Player;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using CG.Graphics;
using CG.Space;
using Cinemachine;
using Gameplay.Atmosphere;
using ToolClasses;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    // The view for a crew with no ship to play on: one still waiting for a place, or one whose own ship
    // is lost. A camera of its own orbits one of the ships still flying, and the crew can turn between
    // them.
    internal static class Spectator
    {
        private static readonly FieldInfo GsSpawnTimeout = GameMember.Field(typeof(GSSpawn), "timeout");
        private static readonly MethodInfo GsIngameEnded = GameMember.Method(typeof(GSIngame), "OnGameEnded");
        private static readonly FieldInfo ForceRespawnButton = GameMember.Field(typeof(MainMenu), "_forceRespawnButton");
        private static readonly FieldInfo OcclusionNodesField = GameMember.Field(typeof(LocalPlayerOcclusionController), "_occlusionNodes");

        public const string Feature = "Spectators";
        private const int CameraPriority = 100;
        private const float DeathSceneSeconds = 15f;

        private static GameObject _rig;
        private static CinemachineVirtualCamera _camera;
        private static bool _active;

        private static int _watching = -1;
        private static float _yaw, _pitch = 12f;
        private static float _distance = 110f;
        private static CrewState _mode;
        private static float _deadSince = -1f;

        public static bool Active { get { return _active; } }
        private static int LocalActor { get { return FleetShips.LocalActor; } }

        // One ship plays normally - there is nothing to watch. Co-op needs two ships; PvP also needs
        // the teams locked.
        public static bool CrewsSet
        {
            get
            {
                var plan = FleetSession.Current;
                if (plan == null || plan.ShipCount < 2) return false;
                if (plan.Mode == FleetMode.Coop) return true;
                return plan.Mode == FleetMode.PvP && PvpTeams.Locked;
            }
        }

        // A spectator crew whose character is missing or dead is in its watching state; anyone else plays.
        public static CrewState WatchState(int actor)
        {
            CrewEntry entry;
            if (!CrewsSet || !FleetShips.TryGetEntry(actor, out entry) || !entry.IsSpectator) return CrewState.Playing;
            var player = actor == LocalActor ? LocalPlayer.Instance : FleetShips.CharacterOf(actor);
            if (player != null && !player.IsDead) return CrewState.Playing;
            return entry.State;
        }

        // --- per frame ---

        public static void Frame()
        {
            try
            {
                CrewEntry entry;
                bool watch = ShouldWatch(out entry);
                if (watch && !_active) Begin(entry);
                else if (!watch && _active) End();
                if (_active) Follow(entry);
                HandleMatchEnd();
            }
            catch (Exception exception) { Log.Failure("Running the spectator view", exception); }
        }

        private static bool ShouldWatch(out CrewEntry entry)
        {
            entry = default;
            // Leaving the spectator conditions resets the death timer, so a later death in a fresh
            // session starts its own death scene.
            if (!CrewsSet || GameSessionManager.InHub || !FleetRuntime.GameReady) { _deadSince = -1f; return false; }
            var game = ClientGame.Current;
            // The end state is left to HandleMatchEnd; the death timer is kept so the view does
            // not restart its wait.
            if (game == null || game.GameState == ClientGameState.End) return false;

            if (!FleetShips.TryGetEntry(LocalActor, out entry) || !entry.IsSpectator) { _deadSince = -1f; return false; }
            var mine = LocalPlayer.Instance;
            if (mine == null)
            {
                // No character at all: watch only while the game's spawn state has a spawn requested.
                var stateMachine = Singleton<GameStateMachine>.Instance;
                var spawn = stateMachine != null ? stateMachine.CurrentState as GSSpawn : null;
                // A spectator crew with no character and no spawn request keeps the normal spawn
                // flow and does not watch.
                return spawn != null && spawn.requestedSpawn;
            }
            if (!mine.IsDead) return false;

            // Dead while the own ship still stands: give the death scene its time first.
            if (_deadSince < 0f) _deadSince = Time.unscaledTime;
            var hit = FleetShips.BySlot(entry.Slot);
            // Once the own ship is gone there is nothing to stay on, so watching starts at once;
            // otherwise it starts only after 15 seconds of unscaled time, which pauses and time
            // scaling do not stretch.
            return hit == null || Time.unscaledTime - _deadSince > DeathSceneSeconds;
        }

        private static void Begin(CrewEntry entry)
        {
            _active = true;
            _mode = entry.State;
            EnsureRig();
            _rig.SetActive(true);
            _camera.Priority = CameraPriority;
            // Cleared before Watch so the first ship is picked fresh and turned behind, never kept
            // from an earlier session.
            _watching = -1;
            // With no ship to watch, FirstOrDefault gives slot 0, which may be a real slot; Follow
            // replaces it on the next frame whenever it is not among the candidates.
            Watch(Ships(entry).FirstOrDefault(), true);

            // Clear a fade-to-black if that was what we were left in.
            try
            {
                if (FadeController.Instance != null) FadeController.Instance.FadeToClear(null, 1f);
            }
            catch (Exception exception) { Log.Failure("Fading the spectator view in", exception); }

            // Switch off the screens the game keeps over the view, and end the spawn sequence's sound.
            HideGameScreens(entry.State);
            try
            {
                // Called to end the spawn sequence's sound, since this crew never completes a real
                // spawn.
                if (SnapshotController.Instance != null) SnapshotController.Instance.OnSpawnSequenceCompleted();
            }
            catch { }

            // Reset so the first Follow compares the menu state against a label that is known to
            // be showing.
            _labelUnderMenu = false;
            ShowLabel(true);
            Log.Info("Spectating (" + entry.State + "): " + FleetShips.Describe(FleetShips.BySlot(_watching)) + ".");
        }

        private static void End()
        {
            _active = false;
            _deadSince = -1f;
            if (_rig != null)
            {
                // Priority drops before the rig is disabled so Cinemachine hands the view back to
                // the game's own camera.
                _camera.Priority = 0;
                _rig.SetActive(false);
            }
            // Cleared so nothing keeps treating a ship as watched once the view ends.
            FleetShips.Watched = null;
            ShowLabel(false);
            try
            {
                var layout = UnityEngine.Object.FindObjectOfType<HUD_LayoutContainer>();
                var hudCanvas = layout != null ? layout.GetComponentInParent<Canvas>() : null;
                if (hudCanvas != null) hudCanvas.enabled = true;
                var viewEvents = ViewEventBus.Instance;
                if (viewEvents != null) viewEvents.OnUIToggle.Publish(true);
            }
            catch (Exception exception) { Log.Failure("Restoring the game's screens after the spectator view", exception); }
            Log.Info("Spectating ended.");
        }

        /// <summary>
        /// Turn off what the game draws over the view: the HUD's canvas, the game's UI and spawn queue
        /// (through its own view events), and the loading screen's scene.
        /// </summary>
        private static void HideGameScreens(CrewState state)
        {
            try
            {
                var layout = UnityEngine.Object.FindObjectOfType<HUD_LayoutContainer>();
                var hudCanvas = layout != null ? layout.GetComponentInParent<Canvas>() : null;
                // Only the canvas is disabled, not its objects, so the game's HUD keeps its state
                // for when play resumes.
                if (hudCanvas != null) hudCanvas.enabled = false;

                var viewEvents = ViewEventBus.Instance;
                if (viewEvents != null)
                {
                    viewEvents.OnUIToggle.Publish(false);
                    viewEvents.OnLocalPlayerSpawnQueueChanged.Publish(false);
                }

                // The loading screen's own scene.
                var loading = SceneManager.GetSceneByBuildIndex(CloneStarConstants.LoadingScreenSceneIndex);
                // An unloaded or missing loading scene is skipped; GetRootGameObjects needs a
                // loaded scene.
                if (loading.IsValid() && loading.isLoaded)
                    foreach (var root in loading.GetRootGameObjects()) root.SetActive(false);
            }
            catch (Exception exception) { Log.Failure("Lifting the game's screens for the spectator view", exception); }
        }

        private static void EnsureRig()
        {
            if (_rig != null) return;
            _rig = new GameObject("__FleetSpectatorCamera");
            // Layer 0 is Unity's Default layer.
            _rig.layer = 0; // Default
            // Kept across scene loads so the rig is built once and reused for every session.
            UnityEngine.Object.DontDestroyOnLoad(_rig);
            _camera = _rig.AddComponent<CinemachineVirtualCamera>();
            var lens = _camera.m_Lens;
            lens.FieldOfView = 70f;
            lens.NearClipPlane = 0.1f;
            // A far clip of 60000 keeps distant ships in view, since the orbit alone can reach 400
            // units out.
            lens.FarClipPlane = 60000f;
            _camera.m_Lens = lens;
            // Starts at priority 0 so the rig never takes the view until Begin raises it to 100.
            _camera.Priority = 0;
            _rig.AddComponent<RoomPoint>();
            _rig.SetActive(false);
        }

        /// <returns>The slots a crew can watch right now, its own team's first.</returns>
        private static System.Collections.Generic.List<int> Ships(CrewEntry entry)
        {
            var all = FleetShips.AliveSlots();
            var own = entry.Team;
            var here = all.Where(slot => FleetShips.TeamOfSlot(slot) == own).ToList();
            // A waiting crew with a team sees only its own team's ships; a lost crew, or one with
            // no team (negative), sees every ship, own team first.
            if (entry.State == CrewState.Waiting && own >= 0) return here; // Only the own team's ships
            return here.Concat(all.Where(slot => FleetShips.TeamOfSlot(slot) != own)).ToList();
        }

        private static void Watch(int slot, bool turnBehind)
        {
            _watching = slot;
            var ship = FleetShips.BySlot(slot);
            FleetShips.Watched = ship;
            // Yaw is set to the ship's heading so the orbit starts behind it, looking along its
            // course.
            if (ship != null && turnBehind) _yaw = ship.transform.eulerAngles.y; // Look at it, not past it
        }

        private static void Follow(CrewEntry entry)
        {
            var candidates = Ships(entry);
            if (candidates.Count == 0) { FleetShips.Watched = null; return; }
            // When the watched ship is gone or no longer allowed, the view moves to the first
            // candidate.
            if (!candidates.Contains(_watching)) Watch(candidates[0], true);

            int step = 0;
            // Input is ignored while a menu is open, so menu clicks and keys do not switch ships
            // or turn the camera.
            bool menuOpen = MenuScreenController.IsOpen();
            if (menuOpen != _labelUnderMenu)
            {
                _labelUnderMenu = menuOpen;
                ShowLabel(!menuOpen);
            }
            var keyboard = menuOpen ? null : Keyboard.current;
            var mouse = menuOpen ? null : Mouse.current;
            var pad = menuOpen ? null : Gamepad.current;
            if (keyboard != null && (keyboard.eKey.wasPressedThisFrame || keyboard.rightArrowKey.wasPressedThisFrame)) step = 1;
            // Later checks win: with several presses in one frame, backward inputs and the mouse
            // and pad override keyboard ones.
            if (keyboard != null && (keyboard.qKey.wasPressedThisFrame || keyboard.leftArrowKey.wasPressedThisFrame)) step = -1;
            if (mouse != null && mouse.leftButton.wasPressedThisFrame) step = 1;
            if (mouse != null && mouse.rightButton.wasPressedThisFrame) step = -1;
            if (pad != null && pad.rightShoulder.wasPressedThisFrame) step = 1;
            if (pad != null && pad.leftShoulder.wasPressedThisFrame) step = -1;
            if (step != 0 && candidates.Count > 1)
            {
                // Adding Count keeps the index positive before the modulo. Example: with 3 ships
                // and the first watched, step -1 gives (0 - 1 + 3) % 3 = 2, the last ship.
                int i = (candidates.IndexOf(_watching) + step + candidates.Count) % candidates.Count;
                Watch(candidates[i], true);
            }

            Vector2 drag = Vector2.zero;
            if (mouse != null) drag += mouse.delta.ReadValue() * 0.12f;
            // The stick is scaled by frame time so turning speed does not depend on frame rate;
            // the mouse delta is already a per-frame distance.
            if (pad != null) drag += pad.rightStick.ReadValue() * (120f * Time.unscaledDeltaTime);
            _yaw += drag.x;
            // Pitch is held within ±75 degrees so the orbit never passes over a pole and flips.
            _pitch = Mathf.Clamp(_pitch - drag.y, -75f, 75f);

            if (mouse != null)
            {
                float scroll = mouse.scroll.ReadValue().y;
                // Each wheel notch changes the distance by 10% whatever the scroll size, within 40
                // to 400. Example: 110 scrolled out becomes 121.
                if (Mathf.Abs(scroll) > 0.01f) _distance = Mathf.Clamp(_distance * (1f - Mathf.Sign(scroll) * 0.1f), 40f, 400f);
            }

            var ship = FleetShips.BySlot(_watching);
            if (ship == null) return;

            // Orbit the helm's external camera when the ship has one, else the ship itself.
            var focus = ship.transform;
            try
            {
                var helm = ship.GetModule<CG.Ship.Modules.Helm>();
                if (helm != null && helm.ExternalCamera != null) focus = helm.ExternalCamera.transform;
            }
            catch { }

            var direction = Quaternion.Euler(_pitch, _yaw, 0f);
            // The camera sits _distance units back along its own look direction, so the focus
            // stays in the centre of the view.
            _rig.transform.SetPositionAndRotation(focus.position - direction * Vector3.forward * _distance, direction);
            UpdateLabel(entry, ship);
        }

        /// <summary>
        /// No respawn for a crew whose own ship is lost.
        /// </summary>
        [GamePatch(Feature, "ClonetubeRespawn", "CanStartAbility", PatchKind.Postfix)]
        private static void CanRespawnPostfix(ref bool __result)
        {
            // Only turns a permitted respawn into a refusal; it never grants one the game refused.
            if (__result && CrewsSet && WatchStateIsOut()) __result = false;
        }

        /// <summary>
        /// While spectating, or without a character, the main menu's forced respawn button stays
        /// disabled.
        /// </summary>
        [GamePatch(Feature, "MainMenu", "TryEnableRespawn", PatchKind.Prefix)]
        private static bool TryEnableRespawnPrefix(MainMenu __instance)
        {
            // The original method runs only for a player with a character who is not spectating.
            if (LocalPlayer.Instance != null && !_active) return true; // A character to respawn as
            try
            {
                var button = ForceRespawnButton != null ? ForceRespawnButton.GetValue(__instance) as Button : null;
                if (button != null) button.SetEnabled(false);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Without a character there is no body to destroy.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "DestroyLocalCharacter", PatchKind.Prefix)]
        private static bool DestroyLocalCharacterPrefix() { return LocalPlayer.Instance != null; }

        /// <summary>
        /// A watcher, or a spectator crew waiting for a seat, does not wait out the spawn state's
        /// timeout.
        /// </summary>
        [GamePatch(Feature, "CG.GameLoopStateMachine.GameStates.GSSpawn", "UpdateState", PatchKind.Prefix)]
        private static void SpawnStatePrefix(ref float ___timeout)
        {
            // Zeroing the timeout each update lets the spawn state move on at once instead of
            // counting down.
            if (_active || WaitingForSeat()) ___timeout = 0f;
        }

        private static bool WaitingForSeat()
        {
            CrewEntry entry;
            // Unlike WatchState, this is true for any spectator crew, alive or dead, with or
            // without a character.
            return CrewsSet && FleetShips.TryGetEntry(LocalActor, out entry) && entry.IsSpectator;
        }

        /// <summary>
        /// ... and gets no spawn queue notification.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "NotifyQueuedPlayer", PatchKind.Prefix)]
        private static bool QueuedPrefix() { return !_active && !WaitingForSeat(); }

        // --- ending the match while a player watches without a character ---
        //
        // When the game has ended while this player has no character and the state machine still sits
        // in its spawn state, the loading screen's scene is unloaded and the in-game state's own
        // game-ended handling is run, once per end.

        private static bool _endHandled;

        private static void HandleMatchEnd()
        {
            MethodInfo gsIngameEnded = GsIngameEnded;
            var game = ClientGame.Current;
            // Leaving the end state rearms the flag, so the next match's end is handled again.
            if (game == null || game.GameState != ClientGameState.End) { _endHandled = false; return; }
            // Runs only for a player with no character in a game of at least two ships.
            if (_endHandled || LocalPlayer.Instance != null || FleetSession.ShipCount < 2) return;

            var stateMachine = Singleton<GameStateMachine>.Instance;
            if (stateMachine == null || !(stateMachine.CurrentState is GSSpawn) || gsIngameEnded == null) return;

            // Set before the calls, so a failure inside them is not retried every frame.
            _endHandled = true;
            try
            {
                Scene midMap = SceneManager.GetSceneByBuildIndex(CloneStarConstants.LoadingScreenSceneIndex);
                if (midMap.IsValid() && midMap.isLoaded) SceneManager.UnloadSceneAsync(midMap);
                // OnGameEnded is run on the in-game state while the machine stays in its spawn
                // state, so the in-game state's end handling still happens.
                gsIngameEnded.Invoke(stateMachine.GetState<GSIngame>(), new object[] { ClientGameState.End });
                Log.Info("The mission ended while this player watched without a character.");
            }
            catch (Exception exception) { Log.Failure("Ending the match for a waiting spectator", exception); }
        }

        // --- the ships' occlusion while spectating ---

        /// <summary>
        /// While spectating, or without a character, every occlusion node shows its renderers unless
        /// it is one that hides while the local player is in space.
        /// </summary>
        [GamePatch(Feature, "CG.Graphics.LocalPlayerOcclusionController", "UpdateOcclusion", PatchKind.Prefix)]
        private static bool OcclusionPrefix(LocalPlayerOcclusionController __instance)
        {
            if (!_active && LocalPlayer.Instance != null) return true;
            try
            {
                var nodes = OcclusionNodesField != null ? OcclusionNodesField.GetValue(__instance) as System.Collections.Generic.List<IOcclusionNode> : null;
                if (nodes == null) return false;
                // Every node is shown except those that hide while the local player is in space.
                foreach (var node in nodes) node.ToggleRenderers(!node.HideOnLocalPlayerIsInSpace);
            }
            catch (Exception exception) { Log.Failure("Showing the ships to a spectator", exception); }
            // The game's own occlusion update is always skipped here, even when the node list
            // cannot be read.
            return false;
        }

        /// <summary>
        /// Called when a ship is lost: if the current occlusion controller belongs to that ship, the
        /// first other standing ship's controller becomes the current one and takes over the nodes
        /// that are not the lost ship's own.
        /// </summary>
        public static void OnShipLost(PlayerControlledShip dying)
        {
            try
            {
                var closing = LocalPlayerOcclusionController.Instance;
                if (closing == null || FleetShips.OwnerOf(closing) != dying || OcclusionNodesField == null) return; // Not the lost ship's, nothing to move

                // The Instance property's non-public setter.
                var instanceProperty = typeof(LocalPlayerOcclusionController).GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
                var setInstance = instanceProperty != null ? instanceProperty.GetSetMethod(true) : null;
                if (setInstance == null) return;

                foreach (var ship in FleetShips.All)
                {
                    // A ship already starting to die is passed over so the controller is not
                    // handed on to another ship about to go.
                    if (ship == null || ship == dying || ship.StartedDeath) continue; // Only a ship that is not going down itself
                    var next = ship.GetComponentInChildren<LocalPlayerOcclusionController>(true);
                    if (next == null) continue;

                    // The new controller becomes Instance before the nodes are registered with it.
                    setInstance.Invoke(null, new object[] { next });
                    var nodes = OcclusionNodesField.GetValue(closing) as System.Collections.Generic.List<IOcclusionNode>;
                    int moved = 0;
                    if (nodes != null)
                        foreach (var node in nodes.ToList())
                        {
                            var unityNode = node as UnityEngine.Component;
                            if (unityNode == null || FleetShips.OwnerOf(unityNode) == dying) continue; // Already gone, or the lost ship's own
                            next.Register(node);
                            moved++;
                        }
                    Log.Info("The hull parts of the remaining ships (" + moved + ") now answer to " + FleetShips.Describe(ship) + "'s occlusion controller.");
                    // Only the first suitable ship takes over; if none qualifies, the lost ship's
                    // controller stays current.
                    return;
                }
            }
            catch (Exception exception) { Log.Failure("Handing the ships' hull parts to another occlusion controller", exception); }
        }

        #region The spectator label

        /// <summary>
        /// The label at the bottom of the screen: what the crew is watching, and how to turn between
        /// the ships.
        /// </summary>
        private static void ShowLabel(bool show)
        {
            if (show && _document == null)
            {
                // Built only once, on the first show; after that only its display is switched on
                // and off.
                _document = Ui.CreateOverlay("Void Crew Fleet spectator", 4000);
                if (_document != null && _document.rootVisualElement != null)
                {
                    // Takes no clicks, so the game's own UI keeps them.
                    var touch = _document.rootVisualElement;
                    touch.pickingMode = PickingMode.Ignore;
                    Ui.UseGameStyles(touch);
                    var box = new VisualElement { pickingMode = PickingMode.Ignore };
                    box.style.position = Position.Absolute;
                    box.style.left = box.style.right = 0;
                    box.style.bottom = 70;
                    box.style.alignItems = Align.Center;
                    _title = Ui.HudLabel("", 30, Ui.GameOrange);
                    _title.style.unityFontStyleAndWeight = FontStyle.Bold;
                    _hint = Ui.HudLabel("", 20, Ui.GameBrightGrey);
                    _hint.style.marginTop = 4;
                    box.Add(_title);
                    box.Add(_hint);
                    touch.Add(box);
                }
            }
            if (_document != null && _document.rootVisualElement != null)
                _document.rootVisualElement.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static void UpdateLabel(CrewEntry entry, PlayerControlledShip ship)
        {
            if (_title == null) return;
            int slot = FleetShips.Slot(ship);

            // Only reassigned when the words actually change - this runs every frame.
            var signature = entry.State + "|" + entry.Team + "|" + slot + "|" + Ships(entry).Count;
            // Ships(entry) is part of the key, so the hint changes when the number of watchable
            // ships crosses one.
            if (signature == _labelSignature) return;
            _labelSignature = signature;

            string name = FleetSlots.Name(slot, FleetSession.IsPvP);
            var plan = FleetSession.Current;
            var shipPlan = plan != null ? plan.Ship(slot) : null;
            // A slot with no ship type shows just its name.
            if (shipPlan != null && !shipPlan.Type.IsNull) name += " (" + FleetSlots.TypeName(shipPlan.Type) + ")";
            _title.text = entry.State == CrewState.Dead
                ? "YOUR SHIP IS LOST · WATCHING " + name
                : "WAITING FOR A PLACE" + (entry.Team >= 0 ? " ON THE " + PvpTeams.TeamName(entry.Team) + " TEAM" : "") + " · WATCHING " + name;
            _hint.text = Ships(entry).Count > 1
                ? "Q / E: OTHER SHIP     MOUSE: LOOK AROUND     WHEEL: ZOOM"
                : "MOUSE: LOOK AROUND     WHEEL: ZOOM";
        }

        private static bool WatchStateIsOut()
        {
            CrewEntry entry;
            return FleetShips.TryGetEntry(LocalActor, out entry) && entry.State == CrewState.Dead;
        }
        private static UIDocument _document;
        private static bool _labelUnderMenu;
        private static Label _title, _hint;
        private static string _labelSignature;
        #endregion
    }
}
