using System;

namespace Libraries
{
    public static class MathUtils
    {
        /// <summary>
        /// Scales the value against the range limit, so the limit maps to 1 (or -1); with clamp the
        /// result stays within -1..1. A zero range gives 0.
        /// </summary>
        public static double NormalizeToRange(double value, double range, bool clamp)
        {
            if (range == 0)
                return 0;

            double normalized = value / Math.Abs(range);
            return clamp ? Math.Clamp(normalized, -1d, 1d) : normalized;
        }

        public static float NormalizeToRange(float value, float range, bool clamp)
        {
            return (float)NormalizeToRange((double)value, range, clamp);
        }

        /// <summary>
        /// The larger of the two magnitudes.
        /// </summary>
        public static float MaxAbs(float a, float b)
        {
            return Math.Max(Math.Abs(a), Math.Abs(b));
        }

        /// <summary>
        /// Maps any angle in degrees to 0..360 (360 itself becomes 0).
        /// </summary>
        public static float NormalizeAngle(float angle)
        {
            float normalized = angle % 360f;
            if (normalized < 0f)
                normalized += 360f;

            // A tiny negative remainder can round up to exactly 360.
            return normalized >= 360f ? 0f : normalized;
        }

        /// <summary>
        /// Positions of count points from the spacings between them: the first is at 0 and each
        /// next one adds the spacing before it. Missing spacings count as 0.
        /// </summary>
        public static float[] CumSum(float[] spacings, int count)
        {
            var positions = new float[count];
            for (int i = 1; i < count; i++)
            {
                float spacing = spacings != null && i - 1 < spacings.Length ? spacings[i - 1] : 0f;
                positions[i] = positions[i - 1] + spacing;
            }

            return positions;
        }

        /// <summary>
        /// 1 within accuracy degrees of the target, falling linearly to 0 at boundary degrees away,
        /// and 0 beyond. The distance is taken the short way round the circle.
        /// </summary>
        public static float CalculateRotationProximity(float angle, float target, float boundary, float accuracy)
        {
            float distance = Math.Abs(DeltaAngle(angle, target));
            if (distance <= accuracy)
                return 1f;
            if (distance >= boundary)
                return 0f;

            return 1f - (distance - accuracy) / (boundary - accuracy);
        }

        /// <summary>
        /// Proximity to the target and to the point opposite it (target + 180).
        /// </summary>
        public static (float Main, float Opposite) CalculateRotationProximityTwoPoints(float angle, float target, float boundary, float accuracy)
        {
            return (CalculateRotationProximity(angle, target, boundary, accuracy),
                CalculateRotationProximity(angle, target + 180f, boundary, accuracy));
        }

        /// <summary>
        /// Signed shortest difference from one angle to another, in -180..180.
        /// </summary>
        private static float DeltaAngle(float from, float to)
        {
            float delta = NormalizeAngle(to - from);
            return delta > 180f ? delta - 360f : delta;
        }
    }
}
