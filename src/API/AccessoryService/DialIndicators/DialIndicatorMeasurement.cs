/*
 * Immutable reading built from one dial indicator message: the value with an optional unit, status
 * text, the raw message, and a receive time in milliseconds. Because Unit is nullable, a
 * measurement can exist without a unit.
 */
using Libraries.TelmeZaAlgorithms;

namespace API.AccessoryService.DialIndicators
{
    public readonly struct DialIndicatorMeasurement
    {
        public string SerialNumber { get; }
        public double Value { get; }
        public Units? Unit { get; }
        public string Status { get; }
        public string RawMessage { get; }
        public long ReceivedAtMs { get; }

        public DialIndicatorMeasurement(
            string serialNumber,
            double value,
            Units? unit,
            string status,
            string rawMessage,
            long receivedAtMs)
        {
            SerialNumber = serialNumber;
            Value = value;
            Unit = unit;
            Status = status;
            RawMessage = rawMessage;
            ReceivedAtMs = receivedAtMs;
        }
    }
}
