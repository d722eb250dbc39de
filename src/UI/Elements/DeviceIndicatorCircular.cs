/*
 * Draws a circular device indicator: an absolutely positioned square element with a Triangle child
 * pinned near its top edge, which points in a direction when the whole element is rotated. Setting
 * Angle rotates the element by the shortest way round, with a 0.1 s linear transition. Type
 * chooses the triangle's fill colour. BindRotationInput turns pointer presses and drags on the
 * parent, or on the element itself, into clockwise angles measured from straight up. It only
 * reports those angles through a callback, so the caller must write the value back into Angle to
 * move the indicator.
 */
using System;
using System.Collections.Generic;
using Libraries.TelmeZaAlgorithms;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class DeviceIndicatorCircular : VisualElement
    {
        /// <summary>
        /// Fill colours chosen by ApplyTypeColor: COLOR_S for VlDeviceType.Vls and COLOR_M for
        /// every other type.
        /// </summary>
        public static readonly Color COLOR_S = new Color32(255, 92, 252, 255);
        public static readonly Color COLOR_M = new Color32(90, 219, 255, 255);

        [UxmlAttribute("color")]
        public Color Color
        {
            get => _color;
            set
            {
                // The null check lets the value be stored before the triangle exists.
                // ApplyTypeColor also writes through this setter, so a later Type change replaces
                // any colour set here.
                if (_indicator != null)
                    _indicator.Fill = value;

                _color = value;
            }
        }

        [UxmlAttribute("size")]
        public float Size
        {
            get => _size;
            set
            {
                // Near-equal values are skipped, so setting the same size again does not restyle
                // the element.
                if (Mathf.Approximately(_size, value))
                    return;

                _size = value;
                ApplySize();
            }
        }

        [UxmlAttribute("triangle-size")]
        public float TriangleSize
        {
            get => _triangleSize;
            set
            {
                if (Mathf.Approximately(_triangleSize, value))
                    return;

                _triangleSize = value;
                ApplyTriangleSize();
            }
        }

        [UxmlAttribute("triangle-offset")]
        public float TriangleOffset
        {
            get => _triangleOffset;
            set
            {
                if (Mathf.Approximately(_triangleOffset, value))
                    return;

                _triangleOffset = value;
                ApplyTriangleOffset();
            }
        }

        [UxmlAttribute("type")]
        public VlDeviceType Type
        {
            get => _type;
            set
            {
                // Setting the same type again returns early, so it does not overwrite a Color that
                // was assigned directly.
                if (_type == value)
                    return;

                _type = value;
                ApplyTypeColor();
            }
        }

        public float Angle
        {
            get => _angle;
            set
            {
                // Unlike the other setters this uses an exact comparison, so any change at all
                // reapplies the rotation.
                if (value == _angle)
                    return;

                _angle = value;
                UpdateAngle();
            }
        }

        /// <summary>
        /// _type starts at the enum's default value, and the constructor's ApplyTypeColor picks the
        /// colour for that value.
        /// </summary>
        private VlDeviceType _type;
        private Triangle _indicator;

        private Color _color = COLOR_M;
        private float _size = 330;
        private float _triangleSize = 18;
        /// <summary>
        /// A negative top moves the triangle up from its place at the top of the element, 40 px by
        /// default.
        /// </summary>
        private float _triangleOffset = -40;
        private float _angle;

        /// <summary>
        /// Holds the unwrapped rotation actually written to style.rotate. It accumulates, so it can
        /// leave the 0..360 range.
        /// </summary>
        private float _applied;

        # region Constructor

        public DeviceIndicatorCircular()
        {
            // The element ignores picking so it does not block pointer input. BindRotationInput
            // switches its input target to Position picking instead.
            usageHints = UsageHints.DynamicTransform;
            pickingMode = PickingMode.Ignore;

            // По горизонтали выравниваем внутренние элементы по центру
            style.position = Position.Absolute;
            // With the default column direction, centring the items places the triangle at the
            // horizontal middle of the top edge.
            style.alignItems = Align.Center;

            style.transitionProperty = new List<StylePropertyName> { new("rotate") };
            style.transitionDuration = new List<TimeValue> { new(0.1f) };
            style.transitionTimingFunction = new List<EasingFunction> { new(EasingMode.Linear) };

            // Треугольник
            _indicator = new Triangle { Fill = _color };
            Add(_indicator);

            // These run after the triangle is added, because the triangle Apply methods return
            // early while _indicator is null.
            ApplySize();
            ApplyTriangleSize();
            ApplyTriangleOffset();
            ApplyTypeColor();
        }

        # endregion

        # region Индикация угла

        private void UpdateAngle()
        {
            // Example: with _applied at 350 and _angle at 10, DeltaAngle gives 20 and _applied
            // becomes 370. The transition therefore turns 20° forward instead of 340° back.
            _applied += Mathf.DeltaAngle(_applied, _angle);
            style.rotate = new Rotate(_applied);
        }

        private void ApplySize()
        {
            style.width = _size;
            style.height = _size;
        }

        # region Данные треугольника

        private void ApplyTriangleSize()
        {
            if (_indicator == null)
                return;

            _indicator.style.width = _triangleSize;
            _indicator.style.height = _triangleSize;
        }

        private void ApplyTriangleOffset()
        {
            if (_indicator == null)
                return;

            _indicator.style.top = _triangleOffset;
        }

        # endregion

        /// <summary>
        /// This assigns through the Color property, so the triangle's fill is updated as well as
        /// the stored colour.
        /// </summary>
        private void ApplyTypeColor()
        {
            switch (_type)
            {
                case VlDeviceType.Vls:
                    Color = COLOR_S;
                    break;

                default:
                    Color = COLOR_M;
                    break;
            }
        }

        # endregion

        # region Управление углом

        /// <summary>
        /// Triangle keeps the pointer's grab offset from the indicator. Circle snaps the indicator
        /// straight to the pointer.
        /// </summary>
        private enum DragMode
        {
            None,
            Triangle,
            Circle
        }

        /// <summary>
        /// Throws if the callback is null. The callback receives angles wrapped into [0, 360). The
        /// returned action unregisters every handler and restores the target's picking mode.
        /// </summary>
        public Action BindRotationInput(Action<float> onRotationChanged)
        {
            if (onRotationChanged == null)
                throw new ArgumentNullException(nameof(onRotationChanged));

            // parent is read once, at bind time, so call this after the element is in the
            // hierarchy. Reparenting later does not move the handlers.
            var inputTarget = parent ?? this;

            var previousPickingMode = inputTarget.pickingMode;
            inputTarget.pickingMode = PickingMode.Position;

            // These locals are the drag state for this binding, shared by the local functions
            // below. Only one pointer is tracked at a time.
            int activePointerId = PointerId.invalidPointerId;
            var dragMode = DragMode.None;
            float dragOffset = 0f;
            bool hasDragOffset = false;

            // The hit radius is half the smaller side of this element, widened to the parent's if
            // that is larger. Distance is still measured from this element's centre.
            float GetControlOuterRadius()
            {
                var controlBounds = worldBound;
                float controlOuterRadius = Mathf.Min(controlBounds.width, controlBounds.height) * 0.5f;

                if (inputTarget != this)
                {
                    var parentBounds = inputTarget.worldBound;
                    float parentOuterRadius = Mathf.Min(parentBounds.width, parentBounds.height) * 0.5f;
                    controlOuterRadius = Mathf.Max(controlOuterRadius, parentOuterRadius);
                }

                return controlOuterRadius;
            }

            bool IsPointerInTriangle(Vector2 pointerPosition)
            {
                return _indicator != null && _indicator.worldBound.Contains(pointerPosition);
            }

            void SetDragMode(float pointerAngle, DragMode mode)
            {
                dragMode = mode;

                if (mode == DragMode.Triangle)
                {
                    // Example: with Angle at 90 and the pointer at 80, the offset is 10. Moving
                    // the pointer to 100 then reports 110, so the indicator does not jump when
                    // grabbed.
                    dragOffset = Mathf.DeltaAngle(pointerAngle, Angle);
                    hasDragOffset = true;
                }
                else
                {
                    dragOffset = 0f;
                    hasDragOffset = false;
                    onRotationChanged(Mathf.Repeat(pointerAngle, 360f));
                }
            }

            void RotateTo(Vector2 pointerPosition)
            {
                if (dragMode == DragMode.None)
                    return;

                if (!TryGetPointerAngle(pointerPosition, out float pointerAngle, out _))
                {
                    // At the exact centre no angle exists. The offset is dropped and recomputed
                    // from the next valid position.
                    if (dragMode == DragMode.Triangle)
                        hasDragOffset = false;

                    return;
                }

                float targetAngle;

                if (dragMode == DragMode.Triangle)
                {
                    if (!hasDragOffset)
                    {
                        dragOffset = Mathf.DeltaAngle(pointerAngle, Angle);
                        hasDragOffset = true;
                    }

                    targetAngle = pointerAngle + dragOffset;
                }
                else
                {
                    targetAngle = pointerAngle;
                }

                // Repeat wraps the result, for example 355 + 10 = 365 becomes 5.
                onRotationChanged(Mathf.Repeat(targetAngle, 360f));
            }

            void OnPointerDown(PointerDownEvent evt)
            {
                // A second pointer is ignored while one is already dragging.
                if (activePointerId != PointerId.invalidPointerId)
                    return;

                // Only the primary mouse button starts a drag. Touch and pen presses pass whatever
                // their button value.
                if (evt.button != 0 && evt.pointerType == PointerType.mouse)
                    return;

                if (!TryGetPointerAngle(evt.position, out float pointerAngle, out float distance))
                    return;

                bool isOnTriangle = IsPointerInTriangle(evt.position);
                // Hits on the triangle skip the radius test, since the negative offset can place
                // it outside the circle.
                if (!isOnTriangle)
                {
                    float outerRadius = GetControlOuterRadius();
                    if (distance > outerRadius)
                        return;
                }

                activePointerId = evt.pointerId;
                // Capturing the pointer keeps move and up events arriving even when it leaves the
                // target's bounds.
                inputTarget.CapturePointer(activePointerId);

                SetDragMode(pointerAngle, isOnTriangle ? DragMode.Triangle : DragMode.Circle);
            }

            void OnPointerMove(PointerMoveEvent evt)
            {
                if (evt.pointerId != activePointerId)
                    return;

                RotateTo(evt.position);
            }

            void OnPointerUp(PointerUpEvent evt)
            {
                if (evt.pointerId != activePointerId)
                    return;

                // Capture is released only if it is still held, since it may already have been
                // taken away.
                if (inputTarget.HasPointerCapture(activePointerId))
                    inputTarget.ReleasePointer(activePointerId);

                activePointerId = PointerId.invalidPointerId;
                hasDragOffset = false;
                dragMode = DragMode.None;
            }

            void OnPointerCancel(PointerCancelEvent evt)
            {
                if (evt.pointerId != activePointerId)
                    return;

                if (inputTarget.HasPointerCapture(activePointerId))
                    inputTarget.ReleasePointer(activePointerId);

                activePointerId = PointerId.invalidPointerId;
                hasDragOffset = false;
                dragMode = DragMode.None;
            }

            // Clears the drag state when the target leaves its panel, so a captured pointer is not
            // left active.
            void OnDetachFromPanel(DetachFromPanelEvent _)
            {
                if (activePointerId == PointerId.invalidPointerId)
                    return;

                if (inputTarget.HasPointerCapture(activePointerId))
                    inputTarget.ReleasePointer(activePointerId);

                activePointerId = PointerId.invalidPointerId;
                hasDragOffset = false;
                dragMode = DragMode.None;
            }

            inputTarget.RegisterCallback<PointerDownEvent>(OnPointerDown);
            inputTarget.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            inputTarget.RegisterCallback<PointerUpEvent>(OnPointerUp);
            inputTarget.RegisterCallback<PointerCancelEvent>(OnPointerCancel);
            inputTarget.RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);

            return () =>
            {
                inputTarget.UnregisterCallback<PointerDownEvent>(OnPointerDown);
                inputTarget.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
                inputTarget.UnregisterCallback<PointerUpEvent>(OnPointerUp);
                inputTarget.UnregisterCallback<PointerCancelEvent>(OnPointerCancel);
                inputTarget.UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
                inputTarget.pickingMode = previousPickingMode;
            };
        }

        /// <summary>
        /// Works in world coordinates, where y grows downward. 0° is straight up and angles
        /// increase clockwise: right is 90, below is 180, left is 270. Returns false when the
        /// pointer is within 0.01 px of the centre.
        /// </summary>
        private bool TryGetPointerAngle(Vector2 pointerPosition, out float angle, out float distance)
        {
            var center = worldBound.center;
            var delta = pointerPosition - center;

            if (delta.sqrMagnitude <= 0.0001f)
            {
                angle = 0f;
                distance = 0f;
                return false;
            }

            distance = delta.magnitude;
            angle = Mathf.Atan2(delta.x, -delta.y) * Mathf.Rad2Deg;
            // Maps Atan2's (-180, 0) range to (180, 360), so the angle always lies in [0, 360).
            angle = angle < 0f ? angle + 360f : angle;
            return true;
        }

        # endregion
    }
}
