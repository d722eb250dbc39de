// Stand-in for the PrimeTween package (Tween, Sequence, Ease, CycleMode, PrimeTweenConfig), written
// from the project's calls. Nothing is drawn, so a tween does not animate: it sets its end value at
// once and finishes on the next frame of UnityEngine.EngineLoop, when its OnComplete callbacks run;
// until then isAlive is true and Stop() cancels the callbacks. A sequence finishes its tweens,
// chained callbacks and then its own OnComplete on the next frame; an endless one (cycles -1) stays
// alive until stopped. Awaiting a tween waits until it ends. Ease only names the curve (the end
// value does not depend on it).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;

namespace PrimeTween
{
    public enum Ease
    {
        Default,
        InSine,
        InOutSine,
        OutCubic,
        InBack,
        InOutBack
    }

    public enum CycleMode
    {
        Restart,
        Yoyo
    }

    public static class PrimeTweenConfig
    {
        /// <summary>
        /// Neither flag is read anywhere in this stub, which logs no warnings; in PrimeTween these
        /// switch those warnings on or off.
        /// </summary>
        public static bool warnEndValueEqualsCurrent { get; set; } = true;
        public static bool warnTweenOnDisabledTarget { get; set; } = true;
    }

    /// <summary>One running tween or sequence; a sequence finishes its children in order.</summary>
    internal sealed class TweenCore
    {
        private readonly List<TweenCore> _children = new List<TweenCore>();
        private readonly List<Action> _onComplete = new List<Action>();
        private Action _chainCallback;
        private TweenCore _parent;
        private TaskCompletionSource<bool> _ended;

        public bool Alive { get; private set; } = true;

        public static TweenCore Start(bool endless)
        {
            var core = new TweenCore();
            var createdAt = Time.frameCount;
            EngineLoop.AddPerFrame(() =>
            {
                if (Time.frameCount == createdAt) return true;
                if (!core.Alive) return false;
                if (core._parent != null) return false;
                if (endless) return true;
                core.Finish();
                return false;
            });
            return core;
        }

        public static TweenCore Callback(Action callback) => new TweenCore { _chainCallback = callback };

        public void Add(TweenCore child)
        {
            if (child == null) return;
            child._parent = this;
            _children.Add(child);
        }

        public void OnComplete(Action callback) => _onComplete.Add(callback);

        /// <summary>Completes when the animation finishes or is stopped.</summary>
        public Task Ended => Alive ? (_ended ??= new TaskCompletionSource<bool>()).Task : Task.CompletedTask;

        public void Finish()
        {
            if (!Alive) return;
            Alive = false;
            foreach (var child in _children) child.Finish();
            _chainCallback?.Invoke();
            foreach (var callback in _onComplete) callback();
            _ended?.TrySetResult(true);
        }

        public void Stop()
        {
            if (!Alive) return;
            Alive = false;
            foreach (var child in _children) child.Stop();
            _ended?.TrySetResult(true);
        }
    }

    public struct Tween
    {
        internal readonly TweenCore Core;

        private Tween(TweenCore core) => Core = core;

        public bool isAlive => Core != null && Core.Alive;

        public void Stop() => Core?.Stop();

        public Tween OnComplete(Action onComplete)
        {
            Core?.OnComplete(onComplete);
            return this;
        }

        public Tween OnComplete<T>(T target, Action<T> onComplete) where T : class
        {
            return OnComplete(() => onComplete(target));
        }

        public Sequence Group(Tween tween) => Sequence.Create().Group(this).Group(tween);

        /// <summary>Awaiting a tween waits until it finishes or is stopped.</summary>
        public TaskAwaiter GetAwaiter() => (Core?.Ended ?? Task.CompletedTask).GetAwaiter();

        /// <summary>Sets the value a tween ends at; an even number of yoyo cycles ends where it started.</summary>
        private static Tween Run<T>(T start, T end, Action<T> set, int cycles = 1, CycleMode cycleMode = CycleMode.Restart)
        {
            set(cycleMode == CycleMode.Yoyo && cycles % 2 == 0 ? start : end);
            return new Tween(TweenCore.Start(cycles == -1));
        }

        public static Tween Custom(float startValue, float endValue, float duration, Action<float> onValueChange, Ease ease = Ease.Default)
            => Run(startValue, endValue, onValueChange);

        public static Tween Custom<T>(T target, float startValue, float endValue, float duration, Action<T, float> onValueChange, Ease ease = Ease.Default) where T : class
            => Run(startValue, endValue, value => onValueChange(target, value));

        public static Tween Color(SpriteRenderer target, Color endValue, float duration, Ease ease = Ease.Default)
            => Run(target.color, endValue, value => target.color = value);

