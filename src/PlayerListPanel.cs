/*
 * Shows a full-screen list of the session's players, either everyone or one PvP team grouped under
 * its ships, where each row is the HUD's own crew plate wired so its kick and voice-mute buttons
 * reach the game. Open builds the overlay on demand through Ensure and Build, fills the rows with
 * Fill, shows the pointer and blocks the game's controls; Close tears the rows down and lifts
 * both. Frame must run every frame while the list is open: it closes the list, renews the input
 * block and refills the rows when Key reports a changed crew. All state is static, so only one
 * list exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CG.Game;
using CG.Game.Player;
using CG.Input;
using UI.MainHUD;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    // The player list with moderation: the same plate the HUD shows for each
    // crewmate (name, badges, kick and the voice controls), in long rows ordered
    // by connection number.
    internal static class PlayerListPanel
    {
        /// <summary>
        /// The terminal box's width in pixels; the list scrolls inside a fixed height of
        /// ListHeight, so a long crew never grows the window.
        /// </summary>
        private const float WindowWidth = 560f;
        private const float ListHeight = 620f;

        // What the list shows: everyone, or one PvP team.
        internal enum Kind { Everyone, Blue, Red }

        /// <summary>
        /// Created once and kept across opens; Ensure rebuilds the screen inside it when the screen
        /// has lost its panel.
        /// </summary>
        private static UIDocument _document;
        private static VisualElement _screen;
        private static Label _title;
        private static Label _count;
        private static ScrollView _list;
        /// <summary>
        /// True between a successful Open and the next Close; Frame does nothing while it is false.
        /// </summary>
        private static bool _open;
        private static Kind _kind;
        /// <summary>
        /// The Key string the current rows were built from; Frame compares against it to decide
        /// whether to refill.
        /// </summary>
        private static string _shownKey;
        /// <summary>
        /// Unscaled time of the next crew check, so the check still runs while the game's time
        /// scale is zero.
        /// </summary>
        private static float _nextCheck;

        // The rows built for the current contents, so they can be disposed (which
        // detaches the game's handlers) before being rebuilt.
        private sealed class Entry
        {
            public CoopBuddyController Controller;
            public CoopBuddyView View;
        }

        /// <summary>
        /// One object serves as the owner of both the cursor request and the input-block request,
        /// so a single instance can later withdraw both.
        /// </summary>
        private sealed class CursorRequest : IShowCursorSource, IInputActionMapRequest { }
        private static readonly CursorRequest CursorOwner = new CursorRequest();
        /// <summary>
        /// Track what was last requested, so SetCursor and SetInput skip calls that would change
        /// nothing and Close lifts only what was set.
        /// </summary>
        private static bool _cursorShown;
        private static bool _inputBlocked;
        /// <summary>
        /// Unscaled time of the last input-block request, used to throttle the re-requests Frame
        /// makes every frame.
        /// </summary>
        private static float _inputAsserted;
        private static readonly List<Entry> Entries = new List<Entry>();
        private static readonly List<Player> Shown = new List<Player>();

        public static bool IsOpen { get { return _open; } }

        public static void Toggle(Kind kind)
        {
            // Asking again for the list that is already showing closes it; asking for another kind
            // while open goes through Open and refills with the new kind.
            if (_open && _kind == kind)
            {
                Close();
                return;
            }
            Open(kind);
        }

        public static void Open(Kind kind)
        {
            try
            {
                // When the overlay cannot be created, the list stays closed and nothing is shown.
                if (!Ensure()) return;
                _kind = kind;
                _open = true;
                // Fill sets the key again, so a key left over from another kind never counts as
                // current.
                _shownKey = null;
                Fill();
                _screen.style.display = DisplayStyle.Flex;
                SetCursor(true);
                SetInput(true);
                Log.Verbose("The player list (" + kind + ") is open.");
            }
            catch (Exception e)
            {
                Log.Failure("Opening the player list", e);
                // A failure partway through still ends with the screen hidden, the rows cleared
                // and the cursor and controls handed back.
                Close();
            }
        }

        public static void Close()
        {
            // Close is also called when the list was never open (from failure paths), so the log
            // line is written only when it really was open.
            bool was = _open;
            _open = false;
            Clear();
            // The screen may not have been built yet, in which case only the flags and requests
            // are reset.
            if (_screen != null) _screen.style.display = DisplayStyle.None;
            SetCursor(false);
            SetInput(false);
            if (was) Log.Verbose("The player list is closed.");
        }

        // Once a frame while open: Escape (and no other screen) closes it, and
        // the list is refilled when a crewmate arrives, leaves or switches teams.
        public static void Frame()
        {
            if (!_open) return;
            try
            {
                var keyboard = Keyboard.current;
                // Read as (Escape pressed) or a menu screen open or the document gone; any one of
                // them closes the list.
                if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame
                    || MenuScreenController.IsOpen() || _document == null)
                {
                    Close();
                    return;
                }
                // The controls stay frozen for as long as the list is open.
                SetInput(true);
                // A crew check at most every 0.5 seconds: building the key walks every player, and
                // a refill rebuilds every plate.
                if (Time.unscaledTime < _nextCheck) return;
                _nextCheck = Time.unscaledTime + 0.5f;
                if (Key() != _shownKey) Fill();
            }
            catch (Exception e)
            {
                Log.Failure("Updating the player list", e);
                Close();
            }
        }

        // Builds the list's screen ahead of its first use.
        public static void Prepare()
        {
            try { Ensure(); }
            catch (Exception e)
            {
                Log.Failure("Making the player list", e);
            }
        }

        // Builds the document and its screen the first time.
        private static bool Ensure()
        {
            // A screen that has been detached from its panel (its document torn down) counts as
            // missing and is built again.
            if (_screen != null && _screen.panel != null) return true;
            if (_document == null)
                _document = Ui.CreateOverlay("Void Crew Fleet player list", 4500);
            if (_document == null || _document.rootVisualElement == null) return false;
            var root = _document.rootVisualElement;
            // The root lets clicks through; only the screen below, set to Position, catches the
            // pointer, so the overlay blocks the game only while it is displayed.
            root.pickingMode = PickingMode.Ignore;
            Build(root);
            return true;
        }

        // A full-screen terminal: the game's backdrop, the bracket-corner box, the
        // header, the list, a close button. The HUD's style sheets are borrowed so
        // the crew plates look as they do there.
        private static void Build(VisualElement root)
        {
            Ui.UseGameStyles(root);
            var mainUi = MainHUDUI.Instance;
            var mainDoc = (mainUi != null ? mainUi.GetComponent<UIDocument>() : null);
            var hudRoot = (mainDoc != null ? mainDoc.rootVisualElement : null);
            if (hudRoot != null)
            {
                // Each HUD sheet is added once; the Contains check prevents a duplicate if the
                // same sheet is already on the root.
                for (int i = 0; i < hudRoot.styleSheets.count; i++)
                {
                    var sheet = hudRoot.styleSheets[i];
                    if (sheet != null && !root.styleSheets.Contains(sheet))
                        root.styleSheets.Add(sheet);
                }
            }
            root.AddToClassList("font__regular");

            _screen = new VisualElement { name = "FleetPlayerList" };
            Ui.Fill(_screen);
            _screen.style.backgroundColor = Ui.GameBackdrop;
            _screen.style.alignItems = Align.Center;
            _screen.style.justifyContent = Justify.Center;
            _screen.pickingMode = PickingMode.Position;

            var window = new VisualElement { name = "Terminal" };
            window.style.width = WindowWidth;
            window.style.backgroundColor = Ui.GameItemBackground;
            var panelParchment = Ui.GameSprite("UIBackground01IL");
            if (panelParchment != null) window.style.backgroundImage = new StyleBackground(panelParchment);
            Ui.Border(window, 1, Ui.GameLightGrey);

            var deco = Ui.GameDecoBar();
            Ui.Margin(deco, 15, 0, 10, 0);
            window.Add(deco);

            var body = new VisualElement();
            Ui.Padding(body, 0, 30);

            var header = Ui.HorizontalRow();
            header.style.justifyContent = Justify.SpaceBetween;
            header.style.alignItems = Align.FlexEnd;
            _title = Ui.GameLabel("PLAYERS", "ui-text-size__large", "ui-text-color__white", "loadout-panel-header", "ui-text-dropshadow");
            _title.style.unityFontStyleAndWeight = FontStyle.Bold;
            header.Add(_title);
            _count = Ui.GameLabel("", "ui-text-size__medium", "ui-text-dropshadow");
            _count.style.color = Ui.GameBrightGrey;
            _count.style.marginBottom = 4;
            header.Add(_count);
            body.Add(header);
            body.Add(Ui.GameDivider());

            _list = new ScrollView(ScrollViewMode.Vertical);
            _list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _list.style.height = ListHeight;
            _list.style.marginTop = 8;
            _list.style.marginBottom = 8;
            body.Add(_list);
            body.Add(Ui.GameDivider());

            var actions = Ui.HorizontalRow();
            actions.style.justifyContent = Justify.FlexEnd;
            actions.style.marginTop = 12;
            actions.Add(Ui.GameButton("CLOSE", Close, "metem-button-size__small"));
            body.Add(actions);

            window.Add(body);

            var bottomDeco = Ui.GameDecoBar();
            Ui.Margin(bottomDeco, 14, 0, 15, 0);
            window.Add(bottomDeco);

            _screen.Add(window);
            // Built hidden; Open switches it to Flex.
            _screen.style.display = DisplayStyle.None;
            root.Add(_screen);
        }

        // The crew rows: the player and, for a team panel, that player's team from
        // the fleet seats (a crewmate nothing has reported a team for yet shows in
        // the blue list). The rows come by connection number.
        private static List<Player> Players(Dictionary<int, CrewEntry> crews)
        {
            // An empty list comes back when there is no current game, so the panel then shows zero
            // players.
            var list = new List<Player>();
            var game = ClientGame.Current;
            if (game == null || game.Players == null) return list;
            foreach (var player in game.Players)
            {
                // Players without a network identity are skipped, since both the team lookup and
                // the sort use their actor number.
                if (player == null || player.PhotonPlayer == null) continue;
                if (_kind != Kind.Everyone)
                {
                    CrewEntry entry;
                    // A team is known only when the seat table has an entry for the player with a
                    // team of zero or more; a negative team counts as unknown.
                    bool known = crews.TryGetValue(player.PhotonPlayer.ActorNumber, out entry) && entry.Team >= 0;
                    // Known players are kept only if their team matches the panel (0 for Blue, 1
                    // for Red); unknown players are kept only in the Blue panel. For example,
                    // actor 3 on team 1 appears under Red, and actor 5 with no entry appears only
                    // under Blue.
                    if (known ? entry.Team != (_kind == Kind.Blue ? 0 : 1) : _kind != Kind.Blue) continue;
                }
                list.Add(player);
            }
            list.Sort(delegate(Player a, Player b)
            {
                return a.PhotonPlayer.ActorNumber.CompareTo(b.PhotonPlayer.ActorNumber);
            });
            return list;
        }

        // Changes when a crewmate joins, leaves, or moves between seats, and
        // refills the rows then, so the list does not keep rebuilding.
        private static string Key()
        {
            var crews = FleetShips.Crews();
            var key = new StringBuilder();
            foreach (var player in Players(crews))
            {
                CrewEntry entry;
                crews.TryGetValue(player.PhotonPlayer.ActorNumber, out entry);
                // One "actor:slot," piece per listed player in sort order, e.g. "2:0,5:3,", so a
                // join, leave or seat change alters the string; a team change alters it on a team
                // panel because the membership filter changes.
                key.Append(player.PhotonPlayer.ActorNumber).Append(':').Append(entry.Slot).Append(',');
            }
            return key.ToString();
        }

        // Rebuilds the rows: the crew cards are instances of the same buddy plate
        // the HUD shows, driven the game's way. A team panel groups those cards
        // under a header per ship of the team, then puts everyone not seated on
        // one of them under a waiting header. The everyone panel stays one plain
        // list.
        private static void Fill()
        {
            Clear();
            var crews = FleetShips.Crews();
            var players = Players(crews);
            // Recorded right after the rows' source data is read, so Frame compares later crews
            // against what is actually on screen.
            _shownKey = Key();
            int team = _kind == Kind.Blue ? 0 : (_kind == Kind.Red ? 1 : -1);
            _title.text = team < 0 ? "PLAYERS" : PvpTeams.TeamName(team) + " TEAM";
            _title.style.color = team < 0 ? Color.white : FleetApi.TeamColor(team);
            _count.text = players.Count + (players.Count == 1 ? " PLAYER" : " PLAYERS");
            // The plate template comes from the HUD's crew panel; when it is absent every row
            // falls back to a plain name in AddRow.
            var coop = (MainHUDUI.Instance != null ? MainHUDUI.Instance.GetComponent<CoopBuddiesPanel>() : null);
            var template = (coop != null ? coop.CoopBuddyPrefab : null);
            if (team < 0)
            {
                foreach (var player in players) AddRow(player, template);
                return;
            }
            int ships = PvpTeams.ShipCount;
            var placed = new HashSet<Player>();
            int left = 0;
            bool counted = false;
            // Players with a seat entry on this team are counted as the team's players; counted
            // becomes true when any listed player has no such entry, which on a team panel only
            // happens in the Blue list for players with no known team.
            foreach (var player in players)
            {
                CrewEntry entry;
                if (crews.TryGetValue(player.PhotonPlayer.ActorNumber, out entry) && entry.Team == team)
                {
                    left++;
                    continue;
                }
                counted = true;
            }
            // Each of the team's ship slots gets a header, followed by the players seated on
            // exactly that slot; placed records who has been shown under a ship.
            foreach (int slot in FleetSlots.SlotsOfTeam(team, ships))
            {
                AddShipHeader(slot, team);
                foreach (var player in players)
                {
                    CrewEntry entry;
                    if (!crews.TryGetValue(player.PhotonPlayer.ActorNumber, out entry)) continue;
                    if (entry.Team != team || entry.Slot != slot) continue;
                    AddRow(player, template);
                    placed.Add(player);
                }
            }

            // The count line names the team's players and those still waiting;
            // the waiting header is grey when anyone in it has no team here yet.
            int waiting = players.Count - placed.Count;
            _count.text = left + (left == 1 ? " PLAYER" : " PLAYERS")
                + (waiting > 0 ? "  ·  " + waiting + " WAITING" : "");
            if (waiting == 0) return;
            AddHeader("WAITING FOR A PLACE", counted ? -1 : team);
            foreach (var player in players)
            {
                if (placed.Contains(player)) continue;
                AddRow(player, template);
            }
        }

        // A ship's header: its seat name and, when known, its type name.
        private static void AddShipHeader(int slot, int team)
        {
            // The type name may be empty, in which case the header shows only the seat name.
            string type = FleetSlots.TypeNameOf(slot, GameSessionManager.InHub);
            string text = FleetSlots.Name(slot, true);
            if (!string.IsNullOrEmpty(type)) text += "  " + type;
            AddHeader(text, team);
        }

        // A group header above a ship's crew, the team's colour and a gap above it
        // from the second one on.
        private static void AddHeader(string text, int team)
        {
            var label = Ui.GameLabel(text, "ui-text-size__medium", "ui-text-dropshadow");
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            // A negative team gives the neutral grey used for the waiting header.
            label.style.color = team >= 0 ? FleetApi.TeamColor(team) : Ui.GameBrightGrey;
            // The first child in the list gets a small top margin, later headers a larger gap to
            // separate the groups.
            label.style.marginTop = _list.contentContainer.childCount > 0 ? 10 : 2;
            label.style.marginBottom = 2;
            _list.Add(label);
        }

        // One crewmate as the HUD's own plate, driven through the game's own
        // controller. If the template is missing, a plain name row stands in.
        private static void AddRow(Player player, VisualTreeAsset template)
        {
            try
            {
                // Throwing here sends a missing template down the same plain-row path as any
                // failure inside the game's plate.
                if (template == null)
                    throw new InvalidOperationException("the HUD's crew row template isn't loaded");
                var visuals = template.Instantiate();
                // The controller supplies the plate's data from the player, and the view binds the
                // instantiated visuals to that data.
                var controller = new CoopBuddyController(player);
                var view = new CoopBuddyView(visuals, controller.Data);
                // The local player's own plate never offers a kick.
                if (player == LocalPlayer.Instance) controller.Data.CanBeKicked.Value = false;
                // These three subscriptions are removed again in Clear; the Entry record below is
                // what lets Clear find them.
                controller.Data.OnKickRequest += Kick;
                controller.Data.OnMuteVoiceRequest += Mute;
                controller.Data.OnUnmuteVoiceRequest += Unmute;
                _list.Add(visuals);
                Entries.Add(new Entry { Controller = controller, View = view });
                Shown.Add(player);
            }
            catch (Exception e)
            {
                // Anything the game's buddy plate does not manage drops back to
                // the plain row.
                Log.Verbose("Player list: a plain row for "
                    + (player.PhotonPlayer != null ? player.PhotonPlayer.NickName : "a player")
                    + " (" + e.Message + ").");
                var name = Ui.GameLabel(player.PhotonPlayer != null ? player.PhotonPlayer.NickName : "?",
                    "ui-text-size__medium", "ui-text-color__white", "ui-text-dropshadow");
                name.style.marginLeft = 30;
                name.style.height = 40;
                name.style.unityTextAlign = TextAnchor.MiddleLeft;
                _list.Add(name);
            }
        }

        private static void Kick(Player player)
        {
            var game = ClientGame.Current;
            // Kicking goes through the game's own kick call; nothing happens without a current
            // game.
            if (game != null && player != null) game.KickPlayer(player);
        }

        private static void Mute(Player player)
        {
            var voice = VoipService.Instance;
            // Mute and Unmute differ only in the second argument; the other arguments are passed
            // as the game's plate would pass them, with the player mapped to its voice ID.
            if (voice != null && player != null)
                voice.MuteVoice(VoipService.PlayerToCloudID(player), true, true, true);
        }

        private static void Unmute(Player player)
        {
            var voice = VoipService.Instance;
            if (voice != null && player != null)
                voice.MuteVoice(VoipService.PlayerToCloudID(player), false, true, true);
        }

        private static void Clear()
        {
            foreach (var entry in Entries)
            {
                // Each row comes apart in its own try, so one failing row neither stops the others
                // nor leaves the lists uncleared.
                try
                {
                    // Handlers are removed before disposal so a disposed plate cannot still call
                    // Kick, Mute or Unmute.
                    entry.Controller.Data.OnKickRequest -= Kick;
                    entry.Controller.Data.OnMuteVoiceRequest -= Mute;
                    entry.Controller.Data.OnUnmuteVoiceRequest -= Unmute;
                    entry.View.Dispose();
                    entry.Controller.Dispose();
                }
                catch (Exception e)
                {
                    Log.Verbose("Player list: a row didn't come apart cleanly (" + e.Message + ").");
                }
            }
            Entries.Clear();
            Shown.Clear();
            if (_list != null) _list.Clear();
        }

        // Self-test: opens the panel with the HUD's own plate asset and as many
        // stand-in rows as asked, exercising the document, the screen build and
        // the cursor lifecycle without a crewmate on the server.
        internal static void OpenPreview(Kind kind, int players)
        {
            Open(kind);
            // Open may have failed and closed the list, in which case the preview stops here.
            if (!_open) return;
            var coop = (MainHUDUI.Instance != null ? MainHUDUI.Instance.GetComponent<CoopBuddiesPanel>() : null);
            var template = (coop != null ? coop.CoopBuddyPrefab : null);
            if (template == null) return;
            int ships = 4;
            int team = kind == Kind.Blue ? 0 : (kind == Kind.Red ? 1 : -1);
            Clear();
            bool waiting = kind == Kind.Blue;
            _count.text = players + " PLAYERS" + (waiting ? "  ·  1 WAITING" : "");
            for (int i = 0; i < players; i++)
            {
                if (team >= 0 && i % ships == 0) AddShipHeader(team + 2 * (i / ships), team);
                _list.Add(StandIn(template, i + 2));
            }
            if (waiting)
            {
                AddHeader("WAITING FOR A PLACE", -1);
                _list.Add(StandIn(template, players + 2));
            }
            // The key is taken from the real crew, so Frame leaves the preview alone until the
            // real crew changes.
            _shownKey = Key();
        }

        private static TemplateContainer StandIn(VisualTreeAsset template, int number)
        {
            var visuals = template.Instantiate();
            var name = visuals.Q<Label>("PlayerName");
            if (name != null) name.text = "Crewmate " + number;
            var rank = visuals.Q<Label>("RankLabel");
            if (rank != null) rank.text = (10 + (number - 2) * 7).ToString();
            foreach (var stateName in new[] { "ActionPanel", "ChatMuteState", "VoiceMuteState", "MicrophoneMutedState" })
            {
                var state = visuals.Q(stateName);
                if (state != null) state.style.display = DisplayStyle.None;
            }
            var frame = visuals.Q<StateVE>();
            if (frame != null) frame.SetClassState("player-hud-health", "high");
            return visuals;
        }

        // Taking the controls while the list is open, so the pointer stops
        // driving the game. One request does it, lifted when the list closes; a
        // re-assert within a second of the last one is skipped, so calling this
        // every frame the panel is up is cheap.
        private static void SetInput(bool block)
        {
            try
            {
                if (block)
                {
                    // While blocked, a re-request is sent only once a second has passed since the
                    // last one; Frame's every-frame calls in between return here.
                    if (_inputBlocked && Time.unscaledTime - _inputAsserted < 1f) return;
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
            catch (Exception e)
            {
                Log.Failure("Switching the game's controls for the player list", e);
                // Even when the request throws, the flag follows what was asked, so Close still
                // tries to lift a block that may have been set.
                _inputBlocked = block;
            }
        }

        // The pointer over the list while the game is unpaused, through the
        // game's own cursor request.
        private static void SetCursor(bool show)
        {
            // Repeated calls with the same value do nothing, so Open and Close can call this
            // freely.
            if (_cursorShown == show) return;
            try
            {
                CursorUtility.ShowCursor(CursorOwner, show);
                _cursorShown = show;
            }
            catch (Exception e)
            {
                Log.Failure("Showing the mouse cursor for the player list", e);
                // As in SetInput, the flag follows what was asked even on failure, so the next
                // call with the opposite value still reaches the game.
                _cursorShown = show;
            }
        }
    }
}
