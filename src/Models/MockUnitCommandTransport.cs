/*
 * Stands in for a unit's command transport for a Vlm or Vls device, with no radio link. Send
 * dispatches on the command ID to handlers. Each handler checks the data length, gets values from
 * MockDevices for the given Device, and packs them low byte first through the converter unions.
 * CreateResponse then wraps the result with a status byte and an additive checksum.
 * Continuous-measurement commands dispatch a second time, on their first data byte. Close marks
 * the transport closed, after which both send methods return a disconnected Failure.
 */
using System;
using System.Collections.Generic;
using API.Bluetooth;
using API.CommandProtocol;
using API.DeviceService;
using API.UnitCommands;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;

namespace Models
{
    public sealed class MockUnitCommandTransport : IUnitCommandTransport
    {
        private const string MOCK_VLM_PERIPHERAL_ID = "MOCK-VLM";
        private const string MOCK_VLS_PERIPHERAL_ID = "MOCK-VLS";
        /// <summary>
        /// RunMeasurement requires exactly this many data bytes; their values are not read.
        /// </summary>
        private const int RUN_MEASUREMENT_COMMAND_DATA_LENGTH = 3;
        /// <summary>
        /// Layout traced in StartContinuousMeasurement: 1 subcommand byte, 4 point-count bytes, 2
        /// zone-radius bytes, 2 zone-center bytes, 1 byte passed through unchanged and 1 flag byte,
        /// for 11 bytes.
        /// </summary>
        private const int START_CONTINUOUS_MEASUREMENT_COMMAND_DATA_LENGTH = 1 + sizeof(uint) + sizeof(ushort) + sizeof(short) + 1 + 1;
        /// <summary>
        /// The minimum for every continuous-measurement command, and also the exact length for the
        /// state and stop subcommands.
        /// </summary>
        private const int CONTINUOUS_MEASUREMENT_SUBCOMMAND_DATA_LENGTH = 1;
        /// <summary>
        /// The subcommand byte plus one byte that is passed to GetMeasureData.
        /// </summary>
        private const int GET_CONTINUOUS_MEASUREMENT_DATA_COMMAND_DATA_LENGTH = 2;
        /// <summary>
        /// The subcommand byte plus the filter byte that is passed to SetDataFilter.
        /// </summary>
        private const int SET_CONTINUOUS_MEASUREMENT_FILTER_COMMAND_DATA_LENGTH = 2;
        /// <summary>
        /// The firmware answer is these two bytes in this order.
        /// </summary>
        private const byte DEMO_FIRMWARE_VERSION = 10;
        private const byte DEMO_FIRMWARE_MINOR_VERSION = 0;
        /// <summary>
        /// ASCII-encoded after two zero bytes in GetUnitId, giving 12 data bytes.
        /// </summary>
        private const string DEMO_VLM_ID = "DEMO-VLM01";
        private const string DEMO_VLS_ID = "DEMO-VLS01";

        private readonly MockDevices _mockDevices;
        private readonly Device _device;
        /// <summary>
        /// Set by Close and never cleared, so a closed transport stays closed.
        /// </summary>
        private bool _isClosed;

        public PeripheralId PeripheralId { get; }
        public UnitRole Role { get; }

        public MockUnitCommandTransport(MockDevices mockDevices, Device device)
        {
            _mockDevices = mockDevices ?? throw new ArgumentNullException(nameof(mockDevices));
            _device = device ?? throw new ArgumentNullException(nameof(device));
            // Only Vlm and Vls map to a role; any other device type makes construction throw.
            Role = device.Type switch
            {
                VlDeviceType.Vlm => UnitRole.Vlm,
                VlDeviceType.Vls => UnitRole.Vls,
                _ => throw new InvalidOperationException(
                    $"Device type '{device.Type}' cannot use a mock unit transport.")
            };

            PeripheralId = new PeripheralId(Role == UnitRole.Vlm ? MOCK_VLM_PERIPHERAL_ID : MOCK_VLS_PERIPHERAL_ID);
        }

