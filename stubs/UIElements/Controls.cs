// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the built-in controls the project uses.
// Values are kept as set; a value change of an element in a panel sends ChangeEvent, and a
// ClickEvent on a Button raises `clicked`. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
}

namespace UnityEngine.UIElements
{
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum SliderDirection { Horizontal, Vertical }
    public enum SelectionType { None, Single, Multiple }
    public enum CollectionVirtualizationMethod { FixedHeight, DynamicHeight }
    public enum MeasureMode { Undefined, Exactly, AtMost }

    public class BindableElement : VisualElement
    {
        public string bindingPath { get; set; }
    }

    public class TemplateContainer : BindableElement
    {
    }

    public class TextElement : BindableElement, INotifyValueChanged<string>
    {
        public static readonly string ussClassName = "unity-text-element";
        private string _text = string.Empty;

        public TextElement() => AddToClassList(ussClassName);

        public virtual string text
        {
            get => _text;
            set => ((INotifyValueChanged<string>)this).value = value;
        }

        string INotifyValueChanged<string>.value
        {
            get => _text;
            set
            {
                value ??= string.Empty;
                if (_text == value) return;
                var previous = _text;
                SetValueWithoutNotify(value);
                if (panel == null) return;
                using var evt = ChangeEvent<string>.GetPooled(previous, value);
                evt.target = this;
                SendEvent(evt);
            }
        }

        public void SetValueWithoutNotify(string newValue)
        {
            _text = newValue ?? string.Empty;
            MarkDirtyRepaint();
        }

        /// <summary>There is no text engine, so text has no measured size.</summary>
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode) => Vector2.zero;
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";

        public Label() : this(string.Empty)
        {
        }

