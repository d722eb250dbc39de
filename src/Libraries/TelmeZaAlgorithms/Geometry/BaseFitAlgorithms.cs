/*
 * Picks reference points among measured samples and fits a base line (Value = A·Xpos + C) or a
 * base plane (Value = A·Xpos + B·Ypos + C) through them, then writes that base into every point's
 * BaseValue. ChangeLineBase and ChangePlaneBase read the IsBasePlate flags. When too few are set,
 * they call the matching auto-select routine, which clears all flags and marks the pair or triple
 * whose exact fit has the smallest sum of squared residuals over all points. The flags on the
 * points are the state shared between these steps, so auto-selection must finish before the
 * indices are read again.
 */
using System;
using System.Collections.Generic;

namespace Libraries.TelmeZaAlgorithms.Geometry
{
    public static class BaseFitAlgorithms
    {
        /// <summary>
        /// Default tolerance for ArePointsCollinear, compared against the sine of the angle between
        /// the two edge vectors.
        /// </summary>
        private const double COLLINEAR_EPSILON = 1e-8;
        /// <summary>
        /// Absolute limit on twice the signed XY triangle area below which three points give no
        /// plane; because it is absolute, its effect depends on the coordinate scale.
        /// </summary>
        private const double PLANE_FIT_EPSILON = 1e-5;
        /// <summary>
        /// Relative slack added to the best SSE before pruning, so that rounding in the
        /// expanded-sum SSE cannot discard a triple that the exact sum would accept.
        /// </summary>
        private const double SSE_PRUNE_RELATIVE_TOLERANCE = 1e-12;

        /// <summary>
        /// Uses the first two flagged points in index order and ignores any further flags. With
        /// fewer than two flagged, auto-selection discards any single flag. Every point's BaseValue
        /// is then overwritten with the line evaluated at its Xpos, and the fit is returned.
        /// </summary>
        public static LineFit ChangeLineBase(IList<MsrPoint> points)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (points.Count < 2) throw new ArgumentException("Need at least 2 points.", nameof(points));

            var indices = GetBaseIndices(points);
            if (indices.Count < 2)
            {
                AutoSelectLineBasePoints(points);
                indices = GetBaseIndices(points);
            }

            // Auto-selection always flags two distinct points, so this only guards that invariant.
            if (indices.Count < 2)
                throw new InvalidOperationException("Unable to select two base points.");

            var p0 = points[indices[0]];
            var p1 = points[indices[1]];
            var fit = FitLineFromTwoPoints(p0, p1);
            // Two base points with equal Xpos divide by zero in FitLineFromTwoPoints, giving an
            // infinite or NaN slope, which is rejected here.
            if (double.IsNaN(fit.A) || double.IsInfinity(fit.A))
                throw new InvalidOperationException("Singular system; line cannot be determined.");

            foreach (var p in points)
                p.BaseValue = p.Xpos * fit.A + fit.C;

            return fit;
        }

        /// <summary>
        /// Works like ChangeLineBase but with three points. Preset flags on three points whose XY
        /// positions are collinear are not replaced by auto-selection and end in the exception
        /// below.
        /// </summary>
        public static PlaneFit ChangePlaneBase(IList<MsrPoint> points)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (points.Count < 3) throw new ArgumentException("Need at least 3 points.", nameof(points));

            var indices = GetBaseIndices(points);
            if (indices.Count < 3)
            {
                AutoSelectPlaneBasePoints(points);
                indices = GetBaseIndices(points);
            }

            if (indices.Count < 3)
                throw new InvalidOperationException("Unable to select three base points.");

            var p0 = points[indices[0]];
            var p1 = points[indices[1]];
            var p2 = points[indices[2]];
            if (!TryFitPlaneFromThreePoints(p0, p1, p2, out var fit))
                throw new InvalidOperationException("Singular system; plane cannot be determined.");

            foreach (var p in points)
                p.BaseValue = p.Xpos * fit.A + p.Ypos * fit.B + fit.C;

