/*
 * Wraps each unit command as a static async call. A method builds a Command from an ID and payload
 * bytes, passes it to SendCommandUntilDone with the data length its reply should carry, then
 * decodes the reply's data bytes into a typed value paired with the command status.
 * SendCommandUntilDone resends the same command while the unit reports a status that is not done.
 * Transport, parse, cancellation and not-completed outcomes come back as Failure values, while a
 * null unit or null parameter list throws. Commands that share one ID, gyroscope and continuous
 * measurement, pick their action with a subcommand byte placed first in the payload. The class
 * keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using API.Bluetooth;
using API.CommandProtocol;
using API.DeviceService;
using Cysharp.Threading.Tasks;
using Libraries;

namespace API.UnitCommands
{
  public static class UnitCommands
  {
        private const byte RESTART_COMMAND_ID = 0;
        internal const byte GET_STATUS_COMMAND_ID = 1;
        private const byte GET_ADC_SCALE_COMMAND_ID = 8;
        internal const byte SET_ADC_SCALE_COMMAND_ID = 9;
        private const byte GET_BLOCK_COMMAND_ID = 4;
        internal const byte LASER_ON_COMMAND_ID = 6;
        internal const byte LASER_OFF_COMMAND_ID = 7;
        internal const byte GET_INCLINOMETER_AXES_COMMAND_ID = 10;
        private const byte GET_LASER_POSITION_COMMAND_ID = 11;
        internal const byte SET_LED_COMMAND_ID = 12;
        private const byte SET_CORRECTION_PARAMETERS_COMMAND_ID = 14;
        private const byte GET_CORRECTION_PARAMETERS_COMMAND_ID = 15;
        /// <summary>
        /// The three gyroscope subcommand IDs below are sent as the first payload byte of this one
        /// command ID, so only the first byte tells start, read and stop apart.
        /// </summary>
        private const byte GYROSCOPE_COMMAND_ID = 42;
        private const byte START_GYROSCOPE_SUBCOMMAND_ID = 1;
        private const byte GET_GYROSCOPE_DATA_SUBCOMMAND_ID = 2;
        private const byte STOP_GYROSCOPE_SUBCOMMAND_ID = 3;
        private const byte TRIGGER_RAW_MEASUREMENT_COMMAND_ID = 16;
        internal const byte RUN_MEASUREMENT_COMMAND_ID = 36;
        internal const byte GET_AXES_SHIFT_CORRECTION_COMMAND_ID = 19;
        private const byte SET_INCLINOMETER_CORRECTION_COMMAND_ID = 20;
        internal const byte GET_ORTHOGONALITY_CORRECTION_COMMAND_ID = 21;
        private const byte SET_ORTHOGONALITY_CORRECTION_COMMAND_ID = 22;
        private const byte TURN_OFF_COMMAND_ID = 26;
        internal const byte GET_FIRMWARE_VERSION_COMMAND_ID = 27;
        internal const byte GET_UNIT_ID_COMMAND_ID = 38;
        internal const byte SET_LCD_CONFIG_COMMAND_ID = 44;
        internal const byte SET_LDM_POWER_COMMAND_ID = 45;
        internal const byte SET_ANGLE_FILTER_COMMAND_ID = 46;
        /// <summary>
        /// The continuous-measurement subcommands 1 to 5 below follow the same scheme as the
        /// gyroscope ones: the subcommand travels as the first payload byte.
        /// </summary>
        internal const byte CONTINUOUS_MEASUREMENT_COMMAND_ID = 41;
        internal const byte START_CONTINUOUS_MEASUREMENT_SUBCOMMAND_ID = 1;
        internal const byte GET_CONTINUOUS_MEASUREMENT_STATE_SUBCOMMAND_ID = 2;
        internal const byte STOP_CONTINUOUS_MEASUREMENT_SUBCOMMAND_ID = 3;
        internal const byte GET_CONTINUOUS_MEASUREMENT_DATA_SUBCOMMAND_ID = 4;
        internal const byte SET_CONTINUOUS_MEASUREMENT_FILTER_SUBCOMMAND_ID = 5;
        private const byte GET_BATTERY_VOLTAGE_COMMAND_ID = 13;
        internal const byte GET_BATTERY_PERCENT_COMMAND_ID = 43;
        internal const byte GET_DISTANCE_COMMAND_ID = 254;
        /// <summary>
        /// The *_RESPONSE_DATA_LENGTH values count only the data bytes of a reply.
        /// SendCommandUntilDone adds RESPONSE_FRAME_OVERHEAD_LENGTH when it checks the full frame,
        /// so a 2-byte ADC scale reply is parsed as 4 bytes.
        /// </summary>
        private const int EMPTY_RESPONSE_DATA_LENGTH = 0;
        private const int GET_BLOCK_RESPONSE_DATA_LENGTH = 256;
        private const int SET_LCD_CONFIG_RESPONSE_DATA_LENGTH = 0;
        private const int SET_LDM_POWER_RESPONSE_DATA_LENGTH = 0;
        private const int ADC_SCALE_RESPONSE_DATA_LENGTH = 2;
        private const int SINGLE_CORRECTION_RESPONSE_DATA_LENGTH = 1;
        private const int CORRECTION_PARAMETERS_DATA_LENGTH = 12;
        private const int CORRECTION_PARAMETERS_COUNT = 3;
        private const int GET_INCLINOMETER_AXES_RESPONSE_DATA_LENGTH = 6;
        private const int GET_LASER_POSITION_RESPONSE_DATA_LENGTH = 2;
        private const int GET_BLOCK_COUNT = 32;
        /// <summary>
        /// 256 data bytes read two at a time give 128 unsigned words per block.
        /// </summary>
        private const int GET_BLOCK_WORD_COUNT = GET_BLOCK_RESPONSE_DATA_LENGTH / 2;
        private const int GYROSCOPE_DATA_RESPONSE_DATA_LENGTH = 15;
        private const int RUN_MEASUREMENT_RESPONSE_DATA_LENGTH = 9;
        /// <summary>
        /// Passed as the per-attempt response timeout for RunMeasurement in place of
        /// COMMAND_RESPONSE_TIMEOUT_MS.
        /// </summary>
        private const int RUN_MEASUREMENT_TIMEOUT_MS = 2500;
        private const int CONTINUOUS_MEASUREMENT_STATE_RESPONSE_DATA_LENGTH = 15;
        private const int CONTINUOUS_MEASUREMENT_FILTER_RESPONSE_DATA_LENGTH = 2;
        private const int RESPONSE_FRAME_OVERHEAD_LENGTH = 2;
        private const int FINAL_MEASUREMENT_PACKAGE_HEADER_LENGTH = 2;
        private const int BATTERY_RESPONSE_DATA_LENGTH = 2;
        private const int FIRMWARE_RESPONSE_DATA_LENGTH = 2;
        private const int UNIT_ID_RESPONSE_DATA_LENGTH = 12;
        /// <summary>
        /// A legacy unit replies to the ID command with 14 data bytes instead of 12; GetId picks
        /// the length from its isLegacyUnit flag.
        /// </summary>
        private const int LEGACY_UNIT_ID_RESPONSE_DATA_LENGTH = 14;
        internal const string UNIT_COMMAND_NOT_COMPLETED_FAILURE_NAME = "UnitCommandNotCompleted";
        /// <summary>
        /// With 3 attempts and a 500 ms pause only between attempts, a command whose status stays
        /// not-done is sent three times and waits about one second in pauses before giving up.
        /// </summary>
        private const int COMMAND_STATUS_ATTEMPTS = 3;
        private const int COMMAND_STATUS_RETRY_DELAY_MS = 500;
        private const int COMMAND_RESPONSE_TIMEOUT_MS = 5000;
        private const int GET_DISTANCE_RESPONSE_DATA_LENGTH = 7;
        private const int DISTANCE_VALUE_OFFSET = 1;
        private const int DISTANCE_VALUE_LENGTH = 4;

        public static async UniTask<VLResult<ParsedResponse<ushort>, Failure>> GetAdcScale(UnitClient unit, CancellationToken cancellationToken)
        {
            // The reply must carry 2 data bytes: Data[0] fills LowByte and Data[1] fills HighByte
            // of the converter before it is read as an unsigned 16-bit value.
            VLResult<DeviceResponse, Failure> commandResult = await SendCommandUntilDone(unit, new Command(GET_ADC_SCALE_COMMAND_ID), ADC_SCALE_RESPONSE_DATA_LENGTH, cancellationToken);
            if (!commandResult.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            BytesConverterUnion2 scaleValue = new() { LowByte = parsedResponse.Data[0], HighByte = parsedResponse.Data[1] };
            return new ParsedResponse<ushort>(parsedResponse.Status, scaleValue.UshortValue);
        }

        public static async UniTask<VLResult<CommandStatus, Failure>> SetAdcScale(UnitClient unit, ushort adcScale, CancellationToken cancellationToken)
        {
            // The value is split through the converter and sent LowByte first, the same order
            // GetAdcScale reads it back in.
            BytesConverterUnion2 scaleValue = new() { UshortValue = adcScale };

            return ParseStatus(await SendCommandUntilDone(
                unit,
                new Command(SET_ADC_SCALE_COMMAND_ID, new List<byte>() { scaleValue.LowByte, scaleValue.HighByte }),
                EMPTY_RESPONSE_DATA_LENGTH,
                cancellationToken));
        }

        public static async UniTask<VLResult<CommandStatus, Failure>> SetCorrectionParameters(
            UnitClient unit,
            IReadOnlyList<(short X, short Y)> parameters,
            CancellationToken cancellationToken
        )
        {
            // A null list throws, but a list of the wrong length returns a Failure without sending
            // anything to the unit.
            if (parameters == null)
                throw new ArgumentNullException(nameof(parameters));
            if (parameters.Count != CORRECTION_PARAMETERS_COUNT)
                return new Failure("SetCorrectionParametersError", $"Exactly {CORRECTION_PARAMETERS_COUNT} correction parameter pairs are required.");

            List<byte> requestData = new(CORRECTION_PARAMETERS_DATA_LENGTH);
            // Each pair adds four bytes in the order X high, X low, Y high, Y low, so three pairs
            // fill the 12-byte payload. GetCorrectionParameters reads the same layout back.
            foreach ((short x, short y) in parameters)
            {
                BytesConverterUnion2 xValue = new() { ShortValue = x };
                BytesConverterUnion2 yValue = new() { ShortValue = y };

                requestData.Add(xValue.HighByte);
                requestData.Add(xValue.LowByte);

                requestData.Add(yValue.HighByte);
                requestData.Add(yValue.LowByte);
            }

            return ParseStatus(await SendCommandUntilDone(unit, new Command(SET_CORRECTION_PARAMETERS_COMMAND_ID, requestData), EMPTY_RESPONSE_DATA_LENGTH, cancellationToken));
        }

        public static async UniTask<VLResult<ParsedResponse<List<(short X, short Y)>>, Failure>> GetCorrectionParameters(
            UnitClient unit,
            CancellationToken cancellationToken
        )
        {
            VLResult<DeviceResponse, Failure> commandResult = await SendCommandUntilDone(
                unit,
                new Command(GET_CORRECTION_PARAMETERS_COMMAND_ID),
                CORRECTION_PARAMETERS_DATA_LENGTH,
                cancellationToken
            );
            if (!commandResult.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            List<(short X, short Y)> parameters = new(CORRECTION_PARAMETERS_COUNT);
            // Steps four bytes per pair (sizeof(int) is 4), so startIndex takes 0, 4 and 8 and
            // yields exactly three pairs from the 12 data bytes.
            for (int startIndex = 0; startIndex < CORRECTION_PARAMETERS_DATA_LENGTH; startIndex += sizeof(int))
            {
                // The first byte of each half goes into HighByte, which is the opposite of
                // GetAdcScale, where Data[0] fills LowByte.
                BytesConverterUnion2 xValue = new() { LowByte = parsedResponse.Data[startIndex + 1], HighByte = parsedResponse.Data[startIndex + 0] };
                BytesConverterUnion2 yValue = new() { LowByte = parsedResponse.Data[startIndex + 3], HighByte = parsedResponse.Data[startIndex + 2] };
                parameters.Add((xValue.ShortValue, yValue.ShortValue));
            }

            return new ParsedResponse<List<(short X, short Y)>>(parsedResponse.Status, parameters);
        }

        public static UniTask<VLResult<ParsedResponse<sbyte>, Failure>> GetAxesShiftCorrection(
            UnitClient unit,
            CancellationToken cancellationToken
        ) => GetSignedByte(unit, GET_AXES_SHIFT_CORRECTION_COMMAND_ID, cancellationToken);

        public static UniTask<VLResult<CommandStatus, Failure>> SetInclinometerCorrection(
            UnitClient unit,
            sbyte correction,
            CancellationToken cancellationToken
        ) => SetSignedByte(unit, SET_INCLINOMETER_CORRECTION_COMMAND_ID, correction, cancellationToken);

        public static UniTask<VLResult<ParsedResponse<sbyte>, Failure>> GetOrthogonalityCorrection(
            UnitClient unit,
            CancellationToken cancellationToken
        ) => GetSignedByte(unit, GET_ORTHOGONALITY_CORRECTION_COMMAND_ID, cancellationToken);

        public static UniTask<VLResult<CommandStatus, Failure>> SetOrthogonalityCorrection(
            UnitClient unit,
            sbyte correction,
            CancellationToken cancellationToken
        ) => SetSignedByte(unit, SET_ORTHOGONALITY_CORRECTION_COMMAND_ID, correction, cancellationToken);

        /// <summary>
        /// Shared by the signed-byte correction getters. The reply carries one data byte, and the
        /// unchecked cast reinterprets it as two's complement, so a byte of 0xFF becomes -1 and
        /// 0x7F stays 127.
        /// </summary>
        private static async UniTask<VLResult<ParsedResponse<sbyte>, Failure>> GetSignedByte(
            UnitClient unit,
            byte commandId,
            CancellationToken cancellationToken
        )
        {
            VLResult<DeviceResponse, Failure> commandResult = await SendCommandUntilDone(unit, new Command(commandId), SINGLE_CORRECTION_RESPONSE_DATA_LENGTH, cancellationToken);
            if (!commandResult.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            return new ParsedResponse<sbyte>(parsedResponse.Status, unchecked((sbyte)parsedResponse.Data[0]));
        }

        /// <summary>
        /// Mirror of GetSignedByte: the unchecked cast sends -1 as 0xFF and 5 as 0x05 in a one-byte
        /// payload, and only the status comes back.
        /// </summary>
        private static async UniTask<VLResult<CommandStatus, Failure>> SetSignedByte(
            UnitClient unit,
            byte commandId,
            sbyte value,
            CancellationToken cancellationToken
        ) => ParseStatus(await SendCommandUntilDone(unit, new Command(commandId, new List<byte>() { unchecked((byte)value) }), EMPTY_RESPONSE_DATA_LENGTH, cancellationToken));

        /// <summary>
        /// Asks for a 2-byte reply and leaves decoding to ParseBatteryValue, which it shares with
        /// GetBatteryPercent.
        /// </summary>
        public static async UniTask<VLResult<ParsedResponse<float>, Failure>> GetBatteryVoltage(UnitClient unit, CancellationToken cancellationToken)
        {
            VLResult<DeviceResponse, Failure> commandResult = await SendCommandUntilDone(
                unit,
                new Command(GET_BATTERY_VOLTAGE_COMMAND_ID),
                BATTERY_RESPONSE_DATA_LENGTH,
                cancellationToken
            );

            return ParseBatteryValue(commandResult);
        }
        /// <summary>
        /// Sends a different command ID from GetBatteryVoltage but decodes the reply the same way,
        /// so the float holds the raw 16-bit reading with no scaling applied.
        /// </summary>
        public static async UniTask<VLResult<ParsedResponse<float>, Failure>> GetBatteryPercent(UnitClient unit, CancellationToken cancellationToken)
        {
            VLResult<DeviceResponse, Failure> commandResult = await SendCommandUntilDone(
                unit,
                new Command(GET_BATTERY_PERCENT_COMMAND_ID),
                BATTERY_RESPONSE_DATA_LENGTH,
                cancellationToken
            );

            return ParseBatteryValue(commandResult);
        }

        public static async UniTask<VLResult<ParsedResponse<(byte major, byte version)>, Failure>> GetFirmwareVersion(UnitClient unit, CancellationToken cancellationToken)
        {
            VLResult<DeviceResponse, Failure> commandResult = await SendCommandUntilDone(unit, new Command(GET_FIRMWARE_VERSION_COMMAND_ID), FIRMWARE_RESPONSE_DATA_LENGTH, cancellationToken);
            if (!commandResult.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            // The two data bytes are returned as they arrive, Data[0] first, with no combining.
            return new ParsedResponse<(byte, byte)>(parsedResponse.Status, (parsedResponse.Data[0], parsedResponse.Data[1]));
        }

        public static async UniTask<VLResult<ParsedResponse<List<byte>>, Failure>> GetId(UnitClient unit, bool isLegacyUnit, CancellationToken cancellationToken)
        {
            VLResult<DeviceResponse, Failure> commandResult = await SendCommandUntilDone(
                unit,
                new Command(GET_UNIT_ID_COMMAND_ID),
                isLegacyUnit ? LEGACY_UNIT_ID_RESPONSE_DATA_LENGTH : UNIT_ID_RESPONSE_DATA_LENGTH,
                cancellationToken);
            // The data list from the parsed response is returned as it is, and its length matches
            // the legacy or current ID length requested above.
            if (!commandResult.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            return new ParsedResponse<List<byte>>(parsedResponse.Status, parsedResponse.Data);
        }

        /// <summary>
        /// The payload is whatever config.AsBytes() produces; the reply carries no data, and the
        /// status is unpacked inline in the same way ParseStatus would do it.
        /// </summary>
        public static async UniTask<VLResult<CommandStatus, Failure>> SetLCDConfig(UnitClient unit, LCDConfig config, CancellationToken cancellationToken)
        {
            Command command = new(SET_LCD_CONFIG_COMMAND_ID, config.AsBytes());
            VLResult<DeviceResponse, Failure> commandResult = await SendCommandUntilDone(
                unit,
                command,
                SET_LCD_CONFIG_RESPONSE_DATA_LENGTH,
                cancellationToken
            );
            if (!commandResult.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            return parsedResponse.Status;
        }

        /// <summary>
        /// The flag becomes a one-byte payload, 1 for enabled and 0 for disabled, and only the
        /// status comes back.
        /// </summary>
        public static async UniTask<VLResult<CommandStatus, Failure>> SetLDMPower(UnitClient unit, bool isEnabled, CancellationToken cancellationToken)
        {
            VLResult<DeviceResponse, Failure> commandResult = await SendCommandUntilDone(
                unit,
                new Command(SET_LDM_POWER_COMMAND_ID, new List<byte>() { (byte)(isEnabled ? 1 : 0) }),
                SET_LDM_POWER_RESPONSE_DATA_LENGTH,
                cancellationToken
            );
            if (!commandResult.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            return parsedResponse.Status;
        }

        public static async UniTask<VLResult<ParsedResponse<byte[]>, Failure>> GetDistance(UnitClient unit, CancellationToken cancellationToken)
        {
            VLResult<DeviceResponse, Failure> commandResult = await SendCommandUntilDone(
                unit,
                new Command(GET_DISTANCE_COMMAND_ID),
                GET_DISTANCE_RESPONSE_DATA_LENGTH,
                cancellationToken
            );
            if (!commandResult.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            // Data[0] is an error code that is checked before the distance bytes are used. A
            // nonzero code turns a reply whose status is done into a Failure.
            Failure errorCodeFailure = GetDistanceFailure(parsedResponse.Data[0]);
            if (errorCodeFailure != null)
                return errorCodeFailure;

            // Of the 7 data bytes, bytes 1 through 4 are returned raw as the distance value. The
            // code byte at index 0 and bytes 5 and 6 are not returned.
            return new ParsedResponse<byte[]>(parsedResponse.Status, parsedResponse.Data.GetRange(DISTANCE_VALUE_OFFSET, DISTANCE_VALUE_LENGTH).ToArray());
        }

        /// <summary>
        /// Data[0] fills LowByte and Data[1] fills HighByte, and the unsigned result is widened to
        /// float unchanged. For example, bytes 0x10, 0x0E read as the union's 16-bit value, with no
        /// unit conversion.
        /// </summary>
        private static VLResult<ParsedResponse<float>, Failure> ParseBatteryValue(VLResult<DeviceResponse, Failure> result)
        {
            if (!result.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            BytesConverterUnion2 batteryValue = new() { LowByte = parsedResponse.Data[0], HighByte = parsedResponse.Data[1] };
            return new ParsedResponse<float>(parsedResponse.Status, batteryValue.UshortValue);
        }

        /// <summary>
        /// Strips the data from a response and keeps only its status, passing any Failure through
        /// unchanged. Setter commands use it because their replies carry no data.
        /// </summary>
        private static VLResult<CommandStatus, Failure> ParseStatus(VLResult<DeviceResponse, Failure> result)
        {
            if (!result.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            return parsedResponse.Status;
        }
        
        /// <summary>
        /// Maps the distance error code to a Failure, or to null when the code is 0. Code 5, for
        /// example, gives "Error 5: Target out of range". Codes not listed, such as 1 or 2, fall to
        /// the generic hardware or internal error message.
        /// </summary>
        private static Failure GetDistanceFailure(byte code)
        {
            string errorMessage = code switch
            {
                0 => null,
                3 => $"Error {code}: Module temperature is too low(< -20℃)",
                4 => $"Error {code}: Module temperature is too high(> +40℃)",
                5 => $"Error {code}: Target out of range",
                6 => $"Error {code}: Invalid measure result",
                7 => $"Error {code}: Background light too strong",
                8 => $"Error {code}: Laser signal too weak",
                9 => $"Error {code}: Laser signal too strong",
                15 => $"Error {code}: Laser signal not stable",
                _ => $"Hardware or internal error: {code}"
            };
            if (errorMessage != null)
                return new Failure("GetDistanceResultError", errorMessage);

            return null;
        }

        /// <summary>
        /// Sends the command and parses its reply, retrying only while the unit answers with a
        /// status that is not done. A transport or parse Failure returns at once without a retry. A
        /// done status returns the parsed response. After COMMAND_STATUS_ATTEMPTS not-done replies
        /// it returns a Warning-type Failure named UNIT_COMMAND_NOT_COMPLETED_FAILURE_NAME.
        /// </summary>
        private static async UniTask<VLResult<DeviceResponse, Failure>> SendCommandUntilDone(
            UnitClient unit,
            Command command,
            int responseDataLength,
            CancellationToken cancellationToken,
            int responseTimeoutMs = COMMAND_RESPONSE_TIMEOUT_MS)
        {
            // Checked here because every command method except TurnOff reaches the unit only
            // through this method.
            if (unit == null)
                throw new ArgumentNullException(nameof(unit));

            int responseLength = responseDataLength + RESPONSE_FRAME_OVERHEAD_LENGTH;
            for (int attempt = 0; attempt < COMMAND_STATUS_ATTEMPTS; attempt++)
            {
                // The transport gets the data-only length, while ParseResponse below gets
                // responseLength, which includes the 2 overhead bytes. For a 9-byte measurement
                // reply, that is 9 and 11.
                VLResult<byte[], Failure> commandResult = await unit.SendCommand(command, responseDataLength, responseTimeoutMs, cancellationToken);
                if (!commandResult.TryPick(out byte[] response, out Failure failure))
                    return failure;

                // Passing command.ID lets the parser tie the reply to the command that was sent.
                VLResult<DeviceResponse, Failure> parseResult = Command.ParseResponse(response, responseLength, command.ID);
                if (!parseResult.TryPick(out DeviceResponse parsedResponse, out failure))
                    return failure;

                if (parsedResponse.Status.IsDone)
                    return parsedResponse;

                // No pause after the last attempt, so a third not-done reply goes straight to the
                // not-completed Failure.
                if (attempt == COMMAND_STATUS_ATTEMPTS - 1)
                    break;

                // SuppressCancellationThrow turns cancellation during the pause into a flag, so
                // cancelling between attempts yields the cancelled BleFailure instead of an
                // exception.
                bool wasCancelled = await UniTask.Delay(COMMAND_STATUS_RETRY_DELAY_MS, cancellationToken: cancellationToken).SuppressCancellationThrow();
                if (wasCancelled)
                    return (Failure)CancelledFailure(unit);
            }

            // The ID is shown as two hex digits, so command 36 is shown as '0x24'.
            return new Failure(UNIT_COMMAND_NOT_COMPLETED_FAILURE_NAME, $"Command '0x{command.ID:X2}' was not completed by unit '{unit.PeripheralId}'.", FailureType.Warning);
        }

        /// <summary>
        /// Carries BleErrorCode.Cancelled and the unit's PeripheralId with Warning severity, so
        /// callers can tell cancellation apart from a unit error.
        /// </summary>
        private static BleFailure CancelledFailure(UnitClient unit) => new BleFailure("UnitOperationCancelled", $"Operation with unit '{unit.PeripheralId}' was cancelled.", BleErrorCode.Cancelled, FailureType.Warning, unit.PeripheralId);

        public static async UniTask<VLResult<CommandStatus, Failure>> GetStatus(UnitClient unit, CancellationToken cancellationToken) =>
            ParseStatus(await SendCommandUntilDone(
                unit,
                new Command(GET_STATUS_COMMAND_ID),
                EMPTY_RESPONSE_DATA_LENGTH,
                cancellationToken
            ));

        /// <summary>
        /// On and off are separate command IDs with no payload, not one command with a flag byte.
        /// </summary>
        public static async UniTask<VLResult<CommandStatus, Failure>> SetLaserState(UnitClient unit, bool isEnabled, CancellationToken cancellationToken)
        {
            return ParseStatus(await SendCommandUntilDone(
                unit,
                new Command(isEnabled ? LASER_ON_COMMAND_ID : LASER_OFF_COMMAND_ID),
                EMPTY_RESPONSE_DATA_LENGTH,
                cancellationToken
            ));
        }

        public static async UniTask<VLResult<CommandStatus, Failure>> Restart(UnitClient unit, CancellationToken cancellationToken) =>
            ParseStatus(await SendCommandUntilDone(
                unit,
                new Command(RESTART_COMMAND_ID),
                EMPTY_RESPONSE_DATA_LENGTH,
                cancellationToken
            ));

        /// <summary>
        /// The flag byte asks for calibrated (1) or raw (0) axes. The 6 data bytes are three signed
        /// pairs, each read with its first byte as LowByte.
        /// </summary>
        public static async UniTask<VLResult<ParsedResponse<(short X, short Y, short Z)>, Failure>> GetInclinometerAxes(UnitClient unit, bool isCalibrated, CancellationToken cancellationToken)
        {
            VLResult<DeviceResponse, Failure> commandResult = await SendCommandUntilDone(
                unit,
                new Command(GET_INCLINOMETER_AXES_COMMAND_ID, new List<byte>() { (byte)(isCalibrated ? 1 : 0) }),
                GET_INCLINOMETER_AXES_RESPONSE_DATA_LENGTH,
                cancellationToken
            );
            if (!commandResult.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            BytesConverterUnion2 xValue = new() { LowByte = parsedResponse.Data[0], HighByte = parsedResponse.Data[1] };
            BytesConverterUnion2 yValue = new() { LowByte = parsedResponse.Data[2], HighByte = parsedResponse.Data[3] };
            BytesConverterUnion2 zValue = new() { LowByte = parsedResponse.Data[4], HighByte = parsedResponse.Data[5] };
            return new ParsedResponse<(short, short, short)>(parsedResponse.Status, (xValue.ShortValue, yValue.ShortValue, zValue.ShortValue));
        }
        public static async UniTask<VLResult<ParsedResponse<int>, Failure>> GetLaserPosition(UnitClient unit, CancellationToken cancellationToken)
        {
            VLResult<DeviceResponse, Failure> commandResult = await SendCommandUntilDone(
                unit,
                new Command(GET_LASER_POSITION_COMMAND_ID),
                GET_LASER_POSITION_RESPONSE_DATA_LENGTH,
                cancellationToken
            );
            if (!commandResult.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            // Read as a signed 16-bit value and widened to int, so a reply that decodes to -1
            // stays -1 instead of becoming 65535.
            BytesConverterUnion2 laserPosition = new() { LowByte = parsedResponse.Data[0], HighByte = parsedResponse.Data[1] };
            return new ParsedResponse<int>(parsedResponse.Status, laserPosition.ShortValue);
        }
        public static async UniTask<VLResult<CommandStatus, Failure>> SetLed(UnitClient unit, UnitLED led, CancellationToken cancellationToken)
        {
            VLResult<DeviceResponse, Failure> commandResult = await SendCommandUntilDone(
                unit,
                new Command(SET_LED_COMMAND_ID, new List<byte>() { (byte)led }),
                EMPTY_RESPONSE_DATA_LENGTH,
                cancellationToken
            );

            return ParseStatus(commandResult);
        }
        /// <summary>
        /// Goes through SendCommandWithoutResponse and so skips the retry and status loop. The
        /// result is only an optional Failure, with no status.
        /// </summary>
        public static UniTask<VLOption<Failure>> TurnOff(UnitClient unit, CancellationToken cancellationToken)
        {
            if (unit == null)
                throw new ArgumentNullException(nameof(unit));

            return unit.SendCommandWithoutResponse(new Command(TURN_OFF_COMMAND_ID), cancellationToken);
        }

        public static async UniTask<VLResult<ParsedResponse<ushort[]>, Failure>> GetBlock(UnitClient unit, byte blockNumber, CancellationToken cancellationToken)
        {
            // Blocks are numbered 0 to 31. Any higher number, 32 for example, is rejected before
            // anything is sent.
            if (blockNumber >= GET_BLOCK_COUNT)
                return new Failure("GetBlockError", $"Block number must be in range 0..{GET_BLOCK_COUNT - 1}.");

            VLResult<DeviceResponse, Failure> result = await SendCommandUntilDone(
                unit,
                new Command(GET_BLOCK_COMMAND_ID, new List<byte>() { blockNumber }),
                GET_BLOCK_RESPONSE_DATA_LENGTH,
                cancellationToken
            );
            if (!result.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            ushort[] block = new ushort[GET_BLOCK_WORD_COUNT];
            // Each word takes its first byte as HighByte and its second as LowByte. index runs 0,
            // 2, ..., 254 and fills block[0] through block[127].
            for (int index = 0; index < GET_BLOCK_RESPONSE_DATA_LENGTH; index += 2)
                block[index / 2] = new BytesConverterUnion2() { LowByte = parsedResponse.Data[index + 1], HighByte = parsedResponse.Data[index] }.UshortValue;

            return new ParsedResponse<ushort[]>(parsedResponse.Status, block);
        }

        /// <summary>
        /// The filter enum value is cast to one payload byte, so its numeric value must fit the
        /// unit's expected codes.
        /// </summary>
        public static async UniTask<VLResult<CommandStatus, Failure>> SetAngleFilter(UnitClient unit, AngleFilterLevelInner filter, CancellationToken cancellationToken)
        {
            return ParseStatus(await SendCommandUntilDone(
                unit,
                new Command(SET_ANGLE_FILTER_COMMAND_ID, new List<byte> { (byte)filter }),
                EMPTY_RESPONSE_DATA_LENGTH,
                cancellationToken
            ));
        }

        /// <summary>
        /// Payload order is subcommand 1, then odr, filter and range, each passed through unchanged
        /// as one byte.
        /// </summary>
        public static async UniTask<VLResult<CommandStatus, Failure>> StartGyroscope(UnitClient unit, byte odr, byte filter, byte range, CancellationToken cancellationToken)
        {
            return ParseStatus(await SendCommandUntilDone(
                unit,
                new Command(GYROSCOPE_COMMAND_ID, new List<byte> { START_GYROSCOPE_SUBCOMMAND_ID, odr, filter, range }),
                EMPTY_RESPONSE_DATA_LENGTH,
                cancellationToken
            ));
        }

        /// <summary>
        /// Subcommand 2 of the gyroscope command. The 15 data bytes are decoded entirely by
        /// GyroscopeData.FromBytes.
        /// </summary>
        public static async UniTask<VLResult<ParsedResponse<GyroscopeData>, Failure>> GetGyroscopeData(UnitClient unit, CancellationToken cancellationToken)
        {
            VLResult<DeviceResponse, Failure> result = await SendCommandUntilDone(
                unit,
                new Command(GYROSCOPE_COMMAND_ID, new List<byte> { GET_GYROSCOPE_DATA_SUBCOMMAND_ID }),
                GYROSCOPE_DATA_RESPONSE_DATA_LENGTH,
                cancellationToken
            );
            if (!result.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            return new ParsedResponse<GyroscopeData>(parsedResponse.Status, GyroscopeData.FromBytes(parsedResponse.Data));
        }

        public static async UniTask<VLResult<CommandStatus, Failure>> StopGyroscope(UnitClient unit, CancellationToken cancellationToken)
        {
            return ParseStatus(await SendCommandUntilDone(
                unit,
                new Command(GYROSCOPE_COMMAND_ID, new List<byte> { STOP_GYROSCOPE_SUBCOMMAND_ID }),
                EMPTY_RESPONSE_DATA_LENGTH,
                cancellationToken
            ));
        }

        /// <summary>
        /// The 2-byte accumulation time is sent LowByte first, and the reply carries no data.
        /// </summary>
        public static async UniTask<VLResult<CommandStatus, Failure>> TriggerRawMeasurement(UnitClient unit, ushort accumulationTime, CancellationToken cancellationToken)
        {
            BytesConverterUnion2 accumulationTimeValue = new() { UshortValue = accumulationTime };

            return ParseStatus(await SendCommandUntilDone(
                unit,
                new Command(TRIGGER_RAW_MEASUREMENT_COMMAND_ID, new List<byte>() { accumulationTimeValue.LowByte, accumulationTimeValue.HighByte }),
                EMPTY_RESPONSE_DATA_LENGTH,
                cancellationToken
            ));
        }

        /// <summary>
        /// Same accumulation-time encoding as TriggerRawMeasurement, followed by a third byte from
        /// settings.AsByte(). Each attempt uses the shorter RUN_MEASUREMENT_TIMEOUT_MS, and the 9
        /// data bytes are decoded as non-Pro MeasureData.
        /// </summary>
        public static async UniTask<VLResult<ParsedResponse<MeasureData>, Failure>> RunMeasurement(UnitClient unit, MeasureSettings settings, ushort accumulationTime, CancellationToken cancellationToken)
        {
            BytesConverterUnion2 accumulationTimeValue = new() { UshortValue = accumulationTime };

            VLResult<DeviceResponse, Failure> result = await SendCommandUntilDone(
                unit,
                new Command(RUN_MEASUREMENT_COMMAND_ID, new List<byte>() { accumulationTimeValue.LowByte, accumulationTimeValue.HighByte, settings.AsByte() }),
                RUN_MEASUREMENT_RESPONSE_DATA_LENGTH,
                cancellationToken,
                RUN_MEASUREMENT_TIMEOUT_MS
            );
            if (!result.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            // A decoding problem arrives as a BluetoothError and is cast to Failure to fit the
            // return type.
            if (!MeasureData.FromBytes(parsedResponse.Data, isPro: false).TryPick(out MeasureData data, out BluetoothError bluetoothError))
                return (Failure)bluetoothError;

            return new ParsedResponse<MeasureData>(parsedResponse.Status, data);
        }

        public static async UniTask<VLResult<CommandStatus, Failure>> StartContinuousMeasurement(
            UnitClient unit,
            uint accumulationTime,
            ushort timeout,
            short pointsCount,
            byte minStep,
            bool useLdm,
            CancellationToken cancellationToken)
        {
            // Builds an 11-byte payload: the subcommand, 4 accumulation-time bytes from low to
            // high, 2 timeout bytes, 2 point-count bytes (each low first), then minStep and a 0 or
            // 1 LDM flag.
            BytesConverterUnion4 accumulationTimeValue = new() { UIntValue = accumulationTime };
            BytesConverterUnion2 timeoutValue = new() { UshortValue = timeout };
            BytesConverterUnion2 pointsCountValue = new() { ShortValue = pointsCount };

            return ParseStatus(await SendCommandUntilDone(
                unit,
                new Command(CONTINUOUS_MEASUREMENT_COMMAND_ID, new List<byte>
                {
                    START_CONTINUOUS_MEASUREMENT_SUBCOMMAND_ID,
                    accumulationTimeValue.LowByte,
                    accumulationTimeValue.MidByte1,
                    accumulationTimeValue.MidByte2,
                    accumulationTimeValue.HighByte,
                    timeoutValue.LowByte,
                    timeoutValue.HighByte,
                    pointsCountValue.LowByte,
                    pointsCountValue.HighByte,
                    minStep,
                    (byte)(useLdm ? 1 : 0)
                }),
                EMPTY_RESPONSE_DATA_LENGTH,
                cancellationToken
            ));
        }

        /// <summary>
        /// Public overload that sends the read-state subcommand 2. Overload resolution picks the
        /// private version below because of the extra byte argument.
        /// </summary>
        public static UniTask<VLResult<ParsedResponse<IntermediateMeasureData>, Failure>> GetContinuousMeasurementState(
            UnitClient unit,
            CancellationToken cancellationToken
        ) => GetContinuousMeasurementState(unit, GET_CONTINUOUS_MEASUREMENT_STATE_SUBCOMMAND_ID, cancellationToken);

        /// <summary>
        /// Stopping uses the same 15-byte state reply as reading the state, so the caller gets the
        /// final intermediate state back.
        /// </summary>
        public static async UniTask<VLResult<ParsedResponse<IntermediateMeasureData>, Failure>> StopContinuousMeasurement(
            UnitClient unit,
            CancellationToken cancellationToken
        )
        {
            VLResult<ParsedResponse<IntermediateMeasureData>, Failure> result = await GetContinuousMeasurementState(
                unit,
                STOP_CONTINUOUS_MEASUREMENT_SUBCOMMAND_ID,
                cancellationToken
            );
            if (!result.TryPick(out ParsedResponse<IntermediateMeasureData> parsedResponse, out Failure failure))
                return failure;

            // The decoded CmdCode must echo the stop subcommand 3; any other value is reported as
            // a Failure even when the status is done.
            if (parsedResponse.Data.CmdCode != STOP_CONTINUOUS_MEASUREMENT_SUBCOMMAND_ID)
                return new Failure("StopContinuousMeasurementError", $"Unexpected response subcommand '{parsedResponse.Data.CmdCode}'.");

            return parsedResponse;
        }

        /// <summary>
        /// blockDataCount is the full frame length, so the 2 overhead bytes are removed to get the
        /// data length, and then the 2-byte package header is removed. For example, blockDataCount
        /// 4 leaves 0 measurement bytes, which passes the checks.
        /// </summary>
        public static async UniTask<VLResult<ParsedResponse<FinalMeasureDataPackage>, Failure>> GetContinuousMeasurementData(
            UnitClient unit,
            byte blockId,
            int blockDataCount,
            CancellationToken cancellationToken
        )
        {
            int responseDataLength = blockDataCount - RESPONSE_FRAME_OVERHEAD_LENGTH;
            int measurementDataLength = responseDataLength - FINAL_MEASUREMENT_PACKAGE_HEADER_LENGTH;
            // Rejects, before sending, a length shorter than the overhead and header together, a
            // length that is not a whole number of SingleMeasureData records, or more records than
            // FinalMeasureDataPackage.MAX_DATA_COUNT.
            if (measurementDataLength < 0
                || measurementDataLength % SingleMeasureData.BYTES != 0
                || measurementDataLength / SingleMeasureData.BYTES > FinalMeasureDataPackage.MAX_DATA_COUNT)
                return new Failure("GetContinuousMeasurementDataError", $"Invalid response length '{blockDataCount}'.");

            VLResult<DeviceResponse, Failure> result = await SendCommandUntilDone(
                unit,
                new Command(CONTINUOUS_MEASUREMENT_COMMAND_ID, new List<byte>() { GET_CONTINUOUS_MEASUREMENT_DATA_SUBCOMMAND_ID, blockId }),
                blockDataCount - RESPONSE_FRAME_OVERHEAD_LENGTH,
                cancellationToken
            );
            if (!result.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            // The package is decoded from a copy of the data bytes, and a decoding Failure is
            // returned as is.
            if (!FinalMeasureDataPackage.FromBytes(parsedResponse.Data.ToArray()).TryPick(out FinalMeasureDataPackage package, out failure))
                return failure;

            return new ParsedResponse<FinalMeasureDataPackage>(parsedResponse.Status, package);
        }

        /// <summary>
        /// Sends subcommand 5 with one filter-level byte. The 2-byte reply is read as an unsigned
        /// value with Data[0] as LowByte.
        /// </summary>
        public static async UniTask<VLResult<ParsedResponse<ushort>, Failure>> SetContinuousMeasurementFilter(
            UnitClient unit,
            byte filterLevel,
            CancellationToken cancellationToken
        )
        {
            VLResult<DeviceResponse, Failure> result = await SendCommandUntilDone(
                unit,
                new Command(CONTINUOUS_MEASUREMENT_COMMAND_ID, new List<byte>() { SET_CONTINUOUS_MEASUREMENT_FILTER_SUBCOMMAND_ID, filterLevel }),
                CONTINUOUS_MEASUREMENT_FILTER_RESPONSE_DATA_LENGTH,
                cancellationToken
            );
            if (!result.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            BytesConverterUnion2 filteredPoints = new() { LowByte = parsedResponse.Data[0], HighByte = parsedResponse.Data[1] };
            return new ParsedResponse<ushort>(parsedResponse.Status, filteredPoints.UshortValue);
        }

        /// <summary>
        /// Shared by the state read and the stop. The given subcommand is the whole payload, and
        /// the 15 data bytes of the reply are decoded by IntermediateMeasureData.FromBytes.
        /// </summary>
        private static async UniTask<VLResult<ParsedResponse<IntermediateMeasureData>, Failure>> GetContinuousMeasurementState(
            UnitClient unit,
            byte subcommandId,
            CancellationToken cancellationToken
        )
        {
            VLResult<DeviceResponse, Failure> result = await SendCommandUntilDone(
                unit,
                new Command(CONTINUOUS_MEASUREMENT_COMMAND_ID, new List<byte>() { subcommandId }),
                CONTINUOUS_MEASUREMENT_STATE_RESPONSE_DATA_LENGTH,
                cancellationToken
            );
            if (!result.TryPick(out DeviceResponse parsedResponse, out Failure failure))
                return failure;

            // A decoding failure arrives as a BluetoothError and is cast to Failure to fit the
            // return type.
            if (!IntermediateMeasureData.FromBytes(parsedResponse.Data.ToArray()).TryPick(out IntermediateMeasureData data, out BluetoothError bluetoothError))
                return (Failure)bluetoothError;

            return new ParsedResponse<IntermediateMeasureData>(parsedResponse.Status, data);
        }
    }
}
