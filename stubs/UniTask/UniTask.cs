// Stand-in for the UniTask package (Cysharp.Threading.Tasks): the awaitable UniTask, UniTask<T> and
// UniTaskVoid types. Each is backed by a System.Threading.Tasks.Task; awaiting one captures the current
// SynchronizationContext like Task does, so code started on the main thread resumes there.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum UniTaskStatus
    {
        Pending,
        Succeeded,
        Faulted,
        Canceled
    }

    /// <summary>
    /// Only Update is defined in this stub, while UniTask's own PlayerLoopTiming lists many more
    /// points in Unity's player loop.
    /// </summary>
    public enum PlayerLoopTiming
    {
        Update
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        // Null means completed successfully (default(UniTask), CompletedTask).
        private readonly Task _task;

        public UniTask(Task task)
        {
            _task = task;
        }

        public UniTaskStatus Status => TaskInterop.StatusOf(_task);

        public Awaiter GetAwaiter() => new Awaiter(_task);

        public Task AsTask() => _task ?? Task.CompletedTask;

        /// <summary>Runs to the end without being awaited; failures other than cancellation are logged.</summary>
        public void Forget() => TaskInterop.Forget(_task);

        /// <summary>Completes with true when cancelled instead of throwing; other failures still throw.</summary>
        public UniTask<bool> SuppressCancellationThrow() => new UniTask<bool>(TaskInterop.SuppressCancellation(_task));

        /// <summary>Lets the task be awaited more than once; a Task already allows that, so it is returned as is.</summary>
        public UniTask Preserve() => this;

        public UniTask ContinueWith(Action continuation) => new UniTask(ContinueCore(_task, continuation));

        public UniTask ContinueWith(Func<UniTask> continuation) => new UniTask(ContinueCore(_task, continuation));

        private static async Task ContinueCore(Task task, Action continuation)
        {
            if (task != null) await task;
            continuation();
        }

        private static async Task ContinueCore(Task task, Func<UniTask> continuation)
        {
            if (task != null) await task;
            await continuation();
        }


        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Task _task;

            internal Awaiter(Task task)
            {
                _task = task;
            }

            public bool IsCompleted => _task == null || _task.IsCompleted;

            public void GetResult()
            {
                _task?.GetAwaiter().GetResult();
            }

            public void OnCompleted(Action continuation)
            {
                if (_task == null) continuation();
                else _task.GetAwaiter().OnCompleted(continuation);
            }

            public void UnsafeOnCompleted(Action continuation)
            {
                if (_task == null) continuation();
                else _task.GetAwaiter().UnsafeOnCompleted(continuation);
            }
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        // Null means completed with default(T).
        private readonly Task<T> _task;

        public UniTask(Task<T> task)
        {
            _task = task;
        }

        public UniTaskStatus Status => TaskInterop.StatusOf(_task);

        public Awaiter GetAwaiter() => new Awaiter(_task);

        public Task<T> AsTask() => _task ?? Task.FromResult(default(T));

        public void Forget() => TaskInterop.Forget(_task);

        public static implicit operator UniTask(UniTask<T> task) => new UniTask(task._task);

        /// <summary>Completes with (true, default) when cancelled instead of throwing; other failures still throw.</summary>
        public UniTask<(bool IsCanceled, T Result)> SuppressCancellationThrow() =>
            new UniTask<(bool IsCanceled, T Result)>(SuppressCore(_task));

        public UniTask ContinueWith(Action<T> continuation) => new UniTask(ContinueCore(_task, continuation));

        public UniTask ContinueWith(Func<T, UniTask> continuation) => new UniTask(ContinueCore(_task, continuation));

        private static async Task<(bool IsCanceled, T Result)> SuppressCore(Task<T> task)
        {
            if (task == null) return (false, default);
            try
            {
                return (false, await task.ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
                return (true, default);
            }
        }

        private static async Task ContinueCore(Task<T> task, Action<T> continuation)
        {
            var result = task != null ? await task : default;
            continuation(result);
        }

        private static async Task ContinueCore(Task<T> task, Func<T, UniTask> continuation)
        {
            var result = task != null ? await task : default;
            await continuation(result);
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Task<T> _task;

            internal Awaiter(Task<T> task)
            {
                _task = task;
            }

            public bool IsCompleted => _task == null || _task.IsCompleted;

            public T GetResult() => _task == null ? default : _task.GetAwaiter().GetResult();

            public void OnCompleted(Action continuation)
            {
                if (_task == null) continuation();
                else _task.GetAwaiter().OnCompleted(continuation);
            }

            public void UnsafeOnCompleted(Action continuation)
            {
                if (_task == null) continuation();
                else _task.GetAwaiter().UnsafeOnCompleted(continuation);
            }
        }
    }

    /// <summary>Return type of fire-and-forget async methods: failures are logged, never thrown.</summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget()
        {
        }
    }

    public struct AsyncUniTaskMethodBuilder
    {
        private AsyncTaskMethodBuilder _inner;

        public static AsyncUniTaskMethodBuilder Create()
        {
            return new AsyncUniTaskMethodBuilder { _inner = AsyncTaskMethodBuilder.Create() };
        }

        public UniTask Task => new UniTask(_inner.Task);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine =>
            _inner.Start(ref stateMachine);

        public void SetStateMachine(IAsyncStateMachine stateMachine) => _inner.SetStateMachine(stateMachine);

        public void SetResult() => _inner.SetResult();

        public void SetException(Exception exception) => _inner.SetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine =>
            _inner.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine =>
            _inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        private AsyncTaskMethodBuilder<T> _inner;

        public static AsyncUniTaskMethodBuilder<T> Create()
        {
            return new AsyncUniTaskMethodBuilder<T> { _inner = AsyncTaskMethodBuilder<T>.Create() };
        }

        public UniTask<T> Task => new UniTask<T>(_inner.Task);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine =>
            _inner.Start(ref stateMachine);

        public void SetStateMachine(IAsyncStateMachine stateMachine) => _inner.SetStateMachine(stateMachine);

        public void SetResult(T result) => _inner.SetResult(result);

        public void SetException(Exception exception) => _inner.SetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine =>
            _inner.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine =>
            _inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        private AsyncTaskMethodBuilder _inner;

        public static AsyncUniTaskVoidMethodBuilder Create() =>
            new AsyncUniTaskVoidMethodBuilder { _inner = AsyncTaskMethodBuilder.Create() };

        public UniTaskVoid Task => default;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine =>
            _inner.Start(ref stateMachine);

        public void SetStateMachine(IAsyncStateMachine stateMachine) => _inner.SetStateMachine(stateMachine);

        public void SetResult() => _inner.SetResult();

        public void SetException(Exception exception)
        {
            TaskInterop.Report(exception);
            _inner.SetResult();
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine =>
            _inner.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine =>
            _inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    internal static class TaskInterop
    {
        internal static UniTaskStatus StatusOf(Task task)
        {
            if (task == null) return UniTaskStatus.Succeeded;
            switch (task.Status)
            {
                case TaskStatus.RanToCompletion: return UniTaskStatus.Succeeded;
                case TaskStatus.Faulted: return UniTaskStatus.Faulted;
                case TaskStatus.Canceled: return UniTaskStatus.Canceled;
                default: return UniTaskStatus.Pending;
            }
        }

        internal static void Report(Exception exception)
        {
            if (exception is OperationCanceledException) return;
            Debug.LogException(exception);
        }

        internal static void Forget(Task task)
        {
            if (task == null) return;
            if (task.IsCompleted) Observe(task);
            else task.ContinueWith(Observe, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private static void Observe(Task task)
        {
            if (task.IsFaulted)
            {
                foreach (var inner in task.Exception.InnerExceptions) Report(inner);
            }
        }

        internal static async Task<bool> SuppressCancellation(Task task)
        {
            if (task == null) return false;
            try
            {
                await task.ConfigureAwait(false);
                return false;
            }
            catch (OperationCanceledException)
            {
                return true;
            }
        }
    }
}