        /// <summary>
        /// On success the result is the status byte, then the data bytes, then a checksum.
        /// expectedResponseDataLength counts only the data bytes, and every handler's data must
        /// match it exactly.
        /// </summary>
        public async UniTask<VLResult<byte[], Failure>> Send(Command command, int expectedResponseDataLength,
            int timeoutMs, System.Threading.CancellationToken cancellationToken)
        {
            if (_isClosed)
            {
                return new Failure("MockUnitDisconnected", $"Mock unit '{PeripheralId}' is disconnected.",
                    FailureType.Error);
            }

            // The token is checked only here, before dispatch; the handlers do not receive it.
            if (cancellationToken.IsCancellationRequested)
            {
                return new Failure("MockUnitOperationCancelled",
                    $"Operation with mock unit '{PeripheralId}' was cancelled.", FailureType.Warning);
            }

            // The no-op group returns just a status and a checksum with no data, so it succeeds
            // only when 0 data bytes are expected.
            return command.ID switch
            {
                UnitCommands.GET_INCLINOMETER_AXES_COMMAND_ID =>
                    await GetInclinometerAxes(command, expectedResponseDataLength),
                UnitCommands.RUN_MEASUREMENT_COMMAND_ID => RunMeasurement(command, expectedResponseDataLength),
                UnitCommands.GET_BATTERY_PERCENT_COMMAND_ID =>
                    await GetBatteryPercent(command, expectedResponseDataLength),
                UnitCommands.GET_FIRMWARE_VERSION_COMMAND_ID =>
                    GetFirmwareVersion(command, expectedResponseDataLength),
                UnitCommands.GET_UNIT_ID_COMMAND_ID =>
                    GetUnitId(command, expectedResponseDataLength),
                UnitCommands.GET_AXES_SHIFT_CORRECTION_COMMAND_ID or UnitCommands.GET_ORTHOGONALITY_CORRECTION_COMMAND_ID =>
                    GetZeroCorrection(command, expectedResponseDataLength),
                UnitCommands.GET_DISTANCE_COMMAND_ID => await GetDistance(command, expectedResponseDataLength),
                UnitCommands.CONTINUOUS_MEASUREMENT_COMMAND_ID =>
                    await RunContinuousMeasurement(command, expectedResponseDataLength),
                UnitCommands.GET_STATUS_COMMAND_ID or UnitCommands.LASER_ON_COMMAND_ID or UnitCommands.LASER_OFF_COMMAND_ID
                    or UnitCommands.SET_ADC_SCALE_COMMAND_ID or UnitCommands.SET_LED_COMMAND_ID
                    or UnitCommands.SET_LCD_CONFIG_COMMAND_ID or UnitCommands.SET_LDM_POWER_COMMAND_ID
                    or UnitCommands.SET_ANGLE_FILTER_COMMAND_ID =>
                    CreateNoOpSuccess(expectedResponseDataLength),
                _ => new Failure("MockUnitCommandNotSupported",
                    $"Mock unit command '0x{command.ID:X2}' is not supported.", FailureType.Error)
            };
        }

        /// <summary>
        /// Checks only the closed and cancelled states; otherwise it reports no failure and ignores
        /// the command.
        /// </summary>
        public UniTask<VLOption<Failure>> SendWithoutResponse(Command command,
            System.Threading.CancellationToken cancellationToken)
        {
            if (_isClosed)
            {
                return UniTask.FromResult<VLOption<Failure>>(new Failure("MockUnitDisconnected",
                    $"Mock unit '{PeripheralId}' is disconnected.", FailureType.Error));
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return UniTask.FromResult<VLOption<Failure>>(new Failure("MockUnitOperationCancelled",
                    $"Operation with mock unit '{PeripheralId}' was cancelled.", FailureType.Warning));
            }

            return UniTask.FromResult<VLOption<Failure>>(default(OneOf.Types.None));
        }

        private async UniTask<VLResult<byte[], Failure>> GetInclinometerAxes(Command command,
            int expectedResponseDataLength)
        {
            // The single data byte acts as a flag: any non-zero value passes true to GetXYZ.
            if (command.Data.Count != 1)
            {
                return InvalidCommandDataLength(nameof(GetInclinometerAxes), 1, command.Data.Count);
            }

            VLResult<ParsedResponse<(short, short, short)>, Failure> axesResult =
                await _mockDevices.GetXYZ(_device, command.FirstDataByte != 0);
            if (!axesResult.TryPick(out ParsedResponse<(short, short, short)> axes, out Failure failure))
            {
                return failure;
            }

            // Each axis is split into a low byte and a high byte, giving six bytes ordered X, Y,
            // Z; for example, -2 becomes FE FF.
            BytesConverterUnion2 xUnion = new() { ShortValue = axes.Data.Item1 };
            BytesConverterUnion2 yUnion = new() { ShortValue = axes.Data.Item2 };
            BytesConverterUnion2 zUnion = new() { ShortValue = axes.Data.Item3 };
            return CreateResponse(axes.Status,
                new byte[] { xUnion.LowByte, xUnion.HighByte, yUnion.LowByte, yUnion.HighByte, zUnion.LowByte, zUnion.HighByte },
                expectedResponseDataLength);
        }

