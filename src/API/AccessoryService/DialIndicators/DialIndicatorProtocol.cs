/*
 * Holds the BLE identifiers and ASCII command strings for the dial indicator, and turns incoming
 * text lines into measurements. Each command builder encodes a fixed string that ends in CR LF.
 * ParseMeasurementLine tries a whitespace-separated pattern first and a compact pattern second.
 * Unrecognised input comes back as a warning-level failure result, not as an exception.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Libraries;
using Libraries.TelmeZaAlgorithms;

namespace API.AccessoryService.DialIndicators
{
    public static class DialIndicatorProtocol
    {
        public const string DeviceNamePrefix = "RF-CRAZY";
        public const string ServiceUuid = "6E400001-B5A3-F393-E0A9-E50E24DCCA9E";
        public const string WriteCharacteristicUuid = "6E400002-B5A3-F393-E0A9-E50E24DCCA9E";
        public const string NotifyCharacteristicUuid = "6E400003-B5A3-F393-E0A9-E50E24DCCA9E";
        public const string RequestMeasurementCommand = "CMA:G-DATA\r\n";
        public const string ZeroCommand = "CMA:CLR\r\n";

        public static readonly AccessoryBleProfile Rc6621AProfile = new AccessoryBleProfile(
            DeviceNamePrefix,
            ServiceUuid,
            WriteCharacteristicUuid,
            NotifyCharacteristicUuid);

        /// <summary>
        /// Needs whitespace after DT and between the serial and the value, and the sign is
        /// optional. For example, "DT 123 +1.25mm" gives serial "123", value "+1.25" and status
        /// "mm".
        /// </summary>
        private static readonly Regex SpacedMeasurementRegex = new Regex(
            @"^DT\s+(?<serial>\S+)\s+(?<value>[+-]?(?:(?:\d+(?:\.\d*)?)|(?:\.\d+)))(?<status>\S*)$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The serial is matched lazily, and the value must carry an explicit sign, which marks
        /// where the serial ends. For example, "DTA1-0.5" gives serial "A1", value "-0.5" and an
        /// empty status.
        /// </summary>
        private static readonly Regex CompactMeasurementRegex = new Regex(
            @"^DT(?<serial>.*?)(?<value>[+-](?:(?:\d+(?:\.\d*)?)|(?:\.\d+)))(?<status>\S*)$",
            RegexOptions.CultureInvariant);

        public static byte[] BuildRequestMeasurementCommand()
        {
            return Encoding.ASCII.GetBytes(RequestMeasurementCommand);
        }

        public static byte[] BuildZeroCommand()
        {
            return Encoding.ASCII.GetBytes(ZeroCommand);
        }

        public static VLResult<DialIndicatorMeasurement, Failure> ParseMeasurementLine(
            string line,
            long receivedAtMs,
            Units? configuredUnit = null)
        {
            // A null line is treated as empty, so neither pattern matches it and it becomes a
            // failure. The untrimmed text is kept for the error message and the measurement.
            string rawLine = line ?? string.Empty;
            string normalizedLine = rawLine.Trim();
            Match match = SpacedMeasurementRegex.Match(normalizedLine);
            if (!match.Success)
                match = CompactMeasurementRegex.Match(normalizedLine);

            if (!match.Success)
            {
                return ParseFailure("Unsupported dial indicator message: " + rawLine);
            }

            string valueText = match.Groups["value"].Value;
            // Invariant culture makes '.' the decimal separator whatever the device's locale is.
            if (!double.TryParse(valueText, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double value))
            {
                return ParseFailure("Can't parse dial indicator value: " + valueText);
            }

            // The configured unit is passed through unchanged, and the status suffix is kept as
            // raw text without being interpreted here.
            return new DialIndicatorMeasurement(
                match.Groups["serial"].Value,
                value,
                configuredUnit,
                match.Groups["status"].Value,
                rawLine,
                receivedAtMs);
        }

        private static AccessoryFailure ParseFailure(string message)
        {
            return new AccessoryFailure(
                message,
                FailureType.Warning,
                "DialIndicatorProtocolParseError");
        }
    }
}