        public Label(string text)
        {
            AddToClassList(ussClassName);
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";

        public event Action clicked;

        public Button() : this(null)
        {
        }

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
            RegisterCallback<ClickEvent>(_ => clicked?.Invoke());
        }
    }

    /// <summary>A control with a label and a value; setting the value while in a panel sends ChangeEvent.</summary>
    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        private readonly Label _labelElement;
        private TValueType _value;
        private string _label;

        protected BaseField(string label)
        {
            AddToClassList(ussClassName);
            _labelElement = new Label { pickingMode = PickingMode.Ignore };
            _labelElement.AddToClassList(ussClassName + "__label");
            this.label = label;
        }

        public string label
        {
            get => _label;
            set
            {
                _label = value;
                _labelElement.text = value;
                if (string.IsNullOrEmpty(value)) _labelElement.RemoveFromHierarchy();
                else if (_labelElement.parent != this) hierarchy.Insert(0, _labelElement);
            }
        }

        protected TValueType rawValue
        {
            get => _value;
            set => _value = value;
        }

        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                var previous = _value;
                SetValueWithoutNotify(value);
                if (panel == null) return;
                using var evt = ChangeEvent<TValueType>.GetPooled(previous, _value);
                evt.target = this;
                SendEvent(evt);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            _value = newValue;
            MarkDirtyRepaint();
        }
    }

    public class TextField : BaseField<string>
    {
        public new static readonly string ussClassName = "unity-text-field";

        public TextField() : base(null)
        {
            AddToClassList(ussClassName);
            focusable = true;
            rawValue = string.Empty;
        }

        public bool isReadOnly { get; set; }

        public string text => value;

        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? string.Empty);
    }

    public class Slider : BaseField<float>
    {
        public new static readonly string ussClassName = "unity-slider";
        private float _lowValue;
        private float _highValue;

        /// <summary>
        /// pageSize is dropped: this stub keeps no page size and does no paging, unlike Unity's
        /// Slider, which stores it as its pageSize property.
        /// </summary>
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : base(null)
        {
            AddToClassList(ussClassName);
            _lowValue = start;
            _highValue = end;
            this.direction = direction;
            rawValue = start;
        }

        public SliderDirection direction { get; set; }

        public float lowValue
        {
            get => _lowValue;
            set
            {
                _lowValue = value;
                SetValueWithoutNotify(this.value);
            }
        }

        public float highValue
        {
            get => _highValue;
            set
            {
                _highValue = value;
                SetValueWithoutNotify(this.value);
            }
        }

        public override float value
        {
            get => base.value;
            set => base.value = Clamp(value);
        }

        public override void SetValueWithoutNotify(float newValue) => base.SetValueWithoutNotify(Clamp(newValue));

        private float Clamp(float v) => _lowValue <= _highValue ? Math.Clamp(v, _lowValue, _highValue) : Math.Clamp(v, _highValue, _lowValue);
    }

    /// <summary>A choice of a RadioButtonGroup; a click checks it.</summary>
    public class RadioButton : BaseField<bool>
    {
        public new static readonly string ussClassName = "unity-radio-button";
        private readonly Label _textElement;

        public RadioButton() : base(null)
        {
            AddToClassList(ussClassName);
            focusable = true;
            _textElement = new Label { pickingMode = PickingMode.Ignore };
            _textElement.AddToClassList(ussClassName + "__text");
            RegisterCallback<ClickEvent>(_ => value = true);
        }

        public string text
        {
            get => _textElement.text;
            set
            {
                _textElement.text = value;
                if (string.IsNullOrEmpty(value)) _textElement.RemoveFromHierarchy();
                else if (_textElement.parent != this) hierarchy.Add(_textElement);
            }
        }

        public override void SetValueWithoutNotify(bool newValue)
        {
            base.SetValueWithoutNotify(newValue);
            EnableInClassList(ussClassName + "--checked", newValue);
        }
    }

    /// <summary>A row of RadioButtons, one per choice; its value is the index of the checked one (-1 for none).</summary>
    public class RadioButtonGroup : BaseField<int>
    {
        public new static readonly string ussClassName = "unity-radio-button-group";
        private readonly List<RadioButton> _buttons = new List<RadioButton>();
        private readonly VisualElement _container = new VisualElement();

        public RadioButtonGroup() : this(null)
        {
        }

        public RadioButtonGroup(string label, List<string> radioButtonChoices = null) : base(label)
        {
            AddToClassList(ussClassName);
            _container.AddToClassList(ussClassName + "__container");
            hierarchy.Add(_container);
            rawValue = -1;
            var choices = radioButtonChoices ?? new List<string>();
            for (var i = 0; i < choices.Count; i++)
            {
                var index = i;
                var button = new RadioButton { text = choices[i] };
                button.RegisterValueChangedCallback(evt =>
                {
                    // The group's own ChangeEvent<int> reports the choice; the button's bool change stays inside.
                    evt.StopPropagation();
                    if (evt.newValue) value = index;
                });
                _buttons.Add(button);
                _container.Add(button);
            }
        }

        public override void SetValueWithoutNotify(int newValue)
        {
            base.SetValueWithoutNotify(newValue);
            for (var i = 0; i < _buttons.Count; i++) _buttons[i].SetValueWithoutNotify(i == newValue);
        }
    }

    public class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";

        public Image() => AddToClassList(ussClassName);

        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Color tintColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        [Serializable]
        public new class UxmlSerializedData : VisualElement.UxmlSerializedData
        {
            public override object CreateInstance() => new Image();
        }
    }

    /// <summary>A scroll bar: a value kept between lowValue and highValue; valueChanged reports changes.</summary>
    public class Scroller : VisualElement
    {
        public static readonly string ussClassName = "unity-scroller";
        private float _lowValue;
        private float _highValue;
        private float _value;

        public Scroller(float lowValue, float highValue, Action<float> valueChanged, SliderDirection direction)
        {
            AddToClassList(ussClassName);
            AddToClassList(ussClassName + (direction == SliderDirection.Horizontal ? "--horizontal" : "--vertical"));
            _lowValue = lowValue;
            _highValue = highValue;
            this.valueChanged += valueChanged;
        }

        public event Action<float> valueChanged;

        public float lowValue
        {
            get => _lowValue;
            set
            {
                _lowValue = value;
                this.value = _value;
            }
        }

        public float highValue
        {
            get => _highValue;
            set
            {
                _highValue = value;
                this.value = _value;
            }
        }

        public float value
        {
            get => _value;
            set
            {
                var clamped = Math.Clamp(value, Math.Min(_lowValue, _highValue), Math.Max(_lowValue, _highValue));
                if (clamped == _value) return;
                _value = clamped;
                valueChanged?.Invoke(clamped);
            }
        }
    }

    /// <summary>
    /// Children go into its content container. The scroll offset is the scrollers' values; their
    /// range is the content size beyond the viewport, computed at each geometry change (zero here,
    /// as there is no layout).
    /// </summary>
    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";
        public enum TouchScrollBehavior { Unrestricted, Elastic, Clamped }
        public enum NestedInteractionKind { Default, StopScrolling, ForwardScrolling }

        private readonly VisualElement _content;
        private readonly ScrollViewMode _mode;

        public ScrollView() : this(ScrollViewMode.Vertical)
        {
        }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            _mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList(ussClassName + "__content-viewport");
            _content = new VisualElement { name = "unity-content-container" };
            _content.AddToClassList(ussClassName + "__content-container");
            hierarchy.Add(contentViewport);
            contentViewport.hierarchy.Add(_content);
            horizontalScroller = new Scroller(0f, int.MaxValue, null, SliderDirection.Horizontal);
            verticalScroller = new Scroller(0f, int.MaxValue, null, SliderDirection.Vertical);
            hierarchy.Add(horizontalScroller);
            hierarchy.Add(verticalScroller);
            RegisterCallback<GeometryChangedEvent>(_ => UpdateScrollers());
        }

        private void UpdateScrollers()
        {
            horizontalScroller.highValue = Math.Max(0f, _content.layout.width - contentViewport.layout.width);
            verticalScroller.highValue = Math.Max(0f, _content.layout.height - contentViewport.layout.height);
        }

        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => _content;
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set
            {
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
            }
        }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public TouchScrollBehavior touchScrollBehavior { get; set; } = TouchScrollBehavior.Clamped;
        public NestedInteractionKind nestedInteractionKind { get; set; }

        /// <summary>Moves the offset just enough for the child's rect to lie inside the viewport.</summary>
        public void ScrollTo(VisualElement child)
        {
            // Here a null child, or one outside the content container, just returns without
            // scrolling; Unity's ScrollView.ScrollTo throws instead (ArgumentNullException for
            // null, ArgumentException for an element outside the content).
            if (child == null || !_content.Contains(child)) return;
            var box = child.worldBound;
            var content = _content.worldBound;
            var view = contentViewport.layout;
            var x = box.x - content.x;
            var y = box.y - content.y;
            var offset = scrollOffset;
            if (_mode != ScrollViewMode.Vertical)
            {
                if (x < offset.x) offset.x = x;
                else if (x + box.width > offset.x + view.width) offset.x = x + box.width - view.width;
            }
            if (_mode != ScrollViewMode.Horizontal)
            {
                if (y < offset.y) offset.y = y;
                else if (y + box.height > offset.y + view.height) offset.y = y + box.height - view.height;
            }
            scrollOffset = offset;
        }
    }

    /// <summary>A list of rows made by makeItem and filled by bindItem, one row per item (no virtualisation).</summary>
    public class ListView : BindableElement
    {
        public static readonly string ussClassName = "unity-list-view";
        private readonly ScrollView _scrollView = new ScrollView(ScrollViewMode.Vertical);
        private IList _itemsSource;
        private Func<VisualElement> _makeItem;
        private Action<VisualElement, int> _bindItem;

        public ListView()
        {
            AddToClassList(ussClassName);
            hierarchy.Add(_scrollView);
        }

        public IList itemsSource
        {
            get => _itemsSource;
            set
            {
                _itemsSource = value;
                Rebuild();
            }
        }

        public Func<VisualElement> makeItem
        {
            get => _makeItem;
            set
            {
                _makeItem = value;
                Rebuild();
            }
        }

        public Action<VisualElement, int> bindItem
        {
            get => _bindItem;
            set
            {
                _bindItem = value;
                Rebuild();
            }
        }

        /// <summary>
        /// Setting selectionType changes nothing in this stub, which keeps no selection and sends
        /// no selection events, unlike Unity's ListView.
        /// </summary>
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        public CollectionVirtualizationMethod virtualizationMethod { get; set; }

        /// <summary>Makes the rows again from the items.</summary>
        public void Rebuild()
        {
            _scrollView.Clear();
            RefreshItems();
        }

        /// <summary>Adds or removes rows to match the item count and binds every row again.</summary>
        public void RefreshItems()
        {
            var count = _itemsSource?.Count ?? 0;
            // Without makeItem this stub makes no rows at all; Unity's ListView instead falls back
            // to Label rows that show each item's text.
            if (_makeItem == null) count = 0;
            while (_scrollView.childCount > count) _scrollView.RemoveAt(_scrollView.childCount - 1);
            while (_scrollView.childCount < count) _scrollView.Add(_makeItem());
            for (var i = 0; i < count; i++) _bindItem?.Invoke(_scrollView[i], i);
        }
    }
}