        public void AbortPending(Failure failure)
        {
        }

        /// <summary>
        /// The failure argument is ignored; only the closed flag changes.
        /// </summary>
        public void Close(Failure failure)
        {
            _isClosed = true;
        }

        private VLResult<byte[], Failure> RunMeasurement(Command command, int expectedResponseDataLength)
        {
            if (command.Data.Count != RUN_MEASUREMENT_COMMAND_DATA_LENGTH)
            {
                return new Failure("MockRunMeasurementInvalidCommand",
                    $"RunMeasurement expects {RUN_MEASUREMENT_COMMAND_DATA_LENGTH} data bytes, received {command.Data.Count}.",
                    FailureType.Error);
            }

            ParsedResponse<MeasureData> measurement = _mockDevices.CreateMeasurement(_device);
            List<byte> responseData = measurement.Data.AsBytes();
            // This length check gives a RunMeasurement-specific failure code before CreateResponse
            // repeats the same check.
            if (responseData.Count != expectedResponseDataLength)
            {
                return new Failure("MockRunMeasurementInvalidResponseLength",
                    $"RunMeasurement expects {expectedResponseDataLength} response data bytes, generated {responseData.Count}.",
                    FailureType.Error);
            }

            return CreateResponse(measurement.Status, responseData, expectedResponseDataLength);
        }

        private async UniTask<VLResult<byte[], Failure>> GetBatteryPercent(Command command,
            int expectedResponseDataLength)
        {
            if (command.Data.Count != 0)
            {
                return InvalidCommandDataLength(nameof(GetBatteryPercent), 0, command.Data.Count);
            }

            VLResult<ParsedResponse<float>, Failure> batteryResult = await _mockDevices.GetBattery(_device);
            if (!batteryResult.TryPick(out ParsedResponse<float> battery, out Failure failure))
            {
                return failure;
            }

            // Rounds and then clamps to 0..100, so 101.6 gives 100 and -3 gives 0. Math.Round
            // rounds midpoints to even by default, so 50.5 gives 50.
            ushort percent = (ushort)Math.Max(0, Math.Min(100, Math.Round(battery.Data)));
            BytesConverterUnion2 percentUnion = new() { UshortValue = percent };
            return CreateResponse(battery.Status, new[] { percentUnion.LowByte, percentUnion.HighByte },
                expectedResponseDataLength);
        }

        private static VLResult<byte[], Failure> GetFirmwareVersion(Command command, int expectedResponseDataLength)
        {
            if (command.Data.Count != 0)
            {
                return InvalidCommandDataLength(nameof(GetFirmwareVersion), 0, command.Data.Count);
            }

            // A fixed answer that does not depend on the device.
            return CreateResponse(CommandStatus.MockStatus(),
                new[] { DEMO_FIRMWARE_VERSION, DEMO_FIRMWARE_MINOR_VERSION }, expectedResponseDataLength);
        }

        private VLResult<byte[], Failure> GetUnitId(Command command, int expectedResponseDataLength)
        {
            if (command.Data.Count != 0)
            {
                return InvalidCommandDataLength(nameof(GetUnitId), 0, command.Data.Count);
            }

            // Two zero bytes followed by the 10 ASCII characters of the ID, 12 bytes in all.
            List<byte> response = new() { 0, 0 };
            response.AddRange(System.Text.Encoding.ASCII.GetBytes(Role == UnitRole.Vlm ? DEMO_VLM_ID : DEMO_VLS_ID));
            return CreateResponse(CommandStatus.MockStatus(), response, expectedResponseDataLength);
        }

        private static VLResult<byte[], Failure> GetZeroCorrection(Command command, int expectedResponseDataLength)
        {
            if (command.Data.Count != 0)
            {
                return InvalidCommandDataLength("GetCorrection", 0, command.Data.Count);
            }

            // Both correction commands answer with a single zero byte.
            return CreateResponse(CommandStatus.MockStatus(), new byte[1], expectedResponseDataLength);
        }

