/*
 * A clickable on/off toggle. Each click flips Value, which adds or removes the checked USS class,
 * and then passes the new value to the onSwitchValue callback. Setting Value in code only updates
 * the class and never calls the callback. Size picks an extra size class, and an optional icon
 * loaded from Resources becomes the indicator's background image.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    public class Switch : VisualElement
    {
        public enum Size
        {
            ExtraSmall,
            Small,
            Medium,
            Large
        }
        private const string StyleResource      = "Switch";
        private const string USSSwitch          = "switch";
        private const string USSSwitchIndicator = "switch__indicator";
        private const string USSSwitchChecked   = "switch--checked";

        private VisualElement _indicator;
        private bool _value;

        public bool Value
        {
            get => _value;
            set
            {
                _value = value;
                UpdateSwitch();
            }
        }

        /// <summary>
        /// Write-only wrapper around SetEnabled.
        /// </summary>
        public bool Enabled
        {
            set => SetEnabled(value);
        }

        /// <summary>
        /// The parameterless form starts on, at large size, with a callback that only logs the new
        /// value.
        /// </summary>
        public Switch() :
            this(
                value: true,
                onSwitchValue: (value) => { Debug.Log("Switch value to: " + value.ToString()); },
                icon: null,
                size: Size.Large)
        {

        }

        public Switch(
            bool            value,
            Action<bool>    onSwitchValue,
            string          icon = null,
            Size            size = Size.Large,
            string          style = "Switch")
        {
            // Large adds no size class, so it uses the stylesheet's base rules. Other sizes add a
            // lowercased class such as switch--size-extrasmall.
            styleSheets.Add(Resources.Load<StyleSheet>(style));

            // Apply size class
            if (size != Size.Large)
                AddToClassList("switch--size-" + size.ToString().ToLower());

            AddToClassList(USSSwitch);
            SetupIndicator(icon);
            RegisterCallback<ClickEvent>(_ =>
            {
                // The flip happens before the callback so the callback receives the new state.
                Value = !Value;
                onSwitchValue(Value);
            });
            Value = value;
        }

        private void SetupIndicator(string icon = null)
        {
            _indicator = new VisualElement();
            _indicator.AddToClassList(USSSwitchIndicator);
            
            // Set icon if provided
            if (!string.IsNullOrEmpty(icon))
                _indicator.style.backgroundImage = Resources.Load<Texture2D>(icon);

            Add(_indicator);
        }

        private void UpdateSwitch()
        {
            // Update visual state
            if (_value)
                AddToClassList(USSSwitchChecked);
            else
                RemoveFromClassList(USSSwitchChecked);
        }
    }
}
