// Stand-in for Unity's UI Toolkit style values (stubs/Unity): only the members this project calls; inline values are kept, never resolved from USS.
using System;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
}

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    /// <summary>
    /// Only Vertical exists here; Unity also has Horizontal and VerticalAndHorizontal.
    /// </summary>
    public enum ScrollViewMode { Vertical }

    public struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value;
        public StyleKeyword keyword;
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleEnum<T> o && this == o;
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        public StyleLength(float v) { value = new Length(v); keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    // Inline style of an element: every property starts at StyleKeyword.Null (not set), as in Unity.
    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength width { get; set; }
        StyleLength marginRight { get; set; }
        StyleColor backgroundColor { get; set; }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        float width { get; }
        float height { get; }
        float opacity { get; }
    }

    /// <summary>
    /// Both views are one object here, so resolvedStyle shows an inline value at once; in Unity,
    /// resolved values change only after the next style and layout update.
    /// </summary>
    sealed class InlineStyle : IStyle, IResolvedStyle
    {
        readonly VisualElement m_Owner;
        public InlineStyle(VisualElement owner) { m_Owner = owner; }
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        // Resolved: the inline value where set, else Unity's default; sizes come from the element's layout.
        DisplayStyle IResolvedStyle.display => display.keyword == StyleKeyword.Undefined ? display.value : DisplayStyle.Flex;
        float IResolvedStyle.width => m_Owner.layout.width;
        float IResolvedStyle.height => m_Owner.layout.height;
        float IResolvedStyle.opacity => opacity.keyword == StyleKeyword.Undefined ? opacity.value : 1f;
    }
}
