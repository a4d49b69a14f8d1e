/*
 * Builds UI Toolkit elements for these screens in two ways: inline-styled factories (Label,
 * Button, HorizontalRow, Column) composed from small helpers that set all four sides of a border,
 * radius, padding or margin, and Game* factories that rely on class names from the game's own
 * style sheets. Those classes only take effect once UseGameStyles has attached the sheets to an
 * ancestor, and it reports whether the required ones were found so a caller can fall back to the
 * inline look. CreateOverlay makes a separate, persistent UIDocument whose panel settings are
 * copied from an existing panel. The only shared state is the sprite cache that GameSprite fills
 * lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CG.Client;
using UI;
using UI.Core.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet;

internal static class Ui
{
    /// <summary>
    /// Palette for elements styled inline rather than by game classes; Button takes ButtonColor,
    /// ButtonHover and Text from it.
    /// </summary>
    public static readonly Color Gold = new Color(0.96f, 0.71f, 0.22f, 1f);
    public static readonly Color Window = new Color(0.06f, 0.065f, 0.07f, 0.97f);
    public static readonly Color Backdrop = new Color(0f, 0f, 0f, 0.6f);
    public static readonly Color Row = new Color(0.13f, 0.135f, 0.14f, 1f);
    public static readonly Color RowHover = new Color(0.22f, 0.225f, 0.23f, 1f);
    public static readonly Color ButtonColor = new Color(0.17f, 0.175f, 0.18f, 0.95f);
    public static readonly Color ButtonHover = new Color(0.30f, 0.30f, 0.31f, 0.95f);
    public static readonly Color Text = new Color(0.93f, 0.93f, 0.93f, 1f);
    public static readonly Color TextDim = new Color(0.62f, 0.63f, 0.65f, 1f);
    public static readonly Color Warning = new Color(1f, 0.45f, 0.35f, 1f);
    public static readonly Color TeamA = new Color(0.30f, 0.65f, 1f, 1f);
    public static readonly Color TeamB = new Color(1f, 0.42f, 0.30f, 1f);

    // Colors of the game's own screens
    public static readonly Color GameOrange = new Color32(246, 174, 60, 255);
    public static readonly Color GameDarkGrey = new Color32(48, 48, 48, 255);
    public static readonly Color GameLightGrey = new Color32(105, 106, 109, 255);
    public static readonly Color GameBrightGrey = new Color32(223, 223, 223, 255);
    public static readonly Color GameLightBlue = new Color32(189, 231, 251, 255);
    public static readonly Color GameDecoBrown = new Color32(94, 84, 74, 255);
    public static readonly Color GameBackdrop = new Color32(0, 0, 0, 235);
    public static readonly Color GameItemBackground = new Color32(20, 19, 16, 255);

    /// <summary>
    /// Sprites found by name, filled by GameSprite; an entry whose Unity object was destroyed
    /// compares equal to null and is looked up again.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

    // The files that hold the game's own style classes.
    // The first RequiredGameSheets of them are needed for the game's look; the rest are optional.
    private static readonly string[] GameSheetNames =
    {
        "SharedUIColorTheme",
        "SharedUI_TextStyles",
        "SharedUI_Styles",
        "PopupBaseStyle",
        "SharedUI_Buttons",
        "SharedUI_AudioStyles",
        "ListScrollStyle",
        "ShipLoadoutStyles"
    };

    /// <summary>
    /// With this value of 4, SharedUIColorTheme through PopupBaseStyle must all be loaded for
    /// UseGameStyles to return true; the other four may be absent.
    /// </summary>
    private const int RequiredGameSheets = 4;

    public static Label Label(string text, int size, Color color, bool bold = false)
    {
        // Ignoring picking lets pointer events pass through to the parent, so a label inside
        // Button never swallows its click.
        Label label = new Label(text)
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                fontSize = size,
                color = color
            }
        };
        label.style.unityFontStyleAndWeight = bold ? FontStyle.Bold : FontStyle.Normal;
        // Zeroed margin and padding replace the default label spacing, so layout comes only from
        // the containers.
        Margin(label, 0, 0, 0, 0);
        Padding(label, 0, 0);
        // Normal white space lets long text wrap instead of overflowing its parent.
        label.style.whiteSpace = WhiteSpace.Normal;
        return label;
    }

    public static VisualElement Button(string text, Action onClick, int size = 20)
    {
        // A plain VisualElement rather than a UI Toolkit Button, so it carries only the look set
        // here; its single Label child is what SetButtonText finds.
        VisualElement button = new VisualElement
        {
            style =
            {
                flexDirection = FlexDirection.Row,
                alignItems = Align.Center,
                justifyContent = Justify.Center
            }
        };
        Padding(button, 6, 14);
        // The right margin of 6 spaces buttons that sit side by side in a row.
        Margin(button, 0, 6, 0, 0);
        Radius(button, 3);
        Border(button, 1, new Color(1f, 1f, 1f, 0.18f));
        button.style.backgroundColor = ButtonColor;
        button.Add(Label(text, size, Text, true));
        // The normal color passed here must match the background set above, or leaving the button
        // would restore a different color.
        Hover(button, ButtonColor, ButtonHover);
        Click(button, onClick);
        return button;
    }

    public static void SetButtonText(VisualElement button, string text)
    {
        // Q finds the first Label descendant; on an element without one nothing changes.
        Label label = button.Q<Label>();
        if (label != null)
        {
            label.text = text;
        }
    }

    public static Clickable Click(VisualElement element, Action onClick)
    {
        // Wrapping the handler means an exception is logged rather than thrown out of the event
        // dispatch.
        Clickable clickable = new Clickable(() =>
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
        // Deliberately without the game's audio filter.
        element.AddUnfilteredClickable(clickable);
        // Sounds are best effort: any exception is swallowed and the click still works, only
        // silently.
        try
        {
            UIAudioProvider.AddSounds(element, "list");
        }
        catch
        {
        }
        // Returned so a caller can keep the manipulator, for example to remove it later.
        return clickable;
    }

    public static void Hover(VisualElement element, Color normal, Color hover)
    {
        // Each call registers another pair of callbacks; the inline color overrides any background
        // set by style classes.
        element.RegisterCallback<PointerEnterEvent>(e => element.style.backgroundColor = hover);
        element.RegisterCallback<PointerLeaveEvent>(e => element.style.backgroundColor = normal);
    }

    // Tells the game's view event bus that the element was added to its panel.
    public static void Announce(VisualElement element)
    {
        try
        {
            // Nothing is published until the element is attached to a panel, so this must be
            // called after adding it to the tree.
            if (element.panel != null && ViewEventBus.Instance != null)
            {
                ViewEventBus.Instance.VEAddedtoPanel.Publish(element, element.panel);
            }
        }
        catch
        {
        }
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

    /// <summary>
    /// Vertical goes to top and bottom, horizontal to left and right: Padding(button, 6, 14) gives
    /// 6 above and below and 14 on each side.
    /// </summary>
    public static void Padding(VisualElement element, float vertical, float horizontal)
    {
        element.style.paddingTop = vertical;
        element.style.paddingBottom = vertical;
        element.style.paddingLeft = horizontal;
        element.style.paddingRight = horizontal;
    }

    /// <summary>
    /// Arguments run clockwise from the top, as in CSS margin shorthand.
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
        // Absolute position with all four offsets at 0 stretches the element over its parent's
        // box, outside the flex flow of its siblings.
        element.style.position = Position.Absolute;
        element.style.left = 0;
        element.style.top = 0;
        element.style.right = 0;
        element.style.bottom = 0;
    }

    public static VisualElement HorizontalRow(float gap = 0f)
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        // The gap is space below the row, not between its children; zero or a negative value
        // leaves the margin unset.
        if (gap > 0f)
        {
            row.style.marginBottom = gap;
        }
        return row;
    }

    public static VisualElement Column()
    {
        return new VisualElement
        {
            style =
            {
                flexDirection = FlexDirection.Column
            }
        };
    }

    // A separate UI document on its own panel.
    public static UIDocument CreateOverlay(string name, int sortingOrder)
    {
        // Copies the highest-sorted panel below 30000 that doesn't render to a texture,
        // places the copy above it, and gives it the theme style sheet most panels use.
        PanelSettings source = null;
        // Counts how many panels use each theme style sheet so the copy can take the most common
        // one.
        Dictionary<ThemeStyleSheet, int> used = new Dictionary<ThemeStyleSheet, int>();
        foreach (UIDocument document in UnityEngine.Object.FindObjectsOfType<UIDocument>())
        {
            PanelSettings panel = document != null ? document.panelSettings : null;
            // Panels that render to a texture are skipped both as a source and in the theme count.
            if (panel == null || panel.targetTexture != null)
            {
                continue;
            }
            // Only panels below 30000 can be the source, so the copy stays under that order.
            if (panel.sortingOrder < 30000f && (source == null || panel.sortingOrder > source.sortingOrder))
            {
                source = panel;
            }
            if (panel.themeStyleSheet != null)
            {
                used.TryGetValue(panel.themeStyleSheet, out int count);
                used[panel.themeStyleSheet] = count + 1;
            }
        }
        if (source == null)
        {
            // With no usable panel there is no overlay; callers must handle null.
            return null;
        }

        // Instantiate copies the settings asset, so the changes below leave the source panel
        // untouched.
        PanelSettings settings = UnityEngine.Object.Instantiate(source);
        settings.name = name + " panel";
        // Requesting 100 over a source at 500 gives max(100, 510) = 510; requesting 40000 is
        // clamped to 29990, as is a source at 29995 whose 30005 exceeds the cap.
        settings.sortingOrder = Mathf.Min(Mathf.Max(sortingOrder, source.sortingOrder + 10f), 29990f);
        // Without clearing, the panel draws over whatever is beneath it instead of wiping it.
        settings.clearColor = false;
        ThemeStyleSheet theme = null;
        int best = 0;
        foreach (KeyValuePair<ThemeStyleSheet, int> pair in used)
        {
            // Strict comparison means a tie keeps the sheet met first in dictionary enumeration.
            if (pair.Value > best)
            {
                theme = pair.Key;
                best = pair.Value;
            }
        }
        if (theme != null)
        {
            settings.themeStyleSheet = theme;
        }

        GameObject container = new GameObject(name);
        // The GameObject survives scene loads and nothing here destroys it; the caller owns its
        // lifetime.
        UnityEngine.Object.DontDestroyOnLoad(container);
        UIDocument document2 = container.AddComponent<UIDocument>();
        document2.panelSettings = settings;
        return document2;
    }

    // Adds the game's own loaded style sheets to the element, keeping the ones it already has.
    // Returns false when one of the required sheets isn't loaded.
    public static bool UseGameStyles(VisualElement element)
    {
        Dictionary<string, StyleSheet> sheets = new Dictionary<string, StyleSheet>();
        // FindObjectsOfTypeAll returns every loaded sheet, including ones no panel uses; for a
        // repeated name the first one found is kept.
        foreach (StyleSheet sheet in Resources.FindObjectsOfTypeAll<StyleSheet>())
        {
            if (sheet != null && Array.IndexOf(GameSheetNames, sheet.name) >= 0 && !sheets.ContainsKey(sheet.name))
            {
                sheets[sheet.name] = sheet;
            }
        }
        List<string> missing = new List<string>();
        for (int i = 0; i < GameSheetNames.Length; i++)
        {
            if (sheets.TryGetValue(GameSheetNames[i], out StyleSheet sheet))
            {
                // Skipping sheets already present makes repeated calls on the same element
                // harmless.
                if (!element.styleSheets.Contains(sheet))
                {
                    element.styleSheets.Add(sheet);
                }
            }
            else if (i < RequiredGameSheets)
            {
                // Only required sheets are reported; a missing optional sheet is skipped without
                // notice.
                missing.Add(GameSheetNames[i]);
            }
        }
        if (missing.Count > 0)
        {
            Log.Warn("The game's style sheets " + string.Join(", ", missing.ToArray()) + " aren't loaded: a Fleet screen uses its own look instead.");
        }
        // True when every required sheet was found, even if optional ones were missing.
        return missing.Count == 0;
    }

    // A button styled by the given game classes, with the game's sound reactions.
    public static Button GameButton(string text, Action onClick, params string[] classes)
    {
        // A real Button whose look comes only from the given classes, so it needs the game sheets
        // on an ancestor to appear styled.
        Button button = new Button { text = text };
        foreach (string name in classes)
        {
            button.AddToClassList(name);
        }
        // These two class names mark the button for the game's hover and click audio.
        button.AddToClassList("audio-hover__button");
        button.AddToClassList("audio-click__button");
        // Same handling as Click: an exception from the handler is logged instead of propagating.
        button.AddClickedEvent(() =>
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
        try
        {
            UIAudioProvider.AddSounds(button, "list");
        }
        catch
        {
        }
        return button;
    }

    public static Label GameLabel(string text, params string[] classes)
    {
        // Styling comes only from the classes passed; picking is ignored as in Label.
        Label label = new Label(text) { pickingMode = PickingMode.Ignore };
        foreach (string name in classes)
        {
            label.AddToClassList(name);
        }
        return label;
    }

    // A bold label with a dark text shadow
    public static Label HudLabel(string text, int size, Color color)
    {
        Label label = Label(text, size, color, true);
        // A 1-pixel offset right and down with a 1-pixel blur.
        label.style.textShadow = new StyleTextShadow(new TextShadow
        {
            offset = new Vector2(1, 1),
            blurRadius = 1,
            color = Color.black
        });
        return label;
    }

    public static Sprite GameSprite(string name)
    {
        // A destroyed cached sprite compares equal to null, so the search below runs again.
        if (Sprites.TryGetValue(name, out Sprite cached) && cached != null)
        {
            return cached;
        }
        // A linear scan of every loaded sprite, keeping the first with an exact name match; a miss
        // is not cached, so a sprite loaded later is found on a later call.
        foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
        {
            if (sprite == null || sprite.name != name)
            {
                continue;
            }
            Sprites[name] = sprite;
            return sprite;
        }
        return null;
    }

    // A thin bar filled with the game's repeating decorative style
    public static VisualElement GameDecoBar()
    {
        // The height of 15 with no shrinking keeps the bar visible in a crowded column.
        VisualElement bar = new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                flexDirection = FlexDirection.Row,
                height = 15,
                flexShrink = 0
            }
        };
        // The fill is given no size here; its dimensions come from the decorative class.
        VisualElement fill = new VisualElement { pickingMode = PickingMode.Ignore };
        fill.AddToClassList("metem-decorative-bar-repeating");
        bar.Add(fill);
        return bar;
    }

    // A panel with a title and dividers, in the game's loadout style
    public static VisualElement GameSection(string title, float width, out Label header, out VisualElement content)
    {
        // Header and content come back through out parameters so the caller can retitle the
        // section and fill its body.
        VisualElement section = new VisualElement();
        section.AddToClassList("ship-loadout-subpanel");
        section.style.width = width;
        // An item's name is longer than its cell: flexbox must not widen the panel to show it
        section.style.minWidth = 0;
        section.style.paddingLeft = 10;
        section.style.paddingRight = 10;

        header = GameLabel(title, "ui-text-size__large", "ui-text-color__white", "loadout-panel-header", "ui-text-dropshadow");
        header.style.unityFontStyleAndWeight = FontStyle.Bold;
        section.Add(header);
        section.Add(GameDivider());
        content = new VisualElement();
        // Growing lets the content take the space between the two dividers, keeping the lower
        // divider at the bottom of the section.
        content.style.flexGrow = 1;
        content.style.paddingLeft = 5;
        content.style.paddingRight = 5;
        content.style.marginTop = 6;
        content.style.marginBottom = 6;
        section.Add(content);
        section.Add(GameDivider());
        return section;
    }

    // One row of a list on the game's dark grey background
    public static VisualElement GameListRow()
    {
        // SpaceBetween pushes the first child to the left edge and the last to the right, for
        // example a name and its value; the minimum height of 34 keeps rows even.
        return new VisualElement
        {
            style =
            {
                flexDirection = FlexDirection.Row,
                alignItems = Align.Center,
                justifyContent = Justify.SpaceBetween,
                flexShrink = 0,
                minHeight = 34,
                backgroundColor = GameDarkGrey,
                paddingLeft = 10,
                paddingRight = 10,
                paddingTop = 3,
                paddingBottom = 3,
                marginBottom = 4
            }
        };
    }

    public static VisualElement GameDivider(Color? color = null)
    {
        VisualElement line = new VisualElement { pickingMode = PickingMode.Ignore };
        line.AddToClassList("metem-decorative__box-border");
        line.style.flexShrink = 0;
        // Only the left, right and bottom border colors are replaced; the top keeps the color from
        // the class.
        if (color.HasValue)
        {
            line.style.borderLeftColor = color.Value;
            line.style.borderRightColor = color.Value;
            line.style.borderBottomColor = color.Value;
        }
        return line;
    }
}
