/*
 * Builds one ship's hull line as a tree of UI Toolkit elements, then keeps it in step with the
 * ship's hull. The constructor assembles the icon plate, the bar and the value label once, and
 * keeps references to the pieces that change. Show is then called repeatedly with hull and
 * repairable fractions and a lost flag. It rewrites widths, text, colour and tint classes only
 * when the rounded percentages or the lost flag differ from the last call. SetIcon swaps the ship
 * picture, which stays hidden behind a skull while the ship is lost.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    // One ship's line in the stocked top-left hull readout: the ship's icon, its hull bar and
    // its hull value, with the game's own diamond icon plate around the icon. The icon and the
    // filled part of the bar are tinted by health. Every colour here is the game's.
    internal sealed class HudHullRow
    {
        /// <summary>
        /// The row's total width is this plus 161, so 202 + 161 = 363, the same as
        /// HudShipRow.Width, which lines the two kinds of row up.
        /// </summary>
        const float BarWidth = 202f;
        const float ValueWidth = 75f;

        /// <summary>
        /// The thresholds are compared against the rounded-up percent: 70 or more is optimal, 40 up
        /// to 69 is medium, and below 40 or lost is bad.
        /// </summary>
        const float OptimalPercent = 70f;
        const float MediumPercent = 40f;
        const string Optimal = "ui-tint-color__optimal";
        const string Medium = "ui-tint-color__medium";
        const string Bad = "ui-tint-color__bad";

        public readonly VisualElement Row;
        public readonly VisualElement Icon;

        readonly VisualElement _fill;
        readonly VisualElement _repairable;
        readonly Label _value;
        readonly StyleBackground _skull;
        /// <summary>
        /// The sprite shown whenever the ship is not lost, kept apart from the element's style so
        /// the skull can replace it and then be undone.
        /// </summary>
        StyleBackground _shipIcon;
        bool _lost;
        /// <summary>
        /// The tint class currently on the icon and the one on the fill, so Show can remove exactly
        /// that class before adding a new one.
        /// </summary>
        string _tint;
        string _fillTint;

        // What colours the filled part of the bar. Null takes it from the hull.
        public string FillTint;

        /// <summary>
        /// -1 can never equal a computed percent, so the first Show call always draws.
        /// </summary>
        int _percent = -1;
        int _repairablePercent = -1;

        public HudHullRow(VisualElement root, string prefix)
        {
            // Used only for the start-of-bar artwork.
            var bar = root.Q("HullBarVE");
            _skull = Ui.GameArt(null, "icon_skull");

            Row = Part(prefix + "Panel");
            Row.style.flexDirection = FlexDirection.Row;
            Row.style.alignItems = Align.Center;
            Row.style.width = BarWidth + 161f;
            Row.style.height = 22f;
            Row.style.flexShrink = 0;

            var iconBg = Part(prefix + "IconBg");
            iconBg.AddToClassList("bg-tint_gray");
            iconBg.style.backgroundImage = Ui.GameArt(root.Q("HullIconBg"), "shape_diamond_background");
            iconBg.style.width = 40f;
            iconBg.style.height = 40f;
            iconBg.style.flexShrink = 0;

            var iconBorder = Part(prefix + "IconBorder");
            iconBorder.style.backgroundImage = Ui.GameArt(root.Q("HullIconBorder"), "shape_diamond_border");
            iconBorder.style.flexGrow = 1;
            Ui.Padding(iconBorder, 10f, 10f);

            Icon = Part(prefix + "Icon");
            Icon.style.flexGrow = 1;
            Icon.style.backgroundImage = Ui.GameArt(root.Q("HullIcon"), "icon_shield");
            // A ship's own icon, fitted whole inside the diamond around it.
            Icon.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            // Until SetIcon supplies a sprite, this placeholder is what Show restores when the
            // ship is not lost.
            _shipIcon = Icon.style.backgroundImage;
            iconBorder.Add(Icon);
            iconBg.Add(iconBorder);

            var barVE = Part(prefix + "BarVE");
            barVE.style.flexDirection = FlexDirection.Row;
            barVE.style.flexGrow = 1;
            barVE.style.height = 22f;
            barVE.style.alignItems = Align.Center;

            var start = Part(prefix + "StartOfBar");
            start.AddToClassList("bg-tint_gray");
            start.style.backgroundImage = Ui.GameArt(bar?.Q("StartOfBar"), "main_hud_bars_subbar_start_inverted");
            start.style.width = 31f;
            start.style.height = Length.Percent(100f);
            start.style.flexShrink = 0;

            var spacer = Part(prefix + "Spacer");
            spacer.AddToClassList("bg-color_gray");
            spacer.style.width = 17f;
            spacer.style.height = Length.Percent(100f);
            spacer.style.marginLeft = -1f;
            spacer.style.flexShrink = 0;

            var bBorder = Part(prefix + "BarBorder");
            bBorder.AddToClassList("bar-border_gray");
            bBorder.style.width = BarWidth;
            bBorder.style.height = Length.Percent(100f);
            bBorder.style.borderTopWidth = 1f;
            bBorder.style.borderBottomWidth = 1f;
            bBorder.style.flexShrink = 0;

            var container = Part(prefix + "HullBarsContainer");
            container.style.flexDirection = FlexDirection.Row;
            container.style.flexGrow = 1;
            // The fill and repairable parts never shrink, so when their widths add up to more than
            // 100% the excess is clipped here rather than widening the bar.
            container.style.overflow = Overflow.Hidden;
            container.style.paddingTop = 1f;
            container.style.paddingRight = 1f;
            container.style.paddingBottom = 1f;
            Ui.Margin(container, 1f, 1f, 1f, 1f);

            _fill = Part(prefix + "CurrentHPBar");
            _fill.style.backgroundImage = Ui.GameArt(root.Q("CurrentHPBar"), "shape_filledsquare");
            _fill.style.height = Length.Percent(100f);
            _fill.style.flexShrink = 0;

            _repairable = Part(prefix + "RepairableHPBar");
            _repairable.style.height = Length.Percent(100f);
            // The 228px image inside is wider than the bar, so this element's own width decides
            // how much of it shows; more of the image is uncovered from the left as the width
            // grows.
            _repairable.style.overflow = Overflow.Hidden;
            _repairable.style.flexShrink = 0;

            var image = Part(prefix + "RepairableHPImage");
            image.style.backgroundImage = Ui.GameArt(root.Q("RepairableHPImage"), "RepairableHP");
            image.style.width = 228f;
            image.style.height = Length.Percent(100f);
            image.style.flexShrink = 0;
            _repairable.Add(image);

            // The fill goes first and the repairable part second in a row, so the repairable part
            // begins where the filled part ends.
            container.Add(_fill);
            container.Add(_repairable);
            bBorder.Add(container);

            _value = new Label { name = prefix + "Amount", pickingMode = PickingMode.Ignore };
            _value.AddToClassList("main-hud-label-bar");
            _value.AddToClassList("hud-resource__value");
            _value.AddToClassList("label_color_neutral");
            _value.AddToClassList("ui-text-color__white");
            _value.style.width = ValueWidth;
            _value.style.fontSize = 14f;
            _value.style.unityTextAlign = TextAnchor.MiddleRight;
            _value.style.whiteSpace = WhiteSpace.NoWrap;
            _value.style.flexShrink = 0;

            barVE.Add(start);
            barVE.Add(spacer);
            barVE.Add(bBorder);
            barVE.Add(_value);
            Row.Add(iconBg);
            Row.Add(barVE);
        }


        public void SetIcon(Sprite icon)
        {
            // A null sprite is ignored and the previous icon stays.
            if (icon == null) return;
            _shipIcon = new StyleBackground(icon);
            // While lost, the skull stays up; the new sprite is only stored, and Show puts it back
            // when the ship stops being lost.
            if (!_lost) Icon.style.backgroundImage = _shipIcon;
        }

        public void Show(float hull, float repairable, bool lost)
        {
            repairable = Mathf.Clamp01(repairable);
            // Rounded up, so any hull above zero shows at least 1%: a hull of 0.391 gives 39.1,
            // shown as 40% and tinted medium rather than bad.
            int percent = lost ? 0 : Mathf.CeilToInt(Mathf.Clamp01(hull) * 100f);
            int barPercent = lost ? 0 : Mathf.RoundToInt(repairable * 100f);
            // Nothing is redrawn when both percentages and the lost flag match the last call;
            // FillTint is not compared, so set it before the Show call that should use it.
            if (percent == _percent && barPercent == _repairablePercent && lost == _lost) return;

            // Only on a change of the lost flag or on the first call, so the sprite from SetIcon
            // is not reassigned every time.
            if (lost != _lost || _percent < 0) Icon.style.backgroundImage = lost ? _skull : _shipIcon;

            _percent = percent;
            _repairablePercent = barPercent;
            _lost = lost;

            // The fill uses the unrounded fraction, so the bar can sit slightly short of the
            // rounded-up number in the label.
            _fill.style.width = Length.Percent(lost ? 0f : Mathf.Clamp01(hull) * 100f);
            _repairable.style.width = Length.Percent(barPercent);
            _value.text = lost ? "LOST" : percent + "%";
            _value.style.color = lost ? HudShipRow.LostRed : Color.white;

            // For example, 55 gives medium, 70 gives optimal and 39 gives bad, and lost is bad
            // whatever the hull.
            string tint = lost || percent < MediumPercent ? Bad : percent < OptimalPercent ? Medium : Optimal;
            string fillTint = FillTint ?? tint;
            // Only one tint class is ever on the fill and one on the icon: the old one is removed
            // before the new one is added.
            if (fillTint != _fillTint)
            {
                if (_fillTint != null) _fill.RemoveFromClassList(_fillTint);
                _fillTint = fillTint;
                _fill.AddToClassList(fillTint);
            }
            if (tint != _tint)
            {
                if (_tint != null) Icon.RemoveFromClassList(_tint);
                _tint = tint;
                Icon.AddToClassList(tint);
            }
        }

        static VisualElement Part(string name)
        {
            // Ignoring picking keeps every part of the row out of pointer hit-testing, so it never
            // catches clicks meant for what lies beneath.
            return new VisualElement { name = name, pickingMode = PickingMode.Ignore };
        }
    }
}