        private async UniTask<VLResult<byte[], Failure>> GetDistance(Command command, int expectedResponseDataLength)
        {
            if (command.Data.Count != 0)
            {
                return InvalidCommandDataLength(nameof(GetDistance), 0, command.Data.Count);
            }

            // This MockDevices call returns a plain ParsedResponse, so there is no failure branch.
            ParsedResponse<double> distance = await _mockDevices.GetDistance(_device);
            // The distance is rounded to an int and written as four bytes, low byte first, between
            // one leading zero and two trailing zeros. For example, 100.4 gives 00 64 00 00 00 00
            // 00.
            BytesConverterUnion4 distanceUnion = new() { IntValue = (int)Math.Round(distance.Data) };
            return CreateResponse(distance.Status,
                new byte[] { 0, distanceUnion.LowByte, distanceUnion.MidByte1, distanceUnion.MidByte2, distanceUnion.HighByte, 0, 0 },
                expectedResponseDataLength);
        }

        private static VLResult<byte[], Failure> CreateNoOpSuccess(int expectedResponseDataLength) =>
            CreateResponse(CommandStatus.MockStatus(), Array.Empty<byte>(), expectedResponseDataLength);

        private async UniTask<VLResult<byte[], Failure>> RunContinuousMeasurement(Command command,
            int expectedResponseDataLength)
        {
            // This only rejects an empty payload; each subcommand handler checks its own exact
            // length.
            if (command.Data.Count < CONTINUOUS_MEASUREMENT_SUBCOMMAND_DATA_LENGTH)
            {
                return InvalidCommandDataLength("ContinuousMeasurement", CONTINUOUS_MEASUREMENT_SUBCOMMAND_DATA_LENGTH,
                    command.Data.Count);
            }

            return command.FirstDataByte switch
            {
                UnitCommands.START_CONTINUOUS_MEASUREMENT_SUBCOMMAND_ID =>
                    await StartContinuousMeasurement(command, expectedResponseDataLength),
                UnitCommands.GET_CONTINUOUS_MEASUREMENT_STATE_SUBCOMMAND_ID =>
                    await GetContinuousMeasurementState(command, expectedResponseDataLength),
                UnitCommands.STOP_CONTINUOUS_MEASUREMENT_SUBCOMMAND_ID =>
                    await StopContinuousMeasurement(command, expectedResponseDataLength),
                UnitCommands.GET_CONTINUOUS_MEASUREMENT_DATA_SUBCOMMAND_ID =>
                    await GetContinuousMeasurementData(command, expectedResponseDataLength),
                UnitCommands.SET_CONTINUOUS_MEASUREMENT_FILTER_SUBCOMMAND_ID =>
                    await SetContinuousMeasurementFilter(command, expectedResponseDataLength),
                _ => new Failure("MockContinuousMeasurementSubcommandNotSupported",
                    $"Mock continuous measurement subcommand '0x{command.FirstDataByte:X2}' is not supported.",
                    FailureType.Error)
            };
        }

        private async UniTask<VLResult<byte[], Failure>> StartContinuousMeasurement(Command command,
            int expectedResponseDataLength)
        {
            if (command.Data.Count != START_CONTINUOUS_MEASUREMENT_COMMAND_DATA_LENGTH)
            {
                return InvalidCommandDataLength(nameof(StartContinuousMeasurement),
                    START_CONTINUOUS_MEASUREMENT_COMMAND_DATA_LENGTH, command.Data.Count);
            }

            // Bytes 1 to 4 form a uint, low byte first; for example, 64 00 00 00 gives 100.
            BytesConverterUnion4 pointCount = new()
            {
                LowByte = command.Data[1],
                MidByte1 = command.Data[2],
                MidByte2 = command.Data[3],
                HighByte = command.Data[4]
            };

            BytesConverterUnion2 zoneRadius = new()
            {
                LowByte = command.Data[5],
                HighByte = command.Data[6]
            };

            // The center is read as a signed short, while the radius is read as unsigned.
            BytesConverterUnion2 zoneCenter = new()
            {
                LowByte = command.Data[7],
                HighByte = command.Data[8]
            };

            // Data[9] is passed unchanged, and any non-zero Data[10] becomes true.
            VLResult<CommandStatus, Failure> startResult = await _mockDevices.StartMeasureContinuous(_device,
                pointCount.UIntValue, zoneRadius.UshortValue, zoneCenter.ShortValue, command.Data[9],
                command.Data[10] != 0);
            if (!startResult.TryPick(out CommandStatus status, out Failure failure))
            {
                return failure;
            }

            // Start answers with the status only, so 0 data bytes must be expected.
            return CreateResponse(status, Array.Empty<byte>(), expectedResponseDataLength);
        }

