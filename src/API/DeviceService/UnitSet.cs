/*
 * Pairs one VLM client with one VLS client and connects or disconnects them as a unit. The
 * constructor requires each slot to hold a client of the matching role, on two different
 * peripherals. Connect brings up the VLM and then the VLS in sequence and undoes partial progress
 * on failure, so callers get either a ready pair or a failure. Disconnect always asks both units
 * to disconnect.
 */
using System;
using System.Threading;
using API.Bluetooth;
using API.CommandProtocol;
using Cysharp.Threading.Tasks;
using Libraries;

namespace API.DeviceService
{
    /// <summary>
    /// One physical VLM + VLS pair selected for measurement/control operations.
    /// </summary>
    public sealed class UnitSet
    {
        public UnitClient Vlm { get; }
        public UnitClient Vls { get; }
        /// <summary>
        /// Computed on each read from the two clients' current states, not stored.
        /// </summary>
        public bool IsReady => Vlm.State == UnitClientState.Ready && Vls.State == UnitClientState.Ready;

        public UnitSet(UnitClient vlm, UnitClient vls)
        {
            Vlm = vlm ?? throw new ArgumentNullException(nameof(vlm));
            Vls = vls ?? throw new ArgumentNullException(nameof(vls));

            if (Vlm.Role != UnitRole.Vlm)
                throw new ArgumentException("The VLM position must contain a VLM client.", nameof(vlm));
            if (Vls.Role != UnitRole.Vls)
                throw new ArgumentException("The VLS position must contain a VLS client.", nameof(vls));
            if (Vlm.PeripheralId == Vls.PeripheralId)
                throw new ArgumentException("VLM and VLS must use different peripherals.", nameof(vls));
        }

        public async UniTask<VLResult<bool, BleFailure>> Connect(CancellationToken cancellationToken)
        {
            // A set that is already ready succeeds without reconnecting. A set with one unit
            // connected or changing state is refused instead of being partly reconnected.
            if (IsReady)
                return true;

            if (Vlm.State != UnitClientState.Disconnected || Vls.State != UnitClientState.Disconnected)
                return InvalidStateFailure("Both units must be disconnected before connecting the set.");

            var vlmResult = await Vlm.Connect(cancellationToken);
            if (!vlmResult.TryPick(out _, out var vlmFailure))
                return vlmFailure;

            var vlsResult = await Vls.Connect(cancellationToken);
            if (!vlsResult.TryPick(out _, out var vlsFailure))
            {
                // The rollback uses CancellationToken.None, so a canceled caller token cannot
                // leave the VLM connected on its own.
                await Vlm.Disconnect(CancellationToken.None);
                return vlsFailure;
            }

            if (!IsReady)
            {
                // A profile scope can disconnect one unit while the other attempt finishes. Never report a half-ready set.
                await Disconnect(CancellationToken.None);
                return new BleFailure(
                    "UnitSetConnectionLost",
                    "One of the units disconnected while the set was connecting.",
                    BleErrorCode.Disconnected);
            }

            return true;
        }

        public async UniTask<VLResult<bool, BleFailure>> Disconnect(CancellationToken cancellationToken)
        {
            // Both disconnects run before either result is checked, so a VLM failure does not skip
            // the VLS; if both fail, the VLM failure is returned.
            var vlmResult = await Vlm.Disconnect(cancellationToken);
            var vlsResult = await Vls.Disconnect(cancellationToken);

            if (!vlmResult.TryPick(out _, out var vlmFailure))
                return vlmFailure;
            if (!vlsResult.TryPick(out _, out var vlsFailure))
                return vlsFailure;

            return true;
        }

        private static BleFailure InvalidStateFailure(string message)
        {
            return new BleFailure("UnitSetInvalidState", message, BleErrorCode.InvalidState);
        }
    }
}
