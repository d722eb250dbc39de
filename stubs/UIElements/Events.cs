// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): events and their dispatch. An event
// sent to an element trickles down from the root to its parent, reaches the target, then bubbles
// back up; StopPropagation ends it after the current element. Input events skip disabled elements.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum MouseButton { LeftMouse }

    public static class PointerId
    {
        public const int invalidPointerId = -1;
    }

    public static class PointerType
    {
        public const string mouse = "mouse";
    }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        internal bool bubbles { get; set; } = true;
        internal bool tricklesDown { get; set; } = true;
        internal bool isPropagationStopped { get; private set; }
        internal bool isImmediatePropagationStopped { get; private set; }

        /// <summary>Input events are not delivered to disabled elements.</summary>
        internal virtual bool SkipsDisabledElements => false;

        public void StopPropagation() => isPropagationStopped = true;

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        /// <summary>
        /// Does nothing in this stub, so a disposed event can still be used; in Unity, Dispose
        /// hands a pooled event back to its pool.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>A fresh event (events are not pooled here).</summary>
        public static T GetPooled() => new T();
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public string pointerType { get; set; } = PointerType.mouse;
        public int button { get; set; }
        public int pressedButtons { get; set; }
        /// <summary>Position in panel space.</summary>
        public Vector3 position { get; set; }

        internal override bool SkipsDisabledElements => true;
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var evt = GetPooled();
            evt.previousValue = previousValue;
            evt.newValue = newValue;
            return evt;
        }
    }

    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        protected PanelChangedEventBase()
        {
            bubbles = false;
            tricklesDown = false;
        }
    }

    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent()
        {
            bubbles = false;
            tricklesDown = false;
        }

        public Rect newRect { get; private set; }

        /// <summary>
        /// Only the new rect is taken here, and oldRect does not exist; Unity's
        /// GeometryChangedEvent.GetPooled takes both an old and a new rect and exposes both.
        /// </summary>
        public static GeometryChangedEvent GetPooled(Rect newRect)
        {
            var evt = GetPooled();
            evt.newRect = newRect;
            return evt;
        }
    }

    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public CustomStyleResolvedEvent()
        {
            bubbles = false;
            tricklesDown = false;
        }

        /// <summary>
        /// Always empty in this stub, so every custom property lookup fails; in Unity the values
        /// come from the style sheets that apply to the element.
        /// </summary>
        public ICustomStyle customStyle => EmptyCustomStyle.Instance;
    }

    public sealed class TransitionEndEvent : EventBase<TransitionEndEvent> { }

    public sealed class FocusInEvent : EventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { }

    internal static class EventDispatch
    {
        public static void Dispatch(EventBase evt, VisualElement target)
        {
            evt.target ??= target;
            var path = new List<VisualElement>();
            for (var e = target.parent; e != null; e = e.parent) path.Add(e);

            if (evt.tricklesDown)
            {
                for (var i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                {
                    Invoke(evt, path[i], TrickleDown.TrickleDown);
                }
            }
            if (!evt.isPropagationStopped)
            {
                Invoke(evt, target, TrickleDown.TrickleDown);
                Invoke(evt, target, TrickleDown.NoTrickleDown);
            }
            if (evt.bubbles)
            {
                for (var i = 0; i < path.Count && !evt.isPropagationStopped; i++)
                {
                    Invoke(evt, path[i], TrickleDown.NoTrickleDown);
                }
            }
            evt.currentTarget = null;
        }

        private static void Invoke(EventBase evt, VisualElement element, TrickleDown callbacks)
        {
            if (evt.isImmediatePropagationStopped) return;
            if (evt.SkipsDisabledElements && !element.enabledInHierarchy) return;
            evt.currentTarget = element;
            element.InvokeCallbacks(evt, callbacks);
        }
    }

    /// <summary>Which element holds each pointer (pointer capture is recorded; events go where they are sent).</summary>
    public static class PointerCaptureHelper
    {
        private static readonly Dictionary<int, IEventHandler> Captures = new Dictionary<int, IEventHandler>();

        /// <summary>
        /// Only records the holder, overwriting any earlier one for the same pointer id; Unity also
        /// sends PointerCaptureEvent and PointerCaptureOutEvent when capture changes, and none are
        /// sent here.
        /// </summary>
        public static void CapturePointer(this IEventHandler handler, int pointerId) => Captures[pointerId] = handler;

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            Captures.TryGetValue(pointerId, out var holder) && holder == handler;

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            // Only the current holder can release, so a release by any other handler leaves the
            // capture in place.
            if (HasPointerCapture(handler, pointerId)) Captures.Remove(pointerId);
        }
    }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        private VisualElement _target;

        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();

        public VisualElement target
        {
            get => _target;
            set
            {
                if (_target != null) UnregisterCallbacksFromTarget();
                _target = value;
                if (_target != null) RegisterCallbacksOnTarget();
            }
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }
}
