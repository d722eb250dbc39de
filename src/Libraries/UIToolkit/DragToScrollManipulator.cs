/*
 * Lets a ScrollView be scrolled by dragging its content with touch or the left mouse button,
 * optionally followed by a decaying fling. A press only records a start point; a move past the
 * threshold turns it into a drag, captures the pointer and sets scrollOffset from the total
 * distance moved, while UpdateDragVelocity tracks speed. On release, StartInertia resumes a
 * repeating scheduled callback that moves the offset and decays the speed. The fling ends when the
 * speed drops below the stop speed or a cancel or new press stops it.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Libraries.UIToolkit
{
    public sealed class DragToScrollManipulator : Manipulator
    {
        /// <summary>
        /// The scroll view is both the manipulator's target and the element whose offset is
        /// changed.
        /// </summary>
        private readonly ScrollView _sv;
        private readonly float _thresholdPx;
        private readonly bool _allowHorizontal;
        private readonly bool _allowVertical;
        private readonly bool _enableInertia;
        private readonly float _inertiaDecay;
        private readonly float _inertiaStopSpeed;
        private readonly float _maxInertiaSpeed;

        // state
        private int _pointerId = -1;
        private Vector2 _startPos;
        private Vector2 _startOffset;
        private Vector2 _lastScrollOffset;
        /// <summary>
        /// Offset velocity in pixels per second, smoothed while dragging and decayed during a
        /// fling.
        /// </summary>
        private Vector2 _inertiaVelocity;
        private float _lastDragTime;
        private float _lastInertiaTime;
        private bool _dragging;
        /// <summary>
        /// Created on the first fling, then paused and resumed rather than recreated.
        /// </summary>
        private IVisualElementScheduledItem _inertiaItem;

        public DragToScrollManipulator(
            ScrollView sv,
            float thresholdPx = 6f,
            bool horizontal = true,
            bool vertical = true,
            bool inertia = false,
            float inertiaDecay = 7f,
            float inertiaStopSpeed = 40f,
            float maxInertiaSpeed = 5000f)
        {
            _sv = sv;
            _thresholdPx = thresholdPx;
            _allowHorizontal = horizontal;
            _allowVertical = vertical;
            _enableInertia = inertia;
            // The floors keep decay and stop speed positive, and the cap is raised to at least the
            // stop speed; for example, maxInertiaSpeed 10 with the default stop speed gives a cap
            // of 40.
            _inertiaDecay = Mathf.Max(0.1f, inertiaDecay);
            _inertiaStopSpeed = Mathf.Max(1f, inertiaStopSpeed);
            _maxInertiaSpeed = Mathf.Max(_inertiaStopSpeed, maxInertiaSpeed);

            // Обязательно регистрируем манипулятор на целевом элементе
            sv.AddManipulator(this);
        }


        protected override void RegisterCallbacksOnTarget()
        {
            // TrickleDown registration lets the scroll view see each pointer event before its
            // children do, so it can stop propagation once a drag starts.
            target.RegisterCallback<PointerDownEvent>(OnDown, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerMoveEvent>(OnMove, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerUpEvent>(OnUp, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerCancelEvent>(OnCancel, TrickleDown.TrickleDown);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnDown, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerMoveEvent>(OnMove, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerUpEvent>(OnUp, TrickleDown.TrickleDown);
            target.UnregisterCallback<PointerCancelEvent>(OnCancel, TrickleDown.TrickleDown);
        }

        private void OnDown(PointerDownEvent evt)
        {
            // Если уже был предыдущий захват — аккуратно освободим
            if (_pointerId != -1) Release();

            // Разрешим drag только для:
            // - тач-устройств (любой ButtonId)
            // - мыши с левой кнопкой
            if (evt.pointerType == PointerType.mouse && evt.button != (int)MouseButton.LeftMouse)
                return;

            // Игнорируем, если клик начинается по полосе прокрутки (её ховер/перетаскивание должны работать)
            if (evt.target is VisualElement target && IsScrollbarControl(target))
                return;

            // A new press halts any running fling so the content stops under the finger.
            StopInertia();

            _pointerId = evt.pointerId;
            _startPos = evt.position;
            _startOffset = _sv.scrollOffset;
            _lastScrollOffset = _startOffset;
            _inertiaVelocity = Vector2.zero;
            _lastDragTime = Time.unscaledTime;
            // The press is not consumed and no drag starts yet, so a tap can still reach the
            // children.
            _dragging = false;
        }

        private void OnMove(PointerMoveEvent evt)
        {
            if (evt.pointerId != _pointerId)
                return;

            // Bit 0 of pressedButtons is the left button; if it is no longer held, the release was
            // not seen here, so this move is handled like a pointer up.
            if (evt.pointerType == PointerType.mouse && (evt.pressedButtons & 1) == 0)
            {
                var wasDragging = _dragging;
                Release();

                if (wasDragging)
                    StartInertia();
                return;
            }

            var delta = (Vector2)evt.position - _startPos; // правый-положительный y-вниз
            // Squared lengths avoid a square root: with the default 6 px, a move of (3,4) gives 25
            // < 36 and is ignored, while (6,1) gives 37 and starts the drag.
            if (!_dragging)
            {
                // сначала дождаться порога
                if (delta.sqrMagnitude < _thresholdPx * _thresholdPx) return;

                _dragging = true;
                // Capture keeps move and up events coming to the target even when the pointer
                // leaves it.
                PointerCaptureHelper.CapturePointer((IEventHandler)target, _pointerId);
                _lastDragTime = Time.unscaledTime;
                // Timing and the offset baseline restart at the moment the drag begins.
                _lastScrollOffset = _startOffset;
                _inertiaVelocity = Vector2.zero;
                evt.StopImmediatePropagation(); // съесть событие только после активации drag
            }

            // инвертируем ТОЛЬКО знак смещения контейнера:
            // свайп вправо => показываем левую часть => scrollOffset.x уменьшается
            var o = _startOffset;
            // The offset is derived from the start offset and the total delta rather than
            // accumulated per event; for example, a start y of 100 and a finger moved 30 down give
            // y 70.
            if (_allowHorizontal) o.x -= delta.x;
            if (_allowVertical) o.y -= delta.y;

            // Ограничим диапазоны прокрутки
            var maxX = _sv.horizontalScroller != null ? _sv.horizontalScroller.highValue : 0f;
            var maxY = _sv.verticalScroller != null ? _sv.verticalScroller.highValue : 0f;
            // With no scroller, the upper bound is 0, pinning that axis at 0; a disabled axis
            // keeps its start value.
            o.x = _allowHorizontal ? Mathf.Clamp(o.x, 0f, maxX) : _startOffset.x;
            o.y = _allowVertical ? Mathf.Clamp(o.y, 0f, maxY) : _startOffset.y;

            _sv.scrollOffset = o;
            UpdateDragVelocity(o);
            evt.StopPropagation(); // дальше внутрь — тоже не пускаем
        }

        private void OnUp(PointerUpEvent evt)
        {
            // Events from any other pointer are ignored.
            if (evt.pointerId != _pointerId) return;

            // The flag is read before Release clears it; only a real drag starts a fling and
            // consumes the up event, so a plain tap's up event continues on.
            var wasDragging = _dragging;
            Release();
            if (wasDragging)
            {
                StartInertia();
                evt.StopImmediatePropagation();
            }
        }

        private void OnCancel(PointerCancelEvent evt)
        {
            if (evt.pointerId != _pointerId) return;
            // A cancel never starts a fling, unlike a normal release.
            StopInertia();
            Release();
        }

        private void Release()
        {
            // Capture is released only if still held, since it is taken only once the threshold is
            // crossed.
            if (_pointerId != -1 && PointerCaptureHelper.HasPointerCapture((IEventHandler)target, _pointerId))
                PointerCaptureHelper.ReleasePointer((IEventHandler)target, _pointerId);

            // -1 marks that no pointer is tracked; OnDown checks it to drop a stale press first.
            _pointerId = -1;
            _dragging = false;
        }

        private void UpdateDragVelocity(Vector2 currentOffset)
        {
            // Without inertia only the baseline is kept current, and no speed is computed.
            if (!_enableInertia)
            {
                _lastScrollOffset = currentOffset;
                _lastDragTime = Time.unscaledTime;
                return;
            }

            var now = Time.unscaledTime;
            var deltaTime = now - _lastDragTime;
            // Samples in the same time step are skipped for speed, avoiding division by a
            // near-zero interval, but the baseline offset still advances below.
            if (deltaTime > 0.0001f)
            {
                var velocity = (currentOffset - _lastScrollOffset) / deltaTime;
                // Each sample is blended half-and-half with the running value and then capped; for
                // example, 20 px in 0.016 s is 1250 px/s, which from a previous 0 becomes 625.
                _inertiaVelocity = Vector2.ClampMagnitude(Vector2.Lerp(_inertiaVelocity, velocity, 0.5f), _maxInertiaSpeed);
                _lastDragTime = now;
            }

            _lastScrollOffset = currentOffset;
        }

        private void StartInertia()
        {
            if (!_enableInertia)
                return;

            var velocity = _inertiaVelocity;
            // Only enabled axes carry speed into the fling.
            if (!_allowHorizontal) velocity.x = 0f;
            if (!_allowVertical) velocity.y = 0f;

            // With the default stop speed of 40, a release speed of (30,20) has a squared length
            // of 1300 < 1600 and produces no fling.
            if (velocity.sqrMagnitude < _inertiaStopSpeed * _inertiaStopSpeed)
            {
                StopInertia();
                return;
            }

            _inertiaVelocity = velocity;
            _lastInertiaTime = Time.unscaledTime;
            // Runs about every 16 ms; the item is created on the first fling and resumed after
            // that.
            _inertiaItem ??= target.schedule.Execute(UpdateInertia).Every(16);
            _inertiaItem.Resume();
        }

        private void StopInertia()
        {
            _inertiaVelocity = Vector2.zero;
            // Pausing keeps the scheduled item for reuse; before the first fling it is null and
            // only the velocity is cleared.
            _inertiaItem?.Pause();
        }

        private void UpdateInertia()
        {
            var now = Time.unscaledTime;
            // Each step uses the real elapsed time, so uneven scheduling does not change the
            // distance covered per second.
            var deltaTime = now - _lastInertiaTime;
            if (deltaTime <= 0f)
                return;

            _lastInertiaTime = now;

            var velocity = _inertiaVelocity;
            if (velocity.sqrMagnitude < _inertiaStopSpeed * _inertiaStopSpeed)
            {
                StopInertia();
                return;
            }

            var nextOffset = _sv.scrollOffset + velocity * deltaTime;
            var maxX = _sv.horizontalScroller != null ? _sv.horizontalScroller.highValue : 0f;
            var maxY = _sv.verticalScroller != null ? _sv.verticalScroller.highValue : 0f;
            var clampedOffset = new Vector2(
                _allowHorizontal ? Mathf.Clamp(nextOffset.x, 0f, maxX) : _sv.scrollOffset.x,
                _allowVertical ? Mathf.Clamp(nextOffset.y, 0f, maxY) : _sv.scrollOffset.y);

            // An axis that hit its bound loses its speed, so the fling does not keep pushing
            // against the edge.
            if (!Mathf.Approximately(clampedOffset.x, nextOffset.x))
                velocity.x = 0f;
            if (!Mathf.Approximately(clampedOffset.y, nextOffset.y))
                velocity.y = 0f;

            _sv.scrollOffset = clampedOffset;
            // Exponential decay per real second: with the default rate of 7 and a 16 ms step the
            // factor is about 0.894, and a fling at the 5000 cap drops below 40 after roughly 0.69
            // s.
            var decayFactor = Mathf.Exp(-_inertiaDecay * deltaTime);
            velocity *= decayFactor;
            _inertiaVelocity = velocity;

            if (velocity.sqrMagnitude < _inertiaStopSpeed * _inertiaStopSpeed)
                StopInertia();
        }

        private static bool IsScrollbarControl(VisualElement element)
        {
            // Walks up from the pressed element, so a press anywhere inside UI Toolkit's scroller,
            // slider, repeat buttons, tracker or dragger is left to the scrollbar.
            for (var current = element; current != null; current = current.parent)
            {
                if (current.ClassListContains("unity-scroller")
                    || current.ClassListContains("unity-scroller--horizontal")
                    || current.ClassListContains("unity-scroller--vertical")
                    || current.ClassListContains("unity-scroller__slider")
                    || current.ClassListContains("unity-repeat-button")
                    || current.name == "unity-tracker"
                    || current.name == "unity-dragger")
                {
                    return true;
                }
            }

            return false;
        }
    }
}
