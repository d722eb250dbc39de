/*
 * Turns an accuracy class and a shaft speed into offset and angle tolerances using fixed
 * coefficient tables. Calc dispatches by units: inches go to CalcAnsi, millimetres go to CalcGost
 * or, for spacer shafts, CalcSpacerShaft, and any other unit throws. CreateTolerance wraps the
 * result into a Tolerance whose acceptable limits are 1.5 times the excellent ones.
 * CalcAchievedAccuracy walks the classes from the strictest down and reports the first one the
 * measured result satisfies. Every tolerance is rounded to two decimals.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Libraries;
using Libraries.TelmeZaAlgorithms;

namespace Models
{
    public static class ToleranceGOST
    {
        public enum Accuracy
        {
            Minimal,
            Standard,
            High,
        }

        /// <summary>
        /// Enum.GetValues returns the classes in declared order, Minimal, Standard, High, so the
        /// last entry is the strictest; CalcAchievedAccuracy depends on that order.
        /// </summary>
        public static readonly Accuracy[] Accuracies = (Accuracy[])Enum.GetValues(typeof(Accuracy));
        public const Accuracy DEFAULT_ACCURACY = Accuracy.Standard;

        private static readonly Dictionary<Accuracy, (float deviation, float runout)> COEFFICIENTS = new()
        {
            {Accuracy.Minimal, (0.1016f, 0.08f)},
            {Accuracy.Standard, (0.0762f, 0.05f)},
            {Accuracy.High, (0.0508f, 0.03f)}
        };

        private static readonly Dictionary<Accuracy, float> SPACER_SHAFT_COEFFICIENTS = new()
        {
            {Accuracy.Minimal, 0.45f},
            {Accuracy.Standard, 0.22f},
            {Accuracy.High, 0.12f}
        };

        private static readonly Dictionary<Accuracy, float> ANSI_AL = new()
        {
            {Accuracy.Minimal, 4.5f},
            {Accuracy.Standard, 2.2f},
            {Accuracy.High, 1.2f},
        };

        private static readonly Dictionary<Accuracy, float> ANSI_K = new()
        {
            {Accuracy.Minimal, 0.4594683f},
            {Accuracy.Standard, 0.5012381f},
            {Accuracy.High, 0.4594683f},
        };

        public static Tolerance CreateTolerance(Accuracy accuracy, float rpm, Units units = Units.Mm, bool isSpacerShaft = false)
        {
            var (offsetTolerance, faceTolerance) = Calc(accuracy, rpm, units, isSpacerShaft);
            // Acceptable limits are 1.5 times the excellent ones: an excellent offset of 0.08
            // gives an acceptable offset of 0.12.
            return new Tolerance("GOST", rpm, offsetTolerance * 1.5f, faceTolerance * 1.5f, offsetTolerance,
                faceTolerance);
        }

        public static (float offsetTolerance, float angleTolerance) Calc(Accuracy accuracy, float rpm, Units units = Units.Mm, bool isSpacerShaft = false)
        {
            if (units == Units.Inch)
                return CalcAnsi(accuracy, rpm, isSpacerShaft);

            if (units == Units.Mm)
            {
                if (isSpacerShaft)
                {
                    var angle = CalcSpacerShaft(accuracy, rpm, Units.Mm);
                    return (angle, angle);
                }

                return CalcGost(accuracy, rpm);
            }

            throw new ArgumentOutOfRangeException(nameof(units), units, "Unsupported units");
        }

        public static (float offsetTolerance, float angleTolerance) CalcGost(Accuracy accuracy, float rpm)
        {
            if (!COEFFICIENTS.TryGetValue(accuracy, out var coefficient))
                throw new ArgumentException("Unknown accuracy", nameof(accuracy));
            // Scales by sqrt(3600 / rpm). Standard at 3600 rpm gives (0.08, 0.05), and at 900 rpm
            // the factor is 2, giving (0.15, 0.10). An rpm of 0 makes the factor infinite.
            float coeff = Mathf.Sqrt(3600.0f / rpm);
            float offsetTolerance = coefficient.deviation * coeff;
            float angleTolerance = coefficient.runout * coeff;
            return (RoundToTwoDecimals(offsetTolerance), RoundToTwoDecimals(angleTolerance));
        }

        private static (float offsetTolerance, float angleTolerance) CalcAnsi(Accuracy accuracy, float rpm, bool isSpacerShaft = false)
        {
            if (!ANSI_AL.TryGetValue(accuracy, out float al) || !ANSI_K.TryGetValue(accuracy, out float k))
                throw new ArgumentException("Unknown accuracy", nameof(accuracy));
            // For example, Standard at 3000 rpm: 2.2 / sqrt(4) = 1.1, times k = 0.5512, so the
            // angle tolerance is 0.55 and the offset tolerance is 5 times that, 2.76.
            float outsideDiariesMaxDeviation = al / Mathf.Sqrt((rpm / 1000f) + 1f);
            // Spacer shafts use a factor of 1 instead of k, and they return that same value for
            // both tolerances.
            float referenceDiariesMaxDeviation = (isSpacerShaft ? 1f : k) * outsideDiariesMaxDeviation;
            float allowableCoaxialSeparationDeviation = 5 * referenceDiariesMaxDeviation;
            return isSpacerShaft
                ? (RoundToTwoDecimals(referenceDiariesMaxDeviation), RoundToTwoDecimals(referenceDiariesMaxDeviation))
                : (RoundToTwoDecimals(allowableCoaxialSeparationDeviation), RoundToTwoDecimals(referenceDiariesMaxDeviation));
        }

        public static float CalcSpacerShaft(Accuracy accuracy, float rpm, Units units = Units.Mm)
        {
            // Millimetres use the spacer table, and any other unit uses ANSI_AL: Standard in mm at
            // 3000 rpm gives 0.22 / 2 = 0.11.
            var dict = units switch
            {
                Units.Mm => SPACER_SHAFT_COEFFICIENTS,
                _ => ANSI_AL
            };
            if (!dict.TryGetValue(accuracy, out var coefficient))
                throw new ArgumentException("Unknown accuracy", nameof(accuracy));
            float coeff = Mathf.Sqrt((rpm / 1000f) + 1f);
            return RoundToTwoDecimals(coefficient / coeff);
        }

        public static (bool achieved, Accuracy achievedAccuracy) CalcAchievedAccuracy(ResultMeasurement result, Accuracy targetAccuracy,
            float rpm, Units units = Units.Mm, bool isSpacerShaft = false)
        {
            float maxOffset = MathUtils.MaxAbs(result.VerticalOffset, result.HorizontalOffset);
            float maxPrimaryAngle = MathUtils.MaxAbs(result.VerticalFissure, result.HorizontalFissure);
            // Without a spacer shaft the secondary angle is 0 and is not checked.
            float maxSecondaryAngle = isSpacerShaft ? MathUtils.MaxAbs(result.VerticalFissureSpacerShaft, result.HorizontalFissureSpacerShaft) : 0;

            // Goes from the strictest class to the loosest, so the first match is the best class
            // achieved.
            for (int i = Accuracies.Length - 1; i >= 0; i--)
            {
                var currentAccuracy = Accuracies[i];
                var (offsetTolerance, angleTolerance) = GetTolerance(currentAccuracy);
                var isWithinTolerance = CheckTolerance(offsetTolerance, angleTolerance);
                if (isWithinTolerance)
                {
                    // The target counts as achieved when the matched class is at or above it in
                    // enum order.
                    return (currentAccuracy >= targetAccuracy, currentAccuracy);
                }
            }
            // When no class fits, the result is a failure reported as Minimal.
            return (false, Accuracies[0]);

            (float offsetTolerance, float angleTolerance) GetTolerance(Accuracy accuracy)
            {
                if (isSpacerShaft)
                {
                    var spacerShaftTolerance = CalcSpacerShaft(accuracy, rpm, units);
                    return (spacerShaftTolerance, spacerShaftTolerance);
                }

                return Calc(accuracy, rpm, units, isSpacerShaft);
            }

            bool CheckTolerance(float offsetTolerance, float angleTolerance)
            {
                if (!isSpacerShaft)
                    return maxOffset <= offsetTolerance && maxPrimaryAngle <= angleTolerance;
                // For spacer shafts the offset is not checked; both angles must fit the single
                // spacer tolerance.
                return maxPrimaryAngle <= angleTolerance && maxSecondaryAngle <= angleTolerance;
            }
        }

        private static float RoundToTwoDecimals(float value)
        {
            // AwayFromZero rounds 0.125 up to 0.13 rather than to the even 0.12.
            return (float)Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
