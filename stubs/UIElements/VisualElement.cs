// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the in-memory element tree. An element
// has children, a name, a class list, an inline style, an enabled state and a panel (set while it
// sits under a UIDocument root, with AttachToPanelEvent / DetachFromPanelEvent sent as Unity does).
// There is no layout engine: layout rects stay zero.
using System;
using System.Collections.Generic;
using UnityEngine.UIElements.Experimental;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    [Flags]
    public enum UsageHints
    {
        None = 0,
        DynamicTransform = 1,
        GroupTransform = 2,
        DynamicColor = 8,
    }

    /// <summary>A value source bound to a property of an element (`element.SetBinding`).</summary>
    public abstract class Binding
    {
        /// <summary>Called when the binding is set on an element's property.</summary>
        public virtual void OnActivated(VisualElement element, string bindingId)
        {
        }
    }

    public readonly struct BindingId
    {
        private readonly string _path;
        public BindingId(string path) => _path = path;
        public static implicit operator BindingId(string path) => new BindingId(path);
        public static implicit operator string(BindingId id) => id._path;
        public override string ToString() => _path;
    }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    /// <summary>Keeps the callbacks registered on an element and calls them during dispatch.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Registration
        {
            public Type EventType;
            public Delegate Callback;
            public TrickleDown Phase;
            public Action<EventBase> Invoke;
        }

        private List<Registration> _callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            _callbacks ??= new List<Registration>();
            foreach (var r in _callbacks)
            {
                if (r.EventType == typeof(TEventType) && r.Phase == useTrickleDown && Equals(r.Callback, callback)) return;
            }
            _callbacks.Add(new Registration
            {
                EventType = typeof(TEventType),
                Callback = callback,
                Phase = useTrickleDown,
                Invoke = e => callback((TEventType)e),
            });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            _callbacks?.RemoveAll(r => r.EventType == typeof(TEventType) && r.Phase == useTrickleDown && Equals(r.Callback, callback));
        }

        public abstract void SendEvent(EventBase e);

        /// <summary>Calls the callbacks for the event's type registered for one phase, in registration order.</summary>
        internal void InvokeCallbacks(EventBase evt, TrickleDown phase)
        {
            if (_callbacks == null) return;
            var type = evt.GetType();
            foreach (var r in _callbacks.ToArray())
            {
                if (evt.isImmediatePropagationStopped) return;
                if (r.EventType != type || r.Phase != phase || !_callbacks.Contains(r)) continue;
                // As in Unity, a callback's exception is logged and the dispatch goes on.
                try { r.Invoke(evt); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }

        public void Focus()
        {
            // Only the focusable flag is checked here, while Unity also requires the element to be
            // enabled and displayed before it takes focus.
            if (focusable && this is VisualElement ve && ve.panel is Panel p) p.SwitchFocus(ve);
        }

        public void Blur()
        {
            if (this is VisualElement ve && ve.panel is Panel p && p.focusedElement == ve) p.SwitchFocus(null);
        }
    }

    public class VisualElement : Focusable
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private VisualElement _parent;
        private IPanel _panel;
        private InlineStyle _style;
        private ResolvedStyle _resolvedStyle;
        internal List<StyleSheet> StyleSheetList;

        public string name { get; set; }
        public PickingMode pickingMode { get; set; }
        public UsageHints usageHints { get; set; }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public InlineStyle style => _style ??= new InlineStyle(this);
        public ResolvedStyle resolvedStyle => _resolvedStyle ??= new ResolvedStyle(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        public IVisualElementScheduler schedule => new VisualElementScheduler(this);
        public IExperimentalFeatures experimental => new ExperimentalFeatures(this);

        /// <summary>The layout rect. There is no layout engine, so it stays zero.</summary>
        public Rect layout => new Rect();

        public Rect contentRect => new Rect(0f, 0f, layout.width, layout.height);

        public Rect worldBound
        {
            get
            {
                var origin = _parent == null ? Vector2.zero : _parent.worldBound.position;
                return new Rect(origin.x + layout.x, origin.y + layout.y, layout.width, layout.height);
            }
        }

        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;

        public IPanel panel => _panel;

        // ----- enabled, visible -----

        private bool _enabledSelf = true;

        public bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);

        /// <summary>
        /// Only the flag is stored, unlike Unity, which also updates the disabled pseudo-state that
        /// styles of this element and its children react to.
        /// </summary>
        public void SetEnabled(bool value) => _enabledSelf = value;

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        // ----- hierarchy -----

        public VisualElement parent => _parent;
        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;

        public struct Hierarchy
        {
            private readonly VisualElement _owner;

            internal Hierarchy(VisualElement owner) => _owner = owner;

            public int childCount => _owner._children.Count;
            public VisualElement this[int index] => _owner._children[index];

            public void Add(VisualElement child) => Insert(childCount, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentException("Cannot insert null child");
                if (child == _owner) throw new ArgumentException("Cannot insert element as its own child");
                if (child._parent != null)
                {
                    var oldParent = child._parent;
                    var oldIndex = oldParent._children.IndexOf(child);
                    oldParent.hierarchy.RemoveAt(oldIndex);
                    if (oldParent == _owner && oldIndex < index) index--;
                }
                _owner._children.Insert(Math.Min(index, _owner._children.Count), child);
                child._parent = _owner;
                if (_owner._panel != null) child.SetPanel(_owner._panel);
            }

            public void Remove(VisualElement child)
            {
                var index = _owner._children.IndexOf(child);
                if (index < 0) throw new ArgumentException("This VisualElement is not my child");
                RemoveAt(index);
            }

            public void RemoveAt(int index)
            {
                var child = _owner._children[index];
                _owner._children.RemoveAt(index);
                child._parent = null;
                if (child._panel != null) child.SetPanel(null);
            }

            public void Clear()
            {
                while (_owner._children.Count > 0) RemoveAt(_owner._children.Count - 1);
            }

            public IEnumerable<VisualElement> Children() => _owner._children.ToArray();
        }

        public void Add(VisualElement child)
        {
            var container = contentContainer;
            if (container == this) hierarchy.Add(child);
            else container?.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            var container = contentContainer;
            if (container == this) hierarchy.Insert(index, element);
            else container?.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            var container = contentContainer;
            if (container == this) hierarchy.Remove(element);
            else container?.Remove(element);
        }

        public void RemoveAt(int index)
        {
            var container = contentContainer;
            if (container == this) hierarchy.RemoveAt(index);
            else container?.RemoveAt(index);
        }

        public void Clear()
        {
            var container = contentContainer;
            if (container == this) hierarchy.Clear();
            else container?.Clear();
        }

        public int childCount => contentContainer == this ? _children.Count : contentContainer?.childCount ?? 0;
        public VisualElement this[int key] => contentContainer == this ? _children[key] : contentContainer[key];
        public VisualElement ElementAt(int index) => this[index];
        public int IndexOf(VisualElement element) => contentContainer == this ? _children.IndexOf(element) : contentContainer?.IndexOf(element) ?? -1;
        public IEnumerable<VisualElement> Children() => contentContainer == this ? _children.ToArray() : contentContainer?.Children() ?? Array.Empty<VisualElement>();

        /// <summary>True when the element is this element or one of its descendants.</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e._parent)
            {
                if (e == this) return true;
            }
            return false;
        }

        public void RemoveFromHierarchy() => _parent?.hierarchy.Remove(this);

        public void BringToFront()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        /// <summary>
        /// Sets the panel of this element and its subtree. Leaving a panel sends DetachFromPanelEvent
        /// while the panel is still set; joining one sends AttachToPanelEvent once it is set.
        /// </summary>
        internal void SetPanel(IPanel newPanel)
        {
            var subtree = new List<VisualElement>();
            CollectSubtree(this, subtree);
            var oldPanel = _panel;
            if (oldPanel != null)
            {
                foreach (var e in subtree)
                {
                    using var evt = DetachFromPanelEvent.GetPooled();
                    evt.target = e;
                    EventDispatch.Dispatch(evt, e);
                }
                if (oldPanel is Panel p && p.focusedElement != null && subtree.Contains(p.focusedElement))
                {
                    p.SwitchFocus(null);
                }
            }
            foreach (var e in subtree) e._panel = newPanel;
            if (newPanel == null) return;
            foreach (var e in subtree)
            {
                using var evt = AttachToPanelEvent.GetPooled();
                evt.target = e;
                EventDispatch.Dispatch(evt, e);
            }
            foreach (var e in subtree) UIRuntime.OnAttached(e);
        }

        private static void CollectSubtree(VisualElement root, List<VisualElement> into)
        {
            into.Add(root);
            foreach (var child in root._children) CollectSubtree(child, into);
        }

        // ----- class list -----

        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || _classes.Contains(className)) return;
            _classes.Add(className);
            UIRuntime.OnClassesChanged(this);
        }

        public void RemoveFromClassList(string className)
        {
            if (_classes.Remove(className)) UIRuntime.OnClassesChanged(this);
        }

        public void ClearClassList()
        {
            if (_classes.Count == 0) return;
            _classes.Clear();
            UIRuntime.OnClassesChanged(this);
        }

        public bool ClassListContains(string cls) => _classes.Contains(cls);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));

        // ----- events, repaint -----

        public override void SendEvent(EventBase e) => EventDispatch.Dispatch(e, this);

        /// <summary>Asks for generateVisualContent to run again (once, in the next frame).</summary>
        public void MarkDirtyRepaint() => UIRuntime.MarkDirtyRepaint(this);

        internal void OnInlineStyleChanged(string property) => UIRuntime.OnInlineStyleChanged(this, property);

        public void AddManipulator(IManipulator manipulator)
        {
            if (manipulator != null) manipulator.target = this;
        }

        /// <summary>Binds a property of this element to a value source, which sets it from then on.</summary>
        public void SetBinding(BindingId bindingId, Binding binding) => binding?.OnActivated(this, bindingId);

        [Serializable]
        public class UxmlSerializedData : global::UnityEngine.UIElements.UxmlSerializedData
        {
            public override object CreateInstance() => new VisualElement();
        }
    }

    /// <summary>Finding elements by name, class and type (`element.Q&lt;T&gt;(name, className)`).</summary>
    public static class UQueryExtensions
    {
        /// <summary>The first match in pre-order over the element itself and its descendants.</summary>
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return Find<T>(e, name, className);
        }

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => Q<VisualElement>(e, name, className);

        private static T Find<T>(VisualElement e, string name, string className) where T : VisualElement
        {
            if (e is T match && (name == null || e.name == name) && (className == null || e.ClassListContains(className))) return match;
            var hierarchy = e.hierarchy;
            for (var i = 0; i < hierarchy.childCount; i++)
            {
                var found = Find<T>(hierarchy[i], name, className);
                if (found != null) return found;
            }
            return null;
        }
    }
}
