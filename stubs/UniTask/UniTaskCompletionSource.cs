// Stand-in for the UniTask package (Cysharp.Threading.Tasks): completion sources whose Task the
// caller awaits and code elsewhere completes. Continuations run when the result is set (inline when
// set on the awaiting context, else through that context).
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    public class UniTaskCompletionSource
    {
        private readonly TaskCompletionSource _completion = new TaskCompletionSource();

        public UniTask Task => new UniTask(_completion.Task);

        public bool TrySetResult() => _completion.TrySetResult();
    }

    public class UniTaskCompletionSource<T>
    {
        private readonly TaskCompletionSource<T> _completion = new TaskCompletionSource<T>();

        public UniTask<T> Task => new UniTask<T>(_completion.Task);

        public bool TrySetResult(T result) => _completion.TrySetResult(result);
    }
}
