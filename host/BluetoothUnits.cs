using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using API.AccessoryService.DialIndicators;
using API.CommandProtocol;
using API.DeviceService;
using BleWin;
using Cysharp.Threading.Tasks;
using Libraries.TelmeZaAlgorithms;
using Models;

namespace Host
{
    /// <summary>
    /// The units behind the simulated Bluetooth radio: each peripheral that ALIGNMENT_BLE_PERIPHERALS
    /// names answers the frames written to it through the project's own simulated unit.
    /// </summary>
    public static class BluetoothUnits
    {
        private const byte VlmPrefix = 0x83;
        private const byte VlsPrefix = 0x84;

        /// <summary>
        /// A frame does not carry the length of the reply it expects, so it is looked up here: the
        /// data length each UnitCommands call passes for the commands the simulated unit answers
        /// (UnitCommands.cs constants). Keyed by command id, or id and subcommand for command 41.
        /// </summary>
        private static readonly Dictionary<(byte Id, byte Sub), int> ResponseDataLength = new Dictionary<(byte, byte), int>
        {
            [(1, 0)] = 0,     // GetStatus: EMPTY_RESPONSE_DATA_LENGTH
            [(6, 0)] = 0,     // SetLaserState on: EMPTY_RESPONSE_DATA_LENGTH
            [(7, 0)] = 0,     // SetLaserState off: EMPTY_RESPONSE_DATA_LENGTH
            [(9, 0)] = 0,     // SetAdcScale: EMPTY_RESPONSE_DATA_LENGTH
            [(10, 0)] = 6,    // GetInclinometerAxes: GET_INCLINOMETER_AXES_RESPONSE_DATA_LENGTH
            [(12, 0)] = 0,    // SetLed: EMPTY_RESPONSE_DATA_LENGTH
            [(19, 0)] = 1,    // GetAxesShiftCorrection: SINGLE_CORRECTION_RESPONSE_DATA_LENGTH
            [(21, 0)] = 1,    // GetOrthogonalityCorrection: SINGLE_CORRECTION_RESPONSE_DATA_LENGTH
            [(27, 0)] = 2,    // GetFirmwareVersion: FIRMWARE_RESPONSE_DATA_LENGTH
            [(36, 0)] = 9,    // RunMeasurement: RUN_MEASUREMENT_RESPONSE_DATA_LENGTH
            [(38, 0)] = 12,   // GetId: UNIT_ID_RESPONSE_DATA_LENGTH (the legacy 14 is for Basic4 firmware, which the simulated unit never reports)
            [(41, 1)] = 0,    // StartContinuousMeasurement: EMPTY_RESPONSE_DATA_LENGTH
            [(41, 2)] = 15,   // GetContinuousMeasurementState: CONTINUOUS_MEASUREMENT_STATE_RESPONSE_DATA_LENGTH
            [(41, 3)] = 15,   // StopContinuousMeasurement: the same state reply
            [(41, 4)] = 602,  // GetContinuousMeasurementData: SmartSpinMeasurementSession asks 604 bytes, less the 2 frame bytes
            [(41, 5)] = 2,    // SetContinuousMeasurementFilter: CONTINUOUS_MEASUREMENT_FILTER_RESPONSE_DATA_LENGTH
            [(43, 0)] = 2,    // GetBatteryPercent: BATTERY_RESPONSE_DATA_LENGTH
            [(44, 0)] = 0,    // SetLCDConfig: SET_LCD_CONFIG_RESPONSE_DATA_LENGTH
            [(45, 0)] = 0,    // SetLDMPower: SET_LDM_POWER_RESPONSE_DATA_LENGTH
            [(46, 0)] = 0,    // SetAngleFilter: EMPTY_RESPONSE_DATA_LENGTH
            [(254, 0)] = 7,   // GetDistance: GET_DISTANCE_RESPONSE_DATA_LENGTH
        };

