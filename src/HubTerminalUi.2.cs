/*
 * Lets the hub's ship loadout terminal and mission panel set up a fleet of up to six ships from
 * one screen. When the game displays its terminal, a FLEET bar of ship rows is built on it.
 * Loadout picks for any ship but the first are turned into HubFleet requests, and the game's
 * selection marks are kept pointing at the ship being edited. All state is static and follows one
 * terminal at a time: _editingSlot names the ship on screen, and Refresh redraws the rows, hint
 * and tint whenever HubFleet or the team setup changes. Two further patches on the hub's flow
 * display overwrite its ship and quest labels with a per-ship summary, keeping the game's own text
 * to restore when the fleet is back to one ship.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UIElements;
using ResourceAssets;
using UI.ShipLoadoutTerminal;

namespace VoidCrewFleet
{
    // The hub loadout terminal learns about the fleet.
    //
    // A bar of FLEET: one row for each ship. Picking a row shows that ship's loadout, and the
    // game's own list, slot picker and 3D model are reused for the ship being edited.
    internal static class HubTerminalUi
    {
        /// <summary>
        /// Shared by every GamePatch attribute here and checked through Patcher.IsReady, so all of
        /// this class's patches count as the one feature.
        /// </summary>
        public const string Feature = "Two-ship loadout terminal";

        // 0 = the first ship, otherwise the extra ship's 0-based index.
        private static int _editingSlot;

        /// <summary>
        /// The terminal the bar belongs to. Each Display compares its instance against it to spot a
        /// new terminal, and OnDestroy uses it to ignore the destruction of any other instance.
        /// </summary>
        private static UI.ShipLoadoutTerminal.ShipLoadoutTerminal _terminal;
        /// <summary>
        /// The terminal's root element, taken from the game's root field; the bar, the tint and
        /// every scheduled callback hang off it, and each of them is skipped while it is null.
        /// </summary>
        private static VisualElement _root;
        private static VisualElement _bar;
        private static Button _countButton;
        private static Button _crewsButton;
        private static Label _hint;
        private static VisualElement _tint;
        /// <summary>
        /// Makes sure Refresh is added to HubFleet.Changed and FleetApi.TeamsChanged only once
        /// across repeated Display calls; it is only ever set to true, so Refresh relies on its own
        /// _bar null check between terminals.
        /// </summary>
        private static bool _subscribed;

        // The two labels the game writes, for the hub's mission select panel.
        private static Label _flowQuestLabel;
        private static Label _flowShipLabel;
        /// <summary>
        /// The text the game last wrote to each label, kept so RefreshFlow can put it back when the
        /// fleet has one ship or no banner applies.
        /// </summary>
        private static string _gameQuestText;
        private static string _gameShipText;
        /// <summary>
        /// Ensures RefreshFlow is subscribed to HubFleet.Changed only once, whichever flow label is
        /// captured first.
        /// </summary>
        private static bool _flowSubscribed;

        /// <summary>
        /// Reflection handles to the terminal's list, model display and Display method; every use
        /// checks the handle for null and skips that step when it is missing.
        /// </summary>
        private static readonly FieldInfo LoadoutListField =
            GameMember.Field(typeof(ShipLoadoutTerminal), "loadoutList");
        private static readonly FieldInfo DisplayField =
            GameMember.Field(typeof(ShipLoadoutTerminal), "display");
        private static readonly MethodInfo DisplayMethod =
            GameMember.Method(typeof(ShipLoadoutTerminal), "Display");

        /// <summary>
        /// Always six rows once EnsureBar has run, one per possible ship; Refresh rewrites each
        /// row's Slot from RowOrder, so in a team match a row's place in this list need not equal
        /// its ship slot.
        /// </summary>
        private static readonly List<ShipRow> Rows = new List<ShipRow>();

        /// <summary>
        /// Width of the bar in pixels; it is pinned to the root's top-right corner.
        /// </summary>
        private const float BarWidth = 196f;

        /// <summary>
        /// One bar row: its root element, title label and team marker, plus the ship slot a click
        /// on the row edits.
        /// </summary>
        private sealed class ShipRow
        {
            public int Slot;
            public VisualElement Root;
            public VisualElement Marker;
            public Label Title;
        }

        // --- availability ---

        private static bool Available =>
            HubFleet.HostHasFleet && Patcher.IsReady(Feature);

        /// <summary>
        /// Slot 0 is the game's own ship and the game handles it; any higher slot is an extra ship
        /// whose choices go through HubFleet instead.
        /// </summary>
        private static bool EditingOther => _editingSlot > 0;

        // --- the terminal itself, built once when it displays ---

        [GamePatch(Feature, "UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "Display", PatchKind.Postfix)]
        private static void DisplayPostfix(ShipLoadoutTerminal __instance, VisualElement ___root)
        {
            // A different instance from the last Display counts as a fresh terminal. The root is
            // only replaced when the game passes one, so a call without it keeps the earlier root.
            try
            {
                bool fresh = __instance != _terminal;
                _terminal = __instance;
                if (___root != null)
                {
                    _root = ___root;
                }

                if (!_subscribed)
                {
                    // Refresh is subscribed once here and then runs on every fleet or team change,
                    // whether or not a bar exists at the time.
                    HubFleet.Changed += Refresh;
                    FleetApi.TeamsChanged += Refresh;
                    _subscribed = true;
                }

                // EnsureBar only builds when the bar is missing or no longer attached to this
                // root, so calling it on every Display is cheap; Refresh then brings the rows up
                // to date.
                EnsureBar();
                Refresh();

                // Open a fresh terminal on the local player's own ship. Only the first display:
                // member edits can fire after that.
                if (fresh && _root != null && Available)
                {
                    // CrewSlot gives the ship the local player crews. Only an extra ship that is
                    // still in the plan causes a switch, since the game already opens on slot 0.
                    // The 50 ms delay moves EditShip, and its own Display call, out of this
                    // postfix.
                    int own = FleetShips.CrewSlot(FleetShips.LocalActor);
                    if (own > 0 && own < HubFleet.PlannedShips)
                    {
                        _root.schedule.Execute(() => EditShip(own)).ExecuteLater(50);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so a failing bar never stops the game's terminal
                // from showing.
                Log.Failure("Adding the FLEET section to the loadout terminal", ex);
            }
        }

        // Picking a loadout for the ship being edited.
        [GamePatch(Feature, "UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "OnShipChosen", PatchKind.Prefix)]
        private static bool ShipChosenPrefix(ShipLoadoutDataDef shipDef)
        {
            // Returning true lets the game's OnShipChosen run and false skips it; with no fleet,
            // or a null def, the game behaves as usual.
            if (!Available || shipDef == null)
            {
                return true;
            }

            // Kept within the six slots the bar can show; slot + 1 is the 1-based ship number that
            // FleetApi and CustomizerLink take.
            int slot = Mathf.Clamp(_editingSlot, 0, 5);

            // In a team match only a ship's own team can change it.
            string refusal = null;
            // The checks run in order and the first refusal wins: team ownership, a host-forced
            // type, customizer support, then whether HubFleet knows the loadout. A local player
            // whose TeamOf is below 0 gets the "Pick a ship first" message rather than a team
            // name.
            if (FleetApi.IsTeamMatch && PhotonNetwork.LocalPlayer != null &&
                !FleetApi.CanEditShip(PhotonNetwork.LocalPlayer.ActorNumber, slot + 1))
            {
                string theirs = PvpTeams.TeamName(FleetSlots.TeamOf(slot, true));
                refusal = FleetApi.TeamOf(PhotonNetwork.LocalPlayer.ActorNumber) < 0
                    ? "Pick a ship first: only a ship's own team can change its loadout."
                    : "Only " + theirs + " players can change " + HubFleet.ShipLabel(slot) + ".";
            }

            // A null forced type allows any ship; otherwise the picked def's type must equal it
            // exactly.
            GUIDUnion forced = HubFleet.ForcedType(slot);
            if (refusal == null && !forced.IsNull && HubFleet.TypeOf(shipDef) != forced)
            {
                refusal = HubFleet.ShipLabel(slot) + " must be a " + FleetSlots.TypeName(forced) + " (the host's choice).";
            }

            // Applies only to extra ships picking a custom asset; the first ship is left to the
            // game and its customizer.
            if (refusal == null && slot > 0 && CustomizerLink.IsCustom(shipDef.AssetGuid) && !CustomizerLink.CanCustomize(slot + 1))
            {
                refusal = "CUSTOM on " + HubFleet.ShipLabel(slot) + " needs Ship Customizer 0.9.0 or later.";
            }

            // An extra ship can only take a loadout the fleet knows.
            if (refusal == null && slot > 0 && HubFleet.LoadoutDef(shipDef.AssetGuid) == null)
            {
                refusal = HubFleet.ShipLabel(slot) + " can't use that loadout.";
            }

            // A refused pick is shown as a notice and the game's handler is skipped; 300 ms later
            // MarkChoice redraws the selected mark, so the display reflects the ship's real choice
            // rather than the refused one.
            if (refusal != null)
            {
                Notice.Show(refusal);
                if (_root != null)
                {
                    _root.schedule.Execute(MarkChoice).ExecuteLater(300);
                }
                return false;
            }

            if (slot == 0)
            {
                // The first ship: the game acts on it as always.
                return true;
            }

            // For an extra ship the pick becomes a HubFleet request and the game's handler is
            // skipped, so the game's own ship keeps its loadout. The mark is redrawn later, as
            // after a refusal.
            HubFleet.RequestLoadout(slot, shipDef.AssetGuid);
            if (_root != null)
            {
                _root.schedule.Execute(MarkChoice).ExecuteLater(300);
            }
            return false;
        }

        [GamePatch(Feature, "UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "ShowSelection", PatchKind.Postfix)]
        private static void ShowSelectionPostfix()
        {
            // The game's own selection logic marks the first ship's loadout; while an extra ship
            // is edited, MarkOther overwrites that with the edited ship's choice.
            if (EditingOther && Available)
            {
                MarkOther();
            }
        }

        /// <summary>
        /// Orders this postfix before the other mod's postfix on ModuleLayout.Show, so that mod
        /// sees this mark when it runs.
        /// </summary>
        [HarmonyBefore("com.dalvevel.voidcrew.shipcustomizer")]
        [GamePatch(Feature, "UI.ShipLoadoutTerminal.ModuleLayout", "Show", PatchKind.Postfix)]
        private static void LayoutShowPostfix(ModuleLayout __instance, ShipLoadoutDataDef data)
        {
            try
            {
                // Only while an extra ship is edited: the layout counts as selected when its asset
                // GUID equals that ship's chosen loadout, and a ship with nothing chosen yet marks
                // nothing.
                if (!EditingOther || !Available || data == null)
                {
                    return;
                }
                GUIDUnion chosen = HubFleet.ChosenLoadout(_editingSlot);
                __instance.Selected(!chosen.IsNull && data.AssetGuid == chosen);
            }
            catch (Exception ex)
            {
                Log.Failure("Marking a ship's loadout", ex);
            }
        }

        [GamePatch(Feature, "UI.ShipLoadoutTerminal.ShipLoadoutTerminal", "OnDestroy", PatchKind.Prefix)]
        private static void TerminalDestroyPrefix(ShipLoadoutTerminal __instance)
        {
            // A destroy from any other terminal instance is ignored. If an extra ship's model was
            // shown, the customizer is switched back to ship 1 before the state is cleared, so the
            // next terminal opens on the first ship.
            if (__instance != _terminal)
            {
                return;
            }
            if (EditingOther)
            {
                CustomizerLink.SetTerminalShip(1);
            }
            _terminal = null;
            _root = null;
            _bar = null;
            _tint = null;
            // The rows go with the bar, so EnsureBar builds new ones from the next terminal's own
            // row asset.
            Rows.Clear();
            _editingSlot = 0;
        }

        [GamePatch(Feature, "HUBFlowDisplay", "ShipSelected", PatchKind.Postfix)]
        private static void FlowShipPostfix(Label ___selectedShipLabel)
        {
            // Keeps the label and the text the game has just written to it, so RefreshFlow can
            // replace that text and later restore it; the quest postfix below does the same.
            _flowShipLabel = ___selectedShipLabel;
            _gameShipText = ___selectedShipLabel != null ? ___selectedShipLabel.text : null;
            WatchFleet();
            RefreshFlow();
        }

        [GamePatch(Feature, "HUBFlowDisplay", "QuestSelected", PatchKind.Postfix)]
        private static void FlowQuestPostfix(Label ___selectedQuestLabel)
        {
            _flowQuestLabel = ___selectedQuestLabel;
            _gameQuestText = ___selectedQuestLabel != null ? ___selectedQuestLabel.text : null;
            WatchFleet();
            RefreshFlow();
        }

        private static void WatchFleet()
        {
            if (_flowSubscribed)
            {
                return;
            }
            // Lets fleet changes redraw the mission panel between the game's own updates to it.
            HubFleet.Changed += RefreshFlow;
            _flowSubscribed = true;
        }

        // Re-applied after the game redraws the panel, so we overwrite rather than guess at timing.
        private static void RefreshFlow()
        {
            try
            {
                // A planned count of 1 when the fleet is unavailable makes the branch below
                // restore the game's text. Each label is written only while it is attached to a
                // panel and after the game has supplied its text.
                int planned = Available ? HubFleet.PlannedShips : 1;
                bool teams = HubFleet.Variant == HubVariant.FleetBattle;

                if (_flowShipLabel != null && _flowShipLabel.panel != null && _gameShipText != null)
                {
                    if (planned < 2)
                    {
                        _flowShipLabel.text = _gameShipText;
                    }
                    else if (teams)
                    {
                        // In a battle each team's ships are all together, under the team's name.
                        _flowShipLabel.text = TeamLine(0, planned) + "\n" + TeamLine(1, planned);
                    }
                    else
                    {
                        // Ship 1 keeps the game's own text. Each extra ship shows either "SAME AS
                        // SHIP 1" or its def's names, so a plan of three ships gives three lines:
                        // SHIP 1, SHIP 2 and SHIP 3.
                        List<string> lines = new List<string> { Slot("SHIP 1", _gameShipText) };
                        for (int slot = 1; slot < planned; slot++)
                        {
                            lines.Add(Slot("SHIP " + (slot + 1),
                                HubFleet.CopiesShip1(slot) ? "SAME AS SHIP 1" : FlowName(HubFleet.ShipDef(slot), HubFleet.ChosenName(slot))));
                        }
                        _flowShipLabel.text = string.Join("\n", lines.ToArray());
                    }
                }

                if (_flowQuestLabel != null && _flowQuestLabel.panel != null && _gameQuestText != null)
                {
                    // Only the two fleet variants replace the quest text with a bold banner; any
                    // other variant, or no fleet, puts the game's quest text back.
                    string banner = !Available ? null
                        : HubFleet.Variant == HubVariant.FleetPilgrimage ? "FLEET PILGRIMAGE"
                        : HubFleet.Variant == HubVariant.FleetBattle ? "FLEET BATTLE (PVP)"
                        : null;
                    _flowQuestLabel.text = banner != null ? "<b>" + banner + "</b>" : _gameQuestText;
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Showing the fleet on the hub's mission panel", ex);
            }
        }

        // The team's name in its own colour, then the types of its ships.
        private static string TeamLine(int team, int ships)
        {
            // ToHtmlStringRGB gives six hex digits without a '#', so the tag adds it; the team's
            // ship types follow its coloured name, joined with commas.
            string colour = ColorUtility.ToHtmlStringRGB(FleetApi.TeamColor(team));
            string names = string.Join(", ", FleetSlots.SlotsOfTeam(team, ships).Select(slot => ShipType(slot)).ToArray());
            return "<color=#" + colour + ">" + PvpTeams.TeamName(team) + "</color>  " + names;
        }

        private static string ShipType(int slot)
        {
            // The host's forced type wins; otherwise the type is read from the ship's current def.
            GUIDUnion forced = HubFleet.ForcedType(slot);
            if (forced.IsNull)
            {
                forced = HubFleet.TypeOf(HubFleet.ShipDef(slot));
            }
            return FleetSlots.TypeName(forced);
        }

        private static string Slot(string name, string ship)
        {
            return "<color=#C9B27A>" + name + "</color>  " + ship;
        }

        private static string FlowName(ShipLoadoutDataDef def, string fallback)
        {
            // Uses the ship and loadout headers when the def has both context infos. Otherwise it
            // uses HubFleet's description of the def, or the fallback name when there is no def,
            // and "-" when that is empty.
            if (def != null && def.ShipContextInfo != null && def.ContextInfo != null)
            {
                return ("<b>" + def.ShipContextInfo.HeaderText + "</b>: " + def.ContextInfo.HeaderText).ToUpperInvariant();
            }
            string text = def != null ? HubFleet.DescribeLoadout(def) : fallback;
            return string.IsNullOrEmpty(text) ? "-" : text.ToUpperInvariant();
        }

        // --- the bar ---

        private static void EnsureBar()
        {
            // Nothing to build when the bar already exists and is still a child of this root; a
            // new root, or a bar that has been detached, gets a fresh bar.
            if (_root == null || (_bar != null && _bar.parent == _root))
            {
                return;
            }

            // Absolute positioning overlays the bar without moving the game's layout, and
            // PickingMode.Ignore on the containers lets clicks in their gaps reach the terminal
            // underneath.
            _bar = new VisualElement { name = "FleetShipBar", pickingMode = PickingMode.Ignore };
            _bar.style.position = Position.Absolute;
            _bar.style.top = 50f;
            _bar.style.right = 14f;
            _bar.style.width = BarWidth;
            _bar.style.flexDirection = FlexDirection.Column;
            _bar.style.alignItems = Align.Stretch;

            _bar.Add(Ui.GameLabel("FLEET", new[] { "ui-text-size__large", "ui-text-color__white", "loadout-panel-header", "ui-text-dropshadow" }));
            _bar.Add(Ui.GameDivider());

            _countButton = SmallButton(ToggleShips);
            Ui.Margin(_countButton, 8f, 0f, 0f, 0f);
            _bar.Add(_countButton);

            // One row per ship, each a copy of the game's own list row where it can be had.
            var list = new VisualElement { pickingMode = PickingMode.Ignore };
            list.style.marginTop = 6f;
            list.style.backgroundColor = new Color(0f, 0f, 0f, 0.45f);

            // Six rows are always built and Refresh hides the unused ones. The click reads
            // Rows[place].Slot when it happens, not slot, because Refresh reassigns slots; place
            // is copied on each pass because a for-loop variable would be shared by every closure.
            Rows.Clear();
            for (int slot = 0; slot < 6; slot++)
            {
                int place = slot;
                ShipRow row = MakeShipRow(() => EditShip(Rows[place].Slot));
                row.Slot = slot;
                Rows.Add(row);
                list.Add(row.Root);
            }
            _bar.Add(list);

            _crewsButton = SmallButton(OpenLobby);
            _crewsButton.text = "CREWS";
            Ui.Margin(_crewsButton, 6f, 0f, 0f, 0f);
            _bar.Add(_crewsButton);

            _hint = Ui.GameLabel("", new[] { "ui-text-color__white" });
            _hint.style.fontSize = 16f;
            _hint.style.whiteSpace = WhiteSpace.Normal;
            _hint.style.marginTop = 6f;
            _hint.style.backgroundColor = new Color(Ui.GameDarkGrey.r, Ui.GameDarkGrey.g, Ui.GameDarkGrey.b, 0.9f);
            Ui.Padding(_hint, 5f, 8f);
            _bar.Add(_hint);

            // Closed with a divider, the game's own way, so the section's end is unambiguous.
            VisualElement floor = Ui.GameDivider();
            floor.style.marginTop = 6f;
            _bar.Add(floor);

            // BringToFront keeps the bar drawn above the terminal's existing children.
            _root.Add(_bar);
            _bar.BringToFront();
            Ui.Announce(_bar);
        }

        // The game's own small button, with its label at 18px.
        private static Button SmallButton(Action onClick)
        {
            // The label starts empty; Refresh sets the count button's text, and EnsureBar sets the
            // CREWS text.
            Button button = Ui.GameButton("", onClick, "metem-button-size__small");
            button.style.paddingLeft = 8f;
            button.style.paddingRight = 8f;
            button.style.fontSize = 18f;
            return button;
        }

        // A game list entry (a copy of the loadout picker's own row asset), filled in by SetRow.
        // The clone's labels are found when it came from the terminal and built by hand otherwise.
        private static ShipRow MakeShipRow(Action onClick)
        {
            ShipRow row = new ShipRow();

            try
            {
                // Prefers an instance of the terminal's list entry asset, so the rows look like
                // the game's own; any exception leaves Root null and falls through to the
                // hand-built row.
                VisualTreeAsset prefab = _terminal != null ? _terminal.ListEntryPrefab : null;
                if (prefab != null)
                {
                    row.Root = prefab.Instantiate();
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Building a FLEET row from the terminal's own list row", ex);
                row.Root = null;
            }

            // The copy keeps its title and marker; its lock icon is hidden.
            if (row.Root != null)
            {
                row.Title = row.Root.Q<Label>("Title");
                row.Marker = row.Root.Q("RarityMarker");
                var locked = row.Root.Q("LockIcon");
                if (locked != null)
                {
                    locked.style.display = DisplayStyle.None;
                }
            }

            // Also used when the copied asset has no "Title" label, since SetRow writes to Title
            // without a null check.
            if (row.Root == null || row.Title == null)
            {
                // Fallback, so the bar still reads as a list when the game's asset can't be used.
                row.Root = new VisualElement();

                VisualElement line = new VisualElement { pickingMode = PickingMode.Ignore };
                line.style.flexDirection = FlexDirection.Row;
                line.style.alignItems = Align.Center;
                line.style.paddingTop = 6f;
                line.style.paddingBottom = 6f;

                row.Marker = new VisualElement { pickingMode = PickingMode.Ignore };
                row.Marker.style.width = 10f;
                row.Marker.style.alignSelf = Align.Stretch;
                row.Marker.style.marginRight = 10f;

                row.Title = Ui.GameLabel("", new[] { "ui-text-size__mediumPlus" });

                line.Add(row.Marker);
                line.Add(row.Title);
                row.Root.Add(line);
            }

            // Both kinds of row get the game's list-entry class, so the fallback takes on the same
            // stylesheet rules.
            row.Root.AddToClassList("metem-list-entry");

            // The game's list sounds on hover and click.
            row.Root.AddToClassList("audio-hover__list");
            row.Root.AddToClassList("audio-click__list");

            // The font size set here is overridden by SetRow on every refresh; wrapping and
            // shrinking let long loadout names fit the fixed bar width.
            row.Title.style.fontSize = 18f;
            row.Title.style.whiteSpace = WhiteSpace.Normal;
            row.Title.style.flexShrink = 1f;

            // The title's two lines are sized with rich text.
            row.Title.enableRichText = true;

            Ui.Click(row.Root, onClick);
            return row;
        }

        private static void SetRow(ShipRow row, string label, string ship, string loadout, bool selected,
            Color? team, bool compact)
        {
            // Compact rows are used for more than three ships, so that up to six fit in the bar.
            row.Title.style.fontSize = compact ? 16 : 18;

            // The ship's type (and name, when there is one) and then the loadout under it,
            // like the picker's own two-line rows.
            row.Title.text = "<size=80%>" + label + (string.IsNullOrEmpty(ship) ? "" : ": " + ship) + "</size>"
                + "\n" + loadout;

            // The game marks the chosen row this way and its own hover rule stops
            // applying, so the row keeps its selected look.
            row.Root.EnableInClassList("unity-collection-view__item--selected", selected);

            if (row.Marker != null)
            {
                // A null team clears the marker's inline colour, so the row's stylesheet decides
                // how the marker looks.
                row.Marker.style.backgroundColor = team.HasValue
                    ? new StyleColor(team.Value)
                    : new StyleColor(StyleKeyword.Null);
            }
        }

        // The rows the bar shows, by ship slot: in teams the two lists, otherwise in order.
        private static List<int> RowOrder(int ships, bool teams)
        {
            // Without teams, row i is ship i. With teams, team 0's slots come first, then team
            // 1's, so the bar shows the two teams as separate runs.
            if (!teams)
            {
                return Enumerable.Range(0, ships).ToList();
            }
            return FleetSlots.SlotsOfTeam(0, ships).Concat(FleetSlots.SlotsOfTeam(1, ships)).ToList();
        }

        private static void Refresh()
        {
            // Subscriptions can fire while no terminal has built a bar.
            if (_bar == null)
            {
                return;
            }

            try
            {
                bool available = Available;
                _bar.style.display = available ? DisplayStyle.Flex : DisplayStyle.None;

                // When the fleet is unavailable, the bar and tint are hidden and the customizer
                // model is put back on ship 1. Editing returns to slot 0 directly rather than
                // through EditShip, so nothing is redisplayed.
                if (!available)
                {
                    ShowTint(Color.clear);
                    // Put the first ship's model back if a shown ship's had taken its place.
                    if (EditingOther)
                    {
                        CustomizerLink.SetTerminalShip(1);
                    }
                    _editingSlot = 0;
                    return;
                }

                int ships = HubFleet.PlannedShips;
                bool teams = FleetApi.IsTeamMatch;

                // If the fleet shrank below the edited ship, EditShip switches to ship 1 and
                // refreshes; this pass then carries on with slot 0.
                if (_editingSlot >= ships)
                {
                    EditShip(0);
                }

                _countButton.text = teams ? "TEAMS & RULES" : "SHIPS: " + ships;

                // The count button is disabled only in a FleetBattle without teams. In a team
                // match it opens the team screen instead, and CREWS appears only for a fleet of
                // two or more ships without teams.
                _countButton.SetEnabled(teams || HubFleet.Variant != HubVariant.FleetBattle);
                _crewsButton.style.display = !teams && ships > 1 ? DisplayStyle.Flex : DisplayStyle.None;

                List<int> rows = RowOrder(ships, teams);
                bool compact = ships > 3;
                for (int i = 0; i < Rows.Count; i++)
                {
                    ShipRow row = Rows[i];
                    bool inUse = i < rows.Count;
                    row.Root.style.display = inUse ? DisplayStyle.Flex : DisplayStyle.None;
                    if (!inUse)
                    {
                        continue;
                    }

                    int slot = rows[i];
                    row.Slot = slot;

                    string ship, loadout;
                    // A ship that copies ship 1 takes its type from ship 1's def and shows "AS
                    // SHIP 1" as its loadout.
                    if (slot > 0 && HubFleet.CopiesShip1(slot))
                    {
                        // A copy of ship 1 shows ship 1's type.
                        SplitName(HubFleet.ShipADef, null, out ship, out loadout);
                        loadout = "AS SHIP 1";
                    }
                    else
                    {
                        SplitName(HubFleet.ShipDef(slot), HubFleet.ChosenName(slot), out ship, out loadout);
                    }
                    // A host-forced type replaces the ship text with that type and " ONLY".
                    GUIDUnion forced = HubFleet.ForcedType(slot);
                    if (!forced.IsNull)
                    {
                        ship = FleetSlots.TypeName(forced) + " ONLY";
                    }

                    SetRow(row, HubFleet.ShipLabel(slot), ship, loadout,
                        slot == _editingSlot,
                        teams ? FleetApi.ShipColor(slot + 1) : (Color?)null, compact);
                }

                // The hint says whose ship is being edited and what a click will do.
                int localActor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
                // Refers to the edited ship, which need not be the local player's own ship.
                string current = HubFleet.ShipLabel(_editingSlot);

                if (teams)
                {
                    string yours = PvpTeams.TeamName(FleetSlots.TeamOf(_editingSlot, true));
                    int theirTeam = FleetApi.TeamOf(localActor);

                    // If the player may edit this ship, the hint gives the next step. A player
                    // with no team is sent to the lobby screen, and a player on the other team is
                    // told which team owns the ship.
                    _hint.text = FleetApi.CanEditShip(localActor, _editingSlot + 1)
                        ? current + ": pick its loadout, then SELECT."
                        : theirTeam < 0
                            ? "Pick a ship on the lobby screen (TEAMS & RULES) to set up your team's ships."
                            : current + ": only " + yours + " players can change it.";
                }
                else if (ships < 2)
                {
                    _hint.text = "One ship, up to 8 players. SHIPS adds a second or third ship.";
                }
                else
                {
                    _hint.text = "Setting up " + current + ": pick a ship and loadout, then SELECT. "
                        + "CREWS: who flies which ship.";
                }

                // The forced-type note is added to whichever hint was chosen above.
                GUIDUnion forcedType = HubFleet.ForcedType(_editingSlot);
                if (!forcedType.IsNull)
                {
                    _hint.text += " It must be a " + FleetSlots.TypeName(forcedType) + ".";
                }

                // CUSTOM on this ship needs Ship Customizer 0.9.0.
                if (_editingSlot > 0 && CustomizerLink.Installed && !CustomizerLink.CanCustomize(_editingSlot + 1))
                {
                    _hint.text += " CUSTOM here needs Ship Customizer 0.9.0.";
                }

                // In a team match the terminal is tinted with the edited ship's colour.
                // Color.clear hides the tint, because ShowTint treats zero alpha as off.
                ShowTint(teams ? FleetApi.ShipColor(_editingSlot + 1) : Color.clear);

                // After the rows above, so the shown ship's marks are drawn last.
                if (EditingOther)
                {
                    MarkOther();
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Updating the FLEET section", ex);
            }
        }

        // Splits "SHIP - LOADOUT" into the ship and the loadout, without the METEM prefix.
        // A missing name shows as "-".
        private static void SplitName(ShipLoadoutDataDef def, string fallback, out string ship, out string loadout)
        {
            // For example, "METEM X - Y" becomes ship "X" and loadout "Y". Text without " - "
            // gives a null ship and the whole text as the loadout. Because the dash must come
            // after position 0, text that starts with " - " is also kept whole.
            string text = def != null ? HubFleet.DescribeLoadout(def) : fallback;
            if (string.IsNullOrEmpty(text))
            {
                ship = null;
                loadout = "-";
                return;
            }

            text = text.Replace("METEM ", "").ToUpperInvariant();
            int dash = text.IndexOf(" - ", StringComparison.Ordinal);

            ship = dash > 0 ? text.Substring(0, dash) : null;
            loadout = dash > 0 ? text.Substring(dash + 3) : text;
        }

        private static void ShowTint(Color colour)
        {
            if (_root == null)
            {
                return;
            }

            // Zero alpha only hides an existing tint; it never creates one.
            if (colour.a <= 0f)
            {
                if (_tint != null)
                {
                    _tint.style.display = DisplayStyle.None;
                }
                return;
            }

            // The tint goes on the element named "Terminal", or on the root when there is none,
            // and is rebuilt whenever its parent has changed. Inserting it at index 0 places it
            // behind the other children. Its alpha is always 0.14, whatever alpha was passed.
            VisualElement terminal = _root.Q("Terminal") ?? _root;
            if (_tint == null || _tint.parent != terminal)
            {
                _tint = new VisualElement { name = "FleetTeamTint", pickingMode = PickingMode.Ignore };
                _tint.style.position = Position.Absolute;
                _tint.style.left = 0f;
                _tint.style.right = 0f;
                _tint.style.top = 0f;
                _tint.style.bottom = 0f;
                terminal.Insert(0, _tint);
            }
            _tint.style.backgroundColor = new Color(colour.r, colour.g, colour.b, 0.14f);
            _tint.style.display = DisplayStyle.Flex;
        }

        private static void ToggleShips()
        {
            // Teams replace the ship count: the button opens the team screen instead.
            if (FleetApi.IsTeamMatch)
            {
                // A client that is not the host, or anyone while teams are being picked, just
                // opens the team screen locally; the host, when teams are not being picked,
                // restarts team picking with Reset(false).
                if (PvpTeams.PickingTeams || !PhotonNetwork.IsMasterClient)
                {
                    PvpTeamScreen.ShowLocally();
                }
                else
                {
                    PvpTeams.Reset(false);
                }
                return;
            }

            // Solo counts as one ship whatever PlannedShips says. The count cycles 1, 2, 3 and
            // back to 1, but a pilgrimage at 3 goes to 2 instead of 1.
            int next = HubFleet.PlannedMode == MatchMode.Solo
                ? 1
                : HubFleet.PlannedShips;

            // One, two, three ships, then back to one.
            next = next >= 3 ? 1 : next + 1;

            // A pilgrimage is two ships and the game refuses to start it on one.
            if (next < 2 && HubFleet.Variant == HubVariant.FleetPilgrimage)
            {
                next = 2;
            }

            // The count is only requested here; the bar is not changed directly.
            HubFleet.RequestShipCount(next);
        }

        private static void OpenLobby()
        {
            // Uses the same host and picking branches as the team-match path of ToggleShips.
            if (PvpTeams.PickingTeams || !PhotonNetwork.IsMasterClient)
            {
                PvpTeamScreen.ShowLocally();
            }
            else
            {
                PvpTeams.Reset(false);
            }
        }

        private static void EditShip(int slot)
        {
            // A slot outside the plan falls back to ship 1; Math.Max keeps slot 0 valid even when
            // PlannedShips is zero.
            if (slot < 0 || slot >= Math.Max(1, HubFleet.PlannedShips))
            {
                slot = 0;
            }
            _editingSlot = slot;

            // The ship's own model, so the player sees what they're choosing for it.
            CustomizerLink.SetTerminalShip(slot + 1);

            // The slot is set before ShowLoadout and Refresh, so the game's selection postfixes
            // and the row marks both see the new ship.
            ShowLoadout(HubFleet.ShipDef(slot));
            Refresh();
        }

        // Display() shows the picker for a definition, and the list selects the matching entry.
        private static void ShowLoadout(ShipLoadoutDataDef def)
        {
            // Both a live terminal and a def are needed; without them, EditShip only changes the
            // slot, the model and the bar.
            if (_terminal == null || def == null)
            {
                return;
            }
            try
            {
                // The list's four calls below depend on each other's results and must stay in
                // order.
                ShipLoadoutList list = LoadoutListField != null
                    ? LoadoutListField.GetValue(_terminal) as ShipLoadoutList
                    : null;

                if (list != null)
                {
                    // Open the ship's own entry when the list doesn't hold the loadout yet.
                    if (!list.ContainsLoadout(def))
                    {
                        // If the list does not yet hold the loadout, clicking the ship's entry by
                        // ShipGuid lets it show that ship's loadouts. The second ContainsLoadout
                        // check then selects the ship, picks the loadout and selects it; if the
                        // loadout is still missing, only Display runs.
                        list.OnShipEntryClicked(def.ShipGuid);
                    }

                    if (list.ContainsLoadout(def))
                    {
                        list.ShipListSelected(def.ShipGuid);
                        list.LoadoutPicked(def);
                        list.Select(def);
                    }
                }

                // Calls the terminal's Display for the def through reflection; it is skipped if
                // the method handle was not found.
                DisplayMethod?.Invoke(_terminal, new object[] { def });
            }
            catch (Exception ex)
            {
                Log.Failure("Showing a ship's loadout on the terminal", ex);
            }
        }

        // Marks the shown loadout as chosen when it is the ship's chosen one, compared by asset GUID.
        private static void MarkChoice()
        {
            // Runs 300 ms after a pick is refused or redirected, once the terminal has had time to
            // redraw.
            if (_terminal == null)
            {
                return;
            }
            try
            {
                ModuleLayout display = DisplayField != null ? DisplayField.GetValue(_terminal) as ModuleLayout : null;
                if (display == null || display.CurrentLoadout == null)
                {
                    return;
                }

                if (EditingOther)
                {
                    // An extra ship with no choice yet shows nothing as chosen.
                    if (HubFleet.ChosenLoadout(_editingSlot).IsNull)
                    {
                        display.Selected(false);
                    }
                    else
                    {
                        MarkOther();
                    }
                    return;
                }

                // For the first ship, the game's own current ship selection is compared by asset
                // GUID with what the display is showing.
                ShipLoadoutDataDef chosen = HubShipManager.Instance != null
                    ? HubShipManager.Instance.CurrentShipSelected
                    : null;
                display.Selected(chosen != null && chosen.AssetGuid == display.CurrentLoadout.AssetGuid);
            }
            catch (Exception ex)
            {
                Log.Failure("Marking the chosen loadout", ex);
            }
        }

        // The shown ship's own choice: LoadoutPicked selects its entry in the list, and Selected
        // then marks the shown loadout when it is that choice.
        private static void MarkOther()
        {
            // Without a choice for the edited ship, the game's marks are left as they are.
            if (_terminal == null || !EditingOther)
            {
                return;
            }

            GUIDUnion chosen = HubFleet.ChosenLoadout(_editingSlot);
            if (chosen.IsNull)
            {
                return;
            }

            try
            {
                // For an unknown GUID, LoadoutDef gives null; the list is then left alone and the
                // display is unmarked.
                ShipLoadoutDataDef def = HubFleet.LoadoutDef(chosen);

                ShipLoadoutList list = LoadoutListField != null
                    ? LoadoutListField.GetValue(_terminal) as ShipLoadoutList
                    : null;
                ModuleLayout display = DisplayField != null ? DisplayField.GetValue(_terminal) as ModuleLayout : null;

                if (list != null && def != null)
                {
                    list.LoadoutPicked(def);
                }
                if (display != null)
                {
                    display.Selected(def != null && display.CurrentLoadout != null
                        && display.CurrentLoadout.AssetGuid == def.AssetGuid);
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Marking a ship's loadout", ex);
            }
        }
    }
}
