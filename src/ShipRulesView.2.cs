/*
 * Builds and updates a three-panel UI Toolkit tab for ship rules. The left panel holds allowed
 * tiers and starting alloys, the middle panel holds categories, and the right panel holds the
 * selected category's options. Build creates the elements and keeps them in static fields, and
 * Refresh does nothing until Build has run. Refresh reads the option list from CustomizerLink and
 * rebuilds only when a signature of rules, edit right, selection and option count differs from the
 * last drawn one. Editing handlers check MayEdit, change the rules through ShipRules.Change, and
 * call Redraw to force a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    /// <summary>
    /// The SHIP RULES tab: the ship restrictions for CUSTOM loadouts, edited here by whoever may change them.
    /// The options are read from Ship Customizer through <see cref="CustomizerLink"/>.
    /// </summary>
    internal static class ShipRulesView
    {
        /// <summary>The height of each of the three panels.</summary>
        public const float Height = 500f;

        /// <summary>Ship Customizer's options, asked for every 2 seconds until some arrive.</summary>
        private static List<Option> _options = new List<Option>();
        /// <summary>
        /// Category names in the order they were first met in the option list, already upper-cased
        /// to match Option.Category.
        /// </summary>
        private static List<string> _categories = new List<string>();
        /// <summary>
        /// Starts far in the past so the very first ReadOptions call is not held back by the
        /// two-second wait.
        /// </summary>
        private static float _optionsRead = -100f;

        private static VisualElement _view;
        /// <summary>
        /// Index i holds the button for tier i + 1, so index 0 is tier 1.
        /// </summary>
        private static readonly Button[] TierButtons = new Button[3];
        private static Button _alloysButton;
        private static Button _clearButton;
        private static ScrollView _categoryList;
        private static ScrollView _itemList;
        private static Label _itemsTitle;
        private static Label _note;

        /// <summary>Which category's options are listed on the right.</summary>
        private static string _selected;

        /// <summary>What was last drawn, so unchanged rules are not rebuilt.</summary>
        private static string _signature;

        /// <summary>Whether Ship Customizer can supply the rules.</summary>
        public static bool Available => CustomizerLink.HasRules;

        /// <summary>
        /// Creates fresh elements on every call and replaces the stored ones, so the handlers and
        /// Refresh always act on the latest view.
        /// </summary>
        public static VisualElement Build()
        {
            _view = Ui.HorizontalRow();
            _view.style.alignItems = Align.Stretch;
            _view.style.justifyContent = Justify.SpaceBetween;
            _view.style.height = Height;

            VisualElement leftPanel = Ui.GameSection("ALLOWED TIERS", Height, out Label _, out VisualElement leftContent);
            leftContent.Add(Note("Weapons, modules and items of these MK tiers may be fitted. The fabricator may start at the highest one."));

            VisualElement tierRow = Ui.HorizontalRow();
            tierRow.style.marginTop = 10f;
            // Three buttons, for tiers 1 to 3. Only the first two get an 8-pixel right margin, so
            // no gap trails the last one.
            for (int i = 0; i < 3; i++)
            {
                int tier = i + 1;
                TierButtons[i] = Ui.GameButton(ShipRules.TierName(tier), () => ToggleTier(tier), "metem-button-size__small");
                TierButtons[i].style.flexGrow = 1f;
                TierButtons[i].style.paddingLeft = 4f;
                TierButtons[i].style.paddingRight = 4f;
                Ui.Margin(TierButtons[i], 0, i < 2 ? 8 : 0, 0, 0);
                tierRow.Add(TierButtons[i]);
            }
            leftContent.Add(tierRow);

            Label alloysLabel = Ui.GameLabel("STARTING ALLOYS", "ui-text-size__mediumPlus", "ui-text-color__white", "ui-text-dropshadow");
            alloysLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            alloysLabel.style.marginTop = 24f;
            leftContent.Add(alloysLabel);
            leftContent.Add(Note("The most starting alloys a CUSTOM loadout may set."));
            _alloysButton = Ui.GameButton("", CycleAlloys, "metem-button-size__small");
            Ui.Margin(_alloysButton, 10, 0, 0, 0);
            leftContent.Add(_alloysButton);

            // An empty spacer that grows to fill the panel, pushing the note and the clear button
            // to its bottom. It ignores picking so it never swallows clicks.
            var leftGap = new VisualElement { pickingMode = PickingMode.Ignore };
            leftGap.style.flexGrow = 1f;
            leftContent.Add(leftGap);

            _note = Note("");
            _note.style.marginBottom = 8f;
            leftContent.Add(_note);

            _clearButton = Ui.GameButton("CLEAR ALL RULES", Clear, "metem-button-size__small");
            Ui.Margin(_clearButton, 0, 0, 0, 0);
            leftContent.Add(_clearButton);
            _view.Add(leftPanel);

            VisualElement middlePanel = Ui.GameSection("CATEGORIES", Height, out _, out VisualElement middleContent);
            middleContent.Add(Note("Pick one to list its options. Its button blocks the whole category."));
            _categoryList = new ScrollView(ScrollViewMode.Vertical);
            _categoryList.style.flexGrow = 1f;
            _categoryList.style.marginTop = 8f;
            middleContent.Add(_categoryList);
            _view.Add(middlePanel);

            VisualElement rightPanel = Ui.GameSection("", Height, out _itemsTitle, out VisualElement rightContent);
            rightContent.Add(Note("Click an option to ban it, and again to allow it."));
            _itemList = new ScrollView(ScrollViewMode.Vertical);
            _itemList.style.flexGrow = 1f;
            _itemList.style.marginTop = 8f;
            rightContent.Add(_itemList);
            _view.Add(rightPanel);

            // Clears the signature so the next Refresh draws into these new elements even if the
            // rules have not changed.
            _signature = null;
            return _view;
        }

        /// <summary>
        /// Shared style for the grey, wrapping hint text used in all three panels and in the
        /// waiting message.
        /// </summary>
        private static Label Note(string text)
        {
            Label label = Ui.GameLabel(text, "ui-text-size__medium", "ui-text-dropshadow");
            label.style.fontSize = 18f;
            label.style.color = Ui.GameBrightGrey;
            label.style.whiteSpace = WhiteSpace.Normal;
            return label;
        }

        /// <summary>
        /// Asks Ship Customizer for options at most once every two seconds, and stops asking once
        /// any option has been read.
        /// </summary>
        private static void ReadOptions()
        {
            if (_options.Count > 0 || Time.unscaledTime - _optionsRead < 2f)
                return;

            _optionsRead = Time.unscaledTime;

            var found = new List<Option>();
            var categories = new List<string>();
            // Each line has the form code|category|tier|name. For example, "W:Gun|weapons|2|Big
            // Gun" becomes code "w:gun", category "WEAPONS", tier 2 and name "Big Gun".
            foreach (string line in CustomizerLink.GetRuleOptions())
            {
                if (string.IsNullOrEmpty(line))
                    continue;

                // The split is limited to four parts, so any further '|' stays inside the name.
                string[] fields = line.Split(new[] { '|' }, 4);
                if (fields.Length < 4 || fields[0].Length == 0)
                    continue;

                // The return value is ignored: an unparsable tier leaves 0, and OptionRow then
                // shows no tier name for that option.
                int.TryParse(fields[2], out int tier);
                var option = new Option
                {
                    Code = fields[0].Trim().ToLowerInvariant(),
                    Category = fields[1].Trim().ToUpperInvariant(),
                    Tier = tier,
                    Name = fields[3].Trim(),
                };
                found.Add(option);

                if (!categories.Contains(option.Category))
                    categories.Add(option.Category);
            }

            // Replaced even when nothing was found, so _options stays empty and the next call
            // after two seconds asks again.
            _options = found;
            _categories = categories;

            if (found.Count > 0)
            {
                // New options must be drawn even though the rules are unchanged. The option count
                // is part of the signature, but this makes the redraw certain.
                _signature = null;
                Log.Info("Ship rules: Ship Customizer lists " + found.Count + " options in " + categories.Count + " categories.");
            }
        }

        /// <summary>Redraws only when the rules or the lists have changed.</summary>
        public static void Refresh()
        {
            if (_view == null)
                return;

            ReadOptions();

            ShipRules.Rules rules = ShipRules.Shown;
            bool canEdit = ShipRules.CanEdit;

            // Defaults the right panel to the first category once categories exist. A selection
            // made earlier is kept.
            if (_selected == null && _categories.Count > 0)
                _selected = _categories[0];

            // Changes that do not alter this string, such as hover state, never cause a rebuild.
            string signature = rules.ToJson() + "|" + canEdit + "|" + _selected + "|" + _options.Count;
            if (signature == _signature)
                return;

            _signature = signature;
            try
            {
                // Ignore stops the buttons from receiving pointer events, so players who may not
                // edit see the state but cannot click it.
                var picking = canEdit ? PickingMode.Position : PickingMode.Ignore;

                for (int i = 0; i < 3; i++)
                {
                    TierButtons[i].EnableInClassList("metem-button-selected", rules.TierAllowed(i + 1));
                    TierButtons[i].pickingMode = picking;
                }

                _alloysButton.text = ShipRules.AlloysText(rules.MaxAlloys);
                // int.MaxValue is the value Clear sets. The button is highlighted only when
                // another limit is chosen.
                _alloysButton.EnableInClassList("metem-button-selected", rules.MaxAlloys != int.MaxValue);
                _alloysButton.pickingMode = picking;

                _clearButton.style.display = canEdit ? DisplayStyle.Flex : DisplayStyle.None;
                _note.text = canEdit
                    ? "Rules apply to CUSTOM loadouts (Ship Customizer). The game's own loadouts are unchanged."
                    : (PvpTeams.HubChoosing ? "Only the host can change the rules." : "The rules are fixed once the teams are confirmed.");

                // Both lists are rebuilt from scratch on each redraw, so rows never carry over
                // stale colours or captured rules.
                _categoryList.Clear();
                if (_categories.Count == 0)
                    _categoryList.Add(Note("Waiting for Ship Customizer's list of options..."));

                foreach (string category in _categories)
                    _categoryList.Add(CategoryRow(category, rules));

                _itemList.Clear();
                _itemsTitle.text = _selected ?? "OPTIONS";
                // Only options of the selected category are listed. With no selection this matches
                // none, and the title falls back to "OPTIONS".
                foreach (Option option in _options.Where(o => o.Category == _selected))
                    _itemList.Add(OptionRow(option, rules));
            }
            catch (Exception error)
            {
                Log.Failure("Updating the ship rules tab", error);
            }
        }

        /// <summary>A category, which is picked to be looked at, and blocked outright by its button.</summary>
        private static VisualElement CategoryRow(string category, ShipRules.Rules rules)
        {
            bool blocked = rules.CategoryAllowed(category);
            bool picked = category == _selected;
            // Counts options of this category that the rules do not allow. For example, 1 such
            // option of 3 in WEAPONS labels the row "WEAPONS  (1 BANNED)".
            int banned = _options.Count(o => o.Category == category && !rules.ItemAllowed(o.Code));

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.flexShrink = 0f;
            row.style.minHeight = 40f;
            Ui.Padding(row, 3f, 10f);

            var name = Ui.GameLabel(category + (banned > 0 ? "  (" + banned + " BANNED)" : ""), "ui-text-size__medium");
            name.style.fontSize = 21f;
            name.style.unityFontStyleAndWeight = FontStyle.Bold;
            name.style.flexShrink = 1f;
            row.Add(name);

            var toggle = Ui.GameButton(blocked ? "ALLOWED" : "BLOCKED", () => ToggleCategory(category), "metem-button-size__small");
            // Uses the same edit right as the tier buttons, so the category toggle cannot be
            // clicked by players who may not edit.
            toggle.pickingMode = ShipRules.CanEdit ? PickingMode.Position : PickingMode.Ignore;
            toggle.style.height = 34f;
            toggle.style.fontSize = 16f;
            toggle.style.paddingLeft = 12f;
            toggle.style.paddingRight = 12f;
            toggle.style.paddingTop = 0f;
            toggle.style.paddingBottom = 0f;
            toggle.style.flexShrink = 0f;
            row.Add(toggle);

            // These three colours are captured here, so the pointer-leave handler can restore
            // exactly what this redraw chose.
            Color background = picked ? Ui.GameOrange : Color.clear;
            Color text = picked ? Color.black : (blocked ? Color.white : Ui.GameLightGrey);
            Color toggleTint = blocked ? Color.white : Ui.Warning;

            row.style.backgroundColor = background;
            name.style.color = text;
            toggle.style.unityBackgroundImageTintColor = toggleTint;

            // Both children leave the hover colours alone, so the children have to change as well.
            row.RegisterCallback<PointerEnterEvent>(e =>
            {
                // The picked row keeps its orange highlight while hovered.
                if (picked)
                    return;

                row.style.backgroundColor = Color.white;
                name.style.color = Color.black;
                toggle.style.unityBackgroundImageTintColor = Color.black;
                toggle.style.color = Color.black;
            });
            row.RegisterCallback<PointerLeaveEvent>(e =>
            {
                row.style.backgroundColor = background;
                name.style.color = text;
                toggle.style.unityBackgroundImageTintColor = toggleTint;
                // Null drops the inline colour, so the button goes back to its stylesheet text
                // colour.
                toggle.style.color = StyleKeyword.Null;
            });

            Ui.Click(row, () =>
            {
                // Selecting a row only changes what is shown and needs no edit right.
                _selected = category;
                Redraw();
            });

            return row;
        }

        /// <summary>One option: clicking bans it, and it says why when something else already has.</summary>
        private static VisualElement OptionRow(Option option, ShipRules.Rules rules)
        {
            // A code starting with "c:" is tied to the "w:" code with the same remainder. For
            // example, "c:laser" counts as banned while "w:laser" is banned.
            bool crateOfBanned = option.Code.StartsWith("c:", StringComparison.Ordinal) &&
                                 !rules.ItemAllowed("w:" + option.Code.Substring(2));

            bool banned = !rules.ItemAllowed(option.Code) || crateOfBanned;
            bool tierOff = !rules.TierAllowed(option.Tier);
            bool categoryOff = !rules.CategoryAllowed(option.Category);

            VisualElement row = Ui.GameListRow();

            var name = Ui.GameLabel(option.Name, "ui-text-size__medium");
            name.style.fontSize = 19f;
            name.style.flexShrink = 1f;
            name.style.whiteSpace = WhiteSpace.Normal;
            name.style.color = banned || tierOff || categoryOff ? Ui.GameLightGrey : Color.white;
            row.Add(name);

            // Only the first matching reason is shown: the crate's weapon, a direct ban, the tier,
            // then the category. When none applies, the tier name is shown, and nothing at all for
            // tier 0.
            var state = Ui.GameLabel(
                crateOfBanned ? "WEAPON BANNED" :
                banned ? "BANNED" :
                tierOff ? "TIER OFF" :
                categoryOff ? "BLOCKED" :
                option.Tier > 0 ? ShipRules.TierName(option.Tier) : "",
                "ui-text-size__small");
            state.style.fontSize = 16f;
            state.style.flexShrink = 0f;
            state.style.unityFontStyleAndWeight = FontStyle.Bold;
            state.style.color = banned ? Ui.Warning : ((tierOff || categoryOff) ? Ui.GameLightGrey : Ui.GameBrightGrey);
            state.style.marginLeft = 8f;
            row.Add(state);

            // Rows for players who may not edit get no hover and no click handler.
            if (!ShipRules.CanEdit)
                return row;

            Ui.Hover(row, Ui.GameDarkGrey, new Color(0.27f, 0.27f, 0.27f, 1f));
            Ui.Click(row, () =>
            {
                // Toggling the crate's own code would not lift this ban, so the player is pointed
                // to the weapon instead.
                if (crateOfBanned)
                {
                    PvpTeamScreen.Flash("Its weapon is banned, which bans its crate too: allow the weapon in WEAPONS.");
                    return;
                }

                ToggleBan(option.Code);
            });
            return row;
        }

        /// <summary>Draws again even when the signature reads the same.</summary>
        private static void Redraw()
        {
            // Refresh alone skips drawing when the signature matches, so the signature is cleared
            // first to force the rebuild.
            _signature = null;
            Refresh();
        }

        private static bool MayEdit()
        {
            if (ShipRules.CanEdit)
                return true;

            // The message depends on why editing is refused: the hub is still choosing, so only
            // the host may edit, or the teams are already confirmed.
            PvpTeamScreen.Flash(PvpTeams.HubChoosing ? "Only the host can change the ship rules." : "The ship rules are fixed once the teams are confirmed.");
            return false;
        }

        private static void ToggleTier(int tier)
        {
            if (!MayEdit())
                return;

            ShipRules.Change(rules =>
            {
                // Tiers is a string of tier digits. Adding tier 2 to "13" gives "132", and
                // removing it deletes that digit.
                string digit = tier.ToString();
                if (!rules.TierAllowed(tier))
                {
                    rules.Tiers += digit;
                }
                else if (rules.Tiers.Length > 1)
                {
                    rules.Tiers = rules.Tiers.Replace(digit, "");
                }
                else
                {
                    PvpTeamScreen.Flash("At least one tier stays allowed.");
                }
            });
            Redraw();
        }

        private static void CycleAlloys()
        {
            if (!MayEdit())
                return;

            ShipRules.Change(rules =>
            {
                // IndexOf gives -1 when the current value is not among the choices, so the cycle
                // restarts at the first choice. From the last choice it wraps to index 0.
                int index = Array.IndexOf(ShipRules.AlloyChoices, rules.MaxAlloys);
                rules.MaxAlloys = ShipRules.AlloyChoices[(index + 1) % ShipRules.AlloyChoices.Length];
            });
            Redraw();
        }

        private static void ToggleCategory(string category)
        {
            // The category is shown even when editing is refused, so clicking its button still
            // selects it.
            _selected = category;

            if (MayEdit())
            {
                ShipRules.Change(rules =>
                {
                    // Each click adds the category to the blocked set or removes it, toggling
                    // between the two states.
                    if (rules.BlockedCategories.Contains(category))
                        rules.BlockedCategories.Remove(category);
                    else
                        rules.BlockedCategories.Add(category);
                });
            }

            Redraw();
        }

        private static void ToggleBan(string code)
        {
            if (!MayEdit())
                return;

            ShipRules.Change(rules =>
            {
                // Each click adds the code to the banned set or removes it, toggling between the
                // two states.
                if (rules.Banned.Contains(code))
                    rules.Banned.Remove(code);
                else
                    rules.Banned.Add(code);
            });
            Redraw();
        }

        private static void Clear()
        {
            if (!MayEdit())
                return;

            ShipRules.Change(rules =>
            {
                // Resets every rule to its widest setting: all three tiers, no blocked categories,
                // no bans, and no alloy limit.
                rules.Tiers = "123";
                rules.BlockedCategories.Clear();
                rules.Banned.Clear();
                rules.MaxAlloys = int.MaxValue;
            });
            Redraw();
        }

        /// <summary>
        /// One line of Ship Customizer's list. Code is lower-cased and Category upper-cased, so
        /// lookups compare them in a single case.
        /// </summary>
        private sealed class Option
        {
            public string Code;
            public string Category;
            public int Tier;
            public string Name;
        }
    }
}
