/*
 * Shows a row or column of mutually exclusive buttons built from Item values, plus one optional
 * action button. SetButtons rebuilds the buttons and selects one, and SelectIndex moves the active
 * USS class and decides whether to raise SelectionChanged. User clicks always notify, even on the
 * already-selected button. Programmatic selection notifies only when asked and when the index
 * actually changes. The action button is shown while a handler is set, fading through opacity with
 * scheduled steps that switch its display on and off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class SwitchButtons : VisualElement
    {
        public enum LayoutMode
        {
            Vertical,
            Horizontal
        }

        public const string StyleResource = "SwitchButtons";

        private const string USSSwitchButtons = "switch-buttons";
        private const string USSContent = "switch-buttons__content";
        private const string USSButton = "switch-buttons__button";
        private const string USSButtonLabel = "switch-buttons__label";
        private const string USSButtonActive = "switch-buttons__button--active";
        private const string USSActionButton = "switch-buttons__action-button";
        private const string USSHorizontal = "switch-buttons--horizontal";
        /// <summary>
        /// Delay before a hidden action button is removed from layout, after its opacity has gone
        /// to 0.
        /// </summary>
        private const int ActionButtonAppearanceDelayMs = 220;

        private readonly VisualElement _content;
        private readonly List<Button> _buttons = new();
        private readonly Button _actionButton;

        private event Action<int> _onSelectionChanged = _ => { };
        private Action _actionButtonHandler;
        /// <summary>
        /// -1 means nothing is selected, which holds only while there are no buttons.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// Records the requested visibility so a scheduled show or hide step can tell whether a
        /// later request has overtaken it.
        /// </summary>
        private bool _isActionButtonVisible;

        public event Action<int> SelectionChanged
        {
            add => _onSelectionChanged += value;
            remove => _onSelectionChanged -= value;
        }

        public int SelectedIndex => _selectedIndex;
        public int Count => _buttons.Count;

        public SwitchButtons() : this(StyleResource)
        {
        }

        public SwitchButtons(string styleRes)
        {
            styleSheets.Add(Resources.Load<StyleSheet>(styleRes));
            AddToClassList(USSSwitchButtons);

            _content = VisualElementTools.CreateElement(new VisualElement(), USSContent);
            Add(_content);
            _actionButton = CreateActionButton();
            Add(_actionButton);
        }

        public void SetButtons(IReadOnlyList<Item> items, int selectedIndex = 0, bool notify = false)
        {
            _content.Clear();
            _buttons.Clear();
            // Resetting to -1 makes the following SelectIndex count as a change, so notify = true
            // always raises the event for the initial selection.
            _selectedIndex = -1;

            if (items == null || items.Count == 0)
            {
                return;
            }

            for (var i = 0; i < items.Count; i++)
            {
                var index = i;
                var item = items[i];
                var button = CreateButton(item);

                // Only the last button loses its right margin, so spacing appears only between
                // buttons.
                if (i >= items.Count - 1)
                {
                    button.style.marginRight = 0;
                }

                // index is a per-iteration copy, so each handler selects its own button.
                // allowReselect means clicking the active button raises SelectionChanged again.
                button.clicked += () => SelectIndex(index, notify: true, allowReselect: true);
                _buttons.Add(button);
                _content.Add(button);
            }

            // An out-of-range selectedIndex is clamped: 5 with three items selects 2, and -1
            // selects 0.
            SelectIndex(selectedIndex, notify, false);
        }

        public void SetSelectedIndex(int index, bool notify = false)
        {
            SelectIndex(index, notify, false);
        }

        public void SetLayout(LayoutMode layout)
        {
            EnableInClassList(USSHorizontal, layout == LayoutMode.Horizontal);
        }

        public void SetActionButtonHandler(Action onClick)
        {
            _actionButtonHandler = onClick;

            // Null hides the button. Any handler shows it, and replacing a handler while the
            // button is visible keeps it shown.
            if (_actionButtonHandler != null)
            {
                ShowActionButton();
                return;
            }

            HideActionButton();
        }

        private Button CreateButton(Item item)
        {
            var button = VisualElementTools.CreateElement(new Button(), USSButton);

            if (!string.IsNullOrWhiteSpace(item.IconPath))
            {
                button.style.backgroundImage = new StyleBackground(Resources.Load<Texture2D>(item.IconPath));
            }

            if (!string.IsNullOrWhiteSpace(item.Label))
            {
                var label = VisualElementTools.CreateElement(new Label(item.Label), USSButtonLabel);
                button.Add(label);
            }

            return button;
        }

        private Button CreateActionButton()
        {
            var button = new Button(OnActionButtonClicked);
            button.AddToClassList(USSActionButton);
            // Starts hidden, transparent and not pickable, so it takes no space or clicks until a
            // handler is set.
            button.style.display = DisplayStyle.None;
            button.style.opacity = 0f;
            button.pickingMode = PickingMode.Ignore;
            return button;
        }

        private void OnActionButtonClicked()
        {
            _actionButtonHandler?.Invoke();
        }

        private void ShowActionButton()
        {
            // Already shown and laid out: just make sure it is opaque and clickable.
            if (_isActionButtonVisible && _actionButton.resolvedStyle.display == DisplayStyle.Flex)
            {
                _actionButton.style.opacity = 1f;
                _actionButton.pickingMode = PickingMode.Position;
                return;
            }

            _isActionButtonVisible = true;

            var shownButton = _actionButton;

            // Display becomes Flex at opacity 0 and opacity rises 50 ms later, so the button
            // enters layout before it turns visible.
            shownButton.style.opacity = 0f;
            shownButton.style.display = DisplayStyle.Flex;
            shownButton.pickingMode = PickingMode.Position;

            shownButton.schedule.Execute(() =>
            {
                if (_actionButton != shownButton)
                {
                    return;
                }

                // A hide requested within those 50 ms wins, leaving the button transparent.
                if (!_isActionButtonVisible)
                {
                    return;
                }

                shownButton.style.opacity = 1f;
            }).StartingIn(50);
        }

        private void HideActionButton()
        {
            if (!_isActionButtonVisible && _actionButton.resolvedStyle.display == DisplayStyle.None)
            {
                return;
            }

            _isActionButtonVisible = false;

            var hiddenButton = _actionButton;

            // Clicks are blocked at once, while display None waits for the delay, so the button
            // keeps its place in layout while it turns transparent.
            hiddenButton.pickingMode = PickingMode.Ignore;
            hiddenButton.style.opacity = 0f;
            
            hiddenButton.schedule.Execute(() =>
            {
                if (_actionButton != hiddenButton)
                {
                    return;
                }

                // A show requested during the delay keeps the button displayed.
                if (_isActionButtonVisible)
                {
                    return;
                }

                hiddenButton.style.display = DisplayStyle.None;
            }).StartingIn(ActionButtonAppearanceDelayMs);
        }

        private void SelectIndex(int index, bool notify, bool allowReselect)
        {
            if (_buttons.Count == 0)
            {
                _selectedIndex = -1;
                return;
            }

            // Clamping lets callers pass any index; for example, -3 selects 0.
            var clampedIndex = Mathf.Clamp(index, 0, _buttons.Count - 1);
            var indexChanged = _selectedIndex != clampedIndex;

            if (indexChanged)
            {
                if (_selectedIndex >= 0 && _selectedIndex < _buttons.Count)
                {
                    _buttons[_selectedIndex].RemoveFromClassList(USSButtonActive);
                }

                _buttons[clampedIndex].AddToClassList(USSButtonActive);

                _selectedIndex = clampedIndex;
            }

            // && binds tighter than ||. This returns when not notifying, or when the index is
            // unchanged and reselection isn't allowed.
            if (!notify || !indexChanged && !allowReselect)
            {
                return;
            }

            _onSelectionChanged(clampedIndex);
        }

        /// <summary>
        /// Describes one button. A blank or whitespace Label adds no label element, and a blank
        /// IconPath adds no background image.
        /// </summary>
        public readonly struct Item
        {
            public readonly string Label;
            public readonly string IconPath;

            public Item(string label, string iconPath = null)
            {
                Label = label;
                IconPath = iconPath;
            }
        }
    }
}
