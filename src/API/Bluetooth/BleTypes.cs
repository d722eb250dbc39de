/*
 * Defines the values that carry Bluetooth LE results between the platform layer and callers:
 * failures with an error code and optional peripheral, characteristic and platform code, plus scan
 * results, notifications, disconnections and scan requests. The constructors turn null names,
 * payloads and UUID lists into empty values, so readers of those properties need no null checks. A
 * static holder exposes one shared platform adapter, built with the Windows implementation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Libraries;

namespace API.Bluetooth
{
    public sealed class BleFailure : Failure
    {
        public BleErrorCode Code { get; }
        public PeripheralId? PeripheralId { get; }
        public BleCharacteristicId? Characteristic { get; }
        public int? PlatformCode { get; }

        /// <summary>
        /// Only name, message and code are required; the type defaults to Error and the context
        /// fields stay null when a failure has no device or characteristic.
        /// </summary>
        public BleFailure(string name, string message, BleErrorCode code, FailureType type = FailureType.Error, PeripheralId? peripheralId = null, BleCharacteristicId? characteristic = null, int? platformCode = null) : base(name, message, type)
        {
            Code = code;
            PeripheralId = peripheralId;
            Characteristic = characteristic;
            PlatformCode = platformCode;
        }
    }

    public readonly struct BleScanResult
    {
        public PeripheralId PeripheralId { get; }
        public string Name { get; }
        public int? Rssi { get; }

        public BleScanResult(PeripheralId peripheralId, string name, int? rssi = null)
        {
            PeripheralId = peripheralId;
            // A null name becomes an empty string, so Name is never null.
            Name = name ?? string.Empty;
            Rssi = rssi;
        }
    }

    public readonly struct BleNotification
    {
        public PeripheralId PeripheralId { get; }
        public BleCharacteristicId Characteristic { get; }
        public byte[] Payload { get; }

        public BleNotification(PeripheralId peripheralId, BleCharacteristicId characteristic, byte[] payload)
        {
            PeripheralId = peripheralId;
            Characteristic = characteristic;
            // A null payload becomes an empty array, so Payload is never null.
            Payload = payload ?? Array.Empty<byte>();
        }
    }

    public readonly struct BleDisconnection
    {
        public PeripheralId PeripheralId { get; }
        public BleDisconnectReason Reason { get; }
        public BleFailure Failure { get; }

        /// <summary>
        /// The failure defaults to null when the disconnection carries no error.
        /// </summary>
        public BleDisconnection(PeripheralId peripheralId, BleDisconnectReason reason, BleFailure failure = null)
        {
            PeripheralId = peripheralId;
            Reason = reason;
            Failure = failure;
        }
    }

    public sealed class BleScanRequest
    {
        public IReadOnlyCollection<string> ServiceUuids { get; }
        public bool AllowDuplicates { get; }

        public BleScanRequest(IEnumerable<string> serviceUuids = null, bool allowDuplicates = false)
        {
            // ToArray takes a snapshot when the request is built, so later changes to the caller's
            // sequence do not reach the request.
            ServiceUuids = (serviceUuids?.ToArray() ?? Array.Empty<string>());
            AllowDuplicates = allowDuplicates;
        }
    }

    public static class BlePlatform
    {
        /// <summary>
        /// Created once during static initialization, so every read of Adapter returns this same
        /// instance.
        /// </summary>
        private static readonly IBlePlatformAdapter _adapter = new WindowsBlePlatformAdapter();

        public static IBlePlatformAdapter Adapter => _adapter;
    }
}
