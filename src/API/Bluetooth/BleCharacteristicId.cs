/*
 * Identifies a characteristic by its service and characteristic UUID strings. Equals, GetHashCode
 * and the == and != operators all ignore case.
 */
using System;

namespace API.Bluetooth
{
    /// <summary>
    /// A GATT characteristic within its service. UUIDs compare without regard to case, since the
    /// native layers do not normalise it.
    /// </summary>
    public readonly struct BleCharacteristicId : IEquatable<BleCharacteristicId>
    {
        public string ServiceUuid { get; }
        public string CharacteristicUuid { get; }

        public BleCharacteristicId(string serviceUuid, string characteristicUuid)
        {
            ServiceUuid = serviceUuid;
            CharacteristicUuid = characteristicUuid;
        }

        public bool Equals(BleCharacteristicId other) =>
            string.Equals(ServiceUuid, other.ServiceUuid, StringComparison.OrdinalIgnoreCase)
            && string.Equals(CharacteristicUuid, other.CharacteristicUuid, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is BleCharacteristicId other && Equals(other);

        /// <summary>
        /// Hashing uses the same OrdinalIgnoreCase comparer as Equals, so ids that differ only in
        /// case hash alike. Null UUIDs are hashed as empty strings, so a default id does not throw.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(
            StringComparer.OrdinalIgnoreCase.GetHashCode(ServiceUuid ?? string.Empty),
            StringComparer.OrdinalIgnoreCase.GetHashCode(CharacteristicUuid ?? string.Empty));

        /// <summary>
        /// ToString keeps the original case, as "service/characteristic".
        /// </summary>
        public override string ToString() => $"{ServiceUuid}/{CharacteristicUuid}";

        public static bool operator ==(BleCharacteristicId left, BleCharacteristicId right) => left.Equals(right);

        public static bool operator !=(BleCharacteristicId left, BleCharacteristicId right) => !left.Equals(right);
    }
}
