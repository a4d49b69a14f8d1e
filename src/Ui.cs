/*
 * Builds UI Toolkit elements and overlay screens in the game's look. The plain helpers (Label,
 * Border, Padding, Margin, Fill, rows and columns) set inline styles. The Game* builders add class
 * names instead, and those only take effect once UseGameStyles has attached the game's loaded
 * sheets to the element or an ancestor. CreateOverlay copies a panel chosen by FindTemplate and
 * keeps that choice in static fields once one is found. GameSprite, GameTexture and GameArt go
 * through Find, which shares one asset sweep among every pending name and throttles repeat
 * searches for absent ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    /// <summary>Styling toolkit shared by the Fleet screens. The visual classes come from the
    /// game's own style sheets, so rows, lists, dividers and buttons look like the game's own screens.</summary>
    internal static class Ui
    {
        public static readonly Color Warning = new Color(1.0f, 0.45f, 0.35f, 1f);

        // The game's palette.
        public static readonly Color GameOrange = new Color32(246, 174, 60, 255);
        public static readonly Color GameDarkGrey = new Color32(48, 48, 48, 255);
        public static readonly Color GameLightGrey = new Color32(105, 106, 109, 255);
        public static readonly Color GameBrightGrey = new Color32(223, 223, 223, 255);
        public static readonly Color GameBackdrop = new Color32(0, 0, 0, 235);
        public static readonly Color GameItemBackground = new Color32(20, 19, 16, 255);

        /// <summary>
        /// Order matters: the first RequiredGameSheets entries are the ones whose absence
        /// UseGameStyles reports and counts as failure, while later entries are attached when
        /// present and skipped quietly otherwise.
        /// </summary>
        private static readonly string[] GameSheetNames =
            { "SharedUIColorTheme", "SharedUI_TextStyles", "SharedUI_Styles",
              "PopupBaseStyle", "SharedUI_Buttons", "SharedUI_AudioStyles", "ListScrollStyle", "ShipLoadoutStyles" };
        private const int RequiredGameSheets = 4;
        /// <summary>
        /// Both stay null until FindTemplate finds an on-screen panel; while the panel is null,
        /// every CreateOverlay call searches again, and once it is found it is reused without
        /// another search.
        /// </summary>
        private static PanelSettings _templatePanel;
        private static ThemeStyleSheet _templateTheme;

        // Sweeping the loaded assets (FindObjectsOfTypeAll) is the heavy part: remember every
        // asset a sweep finds, and cache misses briefly so absent assets aren't searched every call.
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Maps a name to the Time.unscaledTime of its last failed search; an entry younger than
        /// MissSeconds makes Find return null without sweeping, and every name kept here is looked
        /// for again by the next sweep for any name.
        /// </summary>
        private static readonly Dictionary<string, float> SpriteMisses = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> TextureMisses = new Dictionary<string, float>();
        private const float MissSeconds = 2f;

        /// <summary>A shared width for sections; zero lets a section share the window with its
        /// neighbours instead of taking a fixed pixel width.</summary>
        public const float SharedWidth = 0f;

        /// <summary>Tells the game's view event bus that the element has joined its panel, the way
        /// the game's own elements announce themselves. Does nothing while the element has no panel.</summary>
        public static void Announce(VisualElement element)
        {
            // Any exception from the publish is swallowed, so announcing never stops the caller
            // from finishing its screen.
            try
            {
                if (element.panel != null && CG.Client.ViewEventBus.Instance != null)
                {
                    CG.Client.ViewEventBus.Instance.VEAddedtoPanel.Publish(element, element.panel);
                }
            }
            catch
            {
            }
        }

        public static Label Label(string text, int size, Color color, bool bold = false)
        {
            // Clicks pass through the label, margins and padding are zeroed so only the parent's
            // layout spaces it, and text wraps instead of running past its box.
            var label = new Label(text)
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    fontSize = size,
                    color = color
                }
            };
            label.style.unityFontStyleAndWeight = bold ? FontStyle.Bold : FontStyle.Normal;
            Margin(label, 0, 0, 0, 0);
            Padding(label, 0, 0);
            label.style.whiteSpace = WhiteSpace.Normal;
            return label;
        }

        /// <summary>A left mouse click handler added through the game's unfiltered clickable, which
        /// keeps working while the game holds the pointer captured, plus the game's UI sounds like
        /// its own elements have.</summary>
        public static Clickable Click(VisualElement element, Action onClick)
        {
            // Exceptions from onClick are caught and logged here, so a failing handler never
            // escapes into the UI event dispatch.
            var clickable = new Clickable(() =>
            {
                try
                {
                    onClick();
                }
                catch (Exception ex)
                {
                    Log.Failure("Handling a click in Void Crew Fleet", ex);
                }
            });

            UI.UItoolkitExtensionMethods.AddUnfilteredClickable(element, clickable, MouseButton.LeftMouse);
            // Sounds are optional: any failure while adding them is ignored, and the click handler
            // is already attached.
            try { UI.Core.Audio.UIAudioProvider.AddSounds(element, "list"); } catch { }
            return clickable;
        }

        public static void Border(VisualElement element, float width, Color color)
        {
            element.style.borderLeftWidth = width;
            element.style.borderRightWidth = width;
            element.style.borderTopWidth = width;
            element.style.borderBottomWidth = width;
            element.style.borderLeftColor = color;
            element.style.borderRightColor = color;
            element.style.borderTopColor = color;
            element.style.borderBottomColor = color;
        }

        public static void Radius(VisualElement element, float radius)
        {
            element.style.borderTopLeftRadius = radius;
            element.style.borderTopRightRadius = radius;
            element.style.borderBottomLeftRadius = radius;
            element.style.borderBottomRightRadius = radius;
        }

        public static void Padding(VisualElement element, float vertical, float horizontal)
        {
            element.style.paddingTop = vertical;
            element.style.paddingBottom = vertical;
            element.style.paddingLeft = horizontal;
            element.style.paddingRight = horizontal;
        }

        /// <summary>
        /// Arguments run top, right, bottom, left, the same order as the CSS margin shorthand.
        /// </summary>
        public static void Margin(VisualElement element, float top, float right, float bottom, float left)
        {
            element.style.marginTop = top;
            element.style.marginRight = right;
            element.style.marginBottom = bottom;
            element.style.marginLeft = left;
        }

        public static void Fill(VisualElement element)
        {
            // Absolute position with all four offsets at zero stretches the element over its
            // parent's box and takes it out of the flex flow, so it lies on top of its siblings.
            element.style.position = Position.Absolute;
            element.style.left = 0;
            element.style.top = 0;
            element.style.right = 0;
            element.style.bottom = 0;
        }

        public static VisualElement HorizontalRow(float gap = 0f)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            // Children are centred across the row's height.
            row.style.alignItems = Align.Center;

            // The gap only becomes a bottom margin spacing this row from the next sibling; zero or
            // a negative gap leaves the margin unset.
            if (gap > 0f) row.style.marginBottom = gap;
            return row;
        }

        /// <summary>A vertical stack.</summary>
        public static VisualElement Column()
        {
            return new VisualElement { style = { flexDirection = FlexDirection.Column } };
        }

        /// <summary>A screen that sits on top of the game's interface. Its panel is a copy of the
        /// highest-sorted screen panel the game has, lifted at least ten above it and kept below
        /// 30000, with the game's most used theme. Null while the game has no panel to copy.</summary>
        public static UIDocument CreateOverlay(string name, int sortingOrder)
        {
            if (_templatePanel == null)
            {
                FindTemplate();
            }

            PanelSettings template = _templatePanel;
            if (template == null) return null;

            // Instantiate copies the settings, so renaming and re-sorting never changes the game's
            // own panel.
            PanelSettings panel = UnityEngine.Object.Instantiate(template);
            panel.name = name + " panel";
            // Example: a request of 100 over a template at 500 gives max(100, 510) = 510, and a
            // request of 29995 is capped at 29990. With a template at 29985, the result is 29990,
            // only five above it.
            panel.sortingOrder = Mathf.Min(Mathf.Max(sortingOrder, template.sortingOrder + 10), 29990);
            // With clearColor off, the panel does not clear the colour buffer before drawing, so
            // the game's image stays visible beneath it.
            panel.clearColor = false;
            if (_templateTheme != null)
            {
                panel.themeStyleSheet = _templateTheme;
            }

            var host = new GameObject(name);
            // The host survives scene loads, and nothing here ever destroys it.
            UnityEngine.Object.DontDestroyOnLoad(host);
            var document = host.AddComponent<UIDocument>();
            document.panelSettings = panel;
            return document;
        }

        private static void FindTemplate()
        {
            PanelSettings best = null;
            var themes = new Dictionary<ThemeStyleSheet, int>();
            // Only the documents returned by FindObjectsOfType are examined, so a panel is found
            // only while a live document uses it.
            foreach (UIDocument document in UnityEngine.Object.FindObjectsOfType<UIDocument>())
            {
                PanelSettings panel = document != null ? document.panelSettings : null;
                // A panel that renders into a target texture is not drawn on screen, so it cannot
                // serve as a template.
                if (panel == null || panel.targetTexture != null) continue;

                // Panels at 30000 or above are never chosen, which keeps CreateOverlay's cap above
                // the template. When sorting orders tie, the first panel found wins.
                if (panel.sortingOrder < 30000 && (best == null || panel.sortingOrder > best.sortingOrder))
                {
                    best = panel;
                }

                if (panel.themeStyleSheet != null)
                {
                    // A missing key leaves count at zero, so the first use of a theme stores 1.
                    themes.TryGetValue(panel.themeStyleSheet, out int count);
                    themes[panel.themeStyleSheet] = count + 1;
                }
            }

            ThemeStyleSheet theme = null;
            int most = 0;
            foreach (KeyValuePair<ThemeStyleSheet, int> pair in themes)
            {
                // Strict comparison: with three panels on theme A and one on B, A wins; on a tie,
                // whichever theme the dictionary enumerates first is kept.
                if (pair.Value > most)
                {
                    theme = pair.Key;
                    most = pair.Value;
                }
            }

            _templatePanel = best;
            _templateTheme = theme;
        }

        /// <summary>Adds the game's loaded style sheets, which the class names below come from.
        /// Returns whether the required ones were all found.</summary>
        public static bool UseGameStyles(VisualElement element)
        {
            var found = new Dictionary<string, StyleSheet>();
            // Every call sweeps all loaded style sheets; nothing is cached. When two sheets share
            // a name, the first one found is used.
            foreach (StyleSheet sheet in Resources.FindObjectsOfTypeAll<StyleSheet>())
            {
                if (sheet != null && Array.IndexOf(GameSheetNames, sheet.name) >= 0 && !found.ContainsKey(sheet.name))
                {
                    found[sheet.name] = sheet;
                }
            }

            var missing = new List<string>();
            for (int i = 0; i < GameSheetNames.Length; i++)
            {
                if (found.TryGetValue(GameSheetNames[i], out StyleSheet sheet))
                {
                    // Sheets the element already has are skipped, so calling this again does not
                    // stack duplicates.
                    if (!element.styleSheets.Contains(sheet)) element.styleSheets.Add(sheet);
                }
                else if (i < RequiredGameSheets)
                {
                    missing.Add(GameSheetNames[i]);
                }
            }

            if (missing.Count > 0)
            {
                Log.Warn("The game's style sheets " + string.Join(", ", missing.ToArray())
                    + " aren't loaded: a Fleet screen uses its own look instead.");
            }

            // True even when optional sheets were missing, since only the first RequiredGameSheets
            // names count.
            return missing.Count == 0;
        }

        /// <summary>A button with the game's own look. The click is the game's own handler too:
        /// the clickable wiring and the hover and press sounds the game's buttons play.</summary>
        public static Button GameButton(string text, Action onClick, params string[] classes)
        {
            // Caller classes are added first, in the order given, then the two audio classes.
            var button = new Button { text = text };
            foreach (string name in classes)
            {
                button.AddToClassList(name);
            }

            button.AddToClassList("audio-hover__button");
            button.AddToClassList("audio-click__button");
            // The handler is wrapped the same way as in Click, so a throwing onClick is logged
            // rather than thrown out of the button.
            UI.UItoolkitExtensionMethods.AddClickedEvent(button, () =>
            {
                try
                {
                    onClick();
                }
                catch (Exception ex)
                {
                    Log.Failure("Handling a click in Void Crew Fleet", ex);
                }
            });
            try { UI.Core.Audio.UIAudioProvider.AddSounds(button, "list"); } catch { }
            return button;
        }

        /// <summary>Text with one of the game's text classes (ui-text-size__large and the
        /// like), so a caption scales and colours the way the game's own menus do.</summary>
        public static Label GameLabel(string text, params string[] classes)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            foreach (string name in classes)
            {
                label.AddToClassList(name);
            }

            return label;
        }

        /// <summary>Bold text with a black drop shadow, for contrast over a bright background.</summary>
        public static Label HudLabel(string text, int size, Color color)
        {
            // Built on Label, so it keeps zero margins, wrapping and click pass-through, and is
            // always bold.
            Label label = Label(text, size, color, true);
            label.style.textShadow = new StyleTextShadow(new TextShadow
            {
                offset = new Vector2(1f, 1f),
                blurRadius = 1f,
                color = Color.black
            });
            return label;
        }

        /// <summary>A loaded sprite by name. Null while unloaded (retried on a throttle).</summary>
        public static Sprite GameSprite(string name)
        {
            return Find(name, Sprites, SpriteMisses);
        }

        /// <summary>A loaded texture by name. Null while unloaded (retried on a throttle).</summary>
        public static Texture2D GameTexture(string name)
        {
            return Find(name, Textures, TextureMisses);
        }

        private static T Find<T>(string name, Dictionary<string, T> found, Dictionary<string, float> missed)
            where T : UnityEngine.Object
        {
            // The Unity null check treats a destroyed asset as absent, so a stale cache entry
            // leads to a fresh search.
            if (found.TryGetValue(name, out T asset) && asset != null) return asset;

            float now = Time.unscaledTime;
            // Example: "a" fails at time 10. A call at 11 returns null at once, since 11 - 10 < 2.
            // A call at 12.5 sweeps again.
            if (missed.TryGetValue(name, out float tried) && now - tried < MissSeconds)
            {
                return null;
            }

            // Stamped before the sweep, so the requested name is in the wanted set built from
            // missed.
            missed[name] = now;

            // One sweep of the loaded assets serves every name asked for since the last one, so
            // each of several requests in a pass costs a dictionary look-up, not another sweep.
            var wanted = new HashSet<string>(missed.Keys);
            foreach (KeyValuePair<string, T> pair in found)
            {
                // Cached entries whose asset has been destroyed join the sweep so they can be
                // replaced.
                if (pair.Value == null) wanted.Add(pair.Key);
            }

            foreach (T candidate in Resources.FindObjectsOfTypeAll<T>())
            {
                if (candidate == null) continue;
                string assetName = candidate.name;
                // Remove both tests membership and takes the name off the list. If several assets
                // share a name, only the first one found is cached.
                if (wanted.Remove(assetName))
                {
                    found[assetName] = candidate;
                    missed.Remove(assetName);
                    // The sweep stops early once every wanted name has been found.
                    if (wanted.Count == 0) break;
                }
            }

            foreach (string unfound in wanted)
            {
                // Every name still missing gets a fresh stamp, so none of them is searched again
                // until MissSeconds have passed.
                missed[unfound] = now;
            }

            return found.TryGetValue(name, out asset) && asset != null ? asset : null;
        }

        /// <summary>An element's own art, falling back to a loaded texture by name, and to no
        /// background when neither exists.</summary>
        public static StyleBackground GameArt(VisualElement source, string texture)
        {
            if (source != null)
            {
                // resolvedStyle holds the computed background, so art set through a style sheet
                // class counts as well as inline art.
                Background background = source.resolvedStyle.backgroundImage;
                if (background.texture != null || background.sprite != null ||
                    background.vectorImage != null || background.renderTexture != null)
                {
                    return new StyleBackground(background);
                }
            }

            Texture2D asset = GameTexture(texture);
            // An explicit none keyword, so assigning the result removes any background rather than
            // leaving one to a style sheet.
            return asset != null ? new StyleBackground(asset) : new StyleBackground(StyleKeyword.None);
        }

        /// <summary>A section divider: a row holding the game's repeating decoration bar, styled by
        /// the game's style sheets.</summary>
        public static VisualElement GameDecoBar()
        {
            // The fixed 15-pixel height and zero shrink keep the bar visible when the parent runs
            // short of space.
            var repeat = new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    flexDirection = FlexDirection.Row,
                    height = 15,
                    flexShrink = 0
                }
            };

            // The inner bar has no inline look; it stays blank unless the game's sheets that
            // define its class are attached.
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("metem-decorative-bar-repeating");
            repeat.Add(bar);
            return repeat;
        }

        /// <summary>A titled subpanel built from the game's own classes: ship-loadout-subpanel for
        /// the box, loadout-panel-header and the game's text classes for the title, and the game's
        /// dividers around the content.</summary>
        public static VisualElement GameSection(string title, float width, out Label header,
            out VisualElement content)
        {
            var section = new VisualElement();
            section.AddToClassList("ship-loadout-subpanel");
            // A positive width fixes the section's size; zero, like SharedWidth, or a negative
            // value makes it flexible.
            if (width > 0f)
            {
                section.style.width = width;
            }
            else
            {
                // Without a width, sections share the window between them.
                section.style.flexGrow = 1f;
                // Flex-basis zero with flex-grow one sizes sections from free space alone, so two
                // such sections in a row split it evenly whatever their content.
                section.style.flexBasis = 0f;
            }

            // A zero minimum width lets the section shrink below its content's width instead of
            // pushing past the window.
            section.style.minWidth = 0f;
            section.style.paddingLeft = 10;
            section.style.paddingRight = 10;

            header = GameLabel(title, "ui-text-size__large", "ui-text-color__white",
                "loadout-panel-header", "ui-text-dropshadow");
            // The inline bold overrides any weight the classes set.
            header.style.unityFontStyleAndWeight = FontStyle.Bold;
            section.Add(header);

            // The dividers sit on both sides of content, so callers fill content through the out
            // parameter without disturbing the frame.
            section.Add(GameDivider());

            content = new VisualElement();
            content.style.flexGrow = 1;
            content.style.paddingLeft = 5;
            content.style.paddingRight = 5;
            content.style.marginTop = 6;
            content.style.marginBottom = 6;
            section.Add(content);

            section.Add(GameDivider());
            return section;
        }

        /// <summary>The game's thin dividing line: its own box-border class, with the edges in the
        /// colour given, if any.</summary>
        public static VisualElement GameDivider(Color? color = null)
        {
            var divider = new VisualElement { pickingMode = PickingMode.Ignore };
            divider.AddToClassList("metem-decorative__box-border");
            divider.style.flexShrink = 0;

            // With a colour, only the left, right and bottom edges are recoloured; the top edge
            // keeps whatever the class gives it.
            if (color.HasValue)
            {
                divider.style.borderLeftColor = color.Value;
                divider.style.borderRightColor = color.Value;
                divider.style.borderBottomColor = color.Value;
            }

            return divider;
        }
    }
}
