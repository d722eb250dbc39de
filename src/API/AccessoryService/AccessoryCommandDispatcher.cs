/*
 * Runs accessory commands one at a time through a one-slot semaphore, so each dispatcher instance
 * has at most one command body running. Run waits for its turn. TryRun refuses at once with a
 * warning failure when the slot is taken. Both release the slot in a finally block, so a command
 * that throws doesn't leave the gate closed.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Libraries;

namespace API.AccessoryService
{
    public sealed class AccessoryCommandDispatcher
    {
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        public bool IsBusy => _gate.CurrentCount == 0;

        public async UniTask<VLResult<T, Failure>> Run<T>(Func<UniTask<VLResult<T, Failure>>> command)
        {
            await _gate.WaitAsync();
            try
            {
                return await command();
            }
            finally
            {
                _gate.Release();
            }
        }

        public async UniTask<VLResult<T, Failure>> TryRun<T>(Func<UniTask<VLResult<T, Failure>>> command)
        {
            // Wait(0) tests the slot without blocking. Example: while a Run is in progress, TryRun
            // returns AccessoryBusy right away.
            if (!_gate.Wait(0))
            {
                return new AccessoryFailure(
                    "Accessory command is already running.",
                    FailureType.Warning,
                    "AccessoryBusy");
            }

            try
            {
                return await command();
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
