using System;

namespace API.Bluetooth
{
    /// <summary>
    /// Platform address of a BLE peripheral. Ids compare without regard to case, since platforms
    /// report addresses in either case.
    /// </summary>
    public readonly struct PeripheralId : IEquatable<PeripheralId>
    {
        public string Value { get; }

        public PeripheralId(string value)
        {
            Value = value;
        }

        public bool Equals(PeripheralId other) =>
            string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is PeripheralId other && Equals(other);

        public override int GetHashCode() =>
            StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? string.Empty);

        public override string ToString() => Value ?? string.Empty;

        public static bool operator ==(PeripheralId left, PeripheralId right) => left.Equals(right);

        public static bool operator !=(PeripheralId left, PeripheralId right) => !left.Equals(right);
    }
}
