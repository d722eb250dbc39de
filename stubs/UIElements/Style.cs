// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): inline style values, kept as set and
// read back; resolved style values taken from the inline style or defaults (no style sheets are
// read and there is no layout engine); style sheet placeholders and custom style properties.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Keeps an element's inline style as a dictionary from USS property name to the value set, and
    /// derives resolved values from it with fixed defaults, because no style sheet is read and no
    /// layout is computed. Every InlineStyle setter goes through one Set method. It removes the
    /// entry when given the Null keyword, and tells the owning element whenever the stored value
    /// changes. Style sheets, style sheet sets and custom style properties exist only as
    /// placeholders.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    /// <summary>
    /// Only degrees and turns exist in this stub, while Unity's AngleUnit also has Gradian and
    /// Radian, and Unity's Angle has matching factory methods for them.
    /// </summary>
    public enum AngleUnit { Degree, Turn }
    public enum TimeUnit { Second, Millisecond }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum EasingMode { Ease, EaseIn, EaseOut, EaseInOut, Linear }

    public struct Length
    {
        public float value;
        public LengthUnit unit;

        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
    }

    public struct Angle
    {
        public float value;
        public AngleUnit unit;

        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public static Angle Turns(float value) => new Angle(value, AngleUnit.Turn);

        public static implicit operator Angle(float value) => new Angle(value);
    }

    public struct TimeValue
    {
        public float value;
        public TimeUnit unit;

        public TimeValue(float value) : this(value, TimeUnit.Second) { }
        public TimeValue(float value, TimeUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        internal float Seconds => unit == TimeUnit.Millisecond ? value / 1000f : value;
        public static implicit operator TimeValue(float value) => new TimeValue(value);
    }

    public struct StylePropertyName
    {
        private readonly string _name;
        public StylePropertyName(string name) => _name = name;
        public static implicit operator StylePropertyName(string name) => new StylePropertyName(name);
        public override string ToString() => _name;
    }

    public struct EasingFunction
    {
        public EasingMode mode;
        public EasingFunction(EasingMode mode) => this.mode = mode;
        public static implicit operator EasingFunction(EasingMode mode) => new EasingFunction(mode);
    }

    public struct Translate
    {
        public Length x;
        public Length y;
        public float z;

        public Translate(Length x, Length y) : this(x, y, 0f) { }
        public Translate(Length x, Length y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Rotate
    {
        public Angle angle;
        public Vector3 axis;

        public Rotate(Angle angle)
        {
            this.angle = angle;
            axis = new Vector3(0f, 0f, 1f);
        }
    }

    public struct Scale
    {
        public Vector3 value;
        public Scale(Vector3 scale) => value = scale;
    }

    public struct TransformOrigin
    {
        public Length x;
        public Length y;
        public float z;

        public TransformOrigin(Length x, Length y) : this(x, y, 0f) { }
        public TransformOrigin(Length x, Length y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Background
    {
        public Texture2D texture;
        public Sprite sprite;

        public static Background FromTexture2D(Texture2D texture) => new Background { texture = texture };
        public static Background FromSprite(Sprite sprite) => new Background { sprite = sprite };
    }

    /// <summary>A style value: a value (keyword Undefined) or a keyword; Null means "not set".</summary>
    internal interface IStyleValue
    {
        StyleKeyword keyword { get; set; }
    }

    public struct StyleLength : IStyleValue
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleLength(float value) : this(new Length(value)) { }
        public StyleLength(Length value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }
        public StyleLength(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public static implicit operator StyleLength(float value) => new StyleLength(value);
        public static implicit operator StyleLength(Length value) => new StyleLength(value);
    }

    public struct StyleFloat : IStyleValue
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFloat(float value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }
        public StyleFloat(StyleKeyword keyword)
        {
            value = 0f;
            this.keyword = keyword;
        }

        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
        public static implicit operator StyleFloat(float value) => new StyleFloat(value);
    }

    public struct StyleColor : IStyleValue
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleColor(Color value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }
        public StyleColor(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
        public static implicit operator StyleColor(Color value) => new StyleColor(value);
    }

    public struct StyleEnum<T> : IStyleValue where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleEnum(T value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }
        public StyleEnum(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T>(value);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleEnum<T> other && this == other;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleTranslate : IStyleValue
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleTranslate(Translate value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }
        public StyleTranslate(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleTranslate(StyleKeyword keyword) => new StyleTranslate(keyword);
        public static implicit operator StyleTranslate(Translate value) => new StyleTranslate(value);
        public static implicit operator StyleTranslate(Vector2 value) => new StyleTranslate(new Translate(value.x, value.y));
        public static bool operator ==(StyleTranslate a, StyleTranslate b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleTranslate a, StyleTranslate b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleTranslate other && this == other;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleRotate : IStyleValue
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleRotate(Rotate value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }
        public StyleRotate(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleRotate(StyleKeyword keyword) => new StyleRotate(keyword);
        public static implicit operator StyleRotate(Rotate value) => new StyleRotate(value);
        public static bool operator ==(StyleRotate a, StyleRotate b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleRotate a, StyleRotate b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleRotate other && this == other;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleScale : IStyleValue
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleScale(Scale value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }
        public StyleScale(Vector2 value) : this(new Scale(value)) { }
        public StyleScale(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleScale(StyleKeyword keyword) => new StyleScale(keyword);
        public static implicit operator StyleScale(Scale value) => new StyleScale(value);
    }

    public struct StyleTransformOrigin : IStyleValue
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleTransformOrigin(TransformOrigin value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }
        public StyleTransformOrigin(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleTransformOrigin(StyleKeyword keyword) => new StyleTransformOrigin(keyword);
        public static implicit operator StyleTransformOrigin(TransformOrigin value) => new StyleTransformOrigin(value);
    }

    public struct StyleBackground : IStyleValue
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackground(Background value)
        {
            this.value = value;
            keyword = StyleKeyword.Undefined;
        }
        public StyleBackground(Texture2D texture) : this(Background.FromTexture2D(texture)) { }
        public StyleBackground(Sprite sprite) : this(Background.FromSprite(sprite)) { }
        public StyleBackground(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
        public static implicit operator StyleBackground(Background value) => new StyleBackground(value);
        public static implicit operator StyleBackground(Texture2D texture) => new StyleBackground(texture);
    }

    public struct StyleList<T> : IStyleValue
    {
        public List<T> value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleList(List<T> value)
        {
            this.value = value;
            keyword = value == null ? StyleKeyword.Null : StyleKeyword.Undefined;
        }
        public StyleList(StyleKeyword keyword)
        {
            value = null;
            this.keyword = keyword;
        }

        public static implicit operator StyleList<T>(StyleKeyword keyword) => new StyleList<T>(keyword);
        public static implicit operator StyleList<T>(List<T> value) => new StyleList<T>(value);
    }

    /// <summary>
    /// An element's inline style (`element.style`): every value is kept as set. Setting a value
    /// that an inline transition covers ends that transition after its delay and duration.
    /// </summary>
    public sealed class InlineStyle
    {
        private readonly VisualElement _owner;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        internal InlineStyle(VisualElement owner) => _owner = owner;

        internal bool TryGet<T>(string property, out T value)
        {
            if (_values.TryGetValue(property, out var stored))
            {
                value = (T)stored;
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>The value as set, or the Null keyword when the property is not set inline.</summary>
        private T Get<T>(string property) where T : struct, IStyleValue
        {
            if (TryGet<T>(property, out var value)) return value;
            value.keyword = StyleKeyword.Null;
            return value;
        }

        private void Set<T>(string property, T value) where T : IStyleValue
        {
            var hadValue = _values.TryGetValue(property, out var old);
            if (value.keyword == StyleKeyword.Null)
            {
                _values.Remove(property);
            }
            else
            {
                _values[property] = value;
            }
            if (!hadValue || !Equals(old, value)) _owner.OnInlineStyleChanged(property);
        }

        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>("display"); set => Set("display", value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>("visibility"); set => Set("visibility", value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>("position"); set => Set("position", value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>("flex-direction"); set => Set("flex-direction", value); }
        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>("align-items"); set => Set("align-items", value); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>("justify-content"); set => Set("justify-content", value); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>("overflow"); set => Set("overflow", value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>("white-space"); set => Set("white-space", value); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>("-unity-text-align"); set => Set("-unity-text-align", value); }

        public StyleFloat opacity { get => Get<StyleFloat>("opacity"); set => Set("opacity", value); }
        public StyleFloat flexGrow { get => Get<StyleFloat>("flex-grow"); set => Set("flex-grow", value); }
        public StyleFloat flexShrink { get => Get<StyleFloat>("flex-shrink"); set => Set("flex-shrink", value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>("border-left-width"); set => Set("border-left-width", value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>("border-right-width"); set => Set("border-right-width", value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>("border-bottom-width"); set => Set("border-bottom-width", value); }

        public StyleLength width { get => Get<StyleLength>("width"); set => Set("width", value); }
        public StyleLength height { get => Get<StyleLength>("height"); set => Set("height", value); }
        public StyleLength minWidth { get => Get<StyleLength>("min-width"); set => Set("min-width", value); }
        public StyleLength minHeight { get => Get<StyleLength>("min-height"); set => Set("min-height", value); }
        public StyleLength left { get => Get<StyleLength>("left"); set => Set("left", value); }
        public StyleLength top { get => Get<StyleLength>("top"); set => Set("top", value); }
        public StyleLength right { get => Get<StyleLength>("right"); set => Set("right", value); }
        public StyleLength bottom { get => Get<StyleLength>("bottom"); set => Set("bottom", value); }
        public StyleLength marginLeft { get => Get<StyleLength>("margin-left"); set => Set("margin-left", value); }
        public StyleLength marginTop { get => Get<StyleLength>("margin-top"); set => Set("margin-top", value); }
        public StyleLength marginRight { get => Get<StyleLength>("margin-right"); set => Set("margin-right", value); }
        public StyleLength marginBottom { get => Get<StyleLength>("margin-bottom"); set => Set("margin-bottom", value); }
        public StyleLength paddingLeft { get => Get<StyleLength>("padding-left"); set => Set("padding-left", value); }
        public StyleLength paddingTop { get => Get<StyleLength>("padding-top"); set => Set("padding-top", value); }
        public StyleLength paddingRight { get => Get<StyleLength>("padding-right"); set => Set("padding-right", value); }
        public StyleLength paddingBottom { get => Get<StyleLength>("padding-bottom"); set => Set("padding-bottom", value); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>("border-top-left-radius"); set => Set("border-top-left-radius", value); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>("border-top-right-radius"); set => Set("border-top-right-radius", value); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>("border-bottom-left-radius"); set => Set("border-bottom-left-radius", value); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>("border-bottom-right-radius"); set => Set("border-bottom-right-radius", value); }
        public StyleLength fontSize { get => Get<StyleLength>("font-size"); set => Set("font-size", value); }

        public StyleColor color { get => Get<StyleColor>("color"); set => Set("color", value); }
        public StyleColor backgroundColor { get => Get<StyleColor>("background-color"); set => Set("background-color", value); }
        public StyleColor borderBottomColor { get => Get<StyleColor>("border-bottom-color"); set => Set("border-bottom-color", value); }
        public StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>("-unity-background-image-tint-color"); set => Set("-unity-background-image-tint-color", value); }

        public StyleBackground backgroundImage { get => Get<StyleBackground>("background-image"); set => Set("background-image", value); }
        public StyleTranslate translate { get => Get<StyleTranslate>("translate"); set => Set("translate", value); }
        public StyleRotate rotate { get => Get<StyleRotate>("rotate"); set => Set("rotate", value); }
        public StyleScale scale { get => Get<StyleScale>("scale"); set => Set("scale", value); }
        public StyleTransformOrigin transformOrigin { get => Get<StyleTransformOrigin>("transform-origin"); set => Set("transform-origin", value); }

        public StyleList<StylePropertyName> transitionProperty { get => Get<StyleList<StylePropertyName>>("transition-property"); set => Set("transition-property", value); }
        public StyleList<TimeValue> transitionDuration { get => Get<StyleList<TimeValue>>("transition-duration"); set => Set("transition-duration", value); }
        public StyleList<TimeValue> transitionDelay { get => Get<StyleList<TimeValue>>("transition-delay"); set => Set("transition-delay", value); }
        public StyleList<EasingFunction> transitionTimingFunction { get => Get<StyleList<EasingFunction>>("transition-timing-function"); set => Set("transition-timing-function", value); }
    }

    /// <summary>
    /// The values an element ends up with (`element.resolvedStyle`). Style sheets are not read, so
    /// a value is the inline one when set, else the default; sizes and positions come from the
    /// layout rect (zero here) unless set inline in pixels.
    /// </summary>
    public sealed class ResolvedStyle
    {
        private readonly VisualElement _owner;

        internal ResolvedStyle(VisualElement owner) => _owner = owner;

        private InlineStyle Inline => _owner.style;

        private float Pixels(string property, float fallback) =>
            Inline.TryGet<StyleLength>(property, out var length) && length.keyword == StyleKeyword.Undefined && length.value.unit == LengthUnit.Pixel
                ? length.value.value
                : fallback;

        private float Float(string property, float fallback) =>
            Inline.TryGet<StyleFloat>(property, out var f) && f.keyword == StyleKeyword.Undefined ? f.value : fallback;

        public float width => Pixels("width", _owner.layout.width);
        public float height => Pixels("height", _owner.layout.height);
        public float left => Pixels("left", _owner.layout.x);
        public float top => Pixels("top", _owner.layout.y);
        /// <summary>
        /// InlineStyle in this stub has no border-top-width property, so no value can be stored
        /// under that name and this always returns 0. Unity resolves it from style sheets and the
        /// inline style.
        /// </summary>
        public float borderTopWidth => Float("border-top-width", 0f);
        public float borderLeftWidth => Float("border-left-width", 0f);
        public float borderTopLeftRadius => Pixels("border-top-left-radius", 0f);
        public float borderTopRightRadius => Pixels("border-top-right-radius", 0f);
        public float borderBottomLeftRadius => Pixels("border-bottom-left-radius", 0f);
        public float borderBottomRightRadius => Pixels("border-bottom-right-radius", 0f);
        public DisplayStyle display => Inline.TryGet<StyleEnum<DisplayStyle>>("display", out var d) && d.keyword == StyleKeyword.Undefined ? d.value : DisplayStyle.Flex;
        public Visibility visibility => Inline.TryGet<StyleEnum<Visibility>>("visibility", out var v) && v.keyword == StyleKeyword.Undefined ? v.value : Visibility.Visible;
        public float opacity => Float("opacity", 1f);

        public IEnumerable<TimeValue> transitionDuration =>
            Inline.TryGet<StyleList<TimeValue>>("transition-duration", out var list) && list.value != null
                ? list.value
                : new List<TimeValue> { new TimeValue(0f) };
    }

    public class StyleSheet : ScriptableObject
    {
    }

    public class ThemeStyleSheet : StyleSheet
    {
    }

    /// <summary>The style sheets attached to an element (`element.styleSheets`); kept, not applied.</summary>
    public struct VisualElementStyleSheetSet
    {
        private readonly VisualElement _owner;

        internal VisualElementStyleSheetSet(VisualElement owner) => _owner = owner;

        public void Add(StyleSheet styleSheet)
        {
            _owner.StyleSheetList ??= new List<StyleSheet>();
            if (!_owner.StyleSheetList.Contains(styleSheet)) _owner.StyleSheetList.Add(styleSheet);
        }

        public bool Remove(StyleSheet styleSheet) => _owner.StyleSheetList != null && _owner.StyleSheetList.Remove(styleSheet);

        public int count => _owner.StyleSheetList?.Count ?? 0;
    }

    public sealed class CustomStyleProperty<T>
    {
        public string name { get; }
        public CustomStyleProperty(string propertyName) => name = propertyName;
    }

    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<int> property, out int value);
        bool TryGetValue(CustomStyleProperty<bool> property, out bool value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
        bool TryGetValue(CustomStyleProperty<string> property, out string value);
    }

    /// <summary>No style sheets are read, so no custom property ever has a value.</summary>
    internal sealed class EmptyCustomStyle : ICustomStyle
    {
        public static readonly EmptyCustomStyle Instance = new EmptyCustomStyle();
        public bool TryGetValue(CustomStyleProperty<float> property, out float value) { value = default; return false; }
        public bool TryGetValue(CustomStyleProperty<int> property, out int value) { value = default; return false; }
        public bool TryGetValue(CustomStyleProperty<bool> property, out bool value) { value = default; return false; }
        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value) { value = default; return false; }
        public bool TryGetValue(CustomStyleProperty<string> property, out string value) { value = default; return false; }
    }
}
