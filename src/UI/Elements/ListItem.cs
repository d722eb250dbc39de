/*
 * Shows a titled, vertically scrolling list of named entries that the user picks by clicking,
 * reporting the chosen name through OnSelect. In confirm mode a green button fires OnSelect with
 * the current pick and is enabled only while something is selected. Otherwise each pick or unpick
 * fires OnSelect at once, with null for none. Adding or clearing entries schedules a deferred
 * refresh that recomputes the scrollable height from layout and clamps the offset, and scroller
 * moves re-clamp too. New entries fade in by dropping a fade class after 100 ms.
 */
using System;
using Cysharp.Threading.Tasks;
using Libraries.UIToolkit;
using Unity.Properties;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class ListItem : VisualElement
    {
        public const string StyleResource = "ListItem";

        private const string USSListItem = "list-item";

        private const string USSTitle = "list-item__title";
        private const string USSInnerList = "list-item__list";
        private const string USSSelectText = "list-item__select-text";

        private const string USSConfirmButton = "list-item__confirm-button";

        private const string USSItem = "list-item__item";
        private const string USSItemFade = "list-item__item--fade";
        private const string USSItemSelected = "list-item__item--selected";
        private const string USSItemRecentlyIcon = "list-item__item-recently";

        /// <summary>
        /// Content must exceed the viewport by more than this before vertical scrolling is allowed.
        /// </summary>
        private const float ScrollThreshold = 0.5f;
        private Func<string, string> _formatName = name => name;
        private Label _title;
        private ScrollView _list;
        private FlatButton _confirmButton;
        private Label _selectText;

        /// <summary>
        /// Raw name and element of the current pick; (string.Empty, null) means nothing is
        /// selected.
        /// </summary>
        private (string, VisualElement) _selectedItem;

        private bool _confirmSelection;
        private bool _canScrollVertically;

        [CreateProperty]
        [UxmlAttribute("caption")]
        public string Caption
        {
            get => _title.text;
            set => _title.text = value ?? string.Empty;
        }

        [CreateProperty]
        [UxmlAttribute("selection-text")]
        public string SelectionText
        {
            // Reads and writes whichever of the button text or plain label exists for the mode
            // chosen in the constructor.
            get => _confirmSelection ? _confirmButton.Text.text : _selectText.text;
            set
            {
                if (_confirmSelection)
                {
                    _confirmButton.Text.text = value ?? string.Empty;
                }
                else
                {
                    _selectText.text = value ?? string.Empty;
                }
            }
        }

        public event Action<string> OnSelect;

        public ListItem() : this(string.Empty, string.Empty, null, null, true)
        {
        }

        public ListItem(string caption, string labelSelect, Action<string> onSelect = null, Func<string, string> formatName = null, bool confirmSelection = true, bool preloadStyles = true)
        {
            _confirmSelection = confirmSelection;
            if (preloadStyles)
            {
                styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            }

            if (formatName != null)
            {
                _formatName = formatName;
            }

            AddToClassList(USSListItem);

            _title = new Label(caption);
            _title.AddToClassList(USSTitle);

            _list = new ScrollView(ScrollViewMode.Vertical)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Hidden
            };
            _list.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            _list.nestedInteractionKind = ScrollView.NestedInteractionKind.StopScrolling;
            _list.AddToClassList(USSInnerList);

            if (_list.verticalScroller != null)
            {
                // Re-clamps on every scroller move, passing -1 so the maximum is recomputed from
                // layout.
                _list.verticalScroller.valueChanged += _ =>
                {
                    ClampScrollOffset(-1f);
                };
            }

            new DragToScrollManipulator(_list, 6f, true, true, false, 7f, 40f, 5000f);

            if (_confirmSelection)
            {
                _confirmButton = new FlatButton(new Label(labelSelect), ConfirmSelection,
                    false, FlatButton.Color.Green, USSConfirmButton, "");
            }
            else
            {
                _selectText = new Label(labelSelect);
                _selectText.AddToClassList(USSSelectText);
            }

            Add(_title);
            Add(_list);

            if (_selectText != null)
            {
                Add(_selectText);
            }
            else if (_confirmButton != null)
            {
                Add(_confirmButton);
            }

            if (onSelect != null)
            {
                OnSelect = onSelect;
            }
        }

        public void AddItem(string itemName, bool recently = false, bool disableFormat = false)
        {
            // Numbers count from 1 by position: with two entries present, the next shows "3. "
            // plus its formatted name.
            var item = CreateItem(itemName, _list.contentContainer.childCount + 1, recently, disableFormat);
            item.AddToClassList(USSItemFade);
            _list.Add(item);

            // Layout sizes are not known yet, so the scroll range is refreshed on a later
            // scheduler pass.
            ScheduleRefreshScrollState();

            FadeInItem(item).Forget();
        }

        public void ClearItems()
        {
            _list.Clear();

            ScheduleRefreshScrollState();
            // False keeps a non-confirm list from reporting null on clear; in confirm mode the
            // button is still disabled.
            ClearSelection(false);
        }

        public void ClearSelection(bool notify = true)
        {
            _selectedItem.Item2?.RemoveFromClassList(USSItemSelected);
            _selectedItem = (string.Empty, null);

            if (_confirmSelection)
            {
                UpdateConfirmButtonState();
            }
            else if (notify)
            {
                OnSelect?.Invoke(null);
            }
        }

        private VisualElement CreateItem(string itemName, int number, bool recentlyConnected, bool disableFormat)
        {
            var item = new VisualElement();
            var name = disableFormat ? itemName : $"{number}. {_formatName(itemName)}";
            item.Add(new Label(name));

            // The click reports the raw itemName, not the numbered display text.
            item.RegisterCallback<ClickEvent>(_ => SelectItem(itemName, item));
            item.AddToClassList(USSItem);

            if (recentlyConnected)
            {
                var iconRecently = new VisualElement();
                iconRecently.AddToClassList(USSItemRecentlyIcon);
                item.Add(iconRecently);
            }

            return item;
        }

        private void SelectItem(string address, VisualElement item)
        {
            _selectedItem.Item2?.RemoveFromClassList(USSItemSelected);
            // Clicking the selected name again unselects it. Matching is by name, so if two
            // entries share a name, clicking the second while the first is picked also unselects
            // instead of moving the highlight.
            if (address == _selectedItem.Item1)
            {
                _selectedItem = (string.Empty, null);

                if (_confirmSelection)
                {
                    UpdateConfirmButtonState();
                }
                else
                {
                    OnSelect?.Invoke(null);
                }

                return;
            }

            _selectedItem = (address, item);
            item.AddToClassList(USSItemSelected);

            if (_confirmSelection)
            {
                UpdateConfirmButtonState();
            }
            else
            {
                OnSelect?.Invoke(address);
            }
        }

        /// <summary>
        /// Started fire-and-forget from AddItem. Removing the fade class changes styling, so the
        /// scroll state is refreshed again afterwards.
        /// </summary>
        private async UniTaskVoid FadeInItem(VisualElement item)
        {
            await UniTask.Delay(100);

            item.RemoveFromClassList(USSItemFade);
            ScheduleRefreshScrollState();
        }

        private void ConfirmSelection()
        {
            // Does nothing until an entry is picked.
            if (string.IsNullOrEmpty(_selectedItem.Item1))
                return;

            OnSelect?.Invoke(_selectedItem.Item1);
        }

        private void UpdateConfirmButtonState()
        {
            _confirmButton?.SetEnabled(!string.IsNullOrEmpty(_selectedItem.Item1));
        }

        private void ScheduleRefreshScrollState()
        {
            // ExecuteLater(0) defers the refresh to the scheduler instead of running now, so it
            // reads layout heights after they update.
            _list.schedule.Execute(UpdateScrollState).ExecuteLater(0);
        }

        private void UpdateScrollState()
        {
            if (_list == null)
                return;

            var verticalMax = CalculateVerticalMaxOffset();
            // Content 300 in a viewport of 200 gives max 100, which is scrollable. An overflow of
            // 0.3 stays below the 0.5 threshold and pins the list.
            _canScrollVertically = verticalMax > ScrollThreshold;

            if (_list.verticalScroller != null)
            {
                _list.verticalScroller.lowValue = 0;
                _list.verticalScroller.highValue = verticalMax;
            }

            // Passing the fresh max avoids computing it twice.
            ClampScrollOffset(verticalMax);
        }

        private void ClampScrollOffset(float verticalMax = -1f)
        {
            if (_list == null)
                return;

            // A negative argument means the caller has no max, so it is computed here.
            if (verticalMax < 0f)
            {
                verticalMax = CalculateVerticalMaxOffset();
            }

            // Uses the flag from the last UpdateScrollState; when scrolling is off, the vertical
            // offset is pinned to 0.
            if (!_canScrollVertically)
            {
                verticalMax = 0f;
            }

            var horizontalMax = Mathf.Max(0f, _list.horizontalScroller?.highValue ?? 0f);
            var clampedOffset = new Vector2(
                Mathf.Clamp(_list.scrollOffset.x, 0f, horizontalMax),
                Mathf.Clamp(_list.scrollOffset.y, 0f, verticalMax));

            // Writing only on change means a clamp reached from the scroller's valueChanged
            // handler does not write the same offset back.
            if (_list.scrollOffset != clampedOffset)
            {
                _list.scrollOffset = clampedOffset;
            }
        }

        private float CalculateVerticalMaxOffset()
        {
            if (_list == null || _list.contentViewport == null || _list.contentContainer == null)
                return 0f;

            var viewportHeight = _list.contentViewport.layout.height;
            var contentHeight = _list.contentContainer.layout.height;

            // Before the first layout the viewport height is NaN or 0, so the last range set on
            // the scroller is used instead.
            if (float.IsNaN(viewportHeight) || float.IsInfinity(viewportHeight) || viewportHeight <= 0f)
            {
                return Mathf.Max(0f, _list.verticalScroller?.highValue ?? 0f);
            }

            // Content that is not laid out yet or is empty yields no scroll range.
            if (float.IsNaN(contentHeight) || float.IsInfinity(contentHeight) || contentHeight <= 0f)
            {
                return 0f;
            }

            // Content shorter than the viewport clamps to 0, e.g. 150 in a viewport of 200.
            return Mathf.Max(0f, contentHeight - viewportHeight);
        }
    }
}
