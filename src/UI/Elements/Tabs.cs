/*
 * Provides a tabbed container: children added to it go into an inner content element, and a
 * text-mode SwitchItems placed after it selects which child stays visible. Tab labels come from
 * the TabOptions CSV, which is forwarded to the switch. On attach to a panel, content children are
 * collected as panels, the switch is hidden when there are fewer than two, and the stored value is
 * reapplied. Switch clicks raise OnValueChanged; SetValue raises it only when notify is true.
 */
using System;
using Unity.Properties;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class Tabs : VisualElement
    {
        private const string StyleResource = "Tabs";
        private const string USSTabs = "tabs";
        private const string USSContent = "tabs__content";
        private const string USSPanel = "tabs__panel";
        private const string USSPanelHidden = "tabs__panel--hidden";
        private const string USSSwitch = "tabs__switch";

        private readonly VisualElement _content;
        private readonly SwitchItems _switch;

        private VisualElement[] _panels = Array.Empty<VisualElement>();
        private uint _value;
        private string _tabOptions = string.Empty;

        public event Action<uint> OnValueChanged
        {
            add => _onValueChanged += value;
            remove => _onValueChanged -= value;
        }

        private event Action<uint> _onValueChanged = _ => { };

        /// <summary>
        /// Routes Add and UXML children into _content, while the constructor uses hierarchy.Add to
        /// place _content and the switch directly under this element.
        /// </summary>
        public override VisualElement contentContainer => _content;

        [UxmlAttribute("tab-options"), CreateProperty]
        public string TabOptions
        {
            get => _tabOptions;
            set
            {
                var nextValue = value ?? string.Empty;

                if (_tabOptions == nextValue)
                    return;

                _tabOptions = nextValue;
                // The switch is already built, so this triggers its rebuild with the new labels.
                _switch.IconOptions = nextValue;
            }
        }

        [UxmlAttribute("value")]
        public uint Value
        {
            get => _value;
            set => SetValue(value);
        }

        public Tabs()
        {
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USSTabs);

            _content = VisualElementTools.CreateElement(new VisualElement(), USSContent);
            // Starts with no options; tab labels arrive later through TabOptions.
            _switch = new SwitchItems(Array.Empty<string>(), HandleSwitchValueChanged, 0, USSSwitch, SwitchItems.Type.Text);
            _switch.style.width = Length.Percent(100f);

            hierarchy.Add(_content);
            hierarchy.Add(_switch);

            // Panels are collected on attach because UXML children are added after the constructor
            // runs.
            RegisterCallback<AttachToPanelEvent>(_ => RefreshPanels());
        }

        public void SetValue(uint value, bool notify = false)
        {
            // Before panels are collected, the value is stored unclamped.
            _value = ClampValue(value);
            // The switch's SetValue does not raise its callback, so this cannot loop back into
            // HandleSwitchValueChanged; the switch clamps against its own option count.
            _switch.SetValue(_value);
            UpdateVisiblePanel();

            if (notify)
                _onValueChanged(_value);
        }

        private void RefreshPanels()
        {
            _panels = new VisualElement[_content.childCount];

            for (var i = 0; i < _content.childCount; i++)
            {
                var panel = _content.ElementAt(i);
                panel.AddToClassList(USSPanel);
                _panels[i] = panel;
            }

            // The switch is shown only when there are at least two panels.
            _switch.style.display = _panels.Length > 1 ? DisplayStyle.Flex : DisplayStyle.None;
            // Reapplies the stored value so the newly collected panels get their hidden state.
            SetValue(_value);
        }

        private void HandleSwitchValueChanged(uint value)
        {
            SetValue(value, true);
        }

        private void UpdateVisiblePanel()
        {
            if (_panels.Length == 0)
                return;

            for (var i = 0; i < _panels.Length; i++)
            {
                // Hides every panel except the selected one, e.g. value 1 of 3 hides panels 0 and
                // 2.
                _panels[i].EnableInClassList(USSPanelHidden, i != _value);
            }
        }

        private uint ClampValue(uint value)
        {
            // With no panels there is nothing to clamp against, so the value is kept as is.
            if (_panels.Length == 0)
                return value;

            var maxIndex = (uint)(_panels.Length - 1);
            return value <= maxIndex ? value : maxIndex;
        }
    }
}
