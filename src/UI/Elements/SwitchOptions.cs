/*
 * Provides a text segmented control that builds equal-width options, each with a percentage width
 * of 100 divided by the option count, and an indicator on a separate track placed by a left
 * percentage. The base class receives the stylesheet resource name. A click assigns Value, which
 * moves the active class and the indicator, and then invokes the constructor's callback. Value
 * ignores indexes at or past the option count.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class SwitchOptions : CustomVisualElement
    {
        private const string StyleResource = "SwitchOptions";
        private const string USSSwitchOptions = "switch-options";
        private const string USSList = "switch-options-list";
        private const string USSOption = "switch-options-list__option";
        private const string USSOptionActive = "switch-options-list__option--active";
        private const string USSTrack = "switch-options-track";
        private const string USSTrackIndicator = "switch-options-track__indicator";

        private VisualElement _list;
        private VisualElement _indicator;
        private Length _widthOption;
        private uint _value;

        public uint Value
        {
            get => _value;
            set
            {
                // A uint cannot be negative, so only the upper bound matters; for example 6 with
                // six options is ignored.
                if (value < 0 || value >= _list.childCount)
                    return;

                // Runs before storing the new value because it needs the previous index to remove
                // its active class.
                UpdateActiveOption(_value, value);
                _value = value;
            }
        }

        /// <summary>
        /// Construtor de fallback caso não seja passado nenhuma classe no UXML. Valores de exemplo.
        /// </summary>
        public SwitchOptions()
            : this(new string[] { "Auto", "1", "2", "3", "4", "5" }, value => Debug.Log("Switch value changed to: " + value)) { }

        public SwitchOptions(string[] options, Action<uint> onSwitchValue, uint initialValue = 0, string style = StyleResource)
            : base(style)
        {
            AddToClassList(USSSwitchOptions);

            // For example, six options give about 16.67% each for both options and indicator.
            _widthOption = Length.Percent(100f / options.Length);

            SetupOptions(options, onSwitchValue);
            SetupTrack(initialValue);

            // Assigned through the setter so the initial option gets the active class; the
            // indicator position was already set in SetupTrack.
            Value = initialValue;
        }

        private void SetupOptions(string[] options, Action<uint> onSwitchValue)
        {
            _list = new VisualElement
            {
                name = "optionsList"
            };

            _list.AddToClassList(USSList);

            for (uint i = 0; i < options.Length; i++)
            {
                // Copies the counter so each handler keeps its own index.
                var indexOption = i;
                var element = CreateOptionElement(options[i], (int)i);

                // Value is updated before the callback, and the callback fires even when the
                // current option is clicked again.
                element.RegisterCallback<ClickEvent>(e =>
                {
                    Value = indexOption;
                    onSwitchValue(indexOption);
                });

                _list.Add(element);
            }

            Add(_list);
        }

        /// <summary>
        /// Each option gets the shared percentage width and a label with its text.
        /// </summary>
        private VisualElement CreateOptionElement(string option, int index)
        {
            var element = new VisualElement
            {
                style =
                {
                    width = _widthOption
                }
            };

            element.AddToClassList(USSOption);
            element.Add(new Label(option));

            return element;
        }

        private void SetupTrack(uint initialValue)
        {
            var track = CreateVisualElement("track", USSTrack);

            _indicator = CreateVisualElement("indicator", USSTrackIndicator);
            _indicator.style.width = _widthOption;
            // Left is index times the share, e.g. index 2 of 6 gives about 33.3%.
            _indicator.style.left = Length.Percent(initialValue * _widthOption.value);

            // The track is added after the list, so it sits above it; ignoring picking lets clicks
            // reach the options.
            track.pickingMode = PickingMode.Ignore;
            _indicator.pickingMode = PickingMode.Ignore;

            track.Add(_indicator);
            Add(track);
        }

        /// <summary>
        /// Expects both indexes to be within the list; the Value setter checks the new one before
        /// calling.
        /// </summary>
        private void UpdateActiveOption(uint prevValue, uint nextValue)
        {
            _list.ElementAt((int)prevValue).RemoveFromClassList(USSOptionActive);
            _list.ElementAt((int)nextValue).AddToClassList(USSOptionActive);

            _indicator.style.left = Length.Percent(nextValue * _widthOption.value);
        }
    }
}