        public static Tween Alpha(SpriteRenderer target, float endValue, float duration, Ease ease = Ease.Default)
            => Alpha(target, target.color.a, endValue, duration, ease);

        public static Tween Alpha(SpriteRenderer target, float startValue, float endValue, float duration, Ease ease = Ease.Default)
            => Run(startValue, endValue, value => target.color = WithAlpha(target.color, value));

        public static Tween Alpha(TMP_Text target, float endValue, float duration, Ease ease = Ease.Default)
            => Alpha(target, target.color.a, endValue, duration, ease);

        public static Tween Alpha(TMP_Text target, float startValue, float endValue, float duration, Ease ease = Ease.Default)
            => Run(startValue, endValue, value => target.color = WithAlpha(target.color, value));

        public static Tween MaterialAlpha(Material target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart)
            => Run(target.color.a, endValue, value => target.color = WithAlpha(target.color, value), cycles, cycleMode);

        public static Tween MaterialColor(Material target, Color endValue, float duration, Ease ease = Ease.Default)
            => Run(target.color, endValue, value => target.color = value);

        public static Tween Position(Transform target, Vector3 endValue, float duration, Ease ease = Ease.Default)
            => Run(target.position, endValue, value => target.position = value);

        public static Tween LocalPosition(Transform target, Vector3 endValue, float duration, Ease ease = Ease.Default)
            => Run(target.localPosition, endValue, value => target.localPosition = value);

        public static Tween LocalPositionX(Transform target, float endValue, float duration, Ease ease = Ease.Default)
            => Run(target.localPosition.x, endValue, value => target.localPosition = new Vector3(value, target.localPosition.y, target.localPosition.z));

        public static Tween LocalPositionY(Transform target, float endValue, float duration, Ease ease = Ease.Default)
            => Run(target.localPosition.y, endValue, value => target.localPosition = new Vector3(target.localPosition.x, value, target.localPosition.z));

        /// <summary>The end value is a rotation in Euler angles.</summary>
        public static Tween Rotation(Transform target, Vector3 endValue, float duration, Ease ease = Ease.Default)
            => Run(target.eulerAngles, endValue, value => target.eulerAngles = value);

        /// <summary>The end value is a local rotation in Euler angles.</summary>
        public static Tween LocalRotation(Transform target, Vector3 endValue, float duration, Ease ease = Ease.Default)
            => Run(target.localEulerAngles, endValue, value => target.localEulerAngles = value);

        public static Tween Scale(Transform target, Vector3 endValue, float duration, Ease ease = Ease.Default)
            => Scale(target, target.localScale, endValue, duration, ease);

        public static Tween Scale(Transform target, Vector3 startValue, Vector3 endValue, float duration, Ease ease = Ease.Default)
            => Run(startValue, endValue, value => target.localScale = value);

        public static Tween ScaleY(Transform target, float endValue, float duration, Ease ease = Ease.Default)
            => Run(target.localScale.y, endValue, value => target.localScale = new Vector3(target.localScale.x, value, target.localScale.z));

        private static Color WithAlpha(Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);
    }

    public struct Sequence
    {
        private readonly TweenCore _core;

        private Sequence(TweenCore core) => _core = core;

        public bool isAlive => _core != null && _core.Alive;

        /// <summary>cycles -1 repeats until stopped.</summary>
        public static Sequence Create(int cycles = 1) => new Sequence(TweenCore.Start(cycles == -1));

        public void Stop() => _core?.Stop();

        public Sequence Group(Tween tween)
        {
            _core?.Add(tween.Core);
            return this;
        }

        public Sequence Group(Sequence sequence)
        {
            _core?.Add(sequence._core);
            return this;
        }

        /// <summary>
        /// Chain adds the tween as Group does, so it finishes with the rest of the sequence on the
        /// next frame; in PrimeTween a chained tween starts only after the sequence's earlier items
        /// end.
        /// </summary>
        public Sequence Chain(Tween tween) => Group(tween);

        public Sequence Chain(Sequence sequence) => Group(sequence);

        /// <summary>
        /// The duration is ignored and nothing is added, so later items finish on the same frame;
        /// in PrimeTween ChainDelay inserts a wait of that length before the next chained item.
        /// </summary>
        public Sequence ChainDelay(float duration) => this;

        public Sequence ChainCallback(Action callback)
        {
            _core?.Add(TweenCore.Callback(callback));
            return this;
        }

        /// <summary>
        /// warnIfTargetDestroyed is ignored here, because this stub never logs warnings.
        /// </summary>
        public Sequence OnComplete(Action onComplete, bool warnIfTargetDestroyed = true)
        {
            _core?.OnComplete(onComplete);
            return this;
        }
    }
}
