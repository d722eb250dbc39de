/*
 * Runs single commands and multi-step routines against the VLM and VLS measuring units, checks
 * their answers, and writes the decoded values (battery, firmware, id, link quality, distance,
 * angle, laser reading) back onto the Device objects. Every command-sending path first passes
 * through Validate, and feature-gated ones also through ValidateSupportedFeature, before any
 * UnitCommands call is awaited. Results travel as VLResult or VLOption values, so command failures
 * are returned rather than thrown, while null Device, Devices or Dimensions arguments raise
 * ArgumentNullException. Operations on a Devices pair run both units concurrently and fold their
 * results into one answer. Angle readings share per-device filter state through SinCosFilter and
 * the device's stored Cos and Sin.
 */
using API.Bluetooth;
using API.CommandProtocol;
using API.UnitCommands;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace API.DeviceService
{
    /// <summary>
    /// Provides low-level operations on connected measuring units.
    /// </summary>
    public static class DeviceOperations
    {
        /// <summary>
        /// Scales the raw voltage reading of older units before ConvertVoltageToBatteryLevel sorts
        /// it into charge bands.
        /// </summary>
        private const float BATTERY_CHARGE_CONVERSION_FACTOR = 0.0074157715f;
        /// <summary>
        /// Number of link-quality reads RefreshConnectionQuality makes while the answer stays None;
        /// the last answer is kept even if it is still None.
        /// </summary>
        private const int CONNECTION_QUALITY_NONE_ATTEMPTS = 3;
        /// <summary>
        /// Pause between a None reading and the next link-quality read; it uses the caller's token,
        /// so cancelling during the pause ends the method.
        /// </summary>
        private const int CONNECTION_QUALITY_NONE_RECHECK_DELAY_MS = 500;
        /// <summary>
        /// Per-read timeout applied through a linked token source; its expiry does not count as
        /// caller cancellation.
        /// </summary>
        private const int CONNECTION_QUALITY_READ_TIMEOUT_MS = 1000;
        /// <summary>
        /// Upper bound on RunMeasurement calls inside the adjustment loop of Measure; the extra
        /// reading at accumulation time 1 after the loop is not counted.
        /// </summary>
        private const int MAX_ACCUMULATION_ADJUSTMENT_ATTEMPTS = 5;
        /// <summary>
        /// MLevel value treated as saturation; depending on the path in Measure it triggers a
        /// retry, an overflow failure, or a follow-up reading at accumulation time 1.
        /// </summary>
        private const byte MEASUREMENT_OVERFLOW_LEVEL = 255;
        /// <summary>
        /// In the non-recalculating path of Measure, levels below this value also trigger an
        /// accumulation-time adjustment.
        /// </summary>
        private const byte MINIMUM_MEASUREMENT_LEVEL = 100;
        /// <summary>
        /// Strict bounds are exclusive: only levels 161 through 179 count as normal when strict is
        /// set.
        /// </summary>
        private const byte STRICT_MEASUREMENT_LEVEL_MIN = 160;
        private const byte STRICT_MEASUREMENT_LEVEL_MAX = 180;
        /// <summary>
        /// Normal bounds are exclusive as well, accepting 101 through 219; a level of 200 passes
        /// here but not under the strict range.
        /// </summary>
        private const byte NORMAL_MEASUREMENT_LEVEL_MIN = 100;
        private const byte NORMAL_MEASUREMENT_LEVEL_MAX = 220;

        /// <summary>
        /// Older units report a voltage that is banded into coarse steps, while new units report a
        /// percentage that is scaled to a fraction, e.g. 85 becomes 0.85. The result is stored on
        /// device.Battery and also returned.
        /// </summary>
        public static async UniTask<VLResult<float, Failure>> RefreshBattery(Device device, CancellationToken cancellationToken)
        {
            if (!Validate(device, out var unit, out var failure))
                return failure;

            var batteryResult = device.IsNewUnit
                ? await UnitCommands.UnitCommands.GetBatteryPercent(unit, cancellationToken)
                : await UnitCommands.UnitCommands.GetBatteryVoltage(unit, cancellationToken);

            if (!batteryResult.TryPick(out var batteryResponse, out failure))
                return failure;

            var batteryLevel = device.IsNewUnit
                ? batteryResponse.Data / 100f
                : ConvertVoltageToBatteryLevel(batteryResponse.Data);

            device.Battery = batteryLevel;
            return batteryLevel;
        }

        /// <summary>
        /// Reads the firmware byte pair and formats it through ApplyFirmware, which also updates
        /// device.Firmware and device.FirmwareVersion as a side effect.
        /// </summary>
        public static async UniTask<VLResult<string, Failure>> RefreshFirmware(Device device, CancellationToken cancellationToken)
        {
            if (!Validate(device, out var unit, out var failure))
                return failure;

            var firmwareResult = await UnitCommands.UnitCommands.GetFirmwareVersion(unit, cancellationToken);

            if (!firmwareResult.TryPick(out var firmwareResponse, out failure))
                return failure;

            return ApplyFirmware(device, firmwareResponse.Data);
        }

        /// <summary>
        /// Firmware is read before the id because the id command takes a flag that depends on
        /// whether the hardware version parses as Basic4. Firmware fields are written to the device
        /// only after the id read also succeeds, so a failed id read leaves them untouched.
        /// </summary>
        public static async UniTask<VLResult<(string Id, string Firmware), Failure>> RefreshUnitInfo(Device device, CancellationToken cancellationToken)
        {
            if (!Validate(device, out var unit, out var failure))
                return failure;

            var firmwareResult = await UnitCommands.UnitCommands.GetFirmwareVersion(unit, cancellationToken);

            if (!firmwareResult.TryPick(out var firmwareResponse, out failure))
                return failure;

            (byte HardwareVersion, byte SubVersion) firmware = firmwareResponse.Data;
            // Same divider rule as ApplyFirmware, so the major number used for the Basic4 check
            // matches the one later shown in the text.
            var firmwareDivider = GetFirmwareDivider(firmware.HardwareVersion);
            var isBasic = Devices.ParseFirmwareVersion(firmware.HardwareVersion / firmwareDivider) == DeviceFirmwareVersion.Basic4;
            var idResult = await UnitCommands.UnitCommands.GetId(unit, isBasic, cancellationToken);

            if (!idResult.TryPick(out var idResponse, out failure))
                return failure;

            var id = ParseId(idResponse.Data);
            var firmwareText = ApplyFirmware(device, firmware);
            // Example: id "ABC123" with firmware "4.5.2" gives "ABC123 (ver. 4.5.2)".
            device.FormattedIDAndFirmware = $"{id} (ver. {firmwareText})";

            // A device with no address yet takes the firmware text as its Address; a non-empty
            // address is left as it is.
            if (device.Address == string.Empty)
                device.Address = firmwareText;

            return (id, firmwareText);
        }

        /// <summary>
        /// Demo-firmware devices get a value from the mock device set instead of Bluetooth. Real
        /// devices are polled up to three times, each read bounded by its own timeout, and polling
        /// stops at the first answer other than None; the final answer, None included, is stored on
        /// device.ConnectionQuality.
        /// </summary>
        public static async UniTask<VLResult<BluetoothConnectionQulaity, Failure>> RefreshConnectionQuality(Device device, CancellationToken cancellationToken)
        {
            if (!Validate(device, out var unit, out var failure))
                return failure;

            if (device.FirmwareVersion == DeviceFirmwareVersion.Demo)
            {
                var mockConnectionQuality = Devices.Instance.MockDevices.GetConnectionQuality(device);
                device.ConnectionQuality = mockConnectionQuality;
                return mockConnectionQuality;
            }

            var connectionQuality = BluetoothConnectionQulaity.None;

            for (var attempt = 0; attempt < CONNECTION_QUALITY_NONE_ATTEMPTS; attempt++)
            {
                // The linked source ends a read on either the caller's cancellation or the
                // per-read timeout, and the using block disposes it on each attempt.
                using (var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    readCancellation.CancelAfter(CONNECTION_QUALITY_READ_TIMEOUT_MS);
                    connectionQuality = await UnitBleService.Instance.GetConnectionQuality(unit.PeripheralId, readCancellation.Token);

                    // Only the caller's token is checked here, so a read ended by its own timeout
                    // falls through and its result is judged like any other.
                    if (cancellationToken.IsCancellationRequested)
                        return CancelledFailure(unit);

                    // The attempt check skips the pause after the final read, so a device that
                    // stays None returns right after the third read instead of waiting another 500
                    // ms.
                    if (connectionQuality != BluetoothConnectionQulaity.None || attempt == CONNECTION_QUALITY_NONE_ATTEMPTS - 1)
                        break;

                    // SuppressCancellationThrow turns cancellation during the pause into a true
                    // flag rather than an OperationCanceledException.
                    bool wasCancelled = await UniTask.Delay(
                        CONNECTION_QUALITY_NONE_RECHECK_DELAY_MS,
                        ignoreTimeScale: false,
                        PlayerLoopTiming.Update,
                        cancellationToken).SuppressCancellationThrow();

                    if (wasCancelled)
                        return CancelledFailure(unit);
                }
            }

            device.ConnectionQuality = connectionQuality;
            return connectionQuality;
        }

        /// <summary>
        /// Sends the LCD setting to each connected unit of the pair concurrently. Units whose
        /// firmware does not support LCD are skipped rather than failing the call; any other
        /// failure is returned.
        /// </summary>
        public static async UniTask<VLOption<Failure>> ConfigureLCD(
            Devices devices,
            LCDConfig config,
            CancellationToken cancellationToken)
        {
            if (devices == null)
                throw new ArgumentNullException(nameof(devices));

            // Capacity 2 matches the at most two units in a pair.
            var operations = new List<UniTask<VLResult<CommandStatus, Failure>>>(2);

            if (devices.VLM.IsConnected)
                operations.Add(ConfigureLCD(devices.VLM, config, cancellationToken));

            if (devices.VLS.IsConnected)
                operations.Add(ConfigureLCD(devices.VLS, config, cancellationToken));

            // Only the error side matters here; the count of units that accepted the setting is
            // discarded.
            if ((await RunUnitConfigurations(operations)).TryError(out var failure))
                return failure;

            return new OneOf.Types.None();
        }

        /// <summary>
        /// Rejects units without SupportsAdvancedFeatures with a NotSupported failure, which the
        /// pair overload tolerates.
        /// </summary>
        public static async UniTask<VLResult<CommandStatus, Failure>> ConfigureLCD(
            Device device,
            LCDConfig config,
            CancellationToken cancellationToken)
        {
            if (!ValidateSupportedFeature(device, UnitFeature.LCD, out var unit, out var failure))
                return failure;

            return await UnitCommands.UnitCommands.SetLCDConfig(unit, config, cancellationToken);
        }

        /// <summary>
        /// Same concurrent pattern as ConfigureLCD for the distance module power. The shared
        /// setting IsLDMTurnedOn is updated only when at least one unit accepted the command; if no
        /// unit is connected or all report NotSupported, the setting keeps its old value and the
        /// call still succeeds.
        /// </summary>
        public static async UniTask<VLOption<Failure>> ConfigureLDMPower(
            Devices devices,
            bool isEnabled,
            CancellationToken cancellationToken)
        {
            if (devices == null)
                throw new ArgumentNullException(nameof(devices));

            var operations = new List<UniTask<VLResult<CommandStatus, Failure>>>(2);

            if (devices.VLM.IsConnected)
                operations.Add(ConfigureLDMPower(devices.VLM, isEnabled, cancellationToken));

            if (devices.VLS.IsConnected)
                operations.Add(ConfigureLDMPower(devices.VLS, isEnabled, cancellationToken));

            if (!(await RunUnitConfigurations(operations)).TryPick(out var successfulConfigurations, out var failure))
                return failure;

            if (successfulConfigurations > 0)
                Settings.Instance.IsLDMTurnedOn = isEnabled;

            return new OneOf.Types.None();
        }

        /// <summary>
        /// Power control is gated on HasDistanceCheck, the same flag ReadDistance requires.
        /// </summary>
        public static async UniTask<VLResult<CommandStatus, Failure>> ConfigureLDMPower(
            Device device,
            bool isEnabled,
            CancellationToken cancellationToken)
        {
            if (!ValidateSupportedFeature(device, UnitFeature.Distance, out var unit, out var failure))
                return failure;

            return await UnitCommands.UnitCommands.SetLDMPower(unit, isEnabled, cancellationToken);
        }

        /// <summary>
        /// Both turn-off commands run to completion concurrently; afterwards the first failure in
        /// VLM-then-VLS order is returned, so a VLS failure is reported only when the VLM succeeded
        /// or was not connected.
        /// </summary>
        public static async UniTask<VLOption<Failure>> TurnOffUnits(
            Devices devices,
            CancellationToken cancellationToken)
        {
            if (devices == null)
                throw new ArgumentNullException(nameof(devices));

            var operations = new List<UniTask<VLOption<Failure>>>(2);

            if (devices.VLM.IsConnected)
                operations.Add(TurnOffUnit(devices.VLM, cancellationToken));

            if (devices.VLS.IsConnected)
                operations.Add(TurnOffUnit(devices.VLS, cancellationToken));

            var results = await UniTask.WhenAll(operations);

            foreach (var result in results)
            {
                if (result.TryPick(out var failure))
                    return failure;
            }

            return new OneOf.Types.None();
        }

        /// <summary>
        /// Needs only a bound, role-matching, ready client; no firmware feature check applies.
        /// </summary>
        private static async UniTask<VLOption<Failure>> TurnOffUnit(
            Device device,
            CancellationToken cancellationToken)
        {
            if (!Validate(device, out var unit, out var failure))
                return failure;

            return await UnitCommands.UnitCommands.TurnOff(unit, cancellationToken);
        }

        /// <summary>
        /// Awaits all configuration commands together and counts the successes. A NotSupported
        /// feature failure is skipped without counting, while the first other failure in list order
        /// is returned at once, discarding the count. Example: VLM succeeds and VLS reports
        /// NotSupported, giving 1; if VLS reports UnknownFirmware instead, that failure is
        /// returned.
        /// </summary>
        private static async UniTask<VLResult<int, Failure>> RunUnitConfigurations(
            IReadOnlyCollection<UniTask<VLResult<CommandStatus, Failure>>> operations)
        {
            // An empty list yields a zero count, which callers treat as success.
            if (operations.Count == 0)
                return 0;

            var results = await UniTask.WhenAll(operations);
            var successfulConfigurations = 0;

            foreach (var result in results)
            {
                if (result.TryPick(out _, out var failure))
                {
                    successfulConfigurations++;
                    continue;
                }

                if (failure is not UnitFeatureFailure featureFailure || featureFailure.Code != UnitFeatureErrorCode.NotSupported)
                    return failure;
            }

            return successfulConfigurations;
        }

        /// <summary>
        /// Reads the unit's four-byte distance payload and reinterprets it as an int through
        /// BytesConverterUnion4; the value is not scaled or checked here.
        /// </summary>
        public static async UniTask<VLResult<int, Failure>> ReadDistance(
            Device device,
            CancellationToken cancellationToken)
        {
            if (!ValidateSupportedFeature(device, UnitFeature.Distance, out var unit, out var failure))
                return failure;

            var distanceResult = await 
                UnitCommands.UnitCommands.GetDistance(unit, cancellationToken);

            if (!distanceResult.TryPick(out var distanceResponse, out failure))
                return failure;

            return new BytesConverterUnion4(distanceResponse.Data).IntValue;
        }

        /// <summary>
        /// Turns the distance module on for the connected units first when the shared setting says
        /// it is off, then reads both units. A failure while powering on is returned before any
        /// distance read.
        /// </summary>
        public static async UniTask<VLResult<(int VlmDistance, int VlsDistance), Failure>> ReadUnitSetDistance(
            Devices devices, 
            CancellationToken cancellationToken)
        {
            if (devices == null)
                throw new ArgumentNullException(nameof(devices));

            if (!Settings.Instance.IsLDMTurnedOn)
            {
                if ((await ConfigureLDMPower(devices, isEnabled: true, cancellationToken)).TryPick(out var failure))
                    return failure;
            }

            return await ReadUnitSetDistance(devices.VLM, devices.VLS, cancellationToken);
        }

        /// <summary>
        /// Stores only the VLM distance into the BetweenUnits field; the VLS value is returned but
        /// not written to dimensions. dimensions is checked before any unit command runs.
        /// </summary>
        public static async UniTask<VLResult<(int VlmDistance, int VlsDistance), Failure>> RefreshSmartDistance(
            Devices devices,
            Dimensions dimensions,
            CancellationToken cancellationToken)
        {
            if (dimensions == null)
                throw new ArgumentNullException(nameof(dimensions));

            if (!(await ReadUnitSetDistance(devices, cancellationToken)).TryPick(out var distances, out var failure))
            {
                return failure;
            }

            dimensions.SetFieldValue(DimensionsFields.BetweenUnits, distances.VlmDistance);
            return distances;
        }

        /// <summary>
        /// Both reads run concurrently; if both fail, the VLM failure is the one returned.
        /// </summary>
        private static async UniTask<VLResult<(int VlmDistance, int VlsDistance), Failure>> ReadUnitSetDistance(
            Device vlmDevice, Device vlsDevice, CancellationToken cancellationToken)
        {
            var (vlmDistanceResult, vlsDistanceResult) = await UniTask.WhenAll(
                ReadDistance(vlmDevice, cancellationToken),
                ReadDistance(vlsDevice, cancellationToken));

            if (!vlmDistanceResult.TryPick(out var vlmDistance, out var failure))
                return failure;

            if (!vlsDistanceResult.TryPick(out var vlsDistance, out failure))
                return failure;

            return (vlmDistance, vlsDistance);
        }

        /// <summary>
        /// Common precondition for command-sending operations: a null device throws, and otherwise
        /// the checks run in a fixed order (client bound, role matching the device type, client
        /// state Ready), returning the first failure found. On success unit is the device's client
        /// and failure is null.
        /// </summary>
        private static bool Validate(Device device, out UnitClient unit, out Failure failure)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            unit = device.Client;

            if (unit == null)
            {
                failure = new UnitConnectionFailure(
                    UnitConnectionErrorCode.ClientNotBound,
                    device,
                    null);
                return false;
            }

            if (!Matches(unit.Role, device.Type))
            {
                failure = new Failure(
                    "UnitRoleMismatch",
                    $"Unit role '{unit.Role}' does not match device type '{device.Type}'.",
                    FailureType.Error);
                return false;
            }

            if (unit.State != UnitClientState.Ready)
            {
                failure = new UnitConnectionFailure(
                    UnitConnectionErrorCode.ClientNotReady,
                    device,
                    unit);
                return false;
            }

            failure = null;
            return true;
        }

        /// <summary>
        /// Only the Vlm/Vlm and Vls/Vls pairings match; any other role or device type fails
        /// validation.
        /// </summary>
        private static bool Matches(UnitRole role, VlDeviceType deviceType)
        {
            return role == UnitRole.Vlm && deviceType == VlDeviceType.Vlm
                || role == UnitRole.Vls && deviceType == VlDeviceType.Vls;
        }

        /// <summary>
        /// Unknown firmware is reported before the support flag is looked at, so a device whose
        /// FirmwareVersion is Unknown gets UnknownFirmware even for a feature it would support;
        /// RunUnitConfigurations does not skip that code.
        /// </summary>
        private static bool ValidateFeature(UnitClient unit, Device device, UnitFeature feature, bool isSupported, out UnitFeatureFailure failure)
        {
            if (device.FirmwareVersion == DeviceFirmwareVersion.Unknown)
            {
                failure = new UnitFeatureFailure(UnitFeatureErrorCode.UnknownFirmware,
                                                 feature,
                                                 unit.Role,
                                                 device.FirmwareVersion);
                return false;
            }

            if (!isSupported)
            {
                failure = new UnitFeatureFailure(UnitFeatureErrorCode.NotSupported,
                                                 feature,
                                                 unit.Role,
                                                 device.FirmwareVersion);
                return false;
            }

            failure = null;
            return true;
        }

        /// <summary>
        /// Runs Validate first, then maps the feature to the device flag that gates it; features
        /// not listed in the switch are treated as unsupported.
        /// </summary>
        private static bool ValidateSupportedFeature(
            Device device,
            UnitFeature feature,
            out UnitClient unit,
            out Failure failure)
        {
            if (!Validate(device, out unit, out failure))
                return false;

            bool isSupported = feature switch
            {
                UnitFeature.LCD => device.SupportsAdvancedFeatures,
                UnitFeature.Distance => device.HasDistanceCheck,
                UnitFeature.ContinuousMeasurement => device.IsNewUnit,
                _ => false
            };

            if (!ValidateFeature(unit, device, feature, isSupported, out var featureFailure))
            {
                failure = featureFailure;
                return false;
            }

            failure = null;
            return true;
        }

        /// <summary>
        /// Splits the hardware byte into major and minor digits with GetFirmwareDivider and appends
        /// the sub-version. Example: bytes (45, 2) use divider 10 and give "4.5.2"; bytes (123, 7)
        /// use divider 100 and give "1.23.7". The major number alone selects
        /// device.FirmwareVersion.
        /// </summary>
        private static string ApplyFirmware(Device device, (byte HardwareVersion, byte SubVersion) firmware)
        {
            var firmwareDivider = GetFirmwareDivider(firmware.HardwareVersion);
            var hardwareVersion = firmware.HardwareVersion / firmwareDivider;
            var firmwareText = $"{hardwareVersion}.{firmware.HardwareVersion % firmwareDivider}.{firmware.SubVersion}";
            device.Firmware = firmwareText;
            device.FirmwareVersion = Devices.ParseFirmwareVersion(hardwareVersion);
            return firmwareText;
        }

        /// <summary>
        /// Values below 100 carry one minor digit and larger values two.
        /// </summary>
        private static int GetFirmwareDivider(byte version)
        {
            return version < 100 ? 10 : 100;
        }

        /// <summary>
        /// Maps byte values 10 to 15 to the letters A to F and casts every other byte directly to
        /// its character, e.g. 0x35 becomes '5'. The first two characters are dropped and at most
        /// ten are kept, then the text is upper-cased.
        /// </summary>
        private static string ParseId(IEnumerable<byte> id)
        {
            return new string(id
                .Select(value => value switch
                {
                    10 => 'A',
                    11 => 'B',
                    12 => 'C',
                    13 => 'D',
                    14 => 'E',
                    15 => 'F',
                    _ => (char)value,
                })
                .Skip(2)
                .Take(10)
                .ToArray())
                .ToUpperInvariant();
        }

        /// <summary>
        /// Bands the scaled voltage into five fixed levels rather than a continuous percentage; the
        /// bands are checked from the top, so a scaled value of 370 is above 365 but not 380 and
        /// yields 0.75, and anything at or below 320 yields 0.1.
        /// </summary>
        private static float ConvertVoltageToBatteryLevel(float voltage)
        {
            var percent = voltage * BATTERY_CHARGE_CONVERSION_FACTOR;

            return percent switch
            {
                > 380f => 1f,
                > 365f => 0.75f,
                > 345f => 0.5f,
                > 320f => 0.25f,
                _ => 0.1f,
            };
        }

        /// <summary>
        /// Builds the Warning-level failure returned when the caller cancels a link-quality poll,
        /// naming the unit's peripheral id.
        /// </summary>
        private static BleFailure CancelledFailure(UnitClient unit)
        {
            return new BleFailure(
                "UnitOperationCancelled",
                $"Operation with unit '{unit.PeripheralId}' was cancelled.",
                BleErrorCode.Cancelled,
                FailureType.Warning,
                unit.PeripheralId);
        }

        /// <summary>
        /// Tells callers whether a failed measurement is worth retrying: the device's client must
        /// still be Ready, and the failure must be a DeviceServiceError, a UnitError, a BLE GATT
        /// failure or timeout, or the unit's command-not-completed failure. A null device or a
        /// client in any other state gives false whatever the failure.
        /// </summary>
        internal static bool IsRecoverableMeasurementFailure(Device device, Failure failure)
        {
            if (device == null || device.Client?.State != UnitClientState.Ready)
                return false;

            return failure is DeviceServiceError
                || failure is UnitError
                || (failure is BleFailure bleFailure
                    && (bleFailure.Code == BleErrorCode.GattFailure
                        || bleFailure.Code == BleErrorCode.Timeout))
                || failure?.Name == UnitCommands.UnitCommands.UNIT_COMMAND_NOT_COMPLETED_FAILURE_NAME;
        }

        /// <summary>
        /// Takes a measurement and tunes the accumulation time over up to five RunMeasurement calls
        /// using the returned MLevel, with rules chosen by recalculateAccumulationTime. The chosen
        /// reading is converted to a quality, applied to the device (optionally through the angle
        /// filter) and returned with the accumulation time recorded for it and the command status.
        /// </summary>
        public static async UniTask<VLResult<(MeasureData Measure, uint AccumulationTime, CommandStatus Status), Failure>> Measure(
            Device device,
            MeasureSettings settings,
            uint accumulationTime,
            bool recalculateAccumulationTime,
            bool strict,
            uint? angleFilterLevel,
            CancellationToken cancellationToken)
        {
            if (!Validate(device, out var unit, out var failure))
                return failure;

            // Placeholder result replaced by the loop; it holds either the chosen response with
            // its accumulation time or a failure.
            VLResult<(ParsedResponse<MeasureData> Response, uint AccumulationTime), 
                Failure> result = new Failure(nameof(Measure),
                    "Measurement was not completed.", FailureType.Warning);

            var attempts = 0;

            do
            {
                // The accumulation time is sent as ushort, and a failed command ends Measure
                // immediately with its failure.
                var measureResult = await UnitCommands.UnitCommands.RunMeasurement(
                    unit,
                    settings,
                    (ushort)accumulationTime,
                    cancellationToken);

                attempts++;

                if (!measureResult.TryPick(out var measureResponse, out failure))
                    return failure;

                // When recalculateAccumulationTime is false, a level that is saturated or below
                // MINIMUM_MEASUREMENT_LEVEL still makes the code compute a new time and retry
                // until the attempt limit is hit; any other level is accepted on the first
                // reading.
                if (!recalculateAccumulationTime)
                {
                    if (measureResponse.Data.MLevel == MEASUREMENT_OVERFLOW_LEVEL
                        || measureResponse.Data.MLevel < MINIMUM_MEASUREMENT_LEVEL)
                    {
                        accumulationTime = CalculateAccumulationTime(device,
                                                                     measureResponse.Data.MLevel,
                                                                     accumulationTime);

                        // Retries wait one frame. On the fifth attempt a saturated level becomes
                        // an AccumulationTimeError warning, while a still-low level falls through
                        // and is accepted with the newly computed time stored beside it.
                        if (attempts < MAX_ACCUMULATION_ADJUSTMENT_ATTEMPTS)
                        {
                            await UniTask.NextFrame();
                            continue;
                        }

                        if (measureResponse.Data.MLevel == MEASUREMENT_OVERFLOW_LEVEL)
                        {
                            result = new Failure("AccumulationTimeError",
                                "Measurement overflow. Increase the distance between units.",
                                FailureType.Warning);
                            break;
                        }
                    }

                    result = (measureResponse, accumulationTime);
                    break;
                }

                // In the recalculating path a reading is accepted only when its level lies inside
                // the chosen range and the status marker is normal.
                bool isMeasurementLevelNormal;

                if (!strict)
                {
                    isMeasurementLevelNormal = measureResponse.Data.MLevel > NORMAL_MEASUREMENT_LEVEL_MIN
                            && measureResponse.Data.MLevel < NORMAL_MEASUREMENT_LEVEL_MAX;
                }
                else
                {
                    isMeasurementLevelNormal = measureResponse.Data.MLevel > STRICT_MEASUREMENT_LEVEL_MIN
                            && measureResponse.Data.MLevel < STRICT_MEASUREMENT_LEVEL_MAX;
                }

                if (isMeasurementLevelNormal && measureResponse.Status.IsMarkerNormal)
                {
                    result = (measureResponse, accumulationTime);
                    break;
                }

                // The reading is kept with the time it was taken at before the time is recomputed,
                // so if all five attempts miss the range the fifth reading is returned.
                result = (measureResponse, accumulationTime);
                accumulationTime = CalculateAccumulationTime(device,
                                                             measureResponse.Data.MLevel,
                                                             accumulationTime);

                await UniTask.NextFrame();

            } while (attempts < MAX_ACCUMULATION_ADJUSTMENT_ATTEMPTS);

            if (!result.TryPick(out var selectedMeasurement, out failure))
                return failure;

            // A saturated reading taken at any time other than 1 is replaced by a new reading at
            // accumulation time 1, whose status and data then feed the quality and device update.
            if (selectedMeasurement.Response.Data.MLevel == MEASUREMENT_OVERFLOW_LEVEL
                && selectedMeasurement.AccumulationTime != 1)
            {
                var filterResult = await UnitCommands.UnitCommands.RunMeasurement(
                    unit,
                    settings,
                    1,
                    cancellationToken);

                if (!filterResult.TryPick(out var filterResponse, out failure))
                    return failure;

                selectedMeasurement = (filterResponse, 1);
            }

            var quality = GetMeasurementQuality(selectedMeasurement.Response.Status);
            var measurement = ApplyMeasurement(device, 
                                               selectedMeasurement.Response.Data,
                                               quality,
                                               angleFilterLevel);

            return (measurement,
                    selectedMeasurement.AccumulationTime,
                    selectedMeasurement.Response.Status);
        }

        /// <summary>
        /// Requires continuous-measurement support (IsNewUnit) and, when useLdm is set, also the
        /// distance feature; the start command is sent only after both checks pass.
        /// </summary>
        public static async UniTask<VLResult<CommandStatus, Failure>> BeginContinuousMeasurement(
            Device device,
            uint accumulationTime,
            ushort timeout,
            short pointsCount,
            byte minStep,
            bool useLdm,
            CancellationToken cancellationToken)
        {
            if (!ValidateContinuousMeasurement(device, out var unit, out var failure))
                return failure;

            if (useLdm
                && !ValidateFeature(unit, device,
                    UnitFeature.Distance, device.HasDistanceCheck, out var distanceFailure))
            {
                return distanceFailure;
            }

            return await UnitCommands.UnitCommands.StartContinuousMeasurement(
                unit,
                accumulationTime,
                timeout,
                pointsCount,
                minStep,
                useLdm,
                cancellationToken);
        }

        /// <summary>
        /// Polls the running continuous measurement and mirrors its last point onto the device
        /// without resetting the angle filter.
        /// </summary>
        public static async UniTask<VLResult<IntermediateMeasureData, Failure>> RefreshContinuousMeasurementState(
            Device device,
            CancellationToken cancellationToken)
        {
            if (!ValidateContinuousMeasurement(device, out var unit, out var failure))
                return failure;

            var stateResult = await UnitCommands.UnitCommands.GetContinuousMeasurementState(unit, cancellationToken);

            if (!stateResult.TryPick(out var stateResponse, out failure))
                return failure;

            return ApplyContinuousMeasurement(device, 
                                              stateResponse.Data,
                                              GetMeasurementQuality(stateResponse.Status),
                                              clearFilter: false);
        }

        /// <summary>
        /// Stops the continuous measurement and applies its last point like the state poll, but
        /// also reseeds the device's angle filter with that final cos and sin.
        /// </summary>
        public static async UniTask<VLResult<IntermediateMeasureData, Failure>> EndContinuousMeasurement(
            Device device,
            CancellationToken cancellationToken)
        {
            if (!ValidateContinuousMeasurement(device, out var unit, out var failure))
                return failure;

            var stopResult = await UnitCommands.UnitCommands.StopContinuousMeasurement(unit, cancellationToken);

            if (!stopResult.TryPick(out var stopResponse, out failure))
                return failure;

            return ApplyContinuousMeasurement(device, 
                                              stopResponse.Data,
                                              GetMeasurementQuality(stopResponse.Status),
                                              clearFilter: true);
        }

        /// <summary>
        /// Fetches one block of recorded continuous data by block id and count and returns the
        /// unit's package unchanged; the device is not updated.
        /// </summary>
        public static async UniTask<VLResult<FinalMeasureDataPackage, Failure>> ReadContinuousMeasurementData(
            Device device,
            byte blockId,
            int blockDataCount,
            CancellationToken cancellationToken)
        {
            if (!ValidateContinuousMeasurement(device, out var unit, out var failure))
                return failure;

            var dataResult = await UnitCommands.UnitCommands.GetContinuousMeasurementData(
                unit,
                blockId,
                blockDataCount,
                cancellationToken);

            if (!dataResult.TryPick(out var dataResponse, out failure))
                return failure;

            return dataResponse.Data;
        }

        /// <summary>
        /// Sends a filter level to the unit's continuous mode and returns the ushort value the unit
        /// replies with.
        /// </summary>
        public static async UniTask<VLResult<ushort, Failure>> ConfigureContinuousMeasurementFilter(
            Device device,
            byte filterLevel,
            CancellationToken cancellationToken)
        {
            if (!ValidateContinuousMeasurement(device, out var unit, out var failure))
                return failure;

            var filterResult = await UnitCommands.UnitCommands.SetContinuousMeasurementFilter(
                unit,
                filterLevel,
                cancellationToken);

            return filterResult.TryPick(out var response, out failure)
                ? response.Data
                : failure;
        }

        /// <summary>
        /// Older units use the old algorithm, which takes the time as ushort; new units pass the
        /// full uint.
        /// </summary>
        private static uint CalculateAccumulationTime(Device device, byte measurementLevel, uint accumulationTime)
        {
            return !device.IsNewUnit
                ? TelmeZaAlgorithms.CalculateAccumulationTimeOld(measurementLevel, (ushort)accumulationTime)
                : TelmeZaAlgorithms.CalculateAccumulationTimeNew(measurementLevel, accumulationTime);
        }

        /// <summary>
        /// With an angle filter level, cos and sin go through the device's filter, which stores the
        /// filtered pair on the device, and the returned data carries the filtered values. Without
        /// one, the raw pair is stored on the device and the data is returned as read.
        /// </summary>
        private static MeasureData ApplyMeasurement(Device device, MeasureData data,
            MeasurementQuality quality, uint? angleFilterLevel)
        {
            var (cos, sin) = data.CosSin;

            if (angleFilterLevel.HasValue)
            {
                (cos, sin) = ApplyFilteredAngle(device, cos, sin, angleFilterLevel.Value);
                data = data.With(cos, sin);
            }
            else
            {
                device.Cos = cos;
                device.Sin = sin;
            }

            // Center is divided by 1000 and offset by the second element of LASER_VALUE_BOUNDARY;
            // e.g. a Center of 12500 gives 12.5 minus that value.
            device.LaserValue = data.Center / 1000.0 - Measurement.LASER_VALUE_BOUNDARY.Item2;
            device.LaserQuality = quality;

            return data;
        }

        /// <summary>
        /// Copies the last point's cos, sin, laser value and quality to the device; clearFilter is
        /// true only from EndContinuousMeasurement.
        /// </summary>
        private static IntermediateMeasureData ApplyContinuousMeasurement(Device device,
            IntermediateMeasureData data, MeasurementQuality quality, bool clearFilter)
        {
            var (cos, sin) = data.LastMeasure.CosSin;
            device.Cos = cos;
            device.Sin = sin;
            device.LaserValue = data.LastMeasure.Center / 1000.0 - Measurement.LASER_VALUE_BOUNDARY.Item2;
            device.LaserQuality = quality;

            if (clearFilter)
                device.SinCosFilter.ClearWith(cos, sin);

            return data;
        }

        /// <summary>
        /// Overflow gives Alert regardless of the marker; otherwise a normal marker gives Normal
        /// when the central point is in zone and Caution when not, and an abnormal marker gives
        /// Unreliable.
        /// </summary>
        private static MeasurementQuality GetMeasurementQuality(CommandStatus status)
        {
            return status.IsMarkerNormal
                ? status.IsOverflow
                    ? MeasurementQuality.Alert
                    : status.IsCentralPointInZone
                        ? MeasurementQuality.Normal
                        : MeasurementQuality.Caution
                : status.IsOverflow
                    ? MeasurementQuality.Alert
                    : MeasurementQuality.Unreliable;
        }

        /// <summary>
        /// Continuous mode is gated on IsNewUnit through ValidateSupportedFeature.
        /// </summary>
        private static bool ValidateContinuousMeasurement(Device device, out UnitClient unit, out Failure failure)
        {
            return ValidateSupportedFeature(device, UnitFeature.ContinuousMeasurement, out unit, out failure);
        }

        /// <summary>
        /// Reads the inclinometer axes, raw or calibrated per isCalibrated, and ignores the third
        /// axis. The cos and sin pass through the device's filter, and the method returns
        /// device.Angle as read after the filtered pair has been stored.
        /// </summary>
        public static async UniTask<VLResult<double, Failure>> RefreshAngle(Device device, bool isCalibrated, uint filterLevel, CancellationToken cancellationToken)
        {
            if (!Validate(device, out var unit, out var failure))
                return failure;

            var vectorResult = await UnitCommands.UnitCommands.GetInclinometerAxes(unit, isCalibrated, cancellationToken);

            if (!vectorResult.TryPick(out var vectorResponse, out failure))
                return failure;

            var (cos, sin, _) = vectorResponse.Data;
            ApplyFilteredAngle(device, cos, sin, filterLevel);
            return device.Angle;
        }

        /// <summary>
        /// Reads the axes-shift and orthogonality corrections one after the other; the device is
        /// updated only when both reads succeed, so a failure on the second leaves both stored
        /// values unchanged.
        /// </summary>
        public static async UniTask<VLResult<(float AxesShift, float OrthogonalAxesCorrection), Failure>> RefreshCorrections(Device device, 
            CancellationToken cancellationToken)
        {
            if (!Validate(device, out var unit, out var failure))
                return failure;

            var axesShiftResult = await UnitCommands.UnitCommands.GetAxesShiftCorrection(unit, cancellationToken);

            if (!axesShiftResult.TryPick(out var axesShift, out failure))
                return failure;

            var orthogonalResult = await UnitCommands.UnitCommands.GetOrthogonalityCorrection(unit, cancellationToken);

            if (!orthogonalResult.TryPick(out var orthogonal, out failure))
                return failure;

            device.AxesShift = axesShift.Data;
            device.OrthogonalAxesCorrection = orthogonal.Data;
            return (device.AxesShift, device.OrthogonalAxesCorrection);
        }

        /// <summary>
        /// The filter level must be settled before the new pair is added, because ChangeFilterLevel
        /// compares against and reseeds from the device's previous Cos and Sin, which this method
        /// then overwrites.
        /// </summary>
        private static (short Cos, short Sin) ApplyFilteredAngle(Device device, short cos, short sin, uint filterLevel)
        {
            ChangeFilterLevel(device, cos, sin, filterLevel);

            var filteredData = device.SinCosFilter.AddAndFilter(cos, sin);
            device.Cos = filteredData.Item1;
            device.Sin = filteredData.Item2;

            return filteredData;
        }

        /// <summary>
        /// Converts both the new and the stored pair to degrees. A jump above 30 degrees forces
        /// level 0 when both angles lie strictly between 5 and 355, which excludes jumps across the
        /// 0/360 boundary; e.g. 90 to 150 forces 0, while 358 to 2 does not. The filter is
        /// reconfigured only when the resulting level differs from its current one.
        /// </summary>
        private static void ChangeFilterLevel(Device device, short cos, short sin, uint filterLevel)
        {
            var vlDevice = device.ToVLDevice();
            var angleInDegrees = TelmeZaAlgorithms.ConvertDeviceInclinometerDataToDegrees(vlDevice, cos, sin);
            var deviceAngleInDegrees = TelmeZaAlgorithms.ConvertDeviceInclinometerDataToDegrees(vlDevice, device.Cos, device.Sin);

            if (Math.Abs(angleInDegrees - deviceAngleInDegrees) > 30.0 &&
                    angleInDegrees > 5 && angleInDegrees < 355 &&
                    deviceAngleInDegrees > 5 && deviceAngleInDegrees < 355)
            {
                filterLevel = 0;
            }

            if (device.SinCosFilter.FilterLevel == filterLevel)
                return;

            device.SinCosFilter.ChangeFilterLevel(filterLevel, device.Cos, device.Sin);
        }
    }
}
