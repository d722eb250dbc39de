// Stand-in for the Windows BLE native wrapper (BleWin.BleApiV2), used by WindowsBlePlatformAdapter.
// It is a simulated radio. The peripherals it sees are named by the environment variable
// ALIGNMENT_BLE_PERIPHERALS, a comma-separated list of address=name (for example
// "AA:BB:CC:00:00:01=VLM-0001,AA:BB:CC:00:00:02=VLS-0002"), read on Initialize; with none named
// there is no radio and Initialize is refused with CallResult.NoAdapter. Calls are accepted at once
// and their outcome is queued as events that PollEvent hands out (the adapter polls once a frame).
// The host supplies what the peripherals are: AddService declares a GATT service and its
// characteristics (every simulated peripheral offers every declared service), and
// SetPeripheralResponder answers each written frame; a non-null answer arrives as a notification on
// every characteristic of that device that is subscribed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BleWin
{
    public static class BleApiV2
    {
        public const string PeripheralsVariable = "ALIGNMENT_BLE_PERIPHERALS";

        public enum CallResult { Accepted, InvalidArgument, NotInitialized, InvalidState, NotFound, Unsupported, NoAdapter }

        public enum PollResult { Empty, Available, Unavailable }

        public enum EventType { ScanResult, CharacteristicDiscovered, OperationCompleted, ConnectionState, CharacteristicChanged, AdapterState, Diagnostic }

        public enum OperationType { None, Initialize, Scan, Connect, Disconnect, DiscoverServices, DiscoverCharacteristics, Subscribe, Unsubscribe, Write, Shutdown }

        public enum OperationStatus { Succeeded, Cancelled, Disconnected, ShutDown }

        public enum ErrorCode { None, Unknown, InvalidArgument, NotInitialized, InvalidState, NotFound, GattFailure, NoAdapter, AccessDenied, ProtocolError, Unsupported, Cancelled, Disconnected, ShutDown, PayloadTooLarge, InvalidArtifact, QueueOverflow }

        public enum DisconnectReason { None, Requested, ConnectionLost, AdapterUnavailable, Shutdown }

        public enum ConnectionState { Disconnected, Connected }

        public enum AdapterState { NoRadio, PoweredOn }

        public struct Event
        {
            public uint AbiVersion;
            public EventType EventType;
            public ulong OperationId;
            public OperationType OperationType;
            public OperationStatus OperationStatus;
            public ErrorCode ErrorCode;
            public string DeviceId;
            public string DeviceName;
            public string ServiceUuid;
            public string CharacteristicUuid;
            public string Message;
            public int IsPresentKnown;
            public int IsPresent;
            public ConnectionState ConnectionState;
            public DisconnectReason DisconnectReason;
            public int PlatformError;
            public byte[] Payload;
            public uint PayloadSize;
            public AdapterState AdapterState;

            public static Event Create() => new Event { AbiVersion = 1 };
        }

        private sealed class Peripheral
        {
            public string Id;
            public string Name;
            public bool Connected;
            /// <summary>The device id as the caller wrote it when connecting; events echo it.</summary>
            public string ConnectedAs;
            public readonly HashSet<(string Service, string Characteristic)> Subscribed = new HashSet<(string, string)>();
        }

        private static readonly object _gate = new object();
        private static readonly Queue<Event> _events = new Queue<Event>();
        private static readonly Dictionary<string, string[]> _services = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, Peripheral> _peripherals = new Dictionary<string, Peripheral>(StringComparer.OrdinalIgnoreCase);
        private static Func<string, string, byte[], Task<byte[]>> _responder;
        private static bool _initialized;
        private static ulong _scanOperationId;
        private static long _lastAdvertisedAt;

        /// <summary>Host hook: answers a frame written to a device (id, advertised name, bytes); null means no answer.</summary>
        public static void SetPeripheralResponder(Func<string, string, byte[], Task<byte[]>> responder) => _responder = responder;

        /// <summary>Host hook: a GATT service (full UUID) and its characteristics, offered by every simulated peripheral.</summary>
        public static void AddService(string serviceUuid, params string[] characteristicUuids) => _services[serviceUuid] = characteristicUuids;

        public static string ValidateAbi() => null;

        public static CallResult Initialize()
        {
            var peripherals = new Dictionary<string, Peripheral>(StringComparer.OrdinalIgnoreCase);
            var setting = Environment.GetEnvironmentVariable(PeripheralsVariable) ?? "";
            foreach (var entry in setting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var equals = entry.IndexOf('=');
                if (equals <= 0) continue;
                var id = entry.Substring(0, equals).Trim();
                peripherals[id] = new Peripheral { Id = id, Name = entry.Substring(equals + 1).Trim() };
            }
            if (peripherals.Count == 0) return CallResult.NoAdapter;

            _peripherals = peripherals;
            _initialized = true;
            _scanOperationId = 0;
            lock (_gate) _events.Clear();
            Enqueue(new Event { EventType = EventType.AdapterState, AdapterState = AdapterState.PoweredOn });
            return CallResult.Accepted;
        }

        public static CallResult Shutdown(ulong operationId)
        {
            if (!_initialized) return CallResult.NotInitialized;
            _initialized = false;
            _scanOperationId = 0;
            foreach (var peripheral in _peripherals.Values) peripheral.Connected = false;
            lock (_gate) _events.Clear();
            Complete(operationId, OperationType.Shutdown, null);
            return CallResult.Accepted;
        }

        public static CallResult StartScan(ulong operationId)
        {
            if (!_initialized) return CallResult.NotInitialized;
            if (_scanOperationId != 0) return CallResult.InvalidState;
            _scanOperationId = operationId;
            Advertise();
            return CallResult.Accepted;
        }

        public static CallResult StopScan(ulong operationId)
        {
            if (!_initialized) return CallResult.NotInitialized;
            if (operationId != _scanOperationId) return CallResult.InvalidState;
            _scanOperationId = 0;
            return CallResult.Accepted;
        }

        public static CallResult Connect(ulong operationId, string deviceId)
        {
            if (!_initialized) return CallResult.NotInitialized;
            if (deviceId == null || !_peripherals.TryGetValue(deviceId, out var peripheral)) return CallResult.NotFound;
            if (peripheral.Connected) return CallResult.InvalidState;
            peripheral.Connected = true;
            peripheral.ConnectedAs = deviceId;
            Enqueue(new Event { EventType = EventType.ConnectionState, DeviceId = deviceId, ConnectionState = ConnectionState.Connected });
            Complete(operationId, OperationType.Connect, deviceId);
            return CallResult.Accepted;
        }

        public static CallResult Disconnect(ulong operationId, string deviceId)
        {
            if (!TryGetConnected(deviceId, out var peripheral, out var refused)) return refused;
            peripheral.Connected = false;
            peripheral.Subscribed.Clear();
            Enqueue(new Event
            {
                EventType = EventType.ConnectionState,
                DeviceId = deviceId,
                ConnectionState = ConnectionState.Disconnected,
                DisconnectReason = DisconnectReason.Requested
            });
            Complete(operationId, OperationType.Disconnect, deviceId);
            return CallResult.Accepted;
        }

        public static CallResult DiscoverServices(ulong operationId, string deviceId)
        {
            if (!TryGetConnected(deviceId, out var peripheral, out var refused)) return refused;
            Complete(operationId, OperationType.DiscoverServices, deviceId);
            return CallResult.Accepted;
        }

        public static CallResult DiscoverCharacteristics(ulong operationId, string deviceId, string serviceUuid)
        {
            if (!TryGetConnected(deviceId, out var peripheral, out var refused)) return refused;
            if (serviceUuid != null && _services.TryGetValue(serviceUuid, out var characteristics))
            {
                foreach (var characteristic in characteristics)
                {
                    Enqueue(new Event
                    {
                        EventType = EventType.CharacteristicDiscovered,
                        OperationId = operationId,
                        DeviceId = deviceId,
                        ServiceUuid = serviceUuid,
                        CharacteristicUuid = characteristic
                    });
                }
            }
            Complete(operationId, OperationType.DiscoverCharacteristics, deviceId);
            return CallResult.Accepted;
        }

        public static CallResult Subscribe(ulong operationId, string deviceId, string serviceUuid, string characteristicUuid)
        {
            if (!TryGetConnected(deviceId, out var peripheral, out var refused)) return refused;
            peripheral.Subscribed.Add((serviceUuid, characteristicUuid));
            Complete(operationId, OperationType.Subscribe, deviceId);
            return CallResult.Accepted;
        }

        public static CallResult Unsubscribe(ulong operationId, string deviceId, string serviceUuid, string characteristicUuid)
        {
            if (!TryGetConnected(deviceId, out var peripheral, out var refused)) return refused;
            peripheral.Subscribed.Remove((serviceUuid, characteristicUuid));
            Complete(operationId, OperationType.Unsubscribe, deviceId);
            return CallResult.Accepted;
        }

        public static CallResult Write(ulong operationId, string deviceId, string serviceUuid, string characteristicUuid, byte[] data, uint length)
        {
            if (!TryGetConnected(deviceId, out var peripheral, out var refused)) return refused;
            if (data == null || length > data.Length) return CallResult.InvalidArgument;
            Complete(operationId, OperationType.Write, deviceId);
            var responder = _responder;
            if (responder != null) Answer(peripheral, responder(peripheral.Id, peripheral.Name, data.Take((int)length).ToArray()));
            return CallResult.Accepted;
        }

        public static CallResult CancelOperation(ulong operationId) => CallResult.Accepted;

        public static PollResult PollEvent(ref Event eventData)
        {
            lock (_gate)
            {
                if (_events.Count == 0 && _initialized && _scanOperationId != 0 && Environment.TickCount64 - _lastAdvertisedAt >= 1000)
                    Advertise();
                if (_events.Count == 0) return PollResult.Empty;
                eventData = _events.Dequeue();
                return PollResult.Available;
            }
        }

        /// <summary>Queues the answer as a notification once the responder has it, if the link is still up.</summary>
        private static async void Answer(Peripheral peripheral, Task<byte[]> response)
        {
            byte[] payload;
            try
            {
                payload = await response;
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogException(exception);
                return;
            }
            if (payload == null || !_initialized || !peripheral.Connected) return;
            foreach (var (service, characteristic) in peripheral.Subscribed.ToArray())
            {
                Enqueue(new Event
                {
                    EventType = EventType.CharacteristicChanged,
                    DeviceId = peripheral.ConnectedAs,
                    ServiceUuid = service,
                    CharacteristicUuid = characteristic,
                    Payload = payload,
                    PayloadSize = (uint)payload.Length
                });
            }
        }

        /// <summary>One scan result per peripheral; repeated about once a second while the scan runs.</summary>
        private static void Advertise()
        {
            _lastAdvertisedAt = Environment.TickCount64;
            foreach (var peripheral in _peripherals.Values)
            {
                Enqueue(new Event
                {
                    EventType = EventType.ScanResult,
                    OperationId = _scanOperationId,
                    OperationType = OperationType.Scan,
                    DeviceId = peripheral.Id,
                    DeviceName = peripheral.Name,
                    IsPresentKnown = 1,
                    IsPresent = 1
                });
            }
        }

        private static bool TryGetConnected(string deviceId, out Peripheral peripheral, out CallResult refused)
        {
            peripheral = null;
            refused = !_initialized ? CallResult.NotInitialized
                : deviceId == null || !_peripherals.TryGetValue(deviceId, out peripheral) ? CallResult.NotFound
                : !peripheral.Connected ? CallResult.InvalidState
                : CallResult.Accepted;
            return refused == CallResult.Accepted;
        }

        private static void Complete(ulong operationId, OperationType type, string deviceId)
        {
            Enqueue(new Event
            {
                EventType = EventType.OperationCompleted,
                OperationId = operationId,
                OperationType = type,
                OperationStatus = OperationStatus.Succeeded,
                ErrorCode = ErrorCode.None,
                DeviceId = deviceId
            });
        }

        private static void Enqueue(Event eventData)
        {
            eventData.AbiVersion = 1;
            lock (_gate) _events.Enqueue(eventData);
        }
    }
}
