// Stand-in for the UniMob package (namespace UniMob): lifetimes. A LifetimeController is a
// disposable scope; its Lifetime is the handle that reactions attach to, and disposing the
// controller stops them. A default Lifetime belongs to no controller and never ends.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UniMob
{
    public interface ILifetimeScope
    {
        Lifetime Lifetime { get; }
    }

    public readonly struct Lifetime
    {
        private readonly LifetimeController _controller;

        internal Lifetime(LifetimeController controller)
        {
            _controller = controller;
        }

        public bool IsDisposed => _controller != null && _controller.IsDisposed;

        /// <summary>Runs onDispose when the lifetime ends (at once if it already has).</summary>
        internal void Register(Action onDispose)
        {
            _controller?.Register(onDispose);
        }
    }

    public class LifetimeController : IDisposable
    {
        private readonly List<Action> _onDispose = new List<Action>();

        public Lifetime Lifetime => new Lifetime(this);

        internal bool IsDisposed { get; private set; }

        internal void Register(Action onDispose)
        {
            lock (_onDispose)
            {
                if (!IsDisposed)
                {
                    _onDispose.Add(onDispose);
                    return;
                }
            }
            onDispose();
        }

        public void Dispose()
        {
            Action[] actions;
            lock (_onDispose)
            {
                if (IsDisposed) return;
                IsDisposed = true;
                actions = _onDispose.ToArray();
                _onDispose.Clear();
            }
            for (var i = actions.Length - 1; i >= 0; i--)
            {
                try { actions[i](); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>A behaviour whose Lifetime ends when it is destroyed, also where an OnDestroy override skips the base.</summary>
    public class LifetimeMonoBehaviour : MonoBehaviour, ILifetimeScope
    {
        private readonly LifetimeController _lifetimeController = new LifetimeController();

        public Lifetime Lifetime => _lifetimeController.Lifetime;

        protected virtual void OnDestroy()
        {
            _lifetimeController.Dispose();
        }

        internal override void CancelDestroyToken()
        {
            base.CancelDestroyToken();
            _lifetimeController.Dispose();
        }
    }
}