        private async UniTask<VLResult<byte[], Failure>> GetContinuousMeasurementState(Command command,
            int expectedResponseDataLength)
        {
            if (command.Data.Count != CONTINUOUS_MEASUREMENT_SUBCOMMAND_DATA_LENGTH)
            {
                return InvalidCommandDataLength(nameof(GetContinuousMeasurementState),
                    CONTINUOUS_MEASUREMENT_SUBCOMMAND_DATA_LENGTH, command.Data.Count);
            }

            VLResult<ParsedResponse<IntermediateMeasureData>, Failure> stateResult =
                await _mockDevices.GetMeasureState(_device);
            if (!stateResult.TryPick(out ParsedResponse<IntermediateMeasureData> state, out Failure failure))
            {
                return failure;
            }

            // The state reply is the 12-byte last measure, then a 2-byte points count, then the
            // command code: 15 bytes.
            return CreateResponse(state.Status, AsBytes(state.Data), expectedResponseDataLength);
        }

        private async UniTask<VLResult<byte[], Failure>> StopContinuousMeasurement(Command command,
            int expectedResponseDataLength)
        {
            if (command.Data.Count != CONTINUOUS_MEASUREMENT_SUBCOMMAND_DATA_LENGTH)
            {
                return InvalidCommandDataLength(nameof(StopContinuousMeasurement),
                    CONTINUOUS_MEASUREMENT_SUBCOMMAND_DATA_LENGTH, command.Data.Count);
            }

            VLResult<ParsedResponse<IntermediateMeasureData>, Failure> stopResult =
                await _mockDevices.StopMeasureContinuous(_device);
            if (!stopResult.TryPick(out ParsedResponse<IntermediateMeasureData> state, out Failure failure))
            {
                return failure;
            }

            // Stop answers with the same 15-byte layout as the state subcommand.
            return CreateResponse(state.Status, AsBytes(state.Data), expectedResponseDataLength);
        }

        private async UniTask<VLResult<byte[], Failure>> GetContinuousMeasurementData(Command command,
            int expectedResponseDataLength)
        {
            if (command.Data.Count != GET_CONTINUOUS_MEASUREMENT_DATA_COMMAND_DATA_LENGTH)
            {
                return InvalidCommandDataLength(nameof(GetContinuousMeasurementData),
                    GET_CONTINUOUS_MEASUREMENT_DATA_COMMAND_DATA_LENGTH, command.Data.Count);
            }

            VLResult<ParsedResponse<FinalMeasureDataPackage>, Failure> dataResult =
                await _mockDevices.GetMeasureData(_device, command.Data[1]);
            if (!dataResult.TryPick(out ParsedResponse<FinalMeasureDataPackage> measureData,
                    out Failure failure))
            {
                return failure;
            }

            // The package bytes are padded to the expected length, so the length check in
            // CreateResponse fails only if the package is longer than expected.
            return CreateResponse(measureData.Status, AsBytes(measureData.Data, expectedResponseDataLength),
                expectedResponseDataLength);
        }

        private async UniTask<VLResult<byte[], Failure>> SetContinuousMeasurementFilter(Command command,
            int expectedResponseDataLength)
        {
            if (command.Data.Count != SET_CONTINUOUS_MEASUREMENT_FILTER_COMMAND_DATA_LENGTH)
            {
                return InvalidCommandDataLength(nameof(SetContinuousMeasurementFilter),
                    SET_CONTINUOUS_MEASUREMENT_FILTER_COMMAND_DATA_LENGTH, command.Data.Count);
            }

            VLResult<ParsedResponse<ushort>, Failure> filterResult =
                await _mockDevices.SetDataFilter(_device, command.Data[1]);
            if (!filterResult.TryPick(out ParsedResponse<ushort> filter, out Failure failure))
            {
                return failure;
            }

            // The filter value that MockDevices returns is sent back as two bytes.
            BytesConverterUnion2 filterUnion = new() { UshortValue = filter.Data };
            return CreateResponse(filter.Status, new[] { filterUnion.LowByte, filterUnion.HighByte },
                expectedResponseDataLength);
        }

