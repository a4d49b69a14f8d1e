/*
 * Draws and runs the fleet lobby overlay where players pick a ship, and with it a team or crew,
 * and the room's master client sets ship counts, ship types and ship rules. Tick is the entry
 * point and is meant to be called repeatedly: ShouldShow decides visibility, EnsureScreen builds
 * the element tree once into a UIDocument, and Refresh repaints it. Refresh rebuilds the ship
 * columns only when the layout key (team or crew mode plus ship count) changes. It repaints texts
 * and rows only when a signature string built from crews, players and host settings differs from
 * the last one. Host buttons forward to PvpTeams and HubFleet requests and clear the stored
 * signature so the next Tick redraws. All state is static and shared by every method here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using CG.Input;
using Photon.Pun;
using Photon.Realtime;
using ToolClasses;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    /// <summary>
    /// Every field is static, so there is one screen per process. Each element reference is set by
    /// Build or BuildColumns and then read by Refresh.
    /// </summary>
    internal static class PvpTeamScreen
    {
        /// <summary>
        /// One object serves as the owner key for the cursor request and the input block request,
        /// so both can be withdrawn later with the same key.
        /// </summary>
        private sealed class CursorRequest : IShowCursorSource, IInputActionMapRequest
        { }
        /// <summary>
        /// The elements of one ship's card, kept so that Refresh can rewrite texts and crew rows
        /// without rebuilding the card. Slot is the fleet slot index the card stands for.
        /// </summary>
        private sealed class ShipBlock
        {
            public int Slot;
            public Label Header;
            public Label Loadout;
            public Button TypeButton;
            public VisualElement Crew;
            public Button Join;
        }

        /// <summary>
        /// This same instance is passed to AddOrChangeRequest, RemoveRequest and ShowCursor.
        /// Replacing it between calls would leave the earlier requests with no owner to remove
        /// them.
        /// </summary>
        private static readonly CursorRequest CursorOwner = new CursorRequest();
        private static UIDocument _document;
        private static VisualElement _screen;
        private static Label _title;
        private static Label _subtitle;
        private static VisualElement _waitingList;
        private static Label _unpicked;
        private static VisualElement _hostStrip;
        private static Label _countLabel;
        private static Button _mirrorButton;
        private static VisualElement _hostButtons;
        private static Button _balanceButton;
        private static Button _confirmButton;
        private static Label _status;
        private static Button _leaveButton;
        private static Label _flash;
        /// <summary>
        /// Unscaled time after which Refresh empties the flash line.
        /// </summary>
        private static float _flashUntil;
        private static VisualElement _tabs;
        private static Button _teamsTab;
        private static Button _rulesTab;
        private static Label _rulesSummary;
        private static VisualElement _teamsView;
        private static VisualElement _rulesView;
        /// <summary>
        /// Kept across rebuilds: Build reads it to choose which of the two views starts visible.
        /// </summary>
        private static bool _showRules;
        /// <summary>
        /// Filled by MakeBlock and emptied by BuildColumns, so it always matches the cards of the
        /// current layout.
        /// </summary>
        private static readonly List<ShipBlock> Blocks = new List<ShipBlock>();
        /// <summary>
        /// Indexed by team, 0 or 1. TeamColumn writes these, and Refresh reads them only when the
        /// match is a team match.
        /// </summary>
        private static readonly Label[] TeamCounts = new Label[2];
        /// <summary>
        /// The ship count buttons for counts 1, 2 and 3, in that order.
        /// </summary>
        private static readonly Button[] CountButtons = new Button[3];
        /// <summary>
        /// The snapshot of everything the last repaint showed. Setting it to null forces the next
        /// Refresh to repaint.
        /// </summary>
        private static string _signature;
        /// <summary>
        /// For example "T2" for a team match with two ships, or "C3" for a three ship free for all.
        /// When it changes, Refresh calls BuildColumns.
        /// </summary>
        private static string _layout;
        private static bool _visible;
        /// <summary>
        /// These two flags mirror the requests already made, so repeated Tick or Hide calls return
        /// early instead of calling into the game again.
        /// </summary>
        private static bool _cursorShown;
        private static bool _inputBlocked;
        /// <summary>
        /// Unscaled time of the last input block request, used by SetInput's one-second spacing.
        /// </summary>
        private static float _inputAsserted;
        /// <summary>
        /// Set by HIDE while teams are being picked. ShouldShow clears it once picking is over, so
        /// the next round of picking shows the screen again.
        /// </summary>
        private static bool _dismissed;
        /// <summary>
        /// Set by ShowLocally and cleared by HideLocally or by ShouldShow. Once picking is over,
        /// only this flag lets the screen open.
        /// </summary>
        private static bool _viewing;

        // Armed by the first LEAVE LOBBY press, fired by the second.
        private static float _leaveArmedUntil;
        private static Button _hideButton;
        private static Button _changeButton;

        // One column of the picking screen.
        public const float SectionWidth = 500f;

        // The whole screen's width.
        private const float ScreenWidth = 1640f;

        /// <summary>
        /// True from the Tick that displays the screen until the next Hide.
        /// </summary>
        public static bool Visible
        {
            get { return _visible; }
        }

        /// <summary>
        /// The order matters: visibility first, then the element tree, then cursor and controls,
        /// then the repaint. When the screen should not show, Hide runs on every call, but its
        /// cursor and input steps return early once released.
        /// </summary>
        public static void Tick()
        {
            if (ShouldShow() == false)
            {
                Hide();
                return;
            }
            if (EnsureScreen() == false)
            {
                return;
            }
            if (_visible == false)
            {
                _visible = true;
                // A screen that reappears is repainted in full, even if nothing changed while it
                // was hidden.
                _signature = null;
                _screen.style.display = DisplayStyle.Flex;
                Log.Info("Showing the lobby screen.");
            }
            // These calls repeat on every Tick. SetCursor returns early when nothing changed, and
            // SetInput spaces its requests at least a second apart.
            SetCursor(true);
            SetInput(true);
            Refresh();
        }

        // CREWS on the loadout terminal: reopen the screen for players who clicked it away.
        public static void ShowLocally()
        {
            // Clearing _dismissed reopens the screen during picking. Setting _viewing reopens it
            // after picking, for as long as HubFleetPlanned holds.
            _dismissed = false;
            _viewing = true;
            Tick();
        }

        // The line under the status. Lasts a few seconds and then clears.
        public static void Flash(string message)
        {
            if (_visible == false || _flash == null || string.IsNullOrEmpty(message))
            {
                return;
            }
            _flash.text = message;
            // Unscaled time keeps the six seconds running even if the game's time scale is
            // changed. A message sent while the screen is hidden is dropped.
            _flashUntil = Time.unscaledTime + 6f;
        }

        // While the teams are being picked the screen shows on its own unless this player hid it.
        // After that it only shows when opened again from the loadout terminal.
        private static bool ShouldShow()
        {
            // The screen needs a ready game and a Photon room, and the state machine must be in
            // GSSpawn or GSIngame. Any other state hides it.
            if (FleetRuntime.GameReady == false || PhotonNetwork.InRoom == false)
            {
                return false;
            }
            try
            {
                GameStateMachine stateMachine = Singleton<GameStateMachine>.Instance;
                if (stateMachine == null)
                {
                    return false;
                }
                if (stateMachine.CurrentState is GSSpawn == false && stateMachine.CurrentState is GSIngame == false)
                {
                    return false;
                }
                // Off while the game's menu is open.
                if (PvpTeams.PickingTeams)
                {
                    return _dismissed == false && MenuScreenController.IsOpen() == false;
                }
                // Outside picking the dismissal is forgotten, so the next picking round shows the
                // screen without being asked.
                _dismissed = false;
                if (_viewing == false || PvpTeams.HubFleetPlanned == false)
                {
                    // Clearing _viewing means a later fleet plan does not reopen the screen on its
                    // own; ShowLocally has to be called again.
                    _viewing = false;
                    return false;
                }
                return MenuScreenController.IsOpen() == false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The log and the notice happen only when the screen goes from shown to hidden. Cursor and
        /// controls are released on every call, and those calls return early once already released.
        /// </summary>
        private static void Hide()
        {
            if (_visible)
            {
                _visible = false;
                if (_screen != null)
                {
                    _screen.style.display = DisplayStyle.None;
                }
                Log.Info("The lobby screen is closed.");
                // Only after a locked PvP match has left the hub, so the hint about punching
                // appears as the players reach their ships.
                if (PvpTeams.Locked && FleetSession.IsPvP && GameSessionManager.InHub == false)
                {
                    Notice.Show("Enemy players aboard your ship? Hold the right mouse button to raise your fists, then left click to punch (five punches knock one out).");
                }
            }
            SetCursor(false);
            SetInput(false);
        }

        // Blocks the game's controls while the screen is up, asserted again at most once a second.
        private static void SetInput(bool block)
        {
            // While block is true, the request is sent again once at least a second has passed
            // since the last one. For example, a request sent at 10.0 means calls at 10.5 return
            // at once, and the call at 11.0 sends it again.
            try
            {
                if (block)
                {
                    if (_inputBlocked && Time.unscaledTime - _inputAsserted < 1f)
                    {
                        return;
                    }
                    InputActionMapRequests.AddOrChangeRequest(CursorOwner, InputStateRequestType.Block);
                    _inputBlocked = true;
                    _inputAsserted = Time.unscaledTime;
                }
                else if (_inputBlocked)
                {
                    InputActionMapRequests.RemoveRequest(CursorOwner);
                    _inputBlocked = false;
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Switching the game's controls for the lobby screen", ex);
                // On failure the flag still takes the requested value, and _inputAsserted is left
                // unchanged.
                _inputBlocked = block;
            }
        }

        /// <summary>
        /// Acts only when the wanted state differs from the recorded one.
        /// </summary>
        private static void SetCursor(bool show)
        {
            if (_cursorShown == show)
            {
                return;
            }
            try
            {
                CursorUtility.ShowCursor(CursorOwner, show);
                _cursorShown = show;
            }
            catch (Exception ex)
            {
                Log.Failure("Showing the mouse cursor for the lobby screen", ex);
                // The flag follows the request even on failure, so a failing call is not repeated
                // on every Tick.
                _cursorShown = show;
            }
        }

        private static bool EnsureScreen()
        {
            // The screen counts as alive only while it is attached to a panel. A detached screen
            // makes the code below build a new tree on the same document.
            if (_document != null && _screen != null && _screen.panel != null)
            {
                return true;
            }
            if (_document == null)
            {
                // The overlay is created once and reused. The number is passed as its order among
                // other overlays.
                _document = Ui.CreateOverlay("Void Crew Fleet lobby screen", 5000);
                if (_document == null)
                {
                    return false;
                }
            }
            VisualElement root = _document.rootVisualElement;
            if (root == null)
            {
                return false;
            }
            // The root itself lets clicks through. Only _screen, which Build sets to catch pointer
            // events, blocks the game beneath it while displayed.
            root.pickingMode = PickingMode.Ignore;
            Build(root);
            // Resetting both means the next Tick shows the new tree, and its Refresh fills the
            // columns for the current layout.
            _visible = false;
            _layout = null;
            return true;
        }

        // The screen keeps the game's look: its stylesheets, sprites and palette.
        private static void Build(VisualElement root)
        {
            // Everything except the ship columns is built here, once per tree, and stored in the
            // static fields. The columns stay empty until Refresh calls BuildColumns.
            Ui.UseGameStyles(root);
            _screen = new VisualElement { name = "FleetTeamScreen" };
            Ui.Fill(_screen);
            _screen.style.backgroundColor = Ui.GameBackdrop;
            _screen.style.alignItems = Align.Center;
            _screen.style.justifyContent = Justify.Center;
            // While displayed, the full-screen backdrop takes the clicks meant for whatever lies
            // under it.
            _screen.pickingMode = PickingMode.Position;

            // One terminal panel with a decoration bar at the top and the bottom.
            VisualElement terminal = new VisualElement { name = "Terminal" };
            terminal.style.width = ScreenWidth;
            terminal.style.backgroundColor = Ui.GameItemBackground;
            Sprite backdrop = Ui.GameSprite("UIBackground01IL");
            if (backdrop != null)
            {
                terminal.style.backgroundImage = new StyleBackground(backdrop);
            }
            Ui.Border(terminal, 1f, Ui.GameLightGrey);
            VisualElement decorationTop = Ui.GameDecoBar();
            Ui.Margin(decorationTop, 15f, 0f, 10f, 0f);
            terminal.Add(decorationTop);

            VisualElement body = new VisualElement();
            Ui.Padding(body, 0f, 30f);

            // The title on the left of the title bar and the TEAMS / SHIP RULES tabs on the right.
            VisualElement header = Ui.HorizontalRow();
            header.style.justifyContent = Justify.SpaceBetween;
            _title = Ui.GameLabel("FLEET BATTLE", new[] { "ui-text-size__large", "ui-text-color__white", "loadout-panel-header", "ui-text-dropshadow" });
            _title.style.unityFontStyleAndWeight = FontStyle.Bold;
            header.Add(_title);
            _tabs = Ui.HorizontalRow();
            _teamsTab = Ui.GameButton("TEAMS", () => ShowRules(false), new[] { "metem-button-size__small" });
            Ui.Margin(_teamsTab, 0f, 0f, 0f, 10f);
            _tabs.Add(_teamsTab);
            _rulesTab = Ui.GameButton("SHIP RULES", () => ShowRules(true), new[] { "metem-button-size__small" });
            Ui.Margin(_rulesTab, 0f, 0f, 0f, 10f);
            _tabs.Add(_rulesTab);
            header.Add(_tabs);
            body.Add(header);
            body.Add(Ui.GameDivider());
            VisualElement summaryRow = Ui.HorizontalRow();
            summaryRow.style.justifyContent = Justify.SpaceBetween;
            summaryRow.style.marginTop = 8f;
            _subtitle = Ui.GameLabel("", new[] { "ui-text-size__medium", "ui-text-color__white", "ui-text-dropshadow" });
            _subtitle.style.flexShrink = 1f;
            summaryRow.Add(_subtitle);
            _rulesSummary = Ui.GameLabel("", new[] { "ui-text-size__medium", "ui-text-dropshadow" });
            _rulesSummary.style.unityFontStyleAndWeight = FontStyle.Bold;
            _rulesSummary.style.unityTextAlign = TextAnchor.MiddleRight;
            _rulesSummary.style.flexShrink = 1f;
            _rulesSummary.style.marginLeft = 20f;
            summaryRow.Add(_rulesSummary);
            body.Add(summaryRow);

            // What the host changes: how many ships there are.
            _hostStrip = Ui.HorizontalRow();
            _hostStrip.style.alignItems = Align.Center;
            _hostStrip.style.marginTop = 10f;
            _countLabel = Ui.GameLabel("SHIPS PER TEAM", new[] { "ui-text-size__medium", "ui-text-dropshadow" });
            _countLabel.style.color = Ui.GameBrightGrey;
            _countLabel.style.marginRight = 10f;
            _hostStrip.Add(_countLabel);
            for (int i = 0; i < CountButtons.Length; i++)
            {
                // A fresh local for each pass, so the three lambdas call SetCount with 1, 2 and 3
                // rather than all sharing the final value of i.
                int count = i + 1;
                CountButtons[i] = Ui.GameButton(count.ToString(), () => SetCount(count), new[] { "metem-button-size__small" });
                CountButtons[i].style.minWidth = 56f;
                Ui.Margin(CountButtons[i], 0f, 8f, 0f, 0f);
                _hostStrip.Add(CountButtons[i]);
            }
            // Team games only.
            _mirrorButton = Ui.GameButton("", ToggleMirror, new[] { "metem-button-size__small" });
            Ui.Margin(_mirrorButton, 0f, 0f, 0f, 24f);
            _hostStrip.Add(_mirrorButton);
            body.Add(_hostStrip);

            // The two team columns with the unpicked players between them, or the ships of a free for all.
            _teamsView = Ui.HorizontalRow();
            _teamsView.style.alignItems = Align.Stretch;
            _teamsView.style.justifyContent = Justify.SpaceBetween;
            // The columns get a fixed height equal to one column's width, and the scroll views
            // inside take up the rest.
            _teamsView.style.height = SectionWidth;
            _teamsView.style.marginTop = 10f;
            body.Add(_teamsView);
            _rulesView = ShipRulesView.Build();
            _rulesView.style.marginTop = 10f;
            // Built to match _showRules, so a rebuilt tree keeps the tab that was open.
            _rulesView.style.display = _showRules ? DisplayStyle.Flex : DisplayStyle.None;
            _teamsView.style.display = _showRules ? DisplayStyle.None : DisplayStyle.Flex;
            body.Add(_rulesView);

            VisualElement bottom = Ui.HorizontalRow();
            bottom.style.justifyContent = Justify.SpaceBetween;
            bottom.style.marginTop = 10f;
            VisualElement statusSide = Ui.Column();
            statusSide.style.flexShrink = 1f;
            statusSide.style.flexGrow = 1f;
            statusSide.style.marginRight = 20f;
            _status = Ui.GameLabel("", new[] { "ui-text-size__medium", "ui-text-color__white", "ui-text-dropshadow" });
            _status.style.whiteSpace = WhiteSpace.Normal;
            statusSide.Add(_status);
            _flash = Ui.GameLabel("", new[] { "ui-text-size__medium", "ui-text-dropshadow" });
            _flash.style.color = Ui.GameOrange;
            _flash.style.unityFontStyleAndWeight = FontStyle.Bold;
            _flash.style.marginTop = 4f;
            _flash.style.minHeight = 26f;
            statusSide.Add(_flash);
            bottom.Add(statusSide);

            VisualElement buttons = Ui.HorizontalRow();
            buttons.style.flexShrink = 0f;
            // Leave needs two presses within four seconds; the first press only arms it.
            _leaveButton = Ui.GameButton("LEAVE LOBBY", Leave, new[] { "metem-button-size__small", "metem-button__cancel" });
            Ui.Margin(_leaveButton, 0f, 12f, 0f, 0f);
            buttons.Add(_leaveButton);
            _hideButton = Ui.GameButton("HIDE", HideLocally, new[] { "metem-button-size__small" });
            Ui.Margin(_hideButton, 0f, 12f, 0f, 0f);
            buttons.Add(_hideButton);
            _changeButton = Ui.GameButton("CHANGE MISSION", ChangeMission, new[] { "metem-button-size__small" });
            Ui.Margin(_changeButton, 0f, 12f, 0f, 0f);
            buttons.Add(_changeButton);
            _hostButtons = Ui.HorizontalRow();
            // Whether these two buttons are shown, only to the host while picking, is decided in
            // Refresh.
            _balanceButton = Ui.GameButton("AUTO-BALANCE", PvpTeams.AutoBalance, new[] { "metem-button-size__small" });
            Ui.Margin(_balanceButton, 0f, 12f, 0f, 0f);
            _hostButtons.Add(_balanceButton);
            _confirmButton = Ui.GameButton("CONFIRM TEAMS", PvpTeams.Confirm, new[] { "metem-button-size__large" });
            _confirmButton.style.width = 360f;
            Ui.Margin(_confirmButton, 0f, 0f, 0f, 0f);
            _hostButtons.Add(_confirmButton);
            buttons.Add(_hostButtons);
            bottom.Add(buttons);
            body.Add(bottom);
            terminal.Add(body);

            VisualElement decorationBottom = Ui.GameDecoBar();
            Ui.Margin(decorationBottom, 10f, 0f, 15f, 0f);
            terminal.Add(decorationBottom);
            _screen.Add(terminal);

            // The new tree starts hidden; Tick displays it.
            _screen.style.display = DisplayStyle.None;
            root.Add(_screen);
            Ui.Announce(_screen);
        }

        // The team columns for the current team count and the card area for a free for all. Rebuilt only
        // when that count changes, so the picks do not blink away while filling in.
        private static void BuildColumns(bool teams, int ships)
        {
            // In a team layout the order is team 0, then the unpicked players, then team 1. A free
            // for all gets one section per ship.
            _teamsView.Clear();
            Blocks.Clear();
            _waitingList = null;
            if (_unpicked != null)
            {
                // _unpicked is placed next to _teamsView rather than inside it, so Clear does not
                // remove it and it has to be detached here.
                _unpicked.RemoveFromHierarchy();
            }
            _unpicked = null;

            if (teams)
            {
                _teamsView.Add(TeamColumn(0, ships));
                _teamsView.Add(WaitingColumn("NO TEAM YET", "Players here haven't picked a ship."));
                _teamsView.Add(TeamColumn(1, ships));
                return;
            }
            for (int i = 0; i < ships; i++)
            {
                Label header;
                VisualElement body;
                VisualElement section = Ui.GameSection("SHIP " + (i + 1), SectionWidth, out header, out body);
                // These cards have no header of their own; the section's header label becomes the
                // card header, so Refresh can put the crew count in it.
                ShipBlock block = MakeBlock(i, body, false);
                block.Header = header;
                _teamsView.Add(section);
            }
            // Four 500-wide columns would exceed the 1640 screen width, so a waiting column is
            // only added beside one or two ships.
            if (ships < 3)
            {
                _teamsView.Add(WaitingColumn("NO SHIP YET", "Players here haven't picked a ship."));
            }
            else
            {
                // No room for another column, so they go on a line of their own under the ships.
                _unpicked = Ui.GameLabel("", new[] { "ui-text-size__medium", "ui-text-dropshadow" });
                _unpicked.style.color = Ui.GameBrightGrey;
            }
        }

        private static VisualElement TeamColumn(int team, int ships)
        {
            Label header;
            VisualElement body;
            VisualElement section = Ui.GameSection(PvpTeams.TeamName(team) + " TEAM", SectionWidth, out header, out body);
            header.style.color = FleetApi.TeamColor(team);
            // Replaces the label stored for this team by an earlier layout.
            TeamCounts[team] = Ui.GameLabel("", new[] { "ui-text-size__medium", "ui-text-dropshadow" });
            TeamCounts[team].style.color = Ui.GameBrightGrey;
            TeamCounts[team].style.marginBottom = 6f;
            body.Add(TeamCounts[team]);

            // One card per ship of the team, whether or not it has a crew yet.
            ScrollView stack = new ScrollView(ScrollViewMode.Vertical);
            stack.style.flexGrow = 1f;
            body.Add(stack);
            // FleetSlots decides which slot indices belong to the team for this ship count. The
            // cards follow that order.
            List<int> columnSlots = FleetSlots.SlotsOfTeam(team, ships);
            for (int i = 0; i < columnSlots.Count; i++)
            {
                VisualElement card = new VisualElement();
                card.style.marginBottom = 10f;
                ShipBlock block = MakeBlock(columnSlots[i], card, true);
                stack.Add(card);
                block.Header.style.color = FleetApi.TeamColor(team);
            }
            return section;
        }

        /// <summary>
        /// Two layouts. Team cards put a header and the type button on one row and the loadout
        /// below it. Free for all cards put the loadout beside the type button and take their
        /// header from the section. Each new block is registered in Blocks.
        /// </summary>
        private static ShipBlock MakeBlock(int slot, VisualElement parent, bool withHeader)
        {
            ShipBlock block = new ShipBlock { Slot = slot };
            VisualElement row = Ui.HorizontalRow();
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 4f;
            if (withHeader)
            {
                block.Header = Ui.GameLabel("", new[] { "ui-text-size__mediumPlus", "ui-text-dropshadow" });
                block.Header.style.unityFontStyleAndWeight = FontStyle.Bold;
                row.Add(block.Header);
            }
            block.Loadout = Ui.GameLabel("", new[] { "ui-text-size__medium", "ui-text-color__white", "ui-text-dropshadow" });
            block.Loadout.style.flexShrink = 1f;
            block.Loadout.style.whiteSpace = WhiteSpace.Normal;
            if (withHeader == false)
            {
                row.Add(block.Loadout);
            }
            // The slot is captured, so each type button cycles its own ship's type.
            block.TypeButton = Ui.GameButton("", () => CycleType(slot), new[] { "metem-button-size__small" });
            block.TypeButton.style.height = 32f;
            block.TypeButton.style.fontSize = 16f;
            block.TypeButton.style.paddingTop = 0f;
            block.TypeButton.style.paddingBottom = 0f;
            block.TypeButton.style.flexShrink = 0f;
            row.Add(block.TypeButton);
            parent.Add(row);
            if (withHeader)
            {
                // Team cards: the loadout on its own line under the header row.
                parent.Add(block.Loadout);
            }
            block.Crew = Ui.Column();
            block.Crew.style.marginTop = 4f;
            parent.Add(block.Crew);
            block.Join = Ui.GameButton("", () =>
            {
                // A click on the player's own ship does nothing; any other slot is asked for
                // through PvpTeams.Join.
                if (FleetShips.CrewSlot(FleetShips.LocalActor) != slot)
                {
                    PvpTeams.Join(slot);
                }
            }, new[] { "metem-button-size__small" });
            Ui.Margin(block.Join, 4f, 0f, 0f, 0f);
            parent.Add(block.Join);
            Blocks.Add(block);
            return block;
        }

        private static VisualElement WaitingColumn(string title, string hintText)
        {
            Label header;
            VisualElement body;
            VisualElement section = Ui.GameSection(title, SectionWidth, out header, out body);
            Label hint = Ui.GameLabel(hintText, new[] { "ui-text-size__medium", "ui-text-dropshadow" });
            hint.style.color = Ui.GameBrightGrey;
            hint.style.whiteSpace = WhiteSpace.Normal;
            hint.style.marginBottom = 8f;
            body.Add(hint);
            // Each call replaces _waitingList. BuildColumns creates at most one waiting column per
            // layout, so Refresh always fills the one on screen.
            _waitingList = new ScrollView(ScrollViewMode.Vertical);
            _waitingList.style.flexGrow = 1f;
            body.Add(_waitingList);
            return section;
        }

        // The SHIP RULES tab: the ship rules shown in place of the team setup. Team games only.
        internal static void ShowRules(bool on)
        {
            // A request to show the rules falls back to the teams view unless the rules view is
            // available and the match is a team match.
            _showRules = on && ShipRulesView.Available && FleetApi.IsTeamMatch;
            _teamsView.style.display = _showRules ? DisplayStyle.None : DisplayStyle.Flex;
            _rulesView.style.display = _showRules ? DisplayStyle.Flex : DisplayStyle.None;
            _teamsTab.EnableInClassList("metem-button-selected", _showRules == false);
            _rulesTab.EnableInClassList("metem-button-selected", _showRules);
            if (_showRules)
            {
                // The rules view is refreshed only while shown.
                ShipRulesView.Refresh();
            }
        }

        // The tabs and the rules summary only show in a team game with the rules view available.
        private static void RefreshRules(bool teams)
        {
            // This runs on every Refresh, before the signature check, so the rules summary stays
            // current even when nothing else is repainted.
            bool showTabs = teams && ShipRulesView.Available;
            _tabs.style.display = showTabs ? DisplayStyle.Flex : DisplayStyle.None;
            _rulesSummary.style.display = showTabs ? DisplayStyle.Flex : DisplayStyle.None;
            if (showTabs == false)
            {
                if (_showRules)
                {
                    // If the tabs disappear while the rules are open, the teams view comes back,
                    // since there would be no tab left to return with.
                    ShowRules(false);
                }
                return;
            }
            ShipRules.Rules rules = ShipRules.Shown;
            _rulesSummary.text = "SHIP RULES: " + ShipRules.Describe(rules).ToUpperInvariant();
            // Orange when the rules restrict something, grey otherwise.
            _rulesSummary.style.color = rules.Restricts ? Ui.GameOrange : Ui.GameBrightGrey;
            _teamsTab.EnableInClassList("metem-button-selected", _showRules == false);
            _rulesTab.EnableInClassList("metem-button-selected", _showRules);
            if (_showRules)
            {
                ShipRulesView.Refresh();
            }
        }


        private static string ShipTitle(int slot, bool teams)
        {
            return FleetSlots.Name(slot, teams);
        }

        /// <summary>
        /// The flash line expires and the rules update on every call. Everything below the
        /// signature check runs only when the drawn state has changed. An exception there is
        /// logged, and _signature is already stored, so the same state is not retried.
        /// </summary>
        private static void Refresh()
        {
            if (_flash != null && _flash.text.Length > 0 && Time.unscaledTime > _flashUntil)
            {
                _flash.text = "";
            }
            bool teams = FleetApi.IsTeamMatch;
            try
            {
                RefreshRules(teams);
            }
            catch (Exception ex)
            {
                Log.Failure("Updating the ship rules on the lobby screen", ex);
            }
            int ships = PvpTeams.ShipCount;
            // For example, a team match with two ships gives "T2"; a change to three ships gives
            // "T3", which rebuilds the columns and forces a repaint.
            string layout = (teams ? "T" : "C") + ships;
            if (layout != _layout)
            {
                _layout = layout;
                _signature = null;
                BuildColumns(teams, ships);
            }
            Dictionary<int, CrewEntry> crews = FleetShips.Crews();
            // Sorting by actor number keeps the signature and the row order stable however Photon
            // orders its list.
            Player[] players = PhotonNetwork.PlayerList.OrderBy(p => p.ActorNumber).ToArray();
            bool host = PhotonNetwork.IsMasterClient;
            // Holds PvpTeams.Picking. The join, move and host buttons below are active only while
            // it is true.
            bool locked = PvpTeams.Picking;
            // One entry per ship, for example "hex/name,hex/name" for two ships, so a changed
            // forced type or ship name triggers a repaint.
            string variety = string.Join(",", Enumerable.Range(0, ships)
                .Select(s => HubFleet.ForcedType(s).AsHex() + "/" + PvpTeams.ShipName(s)).ToArray());
            // The "|leave" part drops out once the four-second leave window ends. That changes the
            // signature, and the repaint resets the leave button's text.
            string signature = Signature(crews, players, host) + (locked ? "|picking" : "|locked") + (Time.unscaledTime < _leaveArmedUntil ? "|leave" : "") + "|" + HubFleet.MirrorTypes + "|" + variety;
            if (signature == _signature)
            {
                return;
            }
            _signature = signature;
            try
            {
                bool hub = GameSessionManager.InHub;
                List<int> slotIds = players.Select(p => p.ActorNumber).ToList();
                int me = FleetShips.LocalActor;
                CrewEntry mine;
                // The local player counts as picked only with a Playing crew entry on a slot of 0
                // or more.
                bool iAmPicked = crews.TryGetValue(me, out mine) && mine.State == CrewState.Playing && mine.Slot >= 0;

                _title.text = teams ? "FLEET BATTLE" : "FLEET CREWS";
                _subtitle.text = teams
                    ? "Pick a ship: it puts you on its team. Destroy every enemy ship to win. Teams and crews stay even."
                    : "Pick the ship you fly for the whole mission. Crews stay even. If your ship is destroyed, you aren't re-cloned again.";

                // Ship count and type buttons appear only to the host, in the hub, while picks are
                // open.
                bool editable = host && hub && locked;
                // How many ships: per team in a team game, in all in a free for all.
                _hostStrip.style.display = editable ? DisplayStyle.Flex : DisplayStyle.None;
                // In a team match the selected count button is ships per team; in a free for all
                // it is the total number of ships.
                int shown = teams ? HubFleet.ShipsPerTeam : ships;
                _countLabel.text = teams ? "SHIPS PER TEAM" : "SHIPS";
                for (int i = 0; i < CountButtons.Length; i++)
                {
                    CountButtons[i].EnableInClassList("metem-button-selected", i + 1 == shown);
                    // A single ship is not offered in a free for all of the fleet pilgrimage.
                    CountButtons[i].SetEnabled(teams || i > 0 || HubFleet.Variant != HubVariant.FleetPilgrimage);
                }
                _mirrorButton.style.display = teams ? DisplayStyle.Flex : DisplayStyle.None;
                _mirrorButton.text = HubFleet.MirrorTypes ? "BOTH TEAMS: SAME SHIPS" : "BOTH TEAMS: OWN SHIPS";
                _mirrorButton.EnableInClassList("metem-button-selected", HubFleet.MirrorTypes);

                foreach (ShipBlock block in Blocks)
                {
                    int slot = block.Slot;
                    GUIDUnion requested = HubFleet.ForcedType(slot);
                    if (block.Header != null)
                    {
                        block.Header.text = ShipTitle(slot, teams);
                    }
                    // Reads as "TYPE: NAME" when a type is forced, or the ship name alone
                    // otherwise.
                    block.Loadout.text = (requested.IsNull ? "" : FleetSlots.TypeName(requested) + ": ") + PvpTeams.ShipName(slot).ToUpperInvariant();
                    block.TypeButton.text = requested.IsNull ? "ANY TYPE" : FleetSlots.TypeName(requested);
                    block.TypeButton.style.display = editable ? DisplayStyle.Flex : DisplayStyle.None;

                    // Crew rows are rebuilt on each repaint, in actor order. Move buttons go only
                    // to the host while picks are open.
                    block.Crew.Clear();
                    foreach (Player player in players)
                    {
                        CrewEntry crew;
                        if (crews.TryGetValue(player.ActorNumber, out crew) && crew.State == CrewState.Playing && crew.Slot == slot)
                        {
                            block.Crew.Add(PlayerRow(player, slot, teams, ships, host && locked));
                        }
                    }

                    // CanJoin returns null when the local player may join this slot; otherwise it
                    // returns a reason, which here only marks the ship as full.
                    int crewCount = CrewRules.CrewOf(crews, slotIds, slot);
                    string blocked = CrewRules.CanJoin(crews, slotIds, me, slot, ships, teams,
                        s => ShipTitle(s, teams), PvpTeams.TeamName);
                    bool isMine = iAmPicked && mine.Slot == slot;
                    // The player's own ship never counts as full. Its Join button stays visible as
                    // "YOU FLY ..." even after picks close, but it is disabled.
                    bool full = isMine == false && blocked != null;
                    block.Join.text = isMine ? "YOU FLY " + ShipTitle(slot, teams) : full ? ShipTitle(slot, teams) + " IS FULL" : "JOIN " + ShipTitle(slot, teams);
                    block.Join.style.display = locked || isMine ? DisplayStyle.Flex : DisplayStyle.None;
                    block.Join.SetEnabled(full == false && locked && isMine == false);
                    block.Join.EnableInClassList("metem-button-selected", isMine);
                    // A joinable team ship's button is tinted with its team colour.
                    // StyleKeyword.Null clears the tint back to the stylesheet's.
                    block.Join.style.unityBackgroundImageTintColor = teams && full == false ? new StyleColor(FleetApi.TeamColor(FleetSlots.TeamOf(slot, true))) : new StyleColor(StyleKeyword.Null);
                    if (block.Header != null && teams == false)
                    {
                        // Free for all headers add the crew count, so a crew of three adds "  (3)"
                        // after the ship's title.
                        block.Header.text = ShipTitle(slot, false) + "  (" + crewCount + ")";
                    }
                }

                if (teams)
                {
                    // Both team labels show the same maximum, taken from the number of players in
                    // the room.
                    int max = CrewRules.MaxPerTeam(slotIds.Count);
                    for (int team = 0; team < 2; team++)
                    {
                        if (TeamCounts[team] != null)
                        {
                            int size = CrewRules.TeamSize(crews, slotIds, team, false);
                            TeamCounts[team].text = (size + " of " + max + (max == 1 ? " player" : " players")).ToUpperInvariant();
                        }
                    }
                }

                // A player counts as unpicked if they have no entry, are not Playing, or sit on a
                // slot outside 0 to ships - 1. For example, after the count drops from three ships
                // to two, a player on slot 2 is listed here.
                List<Player> unpicked = players.Where(p => crews.TryGetValue(p.ActorNumber, out CrewEntry c) == false || c.State != CrewState.Playing || c.Slot < 0 || c.Slot >= ships).ToList();
                if (_waitingList != null)
                {
                    _waitingList.Clear();
                    foreach (Player player in unpicked)
                    {
                        _waitingList.Add(PlayerRow(player, -1, teams, ships, host && locked));
                    }
                }
                if (_unpicked != null)
                {
                    _unpicked.text = unpicked.Count == 0 ? "" : "NOT PICKED YET: " + string.Join(", ", unpicked.Select(Name).ToArray());
                    if (_unpicked.parent == null)
                    {
                        // The line goes directly under the ship columns, in their parent, and is
                        // inserted only once per label.
                        _teamsView.parent.Insert(_teamsView.parent.IndexOf(_teamsView) + 1, _unpicked);
                    }
                }

                string imbalance = PvpTeams.CheckPicks();
                _hostButtons.style.display = host && locked ? DisplayStyle.Flex : DisplayStyle.None;
                _confirmButton.text = teams ? "CONFIRM TEAMS" : "CONFIRM CREWS";
                // CheckPicks returns null when the picks are acceptable; any other value is shown
                // as the reason, and confirming is off.
                _confirmButton.SetEnabled(imbalance == null);

                if (_leaveButton != null)
                {
                    _leaveButton.text = Time.unscaledTime < _leaveArmedUntil ? "CLICK AGAIN TO LEAVE" : hub ? "LEAVE LOBBY" : "LEAVE MATCH";
                }
                _hideButton.text = PvpTeams.PickingTeams ? "HIDE" : "CLOSE";
                _hideButton.style.display = hub ? DisplayStyle.Flex : DisplayStyle.None;
                _changeButton.style.display = teams && host && locked && hub ? DisplayStyle.Flex : DisplayStyle.None;

                if (teams == false)
                {
                    List<int> empty = CrewRules.EmptyShips(crews, slotIds, ships);
                    // The empty-ship note is added only when the picks are otherwise acceptable,
                    // so it never sits next to an imbalance message.
                    string note = empty.Count == 0 || imbalance != null
                        ? ""
                        : " " + string.Join(" and ", empty.Select(s => ShipTitle(s, false)).ToArray()) + (empty.Count == 1 ? " has" : " have") + " no crew and will fly empty.";
                    if (locked == false)
                    {
                        _status.text = "The crews are confirmed. " + (host ? "To change them, press CREWS on the FLEET panel." : "Only the host can change the crews.");
                    }
                    else if (host)
                    {
                        _status.text = imbalance == null ? "Everyone has a ship. Press CONFIRM CREWS, then set up the ships and sit in the ready room to start." + note : imbalance + " Move players with the ship buttons on their row, or press AUTO-BALANCE.";
                    }
                    else
                    {
                        _status.text = (iAmPicked ? "You fly " + ShipTitle(mine.Slot, false) + ". " : "Pick a ship. ") + "The host confirms the crews; then set up your ship at the loadout terminal.";
                    }
                    return;
                }
                if (locked == false)
                {
                    _status.text = "The teams are confirmed. " + (host ? "To change them or the ship rules, press TEAMS & RULES on the FLEET panel." : "Only the host can change the teams and the ship rules.");
                    return;
                }
                if (host)
                {
                    _status.text = imbalance == null
                        ? (hub ? "The teams are even. Press CONFIRM TEAMS, then set up the ships and sit in the ready room to start the match." : "The teams are even. Press CONFIRM TEAMS to start the match.")
                        : imbalance + " Move players with the ship buttons on their row, or press AUTO-BALANCE.";
                }
                else
                {
                    _status.text = (iAmPicked ? "" : "Pick a ship. ") + (hub ? "The host confirms the teams; then set up your team's ships at the loadout terminal." : "The host confirms the teams, then everyone spawns aboard their ship.");
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Updating the lobby screen", ex);
            }
        }

        /// <summary>
        /// Starts with H or C and the master client's actor number, so a host change repaints. Then
        /// comes one "|actor:crew:nickname" entry per player, with "-" in the crew position for a
        /// player who has no entry.
        /// </summary>
        private static string Signature(Dictionary<int, CrewEntry> crews, Player[] players, bool host)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(host ? 'H' : 'C').Append(PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0);
            foreach (Player player in players)
            {
                CrewEntry crew;
                builder.Append('|').Append(player.ActorNumber).Append(':');
                builder.Append(crews.TryGetValue(player.ActorNumber, out crew) ? crew.ToString() : "-").Append(':').Append(player.NickName);
            }
            return builder.ToString();
        }

        private static string Name(Player player)
        {
            // A player with actor number 7 and an empty nickname shows as "Player 7".
            return string.IsNullOrEmpty(player.NickName) ? "Player " + player.ActorNumber : player.NickName;
        }

        // A player on a card: the name, HOST and YOU tags, and for the host a move button to every
        // other ship.
        private static VisualElement PlayerRow(Player player, int slot, bool teams, int ships, bool host)
        {
            // slot is -1 for rows in the waiting list, so those rows get a move button for every
            // ship.
            bool local = player.IsLocal;
            VisualElement row = Ui.GameListRow();
            if (local)
            {
                // A marker stripe for the local player.
                row.style.borderLeftWidth = 10f;
                row.style.borderLeftColor = Ui.GameOrange;
            }
            VisualElement line = Ui.HorizontalRow();
            line.style.flexShrink = 1f;
            Label name = Ui.GameLabel(Name(player), new[] { "ui-text-size__medium" });
            name.style.fontSize = 20f;
            name.style.color = local ? Ui.GameOrange : Color.white;
            name.style.unityFontStyleAndWeight = local ? FontStyle.Bold : FontStyle.Normal;
            name.style.flexShrink = 1f;
            name.style.overflow = Overflow.Hidden;
            line.Add(name);
            if (player.IsMasterClient)
            {
                line.Add(Tag("HOST"));
            }
            if (local)
            {
                line.Add(Tag("YOU"));
            }
            row.Add(line);
            if (host)
            {
                // In a free for all the buttons are the ship numbers; in a team game team then slot
                // (B1, R1...) in the team's colour.
                int actor = player.ActorNumber;
                VisualElement moves = Ui.HorizontalRow();
                moves.style.flexShrink = 0f;
                for (int i = 0; i < ships; i++)
                {
                    int to = i;
                    if (to == slot)
                    {
                        continue;
                    }
                    // In a team match, even slots are B and odd slots are R, numbered by slot / 2
                    // + 1: slot 3 gives "R2" and slot 0 gives "B1". The colour follows the same
                    // parity.
                    string label = teams ? (to % 2 == 0 ? "B" : "R") + (to / 2 + 1) : (to + 1).ToString();
                    Color colour = teams ? FleetApi.TeamColor(to % 2) : Ui.GameLightGrey;
                    // The actor and the target slot are captured per button, so each click moves
                    // that player to that ship.
                    moves.Add(MoveButton(label, colour, () => PvpTeams.Move(actor, to)));
                }
                row.Add(moves);
            }
            return row;
        }

        private static Label Tag(string text)
        {
            Label tag = Ui.GameLabel(text, new[] { "ui-text-size__small" });
            tag.style.fontSize = 15f;
            tag.style.unityFontStyleAndWeight = FontStyle.Bold;
            tag.style.color = Ui.GameBrightGrey;
            tag.style.marginLeft = 10f;
            tag.style.flexShrink = 0f;
            return tag;
        }

        private static Button MoveButton(string text, Color color, Action onClick)
        {
            Button button = Ui.GameButton(text, onClick, new[] { "metem-button-size__small" });
            button.style.height = 32f;
            button.style.minWidth = 40f;
            button.style.fontSize = 16f;
            button.style.paddingLeft = 6f;
            button.style.paddingRight = 6f;
            button.style.paddingTop = 0f;
            button.style.paddingBottom = 0f;
            Ui.Margin(button, 0f, 0f, 0f, 4f);
            button.style.unityBackgroundImageTintColor = color;
            return button;
        }

        /// <summary>
        /// The request goes per team in a team match and as a total in a free for all. The host
        /// check keeps other clients from sending it.
        /// </summary>
        private static void SetCount(int count)
        {
            if (PhotonNetwork.IsMasterClient == false)
            {
                return;
            }
            if (FleetApi.IsTeamMatch)
            {
                HubFleet.RequestShipsPerTeam(count);
            }
            else
            {
                HubFleet.RequestShipCount(count);
            }
            // Cleared so the next Refresh repaints with the requested value instead of waiting for
            // another change.
            _signature = null;
        }

        private static void CycleType(int slot)
        {
            if (PhotonNetwork.IsMasterClient == false)
            {
                return;
            }
            bool teams = FleetApi.IsTeamMatch;
            GUIDUnion current = HubFleet.ForcedType(slot);
            // The second argument is true in a free for all, and FleetSlots.NextType picks the
            // type after the current one.
            HubFleet.RequestType(slot, FleetSlots.NextType(current, teams == false));
            _signature = null;
        }

        private static void ToggleMirror()
        {
            if (PhotonNetwork.IsMasterClient == false)
            {
                return;
            }
            HubFleet.RequestMirror(HubFleet.MirrorTypes == false);
            _signature = null;
        }

        /// <summary>
        /// At first _leaveArmedUntil is 0, so the first press arms. A press at 20.0 arms until
        /// 24.0; a press at 22.0 leaves; a press at 25.0 only arms again.
        /// </summary>
        private static void Leave()
        {
            if (Time.unscaledTime > _leaveArmedUntil)
            {
                _leaveArmedUntil = Time.unscaledTime + 4f;
                _leaveButton.text = "CLICK AGAIN TO LEAVE";
                // The text is set at once, and clearing the signature makes the next Refresh
                // repaint with "|leave" in it, which keeps the text.
                _signature = null;
                return;
            }
            Log.Info("Leaving the room from the lobby screen.");
            // Hide first so the cursor and the controls are given back before the state changes.
            Hide();
            Singleton<GameStateMachine>.Instance.ChangeState<GSQuitFromMenu>();
        }

        // Hides the screen for this player only; the loadout terminal's FLEET panel brings it back.
        private static void HideLocally()
        {
            // Only a hide during picking is remembered. Outside picking, clearing _viewing is
            // enough to keep the screen closed.
            if (PvpTeams.PickingTeams)
            {
                _dismissed = true;
                Notice.Show(FleetApi.IsTeamMatch ? "The team screen is hidden. TEAMS & RULES on the loadout terminal's FLEET panel brings it back." : "The crew screen is hidden. CREWS on the loadout terminal's FLEET panel brings it back.");
            }
            _viewing = false;
            Hide();
        }

        // Host only: turns the fleet mission off so another one can be chosen.
        private static void ChangeMission()
        {
            if (PhotonNetwork.IsMasterClient == false)
            {
                return;
            }
            // Setting the variant to None turns the fleet mission off, and every player is told
            // about it.
            HubFleet.RequestVariant(HubVariant.None);
            Notice.ShowAll("The host is choosing another mission: FLEET BATTLE is off.");
        }
    }
}
