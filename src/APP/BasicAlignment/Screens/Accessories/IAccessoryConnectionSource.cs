/*
 * A disposable device source that scans with a found-device callback, connects with cancellation,
 * disconnects, lists connected devices, signals disconnections and remembers earlier connections
 * by id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace APP.BasicAlignment.Screens.Accessories
{
    public interface IAccessoryConnectionSource<TDevice> : IDisposable
    {
        IReadOnlyList<TDevice> Connected { get; }

        event Action<TDevice> Disconnected;

        bool WasConnectedBefore(string deviceId);

        UniTask StartScan(Action<TDevice> onFound);

        void StopScan();

        UniTask<bool> Connect(TDevice device, CancellationToken cancellationToken);

        UniTask Disconnect(TDevice device);
    }
}
