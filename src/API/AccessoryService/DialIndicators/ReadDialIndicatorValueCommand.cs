/*
 * Performs one dial-indicator read over BLE by sending the protocol's measurement request, passing
 * each notification's bytes through a line decoder, and trying to parse each non-blank line as a
 * measurement. The notify callback returns true to stop at the first parsed measurement, returns a
 * failure on a decoder error or on an unparsable line starting with "DT", and returns false to
 * keep waiting. Once the transport returns, the captured measurement becomes a sample stamped with
 * the request time and the receipt time, or a warning failure if no measurement arrived.
 */
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;

namespace API.AccessoryService.DialIndicators
{
    internal sealed class ReadDialIndicatorValueCommand
    {
        private readonly BleAccessoryTransport _transport;

        private readonly AccessoryBleProfile _profile;

        private readonly DialIndicatorDevice _device;

        private readonly int _timeoutMs;

        private readonly Units _unit;

        public ReadDialIndicatorValueCommand(
            BleAccessoryTransport transport,
            AccessoryBleProfile profile,
            DialIndicatorDevice device,
            int timeoutMs,
            Units unit
        )
        {
            _transport = transport;
            _profile = profile;
            _device = device;
            _timeoutMs = timeoutMs;
            _unit = unit;
        }

        public async UniTask<VLResult<AccessorySample<DialIndicatorValue>, Failure>> Execute()
        {
            long requestedAtMs = NowMs();
            // A new decoder is created for each Execute call, so buffered partial lines carry
            // across the notifications of this read only.
            DialIndicatorLineDecoder decoder = new(maxBufferSize: 4096);
            DialIndicatorMeasurement measurement = default;
            bool hasMeasurement = false;

            var notifyResult = await _transport.SendAndWaitForNotify(
                _device.Address,
                _profile,
                DialIndicatorProtocol.BuildRequestMeasurementCommand(),
                _timeoutMs,
                bytes =>
                {
                    var lines = decoder.Push(bytes);
                    if (decoder.LastError is not null)
                        return (Failure)decoder.LastError;

                    foreach (var line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        if (DialIndicatorProtocol
                            .ParseMeasurementLine(line, NowMs(), _unit)
                            .TryPick(out measurement, out var parseFailure))
                        {
                            hasMeasurement = true;
                            return true;
                        }

                        // Lines starting with DT count as measurement replies, so a parse failure
                        // on one ends the wait, while other unparsable lines are skipped.
                        if (line.TrimStart().StartsWith("DT", System.StringComparison.OrdinalIgnoreCase))
                            return parseFailure;
                    }

                    return false;
                }
            );

            if (!notifyResult.TryPick(out bool _, out var failure))
                return failure;

            // This check keeps the default measurement from being returned when the transport
            // succeeds without the callback having parsed one.
            if (!hasMeasurement)
            {
                return (Failure)new AccessoryFailure(
                    "Dial indicator response did not contain a measurement.",
                    FailureType.Warning,
                    "DialIndicatorReadNoMeasurement"
                );
            }

            return new AccessorySample<DialIndicatorValue>(
                _device.Id,
                new DialIndicatorValue(measurement.Value, _unit),
                requestedAtMs,
                measurement.ReceivedAtMs
            );
        }

        private static long NowMs() =>
            System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
