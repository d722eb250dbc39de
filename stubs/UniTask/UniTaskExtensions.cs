// Stand-in for the UniTask package (Cysharp.Threading.Tasks): extension methods the code uses on
// System tasks, components and Unity's asynchronous operations, plus the Linq namespace it imports.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskExtensions
    {
        /// <summary>Wraps a Task; awaiting it resumes on the awaiting code's SynchronizationContext.</summary>
        public static UniTask<T> AsUniTask<T>(this Task<T> task, bool useCurrentSynchronizationContext = true) =>
            new UniTask<T>(task);
    }

    public static class UnityAsyncExtensions
    {
        /// <summary>Completes with the loaded asset once the request is done (checked each frame).</summary>
        public static UniTask<UnityEngine.Object> ToUniTask(this ResourceRequest request)
        {
            if (request.isDone) return UniTask.FromResult(request.asset);
            return new UniTask<UnityEngine.Object>(FrameLoopWait.Poll<UnityEngine.Object>(completion =>
            {
                if (!request.isDone) return true;
                completion.TrySetResult(request.asset);
                return false;
            }, CancellationToken.None, false));
        }

        /// <summary>
        /// Completes with the request once it is done, reporting progress each frame. A request that did
        /// not succeed throws UnityWebRequestException; cancelling aborts the request.
        /// </summary>
        public static UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation asyncOperation,
            IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            var request = asyncOperation.webRequest;
            return new UniTask<UnityWebRequest>(FrameLoopWait.Poll<UnityWebRequest>(completion =>
            {
                progress?.Report(asyncOperation.progress);
                if (!asyncOperation.isDone) return true;
                if (request.result == UnityWebRequest.Result.Success) completion.TrySetResult(request);
                else completion.TrySetException(new UnityWebRequestException(request));
                return false;
            }, cancellationToken, cancelImmediately, request.Abort));
        }
    }

    public static class UniTaskCancellationExtensions
    {
        private static readonly ConditionalWeakTable<Component, CancellationTokenSource> _onDestroy =
            new ConditionalWeakTable<Component, CancellationTokenSource>();

        /// <summary>A token cancelled in the frame after the component is destroyed.</summary>
        public static CancellationToken GetCancellationTokenOnDestroy(this Component component)
        {
            if (component == null) return new CancellationToken(true);
            return _onDestroy.GetValue(component, WatchDestroy).Token;
        }

        private static CancellationTokenSource WatchDestroy(Component component)
        {
            var source = new CancellationTokenSource();
            EngineLoop.AddPerFrame(() =>
            {
                if (component != null) return true;
                source.Cancel();
                return false;
            });
            return source;
        }
    }

    /// <summary>Thrown when an awaited web request ends without success.</summary>
    public class UnityWebRequestException : Exception
    {
        public UnityWebRequestException(UnityWebRequest unityWebRequest)
            : base(unityWebRequest.error)
        {
            UnityWebRequest = unityWebRequest;
        }

        public UnityWebRequest UnityWebRequest { get; }
    }
}

namespace Cysharp.Threading.Tasks.Linq
{
    // Imported by a screen that uses none of its members; the namespace only has to exist.
}
