using System;
using System.Collections.Generic;
using System.Reflection;
using CG.Game.Player;
using Client.Player.Interactions;
using Gameplay.Chat;
using Photon.Pun;
using Photon.Realtime;
using UI.Core;
using UI.MainHUD;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    /// <summary>
    /// Keeps the game's player list to what fits on screen: up to 8 rows, with a key prompt that sums up
    /// the rest and opens the full list. In a hub team match the red team gets a second column on the
    /// right; with several ships only the own ship's crew is listed. Row contents stay the game's work.
    /// </summary>
    internal static class CrewList
    {
        public const string Feature = "Crew list per ship";

        /// <summary>
        /// Refresh picks the mode. Everyone lists the first rows of all players, Teams splits team
        /// 0 on the left from team 1 on the right, and OwnShip lists the local player's crew.
        /// </summary>
        private enum Mode
        {
            Everyone,
            Teams,
            OwnShip
        }

        /// <summary>
        /// ListRows is the row budget per column in Everyone and Teams modes, and CrewRows is the
        /// budget passed to CrewRules.Listed in OwnShip mode.
        /// </summary>
        private const int ListRows = 8;
        private const int CrewRows = 7;
        private const float RowWidth = 309f;

        /// <summary>
        /// The reflection handles are resolved once. ViewsField reads the panel's map from game
        /// player to row view, and RowField reads a view's root element. If PromptKey is null,
        /// Prompt passes the key text through the constructor instead.
        /// </summary>
        private static readonly FieldInfo ViewsField = GameMember.Field(typeof(CoopBuddiesPanel), "view");
        private static readonly FieldInfo RowField = GameMember.Field(typeof(CoopBuddyView), "container");
        private static readonly PropertyInfo PromptKey = GameMember.Property(typeof(KeyBindVE), "Key");
        /// <summary>
        /// StyleKeyword.Null clears the inline display, so a shown row falls back to its stylesheet
        /// value rather than being forced to Flex.
        /// </summary>
        private static readonly StyleEnum<DisplayStyle> Shown = new(StyleKeyword.Null);
        private static readonly StyleEnum<DisplayStyle> Hidden = new(DisplayStyle.None);
        /// <summary>
        /// ActorOfRow and RowOfActor map rows and actor numbers both ways and are rebuilt on each
        /// layout. Order is the display order of actors, kept across layouts and cleared only by
        /// Build. StandIns holds the preview rows.
        /// </summary>
        private static readonly Dictionary<VisualElement, int> ActorOfRow = new();
        private static readonly Dictionary<int, VisualElement> RowOfActor = new();
        private static readonly List<int> Order = new();
        private static readonly List<VisualElement> StandIns = new();

        /// <summary>
        /// These cache the current MainHUDUI singleton's components and are fetched again only when
        /// the instance changes.
        /// </summary>
        private static MainHUDUI _hudUi;
        private static UIDocument _hudDocument;
        private static CoopBuddiesPanel _panel;
        /// <summary>
        /// These record the document and root that Build last ran against. When either differs,
        /// Refresh builds again.
        /// </summary>
        private static UIDocument _hud;
        private static VisualElement _hudRoot;
        private static VisualElement _list;
        private static VisualElement _right;
        private static KeyBindVE _leftPrompt;
        private static KeyBindVE _rightPrompt;
        /// <summary>
        /// _mode, _crewStamp, _rowCount and _players are the inputs of the last layout. The counts
        /// start at -1 so the first comparison always differs.
        /// </summary>
        private static Mode _mode;
        /// <summary>
        /// NaN marks the value as not yet known. Because NaN never compares equal, the first real
        /// value always passes the change checks; for example, Mathf.Abs(top - NaN) &lt; 0.5f is
        /// false.
        /// </summary>
        private static float _indent = float.NaN;
        private static object _crewStamp;
        private static float _rightTop = float.NaN;
        private static bool _shownOnce;
        private static int _rowCount = -1;
        private static int _players = -1;
        /// <summary>
        /// SetKeys creates both actions on first use and enables or disables them together.
        /// </summary>
        private static InputAction _leftKey;
        private static InputAction _rightKey;
        private static bool _preview;
        private static bool _windowPrepared;

        public static void Tick()
        {
            // Refresh runs first, so ShipCards and FollowList see this tick's mode. ShipCards gets
            // true only in OwnShip mode with a list present.
            Refresh(false);
            ShipCards.Tick(_list != null && _mode == Mode.OwnShip);
            // While a preview runs, the preview places the right column itself.
            if (!_preview)
                FollowList();
        }

        [GamePatch(Feature, "ToggleInGameMenu", "TryToggleMenu", PatchKind.Prefix, Optional = true)]
        private static bool MenuKeyPrefix()
        {
            if (!PlayerListPanel.IsOpen) return true;
            PlayerListPanel.Close();     // while the list is open, the menu key closes it instead of opening the menu
            return false;
        }

        [GamePatch(Feature, "UI.MainHUD.CoopBuddiesPanel", "PlayerSpawned", PatchKind.Postfix,
            Optional = true)]
        private static void PlayerSpawnedPostfix()
        {
            Refresh(true);   // a new row has come in, so lay out the columns again
        }

        public static void Frame()
        {
            try
            {
                // The list keys are live only outside OwnShip mode, in a room, and with a list
                // found. They also stay enabled while the panel is open, so the closing step below
                // can still run.
                bool inGame = _list != null && _mode != Mode.OwnShip && PhotonNetwork.InRoom;
                SetKeys(inGame || PlayerListPanel.IsOpen);
                // KeysFree blocks the keys while chat is being typed or a menu is open. The right
                // key counts only in Teams mode and only when the left key wasn't pressed in the
                // same frame.
                if (_leftKey != null && _leftKey.enabled && KeysFree())
                {
                    if (_leftKey.WasPressedThisFrame())
                        PlayerListPanel.Toggle(_mode == Mode.Teams ? PlayerListPanel.Kind.Blue
                            : PlayerListPanel.Kind.Everyone);
                    else if (_rightKey.WasPressedThisFrame() && _mode == Mode.Teams)
                        PlayerListPanel.Toggle(PlayerListPanel.Kind.Red);
                }
                // Leaving the room or switching to OwnShip mode closes an open panel.
                if (PlayerListPanel.IsOpen && !inGame) PlayerListPanel.Close();
                // The panel gets its frame even when the keys are blocked.
                PlayerListPanel.Frame();
            }
            catch (Exception e)
            {
                // The exception is caught here so it doesn't propagate out of Frame.
                Log.Failure("The player list's keys", e);
            }
        }

        internal static string Describe()
        {
            if (_list == null) return "not set up";
            // This builds a one-line diagnostic such as Teams: 8 rows on the left + prompt "…", 3
            // on the right; cards: …
            return _mode + ": " + Count(_list) + " rows on the left"
                + (PromptShown(_leftPrompt) ? " + prompt \"" + PromptText(_leftPrompt) + "\"" : "") + ", "
                + (_right != null && _right.resolvedStyle.display != DisplayStyle.None ? Count(_right) + " on the right"
                + (PromptShown(_rightPrompt) ? " + prompt \"" + PromptText(_rightPrompt) + "\"" : "") : "none on the right")
                + "; cards: " + ShipCards.Describe();
        }

        private static int Count(VisualElement list)
        {
            int n = 0;
            for (int i = 0; i < list.childCount; i++)
            {
                VisualElement row = list[i];
                if ((ActorOfRow.ContainsKey(row) || StandIns.Contains(row)) && row.resolvedStyle.display != DisplayStyle.None)
                    ++n;
            }
            return n;
        }

        private static bool PromptShown(KeyBindVE prompt)
        {
            return prompt != null && prompt.resolvedStyle.display != DisplayStyle.None;
        }

        private static string PromptText(KeyBindVE prompt)
        {
            Label key = prompt.Q<Label>("Key");
            Label action = prompt.Q<Label>("Action");
            // A missing label adds empty text, so the result is never null.
            return (key != null ? key.text : "") + "  " + (action != null ? action.text : "");
        }

        private static void Refresh(bool force)
        {
            if (_preview) return;
            try
            {
                MainHUDUI ui = ToolClasses.Singleton<MainHUDUI>.Instance;
                if (ui == null) return;
                if (ui != _hudUi)
                {
                    _hudUi = ui;
                    _hudDocument = ui.GetComponent<UIDocument>();
                    _panel = ui.GetComponent<CoopBuddiesPanel>();
                }
                UIDocument document = _hudDocument;
                VisualElement root = document != null ? document.rootVisualElement : null;
                // The row map is read from the panel's private field. Until both the HUD root and
                // this map exist, Refresh does nothing.
                var views = _panel != null ? GameMember.Read<Dictionary<CG.Game.Player.Player, CoopBuddyView>>(ViewsField, _panel) : null;
                if (root == null || views == null) return;
                // The column is rebuilt when the document or root changed, or when the list has
                // dropped out of its panel while the root is still shown, meaning the HUD rebuilt
                // its tree. force then makes the new elements get laid out right away.
                if (document != _hud || root != _hudRoot || (_list != null && _list.panel == null && root.panel != null))
                {
                    Build(document, root);
                    force = true;
                }
                if (_list == null) return;

                // The list's left padding is passed on to ShipCards only when it changes. A NaN
                // value, from before layout resolves, is skipped.
                float indent = _list.resolvedStyle.paddingLeft;
                if (!float.IsNaN(indent) && indent != _indent)
                {
                    _indent = indent;
                    ShipCards.SetIndent(indent);
                }

                // Outside the hub, two or more ships give OwnShip mode. In the hub, Teams mode
                // needs a team match, a planned hub fleet and locked teams; everything else is
                // Everyone.
                Mode mode = !GameSessionManager.InHub
                    ? (FleetSession.ShipCount >= 2 ? Mode.OwnShip : Mode.Everyone)
                    : FleetApi.IsTeamMatch && PvpTeams.HubFleetPlanned && PvpTeams.Locked
                        ? Mode.Teams : Mode.Everyone;
                // The crew stamp is compared by reference, so a new stamp object counts as a
                // change even if its contents are equal.
                object crewStamp = FleetShips.CrewStamp;
                int players = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0;
                if (!force && _shownOnce && mode == _mode && ReferenceEquals(crewStamp, _crewStamp)
                    && views.Count == _rowCount && players == _players) return;

                _shownOnce = true;
                _mode = mode;
                _crewStamp = crewStamp;
                _rowCount = views.Count;
                _players = players;
                // Everyone mode needs no team data, so it gets an empty crew map.
                ShowPlayers(views, mode == Mode.Everyone
                    ? new Dictionary<int, CrewEntry>() : FleetShips.Crews(), mode);
            }
            catch (Exception e)
            {
                Log.Failure("Keeping the crew list to what fits", e);
            }
        }

        // -- the second column --

        private static void Build(UIDocument hud, VisualElement root)
        {
            // Before building again, the old column is taken down. Its player rows go back to the
            // old list only while that list is still shown.
            if (_right != null)
            {
                if (_list != null && _list.panel != null)
                    while (_right.childCount > 0)     // the old HUD is still shown, so give its rows back to its list
                    {
                        VisualElement row = _right[0];
                        if (ActorOfRow.ContainsKey(row)) _list.Add(row);
                        else row.RemoveFromHierarchy();
                    }
                _right.RemoveFromHierarchy();
            }
            // Only the left prompt is removed on its own; the right prompt went away with the old
            // column.
            if (_leftPrompt != null) _leftPrompt.RemoveFromHierarchy();
            // The maps and Order refer to rows of the old tree, so they are emptied. The reset
            // NaNs and _shownOnce make the next layout and placement run in full.
            ActorOfRow.Clear();
            RowOfActor.Clear();
            Order.Clear();
            _hud = hud; _hudRoot = root; _indent = float.NaN; _rightTop = float.NaN; _shownOnce = false;

            _list = root.Q("CoopBuddiesContainer");
            _right = null; _leftPrompt = null; _rightPrompt = null;
            if (_list == null)
            {
                Log.WarnOnce("crew list", "The game's HUD has no crew list (CoopBuddiesContainer), so it isn't kept to what fits.");
                return;
            }
            // The red column hangs under RightSide when it exists, otherwise under the root. It is
            // pinned 20 px from the right edge and RowWidth wide, and stays hidden until
            // FollowList shows it in Teams mode.
            VisualElement holder = root.Q("RightSide") ?? root;
            _right = new VisualElement { name = "FleetRedList", pickingMode = PickingMode.Ignore };
            _right.style.position = Position.Absolute;
            _right.style.right = 20;
            _right.style.width = RowWidth;
            _right.style.flexDirection = FlexDirection.Column;
            _right.style.display = DisplayStyle.None;
            holder.Add(_right);
            ShipCards.Attach(root, _list);
            SetKeys(true);                    // so both prompts have their keys to describe
            // Each prompt is added inside the column it sums up. If creation fails it stays null,
            // and SetPrompt ignores a null prompt.
            _leftPrompt = Prompt("FleetPlayersPrompt", _list, _leftKey);
            _rightPrompt = Prompt("FleetRedPrompt", _right, _rightKey);
        }

        private static KeyBindVE Prompt(string name, VisualElement list, InputAction key)
        {
            // The prompt follows the key the player chose.
            string written = "?";
            try
            {
                // The first binding's effective path is turned into a control name. When that name
                // is a keyboard control, the key's displayName is used; otherwise, or on any
                // exception, the prompt shows "?".
                InputControlPath.ToHumanReadableString(key.bindings[0].effectivePath, out var device, out var control,
                    InputControlPath.HumanReadableStringOptions.OmitDevice);
                if (device == "Keyboard" && Keyboard.current != null && Keyboard.current[control] != null)
                    written = Keyboard.current[control].displayName;
            }
            catch
            {
            }
            KeyBindVE prompt = null;
            try
            {
                // With the Key property found, the constructor gets empty text and the key text is
                // set after the prompt joins the list; without it, the text goes in through the
                // constructor.
                bool redrawn = PromptKey != null;
                prompt = new KeyBindVE(name, redrawn ? "" : written, false);
                prompt.pickingMode = PickingMode.Ignore;   // purely informational
                prompt.style.marginLeft = 20;
                prompt.style.marginTop = 4;
                prompt.style.display = DisplayStyle.None;
                list.Add(prompt);
                if (redrawn) PromptKey.SetValue(prompt, written, null);
                prompt.Init(null, key);
                return prompt;
            }
            catch (Exception e)
            {
                // A half-built prompt is taken out of the list, and null tells callers to go
                // without it.
                if (prompt != null) prompt.RemoveFromHierarchy();
                Log.WarnOnce("crew list prompt", "The game's key prompt couldn't be made for the player lists (" + e.Message + "); they show without it.");
                Log.Verbose("The key prompt's failure: " + e);
                return null;
            }
        }

        private static void ShowPlayers(Dictionary<CG.Game.Player.Player, CoopBuddyView> views, Dictionary<int, CrewEntry> crews, Mode mode)
        {
            ActorOfRow.Clear();
            RowOfActor.Clear();
            foreach (KeyValuePair<CG.Game.Player.Player, CoopBuddyView> pair in views)
            {
                // Entries with no row element or no Photon player are left untracked, so the
                // layout below neither moves nor hides them.
                VisualElement row = GameMember.Read<VisualElement>(RowField, pair.Value);
                Photon.Realtime.Player player = pair.Key != null ? pair.Key.PhotonPlayer : null;
                if (row == null || player == null) continue;
                ActorOfRow[row] = player.ActorNumber;
                RowOfActor[player.ActorNumber] = row;
            }

            // The order stays where it was: players whose rows are gone are dropped, rows already in the
            // list keep their place, and new rows join at the end.
            Order.RemoveAll(actor => !RowOfActor.ContainsKey(actor));
            // The list's current child order seeds Order, and then the rest are appended. For
            // example, Order [5,3,9] with 3 gone and 7 new becomes [5,9], and then [5,9,7].
            for (int i = 0; i < _list.childCount; i++)
                if (ActorOfRow.TryGetValue(_list[i], out int actor) && !Order.Contains(actor)) Order.Add(actor);
            foreach (int actor in RowOfActor.Keys)
                if (!Order.Contains(actor)) Order.Add(actor);

            // These are all actor numbers in the room, including players who have no row yet.
            ICollection<int> players = PhotonNetwork.CurrentRoom != null
                ? PhotonNetwork.CurrentRoom.Players.Keys : new int[0];
            List<int> listed, red = null, blue = null;
            int teamPlayers = 0, redPlayers = 0, waiting = 0;
            // In OwnShip mode, red and blue stay null, so every row goes to the left list and only
            // the rows CrewRules.Listed picks are shown.
            if (mode == Mode.OwnShip)
                listed = CrewRules.Listed(Order, crews, FleetShips.LocalActor, CrewRows);
            else if (mode == Mode.Teams)
            {
                // red holds every team-1 actor and decides which rows go right, while blue holds
                // the first shown part of red and decides visibility there. waiting counts room
                // players with no crew entry, and its presence is passed to RowsShown for the left
                // column.
                var blueShown = CrewRules.OfTeam(Order, crews, 0);
                red = CrewRules.OfTeam(Order, crews, 1);
                waiting = CrewRules.WithoutTeam(new List<int>(players), crews).Count;
                listed = blueShown.GetRange(0, CrewRules.RowsShown(blueShown.Count, ListRows, waiting > 0));
                blue = red.GetRange(0, CrewRules.RowsShown(red.Count, ListRows));
                teamPlayers = blueShown.Count;
                redPlayers = red.Count;
            }
            else
            {
                // Everyone mode shows the first rows of Order within ListRows.
                listed = Order.GetRange(0, CrewRules.RowsShown(Order.Count, ListRows));
                teamPlayers = Order.Count;
            }
            bool moved = false;
            foreach (int actor in Order)
            {
                VisualElement row = RowOfActor[actor];
                // A row not on red goes to the left list, which also brings rows back from the
                // right column when Teams mode ends.
                VisualElement home = red != null && red.Contains(actor) ? _right : _list;
                if (row.parent != home) { home.Add(row); moved = true; }
                // Rows that aren't chosen are hidden but stay in the tree, so Order can keep their
                // place.
                row.style.display = listed.Contains(actor) || (blue != null && blue.Contains(actor)) ? Shown : Hidden;
            }
            if (moved)                             // moved rows went to the end, so lay all rows out in order again
                foreach (int actor in Order) RowOfActor[actor].BringToFront();
            if (mode == Mode.Teams)
            {
                // The left prompt shows when there are more blue rows than ListRows or when anyone
                // is waiting. The counts come from CrewRules.TeamSize over all room players,
                // giving text like BLUE TEAM · 12 PLAYERS · 1 WAITING.
                SetPrompt(_leftPrompt, teamPlayers > ListRows || waiting > 0, "BLUE TEAM  ·  "
                    + Players(CrewRules.TeamSize(crews, players, 0, true)) + (waiting > 0 ? "  ·  " + waiting + " WAITING" : ""));
                SetPrompt(_rightPrompt, redPlayers > ListRows, "RED TEAM  ·  " + Players(CrewRules.TeamSize(crews, players, 1, true)));
            }
            else
            {
                // In OwnShip mode teamPlayers stays 0, so this prompt is always hidden there.
                // Without a room, the count is the number of rows plus one.
                SetPrompt(_leftPrompt, teamPlayers > ListRows, "ALL " + Players(PhotonNetwork.CurrentRoom != null
                    ? PhotonNetwork.CurrentRoom.PlayerCount : teamPlayers + 1));
                SetPrompt(_rightPrompt, false, null);
            }
            // The prompts stay last in their columns, after any rows moved in.
            if (_leftPrompt != null) _leftPrompt.BringToFront();
            if (_rightPrompt != null) _rightPrompt.BringToFront();
        }

        /// <summary>Number and word, so one player never reads as "1 PLAYERS".</summary>
        private static string Players(int count)
        {
            return count + (count == 1 ? " PLAYER" : " PLAYERS");
        }

        /// <summary>Shows the prompt with the given text, or hides it.</summary>
        private static void SetPrompt(KeyBindVE prompt, bool show, string text)
        {
            if (prompt == null) return;
            prompt.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show) return;
            // The label is written only when its text changes.
            var label = prompt.Q<Label>("Action");
            if (label != null && label.text != text) label.text = text;
            if (_windowPrepared) return;     // the full list window is prepared once, the first time a prompt shows
            _windowPrepared = true;
            PlayerListPanel.Prepare();
        }

        /// <summary>
        /// Shows the red column only in team mode while the list is shown, and keeps its top level with
        /// the list's.
        /// </summary>
        private static void FollowList()
        {
            if (_right == null || _list == null) return;
            // The column shows only in Teams mode, while the list is displayed and attached to a
            // panel.
            bool shown = _mode == Mode.Teams && _list.resolvedStyle.display != DisplayStyle.None
                && _list.panel != null;
            _right.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            if (!shown || _right.parent == null) return;
            // The list's top-left corner is turned from world space into the column parent's
            // space, so the tops line up even though the two have different parents.
            float top = _right.parent.WorldToLocal(_list.worldBound.position).y;
            // A change below half a pixel is ignored, so the top isn't restyled on every tick.
            if (float.IsNaN(top) || Mathf.Abs(top - _rightTop) < 0.5f) return;
            _rightTop = top;
            _right.style.top = top;
        }

        private static void SetKeys(bool on)
        {
            // The actions are created only when first turned on, bound to the paths from Settings.
            // The left key's enabled state stands for both keys.
            if (_leftKey == null)
            {
                if (!on) return;
                _leftKey = new InputAction("Fleet player list", InputActionType.Button);
                _leftKey.AddBinding(Settings.PlayerListKey.Value);
                _rightKey = new InputAction("Fleet RED team list", InputActionType.Button);
                _rightKey.AddBinding(Settings.RedListKey.Value);
            }
            if (on == _leftKey.enabled) return;
            if (on) { _leftKey.Enable(); _rightKey.Enable(); }
            else { _leftKey.Disable(); _rightKey.Disable(); }
        }

        private static bool KeysFree()
        {
            TextChat chat = TextChat.Instance;
            // While chat is being typed, the keys do nothing.
            if (chat != null && chat.TextingEnabled) return false;
            // While the panel is open, the keys work even over a menu, so the panel can still be
            // closed.
            return PlayerListPanel.IsOpen || !MenuScreenController.IsOpen();
        }

        // -- preview (autotest only): stand-in rows show how full lists look; Refresh leaves the list
        // alone while a preview runs --

        internal static void PreviewForTest(string kind)
        {
            try
            {
                foreach (VisualElement element in StandIns) element.RemoveFromHierarchy();
                StandIns.Clear();
                _preview = kind != null;
                if (_list == null) return;
                // Ending a preview forces a full layout and column placement, because Refresh
                // skipped both while the preview ran.
                if (kind == null) { Refresh(true); FollowList(); return; }

                VisualTreeAsset template = _panel != null ? _panel.CoopBuddyPrefab : null;
                if (template == null) return;
                bool teams = kind == "teams";
                AddStandIns(template, _list, kind == "own" ? CrewRows : ListRows - 1, 2);
                if (teams) AddStandIns(template, _right, ListRows - 1, ListRows + 1);
                // The prompts get fixed sample text, and the "own" preview shows no left prompt.
                SetPrompt(_leftPrompt, kind != "own", teams ? "BLUE TEAM  ·  12 PLAYERS  ·  1 WAITING"
                    : "ALL 24 PLAYERS");
                SetPrompt(_rightPrompt, teams, "RED TEAM  ·  12 PLAYERS");
                if (_leftPrompt != null) _leftPrompt.BringToFront();
                if (_rightPrompt != null) _rightPrompt.BringToFront();
                _right.style.display = teams ? DisplayStyle.Flex : DisplayStyle.None;
                if (teams)
                {
                    // Clearing _rightTop makes FollowList place the column again once the preview
                    // ends.
                    _rightTop = float.NaN;
                    float top = _right.parent.WorldToLocal(_list.worldBound.position).y;
                    if (!float.IsNaN(top)) _right.style.top = top;
                }
                Log.Info("[autotest] Crew list preview (" + kind + "): " + StandIns.Count + " stand-in rows.");
            }
            catch (Exception e)
            {
                Log.Failure("[autotest] crew list preview", e);
            }
        }

        private static void AddStandIns(VisualTreeAsset template, VisualElement list, int count, int firstNumber)
        {
            VisualElement cards = list.Q("FleetShipCards");     // stand-ins go before the ship cards, never into them
            int at = cards != null && cards.parent == list ? list.IndexOf(cards) : list.childCount;
            for (int i = 0; i < count; i++)
            {
                TemplateContainer row = template.Instantiate();
                Label name = row.Q<Label>("PlayerName");
                if (name != null) name.text = "Crewmate " + (firstNumber + i);
                Label rank = row.Q<Label>("RankLabel");
                // The rank is 10 + 7n, so Crewmate 2 shows 24.
                if (rank != null) rank.text = "" + (10 + (firstNumber + i) * 7);
                // Hide the parts a stand-in has no state for.
                foreach (string blank in new[] { "ActionPanel", "ChatMuteState", "VoiceMuteState", "MicrophoneMutedState" })
                {
                    VisualElement element = row.Q(blank);
                    if (element != null) element.style.display = DisplayStyle.None;
                }
                StateVE health = row.Q<StateVE>();
                if (health != null) health.SetClassState("player-hud-health", "high");
                list.Insert(at + i, row);
                StandIns.Add(row);
            }
        }
    }

    /// <summary>One player's team, slot and state in the fleet.</summary>
    internal struct CrewEntry
    {
        public int Actor;
        public int Team;
        public int Slot;
        public CrewState State;

        public bool IsSpectator
        {
            // Every state other than Playing counts as spectating.
            get { return State != CrewState.Playing; }
        }

        /// <summary>
        /// Builds an entry in the Playing state for the given actor, team and slot.
        /// </summary>
        public static CrewEntry Play(int actor, int team, int slot)
        {
            return new CrewEntry { Actor = actor, Team = team, Slot = slot, State = CrewState.Playing };
        }

        public override string ToString()
        {
            // Gives, for example, 12:1/3 for a player who is playing, with /State added for any
            // other state.
            return Actor + ":" + Team + "/" + Slot + (State == CrewState.Playing ? "" : "/" + State);
        }
    }
}
