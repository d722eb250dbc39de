// Stand-in for Unity's player loop: one main thread that the host drives frame by frame.
// Continuations posted to MainContext run inside a frame; per-frame steps (UniTask waits, UI
// schedulers, behaviours' Update) run every frame until they say they are done.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => EngineLoop.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) d(state);
                else
                {
                    using var done = new ManualResetEventSlim();
                    EngineLoop.Post(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        private static readonly object _gate = new object();
        private static Queue<Action> _posted = new Queue<Action>();
        private static readonly List<Func<bool>> _perFrame = new List<Func<bool>>();
        private static readonly List<Func<bool>> _addedPerFrame = new List<Func<bool>>();
        private static Thread _mainThread;

        public static SynchronizationContext MainContext { get; } = new MainThreadContext();
        public static bool IsMainThread => _mainThread == null || Thread.CurrentThread == _mainThread;

        /// <summary>True when the last frame ran continuations or handled input (UniMob re-runs reactions then).</summary>
        public static bool FrameHadActivity { get; private set; }
        /// <summary>True when the last frame handled input from the host.</summary>
        public static bool FrameHadInput { get; private set; }
        public static event Action AfterFrame;
        /// <summary>Runs the behaviours' lifecycle (Start, Update, LateUpdate, pending destroys) in a frame.</summary>
        internal static event Action<float> BehaviourUpdate;

        /// <summary>Makes the calling thread the main thread and installs the main context on it.</summary>
        public static void Attach()
        {
            _mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(MainContext);
        }

        public static void Post(Action action)
        {
            lock (_gate) _posted.Enqueue(action);
        }

        public static void AddPerFrame(Func<bool> step)
        {
            lock (_gate) _addedPerFrame.Add(step);
        }

        /// <summary>Called by the host after it delivered input, so the next frame counts as active.</summary>
        public static void MarkInput() => _inputPending = true;
        private static bool _inputPending;

        public static void RunFrame(float deltaTime)
        {
            if (_mainThread == null || SynchronizationContext.Current != MainContext) Attach();
            Time.Advance(deltaTime);
            var activity = FrameHadInput = _inputPending;
            _inputPending = false;

            activity |= DrainPosted();
            BehaviourUpdate?.Invoke(deltaTime);

            lock (_gate)
            {
                _perFrame.AddRange(_addedPerFrame);
                _addedPerFrame.Clear();
            }
            for (var i = 0; i < _perFrame.Count; i++)
            {
                bool keep;
                try { keep = _perFrame[i](); }
                catch (Exception e) { Debug.LogException(e); keep = false; }
                if (!keep) _perFrame[i] = null;
            }
            _perFrame.RemoveAll(s => s == null);

            activity |= DrainPosted();
            FrameHadActivity = activity;
            AfterFrame?.Invoke();
            DrainPosted();
        }

        private static bool DrainPosted()
        {
            var ran = false;
            while (true)
            {
                Queue<Action> batch;
                lock (_gate)
                {
                    if (_posted.Count == 0) return ran;
                    batch = _posted;
                    _posted = new Queue<Action>();
                }
                while (batch.Count > 0)
                {
                    ran = true;
                    try { batch.Dequeue()(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
