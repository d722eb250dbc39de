/*
 * Fits a least-squares line (Value over Xpos) or plane (Value over Xpos and Ypos) through all
 * points by solving the normal equations. The Apply methods then write that fit into every point's
 * BaseValue. Unlike the base-point routines, every point weighs equally, and the IsBasePlate flags
 * are neither read nor changed. The plane fit builds a 3×3 system and solves it with a local
 * Gaussian elimination.
 */
using System;
using System.Collections.Generic;

namespace Libraries.TelmeZaAlgorithms.Geometry
{
    public static class LeastSquaresFit
    {
        /// <summary>
        /// Computes the slope in closed form from the normal equations. denom equals n² times the
        /// variance of X, so it vanishes when all X coincide. Example: (0,1), (1,3), (2,5) give Sx
        /// = 3, Sy = 9, Sxx = 5, Sxy = 13, denom = 6, A = (39 − 27)/6 = 2 and C = (9 − 6)/3 = 1.
        /// </summary>
        public static LineFit FitLineLSM(IList<MsrPoint> points)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (points.Count < 2) throw new ArgumentException("Need at least 2 points.", nameof(points));

            double Sx = 0, Sy = 0, Sxx = 0, Sxy = 0;
            int n = points.Count;

            for (int i = 0; i < n; i++)
            {
                var p = points[i];
                double x = p.Xpos, y = p.Value;
                Sx += x;
                Sy += y;
                Sxx += x * x;
                Sxy += x * y;
            }

            double denom = n * Sxx - Sx * Sx;
            if (Math.Abs(denom) < 1e-12)
                throw new InvalidOperationException("Degenerate line fit (all X are identical).");

            double a = (n * Sxy - Sx * Sy) / denom;
            double c = (Sy - a * Sx) / n;
            return new LineFit { A = a, C = c };
        }

        public static PlaneFit FitPlaneLSM(IList<MsrPoint> points)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (points.Count < 3) throw new ArgumentException("Need at least 3 points.", nameof(points));

            double sX = 0, sY = 0, sZ = 0, sXX = 0, sYY = 0, sXY = 0, sXZ = 0, sYZ = 0;
            int n = points.Count;

            for (int i = 0; i < n; i++)
            {
                var p = points[i];
                double x = p.Xpos, y = p.Ypos, z = p.Value;

                sX += x; sY += y; sZ += z;
                sXX += x * x; sYY += y * y;
                sXY += x * y; sXZ += x * z; sYZ += y * z;
            }

            // Normal equations for minimizing Σ(z − A·x − B·y − C)²; the matrix is singular when
            // all XY positions lie on one line.
            double[,] A = new double[,]
            {
                { sXX, sXY, sX },
                { sXY, sYY, sY },
                { sX,  sY,  n  }
            };
            double[] b = new double[] { sXZ, sYZ, sZ };

            if (!TryGauss(A, b, out var solution))
                throw new InvalidOperationException("Degenerate plane fit.");

            return new PlaneFit { A = solution[0], B = solution[1], C = solution[2] };
        }

        /// <summary>
        /// The fit runs first, so an invalid or degenerate input throws before any BaseValue is
        /// written.
        /// </summary>
        public static LineFit ApplyLineBaseLSM(IList<MsrPoint> points)
        {
            var fit = FitLineLSM(points);
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                p.BaseValue = p.Xpos * fit.A + fit.C;
            }
            return fit;
        }

        public static PlaneFit ApplyPlaneBaseLSM(IList<MsrPoint> points)
        {
            var fit = FitPlaneLSM(points);
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                p.BaseValue = p.Xpos * fit.A + p.Ypos * fit.B + fit.C;
            }
            return fit;
        }

        /// <summary>
        /// Gaussian elimination with partial pivoting on copies of the inputs, so the caller's
        /// arrays stay unchanged. For each column the largest remaining entry is swapped up; if it
        /// is below 1e−12, the system is treated as singular. Each lower row with a usable entry is
        /// scaled so that entry becomes 1, then the pivot row is subtracted from it. This leaves an
        /// upper-triangular matrix with a unit diagonal, and back substitution fills res from the
        /// last row up.
        /// </summary>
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

                if (pivotAbs < 1e-12)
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
                    // Rows whose entry is already negligible are left as they are; back
                    // substitution never reads entries below the diagonal.
                    if (Math.Abs(pivot) < 1e-12) continue;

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
    }
}