        private static IReadOnlyCollection<byte> AsBytes(IntermediateMeasureData data)
        {
            // Uses the SingleMeasureData overload; the List return type is what lets this method
            // append to it.
            List<byte> bytes = AsBytes(data.LastMeasure);
            BytesConverterUnion2 pointsCount = new() { ShortValue = data.PointsCount };
            bytes.Add(pointsCount.LowByte);
            bytes.Add(pointsCount.HighByte);
            bytes.Add(data.CmdCode);
            return bytes;
        }

        private static IReadOnlyCollection<byte> AsBytes(FinalMeasureDataPackage package,
            int expectedResponseDataLength)
        {
            // The package ID and data count come first, then 12 bytes per measurement, then zero
            // padding. For example, 3 measurements give 38 bytes, and an expected length of 50
            // adds 12 zeros. A longer package is not truncated.
            List<byte> bytes = new(expectedResponseDataLength) { package.PackageId, package.DataCount };
            foreach (SingleMeasureData data in package.Data)
            {
                bytes.AddRange(AsBytes(data));
            }

            while (bytes.Count < expectedResponseDataLength)
            {
                bytes.Add(0);
            }

            return bytes;
        }

        /// <summary>
        /// Fixed 12-byte layout: the status byte, center (2), MLevel, X, Y, Z (2 each), and
        /// distance (2), each multi-byte value low byte first.
        /// </summary>
        private static List<byte> AsBytes(SingleMeasureData data)
        {
            BytesConverterUnion2 centerUnion = new() { ShortValue = data.Center };
            BytesConverterUnion2 xUnion = new() { ShortValue = data.X };
            BytesConverterUnion2 yUnion = new() { ShortValue = data.Y };
            BytesConverterUnion2 zUnion = new() { ShortValue = data.Z };
            BytesConverterUnion2 distanceUnion = new() { UshortValue = data.Distance };
            return new List<byte>
            {
                AsByte(data.Status),
                centerUnion.LowByte,
                centerUnion.HighByte,
                data.MLevel,
                xUnion.LowByte,
                xUnion.HighByte,
                yUnion.LowByte,
                yUnion.HighByte,
                zUnion.LowByte,
                zUnion.HighByte,
                distanceUnion.LowByte,
                distanceUnion.HighByte
            };
        }

        /// <summary>
        /// The bit mapping is: bit 0 max points, bit 1 timeout, bit 3 central point in zone, bit 6
        /// overflow, bit 7 marker normal. Bits 2, 4 and 5 stay zero. For example, timeout plus
        /// overflow gives 0x42.
        /// </summary>
        private static byte AsByte(MeasureStatus status)
        {
            byte value = 0;
            if (status.IsMaxPoints)
            {
                value |= 0b00000001;
            }

            if (status.IsTimeout)
            {
                value |= 0b00000010;
            }

            if (status.IsCentralPointInZone)
            {
                value |= 0b00001000;
            }

            if (status.IsOverflow)
            {
                value |= 0b01000000;
            }

            if (status.IsMarkerNormal)
            {
                value |= 0b10000000;
            }

            return value;
        }

        private static VLResult<byte[], Failure> CreateResponse(CommandStatus status, IReadOnlyCollection<byte> data,
            int expectedResponseDataLength)
        {
            // The data must match the expected count exactly; no handler truncates or pads here.
            if (data.Count != expectedResponseDataLength)
            {
                return new Failure("MockUnitResponseDataLength",
                    $"Mock response expects {expectedResponseDataLength} data bytes, generated {data.Count}.",
                    FailureType.Error);
            }

            // The capacity covers the status byte and the checksum around the data.
            List<byte> response = new(data.Count + 2) { status.AsByte };
            response.AddRange(data);
            // The checksum is the sum of the status and data bytes, wrapping modulo 256 in the
            // default unchecked context. For example, status 01 with data FF 02 sums to 0x102,
            // giving a checksum of 02.
            byte checksum = 0;
            foreach (byte responseByte in response)
            {
                checksum += responseByte;
            }

            response.Add(checksum);
            return response.ToArray();
        }

        /// <summary>
        /// The failure code embeds the command name, for example MockGetUnitIdInvalidCommand.
        /// </summary>
        private static Failure InvalidCommandDataLength(string commandName, int expectedLength, int actualLength) =>
            new($"Mock{commandName}InvalidCommand", $"{commandName} expects {expectedLength} data bytes, received {actualLength}.",
                FailureType.Error);
    }
}
