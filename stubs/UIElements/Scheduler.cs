// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the panel update that the frame loop
// drives. Each frame it runs the due scheduled items (`schedule.Execute(...)`) of elements in a
// panel, ends transitions, sends the first GeometryChangedEvent of newly attached elements and
// calls generateVisualContent of elements marked for repaint (their painters draw nothing).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduledItem
    {
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    internal readonly struct VisualElementScheduler : IVisualElementScheduler
    {
        private readonly VisualElement _element;

        public VisualElementScheduler(VisualElement element) => _element = element;

        public IVisualElementScheduledItem Execute(Action updateEvent) => new ScheduledItem(_element, _ => updateEvent());
    }

    /// <summary>
    /// A scheduled action (given the time in ms). It runs only while its element is in a panel; time
    /// spent outside a panel does not count towards the delay. Without Every it runs once.
    /// </summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly Action<long> _action;
        private readonly VisualElement _element;
        private long _startMs;
        private long _delayMs;
        private long _intervalMs = -1;
        private long _lastRunMs = -1;
        private long _durationMs = -1;

        public ScheduledItem(VisualElement element, Action<long> action)
        {
            _element = element;
            _action = action;
            Resume();
        }

        public bool isActive { get; private set; }
        internal bool Queued;

        public void Resume()
        {
            _startMs = UIRuntime.NowMs;
            _lastRunMs = -1;
            if (isActive) return;
            isActive = true;
            UIRuntime.Schedule(this);
        }

        public void Pause() => isActive = false;

        public void ExecuteLater(long delayMs)
        {
            _delayMs = delayMs;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            _delayMs = delayMs;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            _intervalMs = Math.Max(0, intervalMs);
            return this;
        }

        public IVisualElementScheduledItem ForDuration(long durationMs)
        {
            _durationMs = durationMs;
            return this;
        }

        /// <summary>Runs the item when it is due.</summary>
        internal void Tick(long now)
        {
            if (!isActive) return;
            if (_element.panel == null)
            {
                _startMs = now;
                _lastRunMs = -1;
                return;
            }
            if (now < _startMs + _delayMs) return;
            if (_durationMs >= 0 && now > _startMs + _delayMs + _durationMs)
            {
                isActive = false;
                return;
            }
            if (_lastRunMs >= 0 && now - _lastRunMs < _intervalMs) return;

            _lastRunMs = now;
            // A single run is over before it runs; the action may schedule it again (ExecuteLater, Resume).
            if (_intervalMs < 0) isActive = false;
            _action(now);
        }
    }

    /// <summary>The per-frame work of the panels, hooked on the engine's frame loop at first use.</summary>
    internal static class UIRuntime
    {
        private static readonly List<ScheduledItem> Items = new List<ScheduledItem>();
        private static readonly HashSet<VisualElement> Repaint = new HashSet<VisualElement>();
        private static readonly List<VisualElement> NewlyAttached = new List<VisualElement>();
        private static readonly List<(VisualElement element, long dueMs)> Transitions = new List<(VisualElement, long)>();
        private static bool _hooked;

        public static long NowMs => (long)(Time.unscaledTime * 1000.0);

        private static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            EngineLoop.AddPerFrame(() =>
            {
                Frame();
                return true;
            });
        }

        public static void Schedule(ScheduledItem item)
        {
            Hook();
            if (item.Queued) return;
            item.Queued = true;
            Items.Add(item);
        }

        public static void MarkDirtyRepaint(VisualElement element)
        {
            if (element.generateVisualContent == null) return;
            Hook();
            Repaint.Add(element);
        }

        public static void OnAttached(VisualElement element)
        {
            Hook();
            NewlyAttached.Add(element);
            MarkDirtyRepaint(element);
        }

        /// <summary>
        /// Style sheets are not read, so a class change is a style change whose transition, if the
        /// sheets gave it one, has ended by the next frame.
        /// </summary>
        public static void OnClassesChanged(VisualElement element)
        {
            if (element.panel == null) return;
            AddTransition(element, NowMs);
        }

        /// <summary>An inline value covered by the element's inline transition ends after its delay and duration.</summary>
        public static void OnInlineStyleChanged(VisualElement element, string property)
        {
            if (element.panel == null || property.StartsWith("transition")) return;
            var style = element.style;
            var names = style.transitionProperty.value;
            if (names == null) return;
            var index = names.FindIndex(n => n.ToString() == property || n.ToString() == "all");
            if (index < 0) return;
            var durations = style.transitionDuration.value;
            var delays = style.transitionDelay.value;
            var duration = durations == null || durations.Count == 0 ? 0f : durations[Math.Min(index, durations.Count - 1)].Seconds;
            var delay = delays == null || delays.Count == 0 ? 0f : delays[Math.Min(index, delays.Count - 1)].Seconds;
            if (duration <= 0f) return;
            AddTransition(element, NowMs + (long)((duration + delay) * 1000f));
        }

        private static void AddTransition(VisualElement element, long dueMs)
        {
            Hook();
            var i = Transitions.FindIndex(t => t.element == element);
            if (i >= 0) Transitions[i] = (element, Math.Max(Transitions[i].dueMs, dueMs));
            else Transitions.Add((element, dueMs));
        }

        private static void Frame()
        {
            var now = NowMs;

            foreach (var item in Items.ToArray())
            {
                try { item.Tick(now); }
                catch (Exception e) { Debug.LogException(e); }
                if (item.isActive) continue;
                item.Queued = false;
                Items.Remove(item);
            }

            if (Transitions.Count > 0)
            {
                var due = Transitions.FindAll(t => t.dueMs <= now);
                Transitions.RemoveAll(t => t.dueMs <= now);
                foreach (var (element, _) in due)
                {
                    if (element.panel == null) continue;
                    Send(TransitionEndEvent.GetPooled(), element);
                }
            }

            if (NewlyAttached.Count > 0)
            {
                var attached = NewlyAttached.ToArray();
                NewlyAttached.Clear();
                foreach (var element in attached)
                {
                    if (element.panel == null) continue;
                    Send(GeometryChangedEvent.GetPooled(element.layout), element);
                }
            }

            if (Repaint.Count > 0)
            {
                // Elements not displayed now wait until they are; elements out of a panel are dropped
                // (attaching again marks them).
                var dirty = new List<VisualElement>(Repaint);
                Repaint.Clear();
                foreach (var element in dirty)
                {
                    if (element.panel == null || element.generateVisualContent == null) continue;
                    if (!IsDisplayed(element))
                    {
                        Repaint.Add(element);
                        continue;
                    }
                    try { element.generateVisualContent(new MeshGenerationContext()); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        private static void Send(EventBase evt, VisualElement target)
        {
            try { target.SendEvent(evt); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static bool IsDisplayed(VisualElement element)
        {
            for (var e = element; e != null; e = e.parent)
            {
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            }
            return true;
        }
    }
}
