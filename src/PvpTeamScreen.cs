/*
 * Drives a full-screen lobby overlay that is polled through Tick, which decides each call from the
 * room, the game state and the pick phase whether the screen should be up. On the first visible
 * tick it builds the overlay, and after that it only refreshes it. The ship columns are rebuilt
 * only when the match kind or the ship count changes. Player rows live in a dictionary keyed by
 * actor number and are moved between crew lists rather than recreated. The host's buttons forward
 * requests to HubFleet and PvpTeams and clear _drawn so the next Tick redraws. Cursor and control
 * requests share one owner object, so hiding withdraws both together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using CG.Ship;
using CG.Ship.Enum;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using CG.Input;
using ToolClasses;

namespace VoidCrewFleet
{
    /// <summary>
    /// The whole lobby screen, following the game's own screens rather than drawing boxes of its own.
    /// Every block of it is one of the game's groups of a terminal screen: a decorated header, a divider, a dark panel slot.
    /// </summary>
    internal static class PvpTeamScreen
    {
        /// <summary>Owns the screen's requests for the mouse cursor and for the game's controls.</summary>
        private sealed class CursorRequest : IShowCursorSource, IInputActionMapRequest { }

        /// <summary>
        /// One shared instance is handed to both the cursor and the input-map calls, so SetInput
        /// removes its request with the very object it added it with.
        /// </summary>
        private static readonly CursorRequest CursorOwner = new CursorRequest();

        /// <summary>One block per ship on the screen.</summary>
        private static readonly List<ShipBlock> Blocks = new List<ShipBlock>();
        /// <summary>
        /// Indexed by team, 0 and 1, and filled by TeamColumn; the per-ship layout leaves the old
        /// entries in place, and Draw writes them only when the match is a team match.
        /// </summary>
        private static readonly Label[] TeamCounts = new Label[2];

        /// <summary>One block per ship: the crew there, and the buttons that put a player in it.</summary>
        private sealed class ShipBlock
        {
            /// <summary>
            /// Ship index from 0 to the ship count minus one, matched against each crew entry's
            /// Slot.
            /// </summary>
            public int Slot;
            /// <summary>The team screen's own title label; on the crew screen, the column's section header.</summary>
            public Label Header;
            /// <summary>
            /// Written on every draw: the forced type's name and a colon when a type is forced,
            /// then the ship's name in capitals.
            /// </summary>
            public Label Loadout;
            /// <summary>
            /// Shown only to the host while picks are open in the hub; a click cycles the forced
            /// type through CycleType.
            /// </summary>
            public Button TypeButton;
            /// <summary>
            /// Holds the rows of the players on this ship; Place reorders it on every draw.
            /// </summary>
            public VisualElement Crew;
            /// <summary>
            /// Its text, enabled state and tint are all decided per draw from the crew rules.
            /// </summary>
            public Button Join;
        }

        /// <summary>
        /// Called repeatedly. It hides and returns early when ShouldShow says no, so the cursor and
        /// controls are released on every such call, not only once.
        /// </summary>
        public static void Tick()
        {
            ShipRules.KeepRoomCopy();
            // The room change must be noticed before ShouldShow reads _dismissed and _viewing, or
            // a hide from the previous room would carry over.
            ForgetOtherRoom();
            if (!ShouldShow())
            {
                Hide();
                return;
            }
            // When the overlay cannot be made, nothing else runs and _visible stays false, so the
            // next call tries again.
            if (!EnsureScreen()) return;
            if (!_visible)
            {
                _visible = true;
                // Text drawn before the screen was last hidden may be stale, so the first visible
                // tick forces a full Draw.
                _drawn = false;
                _screen.style.display = DisplayStyle.Flex;
                Log.Info("Showing the lobby screen.");
                // The rules tab stays selected while hidden, so reopening tells the rules view it
                // is open again.
                if (_showRules) ShipRulesView.Opened();
            }
            // Asserted on every visible tick: SetCursor returns at once when the cursor is already
            // shown, and SetInput renews its request at most once a second.
            SetCursor(true);
            SetInput(true);
            Refresh();
        }

        /// <summary>Opens the screen for this player, also after it was hidden.</summary>
        public static void ShowLocally()
        {
            // Runs first so a new room is recorded now; the ForgetOtherRoom inside Tick then
            // returns early and cannot wipe the two flags set next.
            ForgetOtherRoom();
            _dismissed = false;
            // _viewing is what lets ShouldShow keep the screen up after the picks close, as long
            // as a fleet is planned.
            _viewing = true;
            Tick();
        }

        /// <summary>
        /// Null while not in a room, so leaving and entering again resets the flags whenever
        /// ForgetOtherRoom runs in between.
        /// </summary>
        private static string _room;

        /// <summary>A new room starts with the screen neither hidden nor opened by hand.</summary>
        private static void ForgetOtherRoom()
        {
            // CurrentRoom is read only when InRoom holds.
            string room = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : null;
            if (room == _room) return;
            _room = room;
            _dismissed = false;
            _viewing = false;
        }

        /// <summary>Shows a short message under the status line for a few seconds.</summary>
        public static void Flash(string message)
        {
            // Ignored while hidden, before Build has made the label, or for an empty message.
            // Unscaled time keeps the timeout running even when the game's time scale is zero.
            if (!_visible || _flash == null || string.IsNullOrEmpty(message)) return;
            _flash.text = message;
            // Refresh clears the text on its first pass after this time: a flash at 100 seconds is
            // gone on the first refresh after 106.
            _flashUntil = Time.unscaledTime + 6f;
        }
        private static float _flashUntil;
        private static VisualElement _tabs;
        private static Button _teamsTab;
        private static Button _rulesTab;
        private static Label _rulesSummary;
        private static VisualElement _teamsView;
        private static VisualElement _rulesView;
        /// <summary>
        /// True only while the rules tab is chosen in a team match with the rules view available;
        /// ShowRules enforces both.
        /// </summary>
        private static bool _showRules;
        /// <summary>
        /// Together with _layoutShips, the match kind and ship count the columns were last built
        /// for; Refresh rebuilds when either differs.
        /// </summary>
        private static bool _layoutTeams;

        /// <summary>
        /// _drawn and the _drawn fields after it hold what the last successful Draw was based on.
        /// Refresh skips drawing when all match, and clearing _drawn forces the next redraw.
        /// </summary>
        private static bool _drawn;
        /// <summary>
        /// Compared by reference against FleetShips.CrewStamp, so any new stamp object counts as a
        /// change.
        /// </summary>
        private static object _drawnCrew;
        private static bool _drawnHost;
        private static int _drawnMaster;
        private static bool _drawnPicking;
        private static bool _drawnLeave;
        private static int _drawnRevision;
        private static bool _visible;
        private static bool _cursorShown;
        /// <summary>
        /// Set when this player hides the screen during picks. _dismissedTeams and _dismissedPlaced
        /// record the match kind and whether they had a ship, for KeepHidden.
        /// </summary>
        private static bool _dismissed;
        private static bool _dismissedTeams;
        private static bool _dismissedPlaced;
        /// <summary>
        /// Set when the screen is opened by hand; ShouldShow clears it when the picks are closed
        /// and no fleet is planned.
        /// </summary>
        private static bool _viewing;

        public static bool Visible { get { return _visible; } }

        private static UIDocument _document;
        private static VisualElement _screen;
        private static Label _title;
        private static Label _subtitle;
        private static VisualElement _waitingList;
        private static Label _unpicked;
        private static VisualElement _hostStrip;
        private static Label _countLabel;
        /// <summary>
        /// Buttons for counts 1, 2 and 3; Draw marks the one equal to the current count as
        /// selected.
        /// </summary>
        private static readonly Button[] CountButtons = new Button[3];
        private static Button _mirrorButton;
        private static VisualElement _hostButtons;
        private static Button _balanceButton;
        private static Button _confirmButton;
        private static Label _status;
        /// <summary>
        /// -1 is never a real ship count, so the first Refresh after EnsureScreen always builds the
        /// columns.
        /// </summary>
        private static int _layoutShips = -1;
        private static Button _leaveButton;
        private static Label _flash;
        /// <summary>Leaving takes a second click within a few seconds of the first.</summary>
        private static float _leaveArmedUntil;
        private static Button _hideButton;
        private static Button _changeButton;
        /// <summary>
        /// The players' rows, kept between redraws. A row's name and tags are written only when they change,
        /// and its move buttons are rebuilt only when what they do changes, so hovering isn't lost on every redraw.
        /// </summary>
        private static readonly Dictionary<int, PlayerRow> Rows = new Dictionary<int, PlayerRow>();
        /// <summary>
        /// Scratch list reused for every crew list and the waiting list. DrawnActors and DrawnNames
        /// are parallel lists of the players, in order, as last drawn.
        /// </summary>
        private static readonly List<PlayerRow> ListRows = new List<PlayerRow>();
        private static readonly List<int> DrawnActors = new List<int>();
        private static readonly List<string> DrawnNames = new List<string>();
        /// <summary>
        /// The same list is refilled by PvpTeams.RoomPlayers on every Refresh.
        /// </summary>
        private static readonly List<Player> Players = new List<Player>();

        /// <summary>Reuses the names and buttons already on the screen for every player who is still in the room.</summary>
        private static void UpdateRows(List<Player> players, Dictionary<int, CrewEntry> crews, bool teams, int ships, bool moves)
        {
            // Departed actors are collected first and removed afterwards, because removing from
            // Rows while enumerating its Keys throws.
            _goneActors.Clear();
            foreach (int actor in Rows.Keys) if (!InList(players, actor)) _goneActors.Add(actor);
            foreach (int actor in _goneActors) { Rows[actor].Row.RemoveFromHierarchy(); Rows.Remove(actor); }
            foreach (Player player in players)
            {
                PlayerRow row;
                // A player counts as on a ship only when in game with a slot inside the current
                // count. After the count drops from 4 ships to 3, a player in slot 3 gets -1 and
                // lands in the waiting list.
                if (!Rows.TryGetValue(player.ActorNumber, out row)) Rows[player.ActorNumber] = row = MakeRow();
                CrewEntry entry;
                int slot = crews.TryGetValue(player.ActorNumber, out entry) && entry.State == CrewState.Playing
                    && entry.Slot >= 0 && entry.Slot < ships ? entry.Slot : -1;
                WriteRow(row, player, slot, teams, ships, moves);
            }
        }
        private static readonly List<int> _goneActors = new List<int>();

        /// <summary>
        /// Linear scan over the room's players, run once per existing row.
        /// </summary>
        private static bool InList(List<Player> players, int actor)
        {
            foreach (Player p in players) if (p.ActorNumber == actor) return true;
            return false;
        }

        /// <summary>A name, the host's and your own mark, and the buttons that move them between ships.</summary>
        private sealed class PlayerRow
        {
            public VisualElement Row;
            public Label Name;
            public Label HostTag;
            public Label YouTag;
            public string ShownName;
            public bool ShownMe;
            public bool ShownMaster;
            /// <summary>
            /// int.MinValue never equals a real slot, which is -1 or above, so the first WriteRow
            /// always builds the move buttons.
            /// </summary>
            public int MovesSlot = int.MinValue;
            public int MovesShips;
            public bool MovesTeams;
            public bool MovesHost;
            /// <summary>
            /// The move buttons now in the row, kept so they can be removed before a rebuild.
            /// </summary>
            public readonly List<Button> Moves = new List<Button>();
        }

        /// <summary>
        /// New rows start unclickable with both tags hidden; WriteRow fills the name, shows the
        /// tags and makes the row clickable once it has move buttons.
        /// </summary>
        private static PlayerRow MakeRow()
        {
            PlayerRow row = new PlayerRow();
            row.Row = new VisualElement();
            row.Row.AddToClassList("ship-loadout-list-entry");
            row.Row.AddToClassList("metem-list-entry");
            row.Row.pickingMode = PickingMode.Ignore;
            row.Name = Ui.GameLabel("", "ui-text-size__medium");
            // Rich text is off so a nickname containing markup shows as typed.
            row.Name.enableRichText = false;
            row.Name.style.flexGrow = 1f;
            // The name may shrink to nothing and ends in an ellipsis, so long names never push the
            // tags and move buttons out of the row.
            row.Name.style.flexShrink = 1f;
            row.Name.style.minWidth = 0f;
            row.Name.style.overflow = Overflow.Hidden;
            row.Name.style.whiteSpace = WhiteSpace.NoWrap;
            row.Name.style.textOverflow = TextOverflow.Ellipsis;
            row.Row.Add(row.Name);
            row.HostTag = Tag("HOST");
            row.Row.Add(row.HostTag);
            row.YouTag = Tag("YOU");
            row.Row.Add(row.YouTag);
            return row;
        }

        private static Label Tag(string text)
        {
            Label tag = Ui.GameLabel(text, "ui-text-size__ultra-small", "ui-text-color__bright-grey");
            tag.style.unityFontStyleAndWeight = FontStyle.Bold;
            tag.style.marginLeft = 10f;
            tag.style.paddingLeft = 0f;
            tag.style.flexShrink = 0f;
            // Hidden until WriteRow finds the row is the host's or the local player's.
            tag.style.display = DisplayStyle.None;
            return tag;
        }

        /// <summary>A small button in the given colour that moves a player to one ship.</summary>
        private static Button MoveButton(string text, Color color, Action onClick)
        {
            Button button = Ui.GameButton(text, onClick, "metem-button-size__small");
            button.style.height = 32f;
            button.style.minWidth = 40f;
            button.style.fontSize = 16f;
            button.style.paddingLeft = 6f;
            button.style.paddingRight = 6f;
            button.style.paddingTop = 0f;
            button.style.paddingBottom = 0f;
            button.style.flexShrink = 0f;
            Ui.Margin(button, 0f, 0f, 0f, 4f);
            // The colour is applied as a tint over the game's button image: a team colour in team
            // matches, light grey otherwise.
            button.style.unityBackgroundImageTintColor = color;
            return button;
        }

        private static void WriteRow(PlayerRow row, Player player, int slot, bool teams, int ships, bool moves)
        {
            // Each part is written only when it differs from the value cached on the row.
            string name = Name(player);
            if (name != row.ShownName) { row.ShownName = name; row.Name.text = name; }
            bool me = player.IsLocal;
            if (me != row.ShownMe)
            {
                row.ShownMe = me;
                row.Row.EnableInClassList("list-item__active", me);
                row.YouTag.style.display = me ? DisplayStyle.Flex : DisplayStyle.None;
            }
            bool host = player.IsMasterClient;
            if (host != row.ShownMaster)
            {
                row.ShownMaster = host;
                row.HostTag.style.display = host ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // The buttons are rebuilt only when what they would do changes.
            if (row.MovesSlot == slot && row.MovesShips == ships && row.MovesTeams == teams && row.MovesHost == moves) return;
            // The new state is recorded before the early return below, so a non-host row is not
            // rebuilt again on every draw.
            row.MovesSlot = slot; row.MovesShips = ships; row.MovesTeams = teams; row.MovesHost = moves;
            foreach (Button button in row.Moves) button.RemoveFromHierarchy();
            row.Moves.Clear();
            // The row takes pointer input only while it carries buttons.
            row.Row.pickingMode = moves ? PickingMode.Position : PickingMode.Ignore;
            if (!moves) return;
            int actor = player.ActorNumber;
            // One button for every ship but the player's current one. With teams, 4 ships and slot
            // 1, the targets are 0, 2 and 3, labelled B1, B2 and R2: even slots are B, odd slots
            // R, and the number is slot / 2 + 1.
            for (int target = 0; target < ships; target++)
            {
                if (target == slot) continue;
                // A for loop's variable is shared by all iterations, so each lambda needs its own
                // copy; without it every button would move the player to ship ships.
                int to = target;
                string label = teams ? (to % 2 == 0 ? "B" : "R") + (to / 2 + 1) : (to + 1).ToString();
                Color color = teams ? FleetApi.TeamColor(to % 2) : Ui.GameLightGrey;
                Button button = MoveButton(label, color, () => PvpTeams.Move(actor, to));
                row.Moves.Add(button); row.Row.Add(button);
            }
        }

        /// <summary>Puts the rows in order, moving only the ones that are out of place.</summary>
        private static void Place(VisualElement list, List<PlayerRow> rows)
        {
            // Walks the wanted order and inserts any element not already at its index; Insert
            // moves an element that is already elsewhere in the list. For list A,B,C and rows B,C:
            // B goes to 0 (B,A,C), C goes to 1 (B,C,A), and the trim below drops A.
            for (int i = 0; i < rows.Count; i++)
            {
                VisualElement element = rows[i].Row;
                if (i >= list.childCount || list[i] != element) list.Insert(i, element);
            }
            while (list.childCount > rows.Count) list.RemoveAt(list.childCount - 1);
        }

        /// <summary>
        /// True only when the overlay should be up on this tick. Any exception from the game's
        /// state machine or the fleet calls counts as no.
        /// </summary>
        private static bool ShouldShow()
        {
            // The match's ready room only: in a singleplayer game "MasterClient" is the local player all the same,
            // so the host buttons would otherwise be on the terminal in singleplayer too.
            if (!FleetRuntime.GameReady || !PhotonNetwork.InRoom) return false;
            try
            {
                GameStateMachine machine = Singleton<GameStateMachine>.Instance;
                // Shown only while spawning or in game, never during menus or loading states.
                if (machine == null || !(machine.CurrentState is GSSpawn || machine.CurrentState is GSIngame)) return false;
                // While the picks are open, the screen shows unless this player hid it.
                if (PvpTeams.PickingTeams)
                {
                    // KeepHidden may clear _dismissed, so it runs before the flag is read.
                    if (_dismissed) KeepHidden();
                    return !_dismissed && !MenuScreenController.IsOpen();
                }
                // A hide lasts only for one pick phase; the next one shows the screen again.
                _dismissed = false;
                // _viewing is dropped once no fleet is planned, so a later plan does not reopen
                // the screen by itself.
                if (!_viewing || !PvpTeams.HubFleetPlanned) { _viewing = false; return false; }
                // Otherwise only when opened by hand for a planned fleet.
                return !MenuScreenController.IsOpen();
            }
            catch { return false; }
        }

        /// <summary>Keeps a hidden screen hidden until the kind of match changes or this player loses their ship.</summary>
        private static void KeepHidden()
        {
            // Example: a player hides while on no ship, so _dismissedPlaced is false. Once they
            // get a ship it becomes true, and if they then lose the ship the screen returns. A
            // switch between team and crew match always brings it back.
            bool placed = FleetShips.CrewSlot(FleetShips.LocalActor) >= 0;
            if (FleetApi.IsTeamMatch != _dismissedTeams || (_dismissedPlaced && !placed)) { _dismissed = false; return; }
            if (placed) _dismissedPlaced = true;
        }

        private static void Hide()
        {
            // The log and the notice come only on the visible-to-hidden change. The cursor and
            // control release below runs on every call, and both return at once when already
            // released.
            if (_visible)
            {
                _visible = false;
                if (_screen != null) _screen.style.display = DisplayStyle.None;
                Log.Info("The lobby screen is closed.");
                // The punching tip appears only on closing during a locked PvP match outside the
                // hub.
                if (PvpTeams.Locked && FleetSession.IsPvP && !GameSessionManager.InHub)
                    Notice.Show("Enemy players aboard your ship? Hold the right mouse button to raise your fists, then left click to punch (five punches knock one out).");
            }
            SetCursor(false);
            SetInput(false);
        }

        /// <summary>
        /// Asks the game to stop the game controls while the screen is open, so clicking it doesn't also
        /// shoot and looking at it doesn't also turn the camera.
        /// The request is renewed every second, or the screen's buttons would stop working once it has gone.
        /// </summary>
        private static void SetInput(bool block)
        {
            try
            {
                if (block)
                {
                    // Renews at most once a second; an older request is re-added so the game keeps
                    // the controls off.
                    if (_inputBlocked && Time.unscaledTime - _inputAsserted < 1f) return;
                    InputActionMapRequests.AddOrChangeRequest(CursorOwner, InputStateRequestType.CompletelyDisabled);
                    _inputBlocked = true;
                    _inputAsserted = Time.unscaledTime;
                }
                else if (_inputBlocked)
                {
                    InputActionMapRequests.RemoveRequest(CursorOwner);
                    _inputBlocked = false;
                }
            }
            catch (Exception error) { Log.Failure("Switching the game's controls for the lobby screen", error); _inputBlocked = block; }
        }
        private static bool _inputBlocked;
        private static float _inputAsserted;

        /// <summary>Shows the mouse cursor while the screen is open.</summary>
        private static void SetCursor(bool show)
        {
            // Skips the call when the state is already right. On failure the flag is set anyway,
            // so a failing call is not repeated on every tick.
            if (_cursorShown == show) return;
            try
            {
                CursorUtility.ShowCursor(CursorOwner, show);
                _cursorShown = show;
            }
            catch (Exception error) { Log.Failure("Showing the mouse cursor for the lobby screen", error); _cursorShown = show; }
        }

        /// <summary>Makes the screen if it isn't there yet, or has lost its panel.</summary>
        private static bool EnsureScreen()
        {
            // A screen element with no panel has been detached from its overlay and is rebuilt.
            if (_document != null && _screen != null && _screen.panel != null) return true;
            // An existing document is reused; only the screen inside it is built again.
            if (_document == null)
            {
                _document = Ui.CreateOverlay("Void Crew Fleet lobby screen", 5000);
                if (_document == null) return false;
            }
            VisualElement root = _document.rootVisualElement;
            if (root == null) return false;
            root.pickingMode = PickingMode.Ignore;
            Build(root);
            // _visible false makes Tick show the new screen and force a Draw. _layoutShips -1
            // makes the next Refresh build the columns.
            _visible = false;
            _layoutShips = -1;
            return true;
        }

        /// <summary>Builds the screen: a terminal frame with the title and tabs, the host's controls, the columns and the status line.</summary>
        private static void Build(VisualElement root)
        {
            Ui.UseGameStyles(root);
            // Adds the game's list-entry sheet, whose classes the player rows use.
            UseGameSheets(root, "SharedUI_ListEntry");
            // Old rows belong to the previous screen's elements, so they are dropped and recreated
            // by the next UpdateRows.
            Rows.Clear();
            _screen = new VisualElement { name = "FleetTeamScreen" };
            Ui.Fill(_screen);
            _screen.style.backgroundColor = Ui.GameBackdrop;
            _screen.style.alignItems = Align.Stretch;
            _screen.style.justifyContent = Justify.Center;
            _screen.style.paddingTop = ScreenMargin;
            _screen.style.paddingBottom = ScreenMargin;
            _screen.style.paddingLeft = ScreenMargin;
            _screen.style.paddingRight = ScreenMargin;
            _screen.pickingMode = PickingMode.Position;

            VisualElement terminal = new VisualElement { name = "Terminal" };
            terminal.style.flexGrow = 1f;
            terminal.style.backgroundColor = Ui.GameItemBackground;
            Sprite background = Ui.GameSprite("UIBackground01IL");
            // Without the game's sprite the terminal keeps only its plain background colour.
            if (background != null) terminal.style.backgroundImage = new StyleBackground(background);
            Ui.Border(terminal, 1f, Ui.GameLightGrey);
            VisualElement topBar = Ui.GameDecoBar();
            Ui.Margin(topBar, 15f, 0f, 10f, 0f);
            terminal.Add(topBar);

            VisualElement content = new VisualElement();
            Ui.Padding(content, 0f, 30f);
            content.style.flexGrow = 1f;

            VisualElement titleRow = Ui.HorizontalRow();
            titleRow.style.justifyContent = Justify.SpaceBetween;
            _title = Ui.GameLabel("FLEET BATTLE", "ui-text-size__large", "ui-text-color__white", "loadout-panel-header", "ui-text-dropshadow");
            _title.style.unityFontStyleAndWeight = FontStyle.Bold;
            titleRow.Add(_title);
            _tabs = Ui.HorizontalRow();
            // Both tabs call ShowRules, which refuses the rules tab unless the match is a team
            // match and the rules view is available.
            _teamsTab = Ui.GameButton("TEAMS", () => ShowRules(false), "metem-button-size__small");
            Ui.Margin(_teamsTab, 0f, 0f, 0f, 10f);
            _tabs.Add(_teamsTab);
            _rulesTab = Ui.GameButton("SHIP RULES", () => ShowRules(true), "metem-button-size__small");
            Ui.Margin(_rulesTab, 0f, 0f, 0f, 10f);
            _tabs.Add(_rulesTab);
            titleRow.Add(_tabs);
            content.Add(titleRow);
            content.Add(Ui.GameDivider(null));

            VisualElement subtitleRow = Ui.HorizontalRow();
            subtitleRow.style.justifyContent = Justify.SpaceBetween;
            subtitleRow.style.marginTop = 8f;
            _subtitle = Ui.GameLabel("", "ui-text-size__medium", "ui-text-color__white", "ui-text-dropshadow");
            _subtitle.style.flexShrink = 1f;
            subtitleRow.Add(_subtitle);
            _rulesSummary = Ui.GameLabel("", "ui-text-size__medium", "ui-text-dropshadow");
            _rulesSummary.style.unityFontStyleAndWeight = FontStyle.Bold;
            _rulesSummary.style.unityTextAlign = TextAnchor.MiddleRight;
            _rulesSummary.style.flexShrink = 1f;
            _rulesSummary.style.marginLeft = 20f;
            subtitleRow.Add(_rulesSummary);
            content.Add(subtitleRow);

            _hostStrip = Ui.HorizontalRow();
            _hostStrip.style.alignItems = Align.Center;
            _hostStrip.style.marginTop = 10f;
            _countLabel = Ui.GameLabel("SHIPS PER TEAM", "ui-text-size__medium", "ui-text-dropshadow");
            _countLabel.style.color = Ui.GameBrightGrey;
            _countLabel.style.marginRight = 10f;
            _hostStrip.Add(_countLabel);
            for (int i = 0; i < CountButtons.Length; i++)
            {
                // count is declared inside the loop, so each button's lambda gets its own value
                // from 1 to 3.
                int count = i + 1;
                CountButtons[i] = Ui.GameButton(count.ToString(), () => SetCount(count), "metem-button-size__small");
                CountButtons[i].style.minWidth = 56f;
                Ui.Margin(CountButtons[i], 0f, 8f, 0f, 0f);
                _hostStrip.Add(CountButtons[i]);
            }
            _mirrorButton = Ui.GameButton("", ToggleMirror, "metem-button-size__small");
            Ui.Margin(_mirrorButton, 0f, 0f, 0f, 24f);
            _hostStrip.Add(_mirrorButton);
            content.Add(_hostStrip);

            _teamsView = Ui.HorizontalRow();
            _teamsView.style.alignItems = Align.Stretch;
            _teamsView.style.justifyContent = Justify.SpaceBetween;
            _teamsView.style.flexGrow = 1f;
            _teamsView.style.minHeight = 0f;
            _teamsView.style.marginTop = 10f;
            content.Add(_teamsView);
            _rulesView = ShipRulesView.Build();
            _rulesView.style.marginTop = 10f;
            _rulesView.style.display = _showRules ? DisplayStyle.Flex : DisplayStyle.None;
            _teamsView.style.display = _showRules ? DisplayStyle.None : DisplayStyle.Flex;
            content.Add(_rulesView);
            // Clearing the cached rules text makes the next RefreshRules rewrite the summary.
            _rulesJson = null;

            VisualElement footer = Ui.HorizontalRow();
            footer.style.justifyContent = Justify.SpaceBetween;
            footer.style.marginTop = 10f;
            VisualElement messages = Ui.Column();
            messages.style.flexShrink = 1f;
            messages.style.flexGrow = 1f;
            messages.style.marginRight = 20f;
            _status = Ui.GameLabel("", "ui-text-size__medium", "ui-text-color__white", "ui-text-dropshadow");
            _status.style.whiteSpace = WhiteSpace.Normal;
            messages.Add(_status);
            _flash = Ui.GameLabel("", "ui-text-size__medium", "ui-text-dropshadow");
            // Plain text, so a message cannot carry markup into the label.
            _flash.enableRichText = false;
            _flash.style.color = Ui.GameOrange;
            _flash.style.unityFontStyleAndWeight = FontStyle.Bold;
            _flash.style.marginTop = 4f;
            _flash.style.minHeight = 26f;
            messages.Add(_flash);
            footer.Add(messages);

            VisualElement buttons = Ui.HorizontalRow();
            buttons.style.flexShrink = 0f;
            _leaveButton = Ui.GameButton("LEAVE LOBBY", Leave, "metem-button-size__small", "metem-button__cancel");
            Ui.Margin(_leaveButton, 0f, 12f, 0f, 0f);
            buttons.Add(_leaveButton);
            _hideButton = Ui.GameButton("HIDE", HideLocally, "metem-button-size__small");
            Ui.Margin(_hideButton, 0f, 12f, 0f, 0f);
            buttons.Add(_hideButton);
            _changeButton = Ui.GameButton("CHANGE MISSION", ChangeMission, "metem-button-size__small");
            Ui.Margin(_changeButton, 0f, 12f, 0f, 0f);
            buttons.Add(_changeButton);
            _hostButtons = Ui.HorizontalRow();
            // Auto-balance and confirm go straight to PvpTeams; Draw shows this group only to the
            // host while picks are open.
            _balanceButton = Ui.GameButton("AUTO-BALANCE", PvpTeams.AutoBalance, "metem-button-size__small");
            Ui.Margin(_balanceButton, 0f, 12f, 0f, 0f);
            _hostButtons.Add(_balanceButton);
            _confirmButton = Ui.GameButton("CONFIRM TEAMS", PvpTeams.Confirm, "metem-button-size__large");
            _confirmButton.style.width = 360f;
            Ui.Margin(_confirmButton, 0f, 0f, 0f, 0f);
            _hostButtons.Add(_confirmButton);
            buttons.Add(_hostButtons);
            footer.Add(buttons);
            content.Add(footer);
            terminal.Add(content);

            VisualElement bottomBar = Ui.GameDecoBar();
            Ui.Margin(bottomBar, 10f, 0f, 15f, 0f);
            terminal.Add(bottomBar);
            _screen.Add(terminal);
            // Built hidden; Tick switches it on.
            _screen.style.display = DisplayStyle.None;
            root.Add(_screen);
            Ui.Announce(_screen);
        }

        /// <summary>Sets the number of ships, or of ships per team; only the host can change it.</summary>
        private static void SetCount(int count)
        {
            // Only the master client can change the count; anyone else's click does nothing.
            if (!PhotonNetwork.IsMasterClient) return;
            // A team match sets ships per team, any other match the total ship count.
            if (FleetApi.IsTeamMatch) HubFleet.RequestShipsPerTeam(count);
            else HubFleet.RequestShipCount(count);
            // Forces the next Refresh to redraw without waiting for the request's result to show
            // up in the compared values.
            _drawn = false;
        }

        /// <summary>Moves a ship on to its next forced type; only the host can change it.</summary>
        private static void CycleType(int slot)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            bool teams = FleetApi.IsTeamMatch;
            // The next type is chosen by FleetSlots.NextType from the slot's current forced type
            // and whether the match is not a team match.
            HubFleet.RequestType(slot, FleetSlots.NextType(HubFleet.ForcedType(slot), !teams));
            _drawn = false;
        }

        /// <summary>Switches between both teams flying the same ship types and each choosing its own.</summary>
        private static void ToggleMirror()
        {
            if (!PhotonNetwork.IsMasterClient) return;
            // Flips the current HubFleet.MirrorTypes setting.
            HubFleet.RequestMirror(!HubFleet.MirrorTypes);
            _drawn = false;
        }

        /// <summary>The first click only arms the button; a second click in time leaves the room.</summary>
        private static void Leave()
        {
            // A first click, or one after the window ran out, arms the button for four seconds.
            // Armed at 10 seconds, a click at 12 leaves the room, while a click at 15 only arms
            // again.
            if (Time.unscaledTime > _leaveArmedUntil)
            {
                _leaveArmedUntil = Time.unscaledTime + 4f;
                _leaveButton.text = "CLICK AGAIN TO LEAVE";
                // Refresh also compares the armed state, so the label switches back once the
                // window ends.
                _drawn = false;
                return;
            }
            Log.Info("Leaving the room from the lobby screen.");
            // Hiding first releases the cursor and the controls before the game changes state.
            Hide();
            Singleton<GameStateMachine>.Instance.ChangeState<GSQuitFromMenu>();
        }

        /// <summary>Hides the screen for this player only; the terminal's FLEET panel brings it back.</summary>
        private static void HideLocally()
        {
            // During picks the hide is recorded for KeepHidden. Outside picks it only ends a view
            // that was opened by hand.
            if (PvpTeams.PickingTeams)
            {
                _dismissed = true;
                _dismissedTeams = FleetApi.IsTeamMatch;
                _dismissedPlaced = FleetShips.CrewSlot(FleetShips.LocalActor) >= 0;
                Notice.Show(FleetApi.IsTeamMatch
                    ? "The team screen is hidden. TEAMS & RULES on the loadout terminal's FLEET panel brings it back."
                    : "The crew screen is hidden. CREWS on the loadout terminal's FLEET panel brings it back.");
            }
            _viewing = false;
            Hide();
        }

        /// <summary>Turns FLEET BATTLE off, so the host can choose another mission.</summary>
        private static void ChangeMission()
        {
            if (!PhotonNetwork.IsMasterClient) return;
            // Setting the variant to None turns the fleet battle off, and every player is told.
            HubFleet.RequestVariant(HubVariant.None);
            Notice.ShowAll("The host is choosing another mission: FLEET BATTLE is off.");
        }

        /// <summary>A team's column: the game's section header in the team's colour, its player count, then its ships.</summary>
        private static VisualElement TeamColumn(int team, int ships)
        {
            Label header;
            VisualElement body;
            // GameSection hands back its header and body; the team's count label and ship list go
            // into the body.
            VisualElement block = Ui.GameSection(PvpTeams.TeamName(team) + " TEAM", 0f, out header, out body);
            header.style.color = FleetApi.TeamColor(team);
            // Each rebuild replaces the team's entry in TeamCounts.
            TeamCounts[team] = Ui.GameLabel("", "ui-text-size__medium", "ui-text-dropshadow");
            TeamCounts[team].style.color = Ui.GameBrightGrey;
            TeamCounts[team].style.marginBottom = 6f;
            body.Add(TeamCounts[team]);
            // Each team's ships scroll in their own column, so a big fleet cannot push the other team's off the screen.
            ScrollView scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.style.flexGrow = 1f;
            body.Add(scroll);
            // FleetSlots.SlotsOfTeam decides which ship slots belong to the column.
            foreach (int slot in FleetSlots.SlotsOfTeam(team, ships))
            {
                VisualElement wrapper = new VisualElement();
                wrapper.style.marginBottom = 10f;
                // MakeBlock adds the block to Blocks, which is how Draw finds it.
                ShipBlock ship = MakeBlock(slot, wrapper, true);
                scroll.Add(wrapper);
                ship.Header.style.color = FleetApi.TeamColor(team);
            }
            return block;
        }

        /// <summary>One ship's block: its title, loadout and type button, its crew, and the button that joins it.</summary>
        private static ShipBlock MakeBlock(int slot, VisualElement parent, bool withHeader)
        {
            ShipBlock block = new ShipBlock();
            block.Slot = slot;
            VisualElement head = Ui.HorizontalRow();
            head.style.justifyContent = Justify.SpaceBetween;
            head.style.alignItems = Align.Center;
            head.style.marginBottom = 4f;
            // With a header, the title sits beside the type button and the loadout line goes under
            // them. Without one, the loadout line shares the row and the caller sets Header to its
            // section's header.
            if (withHeader)
            {
                block.Header = Ui.GameLabel("", "ui-text-size__mediumPlus", "ui-text-dropshadow");
                block.Header.style.unityFontStyleAndWeight = FontStyle.Bold;
                head.Add(block.Header);
            }
            block.Loadout = Ui.GameLabel("", "ui-text-size__medium", "ui-text-color__white", "ui-text-dropshadow");
            block.Loadout.style.flexShrink = 1f;
            block.Loadout.style.whiteSpace = WhiteSpace.Normal;
            if (!withHeader) head.Add(block.Loadout);
            // Cycles the ship's forced type; only the host can change it.
            block.TypeButton = Ui.GameButton("", () => CycleType(slot), "metem-button-size__small");
            block.TypeButton.style.height = 32f;
            block.TypeButton.style.fontSize = 16f;
            block.TypeButton.style.paddingTop = 0f;
            block.TypeButton.style.paddingBottom = 0f;
            block.TypeButton.style.flexShrink = 0f;
            head.Add(block.TypeButton);
            parent.Add(head);
            if (withHeader) parent.Add(block.Loadout);
            block.Crew = Ui.Column();
            block.Crew.style.marginTop = 4f;
            parent.Add(block.Crew);
            // Clicking the ship the local player already flies does nothing; slot comes from the
            // parameter, so each block joins its own ship.
            block.Join = Ui.GameButton("", () => { if (FleetShips.CrewSlot(FleetShips.LocalActor) != slot) PvpTeams.Join(slot); }, "metem-button-size__small");
            Ui.Margin(block.Join, 4f, 0f, 0f, 0f);
            parent.Add(block.Join);
            Blocks.Add(block);
            return block;
        }

        /// <summary>The players nobody has put into a crew yet.</summary>
        private static VisualElement WaitingColumn(string title, string hintText)
        {
            Label header;
            VisualElement body;
            VisualElement block = Ui.GameSection(title, 0f, out header, out body);
            Label hint = Ui.GameLabel(hintText, "ui-text-size__medium", "ui-text-dropshadow");
            hint.style.color = Ui.GameBrightGrey;
            hint.style.whiteSpace = WhiteSpace.Normal;
            hint.style.marginBottom = 8f;
            body.Add(hint);
            // Sets _waitingList as a side effect; Draw places the waiting players' rows there, and
            // BuildColumns resets it on every rebuild.
            _waitingList = new ScrollView(ScrollViewMode.Vertical);
            _waitingList.style.flexGrow = 1f;
            body.Add(_waitingList);
            return block;
        }

        /// <summary>The ship's name on this screen.</summary>
        private static string ShipTitle(int slot, bool teams)
        {
            return FleetSlots.Name(slot, teams);
        }

        /// <summary>Shows the ship rules instead of the teams, or back again.</summary>
        internal static void ShowRules(bool on)
        {
            // The rules tab can be chosen only in a team match with the rules view available; any
            // other request falls back to the teams view.
            _showRules = on && ShipRulesView.Available && FleetApi.IsTeamMatch;
            _teamsView.style.display = _showRules ? DisplayStyle.None : DisplayStyle.Flex;
            _rulesView.style.display = _showRules ? DisplayStyle.Flex : DisplayStyle.None;
            _teamsTab.EnableInClassList("metem-button-selected", !_showRules);
            _rulesTab.EnableInClassList("metem-button-selected", _showRules);
            if (_showRules) ShipRulesView.Opened();
        }

        /// <summary>Shows or hides the tabs, and keeps the one-line summary of the rules up to date.</summary>
        private static void RefreshRules(bool teams)
        {
            // The tabs and the summary appear only in team matches that have the rules view;
            // otherwise a chosen rules tab is switched back.
            bool rules = teams && ShipRulesView.Available;
            _tabs.style.display = rules ? DisplayStyle.Flex : DisplayStyle.None;
            _rulesSummary.style.display = rules ? DisplayStyle.Flex : DisplayStyle.None;
            if (!rules)
            {
                if (_showRules) ShowRules(false);
                return;
            }
            string json = ShipRules.ShownJson;
            // The summary is rebuilt only when the shown rules' JSON text changes. Restricting
            // rules are drawn in orange, other rules in grey.
            if (json != _rulesJson)
            {
                _rulesJson = json;
                ShipRules.Rules rules2 = ShipRules.Shown;
                _rulesSummary.text = "SHIP RULES: " + ShipRules.Describe(rules2).ToUpperInvariant();
                _rulesSummary.style.color = rules2.Restricts ? Ui.GameOrange : Ui.GameBrightGrey;
            }
            _teamsTab.EnableInClassList("metem-button-selected", !_showRules);
            _rulesTab.EnableInClassList("metem-button-selected", _showRules);
            // The open rules view is refreshed on every tick.
            if (_showRules) ShipRulesView.Refresh();
        }
        private static string _rulesJson;

        private static void Refresh()
        {
            // Clears a flash whose time has run out.
            if (_flash != null && _flash.text.Length > 0 && Time.unscaledTime > _flashUntil) _flash.text = "";
            bool teams = FleetApi.IsTeamMatch;
            // A failure in the rules part is logged and does not stop the crew lists from being
            // drawn.
            try { RefreshRules(teams); }
            catch (Exception error) { Log.Failure("Updating the ship rules on the lobby screen", error); }
            // The columns are only built once: the actual refresh below only updates their text, so the buttons keep
            // the state the game has just given them (hover and all).
            int ships = PvpTeams.ShipCount;
            if (teams != _layoutTeams || ships != _layoutShips)
            {
                // Rebuilding the columns throws away the block elements, so the next Draw is
                // forced too.
                _layoutTeams = teams; _layoutShips = ships;
                _drawn = false;
                BuildColumns(teams, ships);
            }
            List<Player> players = Players;
            PvpTeams.RoomPlayers(players);
            object crew = FleetShips.CrewStamp;
            bool host = PhotonNetwork.IsMasterClient;
            // 0 stands for no master client, so losing the master counts as a change.
            int master = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;
            bool picking = PvpTeams.PickingTeams;
            // The armed state takes part in the comparison, so the leave label reverts when its
            // window ends.
            bool leaveArmed = Time.unscaledTime < _leaveArmedUntil;
            int revision = HubFleet.Revision;
            // Nothing the screen shows has changed: it needs no redraw.
            if (_drawn && crew == _drawnCrew && host == _drawnHost && master == _drawnMaster
                && picking == _drawnPicking && leaveArmed == _drawnLeave && revision == _drawnRevision && SamePlayers(players)) return;
            // The snapshot is recorded only after Draw succeeds. On an exception _drawn stays
            // false, and the next tick draws again.
            try { Draw(FleetShips.Crews(), players, teams, ships, host, picking); _drawn = true; _drawnCrew = crew; _drawnHost = host; _drawnMaster = master; _drawnPicking = picking; _drawnLeave = leaveArmed; _drawnRevision = revision;
                DrawnActors.Clear(); DrawnNames.Clear();
                foreach (Player player in players) { DrawnActors.Add(player.ActorNumber); DrawnNames.Add(player.NickName); }
            }
            catch (Exception error) { _drawn = false; Log.Failure("Updating the lobby screen", error); }
        }

        /// <summary>
        /// Order-sensitive: the same players in another order, or a changed nickname, count as a
        /// change.
        /// </summary>
        private static bool SamePlayers(List<Player> players)
        {
            if (players.Count != DrawnActors.Count) return false;
            for (int i = 0; i < players.Count; i++)
                if (players[i].ActorNumber != DrawnActors[i] || players[i].NickName != DrawnNames[i]) return false;
            return true;
        }

        private static void Draw(Dictionary<int, CrewEntry> crews, List<Player> players, bool teams, int ships, bool host, bool picking)
        {
            bool hub = GameSessionManager.InHub;
            // Actor numbers of the room's players, which the CrewRules queries use for counting.
            List<int> ids = players.Select(p => p.ActorNumber).ToList();
            int local = FleetShips.LocalActor;
            CrewEntry mine;
            // The local player counts as placed when in game with a slot of zero or more; no upper
            // bound is checked here.
            bool mineIn = crews.TryGetValue(local, out mine) && mine.State == CrewState.Playing && mine.Slot >= 0;

            _title.text = teams ? "FLEET BATTLE" : "FLEET CREWS";
            _subtitle.text = teams
                ? "Pick a ship: it puts you on its team. Destroy every enemy ship to win. Teams and crews stay even."
                : "Pick the ship you fly for the whole mission. Crews stay even. If your ship is destroyed, you aren't re-cloned again.";

            // Host controls need the host, the hub and open picks all at once.
            bool hostActive = host && hub && picking;
            _hostStrip.style.display = hostActive ? DisplayStyle.Flex : DisplayStyle.None;
            // A fleet pilgrimage is not flown with a single ship.
            int shown = teams ? HubFleet.ShipsPerTeam : ships;
            _countLabel.text = teams ? "SHIPS PER TEAM" : "SHIPS";
            for (int i = 0; i < CountButtons.Length; i++)
            {
                // Selects the button matching the per-team count in team matches, or the total
                // ship count otherwise.
                CountButtons[i].EnableInClassList("metem-button-selected", i + 1 == shown);
                // Only button 1 is ever disabled, and only for a non-team pilgrimage; buttons 2
                // and 3 stay enabled.
                CountButtons[i].SetEnabled(teams || i > 0 || HubFleet.Variant != HubVariant.FleetPilgrimage);
            }
            _mirrorButton.style.display = teams ? DisplayStyle.Flex : DisplayStyle.None;
            _mirrorButton.text = HubFleet.MirrorTypes ? "BOTH TEAMS: SAME SHIPS" : "BOTH TEAMS: OWN SHIPS";
            _mirrorButton.EnableInClassList("metem-button-selected", HubFleet.MirrorTypes);
            // Must run before the block loop, which looks up Rows for every player and would fail
            // on a player with no row.
            UpdateRows(players, crews, teams, ships, host && picking);

            foreach (ShipBlock block in Blocks)
            {
                int slot = block.Slot;
                GUIDUnion slotType = HubFleet.ForcedType(slot);
                if (block.Header != null) block.Header.text = ShipTitle(slot, teams);
                // Without a forced type the line holds only the ship's name in capitals.
                block.Loadout.text = (slotType.IsNull ? "" : FleetSlots.TypeName(slotType, "SHIP TYPE") + ": ") + PvpTeams.ShipName(slot).ToUpperInvariant();
                block.TypeButton.text = slotType.IsNull ? "ANY TYPE" : FleetSlots.TypeName(slotType, "SHIP TYPE");
                block.TypeButton.style.display = hostActive ? DisplayStyle.Flex : DisplayStyle.None;
                ListRows.Clear();
                foreach (Player player in players)
                {
                    CrewEntry entry;
                    // Same membership test as UpdateRows; blocks exist only for slots below the
                    // count, so no range check is needed.
                    if (crews.TryGetValue(player.ActorNumber, out entry) && entry.State == CrewState.Playing && entry.Slot == slot)
                        ListRows.Add(Rows[player.ActorNumber]);
                }
                Place(block.Crew, ListRows);
                int count = CrewRules.CrewOf(crews, ids, slot);
                // CanJoin returns null when the local player may join the ship, and a reason
                // otherwise; only whether it is null is used here.
                string full = CrewRules.CanJoin(crews, ids, local, slot, ships, teams, s => ShipTitle(s, teams), PvpTeams.TeamName);
                bool mineHere = mineIn && mine.Slot == slot;
                // The player's own ship never counts as blocked.
                bool blocked = !mineHere && full != null;
                block.Join.text = mineHere
                    ? "YOU FLY " + ShipTitle(slot, teams)
                    : blocked ? ShipTitle(slot, teams) + " IS FULL" : "JOIN " + ShipTitle(slot, teams);
                // Outside picks only the player's own ship keeps its button, as a disabled "YOU
                // FLY" mark.
                block.Join.style.display = (picking || mineHere) ? DisplayStyle.Flex : DisplayStyle.None;
                block.Join.SetEnabled(!blocked && picking && !mineHere);
                block.Join.EnableInClassList("metem-button-selected", mineHere);
                // A ship that can be joined is tinted in its team's colour.
                block.Join.style.unityBackgroundImageTintColor = teams && !blocked
                    ? new StyleColor(FleetApi.TeamColor(FleetSlots.TeamOf(slot, true)))
                    : new StyleColor(StyleKeyword.Null);
                // In crew matches this overwrites the title set above with the crew size: with two
                // crew on ship one, the ship's title followed by (2).
                if (block.Header != null && !teams) block.Header.text = ShipTitle(slot, false) + "  (" + count + ")";
            }
            if (teams)
            {
                // Each team's size against the cap for the room.
                int each = CrewRules.MaxPerTeam(ids.Count);
                for (int index = 0; index < 2; index++)
                {
                    // Skips a team whose label was never made.
                    if (TeamCounts[index] == null) continue;
                    int members = CrewRules.TeamSize(crews, ids, index, true);
                    // Three members against a cap of four read as "3 OF 4 PLAYERS"; a cap of one
                    // uses "PLAYER".
                    TeamCounts[index].text = (members + " of " + each + (each == 1 ? " player" : " players")).ToUpperInvariant();
                }
            }

            // The opposite of block membership, so every player ends up in exactly one list,
            // including those holding a slot beyond the current count.
            List<Player> waiting = players.Where(p => { CrewEntry entry; return !crews.TryGetValue(p.ActorNumber, out entry) || entry.State != CrewState.Playing || entry.Slot < 0 || entry.Slot >= ships; }).ToList();
            ListRows.Clear();
            foreach (Player player in waiting) ListRows.Add(Rows[player.ActorNumber]);
            // In crew matches with three ships there is no waiting column, so the rows are
            // detached and the names are listed in _unpicked instead.
            if (_waitingList != null) Place(_waitingList, ListRows);
            else foreach (PlayerRow row in ListRows) row.Row.RemoveFromHierarchy();
            if (_unpicked != null)
            {
                _unpicked.text = waiting.Count == 0 ? "" : "NOT PICKED YET: " + string.Join(", ", waiting.Select(Name).ToArray());
                // Put in just after the columns the first time it is drawn; BuildColumns takes it
                // out again.
                if (_unpicked.parent == null) _teamsView.parent.Insert(_teamsView.parent.IndexOf(_teamsView) + 1, _unpicked);
            }

            string problem = PvpTeams.CheckPicks();
            // More than eight players per ship: with 2 ships and 17 players the hint about moving
            // players is left off the status.
            bool overCap = players.Count > ships * 8;

            _hostButtons.style.display = (host && picking) ? DisplayStyle.Flex : DisplayStyle.None;
            _confirmButton.text = teams ? "CONFIRM TEAMS" : "CONFIRM CREWS";
            // Confirm works only when CheckPicks reports no problem.
            _confirmButton.SetEnabled(problem == null);

            if (_leaveButton != null)
                _leaveButton.text = Time.unscaledTime < _leaveArmedUntil ? "CLICK AGAIN TO LEAVE" : (hub ? "LEAVE LOBBY" : "LEAVE MATCH");
            // HIDE during picks records a dismissal; CLOSE afterwards only ends a view opened by
            // hand, the same split HideLocally makes.
            _hideButton.text = PvpTeams.PickingTeams ? "HIDE" : "CLOSE";
            _hideButton.style.display = hub ? DisplayStyle.Flex : DisplayStyle.None;
            _changeButton.style.display = (teams && host && picking && hub) ? DisplayStyle.Flex : DisplayStyle.None;

            if (!teams)
            {
                List<int> empty = CrewRules.EmptyShips(crews, ids, ships);
                // Added only when the picks have no problem; two empty ships are joined with "and"
                // and take "have".
                string emptyText = empty.Count == 0 || problem != null ? ""
                    : " " + string.Join(" and ", empty.Select(s => ShipTitle(s, false)).ToArray()) + (empty.Count == 1 ? " has" : " have") + " no crew and will fly empty.";
                // Status text, crew match: confirmed, host with or without a problem, or another
                // player.
                if (!picking)
                    _status.text = "The crews are confirmed. " + (host ? "To change them, press CREWS on the FLEET panel." : "Only the host can change the crews.");
                else if (host)
                    _status.text = problem == null
                        ? "Everyone has a ship. Press CONFIRM CREWS, then set up the ships and sit in the ready room to start." + emptyText
                        : problem + (overCap ? "" : " Move players with the ship buttons on their row, or press AUTO-BALANCE.");
                else
                    _status.text = (mineIn ? "You fly " + ShipTitle(mine.Slot, false) + ". " : "Pick a ship. ")
                        + "The host confirms the crews; then set up your ship at the loadout terminal.";
            }
            else
            {
                // Status text, team match: the same three cases, and outside the hub the confirm
                // starts the match at once.
                if (!picking)
                    _status.text = "The teams are confirmed. " + (host ? "To change them or the ship rules, press TEAMS & RULES on the FLEET panel." : "Only the host can change the teams and the ship rules.");
                else if (host)
                    _status.text = problem == null
                        ? (hub ? "The teams are even. Press CONFIRM TEAMS, then set up the ships and sit in the ready room to start the match." : "The teams are even. Press CONFIRM TEAMS to start the match.")
                        : problem + (overCap ? "" : " Move players with the ship buttons on their row, or press AUTO-BALANCE.");
                else
                    _status.text = (mineIn ? "" : "Pick a ship. ") + (hub ? "The host confirms the teams; then set up your team's ships at the loadout terminal." : "The host confirms the teams, then everyone spawns aboard their ship.");
            }
        }

        /// <summary>
        /// Players with an empty nickname show as "Player" and their actor number.
        /// </summary>
        private static string Name(Player player)
        {
            if (!string.IsNullOrEmpty(player.NickName)) return player.NickName;
            return "Player " + player.ActorNumber;
        }

        private const float ScreenMargin = 24f;

        /// <summary>Space around each of the screen's panels: the lines the game itself keeps between its own boxes.</summary>
        public const float SectionGap = 24f;

        /// <summary>Keeps a row's own direction while spacing the panels against each other.</summary>
        internal static void SpaceSections(VisualElement row)
        {
            // Ships three children with left margins of 0, 24 and 24, keeping the first column
            // flush.
            for (int i = 0; i < row.childCount; i++) row[i].style.marginLeft = i > 0 ? SectionGap : 0f;
        }

        /// <summary>
        /// Adds the game's own style sheets for class names this screen uses but ours don't carry.
        /// Sheets are found by name among the game's loaded objects; a sheet that isn't loaded
        /// is logged once and left out, so the screen falls back on its own classes.
        /// </summary>
        internal static void UseGameSheets(VisualElement element, params string[] names)
        {
            // A working copy, so names can be crossed off as sheets are found.
            List<string> wanted = new List<string>(names);
            foreach (StyleSheet sheet in Resources.FindObjectsOfTypeAll<StyleSheet>())
            {
                // Sheets are matched by name among every loaded StyleSheet, including ones not in
                // use.
                if (sheet == null || !wanted.Contains(sheet.name)) continue;
                if (!element.styleSheets.Contains(sheet)) element.styleSheets.Add(sheet);
                // The name is crossed off at the first match, so another loaded sheet of the same
                // name is skipped.
                wanted.Remove(sheet.name);
                if (wanted.Count == 0) break;
            }
            // InfoOnce takes the missing names as its key, so each missing set is logged only
            // once.
            if (wanted.Count > 0)
                Log.InfoOnce("game sheets " + string.Join(",", wanted.ToArray()),
                    "The game's style sheets " + string.Join(", ", wanted.ToArray()) + " aren't loaded: a Fleet screen shows those parts with its other classes.");
        }

        /// <summary>Builds the two column forms: per team, or just per ship number.</summary>
        private static void BuildColumns(bool teams, int ships)
        {
            // Clearing also detaches the player rows sitting in crew lists; Draw puts them back,
            // because the caller has already cleared _drawn.
            _teamsView.Clear();
            Blocks.Clear();
            // Only some layouts have a waiting column or an unpicked label, so both are reset
            // before the new layout is made.
            _waitingList = null;
            if (_unpicked != null) _unpicked.RemoveFromHierarchy();
            _unpicked = null;
            if (teams)
            {
                // Team 0 on the left, the players with no team in the middle, team 1 on the right.
                _teamsView.Add(TeamColumn(0, ships));
                _teamsView.Add(WaitingColumn("NO TEAM YET", "Players here haven't picked a ship."));
                _teamsView.Add(TeamColumn(1, ships));
            }
            else
            {
                for (int slot = 0; slot < ships; slot++)
                {
                    Label header;
                    VisualElement body;
                    VisualElement block = Ui.GameSection("SHIP " + (slot + 1), 0f, out header, out body);
                    MakeBlock(slot, body, false).Header = header;
                    _teamsView.Add(block);
                }
                // Up to two ships get a waiting column; from three ships on, the waiting players
                // are listed on one line under the columns instead.
                if (ships < 3) _teamsView.Add(WaitingColumn("NO SHIP YET", "Players here haven't picked a ship."));
                else
                {
                    _unpicked = Ui.GameLabel("", "ui-text-size__medium", "ui-text-dropshadow");
                    _unpicked.enableRichText = false;
                    _unpicked.style.color = Ui.GameBrightGrey;
                }
            }
            // The game's panel styles space their own boxes apart; otherwise the ship boxes touch.
            SpaceSections(_teamsView);
        }
    }
}
