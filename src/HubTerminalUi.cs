/*
 * Adds a FLEET column to the game's ship loadout terminal and rewrites the hub's mission panel to
 * list every planned ship. Harmony patches on the terminal feed in the terminal instance and its
 * root element, build the column once per root, and redraw it whenever the fleet or the teams
 * change. Clicking a row sets the static _editingSlot, points the terminal's own list and module
 * panel at that ship's loadout, and decides where the next SELECT goes. SHIP 1 (slot 0) stays with
 * the game; picks for other slots are checked and sent to HubFleet, and the game's handler is
 * skipped. All state is static and is cleared when the tracked terminal is destroyed, but the
 * event subscriptions stay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using ResourceAssets;
using UI.ShipLoadoutTerminal;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    // The FLEET section in the loadout terminal: a column of ships, each with its loadout, and one of them under edit
    // at a time. Click a row and the terminal's module panel switches to that ship's loadout.
    internal static class HubTerminalUi
    {
        public const string Feature = "Fleet loadout terminal";
        /// <summary>
        /// Reflection handles into the terminal's private members; each may be null, and every use
        /// checks for that before calling.
        /// </summary>
        private static readonly MethodInfo DisplayMethod = GameMember.Method(typeof(ShipLoadoutTerminal), "Display");
        private static readonly FieldInfo DisplayField = GameMember.Field(typeof(ShipLoadoutTerminal), "display");
        private static readonly FieldInfo LoadoutListField = GameMember.Field(typeof(ShipLoadoutTerminal), "loadoutList");
        /// <summary>
        /// Always six rows once the column is built, one per possible ship; Refresh hides the rows
        /// past the planned ship count.
        /// </summary>
        private static readonly List<ShipRow> Rows = new List<ShipRow>();
        /// <summary>
        /// Zero-based fleet slot under edit, so slot 0 is SHIP 1 and the 1-based ship number is
        /// _editingSlot + 1.
        /// </summary>
        private static int _editingSlot;
        private static ShipLoadoutTerminal _terminal;
        private static VisualElement _root;
        private static VisualElement _bar;
        private static Button _countButton;
        private static Button _crewsButton;
        private static Label _hint;
        private static VisualElement _tint;
        private static bool _subscribed;
        private static Label _flowQuestLabel;
        private static Label _flowShipLabel;
        /// <summary>
        /// The game's own mission-panel texts, captured after the game writes them, so RefreshFlow
        /// can put them back when the fleet is not in use.
        /// </summary>
        private static string _gameQuestText;
        private static string _gameShipText;
        private static bool _flowSubscribed;
        private const float BarWidth = 196f;

        /// <summary>
        /// The column and the fleet rewrites apply only while the host runs a fleet and this
        /// feature's patches were applied.
        /// </summary>
        private static bool Available =>
            HubFleet.HostHasFleet && Patcher.IsReady(Feature);

        /// <summary>
        /// True while a ship other than SHIP 1 is under edit, which is when the game's own
        /// selection marks have to be overridden.
        /// </summary>
        private static bool EditingOther => _editingSlot > 0;

        [GamePatch(Feature, "UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "Display", PatchKind.Postfix)]
        private static void DisplayPostfix(ShipLoadoutTerminal __instance, VisualElement ___root)
        {
            try
            {
                // A different terminal instance counts as a first display, and that is the only
                // time the terminal jumps to the player's own ship.
                bool firstDisplay = __instance != _terminal;
                _terminal = __instance;
                // Harmony injects the terminal's private root field; a null value keeps the last
                // known root.
                if (___root != null) _root = ___root;
                // Subscribes only once for the whole process; later terminals reuse the same
                // handlers, and Refresh returns early while no column exists.
                if (!_subscribed)
                {
                    HubFleet.Changed += Refresh;
                    FleetApi.TeamsChanged += Refresh;
                    _subscribed = true;
                }

                EnsureBar();
                Refresh();
                // Display is called again by ShowLoadout for every ship switch, so this check
                // keeps those calls from jumping back to the player's own ship.
                if (firstDisplay) ShowOwnShip();
            }
            catch (Exception e) { Log.Failure("Adding the FLEET section to the loadout terminal", e); }
        }

        // Open the terminal on the local player's own ship.
        [GamePatch(Feature, "UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "OnEnterUI", PatchKind.Postfix, Optional = true)]
        private static void EnterPostfix(ShipLoadoutTerminal __instance)
        {
            // Only the terminal this class tracks reacts; another instance entering its UI is
            // ignored.
            try { if (__instance == _terminal) ShowOwnShip(); }
            catch (Exception e) { Log.Failure("Showing your own ship at the loadout terminal", e); }
        }

        private static void ShowOwnShip()
        {
            if (_root == null || !Available) return;
            // CrewSlot is zero-based like _editingSlot; a negative value means the local player
            // has no crew slot and nothing changes.
            int own = FleetShips.CrewSlot(FleetShips.LocalActor);
            if (own < 0 || own == _editingSlot || own >= HubFleet.PlannedShips) return;
            // Deferred by 50 ms through the root's scheduler, so EditShip runs on a later UI tick
            // instead of inside the patch that called this.
            _root.schedule.Execute(() => EditShip(own)).ExecuteLater(50);
        }

        // A pick for another ship than SHIP 1 is sent to the fleet instead of the game; rejected picks are explained.
        [GamePatch(Feature, "UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "OnShipChosen", PatchKind.Prefix)]
        private static bool ShipChosenPrefix(ShipLoadoutDataDef shipDef)
        {
            // Returning true lets the game's OnShipChosen run unchanged; false skips it.
            if (!Available || shipDef == null) return true;
            // Clamped to 0..5 to match the six rows. The checks below run in order, and the first
            // one that fails gives the message.
            int slot = Mathf.Clamp(_editingSlot, 0, 5);
            string cannot = null;
            // FleetApi numbers ships from 1, hence slot + 1. For example, a player whose team does
            // not own slot 2 is refused with a message naming that slot's team and SHIP label.
            if (FleetApi.IsTeamMatch && PhotonNetwork.LocalPlayer != null &&
                    !FleetApi.CanEditShip(PhotonNetwork.LocalPlayer.ActorNumber, slot + 1))
            {
                string zone = PvpTeams.TeamName(FleetSlots.TeamOf(slot, true));
                // A negative team means the local player has not joined a team yet, so the message
                // asks them to pick a ship first.
                cannot = FleetApi.TeamOf(PhotonNetwork.LocalPlayer.ActorNumber) < 0
                    ? "Pick a ship first: only a ship's own team can change its loadout."
                    : "Only " + zone + " players can change " + HubFleet.ShipLabel(slot) + ".";
            }
            var forced = HubFleet.ForcedType(slot);
            // A host-forced ship type refuses any pick whose type differs; a null forced type
            // allows any type.
            if (cannot == null && !forced.IsNull && HubFleet.TypeOf(shipDef) != forced)
                cannot = HubFleet.ShipLabel(slot) + " must be a " + FleetSlots.TypeName(forced, "SHIP TYPE") + " (the host's choice).";
            // CUSTOM loadouts on slots after SHIP 1 are refused when the customizer link cannot
            // handle that ship number.
            if (cannot == null && slot > 0 && CustomizerLink.IsCustom(shipDef.AssetGuid) && !CustomizerLink.CanCustomize(slot + 1))
                cannot = "CUSTOM on " + HubFleet.ShipLabel(slot) + " needs Ship Customizer 0.9.0 or later.";
            // For other ships the fleet must know the loadout by its asset GUID, because only the
            // GUID is sent on.
            if (cannot == null && slot > 0 && HubFleet.LoadoutDef(shipDef.AssetGuid) == null)
                cannot = HubFleet.ShipLabel(slot) + " can't use that loadout.";
            if (cannot != null)
            {
                Notice.Show(cannot);
                // A refused pick may already have moved the terminal's selection mark, so
                // MarkChoice redraws it after 300 ms.
                if (_root != null) _root.schedule.Execute(MarkChoice).ExecuteLater(300);
                return false;
            }
            // SHIP 1 keeps the game's own selection path.
            if (slot == 0) return true;

            // For other slots the pick becomes a fleet request, and the game never records it as
            // its own ship.
            HubFleet.RequestLoadout(slot, shipDef.AssetGuid);
            if (_root != null) _root.schedule.Execute(MarkChoice).ExecuteLater(300);
            return false;
        }

        [GamePatch(Feature, "UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "ShowSelection", PatchKind.Postfix)]
        private static void ShowSelectionPostfix()
        {
            // The game redraws its selection for SHIP 1, so the mark for the ship under edit is
            // applied again after it.
            if (EditingOther && Available) MarkOther();
        }

        // While another ship is on show, the module layout marks that ship's chosen loadout.
        [HarmonyBefore("com.dalvevel.voidcrew.shipcustomizer")]
        [GamePatch(Feature, "UI.ShipLoadoutTerminal.ModuleLayout", "Show", PatchKind.Postfix)]
        private static void LayoutShowPostfix(ModuleLayout __instance, ShipLoadoutDataDef data)
        {
            try
            {
                if (!EditingOther || !Available || data == null) return;
                var chosen = HubFleet.ChosenLoadout(_editingSlot);
                // The layout is marked only when the shown loadout is the exact one chosen for the
                // edited slot; with no choice yet it is unmarked.
                __instance.Selected(!chosen.IsNull && data.AssetGuid == chosen);
            }
            catch (Exception e) { Log.Failure("Marking a ship's loadout", e); }
        }

        [GamePatch(Feature, "UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "OnDestroy", PatchKind.Prefix)]
        private static void TerminalDestroyPrefix(ShipLoadoutTerminal __instance)
        {
            if (__instance != _terminal) return;
            // The customizer link goes back to ship 1 so it does not stay on a fleet ship after
            // the terminal is gone.
            if (EditingOther) CustomizerLink.SetTerminalShip(1);
            _terminal = null;
            _root = null;
            _bar = null;
            _tint = null;
            // Clearing the rows and the bar makes the next DisplayPostfix build a fresh column on
            // the new root.
            Rows.Clear();
            _editingSlot = 0;
        }

        // The hub's mission panel: the game's own text is kept and replaced with the fleet's ships and mode.
        [GamePatch(Feature, "HUBFlowDisplay", "ShipSelected", PatchKind.Postfix)]
        private static void FlowShipPostfix(Label ___selectedShipLabel)
        {
            _flowShipLabel = ___selectedShipLabel;
            // The label's text is read after the game has set it, so this is the game's own ship
            // text, which RefreshFlow later replaces.
            _gameShipText = ___selectedShipLabel == null ? null : ___selectedShipLabel.text;
            WatchFleet();
            RefreshFlow();
        }

        [GamePatch(Feature, "HUBFlowDisplay", "QuestSelected", PatchKind.Postfix)]
        private static void FlowQuestPostfix(Label ___selectedQuestLabel)
        {
            _flowQuestLabel = ___selectedQuestLabel;
            _gameQuestText = ___selectedQuestLabel == null ? null : ___selectedQuestLabel.text;
            WatchFleet();
            RefreshFlow();
        }

        private static void WatchFleet()
        {
            if (_flowSubscribed) return;
            // Subscribed once; the flag keeps repeated selections from adding the handler again.
            HubFleet.Changed += RefreshFlow;
            _flowSubscribed = true;
        }

        private static void RefreshFlow()
        {
            try
            {
                // Counting one ship when the fleet is unavailable makes the branch below restore
                // the game's own text.
                int ships = Available ? HubFleet.PlannedShips : 1;
                bool teams = HubFleet.Variant == HubVariant.FleetBattle;

                // A label with no panel is no longer attached to any UI, and a null saved text
                // means the game never filled it; both are left alone.
                if (_flowShipLabel != null && _flowShipLabel.panel != null && _gameShipText != null)
                {
                    if (ships < 2)
                        _flowShipLabel.text = _gameShipText;
                    else if (teams)
                        _flowShipLabel.text = TeamLine(0, ships) + "\n" + TeamLine(1, ships);
                    else
                    {
                        // SHIP 1 always shows the game's own ship text. For example, with three
                        // ships where slot 1 copies SHIP 1, the panel reads SHIP 1 then the game
                        // text, SHIP 2 SAME AS SHIP 1, and SHIP 3 then its own loadout name.
                        var lines = new List<string> { Slot("SHIP 1", _gameShipText) };
                        for (int slot = 1; slot < ships; slot++)
                            lines.Add(Slot("SHIP " + (slot + 1),
                                HubFleet.CopiesShip1(slot) ? "SAME AS SHIP 1" : FlowName(HubFleet.ShipDef(slot), HubFleet.ChosenName(slot))));
                        _flowShipLabel.text = string.Join("\n", lines.ToArray());
                    }
                }

                if (_flowQuestLabel != null && _flowQuestLabel.panel != null && _gameQuestText != null)
                {
                    // Only the fleet variants replace the quest text with a bold mode name; any
                    // other variant restores the game's text.
                    string mode = !Available ? null
                        : HubFleet.Variant == HubVariant.FleetPilgrimage ? "FLEET PILGRIMAGE"
                        : HubFleet.Variant == HubVariant.FleetBattle ? "FLEET BATTLE (PVP)"
                        : null;
                    _flowQuestLabel.text = mode != null ? "<b>" + mode + "</b>" : _gameQuestText;
                }
            }
            catch (Exception e) { Log.Failure("Showing the fleet on the hub's mission panel", e); }
        }

        private static string TeamLine(int team, int ships)
        {
            // ToHtmlStringRGB gives six hex digits with no '#', so pure red becomes FF0000 and the
            // tag reads <color=#FF0000>.
            string hex = ColorUtility.ToHtmlStringRGB(FleetApi.TeamColor(team));
            return "<color=#" + hex + ">" + PvpTeams.TeamName(team) + "</color>  "
                + string.Join(", ", FleetSlots.SlotsOfTeam(team, ships).Select(ShipType).ToArray());
        }

        private static string ShipType(int slot)
        {
            var forced = HubFleet.ForcedType(slot);
            // The host-forced type wins; otherwise the type comes from the slot's current loadout.
            if (forced.IsNull) forced = HubFleet.TypeOf(HubFleet.ShipDef(slot));
            return FleetSlots.TypeName(forced, "SHIP TYPE");
        }

        private static string Slot(string name, string ship)
        {
            return "<color=#C9B27A>" + name + "</color>  " + ship;
        }

        // The ship's and loadout's header texts, upper-cased; otherwise the loadout's description or the fallback.
        private static string FlowName(ShipLoadoutDataDef def, string fallback)
        {
            // The header form needs both header texts. Upper-casing covers the <b> tags as well as
            // the words.
            if (def != null && def.ShipContextInfo != null && def.ContextInfo != null)
                return ("<b>" + def.ShipContextInfo.HeaderText + "</b>: "
                    + def.ContextInfo.HeaderText).ToUpperInvariant();
            // Without a loadout def the slot's chosen name is used instead; if neither gives any
            // text, a dash is shown.
            string named = def != null ? HubFleet.DescribeLoadout(def) : fallback;
            if (!string.IsNullOrEmpty(named)) return named.ToUpperInvariant();
            return "-";
        }

        // The panel is added once per terminal root.
        private static void EnsureBar()
        {
            // The column is rebuilt only when none exists or it hangs under a different root than
            // the current one.
            if (_root == null || (_bar != null && _bar.parent == _root)) return;
            // The column and its row container ignore the pointer themselves, so empty areas pass
            // clicks to the terminal beneath while the buttons and rows still catch them.
            _bar = new VisualElement { name = "FleetShipBar", pickingMode = PickingMode.Ignore };
            _bar.style.position = Position.Absolute;
            _bar.style.top = 50;
            _bar.style.right = 14;
            _bar.style.width = BarWidth;
            _bar.style.flexDirection = FlexDirection.Column;
            _bar.style.alignItems = Align.Stretch;
            _bar.Add(Ui.GameLabel("FLEET", "ui-text-size__large", "ui-text-color__white", "loadout-panel-header", "ui-text-dropshadow"));
            _bar.Add(Ui.GameDivider());
            _countButton = SmallButton(ToggleShips);
            Ui.Margin(_countButton, 8f, 0f, 0f, 0f);
            _bar.Add(_countButton);
            var rows = new VisualElement { pickingMode = PickingMode.Ignore };
            rows.style.marginTop = 6;
            rows.style.backgroundColor = new Color(0f, 0f, 0f, 0.45f);
            // The old rows are dropped with the old bar, so Rows only ever holds the six rows of
            // the current column.
            Rows.Clear();
            for (int i = 0; i < 6; i++)
            {
                // The click reads Rows[place].Slot when the click happens, not now, because
                // Refresh reassigns each row's slot whenever team grouping changes the order.
                int place = i;
                var row = MakeShipRow(() => EditShip(Rows[place].Slot));
                row.Slot = i;
                Rows.Add(row);
                rows.Add(row.Root);
            }

            _bar.Add(rows);
            _crewsButton = SmallButton(OpenLobby);
            _crewsButton.text = "CREWS";
            Ui.Margin(_crewsButton, 6f, 0f, 0f, 0f);
            _bar.Add(_crewsButton);
            _hint = Ui.GameLabel("", "ui-text-color__white");
            _hint.style.fontSize = 16;
            _hint.style.whiteSpace = WhiteSpace.Normal;
            _hint.style.marginTop = 6;
            _hint.style.backgroundColor = new Color(Ui.GameDarkGrey.r, Ui.GameDarkGrey.g, Ui.GameDarkGrey.b, 0.9f);
            Ui.Padding(_hint, 5f, 8f);
            _bar.Add(_hint);
            var divider = Ui.GameDivider();
            divider.style.marginTop = 6;
            _bar.Add(divider);
            _root.Add(_bar);
            // Brought to the front so the terminal's own elements do not cover the column.
            _bar.BringToFront();

            Ui.Announce(_bar);
        }

        private static Button SmallButton(Action onClick)
        {
            var button = Ui.GameButton("", onClick, "metem-button-size__small");
            button.style.paddingLeft = 8;
            button.style.paddingRight = 8;
            button.style.fontSize = 18;
            return button;
        }

        // A ship row is built from the terminal's own list entry, with its lock icon hidden; if that entry can't be
        // used, the same shape is rebuilt from a marker and a label.
        private static ShipRow MakeShipRow(Action onClick)
        {
            var row = new ShipRow();
            try
            {
                var prefab = _terminal != null ? _terminal.ListEntryPrefab : null;
                // Rows reuse the terminal's list-entry template so they look like the game's own
                // list.
                if (prefab != null) row.Root = prefab.Instantiate();
            }
            catch (Exception e)
            {
                Log.Failure("Building a FLEET row from the terminal's own list row", e);
                row.Root = null;
            }

            if (row.Root != null)
            {
                // Title and Marker are found by element name in the template; a template without a
                // Title label falls back to the hand-built row below.
                row.Title = row.Root.Q<Label>("Title");
                row.Marker = row.Root.Q("RarityMarker");
                var lock_ = row.Root.Q("LockIcon");
                if (lock_ != null) lock_.style.display = DisplayStyle.None;
            }

            // The fallback row has the same parts: a marker strip stretched to the row's height
            // and a label beside it.
            if (row.Root == null || row.Title == null)
            {
                row.Root = new VisualElement();
                var box = new VisualElement { pickingMode = PickingMode.Ignore };
                box.style.flexDirection = FlexDirection.Row;
                box.style.alignItems = Align.Center;
                box.style.paddingTop = 6;
                box.style.paddingBottom = 6;
                row.Marker = new VisualElement { pickingMode = PickingMode.Ignore };
                row.Marker.style.width = 10;
                row.Marker.style.alignSelf = Align.Stretch;
                row.Marker.style.marginRight = 10;
                row.Title = Ui.GameLabel("", "ui-text-size__mediumPlus");
                box.Add(row.Marker);
                box.Add(row.Title);
                row.Root.Add(box);
            }

            // These game classes give the rows the list's hover, click sound and styling.
            row.Root.AddToClassList("metem-list-entry");
            row.Root.AddToClassList("audio-hover__list");
            row.Root.AddToClassList("audio-click__list");
            row.Title.style.fontSize = 18;
            row.Title.style.whiteSpace = WhiteSpace.Normal;
            row.Title.style.flexShrink = 1;
            // Rich text is needed for the size tag that SetRow writes.
            row.Title.enableRichText = true;
            Ui.Click(row.Root, onClick);
            return row;
        }

        private static void SetRow(ShipRow row, string label, string ship, string loadout, bool selected, Color? team, bool compact)
        {
            row.Title.style.fontSize = compact ? 16 : 18;
            // Two lines: the slot label and ship name at 80% size, then the loadout. With no ship
            // name the colon is left out.
            row.Title.text = "<size=80%>" + label
                + (string.IsNullOrEmpty(ship) ? "" : ": " + ship) + "</size>\n" + loadout;
            // Uses the list's own selected-item class, so the edited ship is highlighted as a
            // selected list entry.
            row.Root.EnableInClassList("unity-collection-view__item--selected", selected);
            if (row.Marker != null)
                row.Marker.style.backgroundColor = team.HasValue ? new StyleColor(team.Value) : new StyleColor(StyleKeyword.Null);
        }

        // In teams the rows are grouped by team; otherwise they keep their order.
        private static List<int> RowOrder(int ships, bool teams)
        {
            if (!teams) return Enumerable.Range(0, ships).ToList();
            // Team 0's slots come first, then team 1's, each in the order SlotsOfTeam returns.
            return FleetSlots.SlotsOfTeam(0, ships).Concat(FleetSlots.SlotsOfTeam(1, ships)).ToList();
        }

        private static void Refresh()
        {
            if (_bar == null) return;
            try
            {
                bool available = Available;
                // When unavailable the column is hidden, the tint is removed and the edit returns
                // to SHIP 1, so later picks go back to the game.
                _bar.style.display = available ? DisplayStyle.Flex : DisplayStyle.None;
                if (!available)
                {
                    ShowTint(Color.clear);
                    if (EditingOther) CustomizerLink.SetTerminalShip(1);
                    _editingSlot = 0;
                    return;
                }

                int ships = HubFleet.PlannedShips;
                bool teams = FleetApi.IsTeamMatch;
                bool host = PhotonNetwork.IsMasterClient;
                bool saved = HubFleet.SavedRunChosen;
                // When the ship count drops below the slot under edit, the edit returns to SHIP 1.
                // EditShip calls Refresh itself, and this pass then goes on with slot 0.
                if (_editingSlot >= ships) EditShip(0);

                _countButton.text = teams ? "TEAMS & RULES" : "SHIPS: " + ships;
                // In a team match everyone can open the lobby screen; otherwise only the host can
                // change the count, and not for a saved run.
                _countButton.SetEnabled(teams || (host && !saved));
                _crewsButton.style.display = !teams && ships > 1 ? DisplayStyle.Flex : DisplayStyle.None;

                // More than three ships shrink the rows' text.
                var order = RowOrder(ships, teams);
                bool compact = ships > 3;
                for (int i = 0; i < Rows.Count; i++)
                {
                    var row = Rows[i];
                    // Row i shows the i-th slot of the order; rows past the planned count are
                    // hidden and their slots are not changed.
                    bool used = i < order.Count;
                    row.Root.style.display = used ? DisplayStyle.Flex : DisplayStyle.None;
                    if (!used) continue;
                    int slot = order[i];
                    row.Slot = slot;
                    string name, loadout;
                    // A slot that copies SHIP 1 takes its ship name from SHIP 1's loadout and
                    // shows AS SHIP 1 as its loadout.
                    if (slot > 0 && HubFleet.CopiesShip1(slot))
                    {
                        SplitName(HubFleet.ShipADef, null, out name, out loadout);
                        loadout = "AS SHIP 1";
                    }
                    else SplitName(HubFleet.ShipDef(slot), HubFleet.ChosenName(slot), out name, out loadout);
                    // A forced type replaces the ship name, for example a forced type shows as its
                    // type name followed by ONLY.
                    if (!HubFleet.ForcedType(slot).IsNull)
                        name = FleetSlots.TypeName(HubFleet.ForcedType(slot), "SHIP TYPE") + " ONLY";
                    SetRow(row, HubFleet.ShipLabel(slot), name, loadout,
                        slot == _editingSlot, teams ? (Color?)FleetApi.ShipColor(slot + 1) : null, compact);
                }

                // -1 stands for no local player, and FleetApi's checks then work with that value.
                int local = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
                string label = HubFleet.ShipLabel(_editingSlot);
                if (teams)
                {
                    string zone = PvpTeams.TeamName(FleetSlots.TeamOf(_editingSlot, true));
                    int team = FleetApi.TeamOf(local);
                    // The message for a player not yet on a team depends on whether the team lobby
                    // is locked.
                    string full = PvpTeams.Locked
                        ? "Every crew is full: you wait for a free place."
                        : "Pick a ship on the lobby screen (TEAMS & RULES) to set up your team's ships.";
                    _hint.text = FleetApi.CanEditShip(local, _editingSlot + 1)
                        ? label + ": pick its loadout, then SELECT."
                        : team < 0 ? full : label + ": only " + zone + " players can change it.";
                }
                else if (saved)
                    _hint.text = "Saved runs have one ship.";
                else if (ships < 2)
                    _hint.text = "One ship, up to " + 8 + " players. "
                        + (host ? "SHIPS adds a second or third ship." : "The host can add a second or third ship.");
                else
                    _hint.text = "Setting up " + label + ": pick a ship and loadout, then SELECT."
                        + " CREWS: who flies which ship.";
                var forced = HubFleet.ForcedType(_editingSlot);
                if (!forced.IsNull) _hint.text += " It must be a " + FleetSlots.TypeName(forced, "SHIP TYPE") + ".";
                // This extra note about CUSTOM appears from the second ship on, as the refusal does,
                // and only when the customizer link reports that it is installed.
                if (_editingSlot > 0 && CustomizerLink.Installed && !CustomizerLink.CanCustomize(_editingSlot + 1))
                    _hint.text += " CUSTOM here needs Ship Customizer 0.9.0.";

                // In teams the terminal is tinted with the edited ship's team colour; a clear
                // colour hides the tint.
                ShowTint(teams ? FleetApi.ShipColor(_editingSlot + 1) : Color.clear);
                if (EditingOther) MarkOther();
            }
            catch (Exception e) { Log.Failure("Updating the FLEET section", e); }
        }

        // Loadout names run "Ship - Loadout": the row shows the ship and the loadout apart.
        private static void SplitName(ShipLoadoutDataDef def, string fallback, out string ship, out string loadout)
        {
            string named = def != null ? HubFleet.DescribeLoadout(def) : fallback;
            // With no text at all the ship part stays empty and the loadout shows a dash.
            if (string.IsNullOrEmpty(named)) { ship = null; loadout = "-"; return; }
            // The replacement is case-sensitive and runs before upper-casing. For example, METEM
            // ALPHA - BETA becomes ALPHA - BETA, the cut falls at 5, the ship is ALPHA and the
            // loadout is BETA.
            named = named.Replace("METEM ", "").ToUpperInvariant();
            int cut = named.IndexOf(" - ", StringComparison.Ordinal);
            // A separator at index 0 or none at all leaves the ship part empty and the whole name
            // as the loadout.
            ship = cut > 0 ? named.Substring(0, cut) : null;
            loadout = cut > 0 ? named.Substring(cut + 3) : named;
        }

        private static void ShowTint(Color colour)
        {
            if (_root == null) return;
            // A fully transparent colour hides the tint and builds nothing.
            if (colour.a <= 0f)
            {
                if (_tint != null) _tint.style.display = DisplayStyle.None;
                return;
            }
            // Over the terminal panel only, when there is one.
            var host = _root.Q("Terminal") ?? _root;
            // The tint is made again when the host element changes, for example after a new
            // terminal root.
            if (_tint == null || _tint.parent != host)
            {
                _tint = new VisualElement { name = "FleetTeamTint", pickingMode = PickingMode.Ignore };
                _tint.style.position = Position.Absolute;
                _tint.style.left = 0;
                _tint.style.right = 0;
                _tint.style.top = 0;
                _tint.style.bottom = 0;
                // Inserted as the first child so it draws behind the host's other content.
                host.Insert(0, _tint);
            }
            // Only the hue is used; the opacity is always fixed at 0.14.
            _tint.style.backgroundColor = new Color(colour.r, colour.g, colour.b, 0.14f);
            _tint.style.display = DisplayStyle.Flex;
        }

        // In a team match the button leads to the lobby screen; otherwise the host cycles one to three ships.
        private static void ToggleShips()
        {
            if (FleetApi.IsTeamMatch)
            {
                // Non-hosts, and anyone while teams are being picked, only open the lobby screen
                // on their own client; the host otherwise restarts team picking.
                if (PvpTeams.PickingTeams || !PhotonNetwork.IsMasterClient)
                {
                    PvpTeamScreen.ShowLocally();
                    return;
                }
                PvpTeams.Reset(false);
                return;
            }

            if (!PhotonNetwork.IsMasterClient || HubFleet.SavedRunChosen) return;
            // Team mode counts as one ship, so leaving it starts at two ships.
            int current = HubFleet.PlannedMode == FleetMode.PvP ? 1 : HubFleet.PlannedShips;
            // The host cycles 1 to 2 to 3 and back to 1. In a pilgrimage the minimum is two, so
            // from 3 it goes to 2.
            int next = current >= 3 ? 1 : current + 1;
            if (next < 2 && HubFleet.Variant == HubVariant.FleetPilgrimage) next = 2;
            HubFleet.RequestShipCount(next);
        }

        private static void OpenLobby()
        {
            // The same rule as the team branch of ToggleShips: non-hosts, or anyone while teams
            // are being picked, see the screen locally, and the host otherwise restarts team
            // picking.
            if (PvpTeams.PickingTeams || !PhotonNetwork.IsMasterClient) { PvpTeamScreen.ShowLocally(); return; }
            PvpTeams.Reset(false);
        }

        private static void EditShip(int slot)
        {
            // Out-of-range slots fall back to SHIP 1. Math.Max keeps slot 0 valid even when no
            // ships are planned.
            if (slot < 0 || slot >= Math.Max(1, HubFleet.PlannedShips)) slot = 0;
            _editingSlot = slot;
            // The customizer link is given the 1-based ship number before the loadout is shown.
            CustomizerLink.SetTerminalShip(slot + 1);
            ShowLoadout(HubFleet.ShipDef(slot));
            Refresh();
        }

        // Puts the terminal's own module panel on the ship's loadout: selects it in the list and displays it.
        private static void ShowLoadout(ShipLoadoutDataDef def)
        {
            // Nothing happens without a tracked terminal or a loadout for the slot.
            if (_terminal == null || def == null) return;
            try
            {
                var list = LoadoutListField != null ? LoadoutListField.GetValue(_terminal) as ShipLoadoutList : null;
                // Opens the ship's entry in the list when its loadout isn't listed yet.
                if (list != null && !list.ContainsLoadout(def))
                    list.OnShipEntryClicked(def.ShipGuid);
                // Checked again because opening the ship entry is what adds its loadouts to the
                // list; if they are still missing, only the module panel is updated.
                if (list != null && list.ContainsLoadout(def))
                {
                    list.ShipListSelected(def.ShipGuid);
                    list.LoadoutPicked(def);
                    list.Select(def);
                }
                // Display is the patched method, so DisplayPostfix runs again here and refreshes
                // the column; it is not a first display.
                if (DisplayMethod != null) DisplayMethod.Invoke(_terminal, new object[] { def });
            }
            catch (Exception e) { Log.Failure("Showing a ship's loadout on the terminal", e); }
        }

        // Redraws the module layout's selection mark around the loadout in use.
        private static void MarkChoice()
        {
            if (_terminal == null) return;
            try
            {
                // Reads the module layout the terminal currently shows; without a shown loadout
                // there is nothing to mark.
                var layout = DisplayField != null ? DisplayField.GetValue(_terminal) as ModuleLayout : null;
                if (layout == null || layout.CurrentLoadout == null) return;
                if (EditingOther)
                {
                    var chosen = HubFleet.ChosenLoadout(_editingSlot);
                    // A fleet ship with no chosen loadout yet shows no mark at all.
                    if (chosen.IsNull) { layout.Selected(false); return; }
                    MarkOther();
                    return;
                }
                var selected = HubShipManager.Instance != null ? HubShipManager.Instance.CurrentShipSelected : null;
                // For SHIP 1 the mark follows the game's own selected ship, compared by asset GUID
                // with the loadout on show.
                layout.Selected(selected != null && selected.AssetGuid == layout.CurrentLoadout.AssetGuid);
            }
            catch (Exception e) { Log.Failure("Marking the chosen loadout", e); }
        }

        // Marks the loadout chosen for the ship under edit in the list and on the module layout.
        private static void MarkOther()
        {
            if (_terminal == null || !EditingOther) return;
            var chosen = HubFleet.ChosenLoadout(_editingSlot);
            // Without a choice for this slot the game's marks are left as they are.
            if (chosen.IsNull) return;
            try
            {
                var def = HubFleet.LoadoutDef(chosen);
                var list = LoadoutListField != null ? LoadoutListField.GetValue(_terminal) as ShipLoadoutList : null;
                var layout = DisplayField != null ? DisplayField.GetValue(_terminal) as ModuleLayout : null;
                // Highlights the chosen loadout in the terminal's list even when another loadout
                // is on the module panel.
                if (list != null && def != null) list.LoadoutPicked(def);
                if (layout != null)
                    layout.Selected(def != null && layout.CurrentLoadout != null && layout.CurrentLoadout.AssetGuid == def.AssetGuid);
            }
            catch (Exception e) { Log.Failure("Marking a ship's loadout", e); }
        }

        /// <summary>
        /// One row of the column. Slot is the zero-based fleet slot the row shows right now, set by
        /// EnsureBar and reassigned by Refresh, and Marker may be null when the template has no
        /// marker element.
        /// </summary>
        private sealed class ShipRow
        {
            public int Slot;
            public VisualElement Root;
            public VisualElement Marker;
            public Label Title;
        }
    }
}
