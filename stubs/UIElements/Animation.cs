// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements.Experimental): value animations of an
// element (`element.experimental.animation.Start(...)`), stepped by the element's scheduler each
// frame from the start value to the end value over the duration.
using System;

namespace UnityEngine.UIElements.Experimental
{
    public interface IExperimentalFeatures
    {
        ITransitionAnimations animation { get; }
    }

    public interface ITransitionAnimations
    {
        ValueAnimation<float> Start(float from, float to, int durationMs, Action<VisualElement, float> onValueChanged);
    }

    internal sealed class ExperimentalFeatures : IExperimentalFeatures, ITransitionAnimations
    {
        private readonly VisualElement _element;

        public ExperimentalFeatures(VisualElement element) => _element = element;

        public ITransitionAnimations animation => this;

        public ValueAnimation<float> Start(float from, float to, int durationMs, Action<VisualElement, float> onValueChanged)
        {
            var animation = new ValueAnimation<float>(_element, from, to, durationMs, onValueChanged, (a, b, t) => a + (b - a) * t);
            animation.Start();
            return animation;
        }
    }

    public sealed class ValueAnimation<T>
    {
        private readonly VisualElement _element;
        private readonly T _from;
        private readonly T _to;
        private readonly int _durationMs;
        private readonly Action<VisualElement, T> _valueUpdated;
        private readonly Func<T, T, float, T> _interpolator;
        private Func<float, float> _easing = Easing.OutQuad;
        private Action _onCompleted;
        private IVisualElementScheduledItem _item;
        private long _startMs;

        internal ValueAnimation(VisualElement element, T from, T to, int durationMs, Action<VisualElement, T> valueUpdated, Func<T, T, float, T> interpolator)
        {
            _element = element;
            _from = from;
            _to = to;
            _durationMs = durationMs;
            _valueUpdated = valueUpdated;
            _interpolator = interpolator;
        }

        public bool isRunning { get; private set; }

        public ValueAnimation<T> Ease(Func<float, float> easing)
        {
            _easing = easing;
            return this;
        }

        public ValueAnimation<T> OnCompleted(Action callback)
        {
            _onCompleted = callback;
            return this;
        }

        public void Start()
        {
            if (isRunning) return;
            isRunning = true;
            _startMs = -1;
            _item ??= new ScheduledItem(_element, Step).Every(0);
            _item.Resume();
        }

        /// <summary>Stops where it is; the completion callback runs, as when the animation ends.</summary>
        public void Stop()
        {
            if (!isRunning) return;
            isRunning = false;
            _item.Pause();
            _onCompleted?.Invoke();
        }

        private void Step(long now)
        {
            if (!isRunning) return;
            if (_startMs < 0) _startMs = now;
            var t = _durationMs <= 0 ? 1f : Math.Clamp((now - _startMs) / (float)_durationMs, 0f, 1f);
            _valueUpdated?.Invoke(_element, t >= 1f ? _to : _interpolator(_from, _to, _easing(t)));
            if (t >= 1f) Stop();
        }
    }

    public static class Easing
    {
        public static float Linear(float t) => t;
        public static float OutQuad(float t) => t * (2f - t);
        public static float OutCubic(float t) => 1f - MathF.Pow(1f - t, 3f);
    }
}
