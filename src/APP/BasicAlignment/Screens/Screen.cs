/*
 * Base class for alignment screens, entered and left by ScreenManager through Enter and Exit.
 * Enter increments a lifecycle version, runs the subclass EnterState, then starts periodic
 * background tasks; Exit increments the version, stops tasks and then calls ExitState. Tasks are
 * registered once per instance, by default a battery poll and a connection-quality poll, and each
 * visit runs them in a PeriodicRun whose cancellation is linked to the object's destroy token. The
 * version lets async work that finishes late see that the screen was left or re-entered, and a
 * counter keeps tasks paused until every SuspendPeriodicTasks scope is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Debug = UnityEngine.Debug;
using Libraries;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens
{
    public abstract class Screen : MonoBehaviour
    {
        [Header("Context")]
        [SerializeField] protected ScreenManager _ctx;

        [Header("Step")]
        [SerializeField] private AlignmentSteps _step;
        
        public Action<bool> IsEntered;

        public ScreenManager AlignmentCtx => _ctx;

        public abstract void ExitState();

        /// <summary>
        /// Subclasses assign this before calling base.EnterState; left empty, an empty sidebar is
        /// pushed.
        /// </summary>
        protected ActionButton[] _sidebarButtons = Array.Empty<ActionButton>();

        private const double BATTERY_REFRESH_INTERVAL_SECONDS = 30;
        private const double CONNECTION_QUALITY_REFRESH_INTERVAL_SECONDS = 15;

        private readonly List<PeriodicTask> _periodicTasks = new();
        /// <summary>
        /// _periodicRun is the run in progress and is cleared on stop; _lastPeriodicRun keeps the
        /// most recent run so a restart can wait for its tasks to finish.
        /// </summary>
        private PeriodicRun _periodicRun;
        private PeriodicRun _lastPeriodicRun;
        private bool _periodicTasksRegistered;
        private bool _isEntered;
        /// <summary>
        /// Incremented on each Enter and Exit; async continuations compare a captured copy against
        /// it to detect a newer visit.
        /// </summary>
        private int _lifecycleVersion;
        private int _periodicTasksSuspensionCount;

        private readonly struct PeriodicTask
        {
            public PeriodicTask(
                Func<CancellationToken, UniTask> operation,
                TimeSpan interval,
                bool runImmediately)
            {
                Operation = operation;
                Interval = interval;
                RunImmediately = runImmediately;
            }

            public Func<CancellationToken, UniTask> Operation { get; }
            public TimeSpan Interval { get; }
            public bool RunImmediately { get; }
        }

        /// <summary>
        /// Shares one cancellation source among all tasks of a visit and completes once each of
        /// them has reported in.
        /// </summary>
        private sealed class PeriodicRun
        {
            private readonly CancellationTokenSource _cancellation;
            private readonly UniTaskCompletionSource _completion = new();
            private int _remainingTasks;

            public PeriodicRun(int tasksCount, CancellationToken destroyCancellationToken)
            {
                _remainingTasks = tasksCount;
                _cancellation = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            }

            public CancellationToken CancellationToken => _cancellation.Token;
            public UniTask Completion => _completion.Task;

            public void Cancel()
            {
                _cancellation.Cancel();
            }

            public void CompleteTask()
            {
                // With 2 tasks the first call leaves 1 and the second reaches 0 and completes; a
                // run is never created with 0 tasks, since it would then never complete.
                if (Interlocked.Decrement(ref _remainingTasks) == 0)
                    _completion.TrySetResult();
            }

            public async UniTask DisposeWhenCompleted()
            {
                // The token source is disposed only after every task has finished, so no running
                // task sees a disposed source.
                await Completion;
                _cancellation.Dispose();
            }
        }

        private sealed class PeriodicTasksSuspension : IDisposable
        {
            private Screen _screen;
            private readonly int _lifecycleVersion;

            public PeriodicTasksSuspension(Screen screen, int lifecycleVersion)
            {
                _screen = screen;
                _lifecycleVersion = lifecycleVersion;
            }

            public void Dispose()
            {
                // Exchange makes Dispose act once; a second Dispose finds null and does nothing.
                Interlocked.Exchange(ref _screen, null)?.ResumePeriodicTasks(_lifecycleVersion);
            }
        }
        
        internal async UniTask Enter()
        {
            // If Exit runs while EnterState is awaited, the version moves past this captured value
            // and the periodic tasks are not started.
            var lifecycleVersion = ++_lifecycleVersion;
            _isEntered = true;
            _periodicTasksSuspensionCount = 0;
            await EnterState();
            if (lifecycleVersion != _lifecycleVersion) return;
            await StartPeriodicTasks(lifecycleVersion);
        }

        internal void Exit()
        {
            _isEntered = false;
            _lifecycleVersion++;
            // Tasks are stopped before ExitState, so they no longer run while the subclass tears
            // down.
            _periodicTasksSuspensionCount = 0;
            StopPeriodicTasks();
            ExitState();
        }

        public virtual async UniTask EnterState()
        {
            // A pinned sidebar wins over the screen's own buttons.
            if (!AlignmentCtx.IsSidebarPinned)
                AlignmentCtx.SideBarChanged.Invoke(_sidebarButtons);
            AlignmentCtx.CurrentStepNotifier.Invoke(_step);
            await UniTask.NextFrame();
        }

        public virtual void UpdateState()
        {

        }

        /// <summary>
        /// Registers background tasks for the current screen.
        /// Tasks are stopped automatically when leaving the screen.
        /// Tasks with runImmediately == true run their first iteration immediately and then continue with the UI-loop timer.
        /// Tasks with runImmediately == false wait for the first interval before their first iteration.
        /// </summary>
        protected virtual void RegisterPeriodicTasks()
        {

        }

        /// <summary>
        /// Registers a background task for the current screen.
        /// The task is stopped automatically when leaving the screen.
        /// </summary>
        /// <param name="operation">Task body. It receives a cancellation token for the current screen visit.</param>
        /// <param name="interval">Timer interval between successful task starts.</param>
        /// <param name="runImmediately">
        /// If true, the first iteration runs immediately.
        /// If false, the first iteration waits for the first interval.
        /// </param>
        protected void AddPeriodicTask(
            Func<CancellationToken, UniTask> operation,
            TimeSpan interval,
            bool runImmediately = true)
        {
            if (operation is null)
                throw new ArgumentNullException(nameof(operation));

            if (interval < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(interval));

            _periodicTasks.Add(new PeriodicTask(operation, interval, runImmediately));
        }

        /// <summary>
        /// Stops periodic tasks until the returned scope is disposed.
        /// Nested suspensions are balanced; restart resumes only after the last one is disposed.
        /// </summary>
        protected IDisposable SuspendPeriodicTasks()
        {
            // The captured version ties the scope to this visit, so disposing it after a later
            // Enter or Exit has no effect.
            var lifecycleVersion = _lifecycleVersion;
            _periodicTasksSuspensionCount++;
            if (_periodicTasksSuspensionCount == 1)
                StopPeriodicTasks();

            return new PeriodicTasksSuspension(this, lifecycleVersion);
        }

        private async UniTask StartPeriodicTasks(int lifecycleVersion)
        {
            RegisterPeriodicTasksOnce();

            // Waits for the previous run's tasks to finish so two runs never overlap; awaiting a
            // run that already completed returns at once.
            var previousPeriodicRun = StopPeriodicTasks() ?? _lastPeriodicRun;
            if (previousPeriodicRun is not null)
                await previousPeriodicRun.Completion;

            // Leaving and re-entering the screen while the previous run was still stopping should not
            // restart tasks that already ran during the current visit.
            if (!_isEntered || lifecycleVersion != _lifecycleVersion || _periodicTasksSuspensionCount > 0)
                return;

            if (_periodicTasks.Count == 0)
                return;

            // The run's token is also cancelled when this object is destroyed.
            var periodicRun = new PeriodicRun(_periodicTasks.Count, this.GetCancellationTokenOnDestroy());

            _periodicRun = periodicRun;
            _lastPeriodicRun = periodicRun;
            foreach (var task in _periodicTasks)
                RunPeriodicTask(task, periodicRun).Forget();
        }

        private PeriodicRun StopPeriodicTasks()
        {
            var periodicRun = _periodicRun;
            _periodicRun = null;

            if (periodicRun is null)
                return null;

            periodicRun.Cancel();
            periodicRun.DisposeWhenCompleted().Forget();
            return periodicRun;
        }

        private void ResumePeriodicTasks(int lifecycleVersion)
        {
            // Ignored for a stale visit or when the count is already zero, as Enter and Exit reset
            // it.
            if (lifecycleVersion != _lifecycleVersion || _periodicTasksSuspensionCount == 0)
                return;

            _periodicTasksSuspensionCount--;
            if (_periodicTasksSuspensionCount == 0 && _isEntered)
                StartPeriodicTasks(lifecycleVersion).Forget();
        }

        private static async UniTask RunPeriodicTask(
            PeriodicTask task,
            PeriodicRun run)
        {
            try
            {
                await PeriodicRunner.Run(
                    task.Interval,
                    task.Operation,
                    run.CancellationToken,
                    task.RunImmediately);
            }
            finally
            {
                // In finally so a task that throws or is cancelled still counts down and
                // Completion can resolve.
                run.CompleteTask();
            }
        }

        private void RegisterPeriodicTasksOnce()
        {
            // Tasks accumulate in _periodicTasks, so registering again on every visit would
            // duplicate them.
            if (_periodicTasksRegistered)
                return;

            if (UseDefaultDevicePolling)
            {
                AddPeriodicTask(
                    RefreshConnectedUnitsBattery,
                    TimeSpan.FromSeconds(BATTERY_REFRESH_INTERVAL_SECONDS),
                    false);

                AddPeriodicTask(
                    RefreshConnectedUnitsConnectionQuality,
                    TimeSpan.FromSeconds(CONNECTION_QUALITY_REFRESH_INTERVAL_SECONDS),
                    false);
            }

            // Subclass tasks are added after the default device polls.
            RegisterPeriodicTasks();

            _periodicTasksRegistered = true;
        }

        /// <summary>
        /// Subclasses return false to drop the battery and connection-quality polls.
        /// </summary>
        protected virtual bool UseDefaultDevicePolling => true;
        
        private static async UniTask RefreshConnectedUnitsBattery(CancellationToken cancellationToken)
        {
            var devices = Models.Devices.Instance;
            // VLM and VLS are refreshed in parallel; a device that is not connected is skipped.
            await UniTask.WhenAll(new[]
            {
                RefreshIfConnected(devices.VLM),
                RefreshIfConnected(devices.VLS)
            });
        
            async UniTask RefreshIfConnected(Models.Device device)
            {
                if (!device.IsConnected)
                    return;

                await API.DeviceService.DeviceOperations.RefreshBattery(device, cancellationToken);
            }
        }

        private static async UniTask RefreshConnectedUnitsConnectionQuality(CancellationToken cancellationToken)
        {
            var devices = Models.Devices.Instance;
            await UniTask.WhenAll(new[]
            {
                RefreshIfConnected(devices.VLM),
                RefreshIfConnected(devices.VLS)
            });

            async UniTask RefreshIfConnected(Models.Device device)
            {
                if (!device.IsConnected)
                    return;

                await API.DeviceService.DeviceOperations.RefreshConnectionQuality(device, cancellationToken);
            }
        }

        public void SwitchScreen() => AlignmentCtx.SwitchState(this).Forget();
    }
}
