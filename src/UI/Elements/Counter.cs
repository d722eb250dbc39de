/*
 * Builds a UI Toolkit element that shows an integer between a minimum and maximum, with buttons
 * that move it by a step, an optional icon and caption, an optional number format, and an optional
 * dropdown listing the reachable values. Every property setter goes through a Set method that
 * keeps min no greater than max and refreshes the buttons, label and dropdown. A value assigned
 * outside the range is not applied but held as pending, and a later change to Min or Max applies
 * it once it fits. OnChange fires only when the stored value really changes, and BindAtom uses it
 * to keep the counter and a UniMob atom in sync in both directions.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Libraries.UIToolkit;
using Unity.Properties;
using UnityEngine;
using UnityEngine.UIElements;
using UniMob;

namespace UI.Elements
{
    [UxmlElement]
    public partial class Counter : VisualElement
    {
        /// <summary>
        /// Loaded from Resources in the constructor, and the default sheet when none is given.
        /// </summary>
        const string StyleResource = "Counter";
        /// <summary>
        /// Added on top of the base sheet only when the counter is built vertical.
        /// </summary>
        const string CounterVerticalStyleResource = "CounterVertical";

        const string USSCounter = "counter";

        const string USSIcon = "counter__icon";

        const string USSValue = "counter__value";

        const string USSName = "counter__name";

        const string USSControls = "counter__controls";
        const string USSIncrement = "counter__controls-increment";
        const string USSDecrement = "counter__controls-decrement";
        const string USSControlsIcon = "counter__controls-button-icon";

        const string USSDropdown = "counter__dropdown";
        /// <summary>
        /// The presence of this class on the container is the only record of whether the dropdown
        /// is open; the click and outside-pointer handlers both test it.
        /// </summary>
        const string USSDropdownHidden = "counter__dropdown--hidden";
        const string USSDropdownScroll = "counter__dropdown-scroll";
        const string USSDropdownItem = "counter__dropdown-item";
        const string USSDropdownItemActive = "counter__dropdown-item--active";

        const string USSVertical = "counter--vertical";

        Button _increment;
        Button _decrement;
        Label _valueLabel;
        VisualElement _icon;
        Label _nameLabel;
        VisualElement _dropdownContainer;
        ScrollView _dropdownScroll;
        /// <summary>
        /// Maps each listed value to its row so the current value's row can be highlighted; it is
        /// emptied whenever the rows are rebuilt.
        /// </summary>
        readonly Dictionary<int, VisualElement> _dropdownItems = new();

        int _min;
        int _max;

        /// <summary>
        /// Kept at 1 or more by NormalizeStep, so the loops and button checks always make progress.
        /// </summary>
        int _step = 1;

        int _value;
        string _displayName = string.Empty;
        string _iconPath = string.Empty;
        string _format = string.Empty;
        /// <summary>
        /// Set by ValidateFormat; when false, FormatValue ignores _format and prints plain
        /// invariant digits.
        /// </summary>
        bool _isFormatValid = true;

        /// <summary>
        /// Non-null only while a pointer-down handler is registered on the panel root; calling it
        /// removes that handler.
        /// </summary>
        Action _unregisterOutsidePointerHandler;

        VisualElement _activeDropdownItem;
        /// <summary>
        /// A value assigned outside the current range is kept here instead of being applied, e.g.
        /// with min 1 and max 10, setting Value to 15 stores 15 here; setting Max to 20 later makes
        /// 15 the value.
        /// </summary>
        int _pendingValue;
        bool _hasPendingValue;
        bool _dropdownEnabled;

        //Para comunicar el cambio del valor a dónde sea que esté colocado este contador
        event Action<int> OnChange;

        /// <summary>
        /// Out-of-range assignments leave the shown value unchanged and raise no OnChange until the
        /// range grows to include them.
        /// </summary>
        [UxmlAttribute("value")]
        public int Value
        {
            get => _value;
            set => SetValue(value);
        }

        [UxmlAttribute("min")]
        public int Min
        {
            get => _min;
            set => SetMin(value);
        }

        [UxmlAttribute("max")]
        public int Max
        {
            get => _max;
            set => SetMax(value);
        }

        [UxmlAttribute("step")]
        public int Step
        {
            get => _step;
            set => SetStep(value);
        }

        [UxmlAttribute("caption"), CreateProperty]
        public string Caption
        {
            get => _displayName;
            set => SetCaption(value);
        }

        [UxmlAttribute("icon-path")]
        public string IconPath
        {
            get => _iconPath;
            set => SetIconPath(value);
        }

        [UxmlAttribute("dropdown")]
        public bool Dropdown
        {
            get => _dropdownEnabled;
            set => SetDropdown(value);
        }

        [UxmlAttribute("format")]
        public string Format
        {
            get => _format;
            set => SetFormat(value);
        }

        // Constructor parameterless requerido para que UXML pueda instanciar el elemento
        public Counter() : this(null, 1, 1, 10, 1, null, "", null, StyleResource)
        {
        }

        /// <summary>
        /// Unlike the Value setter, the constructor clamps the initial value instead of holding it
        /// as pending, e.g. value 0 with min 1 becomes 1. The children are ordered decrement, icon,
        /// value, increment; a caption label and the dropdown are appended after them when present.
        /// </summary>
        public Counter(
            Action<int> onChange,
            int value = 1,
            int min = 1,
            int max = 10,
            int step = 1,
            string className = null,
            string name = "",
            string iconPath = null,
            string style = StyleResource,
            bool isVertical = false,
            string format = null
        )
        {
            //Obtenemos la hoja de estilo que va asignarse al elemento y lo añadimos a sus StyleSheets
            StyleSheet styleSheet = Resources.Load<StyleSheet>(style);
            styleSheets.Add(styleSheet);

            AddToClassList(USSCounter);
            if (isVertical)
            {
                AddToClassList(USSVertical);
                StyleSheet verticalStyleSheet = Resources.Load<StyleSheet>(CounterVerticalStyleResource);
                styleSheets.Add(verticalStyleSheet);
            }

            if (className != null) AddToClassList(className);

            _min = min;
            _max = max;

            // Ensure max is at least min
            if (_max < _min)
                _max = _min;

            _value = Mathf.Clamp(value, _min, _max);

            _step = NormalizeStep(step);
            _displayName = name ?? string.Empty;
            _iconPath = iconPath ?? string.Empty;
            _format = format ?? string.Empty;
            _isFormatValid = ValidateFormat(_format);

            // Assignment rather than +=, which is fine here because the event is still null at
            // this point.
            if (onChange != null) OnChange = onChange;

            _icon = VisualElementTools.CreateElement(new VisualElement(), USSIcon);
            _valueLabel = VisualElementTools.CreateElement(new Label(FormatValue(_value)), USSValue);
            // Clicking the value toggles the dropdown, but only while the dropdown is enabled.
            _valueLabel.RegisterCallback<ClickEvent>(OnValueClick);
            _increment = VisualElementTools.CreateElement(new Button(() =>
            {
                // Goes through SetValue, so a step past max would become pending; Update disables
                // this button before that can happen.
                Value += _step;
            }), USSControls, USSIncrement);

            var incrementImage = Resources.Load<Sprite>("buttons/plus-icon");

            var incrementImageElement = VisualElementTools.CreateElement(new Image
            {
                sprite = incrementImage
            }, USSControlsIcon);
            _increment.Add(incrementImageElement);

            _decrement = VisualElementTools.CreateElement(new Button(() =>
            {
                Value -= _step;
            }), USSControls, USSDecrement);

            var decrementImage = Resources.Load<Sprite>("buttons/minus-icon");

            var decrementImageElement = VisualElementTools.CreateElement(new Image
            {
                sprite = decrementImage
            }, USSControlsIcon);
            _decrement.Add(decrementImageElement);

            Add(_decrement);
            Add(_icon);
            Add(_valueLabel);
            Add(_increment);

            ApplyIcon();
            ApplyCaption();
            // Runs after every child exists, since Update touches the label and both buttons.
            Update();
        }

        /// <summary>
        /// A button is enabled only if a whole step fits, e.g. value 9, step 2, max 10: 11 exceeds
        /// 10, so increment is disabled although 10 is in range.
        /// </summary>
        private void Update()
        {
            _valueLabel.text = FormatValue(_value);
            _increment.SetEnabled(_value + _step <= _max);
            _decrement.SetEnabled(_value - _step >= _min);
            UpdateDropdownSelection();
        }

        /// <summary>
        /// An in-range assignment discards any pending value; an equal value returns early, without
        /// refreshing the controls or raising OnChange.
        /// </summary>
        void SetValue(int value)
        {
            if (value < _min || value > _max)
            {
                _pendingValue = value;
                _hasPendingValue = true;
                return;
            }

            _hasPendingValue = false;
            if (_value == value)
                return;

            _value = value;
            Update();
            //Notificamos que el valor ha cambiado
            OnChange?.Invoke(value);
        }

        /// <summary>
        /// Raising min above max drags max up with it, so the range is never empty.
        /// </summary>
        void SetMin(int value)
        {
            if (_min == value)
                return;

            _min = value;
            if (_max < _min)
                _max = _min;

            // If a pending value now fits, it is applied; otherwise the value is clamped. The
            // dropdown is rebuilt for the new range either way.
            if (!TryApplyPendingValue(notify: true))
                ClampValue(notify: true);
            RebuildDropdown();
        }

        /// <summary>
        /// Lowering max below min drags min down with it, mirroring SetMin.
        /// </summary>
        void SetMax(int value)
        {
            if (_max == value)
                return;

            _max = value;
            if (_min > _max)
                _min = _max;

            if (!TryApplyPendingValue(notify: true))
                ClampValue(notify: true);
            RebuildDropdown();
        }

        /// <summary>
        /// The step changes which buttons are enabled and which values the dropdown lists, so both
        /// are refreshed.
        /// </summary>
        void SetStep(int value)
        {
            var newStep = NormalizeStep(value);
            if (_step == newStep)
                return;

            _step = newStep;
            Update();
            RebuildDropdown();
        }

        void SetCaption(string value)
        {
            var newValue = value ?? string.Empty;
            if (_displayName == newValue)
                return;

            _displayName = newValue;
            ApplyCaption();
        }

        void SetIconPath(string value)
        {
            var newValue = value ?? string.Empty;
            if (_iconPath == newValue)
                return;

            _iconPath = newValue;
            ApplyIcon();
        }

        /// <summary>
        /// Enabling builds a hidden container; disabling also drops the outside-pointer handler and
        /// discards every row, so enabling again builds it from scratch.
        /// </summary>
        void SetDropdown(bool value)
        {
            if (_dropdownEnabled == value)
                return;

            _dropdownEnabled = value;

            if (_dropdownEnabled)
            {
                EnsureDropdown();
            }
            else
            {
                HideDropdown();

                // Remover el dropdown del DOM y reset state
                if (_dropdownContainer != null)
                {
                    _dropdownContainer.RemoveFromHierarchy();
                    _dropdownContainer = null;
                    _dropdownScroll = null;
                    _dropdownItems.Clear();
                    _activeDropdownItem = null;
                }
            }
        }

        /// <summary>
        /// A new format is validated once here, then used to relabel the value and every dropdown
        /// row.
        /// </summary>
        void SetFormat(string value)
        {
            var newValue = value ?? string.Empty;
            if (_format == newValue)
                return;

            _format = newValue;
            _isFormatValid = ValidateFormat(_format);
            Update();
            RebuildDropdown();
        }

        /// <summary>
        /// Update runs even when the value already fits, because the buttons' enabled state depends
        /// on the new min or max.
        /// </summary>
        void ClampValue(bool notify)
        {
            var newValue = Mathf.Clamp(_value, _min, _max);
            if (newValue == _value)
            {
                Update();
                return;
            }

            _value = newValue;
            Update();

            if (notify)
                OnChange?.Invoke(_value);
        }

        /// <summary>
        /// Returns true only when a pending value exists and now lies in range; otherwise the
        /// pending value is kept for a later range change and the caller clamps instead.
        /// </summary>
        bool TryApplyPendingValue(bool notify)
        {
            if (!_hasPendingValue)
                return false;

            if (_pendingValue < _min || _pendingValue > _max)
                return false;

            _hasPendingValue = false;

            if (_value == _pendingValue)
            {
                Update();
                return true;
            }

            _value = _pendingValue;
            Update();

            if (notify)
                OnChange?.Invoke(_value);

            return true;
        }

        /// <summary>
        /// The caption label is created on demand and appended after the existing children; an
        /// empty caption removes it entirely.
        /// </summary>
        void ApplyCaption()
        {
            if (string.IsNullOrEmpty(_displayName))
            {
                if (_nameLabel == null)
                    return;

                _nameLabel.RemoveFromHierarchy();
                _nameLabel = null;
                return;
            }

            if (_nameLabel == null)
            {
                _nameLabel = VisualElementTools.CreateElement(new Label(_displayName), USSName);
                Add(_nameLabel);
            }
            else
                _nameLabel.text = _displayName;
        }

        /// <summary>
        /// A path that loads no sprite still shows the icon element, just without a background
        /// image.
        /// </summary>
        void ApplyIcon()
        {
            if (_icon == null)
                return;

            if (string.IsNullOrEmpty(_iconPath))
            {
                _icon.style.backgroundImage = StyleKeyword.Null;
                _icon.style.display = DisplayStyle.None;
                return;
            }

            _icon.style.display = StyleKeyword.Null;
            var sprite = Resources.Load<Sprite>(_iconPath);
            if (sprite != null)
                _icon.style.backgroundImage = new StyleBackground(sprite);
            else
                _icon.style.backgroundImage = StyleKeyword.Null;
        }

        /// <summary>
        /// Negative steps become positive and zero becomes 1, e.g. -3 gives 3 and 0 gives 1.
        /// </summary>
        static int NormalizeStep(int value) => Mathf.Max(1, Mathf.Abs(value));

        /// <summary>
        /// Tests the format once by formatting zero with it; a FormatException marks it invalid and
        /// logs a warning, while an empty format counts as valid.
        /// </summary>
        bool ValidateFormat(string format)
        {
            if (string.IsNullOrEmpty(format))
                return true;

            try
            {
                int.TryParse("0", out int rVal);
                rVal.ToString(format, CultureInfo.InvariantCulture);
                return true;
            }
            catch (FormatException)
            {
                Debug.LogWarning($"Counter format '{format}' is invalid. Falling back to default value formatting.");
                return false;
            }
        }

        /// <summary>
        /// Always uses the invariant culture, e.g. format "D3" with value 7 gives "007".
        /// </summary>
        string FormatValue(int value)
        {
            if (!_isFormatValid || string.IsNullOrEmpty(_format))
                return value.ToString(CultureInfo.InvariantCulture);

            return value.ToString(_format, CultureInfo.InvariantCulture);
        }

        void OnValueClick(ClickEvent evt)
        {
            if (!_dropdownEnabled)
                return;

            EnsureDropdown();

            if (_dropdownContainer.ClassListContains(USSDropdownHidden))
            {
                ShowDropdown();
            }
            else
            {
                HideDropdown();
            }
        }

        /// <summary>
        /// Builds the container lazily, starting hidden, as the last child, then fills it with
        /// rows.
        /// </summary>
        void EnsureDropdown()
        {
            if (_dropdownContainer != null)
                return;

            _dropdownContainer = new VisualElement();
            _dropdownContainer.AddToClassList(USSDropdown);
            _dropdownContainer.AddToClassList(USSDropdownHidden);

            _dropdownScroll = new ScrollView(ScrollViewMode.Vertical)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Auto
            };

            new DragToScrollManipulator(_dropdownScroll);
            _dropdownScroll.AddToClassList(USSDropdownScroll);
            _dropdownContainer.Add(_dropdownScroll);
            Add(_dropdownContainer);

            RebuildDropdown();
        }

        /// <summary>
        /// Selection is refreshed after the hidden class is removed, because
        /// UpdateDropdownSelection scrolls to the active row only while the dropdown is visible.
        /// </summary>
        void ShowDropdown()
        {
            if (_dropdownContainer == null)
                return;

            _dropdownContainer.RemoveFromClassList(USSDropdownHidden);
            UpdateDropdownSelection();
            RegisterOutsidePointerHandler();
        }

        void HideDropdown()
        {
            if (_dropdownContainer == null)
                return;

            _dropdownContainer.AddToClassList(USSDropdownHidden);
            UnregisterOutsidePointerHandler();
        }

        /// <summary>
        /// Without a panel nothing is registered, so the dropdown still opens but will not close on
        /// an outside press.
        /// </summary>
        void RegisterOutsidePointerHandler()
        {
            if (panel == null)
                return;

            // Removing any earlier handler first prevents the same callback from being registered
            // on the root twice.
            UnregisterOutsidePointerHandler();
            // The removal is stored as a closure that captures the panel root at registration, so
            // it still works after the element has been detached.
            var root = panel.visualTree;
            _unregisterOutsidePointerHandler = () => root.UnregisterCallback<PointerDownEvent>(OnPanelPointerDown);
            root.RegisterCallback<PointerDownEvent>(OnPanelPointerDown);
        }

        void UnregisterOutsidePointerHandler()
        {
            _unregisterOutsidePointerHandler?.Invoke();
            _unregisterOutsidePointerHandler = null;
        }

        /// <summary>
        /// Presses on the value label are ignored too; otherwise pointer-down would hide the
        /// dropdown and the following click would reopen it.
        /// </summary>
        void OnPanelPointerDown(PointerDownEvent evt)
        {
            if (_dropdownContainer == null || _dropdownContainer.ClassListContains(USSDropdownHidden))
                return;

            if (_dropdownContainer.worldBound.Contains(evt.position) || _valueLabel.worldBound.Contains(evt.position))
                return;

            HideDropdown();
        }

        /// <summary>
        /// Lists min, min+step and so on while not above max, so max appears only when it lies on
        /// the step grid, e.g. min 1, max 10, step 4 gives 1, 5 and 9.
        /// </summary>
        void RebuildDropdown()
        {
            if (!_dropdownEnabled || _dropdownScroll == null)
                return;

            _dropdownScroll.Clear();
            _dropdownItems.Clear();
            _activeDropdownItem = null;

            var step = Mathf.Max(1, _step);
            for (var current = _min; current <= _max; current += step)
                CreateDropdownItem(current);

            UpdateDropdownSelection();
        }

        /// <summary>
        /// Each row captures its own value; clicking it assigns Value through the normal setter and
        /// closes the dropdown.
        /// </summary>
        void CreateDropdownItem(int itemValue)
        {
            var item = new VisualElement();
            item.AddToClassList(USSDropdownItem);
            item.Add(new Label(FormatValue(itemValue)));

            item.RegisterCallback<ClickEvent>(_ =>
            {
                Value = itemValue;
                HideDropdown();
            });

            _dropdownScroll.Add(item);
            _dropdownItems[itemValue] = item;
        }

        /// <summary>
        /// A value not on the step grid has no row, so nothing is highlighted and the previous
        /// highlight is cleared.
        /// </summary>
        void UpdateDropdownSelection()
        {
            if (!_dropdownEnabled || _dropdownItems.Count == 0)
                return;

            _activeDropdownItem?.RemoveFromClassList(USSDropdownItemActive);

            if (_dropdownItems.TryGetValue(_value, out var activeItem))
            {
                _activeDropdownItem = activeItem;
                _activeDropdownItem.AddToClassList(USSDropdownItemActive);

                if (_dropdownContainer != null && !_dropdownContainer.ClassListContains(USSDropdownHidden))
                    _dropdownScroll.ScrollTo(activeItem);
            }
            else
            {
                _activeDropdownItem = null;
            }
        }

        /// <summary>
        /// Pushes the atom's current value into the counter before subscribing, so that first
        /// assignment never calls setter. Afterwards the reaction copies atom changes into the
        /// counter, and counter changes go to setter; the returned action stops both directions.
        /// </summary>
        public static Action BindAtom(Lifetime lifetime, Counter counter, Func<int> getter, Action<int> setter)
        {
            counter.Value = getter();

            var reaction = Atom.Reaction(lifetime, getter, value =>
            {
                if (counter.Value != value)
                    counter.Value = value;
            });

            void ChangeEvent(int value)
            {
                setter(value);
            }

            counter.OnChange += ChangeEvent;

            return () =>
            {
                reaction.Deactivate();
                counter.OnChange -= ChangeEvent;
            };
        }
    }
}
