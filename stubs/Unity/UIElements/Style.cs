// Stand-in for UnityEngine.UIElements styles: the inline style store (IStyle), the style value types with their
// implicit conversions, IResolvedStyle (inline value, then matching USS rule, then the default) and style enums.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, None, Initial }
    public enum DisplayStyle { Flex = 0, None = 1 }
    public enum Visibility { Visible = 0, Hidden = 1 }
    public enum PickingMode { Position = 0, Ignore = 1 }
    public enum WhiteSpace { Normal }
    public enum FlexDirection { Column, Row }
    public enum Justify { FlexStart, SpaceBetween }
    public enum LengthUnit { Pixel, Percent }
    public enum TimeUnit { Second }

    public struct StyleEnum<T> where T : struct, System.IConvertible
    {
        public T value { get; set; }
        internal StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && EqualityComparer<T>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleEnum<T> o && this == o;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    public struct Length
    {
        internal float value { get; set; }
        internal LengthUnit unit { get; set; }
        public Length(float v, LengthUnit u = LengthUnit.Pixel) { value = v; unit = u; }
        public static Length Percent(float v) => new Length(v, LengthUnit.Percent);
        public static implicit operator Length(float v) => new Length(v);
    }

    public struct StyleLength
    {
        internal Length value { get; set; }
        internal StyleKeyword keyword { get; set; }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
    }

    public struct StyleFloat
    {
        internal float value { get; set; }
        internal StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleColor
    {
        internal Color value { get; set; }
        internal StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public struct Background
    {
        internal Texture2D texture { get; set; }
        internal Sprite sprite { get; set; }
        internal RenderTexture renderTexture { get; set; }
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
    }

    public struct StyleBackground
    {
        internal Background value { get; set; }
        internal StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(new Background { texture = v }) { }
        public StyleBackground(Sprite v) : this(new Background { sprite = v }) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
    }

    public struct TimeValue
    {
        internal float value { get; set; }
        internal TimeUnit unit { get; set; }
        public TimeValue(float v, TimeUnit u = TimeUnit.Second) { value = v; unit = u; }
    }

    /// <summary>
    /// Unlike Unity's StyleList, this stub carries no keyword, so it cannot hold Null or Initial.
    /// </summary>
    public struct StyleList<T>
    {
        internal List<T> value { get; set; }
        public StyleList(List<T> v) { value = v; }
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
    }

    public struct Translate
    {
        internal Length x { get; set; }
        internal Length y { get; set; }
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
    }

    /// <summary>
    /// Unlike Unity's StyleTranslate, this stub carries no keyword, so it cannot hold Null or
    /// Initial.
    /// </summary>
    public struct StyleTranslate
    {
        internal Translate value { get; set; }
        public StyleTranslate(Translate v) { value = v; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public struct Angle
    {
        internal float value { get; set; }
        public Angle(float degrees) { value = degrees; }
    }

    public struct Rotate
    {
        internal Angle angle { get; set; }
        public Rotate(Angle a) { angle = a; }
    }

    public struct StyleRotate
    {
        internal Rotate value { get; set; }
        public StyleRotate(Rotate v) { value = v; }
    }

    public struct Scale
    {
        internal Vector3 value { get; set; }
        public Scale(Vector3 v) { value = v; }
    }

    public struct StyleScale
    {
        internal Scale value { get; set; }
        public StyleScale(Scale v) { value = v; }
    }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor color { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleTranslate translate { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleList<TimeValue> transitionDuration { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        // Unset inline values read with keyword Null, as in Unity.
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = new StyleFloat { keyword = StyleKeyword.Null };
        public StyleLength width { get; set; } = new StyleLength { keyword = StyleKeyword.Null };
        public StyleLength height { get; set; } = new StyleLength { keyword = StyleKeyword.Null };
        /// <summary>
        /// From here on, an unset value keeps the struct default: keyword Undefined and a zero
        /// value. In Unity, every unset inline value reads keyword Null.
        /// </summary>
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor color { get; set; }
        public StyleColor unityBackgroundImageTintColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleRotate rotate { get; set; }
        public StyleScale scale { get; set; }
        public StyleList<TimeValue> transitionDuration { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float width { get; }
        float height { get; }
    }

    /// <summary>
    /// Computed style: an inline value without keyword wins, then the last matching USS rule, then the default.
    /// visibility is inherited; width/height are the inline pixel size (no layout engine).
    /// </summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _element;
        public ResolvedStyle(VisualElement element) { _element = element; }

        public DisplayStyle display
        {
            get
            {
                var s = _element.style.display;
                if (s.keyword == StyleKeyword.Undefined) return s.value;
                if (s.keyword == StyleKeyword.Initial) return DisplayStyle.Flex;
                return Uss.Lookup(_element, "display") == "none" ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        public Visibility visibility
        {
            get
            {
                var s = _element.style.visibility;
                if (s.keyword == StyleKeyword.Undefined) return s.value;
                var uss = Uss.Lookup(_element, "visibility");
                if (uss != null) return uss == "hidden" ? Visibility.Hidden : Visibility.Visible;
                return _element.parent != null ? _element.parent.resolvedStyle.visibility : Visibility.Visible;
            }
        }

        public float opacity
        {
            get
            {
                var s = _element.style.opacity;
                if (s.keyword == StyleKeyword.Undefined) return s.value;
                var uss = Uss.Lookup(_element, "opacity");
                return uss != null && float.TryParse(uss, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var o) ? o : 1f;
            }
        }

        public float width => Pixels(_element.style.width, _element.layout.width);
        public float height => Pixels(_element.style.height, _element.layout.height);

        /// <summary>
        /// Only an inline pixel length without a keyword is used as is. A percent length or a
        /// keyword falls back to the element's layout value. Unity's resolved width and height
        /// always report the size computed by its layout engine.
        /// </summary>
        private static float Pixels(StyleLength s, float layout) =>
            s.keyword == StyleKeyword.Undefined && s.value.unit == LengthUnit.Pixel ? s.value.value : layout;
    }
}
