/*
 * Builds and keeps up to date a three-column ship rules tab: tiers with the alloy cap and a clear
 * button, the categories that Ship Customizer reports, and the options of the selected category.
 * Build makes the elements once, and Opened forces a fresh read of the option list. Refresh is
 * polled; it re-reads the list at most every two seconds until options exist, and it redraws only
 * when the shown rules, the edit right, the hub state or the selection differ from the last draw.
 * Every click handler first asks MayEdit, then passes its change to ShipRules.Change and calls
 * Redraw, which drops the drawn snapshot so Refresh rebuilds the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using static VoidCrewFleet.Ui;

namespace VoidCrewFleet
{
    internal static class ShipRulesView
    {
        /// <summary>
        /// One button per tier, filled by Build and indexed by tier minus one; Refresh restyles
        /// these buttons in place instead of rebuilding them.
        /// </summary>
        private static readonly Button[] TierButtons = new Button[3];
        /// <summary>
        /// Raw lines from the last read of Ship Customizer's list, kept so that an unchanged list
        /// is not parsed again.
        /// </summary>
        private static string[] _optionLines;

        private sealed class Option
        {
            public string Code;     // "w:..." weapon / "c:..." crate
            public string Category;
            public int Tier;        // 0 when Ship Customizer does not say
            public string Name;
        }

        /// <summary>
        /// Parsed options in list order, with their categories in order of first appearance and
        /// without duplicates; ReadOptions replaces both lists whole on each parse.
        /// </summary>
        private static List<Option> _options = new List<Option>();
        private static List<string> _categories = new List<string>();
        /// <summary>
        /// Unscaled time of the last read; starting far in the past lets the very first call pass
        /// the two-second throttle.
        /// </summary>
        private static float _optionsRead = -100f;
        private static VisualElement _view;
        private static Button _alloysButton;
        private static Button _clearButton;
        private static ScrollView _categoryList;
        private static ScrollView _itemList;
        private static Label _itemsTitle;
        private static Label _note;
        /// <summary>
        /// Category whose options fill the right column; it is null until Refresh picks the first
        /// category, and ReadOptions resets it to null when that category vanishes.
        /// </summary>
        private static string _selected;

        public static bool Available { get { return CustomizerLink.HasRules; } }

        public static VisualElement Build()
        {
            _view = HorizontalRow(0f);
            _view.style.alignItems = Align.Stretch;
            _view.style.justifyContent = Justify.SpaceBetween;
            _view.style.flexGrow = 1f;
            _view.style.minHeight = 0f;

            Label sectionTitle; VisualElement sectionBody;
            var sectionTiers = GameSection("ALLOWED TIERS", 0f, out sectionTitle, out sectionBody);
            sectionBody.Add(Note("Weapons, modules and items of these MK tiers may be fitted. The fabricator may start at the highest one."));
            var tierRow = HorizontalRow(0f);
            tierRow.style.marginTop = 10;
            for (int i = 0; i < 3; i++)
            {
                // Copied into a fresh local so each lambda keeps its own tier; capturing i, which
                // the for loop shares, would make every button toggle tier 4.
                int tier = i + 1;
                TierButtons[i] = GameButton(ShipRules.TierName(tier), () => ToggleTier(tier), "metem-button-size__small");
                TierButtons[i].style.flexGrow = 1f;
                TierButtons[i].style.paddingLeft = 4;   // "MK 3" must fit a third of this column
                TierButtons[i].style.paddingRight = 4;
                Margin(TierButtons[i], 0f, i < 2 ? 8 : 0, 0f, 0f);
                tierRow.Add(TierButtons[i]);
            }
            sectionBody.Add(tierRow);
            var alloysHeading = GameLabel("STARTING ALLOYS", "ui-text-size__mediumPlus", "ui-text-color__white", "ui-text-dropshadow");
            alloysHeading.style.unityFontStyleAndWeight = FontStyle.Bold;
            alloysHeading.style.marginTop = 24;
            sectionBody.Add(alloysHeading);
            sectionBody.Add(Note("The most starting alloys a CUSTOM loadout may set."));
            _alloysButton = GameButton("", CycleAlloys, "metem-button-size__small");
            Margin(_alloysButton, 10f, 0f, 0f, 0f);
            sectionBody.Add(_alloysButton);
            // The growing spacer pushes the note and the clear button to the bottom of the column,
            // and it ignores the pointer so it never takes a click.
            var spacer = new VisualElement { pickingMode = PickingMode.Ignore };
            spacer.style.flexGrow = 1f;
            sectionBody.Add(spacer);
            _note = Note("");
            _note.style.marginBottom = 8;
            sectionBody.Add(_note);
            _clearButton = GameButton("CLEAR ALL RULES", Clear, "metem-button-size__small");
            Margin(_clearButton, 0f, 0f, 0f, 0f);
            sectionBody.Add(_clearButton);
            _view.Add(sectionTiers);

            var sectionCategories = GameSection("CATEGORIES", 0f, out sectionTitle, out sectionBody);
            sectionBody.Add(Note("Pick one to list its options. Its button blocks the whole category."));
            _categoryList = new ScrollView(ScrollViewMode.Vertical);
            _categoryList.style.flexGrow = 1f;
            _categoryList.style.marginTop = 8;
            sectionBody.Add(_categoryList);
            _view.Add(sectionCategories);

            // This column's title label is kept so that Refresh can show the selected category's
            // name in it.
            var sectionItems = GameSection("", 0f, out _itemsTitle, out sectionBody);
            sectionBody.Add(Note("Click an option to ban it, and again to allow it."));
            _itemList = new ScrollView(ScrollViewMode.Vertical);
            _itemList.style.flexGrow = 1f;
            _itemList.style.marginTop = 8;
            sectionBody.Add(_itemList);
            _view.Add(sectionItems);

            PvpTeamScreen.SpaceSections(_view);
            // A freshly built view is empty even if the rules match the last snapshot, so the
            // snapshot is voided to make the next Refresh fill it.
            _drawn = false;
            return _view;
        }

        private static Label Note(string text)
        {
            var note = GameLabel(text, "ui-text-size__medium", "ui-text-dropshadow");
            note.style.fontSize = 18;
            note.style.color = GameBrightGrey;
            note.style.whiteSpace = WhiteSpace.Normal;
            return note;
        }

        // Ship Customizer's own list of the options it has, "CODE|Category|tier|Name" per line.
        private static void ReadOptions(bool again)
        {
            // Unless forced, a read happens only while the list is still empty and at least two
            // seconds after the last read: a read at 5.0 s that finds nothing is followed by a
            // skip at 6.0 s and a new read at 7.1 s. Once options exist, only Opened reads again.
            if (!again && (_options.Count > 0 || Time.unscaledTime - _optionsRead < 2f))
            {
                return;
            }
            _optionsRead = Time.unscaledTime;
            var lines = CustomizerLink.GetRuleOptions();
            // An identical list leaves the parsed options, the selection and the drawn view as
            // they are.
            if (SameLines(lines, _optionLines))
            {
                return;
            }
            _optionLines = lines;
            var found = new List<Option>();
            var categories = new List<string>();
            foreach (var line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }
                // At most four parts are split, so a name may itself contain bars:
                // "W:Laser|weapons|2|Laser | Twin" gives code "w:laser", category "WEAPONS", tier
                // 2 and name "Laser | Twin".
                var parts = line.Split(new[] { '|' }, 4);
                if (parts.Length < 4 || parts[0].Length == 0)
                {
                    continue;
                }
                int tier;
                // A tier that does not parse leaves tier at 0, the same as when no tier is given.
                int.TryParse(parts[2], out tier);
                var option = new Option { Code = parts[0].Trim().ToLowerInvariant(), Category = parts[1].Trim().ToUpperInvariant(), Tier = tier, Name = parts[3].Trim() };
                found.Add(option);
                if (!categories.Contains(option.Category))
                {
                    categories.Add(option.Category);
                }
            }
            _options = found;
            _categories = categories;
            // A selection that is no longer in the list is dropped, so Refresh falls back to the
            // first category.
            if (_selected != null && !categories.Contains(_selected))
            {
                _selected = null;
            }
            // Any new list forces the next Refresh to redraw.
            _drawn = false;
            if (found.Count > 0)
            {
                Log.Info("Ship rules: Ship Customizer lists " + found.Count + " options in " + categories.Count + " categories.");
            }
        }

        private static bool SameLines(string[] a, string[] b)
        {
            // A null array counts as empty, so null and zero-length lists compare equal; otherwise
            // the lines are compared one by one, in order.
            var count = a != null ? a.Length : 0;
            if (count != (b != null ? b.Length : 0))
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static void Opened()
        {
            if (_view == null)
            {
                return;
            }
            // Forced, so opening the tab picks up a list that changed after options were first
            // found.
            ReadOptions(true);
            Refresh();
        }

        /// <summary>
        /// Inputs of the last successful draw; Refresh skips redrawing while all of them still
        /// match.
        /// </summary>
        private static bool _drawn;
        private static string _drawnJson;
        private static bool _drawnEdit;
        private static bool _drawnChoosing;
        private static string _drawnSelected;

        public static void Refresh()
        {
            if (_view == null)
            {
                return;
            }
            ReadOptions(false);
            var json = ShipRules.ShownJson;
            var edit = ShipRules.CanEdit;
            var choosing = PvpTeams.HubChoosing;
            // Defaulting here, before the snapshot check, makes the first category's options show
            // without a click.
            if (_selected == null && _categories.Count > 0)
            {
                _selected = _categories[0];
            }
            // The lists are only redrawn when something changed, not 25 times a second.
            if (_drawn && ReferenceEquals(json, _drawnJson) && edit == _drawnEdit && choosing == _drawnChoosing && _selected == _drawnSelected)
            {
                // The shown JSON is compared by reference, so a new string with the same text
                // still counts as a change and causes a redraw.
                return;
            }
            var rules = ShipRules.Shown;
            try
            {
                // Without edit rights the buttons ignore the pointer, so clicks cannot reach their
                // handlers, while their highlight still shows the rules.
                var picking = edit ? PickingMode.Position : PickingMode.Ignore;
                for (int i = 0; i < 3; i++)
                {
                    TierButtons[i].EnableInClassList("metem-button-selected", rules.TierAllowed(i + 1));
                    TierButtons[i].pickingMode = picking;
                }
                _alloysButton.text = ShipRules.AlloysText(rules.MaxAlloys);
                // int.MaxValue means no cap, so the button is highlighted only when a limit is
                // set.
                _alloysButton.EnableInClassList("metem-button-selected", rules.MaxAlloys != int.MaxValue);
                _alloysButton.pickingMode = picking;
                _clearButton.style.display = edit ? DisplayStyle.Flex : DisplayStyle.None;
                _note.text = edit ? "Rules apply to CUSTOM loadouts (Ship Customizer). The game's own loadouts are unchanged."
                    : (choosing ? "Only the host can change the rules." : "The rules are fixed once the teams are confirmed.");

                _categoryList.Clear();
                // The waiting note shows only while no categories have been parsed; the loop below
                // then adds nothing.
                if (_categories.Count == 0)
                {
                    _categoryList.Add(Note("Waiting for Ship Customizer's list of options..."));
                }
                foreach (var category in _categories)
                {
                    _categoryList.Add(CategoryRow(category, rules));
                }

                _itemList.Clear();
                _itemsTitle.text = _selected ?? "OPTIONS";
                // With no category selected, no option matches, so the column stays empty under
                // the title OPTIONS.
                foreach (var option in _options.Where(o => o.Category == _selected))
                {
                    _itemList.Add(OptionRow(option, rules));
                }
                _drawn = true;
                _drawnJson = json;
                _drawnEdit = edit;
                _drawnChoosing = choosing;
                _drawnSelected = _selected;
            }
            catch (Exception e)
            {
                _drawn = false;               // try again
                Log.Failure("Updating the ship rules tab", e);
            }
        }

        private static VisualElement CategoryRow(string category, ShipRules.Rules rules)
        {
            bool allowed = rules.CategoryAllowed(category);
            // Counts the options of this category whose own code is not allowed; the count becomes
            // the "(n BANNED)" suffix, and 0 adds nothing.
            int banned = _options.Count(o => o.Category == category && !rules.ItemAllowed(o.Code));
            var row = new VisualElement();
            row.AddToClassList("metem-list-entry");
            row.EnableInClassList("unity-collection-view__item--selected", category == _selected);
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.minHeight = 40;
            row.style.paddingRight = 10;

            var name = GameLabel(category + (banned > 0 ? "  (" + banned + " BANNED)" : ""), "ui-text-size__medium");
            name.EnableInClassList("ui-text-color__light-grey", !allowed);
            name.style.unityFontStyleAndWeight = FontStyle.Bold;
            name.style.flexShrink = 1f;
            name.style.marginLeft = 10;
            row.Add(name);

            var toggle = GameButton(allowed ? "ALLOWED" : "BLOCKED", () => ToggleCategory(category), "metem-button-size__small");
            // Without edit rights the toggle ignores the pointer, so a click falls through to the
            // row and only selects the category.
            toggle.pickingMode = ShipRules.CanEdit ? PickingMode.Position : PickingMode.Ignore;
            toggle.style.height = 34;
            toggle.style.fontSize = 16;
            toggle.style.paddingLeft = 12;
            toggle.style.paddingRight = 12;
            toggle.style.paddingTop = 0;
            toggle.style.paddingBottom = 0;
            toggle.style.flexShrink = 0f;
            if (!allowed)
            {
                toggle.style.unityBackgroundImageTintColor = Warning;
            }
            row.Add(toggle);
            // Selecting redraws at once instead of waiting for the next Refresh.
            Click(row, () => { _selected = category; Redraw(); });
            return row;
        }

        private static VisualElement OptionRow(Option option, ShipRules.Rules rules)
        {
            // A loose crate exists only because of its weapon, so a banned weapon bans its crate.
            bool crateOfBanned = option.Code.StartsWith("c:", StringComparison.Ordinal)
                && !rules.ItemAllowed("w:" + option.Code.Substring(2));
            // Example: crate "c:flak" is shown as banned if "c:flak" itself is not allowed or if
            // "w:flak" is not.
            bool banned = !rules.ItemAllowed(option.Code) || crateOfBanned;
            bool offTier = !rules.TierAllowed(option.Tier);
            bool blocked = !rules.CategoryAllowed(option.Category);
            bool edit = ShipRules.CanEdit;
            // Only editors get the hover style and a clickable row; for everyone else the row
            // ignores the pointer.
            var row = new VisualElement { pickingMode = edit ? PickingMode.Position : PickingMode.Ignore };
            row.AddToClassList("ship-loadout-list-entry");
            if (edit)
            {
                row.AddToClassList("metem-list-entry");
            }
            row.style.height = StyleKeyword.Auto;   // the row fits its text, where the fabricator's rows are 40 high
            row.style.minHeight = 34;

            var name = GameLabel(option.Name, "ui-text-size__small", (banned || offTier || blocked) ? "ui-text-color__light-grey" : "ui-text-color__white");
            name.style.flexShrink = 1f;
            name.style.whiteSpace = WhiteSpace.Normal;
            row.Add(name);

            // The status shows the strongest reason first: weapon banned, then banned, tier off
            // and blocked, and otherwise the tier name, or nothing for tier 0; only bans are shown
            // in red.
            var status = GameLabel(crateOfBanned ? "WEAPON BANNED" : (banned ? "BANNED" : (offTier ? "TIER OFF" : (blocked ? "BLOCKED" : (option.Tier > 0 ? ShipRules.TierName(option.Tier) : "")))),
                "ui-text-size__ultra-small", banned ? "ui-text-color__red" : ((offTier || blocked) ? "ui-text-color__light-grey" : "ui-text-color__bright-grey"));
            status.style.flexShrink = 0f;
            status.style.unityFontStyleAndWeight = FontStyle.Bold;
            status.style.marginLeft = 8;
            row.Add(status);

            if (edit)
            {
                // A crate banned through its weapon is not toggled, because changing its own ban
                // would leave it shown as banned; the host is sent to the weapon instead.
                Click(row, () => { if (crateOfBanned) { PvpTeamScreen.Flash("Its weapon is banned, which bans its crate too: allow the weapon in WEAPONS."); } else { ToggleBan(option.Code); } });
            }
            return row;
        }

        private static void Redraw()
        {
            // Dropping the snapshot makes Refresh rebuild at once, whatever the compared inputs
            // say.
            _drawn = false;
            Refresh();
        }

        private static bool MayEdit()
        {
            if (ShipRules.CanEdit)
            {
                return true;
            }
            // The refusal text depends on the hub state: while teams are still being chosen only
            // the host may edit, and afterwards nobody may.
            PvpTeamScreen.Flash(PvpTeams.HubChoosing ? "Only the host can change the ship rules." : "The ship rules are fixed once the teams are confirmed.");
            return false;
        }

        private static void ToggleTier(int tier)
        {
            if (!MayEdit())
            {
                return;
            }
            ShipRules.Change(rules =>
            {
                // Tiers is a string of tier digits: "13" plus tier 2 becomes "132", and "123"
                // without tier 2 becomes "13".
                var code = tier.ToString();
                if (!rules.TierAllowed(tier))
                {
                    rules.Tiers += code;
                }
                else if (rules.Tiers.Length > 1)
                {
                    rules.Tiers = rules.Tiers.Replace(code, "");
                }
                else
                {
                    // With a single digit left the toggle refuses, so this button never empties
                    // the tier list.
                    PvpTeamScreen.Flash("At least one tier stays allowed.");
                }
            });
            Redraw();
        }

        private static void CycleAlloys()
        {
            if (!MayEdit())
            {
                return;
            }
            ShipRules.Change(rules =>
            {
                // A current value that is not among the choices gives index -1, so the cycle
                // restarts at the first choice; the last choice also wraps to the first.
                var index = Array.IndexOf(ShipRules.AlloyChoices, rules.MaxAlloys);
                rules.MaxAlloys = ShipRules.AlloyChoices[(index + 1) % ShipRules.AlloyChoices.Length];
            });
            Redraw();
        }

        private static void ToggleCategory(string category)
        {
            // The selection changes even when editing is refused, so the button still shows that
            // category's options.
            _selected = category;
            if (MayEdit())
            {
                ShipRules.Change(rules =>
                {
                    if (rules.BlockedCategories.Contains(category))
                    {
                        rules.BlockedCategories.Remove(category);
                    }
                    else
                    {
                        rules.BlockedCategories.Add(category);
                    }
                });
            }
            Redraw();
        }

        private static void ToggleBan(string code)
        {
            if (!MayEdit())
            {
                return;
            }
            ShipRules.Change(rules =>
            {
                // Each click flips the code's membership in Banned, so two clicks restore the
                // earlier rules.
                if (rules.Banned.Contains(code))
                {
                    rules.Banned.Remove(code);
                }
                else
                {
                    rules.Banned.Add(code);
                }
            });
            Redraw();
        }

        private static void Clear()
        {
            if (!MayEdit())
            {
                return;
            }
            ShipRules.Change(rules =>
            {
                // Resets to the widest rules: every tier, no blocked category, no ban and no alloy
                // cap (int.MaxValue).
                rules.Tiers = "123";
                rules.BlockedCategories.Clear();
                rules.Banned.Clear();
                rules.MaxAlloys = int.MaxValue;
            });
            Redraw();
        }
    }
}
