// Stand-in for the UniMob package (namespace UniMob): atoms, reactions and the attributes.
// There is no weaving here: [Atom]/[Computed] properties stay plain properties, so reactions
// cannot see reads of them. Instead live reactions are re-checked after every frame (see
// UniMob.Core.ReactionLoop): a data/effect reaction runs its effect when the data's value changed
// (EqualityComparer<T>.Default) or an explicit atom it read was changed; a one-argument reaction
// runs at creation and again after a frame that had activity (input or continuations) or in
// which an explicit atom it read was changed. Explicit atoms (Atom.Value) record their reads.
using System;
using System.Collections.Generic;
using UniMob.Core;
using UnityEngine;

namespace UniMob
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public sealed class AtomAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ComputedAttribute : Attribute
    {
    }

    /// <summary>Marks an observed value property (Models.Devices uses it next to [Atom]).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ValueAttribute : Attribute
    {
    }

    /// <summary>Marks a model property that the model's save reaction reads (plain marker here).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class UniformAttribute : Attribute
    {
    }

    public static class Atom
    {
        public static MutableAtom<T> Value<T>(T value) => new MutableAtom<T>(value);

        /// <summary>Runs reaction now and again whenever the frame loop finds it may be stale.</summary>
        public static Reaction Reaction(Lifetime lifetime, Action reaction)
        {
            var result = new Reaction(null);
            result.Start(lifetime, activity =>
            {
                if (activity != false || result.ReadsChanged())
                {
                    result.Track(() => { reaction(); return true; }, out _);
                }
            });
            return result;
        }

        /// <summary>Runs effect with data's value whenever that value changes.</summary>
        public static Reaction Reaction<T>(
            Lifetime lifetime,
            Func<T> data,
            Action<T> effect,
            Action<Exception> exceptionHandler = null,
            bool fireImmediately = false)
        {
            var comparer = EqualityComparer<T>.Default;
            var last = default(T);
            var result = new Reaction(exceptionHandler);
            result.Start(lifetime, activity =>
            {
                var first = activity == null;
                var invalidated = !first && result.ReadsChanged();
                if (!result.Track(data, out var value)) return;
                var changed = invalidated || !comparer.Equals(last, value);
                last = value;
                if (first ? fireImmediately : changed)
                {
                    result.Run(() => effect(value));
                }
            });
            return result;
        }
    }

    internal interface IAtom
    {
        int Version { get; }
    }

    internal static class AtomReads
    {
        /// <summary>The explicit atoms read by the reaction body being evaluated on this thread.</summary>
        [ThreadStatic] internal static List<(IAtom atom, int version)> Current;
    }

    public sealed class MutableAtom<T> : IAtom
    {
        private readonly T _value;
        private int _version;

        internal MutableAtom(T value)
        {
            _value = value;
        }

        public T Value
        {
            get
            {
                AtomReads.Current?.Add((this, _version));
                return _value;
            }
        }

        /// <summary>Tells readers the value changed in place.</summary>
        public void Invalidate()
        {
            System.Threading.Interlocked.Increment(ref _version);
        }

        int IAtom.Version => _version;
    }

    public sealed class Reaction
    {
        private readonly Action<Exception> _exceptionHandler;
        private List<(IAtom atom, int version)> _reads = new List<(IAtom atom, int version)>();
        /// <summary>Called with null at creation, then with the frame's activity after each frame.</summary>
        private Action<bool?> _check;

        internal Reaction(Action<Exception> exceptionHandler)
        {
            _exceptionHandler = exceptionHandler;
        }

        internal bool IsActive { get; private set; }

        public void Deactivate()
        {
            IsActive = false;
            ReactionLoop.Remove(this);
        }

        internal void Start(Lifetime lifetime, Action<bool?> check)
        {
            if (lifetime.IsDisposed) return;
            _check = check;
            IsActive = true;
            if (EngineLoop.IsMainThread) Begin(lifetime);
            else EngineLoop.Post(() => Begin(lifetime));
        }

        private void Begin(Lifetime lifetime)
        {
            if (!IsActive) return;
            lifetime.Register(Deactivate);
            if (!IsActive) return;
            ReactionLoop.Add(this);
            Check(null);
        }

        internal void Check(bool? activity)
        {
            if (!IsActive) return;
            try { _check(activity); }
            catch (Exception e) { Report(e); }
        }

        internal bool ReadsChanged()
        {
            foreach (var (atom, version) in _reads)
            {
                if (atom.Version != version) return true;
            }
            return false;
        }

        /// <summary>Evaluates body while recording the explicit atoms it reads.</summary>
        internal bool Track<T>(Func<T> body, out T value)
        {
            var outer = AtomReads.Current;
            var reads = new List<(IAtom atom, int version)>();
            AtomReads.Current = reads;
            try
            {
                value = body();
                return true;
            }
            catch (Exception e)
            {
                value = default;
                Report(e);
                return false;
            }
            finally
            {
                AtomReads.Current = outer;
                _reads = reads;
            }
        }

        internal void Run(Action effect)
        {
            var outer = AtomReads.Current;
            AtomReads.Current = null;
            try { effect(); }
            catch (Exception e) { Report(e); }
            finally { AtomReads.Current = outer; }
        }

        private void Report(Exception e)
        {
            if (_exceptionHandler == null)
            {
                Debug.LogException(e);
                return;
            }
            try { _exceptionHandler(e); }
            catch (Exception inner) { Debug.LogException(inner); }
        }
    }
}
