/*
 * Keeps one prompt row on a HUD overlay, fed by named sources that each hold a priority and a
 * text. Set stores or removes a source's entry and calls Refresh only when something changed.
 * Refresh picks the highest-priority text and either hides the row or splits the text into a key
 * box and a label. Ensure builds the overlay and row lazily, the first time there is text to show,
 * and builds a new row when the old one has no panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    /// A small "press [E] to punch" prompt shown below the middle of the screen while the
    /// local player could perform that actor's context action. One row, one hint at a time:
    /// the highest-priority source wins and dropping it falls back to the next.
    internal static class ActionHint
    {
        // Higher wins.
        public const int PunchPriority = 0;
        public const int HackPriority = 10;

        private static readonly Dictionary<string, KeyValuePair<int, string>> Texts = new Dictionary<string, KeyValuePair<int, string>>();
        private static UIDocument _document;
        private static VisualElement _row;
        private static Label _key;
        private static Label _label;

        /// Null (or empty) removes the hint.
        public static void Set(string source, int priority, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Removing a source that was never set changes nothing, so no refresh.
                if (!Texts.Remove(source)) return;
            }
            else
            {
                KeyValuePair<int, string> existing;
                // Repeated calls with identical priority and text return here without touching the
                // UI.
                if (Texts.TryGetValue(source, out existing) && existing.Key == priority && existing.Value == text) return;
                Texts[source] = new KeyValuePair<int, string>(priority, text);
            }
            Refresh();
        }

        private static void Refresh()
        {
            string text = null;
            var best = int.MinValue;
            foreach (var hint in Texts.Values)
            {
                // Only a strictly higher priority replaces the current pick, so equal priorities
                // keep whichever entry the dictionary yields first.
                if (hint.Key <= best) continue;
                best = hint.Key;
                text = hint.Value;
            }

            if (text == null)
            {
                // Hiding never calls Ensure, so with no hints nothing gets created.
                if (_row != null) _row.style.display = DisplayStyle.None;
                return;
            }

            // If the overlay cannot be built, the hint is dropped; the next change retries.
            if (!Ensure()) return;

            // "[E]  punch" -> key box; anything else is one label, so callers don't all invent a format.
            var split = text.IndexOf("  ", System.StringComparison.Ordinal);
            // For "[E]  punch", split is 3, giving key "[E]" and label "punch". A leading double
            // space gives split 0, so the whole untrimmed text becomes the label.
            var key = split > 0 ? text.Substring(0, split).Trim() : null;
            _key.text = key ?? "";
            _key.style.display = string.IsNullOrEmpty(key) ? DisplayStyle.None : DisplayStyle.Flex;
            _label.text = split > 0 ? text.Substring(split).Trim() : text;
            _row.style.display = DisplayStyle.Flex;
        }

        private static bool Ensure()
        {
            // A row detached from its panel is rebuilt, reusing the existing document.
            if (_row != null && _row.panel != null) return true;

            if (_document == null)
            {
                _document = Ui.CreateOverlay("Void Crew Fleet action hint", 4000);
                if (_document == null) return false;
            }
            var root = _document.rootVisualElement;
            if (root == null) return false;
            // Ignored picking lets pointer events pass through the overlay.
            root.pickingMode = PickingMode.Ignore;

            _row = new VisualElement { pickingMode = PickingMode.Ignore };
            _row.style.position = Position.Absolute;
            _row.style.left = 0f;
            _row.style.right = 0f;
            _row.style.top = new Length(57f, LengthUnit.Percent);
            _row.style.flexDirection = FlexDirection.Row;
            _row.style.justifyContent = Justify.Center;
            _row.style.alignItems = Align.Center;

            _key = Ui.HudLabel("", 17, Color.white);
            _key.style.backgroundColor = new Color(0f, 0f, 0f, 0.55f);
            Ui.Border(_key, 2f, Color.white);
            Ui.Radius(_key, 3f);
            Ui.Padding(_key, 1f, 8f);
            _key.style.marginRight = 10f;
            _key.style.unityTextAlign = TextAnchor.MiddleCenter;
            _row.Add(_key);

            _label = Ui.HudLabel("", 19, Color.white);
            _row.Add(_label);

            // Starts hidden; Refresh shows it only after filling both labels.
            _row.style.display = DisplayStyle.None;
            root.Add(_row);
            return true;
        }
    }
}
