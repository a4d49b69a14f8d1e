/*
 * Builds a text ship line that matches the hull rows in width and artwork but carries a bold name,
 * a second label and a value instead of a bar. The constructor assembles the icon plate, a
 * start-of-bar spike and a plate holding the two labels, then calls StartAs so a new row begins in
 * own-ship form. Callers fill Bold, Regular and Value directly. They call StartAs again to switch
 * the spike's artwork and width and how the plate meets it.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    // One ship's line in the game's own left readout: its icon in the game's diamond, a bold
    // name, a second line of text and a value. The start of the bar is the game's own spiked
    // end. Every colour and piece of artwork here is the game's; only the widths are ours.
    internal sealed class HudShipRow
    {
        // The width of a row, how far past it the plate reaches (3px), and the overhang of the
        // diamond around the icon (9px).
        public const float Width = 363f;
        public const float Left = 17f;
        const float Reach = 3f;
        public const float DiamondOverhang = 9f;

        /// <summary>
        /// Shared with HudHullRow, whose LOST label uses it; full red at full alpha.
        /// </summary>
        public static readonly Color LostRed = new Color32(0xff, 0x00, 0x00, 0xff);

        public readonly VisualElement Row;
        public readonly VisualElement Icon;
        public readonly Label Bold;     // The ship's name, in bold
        public readonly Label Regular;

        readonly VisualElement _start;
        readonly VisualElement _body;
        /// <summary>
        /// Both spike images are read once in the constructor, so StartAs can switch between them
        /// without looking anything up again.
        /// </summary>
        readonly StyleBackground _mainStart;
        readonly StyleBackground _subStart;

        public HudShipRow(VisualElement root, string prefix)
        {
            // Used only for the game's own artwork.
            var power = root.Q("PowerBarVE");
            var oxygen = root.Q("OxygenBarVE");
            _mainStart = Ui.GameArt(power?.Q("StartOfBar"), "main_hud_bars_bar_start");
            _subStart = Ui.GameArt(oxygen?.Q("StartOfBar"), "main_hud_bars_subbar_start");

            Row = Part(prefix + "Panel");
            Row.style.flexDirection = FlexDirection.Row;
            Row.style.alignItems = Align.Center;
            // 363 + 3 = 366px in all.
            Row.style.width = Width + Reach;
            Row.style.height = 22f;
            Row.style.flexShrink = 0;

            // The game's own diamond and ring around a ship icon.
            var iconBg = Part(prefix + "IconBg");
            iconBg.AddToClassList("bg-tint_gray");
            iconBg.style.backgroundImage = Ui.GameArt(root.Q("HullIconBg"), "shape_diamond_background");
            iconBg.style.width = 40f;
            iconBg.style.height = 40f;
            iconBg.style.flexShrink = 0;

            var iconBorder = Part(prefix + "IconBorder");
            iconBorder.style.backgroundImage = Ui.GameArt(root.Q("HullIconBorder"), "shape_diamond_border");
            iconBorder.style.flexGrow = 1;
            // 9px padding, one less than the hull row's 10px, gives the ship icon 22px instead of
            // 20px inside the same 40px diamond.
            Ui.Padding(iconBorder, 9f, 9f);

            Icon = Part(prefix + "Icon");
            Icon.style.flexGrow = 1;
            var icon = Ui.GameSprite("icon_ship_frigate");
            // When the frigate sprite is not found, the icon has no background until a caller sets
            // one.
            if (icon != null) Icon.style.backgroundImage = new StyleBackground(icon);
            Icon.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            iconBorder.Add(Icon);
            iconBg.Add(iconBorder);

            var barVE = Part(prefix + "BarVE");
            barVE.style.flexGrow = 1;
            barVE.style.flexDirection = FlexDirection.Row;
            barVE.style.height = 22f;
            barVE.style.alignItems = Align.Center;
            // A 6px pull of the plate behind the icon.
            barVE.style.translate = new Translate(-6f, 0f);

            // The game's own spiked start-of-bar; which one it is is set by StartAs.
            _start = Part(prefix + "StartOfBar");
            _start.AddToClassList("bg-tint_gray");
            _start.style.height = Length.Percent(100f);
            _start.style.flexShrink = 0;

            // The plate, which starts where the spike ends or tucks under it by 2px.
            _body = Part(prefix + "Plate");
            _body.AddToClassList("bg-color_gray");
            // Grows to fill whatever the spike and the value leave, so the row's total width stays
            // fixed whichever spike StartAs picks.
            _body.style.flexGrow = 1;
            _body.style.height = Length.Percent(100f);
            _body.style.flexDirection = FlexDirection.Row;
            _body.style.alignItems = Align.Center;

            Bold = Text(bold: true);
            Bold.style.marginRight = 8f;
            Regular = Text(bold: false);
            _body.Add(Bold);
            _body.Add(Regular);

            // The number, at the right of the row rather than in the bar.
            Value = new Label { name = prefix + "Value", pickingMode = PickingMode.Ignore };
            Value.AddToClassList("main-hud-label-bar");
            Value.AddToClassList("hud-resource__value");
            Value.AddToClassList("ui-text-color__white");
            Value.style.fontSize = 14f;
            Value.style.whiteSpace = WhiteSpace.NoWrap;
            // Overlaps the plate by 1px so no gap shows between the plate and the number.
            Value.style.marginLeft = -1f;
            Value.style.flexShrink = 0;

            barVE.Add(_start);
            barVE.Add(_body);
            barVE.Add(Value);
            Row.Add(iconBg);
            Row.Add(barVE);
            // A new row stays in own-ship form until StartAs(false) is called.
            StartAs(own: true);
        }

        public readonly Label Value;

        // The game's own spiked start-of-bar: `bar_start` (22px) for your own ship and
        // `subbar_start` (34px) for another.
        public void StartAs(bool own)
        {
            // Where the text starts: own ship 22 + 0 + 25 = 47px, other ship 34 − 2 + 15 = 47px,
            // so the name begins at the same place whichever spike is shown.
            _start.style.backgroundImage = own ? _mainStart : _subStart;
            _start.style.width = own ? 22 : 34;
            // Under the spike by 2px, which reads as part of the same shape.
            _body.style.marginLeft = own ? 0 : -2;
            // 25px clears a 22-pixel spike; the wider spike needs only 15px.
            _body.style.paddingLeft = own ? 25 : 15;
        }

        static VisualElement Part(string name)
        {
            return new VisualElement { name = name, pickingMode = PickingMode.Ignore };
        }

        static Label Text(bool bold)
        {
            var label = new Label { pickingMode = PickingMode.Ignore, style = { fontSize = 14f } };
            label.style.unityFontStyleAndWeight = bold ? FontStyle.Bold : FontStyle.Normal;
            label.style.color = Color.white;
            label.style.whiteSpace = WhiteSpace.NoWrap;
            label.style.unityTextAlign = TextAnchor.MiddleLeft;
            // Cleared so only the plate's padding and Bold's right margin decide where the text
            // sits.
            Ui.Margin(label, 0f, 0f, 0f, 0f);
            Ui.Padding(label, 0f, 0f);
            return label;
        }
    }
}