            return fit;
        }

        /// <summary>
        /// Tries every pair (n·(n−1)/2 fits, each scored over all n points) and flags the pair with
        /// the lowest SSE; ties keep the earlier pair because the test is strict. A pair with equal
        /// Xpos produces NaN residuals, which never compare below bestSse, so if every pair is like
        /// that, points 0 and 1 are flagged by default.
        /// </summary>
        public static void AutoSelectLineBasePoints(IList<MsrPoint> points)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (points.Count < 2) throw new ArgumentException("Need at least 2 points.", nameof(points));

            ClearBaseFlags(points);

            double bestSse = double.PositiveInfinity;
            int bestA = 0, bestB = 1;

            for (int i = 0; i < points.Count - 1; i++)
            {
                for (int j = i + 1; j < points.Count; j++)
                {
                    var fit = FitLineFromTwoPoints(points[i], points[j]);

                    double sse = 0;
                    for (int k = 0; k < points.Count; k++)
                    {
                        var p = points[k];
                        double pred = p.Xpos * fit.A + fit.C;
                        double d = p.Value - pred;
                        sse += d * d;
                    }

                    if (sse < bestSse)
                    {
                        bestSse = sse;
                        bestA = i;
                        bestB = j;
                    }
                }
            }

            points[bestA].IsBasePlate = true;
            points[bestB].IsBasePlate = true;
        }

        /// <summary>
        /// Scores every triple and flags the one whose exact plane has the lowest SSE over all
        /// points. Triples collinear in XY are skipped; if all of them are, points 0, 1 and 2 stay
        /// as the defaults and ChangePlaneBase then throws.
        /// </summary>
        public static void AutoSelectPlaneBasePoints(IList<MsrPoint> points)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (points.Count < 3) throw new ArgumentException("Need at least 3 points.", nameof(points));

            int count = points.Count;
            double[] xs = new double[count];
            double[] ys = new double[count];
            double[] values = new double[count];

            // These running sums let each candidate's SSE be estimated in constant time by
            // CalculatePlaneSseFromSums, instead of a pass over all points.
            double sumX = 0;
            double sumY = 0;
            double sumZ = 0;
            double sumX2 = 0;
            double sumY2 = 0;
            double sumZ2 = 0;
            double sumXY = 0;
            double sumXZ = 0;
            double sumYZ = 0;
            for (int i = 0; i < count; i++)
            {
                var p = points[i];
                double x = p.Xpos;
                double y = p.Ypos;
                double z = p.Value;
                xs[i] = x;
                ys[i] = y;
                values[i] = z;
                sumX += x;
                sumY += y;
                sumZ += z;
                sumX2 += x * x;
                sumY2 += y * y;
                sumZ2 += z * z;
                sumXY += x * y;
                sumXZ += x * z;
                sumYZ += y * z;
            }

            ClearBaseFlags(points);

            double bestSse = double.PositiveInfinity;
            int bestA = 0, bestB = 1, bestC = 2;

            for (int i = 0; i < count - 2; i++)
            {
                double p0x = xs[i], p0y = ys[i], p0z = values[i];
                for (int j = i + 1; j < count - 1; j++)
                {
                    double p1x = xs[j], p1y = ys[j], p1z = values[j];
                    for (int k = j + 1; k < count; k++)
                    {
                        if (!TryFitPlaneFromThreePointValues(p0x, p0y, p0z, p1x, p1y, p1z, xs[k], ys[k], values[k], out var fit))
                            continue;

                        double sse = CalculatePlaneSseFromSums(fit, count, sumX, sumY, sumZ, sumX2, sumY2, sumZ2, sumXY, sumXZ, sumYZ);
                        // On the first valid triple bestSse is infinite, so the tolerance is
                        // infinite and nothing is pruned.
                        double pruneTolerance = Math.Max(1.0, Math.Abs(bestSse)) * SSE_PRUNE_RELATIVE_TOLERANCE;
                        if (sse >= bestSse + pruneTolerance)
                            continue;

                        // The cheap estimate can lose precision through cancellation, so survivors
                        // are rescored exactly. The exact pass stops once it reaches bestSse, and
                        // a stopped sum is never below bestSse, so the test below rejects it.
                        double refinedSse = CalculatePlaneSse(xs, ys, values, fit, bestSse);
                        if (refinedSse < bestSse)
                        {
                            bestSse = refinedSse;
                            bestA = i;
                            bestB = j;
                            bestC = k;
                        }
                    }
                }
            }

            points[bestA].IsBasePlate = true;
            points[bestB].IsBasePlate = true;
            points[bestC].IsBasePlate = true;
        }

        /// <summary>
        /// Expands Σ(z − a·x − b·y − c)² into the nine precomputed sums, so the SSE costs O(1) per
        /// plane; the subtractions can cancel heavily, so the result serves only as an estimate.
        /// </summary>
        private static double CalculatePlaneSseFromSums(
            PlaneFit fit,
            int count,
            double sumX,
            double sumY,
            double sumZ,
            double sumX2,
            double sumY2,
            double sumZ2,
            double sumXY,
            double sumXZ,
            double sumYZ)
        {
            double a = fit.A;
            double b = fit.B;
            double c = fit.C;

            return sumZ2
                + a * a * sumX2
                + b * b * sumY2
                + c * c * count
                + 2.0 * a * b * sumXY
                + 2.0 * a * c * sumX
                + 2.0 * b * c * sumY
                - 2.0 * a * sumXZ
                - 2.0 * b * sumYZ
                - 2.0 * c * sumZ;
        }

        /// <summary>
        /// Exact SSE with early exit: once the running total reaches stopAt, the partial sum is
        /// returned, which is enough for a caller that only needs to know it is not smaller.
        /// </summary>
        private static double CalculatePlaneSse(double[] xs, double[] ys, double[] values, PlaneFit fit, double stopAt)
        {
            double sse = 0;

            for (int i = 0; i < values.Length; i++)
            {
                double predicted = xs[i] * fit.A + ys[i] * fit.B + fit.C;
                double d = values[i] - predicted;
                sse += d * d;

                if (sse >= stopAt)
                    break;
            }

            return sse;
        }

        /// <summary>
        /// Gives the slope and intercept of the line through both points. Example: (1, 2) and (3,
        /// 6) give A = 4 / 2 = 2 and C = 2 − 2·1 = 0. Equal Xpos yields an infinite or NaN slope
        /// rather than an exception.
        /// </summary>
        public static LineFit FitLineFromTwoPoints(MsrPoint p0, MsrPoint p1)
        {
            double a = (p0.Value - p1.Value) / (p0.Xpos - p1.Xpos);
            double c = p0.Value - a * p0.Xpos;
            return new LineFit { A = a, C = c };
        }

        public static bool TryFitPlaneFromThreePoints(MsrPoint p0, MsrPoint p1, MsrPoint p2, out PlaneFit fit)
        {
            return TryFitPlaneFromThreePointValues(
                p0.Xpos, p0.Ypos, p0.Value,
                p1.Xpos, p1.Ypos, p1.Value,
                p2.Xpos, p2.Ypos, p2.Value,
                out fit);
        }

        /// <summary>
        /// Takes the cross product n of the edge vectors p0→p1 and p0→p2 and solves n·(x − p0) = 0
        /// for z, giving A = −nx/nz and B = −ny/nz. nz is twice the signed XY triangle area, so
        /// near-collinear XY positions return false. Example: (0,0,1), (1,0,3), (0,1,4) give n =
        /// (−2, −3, 1), so A = 2, B = 3, C = 1.
        /// </summary>
        public static bool TryFitPlaneFromThreePointValues(
            double p0x, double p0y, double p0z,
            double p1x, double p1y, double p1z,
            double p2x, double p2y, double p2z,
            out PlaneFit fit)
        {
            double ax = p1x - p0x;
            double ay = p1y - p0y;
            double bz = p1z - p0z;
            double cx = p2x - p0x;
            double cy = p2y - p0y;
            double dz = p2z - p0z;

            double nx = ay * dz - bz * cy;
            double ny = bz * cx - ax * dz;
            double nz = ax * cy - ay * cx;
            if (Math.Abs(nz) < PLANE_FIT_EPSILON)
            {
                fit = default;
                return false;
            }

            double a = -nx / nz;
            double b = -ny / nz;
            double c = p0z - a * p0x - b * p0y;
            fit = new PlaneFit { A = a, B = b, C = c };
            return true;
        }

        /// <summary>
        /// Compares cross² with ε²·|v|²·|w|², which tests |sin θ| ≤ ε between v = b − a and w = c −
        /// a, so segment length does not matter. If the product of squared lengths is at most ε, as
        /// when a coincides with b, the points count as collinear. Example: (0,0), (1,0), (2,1e−9)
        /// give cross² = 1e−18 ≤ 1e−16·4, so the result is true.
        /// </summary>
        public static bool ArePointsCollinear(double ax, double ay, double bx, double by, double cx, double cy, double epsilon = COLLINEAR_EPSILON)
        {
            double vx = bx - ax;
            double vy = by - ay;
            double wx = cx - ax;
            double wy = cy - ay;
            double lenSq = (vx * vx + vy * vy) * (wx * wx + wy * wy);
            if (lenSq <= epsilon) return true;
            double cross = vx * wy - vy * wx;
            return cross * cross <= epsilon * epsilon * lenSq;
        }

        private static bool TryGauss(double[,] a, double[] y, out double[] res)
        {
            int n = y.Length;
            var A = (double[,])a.Clone();
            var b = (double[])y.Clone();
            res = new double[n];

            for (int col = 0; col < n; col++)
            {
                double pivotAbs = Math.Abs(A[col, col]);
                int pivotRow = col;
                for (int r = col + 1; r < n; r++)
                {
                    double candAbs = Math.Abs(A[r, col]);
                    if (candAbs > pivotAbs)
                    {
                        pivotAbs = candAbs;
                        pivotRow = r;
                    }
                }

                if (pivotAbs < PLANE_FIT_EPSILON)
                {
                    res = Array.Empty<double>();
                    return false;
                }

                if (pivotRow != col)
                {
                    for (int k = 0; k < n; k++)
                    {
                        double t = A[col, k]; A[col, k] = A[pivotRow, k]; A[pivotRow, k] = t;
                    }
                    double tb = b[col]; b[col] = b[pivotRow]; b[pivotRow] = tb;
                }

                for (int r = col; r < n; r++)
                {
                    double pivot = A[r, col];
                    if (Math.Abs(pivot) < PLANE_FIT_EPSILON) continue;

                    for (int k = 0; k < n; k++) A[r, k] /= pivot;
                    b[r] /= pivot;

                    if (r != col)
                    {
                        for (int k = 0; k < n; k++) A[r, k] -= A[col, k];
                        b[r] -= b[col];
                    }
                }
            }

            for (int i = n - 1; i >= 0; i--)
            {
                res[i] = b[i];
                for (int j = 0; j < i; j++)
                    b[j] -= A[j, i] * res[i];
            }
            return true;
        }

        /// <summary>
        /// Returns the indices of flagged points in ascending order; callers use the first two or
        /// three.
        /// </summary>
        private static List<int> GetBaseIndices(IList<MsrPoint> points)
        {
            var list = new List<int>(3);
            for (int i = 0; i < points.Count; i++)
                if (points[i].IsBasePlate) list.Add(i);
            return list;
        }

        /// <summary>
        /// Called before auto-selection so that exactly the chosen points end up flagged.
        /// </summary>
        private static void ClearBaseFlags(IList<MsrPoint> points)
        {
            for (int i = 0; i < points.Count; i++)
                points[i].IsBasePlate = false;
        }
    }
}
