/*
 * Stores the raw per-unit sample arrays in serializable form and rebuilds a
 * BothUnitsMeasurementsSoA from them. On the way back, each unit's length is the shortest of its
 * cosine, sine and laser arrays, capped at MAX_LENGTH. It is zero if any of those three arrays is
 * null or empty. Status and distance arrays are then cut down or padded with default values to
 * match that length, so the rebuilt lists within a unit always have the same length.
 */
using System;
using API.UnitCommands;

namespace Models
{
    [Serializable]
    public class RawMeasurementsDto
    {
        /// <summary>
        /// The cap on rebuilt lengths keeps the short EstimatedLength cast in ToMeasurements within
        /// range.
        /// </summary>
        private const int MAX_LENGTH = 10_000;

        /// <summary>
        /// Each field starts as an empty array, so a new instance holds no null arrays.
        /// </summary>
        public MeasureStatus[] StatusesM = Array.Empty<MeasureStatus>();
        public MeasureStatus[] StatusesS = Array.Empty<MeasureStatus>();
        public double[] CosM = Array.Empty<double>();
        public double[] CosS = Array.Empty<double>();
        public double[] SinM = Array.Empty<double>();
        public double[] SinS = Array.Empty<double>();
        public double[] LaserValuesM = Array.Empty<double>();
        public double[] LaserValuesS = Array.Empty<double>();
        public double[] DistanceM = Array.Empty<double>();
        public double[] DistanceS = Array.Empty<double>();
        public bool HasDistanceData;

        /// <summary>
        /// A null input gives null, and each null source list becomes an empty array.
        /// </summary>
        public static RawMeasurementsDto FromMeasurements(BothUnitsMeasurementsSoA measurements)
        {
            if (measurements == null)
            {
                return null;
            }

            return new RawMeasurementsDto
            {
                StatusesM = measurements.StatusesM?.AsArrayCount() ?? Array.Empty<MeasureStatus>(),
                StatusesS = measurements.StatusesS?.AsArrayCount() ?? Array.Empty<MeasureStatus>(),
                CosM = measurements.CosM?.AsArrayCount() ?? Array.Empty<double>(),
                CosS = measurements.CosS?.AsArrayCount() ?? Array.Empty<double>(),
                SinM = measurements.SinM?.AsArrayCount() ?? Array.Empty<double>(),
                SinS = measurements.SinS?.AsArrayCount() ?? Array.Empty<double>(),
                LaserValuesM = measurements.LaserValuesM?.AsArrayCount() ?? Array.Empty<double>(),
                LaserValuesS = measurements.LaserValuesS?.AsArrayCount() ?? Array.Empty<double>(),
                DistanceM = measurements.DistanceM?.AsArrayCount() ?? Array.Empty<double>(),
                DistanceS = measurements.DistanceS?.AsArrayCount() ?? Array.Empty<double>(),
                HasDistanceData = measurements.HasDistanceData
            };
        }

        public BothUnitsMeasurementsSoA ToMeasurements()
        {
            // Example: CosM with 5 items, SinM with 5 and LaserValuesM with 4 gives count 4. With
            // an empty DistanceM, the M unit then gets 4 zero distances.
            var count = GetUnitCount(CosM, SinM, LaserValuesM);
            var countS = GetUnitCount(CosS, SinS, LaserValuesS);
            var maxCount = Math.Max(count, countS);

            // The larger of the two unit counts is used, so one estimate covers both units.
            var measurements = new BothUnitsMeasurementsSoA
            {
                EstimatedLength = (short)maxCount
            };
            // Allocate runs before the AddRange calls below, which fill the unit lists.
            measurements.Allocate();

            measurements.StatusesM.AddRange(CopyOrDefault(StatusesM, count));
            measurements.StatusesS.AddRange(CopyOrDefault(StatusesS, countS));
            measurements.CosM.AddRange(CopyValues(CosM, count));
            measurements.CosS.AddRange(CopyValues(CosS, countS));
            measurements.SinM.AddRange(CopyValues(SinM, count));
            measurements.SinS.AddRange(CopyValues(SinS, countS));
            measurements.LaserValuesM.AddRange(CopyValues(LaserValuesM, count));
            measurements.LaserValuesS.AddRange(CopyValues(LaserValuesS, countS));
            measurements.DistanceM.AddRange(CopyOrDefault(DistanceM, count));
            measurements.DistanceS.AddRange(CopyOrDefault(DistanceS, countS));
            // The flag is restored from the stored value rather than inferred from the distance
            // arrays.
            measurements.RestoreDistanceDataAvailability(HasDistanceData);

            return measurements;
        }

        /// <summary>
        /// Returns the smallest length among the given arrays, starting from MAX_LENGTH. Returns 0
        /// as soon as any array is null or empty.
        /// </summary>
        private static int GetUnitCount(params double[][] requiredArrays)
        {
            var count = MAX_LENGTH;
            foreach (var values in requiredArrays)
            {
                if (values == null || values.Length == 0)
                {
                    return 0;
                }

                count = Math.Min(count, values.Length);
            }
            return count;
        }

        /// <summary>
        /// Relies on source having at least count items, which holds here because count comes from
        /// GetUnitCount over this same array.
        /// </summary>
        private static T[] CopyValues<T>(T[] source, int count)
        {
            count = Math.Min(count, MAX_LENGTH);
            if (count == 0)
            {
                return Array.Empty<T>();
            }

            var result = new T[count];
            Array.Copy(source, result, count);
            return result;
        }

        /// <summary>
        /// Cuts the array down or pads it with default values to exactly count items. A null source
        /// yields count default values.
        /// </summary>
        private static T[] CopyOrDefault<T>(T[] source, int count)
        {
            count = Math.Min(count, MAX_LENGTH);
            if (count == 0)
            {
                return Array.Empty<T>();
            }

            var result = new T[count];
            if (source == null)
            {
                return result;
            }

            Array.Copy(source, result, Math.Min(source.Length, count));
            return result;
        }
    }
}
