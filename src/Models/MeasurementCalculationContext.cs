/*
 * Builds a fingerprint string from the current settings and measurement equipment parameters, then
 * reduces it to a SHA-256 hex digest. TryCreateCurrentHash reads the Settings and MeasurementSetup
 * singletons. CreateFingerprint appends each value in a fixed order with a ';' after every one,
 * and ComputeSha256 hashes the UTF-8 bytes of that text. A change in any value, in the field order
 * or in SchemaVersion yields a different hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Libraries.TelmeZaAlgorithms;
using UnityEngine;

namespace Models
{
    public static class MeasurementCalculationContext
    {
        /// <summary>
        /// Written first into every fingerprint, so changing it changes every hash produced
        /// afterwards.
        /// </summary>
        private const int SchemaVersion = 1;

        /// <summary>
        /// Collapses failure into an empty string, so callers see "" when either singleton is
        /// missing.
        /// </summary>
        public static string CreateCurrentHash()
        {
            return TryCreateCurrentHash(out var hash)
                ? hash
                : "";
        }

        public static bool TryCreateCurrentHash(out string hash)
        {
            // Set first because an out parameter must be assigned on every return path, including
            // the early false return.
            hash = "";

            if (Settings.Instance == null
                || MeasurementSetup.Instance == null)
            {
                return false;
            }

            var settings = Settings.Instance;
            var equipment = MeasurementSetup.Instance.ToEquipmentParameters(settings.UnitType);
            var source = CreateFingerprint(
                equipment,
                settings.UnitType,
                settings.CouplingType,
                settings.RMSESigmaMultiplier,
                settings.ValuesPrecision);

            hash = ComputeSha256(source);
            return true;
        }

        private static string CreateFingerprint(
            EquipmentParameters equipment,
            Units unitType,
            CouplingType couplingType,
            double rmseSigmaMultiplier,
            ValuePrecision valuesPrecision)
        {
            var builder = new StringBuilder();

            // The order of these Append calls defines the fingerprint; reordering them changes
            // every hash even when no value changed.
            Append(builder, SchemaVersion);
            Append(builder, unitType);
            Append(builder, couplingType);

            Append(builder, equipment.Coupling);
            Append(builder, equipment.CouplingType);

            Append(builder, equipment.Dimensions.Item1);
            Append(builder, equipment.Dimensions.Item2);
            Append(builder, equipment.Dimensions.Item3);

            Append(builder, equipment.Thermal.Item1);
            Append(builder, equipment.Thermal.Item2);
            Append(builder, equipment.Thermal.Item3);
            Append(builder, equipment.Thermal.Item4);

            Append(builder, equipment.DistanceRecalculationCoefficient);

            Append(builder, rmseSigmaMultiplier);
            Append(builder, valuesPrecision);

            return builder.ToString();
        }

        /// <summary>
        /// Generic fallback: a null value appends nothing before the ';'. A plain int such as
        /// SchemaVersion matches this overload exactly, so the int? overload is chosen only for
        /// arguments typed int?.
        /// </summary>
        private static void Append<T>(StringBuilder builder, T value)
        {
            builder.Append(value);
            builder.Append(';');
        }

        /// <summary>
        /// G17 keeps 17 significant digits, so 0.1 is written as 0.10000000000000001 and doubles
        /// that differ only in their last bits still give different text.
        /// </summary>
        private static void Append(StringBuilder builder, double value)
        {
            // Use invariant roundtrip format to avoid culture separator differences.
            builder.Append(value.ToString("G17", CultureInfo.InvariantCulture));
            builder.Append(';');
        }

        private static void Append(StringBuilder builder, int? value)
        {
            builder.Append(value.HasValue
                ? value.Value.ToString(CultureInfo.InvariantCulture)
                : "null");
            builder.Append(';');
        }

        /// <summary>
        /// Elements are comma-joined inside one field, e.g. {1.5, 2} gives "1.5,2;". A null array
        /// and an empty array both give just ";".
        /// </summary>
        private static void Append(StringBuilder builder, double[] values)
        {
            if (values != null)
            {
                for (var index = 0; index < values.Length; index++)
                {
                    if (index > 0)
                        builder.Append(',');

                    builder.Append(values[index].ToString("G17", CultureInfo.InvariantCulture));
                }
            }

            builder.Append(';');
        }

        private static string ComputeSha256(string source)
        {
            using var sha256 = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(source);
            var hash = sha256.ComputeHash(bytes);

            // Two hex characters per byte: the 32 digest bytes give a 64-character string.
            var builder = new StringBuilder(hash.Length * 2);
            for (var index = 0; index < hash.Length; index++)
            {
                // "x2" pads to two lowercase digits, e.g. byte 10 becomes "0a", which keeps the
                // length fixed.
                builder.Append(hash[index].ToString("x2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }
    }
}
