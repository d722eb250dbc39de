/*
 * Shows short notifications inside a container element, keeping at most MaxItems on screen and
 * queueing the rest in arrival order. AddItem normalizes the id and drops any queued request with
 * that id. It then either replaces a shown item with the same id or enqueues the request.
 * TryProcessQueue shows queued requests while there is room, and otherwise fades out the oldest
 * item first, with _isReplacing blocking further processing until that fade completes. Showing and
 * hiding work by adding and removing a visible class, and a removal finishes on the root's
 * transition end. When a target selector is set, the container is moved below the matching element
 * and follows its geometry, polling until the element appears.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class Notifications : VisualElement
    {
        private const string StyleResource = nameof(Notifications);
        /// <summary>
        /// Gap in pixels between the bottom of the target element and the container's top.
        /// </summary>
        private const float TargetOffsetY = 20f;
        /// <summary>
        /// Also the floor for MaxItems: SetMaxItems raises any lower value to 1.
        /// </summary>
        private const int DefaultMaxItems = 1;
        /// <summary>
        /// Delay before a new item gets the visible class, so it is first laid out in its hidden
        /// style.
        /// </summary>
        private const int ShowDelayMs = 10;
        /// <summary>
        /// Polling period used while a selector is set but no element matches it.
        /// </summary>
        private const int TargetResolveIntervalMs = 100;

        /// <summary>
        /// Shown items in the order they were added, so index 0 is the oldest. Items being faded
        /// out stay in the list until CompleteRemoval.
        /// </summary>
        private readonly List<NotificationItem> _items = new List<NotificationItem>();
        /// <summary>
        /// Requests waiting for room. AddItem and Clear drop entries by id, and ReplaceItem can put
        /// one at the front.
        /// </summary>
        private readonly Queue<NotificationRequest> _pendingItems = new Queue<NotificationRequest>();
        /// <summary>
        /// The element the container is positioned under; its GeometryChanged callback is
        /// registered only while it is held here.
        /// </summary>
        private VisualElement _positionTarget;
        private VisualElement _panelRoot;
        private IVisualElementScheduledItem _targetResolveSchedule;
        private int _maxItems = DefaultMaxItems;
        private string _targetSelector = string.Empty;
        /// <summary>
        /// True while a fade-out started for a replacement is pending; TryProcessQueue does nothing
        /// until that fade's callback clears it.
        /// </summary>
        private bool _isReplacing;

        public enum Type
        {
            Info,
            Warning,
            Error,
            Success
        }

        [UxmlAttribute("max-items")]
        public int MaxItems
        {
            get => _maxItems;
            set => SetMaxItems(value);
        }

        [UxmlAttribute("target-selector")]
        public string TargetSelector
        {
            get => _targetSelector;
            set => SetTargetSelector(value);
        }

        public Notifications()
        {
            var styleSheet = Resources.Load<StyleSheet>(StyleResource);
            if (styleSheet != null)
            {
                styleSheets.Add(styleSheet);
            }

            AddToClassList(USS.Notifications);
            // The container ignores picking, as do all parts of each item, so pointer events pass
            // through the notifications to the UI beneath.
            pickingMode = PickingMode.Ignore;
            // Target lookup and geometry tracking need a panel, so they start on attach and are
            // torn down on detach.
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        public void AddItem(Type type, string text, string id)
        {
            // A blank id becomes a fresh random one, so notifications without an id never replace
            // each other.
            var postId = NormalizeId(id);
            var postText = NormalizeText(text);

            var request = new NotificationRequest
            {
                Type = type,
                Text = postText,
                Id = postId
            };

            // Dropping queued requests with the same id means only the newest text waits in the
            // queue. For example, a queued "saving" with id A is discarded when "saved" arrives
            // with id A.
            RemovePendingById(postId);

            var existing = FindItem(postId);
            // An item with this id that is already fading out is not replaced; the request goes
            // through the queue instead.
            if (existing != null && !existing.IsRemoving)
            {
                ReplaceItem(existing, request);
                return;
            }

            _pendingItems.Enqueue(request);
            TryProcessQueue();
        }

        public void Clear(string id)
        {
            // Blank ids are ignored rather than normalized, since a freshly generated id could
            // never match anything.
            if (string.IsNullOrWhiteSpace(id))
                return;

            var postId = id.Trim();

            RemovePendingById(postId);

            var item = FindItem(postId);
            if (item == null)
                return;

            HideAndRemove(item);
        }

        public void ClearAll()
        {
            // The queue is emptied first, so the removals below, which call TryProcessQueue as
            // they finish, have nothing to show.
            _pendingItems.Clear();
            // Iterates backwards because an item that is not visible leaves _items at once inside
            // HideAndRemove, which would shift later indices in a forward loop.
            for (var i = _items.Count - 1; i >= 0; i--)
            {
                HideAndRemove(_items[i]);
            }
        }

        private void OnAttachToPanel(AttachToPanelEvent evt)
        {
            // Watching the panel root re-checks the target and the position whenever the root's
            // geometry changes.
            _panelRoot = panel?.visualTree;

            if (_panelRoot != null)
            {
                _panelRoot.RegisterCallback<GeometryChangedEvent>(OnTrackedGeometryChanged);
            }

            TryResolveTarget();
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            // Stopping the poll and dropping both geometry callbacks leaves no callbacks
            // registered on elements of the old panel.
            StopTargetResolve();
            UnregisterPositionTarget();

            if (_panelRoot != null)
            {
                _panelRoot.UnregisterCallback<GeometryChangedEvent>(OnTrackedGeometryChanged);
                _panelRoot = null;
            }
        }

        private void SetMaxItems(int value)
        {
            // For example, 0 or -5 become 1; setting the current value returns early.
            var next = Mathf.Max(DefaultMaxItems, value);
            if (_maxItems == next)
                return;

            _maxItems = next;
            // Lowering the limit fades out the oldest items; raising it lets queued requests show
            // at once.
            TrimOverflow();
            TryProcessQueue();
        }

        private void SetTargetSelector(string value)
        {
            // Null becomes empty and surrounding whitespace is trimmed, so " #hud " and "#hud"
            // count as the same selector.
            value = value?.Trim() ?? string.Empty;
            if (_targetSelector == value)
                return;

            _targetSelector = value;
            TryResolveTarget();
        }

        /// <summary>
        /// For example, with MaxItems 1, A showing and B added: B is queued and A fades out. When
        /// A's removal completes, the callback clears _isReplacing and calls this method again,
        /// which shows B.
        /// </summary>
        private void TryProcessQueue()
        {
            if (_isReplacing)
                return;

            while (_pendingItems.Count > 0)
            {
                if (_items.Count < _maxItems)
                {
                    CreateAndShow(_pendingItems.Dequeue());
                    continue;
                }

                var oldest = GetOldestActiveItem();
                // Every shown item is already fading. Each removal ends by calling this method
                // again, directly or through its callback, so the queue resumes then.
                if (oldest == null)
                    return;

                // The flag is set before HideAndRemove, because an item with no fade to wait for
                // completes inside that call and runs the callback, which clears the flag, right
                // away.
                _isReplacing = true;

                HideAndRemove(oldest, () =>
                {
                    _isReplacing = false;
                    TryProcessQueue();
                });

                return;
            }
        }

        private void CreateAndShow(NotificationRequest request)
        {
            var item = CreateItem(request.Type, request.Text, request.Id);
            // The item counts toward MaxItems from this point, even though it is not yet visible.
            _items.Add(item);
            Add(item.Root);

            // Storing the schedule lets HideAndRemove cancel the show if the item is removed
            // before the delay elapses.
            item.ShowSchedule = schedule.Execute(() =>
            {
                item.ShowSchedule = null;
                item.IsVisible = true;
                item.Root.AddToClassList(USS.NotificationVisible);
            }).StartingIn(ShowDelayMs);
        }

        private NotificationItem CreateItem(Type type, string text, string id)
        {
            var root = new VisualElement();
            root.AddToClassList(USS.Notification);
            root.AddToClassList(GetTypeClass(type));
            root.pickingMode = PickingMode.Ignore;

            var bar = new VisualElement();
            bar.AddToClassList(USS.NotificationBar);
            bar.pickingMode = PickingMode.Ignore;

            var textElement = new Label(text);
            textElement.AddToClassList(USS.NotificationText);
            textElement.pickingMode = PickingMode.Ignore;

            var icon = new VisualElement();
            icon.AddToClassList(USS.NotificationIcon);
            icon.pickingMode = PickingMode.Ignore;

            root.Add(bar);
            root.Add(textElement);
            root.Add(icon);

            return new NotificationItem
            {
                Id = id,
                Type = type,
                Root = root,
                TextElement = textElement
            };
        }

        /// <summary>
        /// Fades out the item with the same id, then shows the new request in its place. If there
        /// is no room, the request goes to the front of the queue, so requests queued during the
        /// fade do not overtake it.
        /// </summary>
        private void ReplaceItem(NotificationItem item, NotificationRequest request)
        {
            _isReplacing = true;

            HideAndRemove(item, () =>
            {
                _isReplacing = false;

                if (_items.Count < _maxItems)
                {
                    CreateAndShow(request);
                    TryProcessQueue();
                    return;
                }

                EnqueuePendingFirst(request);
                TryProcessQueue();
            });
        }

        private void HideAndRemove(NotificationItem item, Action onRemoved = null)
        {
            // Only the first call for an item proceeds, so each item is removed once even when
            // Clear, ClearAll, trimming and replacement overlap.
            if (item == null || item.IsRemoving)
                return;

            item.IsRemoving = true;
            // Cancels a pending show, so the visible class is never added to an item on its way
            // out.
            item.ShowSchedule?.Pause();
            item.ShowSchedule = null;

            // An item that never became visible, is out of a panel or has no style sheet to give
            // it a transition has no fade-out to wait for, so it is removed immediately.
            if (!item.IsVisible || item.Root.panel == null || styleSheets.count == 0)
            {
                CompleteRemoval(item, onRemoved);
                return;
            }

            // Declared before it is assigned so the handler can unregister itself by reference.
            EventCallback<EventBase> onFadeEnd = null;
            onFadeEnd = evt =>
            {
                // TransitionEndEvent bubbles up from children and fires once per property; only
                // the root's own event ends the removal, as does its detaching mid-fade (the
                // transition then never ends), and the handler unregisters itself so removal
                // happens once.
                if (evt.target != item.Root)
                    return;

                item.Root.UnregisterCallback<TransitionEndEvent>(onFadeEnd);
                item.Root.UnregisterCallback<DetachFromPanelEvent>(onFadeEnd);
                CompleteRemoval(item, onRemoved);
            };

            // Both callbacks are registered before the visible class is removed, so the
            // transition's end event cannot be missed.
            item.Root.RegisterCallback<TransitionEndEvent>(onFadeEnd);
            item.Root.RegisterCallback<DetachFromPanelEvent>(onFadeEnd);
            item.Root.RemoveFromClassList(USS.NotificationVisible);
        }

        private void RemoveItem(NotificationItem item)
        {
            // An item no longer in the list is left untouched, so a second removal of the same
            // item does nothing.
            if (!_items.Remove(item))
                return;

            item.Root.RemoveFromHierarchy();
        }

        private void CompleteRemoval(NotificationItem item, Action onRemoved)
        {
            item.IsVisible = false;
            RemoveItem(item);

            // A caller that passes onRemoved takes over restarting the queue; otherwise the freed
            // slot is offered to the queue here.
            if (onRemoved != null)
            {
                onRemoved();
            }
            else
            {
                TryProcessQueue();
            }
        }

        /// <summary>
        /// Hides items oldest first, skipping those already being removed. Fading items stay
        /// counted until their transition ends, so the loop stops when the count fits or every
        /// listed item is already being removed.
        /// </summary>
        private void TrimOverflow()
        {
            while (_items.Count > _maxItems)
            {
                var oldest = GetOldestActiveItem();
                if (oldest == null)
                    return;

                HideAndRemove(oldest);
            }
        }

        /// <summary>
        /// Items already fading are skipped, so this returns the oldest item that can still be
        /// hidden.
        /// </summary>
        private NotificationItem GetOldestActiveItem()
        {
            for (var i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                if (!item.IsRemoving)
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Returns the first match in list order, which can be an item already being removed;
        /// AddItem checks IsRemoving itself.
        /// </summary>
        private NotificationItem FindItem(string id)
        {
            for (var i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                if (item.Id == id)
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Cycles the queue once, dequeuing every entry and re-enqueuing those with another id, so
        /// the survivors keep their order. For example, [A, B, A, C] with id A becomes [B, C].
        /// </summary>
        private void RemovePendingById(string id)
        {
            var count = _pendingItems.Count;
            if (count == 0)
                return;

            for (var i = 0; i < count; i++)
            {
                var request = _pendingItems.Dequeue();
                if (request.Id == id)
                    continue;

                _pendingItems.Enqueue(request);
            }
        }

        /// <summary>
        /// Enqueues the request, then moves the earlier entries behind it. For example, [C, D] plus
        /// B becomes [C, D, B], and after two rotations [B, C, D].
        /// </summary>
        private void EnqueuePendingFirst(NotificationRequest request)
        {
            var count = _pendingItems.Count;
            _pendingItems.Enqueue(request);

            for (var i = 0; i < count; i++)
            {
                _pendingItems.Enqueue(_pendingItems.Dequeue());
            }
        }

        private static string NormalizeText(string text)
        {
            return text ?? string.Empty;
        }

        private string NormalizeId(string id)
        {
            if (!string.IsNullOrWhiteSpace(id))
                return id.Trim();

            // The "N" format gives 32 hex digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Does nothing before attach. Otherwise it re-picks the target, starts or stops polling to
        /// match, and repositions at once.
        /// </summary>
        private void TryResolveTarget()
        {
            if (panel == null)
                return;

            SetPositionTarget(FindTarget());
            UpdateTargetResolveState();
            RefreshPosition();
        }

        private void StartTargetResolve()
        {
            // Only one polling schedule exists at a time.
            if (_targetResolveSchedule != null)
                return;

            _targetResolveSchedule = schedule.Execute(TryResolveTarget)
                .Every(TargetResolveIntervalMs);
        }

        private void StopTargetResolve()
        {
            _targetResolveSchedule?.Pause();
            _targetResolveSchedule = null;
        }

        private void SetPositionTarget(VisualElement nextTarget)
        {
            // Keeping the same target avoids re-registering its callback on every poll or geometry
            // event.
            if (_positionTarget == nextTarget)
                return;

            UnregisterPositionTarget();
            _positionTarget = nextTarget;

            if (_positionTarget != null)
            {
                _positionTarget.RegisterCallback<GeometryChangedEvent>(OnTrackedGeometryChanged);
            }
        }

        private void UpdateTargetResolveState()
        {
            // Polls only while a selector is set but nothing matched, so an element added later is
            // picked up within about 100 ms. Once the element is found, or when there is no
            // selector, polling stops.
            if (_positionTarget == null && !string.IsNullOrEmpty(_targetSelector))
            {
                StartTargetResolve();
                return;
            }

            StopTargetResolve();
        }

        private void UnregisterPositionTarget()
        {
            if (_positionTarget == null)
                return;

            _positionTarget.UnregisterCallback<GeometryChangedEvent>(OnTrackedGeometryChanged);
            _positionTarget = null;
        }

        private void OnTrackedGeometryChanged(GeometryChangedEvent evt)
        {
            // This handler also fires for the panel root. A missing target, or one now in another
            // panel, triggers a fresh lookup instead of a reposition.
            if (_positionTarget == null || _positionTarget.panel != panel)
            {
                TryResolveTarget();
                return;
            }

            RefreshPosition();
        }

        private void RefreshPosition()
        {
            if (_positionTarget == null || parent == null)
                return;

            var targetWorld = _positionTarget.worldBound;
            // A zero width means the target has not been laid out yet; its next GeometryChanged
            // event calls this again.
            if (targetWorld.width <= 0f)
                return;

            // Converts the target's bottom-left corner, moved down 20 px, into the parent's space.
            // For example, a target at world x 100, y 50, 300 wide and 40 high, under a parent at
            // the world origin, gives left 100, top 110 and width 300.
            var wantedLocal = parent.WorldToLocal(new Vector2(targetWorld.xMin, targetWorld.yMax + TargetOffsetY));

            style.left = wantedLocal.x;
            style.top = wantedLocal.y;
            style.width = targetWorld.width;
        }

        private VisualElement FindTarget()
        {
            if (_panelRoot == null || string.IsNullOrWhiteSpace(_targetSelector))
                return null;

            var selector = _targetSelector;

            // "#name" queries by element name and ".name" by class; a bare selector tries the name
            // first, then the class.
            if (selector.StartsWith("#", StringComparison.Ordinal))
                return _panelRoot.Q<VisualElement>(selector.Substring(1));

            if (selector.StartsWith(".", StringComparison.Ordinal))
                return _panelRoot.Q<VisualElement>(null, selector.Substring(1));

            return _panelRoot.Q<VisualElement>(selector) ?? _panelRoot.Q<VisualElement>(null, selector);
        }

        private static string GetTypeClass(Type type)
        {
            // Values outside the enum fall back to the Info class.
            return type switch
            {
                Type.Info => USS.NotificationInfo,
                Type.Warning => USS.NotificationWarning,
                Type.Error => USS.NotificationError,
                Type.Success => USS.NotificationSuccess,
                _ => USS.NotificationInfo
            };
        }

        private sealed class NotificationRequest
        {
            public Type Type;
            public string Text;
            public string Id;
        }

        /// <summary>
        /// IsVisible means the visible class has been added. IsRemoving means the fade-out has
        /// started, and the item is then excluded from replacement, trimming and queue eviction.
        /// </summary>
        private sealed class NotificationItem
        {
            public string Id;
            public Type Type;
            public Label TextElement;
            public VisualElement Root;
            public IVisualElementScheduledItem ShowSchedule;
            public bool IsVisible;
            public bool IsRemoving;
        }

        private static class USS
        {
            public const string Notifications = "notifications";
            public const string Notification = "notification";
            /// <summary>
            /// The modifier suffixes match the casing of the Type enum names.
            /// </summary>
            public const string NotificationInfo = "notification--Info";
            public const string NotificationWarning = "notification--Warning";
            public const string NotificationError = "notification--Error";
            public const string NotificationSuccess = "notification--Success";
            public const string NotificationText = "notification__text";
            public const string NotificationBar = "notification__bar";
            public const string NotificationIcon = "notification__icon";
            public const string NotificationVisible = "notification--visible";
        }

    }
}
