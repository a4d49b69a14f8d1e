// Plain stand-in for Unity's UI Toolkit (UnityEngine.UIElements), written from the plug-in's calls; not the engine's
// code. Elements form a plain tree; styles are held and resolved from inline values (no style sheets, no layout
// engine); panels come from UIDocuments; events are dispatched to registered callbacks (trickle-down, target, bubble).
// Stand-in-only members (for the host's part): VisualElement.SimulateClick, Button.Click, Clickable.SimulateClick,
// VisualTreeAsset.StandInBuild.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    [Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8
    }

    public enum ScaleMode
    {
        StretchToFill,
        ScaleAndCrop,
        ScaleToFit
    }

    public class RenderTexture : Texture
    {
    }
}

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum Visibility { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum PickingMode { Position, Ignore }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum MouseButton { LeftMouse, RightMouse, MiddleMouse }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }
    public enum ContextType { Player, Editor }
    [Flags]
    public enum UsageHints { None = 0, DynamicTransform = 1, GroupTransform = 2 }

    public struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public Length(float value) : this(value, LengthUnit.Pixel)
        {
        }

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length o) => value.Equals(o.value) && unit == o.unit;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture) + (unit == LengthUnit.Percent ? "%" : "px");
    }

    public struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }
        public VectorImage vectorImage { get; set; }

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
        public static Background FromRenderTexture(RenderTexture t) => new Background { renderTexture = t };
        public static Background FromVectorImage(VectorImage v) => new Background { vectorImage = v };
        public static bool operator ==(Background a, Background b) => a.Equals(b);
        public static bool operator !=(Background a, Background b) => !a.Equals(b);
        public bool Equals(Background o) => texture == o.texture && sprite == o.sprite && renderTexture == o.renderTexture && vectorImage == o.vectorImage;
        public override bool Equals(object obj) => obj is Background b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(texture, sprite, renderTexture, vectorImage);
        public override string ToString() => ((object)texture ?? (object)sprite ?? (object)renderTexture ?? vectorImage)?.ToString() ?? "none";
    }

    public class VectorImage : Object
    {
    }

    public struct BackgroundSize
    {
        public BackgroundSizeType sizeType { get; set; }
        public Length x { get; set; }
        public Length y { get; set; }

        public BackgroundSize(BackgroundSizeType sizeType)
        {
            this.sizeType = sizeType;
            x = default;
            y = default;
        }

        public BackgroundSize(Length sizeX, Length sizeY)
        {
            sizeType = BackgroundSizeType.Length;
            x = sizeX;
            y = sizeY;
        }
    }

    public struct Translate
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }

        public Translate(Length x, Length y) : this(x, y, 0f)
        {
        }

        public Translate(Length x, Length y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct TextShadow
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;
    }

    public struct Angle
    {
        public float value { get; }
        Angle(float degrees) => value = degrees;
        public static Angle Degrees(float value) => new Angle(value);
        public static Angle Radians(float value) => new Angle(value * Mathf.Rad2Deg);
        public static implicit operator Angle(float degrees) => new Angle(degrees);
        public float ToDegrees() => value;
        public float ToRadians() => value * Mathf.Deg2Rad;
    }

    public struct StyleLength : IEquatable<StyleLength>
    {
        Length v;
        StyleKeyword k;
        public Length value
        {
            get => k == StyleKeyword.Undefined ? v : default;
            set
            {
                v = value;
                k = StyleKeyword.Undefined;
            }
        }
        public StyleKeyword keyword
        {
            get => k;
            set => k = value;
        }
        public StyleLength(float v)
        {
            this.v = v;
            k = StyleKeyword.Undefined;
        }
        public StyleLength(Length v)
        {
            this.v = v;
            k = StyleKeyword.Undefined;
        }
        public StyleLength(StyleKeyword keyword)
        {
            v = default;
            k = keyword;
        }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public bool Equals(StyleLength o) => k == o.k && EqualityComparer<Length>.Default.Equals(v, o.v);
        public override bool Equals(object obj) => obj is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
        public override string ToString() => k == StyleKeyword.Undefined ? v.ToString() : k.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        float v;
        StyleKeyword k;
        public float value
        {
            get => k == StyleKeyword.Undefined ? v : default;
            set
            {
                v = value;
                k = StyleKeyword.Undefined;
            }
        }
        public StyleKeyword keyword
        {
            get => k;
            set => k = value;
        }
        public StyleFloat(float v)
        {
            this.v = v;
            k = StyleKeyword.Undefined;
        }
        public StyleFloat(StyleKeyword keyword)
        {
            v = default;
            k = keyword;
        }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
        public bool Equals(StyleFloat o) => k == o.k && EqualityComparer<float>.Default.Equals(v, o.v);
        public override bool Equals(object obj) => obj is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
        public override string ToString() => k == StyleKeyword.Undefined ? v.ToString() : k.ToString();
    }

    public struct StyleInt : IEquatable<StyleInt>
    {
        int v;
        StyleKeyword k;
        public int value
        {
            get => k == StyleKeyword.Undefined ? v : default;
            set
            {
                v = value;
                k = StyleKeyword.Undefined;
            }
        }
        public StyleKeyword keyword
        {
            get => k;
            set => k = value;
        }
        public StyleInt(int v)
        {
            this.v = v;
            k = StyleKeyword.Undefined;
        }
        public StyleInt(StyleKeyword keyword)
        {
            v = default;
            k = keyword;
        }
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static implicit operator StyleInt(StyleKeyword keyword) => new StyleInt(keyword);
        public static bool operator ==(StyleInt a, StyleInt b) => a.Equals(b);
        public static bool operator !=(StyleInt a, StyleInt b) => !a.Equals(b);
        public bool Equals(StyleInt o) => k == o.k && EqualityComparer<int>.Default.Equals(v, o.v);
        public override bool Equals(object obj) => obj is StyleInt s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
        public override string ToString() => k == StyleKeyword.Undefined ? v.ToString() : k.ToString();
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        Color v;
        StyleKeyword k;
        public Color value
        {
            get => k == StyleKeyword.Undefined ? v : default;
            set
            {
                v = value;
                k = StyleKeyword.Undefined;
            }
        }
        public StyleKeyword keyword
        {
            get => k;
            set => k = value;
        }
        public StyleColor(Color v)
        {
            this.v = v;
            k = StyleKeyword.Undefined;
        }
        public StyleColor(StyleKeyword keyword)
        {
            v = default;
            k = keyword;
        }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
        public bool Equals(StyleColor o) => k == o.k && EqualityComparer<Color>.Default.Equals(v, o.v);
        public override bool Equals(object obj) => obj is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
        public override string ToString() => k == StyleKeyword.Undefined ? v.ToString() : k.ToString();
    }

    public struct StyleBackground : IEquatable<StyleBackground>
    {
        Background v;
        StyleKeyword k;
        public Background value
        {
            get => k == StyleKeyword.Undefined ? v : default;
            set
            {
                v = value;
                k = StyleKeyword.Undefined;
            }
        }
        public StyleKeyword keyword
        {
            get => k;
            set => k = value;
        }
        public StyleBackground(Background v)
        {
            this.v = v;
            k = StyleKeyword.Undefined;
        }
        public StyleBackground(Texture2D t) : this(Background.FromTexture2D(t))
        {
        }
        public StyleBackground(Sprite s) : this(Background.FromSprite(s))
        {
        }
        public StyleBackground(StyleKeyword keyword)
        {
            v = default;
            k = keyword;
        }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D t) => new StyleBackground(t);
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.Equals(b);
        public static bool operator !=(StyleBackground a, StyleBackground b) => !a.Equals(b);
        public bool Equals(StyleBackground o) => k == o.k && EqualityComparer<Background>.Default.Equals(v, o.v);
        public override bool Equals(object obj) => obj is StyleBackground s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
        public override string ToString() => k == StyleKeyword.Undefined ? v.ToString() : k.ToString();
    }

    public struct StyleBackgroundSize : IEquatable<StyleBackgroundSize>
    {
        BackgroundSize v;
        StyleKeyword k;
        public BackgroundSize value
        {
            get => k == StyleKeyword.Undefined ? v : default;
            set
            {
                v = value;
                k = StyleKeyword.Undefined;
            }
        }
        public StyleKeyword keyword
        {
            get => k;
            set => k = value;
        }
        public StyleBackgroundSize(BackgroundSize v)
        {
            this.v = v;
            k = StyleKeyword.Undefined;
        }
        public StyleBackgroundSize(StyleKeyword keyword)
        {
            v = default;
            k = keyword;
        }
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword keyword) => new StyleBackgroundSize(keyword);
        public static bool operator ==(StyleBackgroundSize a, StyleBackgroundSize b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundSize a, StyleBackgroundSize b) => !a.Equals(b);
        public bool Equals(StyleBackgroundSize o) => k == o.k && EqualityComparer<BackgroundSize>.Default.Equals(v, o.v);
        public override bool Equals(object obj) => obj is StyleBackgroundSize s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
        public override string ToString() => k == StyleKeyword.Undefined ? v.ToString() : k.ToString();
    }

    public struct StyleTranslate : IEquatable<StyleTranslate>
    {
        Translate v;
        StyleKeyword k;
        public Translate value
        {
            get => k == StyleKeyword.Undefined ? v : default;
            set
            {
                v = value;
                k = StyleKeyword.Undefined;
            }
        }
        public StyleKeyword keyword
        {
            get => k;
            set => k = value;
        }
        public StyleTranslate(Translate v)
        {
            this.v = v;
            k = StyleKeyword.Undefined;
        }
        public StyleTranslate(StyleKeyword keyword)
        {
            v = default;
            k = keyword;
        }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword keyword) => new StyleTranslate(keyword);
        public static bool operator ==(StyleTranslate a, StyleTranslate b) => a.Equals(b);
        public static bool operator !=(StyleTranslate a, StyleTranslate b) => !a.Equals(b);
        public bool Equals(StyleTranslate o) => k == o.k && EqualityComparer<Translate>.Default.Equals(v, o.v);
        public override bool Equals(object obj) => obj is StyleTranslate s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
        public override string ToString() => k == StyleKeyword.Undefined ? v.ToString() : k.ToString();
    }

    public struct StyleTextShadow : IEquatable<StyleTextShadow>
    {
        TextShadow v;
        StyleKeyword k;
        public TextShadow value
        {
            get => k == StyleKeyword.Undefined ? v : default;
            set
            {
                v = value;
                k = StyleKeyword.Undefined;
            }
        }
        public StyleKeyword keyword
        {
            get => k;
            set => k = value;
        }
        public StyleTextShadow(TextShadow v)
        {
            this.v = v;
            k = StyleKeyword.Undefined;
        }
        public StyleTextShadow(StyleKeyword keyword)
        {
            v = default;
            k = keyword;
        }
        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
        public static implicit operator StyleTextShadow(StyleKeyword keyword) => new StyleTextShadow(keyword);
        public static bool operator ==(StyleTextShadow a, StyleTextShadow b) => a.Equals(b);
        public static bool operator !=(StyleTextShadow a, StyleTextShadow b) => !a.Equals(b);
        public bool Equals(StyleTextShadow o) => k == o.k && EqualityComparer<TextShadow>.Default.Equals(v, o.v);
        public override bool Equals(object obj) => obj is StyleTextShadow s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
        public override string ToString() => k == StyleKeyword.Undefined ? v.ToString() : k.ToString();
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        T v;
        StyleKeyword k;
        public T value
        {
            get => k == StyleKeyword.Undefined ? v : default;
            set
            {
                v = value;
                k = StyleKeyword.Undefined;
            }
        }
        public StyleKeyword keyword
        {
            get => k;
            set => k = value;
        }
        public StyleEnum(T v)
        {
            this.v = v;
            k = StyleKeyword.Undefined;
        }
        public StyleEnum(StyleKeyword keyword)
        {
            v = default;
            k = keyword;
        }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> o) => k == o.k && EqualityComparer<T>.Default.Equals(v, o.v);
        public override bool Equals(object obj) => obj is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
        public override string ToString() => k == StyleKeyword.Undefined ? v.ToString() : k.ToString();
    }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Align> alignContent { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat opacity { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleLength flexBasis { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength left { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleTranslate translate { get; set; }
        StyleTextShadow textShadow { get; set; }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Position position { get; }
        FlexDirection flexDirection { get; }
        Wrap flexWrap { get; }
        Align alignItems { get; }
        Align alignSelf { get; }
        Align alignContent { get; }
        Justify justifyContent { get; }
        Overflow overflow { get; }
        Visibility visibility { get; }
        WhiteSpace whiteSpace { get; }
        TextOverflow textOverflow { get; }
        FontStyle unityFontStyleAndWeight { get; }
        TextAnchor unityTextAlign { get; }
        float flexGrow { get; }
        float flexShrink { get; }
        float opacity { get; }
        float borderLeftWidth { get; }
        float borderRightWidth { get; }
        float borderTopWidth { get; }
        float borderBottomWidth { get; }
        Length flexBasis { get; }
        float width { get; }
        float height { get; }
        Length minWidth { get; }
        Length minHeight { get; }
        Length maxWidth { get; }
        Length maxHeight { get; }
        float left { get; }
        float right { get; }
        float top { get; }
        float bottom { get; }
        float marginLeft { get; }
        float marginRight { get; }
        float marginTop { get; }
        float marginBottom { get; }
        float paddingLeft { get; }
        float paddingRight { get; }
        float paddingTop { get; }
        float paddingBottom { get; }
        float fontSize { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        Color color { get; }
        Color backgroundColor { get; }
        Color borderLeftColor { get; }
        Color borderRightColor { get; }
        Color borderTopColor { get; }
        Color borderBottomColor { get; }
        Color unityBackgroundImageTintColor { get; }
        Background backgroundImage { get; }
        BackgroundSize backgroundSize { get; }
        Translate translate { get; }
        TextShadow textShadow { get; }
    }

    // The element's inline style; unset values keep their keyword (Undefined).
    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;
        public StyleEnum<Wrap> flexWrap { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignItems { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignSelf { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignContent { get; set; } = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get; set; } = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextOverflow> textOverflow { get; set; } = StyleKeyword.Null;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleFloat flexShrink { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleFloat borderLeftWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderRightWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderTopWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderBottomWidth { get; set; } = StyleKeyword.Null;
        public StyleLength flexBasis { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength minWidth { get; set; } = StyleKeyword.Null;
        public StyleLength minHeight { get; set; } = StyleKeyword.Null;
        public StyleLength maxWidth { get; set; } = StyleKeyword.Null;
        public StyleLength maxHeight { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength marginLeft { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderTopColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderBottomColor { get; set; } = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleBackgroundSize backgroundSize { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; } = StyleKeyword.Null;
        public StyleTextShadow textShadow { get; set; } = StyleKeyword.Null;
    }

    // Plain resolution: the inline value, else the property's initial value (no style sheets, no layout engine).
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement owner;
        public ResolvedStyle(VisualElement owner) => this.owner = owner;
        IStyle S => owner.style;
        public DisplayStyle display => S.display.keyword == StyleKeyword.Undefined ? S.display.value : DisplayStyle.Flex;
        public Position position => S.position.keyword == StyleKeyword.Undefined ? S.position.value : default;
        public FlexDirection flexDirection => S.flexDirection.keyword == StyleKeyword.Undefined ? S.flexDirection.value : default;
        public Wrap flexWrap => S.flexWrap.keyword == StyleKeyword.Undefined ? S.flexWrap.value : default;
        public Align alignItems => S.alignItems.keyword == StyleKeyword.Undefined ? S.alignItems.value : Align.Stretch;
        public Align alignSelf => S.alignSelf.keyword == StyleKeyword.Undefined ? S.alignSelf.value : Align.Auto;
        public Align alignContent => S.alignContent.keyword == StyleKeyword.Undefined ? S.alignContent.value : Align.FlexStart;
        public Justify justifyContent => S.justifyContent.keyword == StyleKeyword.Undefined ? S.justifyContent.value : default;
        public Overflow overflow => S.overflow.keyword == StyleKeyword.Undefined ? S.overflow.value : default;
        public Visibility visibility => S.visibility.keyword == StyleKeyword.Undefined ? S.visibility.value : default;
        public WhiteSpace whiteSpace => S.whiteSpace.keyword == StyleKeyword.Undefined ? S.whiteSpace.value : default;
        public TextOverflow textOverflow => S.textOverflow.keyword == StyleKeyword.Undefined ? S.textOverflow.value : default;
        public FontStyle unityFontStyleAndWeight => S.unityFontStyleAndWeight.keyword == StyleKeyword.Undefined ? S.unityFontStyleAndWeight.value : default;
        public TextAnchor unityTextAlign => S.unityTextAlign.keyword == StyleKeyword.Undefined ? S.unityTextAlign.value : default;
        public float flexGrow => S.flexGrow.keyword == StyleKeyword.Undefined ? S.flexGrow.value : default;
        public float flexShrink => S.flexShrink.keyword == StyleKeyword.Undefined ? S.flexShrink.value : 1f;
        public float opacity => S.opacity.keyword == StyleKeyword.Undefined ? S.opacity.value : 1f;
        public float borderLeftWidth => S.borderLeftWidth.keyword == StyleKeyword.Undefined ? S.borderLeftWidth.value : default;
        public float borderRightWidth => S.borderRightWidth.keyword == StyleKeyword.Undefined ? S.borderRightWidth.value : default;
        public float borderTopWidth => S.borderTopWidth.keyword == StyleKeyword.Undefined ? S.borderTopWidth.value : default;
        public float borderBottomWidth => S.borderBottomWidth.keyword == StyleKeyword.Undefined ? S.borderBottomWidth.value : default;
        public Length flexBasis => S.flexBasis.keyword == StyleKeyword.Undefined ? S.flexBasis.value : default;
        public float width => owner.Resolve(S.width, true, 0f);
        public float height => owner.Resolve(S.height, false, 0f);
        public Length minWidth => S.minWidth.keyword == StyleKeyword.Undefined ? S.minWidth.value : default;
        public Length minHeight => S.minHeight.keyword == StyleKeyword.Undefined ? S.minHeight.value : default;
        public Length maxWidth => S.maxWidth.keyword == StyleKeyword.Undefined ? S.maxWidth.value : default;
        public Length maxHeight => S.maxHeight.keyword == StyleKeyword.Undefined ? S.maxHeight.value : default;
        public float left => owner.Resolve(S.left, true, 0f);
        public float right => owner.Resolve(S.right, true, 0f);
        public float top => owner.Resolve(S.top, false, 0f);
        public float bottom => owner.Resolve(S.bottom, false, 0f);
        public float marginLeft => owner.Resolve(S.marginLeft, true, 0f);
        public float marginRight => owner.Resolve(S.marginRight, true, 0f);
        public float marginTop => owner.Resolve(S.marginTop, false, 0f);
        public float marginBottom => owner.Resolve(S.marginBottom, false, 0f);
        public float paddingLeft => owner.Resolve(S.paddingLeft, true, 0f);
        public float paddingRight => owner.Resolve(S.paddingRight, true, 0f);
        public float paddingTop => owner.Resolve(S.paddingTop, false, 0f);
        public float paddingBottom => owner.Resolve(S.paddingBottom, false, 0f);
        public float fontSize => owner.Resolve(S.fontSize, false, 12f);
        public float borderTopLeftRadius => owner.Resolve(S.borderTopLeftRadius, false, 0f);
        public float borderTopRightRadius => owner.Resolve(S.borderTopRightRadius, false, 0f);
        public float borderBottomLeftRadius => owner.Resolve(S.borderBottomLeftRadius, false, 0f);
        public float borderBottomRightRadius => owner.Resolve(S.borderBottomRightRadius, false, 0f);
        public Color color => S.color.keyword == StyleKeyword.Undefined ? S.color.value : Color.black;
        public Color backgroundColor => S.backgroundColor.keyword == StyleKeyword.Undefined ? S.backgroundColor.value : default;
        public Color borderLeftColor => S.borderLeftColor.keyword == StyleKeyword.Undefined ? S.borderLeftColor.value : default;
        public Color borderRightColor => S.borderRightColor.keyword == StyleKeyword.Undefined ? S.borderRightColor.value : default;
        public Color borderTopColor => S.borderTopColor.keyword == StyleKeyword.Undefined ? S.borderTopColor.value : default;
        public Color borderBottomColor => S.borderBottomColor.keyword == StyleKeyword.Undefined ? S.borderBottomColor.value : default;
        public Color unityBackgroundImageTintColor => S.unityBackgroundImageTintColor.keyword == StyleKeyword.Undefined ? S.unityBackgroundImageTintColor.value : Color.white;
        public Background backgroundImage => S.backgroundImage.keyword == StyleKeyword.Undefined ? S.backgroundImage.value : default;
        public BackgroundSize backgroundSize => S.backgroundSize.keyword == StyleKeyword.Undefined ? S.backgroundSize.value : default;
        public Translate translate => S.translate.keyword == StyleKeyword.Undefined ? S.translate.value : default;
        public TextShadow textShadow => S.textShadow.keyword == StyleKeyword.Undefined ? S.textShadow.value : default;
    }

    public interface ITransform
    {
        Vector3 position { get; set; }
        Quaternion rotation { get; set; }
        Vector3 scale { get; set; }
    }

    internal sealed class ElementTransform : ITransform
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 scale { get; set; } = Vector3.one;
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        ContextType contextType { get; }
        VisualElement Pick(Vector2 point);
    }

    // A panel per PanelSettings (documents that share settings share the panel, as in the engine).
    public sealed class Panel : IPanel
    {
        internal static readonly List<Panel> All = new List<Panel>();
        internal readonly PanelSettings settings;
        readonly VisualElement tree;

        internal Panel(PanelSettings settings)
        {
            this.settings = settings;
            tree = new VisualElement { name = "Panel root" };
            tree.ownerPanel = this;
            All.Add(this);
        }

        public VisualElement visualTree => tree;
        public ContextType contextType => ContextType.Player;
        /// <summary>
        /// Always gives null here; Unity returns the topmost pickable element under the given panel
        /// point.
        /// </summary>
        public VisualElement Pick(Vector2 point) => null;

        internal static Panel For(PanelSettings settings)
        {
            foreach (var p in All)
            {
                if (ReferenceEquals(p.settings, settings))
                {
                    return p;
                }
            }
            return new Panel(settings);
        }

        // Called once a frame by EngineLoop: runs scheduled items, then repaints dirty elements.
        internal static void TickAll()
        {
            Scheduler.Tick();
            VisualElement.Repaint();
        }
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
    }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        /// <summary>
        /// Every event type in this stub both trickles down and bubbles by default; in Unity some
        /// do not, such as FocusEvent, BlurEvent and the pointer and mouse enter and leave events.
        /// </summary>
        public bool bubbles { get; protected set; } = true;
        public bool tricklesDown { get; protected set; } = true;
        public long timestamp { get; } = (long)(Time.realtimeSinceStartup * 1000f);
        public abstract long eventTypeId { get; }
        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }
        public void PreventDefault() => isDefaultPrevented = true;
        /// <summary>
        /// Does nothing in this stub; in Unity, disposing a pooled event releases it back to its
        /// pool.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        static readonly long id = typeof(T).GetHashCode();
        public static long TypeId() => id;
        public override long eventTypeId => id;
        /// <summary>
        /// Builds a fresh instance on every call and keeps no pool; Unity takes the instance from a
        /// pool and resets it.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public interface IMouseEvent
    {
        int button { get; }
        Vector2 mousePosition { get; }
        Vector2 localMousePosition { get; }
        EventModifiers modifiers { get; }
        int clickCount { get; }
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
        int button { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        EventModifiers modifiers { get; }
        int clickCount { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent, IMouseEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public int button { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Vector3 deltaPosition { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; } = 1;
        public Vector2 mousePosition => position;
        public Vector2 localMousePosition => localPosition;

        public static T GetPooled(int button, Vector2 position = default)
        {
            var e = new T();
            e.button = button;
            e.position = position;
            // The local position is set to the same point as the panel position and is never
            // converted during dispatch; Unity gives it relative to the current target element.
            e.localPosition = position;
            return e;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { }
    public sealed class PointerOverEvent : PointerEventBase<PointerOverEvent> { }
    public sealed class PointerOutEvent : PointerEventBase<PointerOutEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class MouseDownEvent : PointerEventBase<MouseDownEvent> { }
    public sealed class MouseUpEvent : PointerEventBase<MouseUpEvent> { }
    public sealed class MouseEnterEvent : PointerEventBase<MouseEnterEvent> { }
    public sealed class MouseLeaveEvent : PointerEventBase<MouseLeaveEvent> { }
    public sealed class MouseOverEvent : PointerEventBase<MouseOverEvent> { }
    public sealed class MouseOutEvent : PointerEventBase<MouseOutEvent> { }
    public sealed class WheelEvent : PointerEventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }
    }

    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        public IPanel originPanel { get; internal set; }
        public IPanel destinationPanel { get; internal set; }
    }

    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        public IPanel originPanel { get; internal set; }
        public IPanel destinationPanel { get; internal set; }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; internal set; }
        public Rect newRect { get; internal set; }
    }

    public sealed class FocusEvent : EventBase<FocusEvent> { }
    public sealed class BlurEvent : EventBase<BlurEvent> { }
    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent> { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) =>
            new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public struct TimerState
    {
        public long start;
        public long now;
        public long deltaTime => now - start;
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    // Scheduled items run on the frame loop's unscaled clock, only while their element is on a panel.
    internal sealed class Scheduler : IVisualElementScheduler
    {
        static readonly List<Item> items = new List<Item>();
        readonly VisualElement owner;

        public Scheduler(VisualElement owner) => this.owner = owner;

        internal static long Now => (long)Math.Round(Time.realtimeSinceStartup * 1000.0);

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => Add(new Item(owner, timerUpdateEvent));
        public IVisualElementScheduledItem Execute(Action updateEvent) => Add(new Item(owner, _ => updateEvent()));

        static Item Add(Item i)
        {
            items.Add(i);
            i.active = true;
            return i;
        }

        internal static void Tick()
        {
            if (items.Count == 0)
            {
                return;
            }
            long now = Now;
            foreach (var i in items.ToArray())
            {
                if (!i.active || i.element.panel == null || now < i.due)
                {
                    continue;
                }
                if (i.until != null && i.until())
                {
                    i.active = false;
                    continue;
                }
                if (i.endAt > 0 && now > i.endAt)
                {
                    i.active = false;
                    continue;
                }
                try
                {
                    i.action(new TimerState { start = i.last, now = now });
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                i.last = now;
                if (i.interval > 0)
                {
                    i.due = now + i.interval;
                }
                else
                {
                    i.active = false;
                }
            }
            items.RemoveAll(i => !i.active && !i.paused);
        }

        internal sealed class Item : IVisualElementScheduledItem
        {
            internal readonly Action<TimerState> action;
            internal long due, interval, last, endAt;
            internal Func<bool> until;
            internal bool active, paused;

            public Item(VisualElement element, Action<TimerState> action)
            {
                this.element = element;
                this.action = action;
                due = Now;
                last = due;
            }

            public VisualElement element { get; }
            public bool isActive => active;

            public void Resume()
            {
                paused = false;
                if (!active)
                {
                    active = true;
                    if (!items.Contains(this))
                    {
                        items.Add(this);
                    }
                }
            }

            public void Pause()
            {
                active = false;
                paused = true;
            }

            public void ExecuteLater(long delayMs)
            {
                due = Now + delayMs;
                Resume();
            }

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                due = Now + delayMs;
                return this;
            }

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                interval = Math.Max(1, intervalMs);
                return this;
            }

            public IVisualElementScheduledItem Until(Func<bool> stopCondition)
            {
                until = stopCondition;
                return this;
            }

            public IVisualElementScheduledItem ForDuration(long durationMs)
            {
                endAt = Now + durationMs;
                return this;
            }
        }
    }

    public class StyleSheet : ScriptableObject
    {
    }

    public class ThemeStyleSheet : StyleSheet
    {
    }

    public sealed class VisualElementStyleSheetSet
    {
        readonly List<StyleSheet> sheets = new List<StyleSheet>();
        public int count => sheets.Count;
        public StyleSheet this[int index] => sheets[index];
        public void Add(StyleSheet sheet)
        {
            if (sheet != null && !sheets.Contains(sheet))
            {
                sheets.Add(sheet);
            }
        }
        public bool Remove(StyleSheet sheet) => sheets.Remove(sheet);
        public bool Contains(StyleSheet sheet) => sheets.Contains(sheet);
        public void Clear() => sheets.Clear();
    }

    public class VisualElement : IEventHandler, IEnumerable<VisualElement>
    {
        static readonly List<VisualElement> dirty = new List<VisualElement>();
        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        readonly Dictionary<Type, List<(Delegate callback, TrickleDown phase)>> callbacks = new Dictionary<Type, List<(Delegate, TrickleDown)>>();
        internal Panel ownerPanel;
        VisualElement parentElement;
        InlineStyle inline;
        ResolvedStyle resolved;
        Scheduler scheduler;
        VisualElementStyleSheetSet sheets;
        ElementTransform transformValue;
        bool enabledSelfValue = true;
        string nameValue = "";
        Action<MeshGenerationContext> generate;

        public VisualElement()
        {
        }

        public string name
        {
            get => nameValue;
            set => nameValue = value ?? "";
        }

        public string viewDataKey { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool focusable { get; set; }
        public int tabIndex { get; set; }
        public UsageHints usageHints { get; set; }
        public IStyle style => inline ?? (inline = new InlineStyle());
        public IResolvedStyle resolvedStyle => resolved ?? (resolved = new ResolvedStyle(this));
        public ITransform transform => transformValue ?? (transformValue = new ElementTransform());
        public IVisualElementScheduler schedule => scheduler ?? (scheduler = new Scheduler(this));
        public VisualElementStyleSheetSet styleSheets => sheets ?? (sheets = new VisualElementStyleSheetSet());

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        // Hierarchy -----------------------------------------------------------------------------------------
        public VisualElement parent => parentElement;
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => new Hierarchy(this);

        public IPanel panel
        {
            get
            {
                var e = this;
                while (e.parentElement != null)
                {
                    e = e.parentElement;
                }
                return e.ownerPanel;
            }
        }

        public struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) => this.owner = owner;
            public VisualElement parent => owner.parentElement;
            public int childCount => owner.children.Count;
            public VisualElement this[int index] => owner.children[index];
            public void Add(VisualElement child) => owner.InsertChild(owner.children.Count, child);
            public void Insert(int index, VisualElement child) => owner.InsertChild(index, child);
            public void Remove(VisualElement child) => owner.RemoveChild(child);
            public void RemoveAt(int index) => owner.RemoveChild(owner.children[index]);
            public void Clear()
            {
                foreach (var c in owner.children.ToArray())
                {
                    owner.RemoveChild(c);
                }
            }
            public int IndexOf(VisualElement child) => owner.children.IndexOf(child);
            public VisualElement ElementAt(int index) => owner.children[index];
            public IEnumerable<VisualElement> Children() => owner.children.ToArray();
            public void Sort(Comparison<VisualElement> comp) => owner.children.Sort(comp);
        }

        void InsertChild(int index, VisualElement child)
        {
            if (child == null)
            {
                throw new ArgumentException("Cannot add null child");
            }
            if (child == this || IsAncestor(child))
            {
                throw new ArgumentException("Cannot add an element to itself or to one of its children");
            }
            var oldPanel = child.panel;
            if (child.parentElement != null)
            {
                int at = child.parentElement.children.IndexOf(child);
                if (child.parentElement == this && at < index)
                {
                    index--;
                }
                child.parentElement.children.Remove(child);
                child.parentElement = null;
            }
            children.Insert(Mathf.Clamp(index, 0, children.Count), child);
            child.parentElement = this;
            PanelChanged(child, oldPanel, child.panel);
        }

        void RemoveChild(VisualElement child)
        {
            if (child == null || child.parentElement != this)
            {
                throw new ArgumentException("This VisualElement is not my child");
            }
            var oldPanel = child.panel;
            children.Remove(child);
            child.parentElement = null;
            PanelChanged(child, oldPanel, null);
        }

        bool IsAncestor(VisualElement e)
        {
            for (var p = parentElement; p != null; p = p.parentElement)
            {
                if (p == e)
                {
                    return true;
                }
            }
            return false;
        }

        static void PanelChanged(VisualElement e, IPanel from, IPanel to)
        {
            if (from == to)
            {
                return;
            }
            foreach (var d in e.SelfAndDescendants())
            {
                if (from != null)
                {
                    var ev = new DetachFromPanelEvent { originPanel = from, destinationPanel = to, target = d };
                    d.Invoke(ev, TrickleDown.NoTrickleDown);
                }
                if (to != null)
                {
                    var ev = new AttachToPanelEvent { originPanel = from, destinationPanel = to, target = d };
                    d.Invoke(ev, TrickleDown.NoTrickleDown);
                    if (d.generate != null)
                    {
                        d.MarkDirtyRepaint();
                    }
                }
            }
        }

        internal IEnumerable<VisualElement> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in children.ToArray())
            {
                foreach (var d in c.SelfAndDescendants())
                {
                    yield return d;
                }
            }
        }

        public void Add(VisualElement child) => contentContainer.hierarchy.Add(child);
        public void Insert(int index, VisualElement element) => contentContainer.hierarchy.Insert(index, element);
        public void Remove(VisualElement element) => contentContainer.hierarchy.Remove(element);
        public void RemoveAt(int index) => contentContainer.hierarchy.RemoveAt(index);
        public void Clear() => contentContainer.hierarchy.Clear();
        public int IndexOf(VisualElement element) => contentContainer.children.IndexOf(element);
        public VisualElement ElementAt(int index) => contentContainer.children[index];
        public VisualElement this[int key] => contentContainer.children[key];
        public int childCount => contentContainer.children.Count;
        public IEnumerable<VisualElement> Children() => contentContainer.children.ToArray();
        public IEnumerator<VisualElement> GetEnumerator() => Children().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Sort(Comparison<VisualElement> comp) => contentContainer.children.Sort(comp);

        public void RemoveFromHierarchy() => parentElement?.RemoveChild(this);

        public void BringToFront()
        {
            if (parentElement != null)
            {
                parentElement.children.Remove(this);
                parentElement.children.Add(this);
            }
        }

        public void SendToBack()
        {
            if (parentElement != null)
            {
                parentElement.children.Remove(this);
                parentElement.children.Insert(0, this);
            }
        }

        public void PlaceBehind(VisualElement sibling)
        {
            if (sibling?.parentElement == null)
            {
                return;
            }
            RemoveFromHierarchy();
            sibling.parentElement.hierarchy.Insert(sibling.parentElement.children.IndexOf(sibling), this);
        }

        public void PlaceInFront(VisualElement sibling)
        {
            if (sibling?.parentElement == null)
            {
                return;
            }
            RemoveFromHierarchy();
            sibling.parentElement.hierarchy.Insert(sibling.parentElement.children.IndexOf(sibling) + 1, this);
        }

        // True when child is this element or one of its descendants.
        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.parentElement)
            {
                if (e == this)
                {
                    return true;
                }
            }
            return false;
        }

        public VisualElement FindCommonAncestor(VisualElement other)
        {
            for (var e = this; e != null; e = e.parentElement)
            {
                if (e.Contains(other))
                {
                    return e;
                }
            }
            return null;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var e = parentElement; e != null; e = e.parentElement)
            {
                if (e is T t)
                {
                    return t;
                }
            }
            return null;
        }

        public T GetFirstOfType<T>() where T : class => this as T ?? GetFirstAncestorOfType<T>();

        // Classes -------------------------------------------------------------------------------------------
        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !classes.Contains(className))
            {
                classes.Add(className);
            }
        }

        public void RemoveFromClassList(string className) => classes.Remove(className);
        public void ClearClassList() => classes.Clear();
        public bool ClassListContains(string cls) => classes.Contains(cls);
        public IEnumerable<string> GetClasses() => classes.ToArray();

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
            {
                AddToClassList(className);
            }
            else
            {
                RemoveFromClassList(className);
            }
        }

        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));

        // Enabled state -------------------------------------------------------------------------------------
        public bool enabledSelf => enabledSelfValue;

        public bool enabledInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e.parentElement)
                {
                    if (!e.enabledSelfValue)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void SetEnabled(bool value)
        {
            enabledSelfValue = value;
            EnableInClassList("unity-disabled", !value);
        }

        /// <summary>
        /// Only sends a FocusEvent to this element; there is no focus controller, so nothing
        /// records which element has focus and no element that had focus gets a BlurEvent, unlike
        /// Unity.
        /// </summary>
        public void Focus()
        {
            if (focusable)
            {
                SendEvent(new FocusEvent());
            }
        }

        /// <summary>
        /// Sends a BlurEvent even when the element never had focus; Unity only blurs the element
        /// that currently has focus.
        /// </summary>
        public void Blur() => SendEvent(new BlurEvent());

        // Geometry (plain: pixel values from the inline style, offset by the parents; no layout engine) -----
        internal float Resolve(StyleLength length, bool horizontal, float fallback)
        {
            // Any keyword, including Auto, yields the fallback here; in Unity, auto and unset
            // sizes are computed by the layout pass. Percentages take the parent's layout size, or
            // the screen for an element with no parent: a width of 50% under a parent 400 wide
            // gives 200.
            if (length.keyword != StyleKeyword.Undefined)
            {
                return fallback;
            }
            var l = length.value;
            if (l.unit == LengthUnit.Pixel)
            {
                return l.value;
            }
            if (parentElement == null)
            {
                return horizontal ? Screen.width * l.value / 100f : Screen.height * l.value / 100f;
            }
            var pr = parentElement.layout;
            return (horizontal ? pr.width : pr.height) * l.value / 100f;
        }

        public Rect layout
        {
            get
            {
                var r = resolvedStyle;
                if (parentElement == null && ownerPanel != null)
                {
                    // The panel root always spans Screen.width by Screen.height; the panel
                    // settings' scale, scale mode and target texture are not applied, whereas
                    // Unity sizes the panel from them.
                    return new Rect(0f, 0f, Screen.width, Screen.height);
                }
                // Position comes only from left plus the left margin and top plus the top margin,
                // whatever the position style, flex settings or siblings are. For example, left 10
                // and marginLeft 5 give x 15, and an element with only flexGrow 1 set (as a
                // document's root container is) gets width 0, where Unity's flex layout would
                // stretch it to fill its parent.
                float x = r.left + r.marginLeft, y = r.top + r.marginTop;
                return new Rect(x, y, r.width, r.height);
            }
        }

        public Rect contentRect
        {
            get
            {
                var r = resolvedStyle;
                var l = layout;
                // Subtracts only the padding; Unity's contentRect also removes the border widths.
                return new Rect(0f, 0f, Math.Max(0f, l.width - r.paddingLeft - r.paddingRight), Math.Max(0f, l.height - r.paddingTop - r.paddingBottom));
            }
        }

        public Rect localBound => layout;

        /// <summary>
        /// Adds up the parents' layout offsets and ignores each element's transform position,
        /// rotation and scale; Unity's worldBound includes those transforms.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                var l = layout;
                var origin = parentElement == null ? Vector2.zero : parentElement.worldBound.position;
                return new Rect(origin + l.position, l.size);
            }
        }

        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;
        public Vector2 LocalToWorld(Vector2 p) => p + worldBound.position;
        public Rect WorldToLocal(Rect r) => new Rect(WorldToLocal(r.position), r.size);
        public Rect LocalToWorld(Rect r) => new Rect(LocalToWorld(r.position), r.size);
        public Vector2 ChangeCoordinatesTo(VisualElement dest, Vector2 point) => dest.WorldToLocal(LocalToWorld(point));

        // Painting ------------------------------------------------------------------------------------------
        public Action<MeshGenerationContext> generateVisualContent
        {
            get => generate;
            set
            {
                generate = value;
                MarkDirtyRepaint();
            }
        }

        public void MarkDirtyRepaint()
        {
            if (!dirty.Contains(this))
            {
                dirty.Add(this);
            }
        }

        internal static void Repaint()
        {
            if (dirty.Count == 0)
            {
                return;
            }
            var list = dirty.ToArray();
            dirty.Clear();
            foreach (var e in list)
            {
                if (e.generate == null)
                {
                    continue;
                }
                if (e.panel == null)
                {
                    continue;
                }
                try
                {
                    e.generate(new MeshGenerationContext(e));
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        // Events --------------------------------------------------------------------------------------------
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (!callbacks.TryGetValue(typeof(TEventType), out var list))
            {
                callbacks[typeof(TEventType)] = list = new List<(Delegate, TrickleDown)>();
            }
            if (!list.Any(c => c.callback.Equals(callback) && c.phase == useTrickleDown))
            {
                list.Add((callback, useTrickleDown));
            }
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            RegisterCallback<TEventType>(e => callback(e, userArgs), useTrickleDown);
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callbacks.TryGetValue(typeof(TEventType), out var list))
            {
                list.RemoveAll(c => c.callback.Equals(callback) && c.phase == useTrickleDown);
            }
        }

        internal bool HasCallbacks(Type eventType) => callbacks.TryGetValue(eventType, out var l) && l.Count > 0;

        void Invoke(EventBase evt, TrickleDown phase)
        {
            if (!callbacks.TryGetValue(evt.GetType(), out var list) || list.Count == 0)
            {
                return;
            }
            evt.currentTarget = this;
            foreach (var (cb, p) in list.ToArray())
            {
                if (p != phase && evt.propagationPhase != PropagationPhase.AtTarget)
                {
                    continue;
                }
                try
                {
                    cb.DynamicInvoke(evt);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
                if (evt.isImmediatePropagationStopped)
                {
                    break;
                }
            }
        }

        // Trickle-down from the root to the target's parent, the target, then bubble up (like the engine).
        public void SendEvent(EventBase e)
        {
            if (e == null)
            {
                return;
            }
            e.target = e.target ?? this;
            var path = new List<VisualElement>();
            for (var p = parentElement; p != null; p = p.parentElement)
            {
                path.Add(p);
            }
            if (e.tricklesDown)
            {
                e.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
                {
                    path[i].Invoke(e, TrickleDown.TrickleDown);
                }
            }
            if (!e.isPropagationStopped)
            {
                e.propagationPhase = PropagationPhase.AtTarget;
                Invoke(e, TrickleDown.NoTrickleDown);
            }
            if (e.bubbles)
            {
                e.propagationPhase = PropagationPhase.BubbleUp;
                foreach (var p in path)
                {
                    if (e.isPropagationStopped)
                    {
                        break;
                    }
                    p.Invoke(e, TrickleDown.NoTrickleDown);
                }
            }
            e.propagationPhase = PropagationPhase.DefaultAction;
            HandleEvent(e);
        }

        public virtual void HandleEvent(EventBase evt)
        {
        }

        // Stand-in only: a left click on this element as a pointer would make it (down, up, click), if the
        // element can be picked and is enabled.
        public void SimulateClick()
        {
            if (!enabledInHierarchy || pickingMode == PickingMode.Ignore)
            {
                return;
            }
            var at = worldBound.center;
            SendEvent(PointerDownEvent.GetPooled(0, at));
            SendEvent(PointerUpEvent.GetPooled(0, at));
            SendEvent(ClickEvent.GetPooled(0, at));
        }

        public override string ToString() => GetType().Name + " " + name;
    }

    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    public class TemplateContainer : VisualElement
    {
        public TemplateContainer()
        {
        }

        public TemplateContainer(string templateId) => this.templateId = templateId;
        public string templateId { get; }
    }

    public class BindableElement : VisualElement
    {
        public string bindingPath { get; set; }
    }

    public class TextElement : BindableElement, INotifyValueChanged<string>
    {
        string textValue = "";

        public virtual string text
        {
            get => textValue;
            set => textValue = value ?? "";
        }

        public bool enableRichText { get; set; } = true;
        public bool displayTooltipWhenElided { get; set; } = true;
        public bool parseEscapeSequences { get; set; }

        string INotifyValueChanged<string>.value
        {
            get => text;
            set
            {
                if (value == text)
                {
                    return;
                }
                var old = text;
                text = value;
                SendEvent(ChangeEvent<string>.GetPooled(old, value));
            }
        }

        public void SetValueWithoutNotify(string newValue) => text = newValue;
        public override string ToString() => base.ToString() + " \"" + text + "\"";
    }

    public class Label : TextElement
    {
        public Label() : this("")
        {
        }

        public Label(string text)
        {
            this.text = text;
            AddToClassList("unity-text-element");
            AddToClassList("unity-label");
        }
    }

    public class Button : TextElement
    {
        Clickable clickableValue;

        public Button() : this(null)
        {
        }

        public Button(Action clickEvent)
        {
            AddToClassList("unity-text-element");
            AddToClassList("unity-button");
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => clickableValue;
            set
            {
                if (clickableValue != null && clickableValue.target == this)
                {
                    this.RemoveManipulator(clickableValue);
                }
                clickableValue = value;
                if (value != null)
                {
                    this.AddManipulator(value);
                }
            }
        }

        public event Action clicked
        {
            add
            {
                if (clickableValue == null)
                {
                    clickable = new Clickable(value);
                }
                else
                {
                    clickableValue.clicked += value;
                }
            }
            remove
            {
                if (clickableValue != null)
                {
                    clickableValue.clicked -= value;
                }
            }
        }

        // Stand-in only: clicks the button as a pointer would (nothing happens while it is disabled).
        public void Click() => SimulateClick();
    }

    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        TValueType current;

        protected BaseField(string label)
        {
            this.label = label;
            labelElement = new Label(label ?? "") { name = "unity-label" };
            hierarchy.Add(labelElement);
        }

        /// <summary>
        /// A plain property here: changing it after construction neither updates the label
        /// element's text nor shows or hides it, as Unity's field label setter does.
        /// </summary>
        public string label { get; set; }
        public Label labelElement { get; }

        public virtual TValueType value
        {
            get => current;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(current, value))
                {
                    return;
                }
                var old = current;
                SetValueWithoutNotify(value);
                SendEvent(ChangeEvent<TValueType>.GetPooled(old, value));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => current = newValue;
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null)
        {
        }

        public Toggle(string label) : base(label)
        {
            AddToClassList("unity-toggle");
        }

        public string text { get; set; }

        // Stand-in: a click flips the value (and sends the change), as the checkbox does.
        public override void HandleEvent(EventBase evt)
        {
            if (evt is ClickEvent c && c.button == 0 && enabledInHierarchy)
            {
                value = !value;
            }
        }
    }

    public class TextField : BaseField<string>
    {
        public TextField() : this(null)
        {
        }

        public TextField(string label) : base(label)
        {
            SetValueWithoutNotify("");
        }

        public string text
        {
            get => value;
            set => this.value = value;
        }

        public bool isReadOnly { get; set; }
        public bool multiline { get; set; }
        public int maxLength { get; set; } = -1;
    }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        protected BaseSlider(string label, TValueType start, TValueType end) : base(label)
        {
            lowValue = start;
            highValue = end;
        }

        public TValueType lowValue { get; set; }
        public TValueType highValue { get; set; }

        // The value is kept between lowValue and highValue, as the slider does.
        public override void SetValueWithoutNotify(TValueType newValue)
        {
            if (newValue.CompareTo(lowValue) < 0)
            {
                newValue = lowValue;
            }
            if (newValue.CompareTo(highValue) > 0)
            {
                newValue = highValue;
            }
            base.SetValueWithoutNotify(newValue);
        }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null, 0, 10)
        {
        }

        public SliderInt(string label, int start = 0, int end = 10) : base(label, start, end)
        {
            AddToClassList("unity-slider-int");
        }

        public int pageSize { get; set; }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null, 0f, 10f)
        {
        }

        public Slider(string label, float start = 0f, float end = 10f) : base(label, start, end)
        {
            AddToClassList("unity-slider");
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Color tintColor { get; set; } = Color.white;
    }

    public class Scroller : VisualElement
    {
        public float value { get; set; }
        public float lowValue { get; set; }
        public float highValue { get; set; }
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement content;

        public ScrollView() : this(ScrollViewMode.Vertical)
        {
        }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            AddToClassList("unity-scroll-view");
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            content = new VisualElement { name = "unity-content-container" };
            hierarchy.Add(contentViewport);
            contentViewport.hierarchy.Add(content);
            verticalScroller = new Scroller { name = "unity-vertical-scroller" };
            horizontalScroller = new Scroller { name = "unity-horizontal-scroller" };
            hierarchy.Add(verticalScroller);
            hierarchy.Add(horizontalScroller);
        }

        public override VisualElement contentContainer => content;
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; }
        public Scroller horizontalScroller { get; }
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        /// <summary>
        /// A plain value: setting it neither clamps it to the scrollable range nor moves the
        /// content or the scrollers, all of which Unity does.
        /// </summary>
        public Vector2 scrollOffset { get; set; }
        public float scrollDecelerationRate { get; set; } = 0.135f;
        public float mouseWheelScrollSize { get; set; } = 18f;

        /// <summary>
        /// Sets the vertical offset to the child's top relative to the content container even when
        /// the child is already in view; Unity scrolls only as far as needed to bring the child
        /// into view.
        /// </summary>
        public void ScrollTo(VisualElement child)
        {
            if (child != null && content.Contains(child))
            {
                scrollOffset = new Vector2(scrollOffset.x, child.worldBound.y - content.worldBound.y);
            }
        }
    }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        VisualElement targetValue;

        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();

        public VisualElement target
        {
            get => targetValue;
            set
            {
                if (targetValue != null)
                {
                    UnregisterCallbacksFromTarget();
                }
                targetValue = value;
                if (targetValue != null)
                {
                    RegisterCallbacksOnTarget();
                }
            }
        }
    }

    public struct ManipulatorActivationFilter
    {
        public MouseButton button { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; }

        public bool Matches(IMouseEvent e) =>
            e != null && e.button == (int)button && (modifiers == EventModifiers.None || (e.modifiers & modifiers) == modifiers)
            && (clickCount == 0 || e.clickCount >= clickCount);
    }

    public abstract class MouseManipulator : Manipulator
    {
        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();

        protected bool CanStartManipulation(IMouseEvent e)
        {
            if (activators.Count == 0)
            {
                return true;
            }
            foreach (var a in activators)
            {
                if (a.Matches(e))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public abstract class PointerManipulator : MouseManipulator
    {
    }

    // Invokes its handlers when its target gets a click from a button its activators accept.
    public class Clickable : PointerManipulator
    {
        public event Action clicked;
        public event Action<EventBase> clickedWithEventInfo;

        public Clickable(Action handler)
        {
            clicked = handler;
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        public Clickable(Action<EventBase> handler)
        {
            clickedWithEventInfo = handler;
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        /// <summary>
        /// The delay and interval are ignored, so the handler never repeats while the pointer is
        /// held; Unity uses them to start after the delay and then repeat at the interval while
        /// pressed.
        /// </summary>
        public Clickable(Action handler, long delay, long interval) : this(handler)
        {
        }

        /// <summary>
        /// Only a ClickEvent on the target runs the handlers; Unity's Clickable tracks pointer or
        /// mouse presses and releases on the target and raises clicked when the press is released
        /// over it.
        /// </summary>
        protected override void RegisterCallbacksOnTarget() => target.RegisterCallback<ClickEvent>(OnClick);
        protected override void UnregisterCallbacksFromTarget() => target.UnregisterCallback<ClickEvent>(OnClick);

        void OnClick(ClickEvent e)
        {
            if (target != null && target.enabledInHierarchy && CanStartManipulation(e))
            {
                Invoke(e);
            }
        }

        protected void Invoke(EventBase evt)
        {
            clicked?.Invoke();
            clickedWithEventInfo?.Invoke(evt);
        }

        // Stand-in only: runs the click handlers as a left click on an enabled target would.
        public void SimulateClick()
        {
            if (target == null || target.enabledInHierarchy)
            {
                Invoke(ClickEvent.GetPooled(0));
            }
        }
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null)
            {
                manipulator.target = ele;
            }
        }

        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null && manipulator.target == ele)
            {
                manipulator.target = null;
            }
        }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is VisualElement e)
            {
                e.RegisterCallback(callback);
                return true;
            }
            return false;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is VisualElement e)
            {
                e.UnregisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    // Queries over an element and its descendants (the element itself included, as in the engine).
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name;
        readonly string[] classes;

        internal UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            this.root = root;
            this.name = name;
            this.classes = classes ?? new string[0];
        }

        internal bool Matches(VisualElement e) =>
            e is T && (name == null || e.name == name) && classes.All(c => c == null || e.ClassListContains(c));

        IEnumerable<T> All()
        {
            if (root == null)
            {
                yield break;
            }
            foreach (var e in root.SelfAndDescendants())
            {
                if (Matches(e))
                {
                    yield return (T)e;
                }
            }
        }

        public UQueryBuilder<T> Name(string n) => new UQueryBuilder<T>(root, n, classes);
        public UQueryBuilder<T> Class(string c) => new UQueryBuilder<T>(root, name, classes.Concat(new[] { c }).ToArray());
        public UQueryBuilder<T> Build() => this;
        public T First() => All().FirstOrDefault();
        public T Last() => All().LastOrDefault();
        public T AtIndex(int index) => All().ElementAtOrDefault(index);
        public List<T> ToList() => All().ToList();
        public void ToList(List<T> results) => results.AddRange(All());
        public void ForEach(Action<T> funcCall)
        {
            foreach (var e in All().ToList())
            {
                funcCall(e);
            }
        }
        public List<TR> ForEach<TR>(Func<T, TR> funcCall) => All().Select(funcCall).ToList();
        public IEnumerator<T> GetEnumerator() => All().GetEnumerator();
    }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            e.Query<VisualElement>(name, className).First();

        public static VisualElement Q(this VisualElement e, string name, params string[] classes) =>
            e.Query<VisualElement>(name, classes).First();

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e.Query<T>(name, className).First();

        public static T Q<T>(this VisualElement e, string name, params string[] classes) where T : VisualElement =>
            e.Query<T>(name, classes).First();

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) =>
            e.Query<VisualElement>(name, className);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name, params string[] classes) =>
            e.Query<VisualElement>(name, classes);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className == null ? null : new[] { className });

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name, params string[] classes) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, classes);
    }

    // Painting is recorded as a plain list of the calls made, for whoever wants to look.
    public class Painter2D
    {
        public readonly List<string> Calls = new List<string>();
        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1f;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public void BeginPath() => Calls.Add("BeginPath");
        public void ClosePath() => Calls.Add("ClosePath");
        public void MoveTo(Vector2 pos) => Calls.Add("MoveTo " + pos);
        public void LineTo(Vector2 pos) => Calls.Add("LineTo " + pos);
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) => Calls.Add("BezierCurveTo " + p1 + " " + p2 + " " + p3);
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) => Calls.Add("QuadraticCurveTo " + p1 + " " + p2);
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle) =>
            Calls.Add("Arc " + center + " " + radius + " " + startAngle.value + " " + endAngle.value);
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) => Calls.Add("ArcTo " + p1 + " " + p2 + " " + radius);
        public void Fill() => Calls.Add("Fill " + fillColor);
        public void Stroke() => Calls.Add("Stroke " + strokeColor);
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
            painter2D = new Painter2D();
        }

        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; }
    }

    public enum PanelScaleMode
    {
        ConstantPixelSize,
        ConstantPhysicalSize,
        ScaleWithScreenSize
    }

    public class PanelSettings : ScriptableObject
    {
        public float sortingOrder { get; set; }
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; }
        public bool clearDepthStencil { get; set; } = true;
        public PanelScaleMode scaleMode { get; set; }
        public float scale { get; set; } = 1f;
        public int targetDisplay { get; set; }
    }

    // A template: the stand-in builds its elements with StandInBuild (stand-in only), as the asset's tree would.
    public class VisualTreeAsset : ScriptableObject
    {
        public Action<VisualElement> StandInBuild { get; set; }

        public TemplateContainer Instantiate()
        {
            var c = new TemplateContainer(name);
            CloneTree(c);
            return c;
        }

        public TemplateContainer CloneTree()
        {
            var c = new TemplateContainer(name);
            CloneTree(c);
            return c;
        }

        public void CloneTree(VisualElement target)
        {
            if (target != null)
            {
                StandInBuild?.Invoke(target);
            }
        }

        public void CloneTree(VisualElement target, out int firstElementIndex, out int elementAddedCount)
        {
            firstElementIndex = target?.childCount ?? 0;
            CloneTree(target);
            elementAddedCount = (target?.childCount ?? 0) - firstElementIndex;
        }
    }

    // The document's root joins its panel while the component is enabled and has panel settings.
    public class UIDocument : MonoBehaviour
    {
        PanelSettings settings;
        VisualTreeAsset tree;
        [NonSerialized]
        TemplateContainer root;
        float order;
        [NonSerialized]
        bool live;

        public PanelSettings panelSettings
        {
            get => settings;
            set
            {
                if (ReferenceEquals(settings, value))
                {
                    return;
                }
                Detach();
                settings = value;
                if (live)
                {
                    Attach();
                }
            }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => tree;
            set
            {
                tree = value;
                if (live && root != null)
                {
                    Rebuild();
                }
            }
        }

        public float sortingOrder
        {
            get => order;
            set
            {
                order = value;
                if (root?.parent != null)
                {
                    Attach();
                }
            }
        }

        public UIDocument parentUI { get; set; }

        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null)
                {
                    root = new TemplateContainer(gameObject != null ? gameObject.name + "-container" : "UIDocument-container");
                    root.style.flexGrow = 1f;
                    root.pickingMode = PickingMode.Ignore;
                }
                return root;
            }
        }

        void Rebuild()
        {
            var r = rootVisualElement;
            r.Clear();
            tree?.CloneTree(r);
        }

        void Attach()
        {
            if (settings == null)
            {
                return;
            }
            var r = rootVisualElement;
            var visual = Panel.For(settings).visualTree;
            r.RemoveFromHierarchy();
            int at = 0;
            foreach (var c in visual.hierarchy.Children())
            {
                if (c.userData is UIDocument d && d && d.order <= order)
                {
                    at++;
                }
            }
            r.userData = this;
            visual.hierarchy.Insert(at, r);
        }

        void Detach() => root?.RemoveFromHierarchy();

        void OnEnable()
        {
            live = true;
            if (tree != null)
            {
                Rebuild();
            }
            Attach();
        }

        void OnDisable()
        {
            live = false;
            Detach();
        }
    }
}
