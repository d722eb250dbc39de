// Stand-in for the UniTask package (Cysharp.Threading.Tasks): UniTask's static factories. Frame and
// time waits run on the engine's frame loop (EngineLoop.AddPerFrame) and resume through the awaiting
// code's SynchronizationContext; all of them honour cancellation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public readonly partial struct UniTask
    {
        public static UniTask CompletedTask => default;

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(Task.FromResult(value));

        /// <summary>Completes on a later frame.</summary>
        public static UniTask NextFrame(CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            var start = Time.frameCount;
            return new UniTask(FrameLoopWait.Poll<object>(_ => Time.frameCount == start, cancellationToken, cancelImmediately));
        }

        /// <summary>Gives way to the frame loop: completes on a later frame.</summary>
        public static UniTask Yield(PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            NextFrame(cancellationToken);

        public static UniTask DelayFrame(int delayFrameCount, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default)
        {
            var end = Time.frameCount + delayFrameCount;
            return new UniTask(FrameLoopWait.Poll<object>(_ => Time.frameCount < end, cancellationToken, false));
        }

        /// <summary>Completes once game time (unscaled time when ignoreTimeScale) has advanced by the delay.</summary>
        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false,
            PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale, delayTiming, cancellationToken);

        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false,
            PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            Func<double> clock = ignoreTimeScale ? () => Time.unscaledTime : () => Time.time;
            var start = clock();
            var seconds = delayTimeSpan.TotalSeconds;
            return new UniTask(FrameLoopWait.Poll<object>(_ => clock() - start < seconds, cancellationToken, false));
        }

        /// <summary>Completes when the predicate returns true; it is checked now and then once per frame.</summary>
        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default)
        {
            if (!cancellationToken.IsCancellationRequested && predicate()) return CompletedTask;
            return new UniTask(FrameLoopWait.Poll<object>(_ => !predicate(), cancellationToken, false));
        }

        /// <summary>Continues on the main thread: at once when already there, else in the next frame.</summary>
        public static SwitchToMainThreadAwaitable SwitchToMainThread() => default;

        /// <summary>Runs the function on the thread pool; awaiting the result returns to the awaiting context.</summary>
        public static UniTask<T> RunOnThreadPool<T>(Func<UniTask<T>> function) =>
            new UniTask<T>(Task.Run(() => function().AsTask()));

        public static UniTask WhenAll(params UniTask[] tasks) => WhenAll((IEnumerable<UniTask>)tasks);

        public static UniTask WhenAll(IEnumerable<UniTask> tasks) =>
            new UniTask(Task.WhenAll(tasks.Select(t => t.AsTask())));

        public static UniTask<T[]> WhenAll<T>(params UniTask<T>[] tasks) => WhenAll((IEnumerable<UniTask<T>>)tasks);

        public static UniTask<T[]> WhenAll<T>(IEnumerable<UniTask<T>> tasks) =>
            new UniTask<T[]>(Task.WhenAll(tasks.Select(t => t.AsTask())));

        public static UniTask<(T1, T2)> WhenAll<T1, T2>(UniTask<T1> task1, UniTask<T2> task2) =>
            new UniTask<(T1, T2)>(WhenAllCore(task1.AsTask(), task2.AsTask()));

        private static async Task<(T1, T2)> WhenAllCore<T1, T2>(Task<T1> task1, Task<T2> task2)
        {
            await Task.WhenAll(task1, task2).ConfigureAwait(false);
            return (task1.Result, task2.Result);
        }

        /// <summary>Completes with the first of the two to finish; the other's result is left default.</summary>
        public static UniTask<(int winArgumentIndex, T1 result1, T2 result2)> WhenAny<T1, T2>(UniTask<T1> task1,
            UniTask<T2> task2) =>
            new UniTask<(int winArgumentIndex, T1 result1, T2 result2)>(WhenAnyCore(task1.AsTask(), task2.AsTask()));

        private static async Task<(int winArgumentIndex, T1 result1, T2 result2)> WhenAnyCore<T1, T2>(Task<T1> task1,
            Task<T2> task2)
        {
            var winner = await Task.WhenAny(task1, task2).ConfigureAwait(false);
            if (winner == task1) return (0, await task1.ConfigureAwait(false), default);
            return (1, default, await task2.ConfigureAwait(false));
        }
    }

    public readonly struct SwitchToMainThreadAwaitable
    {
        public Awaiter GetAwaiter() => default;

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            public bool IsCompleted => EngineLoop.IsMainThread;

            public void GetResult()
            {
            }

            public void OnCompleted(Action continuation) => EngineLoop.MainContext.Post(_ => continuation(), null);

            public void UnsafeOnCompleted(Action continuation) => EngineLoop.MainContext.Post(_ => continuation(), null);
        }
    }

    /// <summary>Waits driven by the frame loop: a step runs every frame until the wait ends.</summary>
    internal static class FrameLoopWait
    {
        /// <summary>
        /// Runs <paramref name="keepWaiting"/> each frame until it returns false (it may set the result
        /// itself; else the wait ends with default). Cancellation is seen in the next frame, or at once
        /// with <paramref name="cancelImmediately"/>; <paramref name="onCancel"/> runs then.
        /// </summary>
        internal static Task<T> Poll<T>(Func<TaskCompletionSource<T>, bool> keepWaiting,
            CancellationToken cancellationToken, bool cancelImmediately, Action onCancel = null)
        {
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (cancellationToken.IsCancellationRequested)
            {
                onCancel?.Invoke();
                completion.TrySetCanceled(cancellationToken);
                return completion.Task;
            }

            var registration = cancelImmediately
                ? cancellationToken.Register(() =>
                {
                    if (completion.Task.IsCompleted) return;
                    onCancel?.Invoke();
                    completion.TrySetCanceled(cancellationToken);
                })
                : default;
            EngineLoop.AddPerFrame(() =>
            {
                if (!completion.Task.IsCompleted)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        onCancel?.Invoke();
                        completion.TrySetCanceled(cancellationToken);
                    }
                    else
                    {
                        try
                        {
                            if (keepWaiting(completion)) return true;
                            completion.TrySetResult(default);
                        }
                        catch (Exception e)
                        {
                            completion.TrySetException(e);
                        }
                    }
                }

                registration.Dispose();
                return false;
            });
            return completion.Task;
        }
    }
}
