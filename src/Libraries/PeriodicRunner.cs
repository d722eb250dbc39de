using System;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Libraries
{
    /// <summary>
    /// Runs an operation repeatedly until the token is cancelled. The interval is measured from one
    /// start to the next; a zero interval runs once per frame.
    /// </summary>
    public static class PeriodicRunner
    {
        /// <summary>
        /// With immediate false the first run waits one interval. An exception from the operation
        /// is logged and the loop goes on, unless stopOnException is set. Cancellation ends the
        /// loop without throwing.
        /// </summary>
        public static async UniTask Run(
            TimeSpan interval,
            Func<CancellationToken, UniTask> operation,
            CancellationToken cancellationToken,
            bool immediate = false,
            bool stopOnException = false)
        {
            if (operation == null)
                throw new ArgumentNullException(nameof(operation));

            if (!immediate && await Wait(interval, cancellationToken))
                return;

            while (!cancellationToken.IsCancellationRequested)
            {
                // Frame time, the clock UniTask.Delay counts with ignoreTimeScale.
                float startedAt = UnityEngine.Time.unscaledTime;
                try
                {
                    await operation(cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogException(exception);
                    if (stopOnException)
                        return;
                }

                if (await Wait(interval - TimeSpan.FromSeconds(UnityEngine.Time.unscaledTime - startedAt), cancellationToken))
                    return;
            }
        }

        /// <summary>
        /// Returns true when cancelled. Always waits at least one frame, so a fast operation does
        /// not spin within a frame.
        /// </summary>
        private static async UniTask<bool> Wait(TimeSpan delay, CancellationToken cancellationToken)
        {
            if (delay <= TimeSpan.Zero)
                return await UniTask.NextFrame(cancellationToken).SuppressCancellationThrow();

            return await UniTask.Delay(delay, true, PlayerLoopTiming.Update, cancellationToken)
                .SuppressCancellationThrow();
        }
    }
}
