/*
 * Builds a fixed-width flat counter row with a decrement button, an increment button and, only
 * while the caption is non-empty, a trailing label. Clicks raise OnPlus or OnMinus, then OnChanged
 * with +1 or -1, and the control keeps no count of its own. Caption changes are normalized in
 * SetCaption and applied by ApplyCaption, which creates, updates or removes the one label. Enabled
 * switches both buttons together.
 */
using System;
using Unity.Properties;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    // Flat counter with decrement and increment buttons and an optional caption.
    [UxmlElement]
    public partial class CounterFlat : VisualElement
    {
        private const string StyleResource = "Counter";

        // USS selectors
        private const string USSCounter = "counter";
        private const string USSName = "counter__name";
        private const string USSControls = "counter__controls";
        private const string USSIncrement = "counter__controls-increment";
        private const string USSDecrement = "counter__controls-decrement";
        private const string USSControlsIcon = "counter__controls-button-icon";

        private readonly Button _increment;
        private readonly Button _decrement;

        private Label _nameLabel;
        private string _caption = string.Empty;

        public event Action OnPlus;
        public event Action OnMinus;
        public event Action<int> OnChanged;

        private bool _enabled = true;

        [UxmlAttribute("enabled")]
        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                _increment.SetEnabled(value);
                _decrement.SetEnabled(value);
            }
        }

        // Caption text of the counter.
        // When the string is empty, no caption label is created and the
        // container holds just the two buttons.
        [UxmlAttribute("caption")]
        [CreateProperty]
        public string Caption
        {
            get => _caption;
            set => SetCaption(value);
        }

        // Constructor used by the UXML factory
        public CounterFlat() : this(null, null) { }

        public CounterFlat(Action onPlusClick, Action onMinusClick, string caption = "", string className = null, string style = StyleResource)
        {
            // The style parameter shadows the element's style property, which is why the layout
            // lines below write this.style.
            styleSheets.Add(Resources.Load<StyleSheet>(style));

            // Width and container layout set inline
            this.style.width = 195;
            this.style.paddingLeft = this.style.paddingRight = 7;
            this.style.justifyContent = Justify.SpaceBetween;

            AddToClassList(USSCounter);
            if (className is not null) AddToClassList(className);

            // The caption goes straight into the field rather than through SetCaption, so the
            // label is not built yet and ApplyCaption later appends it after both buttons.
            _caption = caption ?? string.Empty;

            if (onPlusClick is not null) OnPlus += onPlusClick;
            if (onMinusClick is not null) OnMinus += onMinusClick;

            // Increment Button (right)
            _increment = VisualElementTools.CreateElement(new Button(OnPlusClick), USSControls, USSIncrement);
            var plusIcon = Resources.Load<Sprite>("buttons/plus-icon");
            _increment.Add(VisualElementTools.CreateElement(new Image { sprite = plusIcon }, USSControlsIcon));

            // Decrement Button (left)
            _decrement = VisualElementTools.CreateElement(new Button(OnMinusClick), USSControls, USSDecrement);
            var minusIcon = Resources.Load<Sprite>("buttons/minus-icon");
            _decrement.Add(VisualElementTools.CreateElement(new Image { sprite = minusIcon }, USSControlsIcon));

            // Child order sets the row order, decrement first, and SpaceBetween pushes the buttons
            // apart.
            Add(_decrement);
            Add(_increment);
            ApplyCaption();
            // Re-running the setter pushes the starting state onto both buttons, which only exist
            // from this point.
            Enabled = _enabled;
        }

        private void SetCaption(string value)
        {
            // Null becomes empty here, so null and "" count as the same caption in the check
            // below.
            var normalized = value ?? string.Empty;

            if (_caption == normalized)
            {
                return;
            }

            _caption = normalized;
            ApplyCaption();
        }

        private void ApplyCaption()
        {
            if (string.IsNullOrEmpty(_caption))
            {
                if (_nameLabel is null)
                {
                    return;
                }

                // Clearing the field lets a later non-empty caption build a fresh label, which is
                // appended after the buttons again.
                _nameLabel.RemoveFromHierarchy();
                _nameLabel = null;
                return;
            }

            if (_nameLabel is null)
            {
                _nameLabel = VisualElementTools.CreateElement(new Label(_caption), USSName);
                Add(_nameLabel);
                return;
            }

            // A label that already exists is reused, so its place in the row stays the same.
            _nameLabel.text = _caption;
        }

        private void OnPlusClick()
        {
            OnPlus?.Invoke();
            // OnPlus runs before OnChanged, so a listener on both sees them in that order.
            OnChanged?.Invoke(1);
        }

        private void OnMinusClick()
        {
            OnMinus?.Invoke();
            OnChanged?.Invoke(-1);
        }
    }
}