        /// <summary>Each dial indicator's reading at its last zeroing ("CMA:CLR"), by peripheral id.</summary>
        private static readonly Dictionary<string, float> DialZero = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        public static void Wire()
        {
            BleApiV2.AddService(UnitClient.UNIT_SERVICE_UUID, UnitClient.UNIT_CHARACTERISTIC_UUID);
            BleApiV2.AddService(DialIndicatorProtocol.ServiceUuid,
                DialIndicatorProtocol.WriteCharacteristicUuid, DialIndicatorProtocol.NotifyCharacteristicUuid);
            BleApiV2.SetPeripheralResponder(Answer);
        }

        /// <summary>The responder: what the peripheral with this id and advertised name answers to a written frame (null: nothing).</summary>
        public static Task<byte[]> Answer(string id, string name, byte[] frame)
        {
            var mock = UnityEngine.Object.FindFirstObjectByType<MockDevices>(UnityEngine.FindObjectsInactive.Include);
            if (mock == null || frame.Length == 0) return Task.FromResult<byte[]>(null);
            if (name.StartsWith(DialIndicatorProtocol.DeviceNamePrefix, StringComparison.OrdinalIgnoreCase))
                return AnswerDial(mock, id, Encoding.ASCII.GetString(frame));
            return AnswerUnit(mock, frame).AsTask();
        }

        /// <summary>
        /// The units' own turning, outside demo mode: each arrow key press turns both heads by 45°, as
        /// MockDevices.Update does while its object is active (demo mode).
        /// </summary>
        public static void Turn(UnityEngine.InputSystem.Key key)
        {
            var mock = UnityEngine.Object.FindFirstObjectByType<MockDevices>(UnityEngine.FindObjectsInactive.Include);
            if (mock == null || mock.gameObject.activeInHierarchy) return;
            var step = key == UnityEngine.InputSystem.Key.LeftArrow ? -45 : key == UnityEngine.InputSystem.Key.RightArrow ? 45 : 0;
            var (vlm, vls) = mock.InitializeBaseMockData();
            vlm.rotation += step;
            vls.rotation += step;
        }

        /// <summary>A unit frame is the role prefix, then the command frame (id, length, data, checksum).</summary>
        private static async UniTask<byte[]> AnswerUnit(MockDevices mock, byte[] frame)
        {
            var devices = Devices.Instance;
            if (devices == null || frame.Length < 3 || (frame[0] != VlmPrefix && frame[0] != VlsPrefix)) return null;
            var data = frame.Skip(3).Take(frame[2]).ToList();
            var command = new Command(frame[1], data);
            var key = (command.ID, command.ID == 41 ? command.FirstDataByte : (byte)0);
            if (!ResponseDataLength.TryGetValue(key, out var length)) return null;
            var device = devices.GetDevice(frame[0] == VlmPrefix ? VlDeviceType.Vlm : VlDeviceType.Vls);
            var reply = await new MockUnitCommandTransport(mock, device).Send(command, length, 5000, CancellationToken.None);
            return reply.TryPick(out var bytes, out _) ? bytes : null;
        }

        /// <summary>The RC6621A dial indicator: a reading line for "CMA:G-DATA", nothing for "CMA:CLR" (it zeroes).</summary>
        private static async Task<byte[]> AnswerDial(MockDevices mock, string id, string command)
        {
            if (command != DialIndicatorProtocol.RequestMeasurementCommand && command != DialIndicatorProtocol.ZeroCommand) return null;
            if (!(await mock.ReadDialIndicatorValue()).TryPick(out var value, out _)) return null;
            if (command == DialIndicatorProtocol.ZeroCommand)
            {
                DialZero[id] = value;
                return null;
            }
            var reading = value - (DialZero.TryGetValue(id, out var zero) ? zero : 0f);
            var serial = id.Replace(":", "");
            return Encoding.ASCII.GetBytes($"DT {serial} {reading.ToString("0.000", CultureInfo.InvariantCulture)}\r\n");
        }
    }
}
