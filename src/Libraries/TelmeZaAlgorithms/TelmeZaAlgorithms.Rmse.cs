/*
 * Fits each unit's laser values as a sine of its inclinometer angle and uses the residuals to
 * report sigmas and to choose points to exclude. Every public entry builds one UnitFit per unit
 * from the same measurement set through CreateUnitFits, optionally with a distance sine fitted
 * from the VLM, fits both through FitBoth, and rounds sigmas only at the end. Exclusion is either
 * iterative by sigma multiples or one leave-one-out step for small samples, whose ratios are
 * process-wide static settings. GetUnitRMSEStatuses instead classifies points against a given
 * vector without fitting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Libraries.TelmeZaAlgorithms.Geometry;
using Models;

namespace Libraries.TelmeZaAlgorithms
{
    /// <summary>
    /// Sine fitting and residual statistics. A unit's sine laser = a·cosθ + b·sinθ + c is a plane
    /// fit with x = cosθ, y = sinθ; sigma is the residual RMSE with n − 3 degrees of freedom (0
    /// while n ≤ 3). Point indexes are shared by both units.
    /// </summary>
    public static partial class TelmeZaAlgorithms
    {
        /// <summary>
        /// Defaults that ResetSmallSampleThresholds restores.
        /// </summary>
        private const float DEFAULT_IMPROVEMENT_RATIO = 0.8f;
        private const float DEFAULT_SEPARATION_RATIO = 1.2f;
        private const float DEFAULT_OMITTED_RESIDUAL_RATIO = 1.3f;
        private const float DEFAULT_SIGNAL_CONFIDENCE_PRESERVATION_RATIO = 0.8f;
        private const float DEFAULT_MIN_SIGNAL_SIGNIFICANCE = 3f;
        private const int SINE_PARAMETERS = 3;
        /// <summary>
        /// Limit on refits while the distance-corrected shift keeps moving.
        /// </summary>
        private const int MAX_DISTANCE_CORRECTION_PASSES = 5;
        /// <summary>
        /// Below this a sigma counts as zero and a change of shift as settled.
        /// </summary>
        private const double SIGMA_EPSILON = 1e-12;

        /// <summary>
        /// Static, so a change through SetSmallSampleThresholds affects every later call in the
        /// process.
        /// </summary>
        private static double _smallSampleImprovementRatio = DEFAULT_IMPROVEMENT_RATIO;
        private static double _smallSampleSeparationRatio = DEFAULT_SEPARATION_RATIO;
        private static double _smallSampleOmittedResidualRatio = DEFAULT_OMITTED_RESIDUAL_RATIO;
        private static double _smallSampleSignalConfidencePreservationRatio = DEFAULT_SIGNAL_CONFIDENCE_PRESERVATION_RATIO;

        /// <summary>
        /// Vectors whose signal significance stays below this are treated as noise.
        /// </summary>
        public static double MinSignalSignificanceThreshold { get; private set; } = DEFAULT_MIN_SIGNAL_SIGNIFICANCE;

        /// <summary>
        /// Thresholds of the small-sample exclusion (see
        /// <see cref="CalculateExcludedMeasurementPointsSmallSample"/>) and the minimum signal
        /// significance.
        /// </summary>
        public static void SetSmallSampleThresholds(
            float improvementRatio,
            float separationRatio,
            float omittedResidualRatio,
            float signalConfidencePreservationRatio,
            float minSignalSignificance)
        {
            // The floats are widened to double and stored without any range check.
            _smallSampleImprovementRatio = improvementRatio;
            _smallSampleSeparationRatio = separationRatio;
            _smallSampleOmittedResidualRatio = omittedResidualRatio;
            _smallSampleSignalConfidencePreservationRatio = signalConfidencePreservationRatio;
            MinSignalSignificanceThreshold = minSignalSignificance;
        }

        public static void ResetSmallSampleThresholds()
        {
            SetSmallSampleThresholds(
                DEFAULT_IMPROVEMENT_RATIO,
                DEFAULT_SEPARATION_RATIO,
                DEFAULT_OMITTED_RESIDUAL_RATIO,
                DEFAULT_SIGNAL_CONFIDENCE_PRESERVATION_RATIO,
                DEFAULT_MIN_SIGNAL_SIGNIFICANCE);
        }

        /// <summary>
        /// Amplitude over its standard error, A·√(n/2)/σ. Infinite when σ is 0 and A is not.
        /// </summary>
        public static double CalculateSignalSignificance(MeasurementVector vector, double sigma, int pointsCount)
        {
            // The sign of the amplitude is ignored. Example: amplitude 0.05, 8 points, σ 0.01
            // gives 0.05 · √4 / 0.01 = 10.
            double amplitude = Math.Abs(vector.Amplitude);
            if (pointsCount <= 0 || amplitude == 0)
                return 0;

            if (sigma <= 0)
                return double.PositiveInfinity;

            return amplitude * Math.Sqrt(pointsCount / 2.0) / sigma;
        }

        public static VLResult<(double sigmaM, double sigmaS), Failure> CalculateRMSEForMeasurements(
            BothUnitsMeasurementsSoA measurements,
            TelmeZaDevice vlm,
            TelmeZaDevice vls,
            bool correctValuesWithDistance,
            int digits)
        {
            // Fits without exclusions; the first unit that cannot be fitted stops the call with
            // its failure.
            if (!CreateUnitFits(measurements, vlm, vls, correctValuesWithDistance).TryPick(out (UnitFit M, UnitFit S) fits, out Failure failure))
                return failure;

            if (!FitBoth(fits, null).TryPick(out var sigmas, out failure))
                return failure;

            return (RoundSigma(sigmas.M, digits), RoundSigma(sigmas.S, digits));
        }

        /// <summary>
        /// Repeatedly refits both units and excludes the points whose residual exceeds
        /// sigmaMultiplier·σ on either unit, worst first, while at least minPoints stay.
        /// </summary>
        public static VLResult<(int[] indexes, double sigmaM, double sigmaS), Failure> CalculateExcludedMeasurementPointsRMSE(
            BothUnitsMeasurementsSoA measurements,
            TelmeZaDevice vlm,
            TelmeZaDevice vls,
            double sigmaMultiplier,
            int digits,
            int maxIterations,
            int minPoints,
            bool correctValuesWithDistance)
        {
            if (!CreateUnitFits(measurements, vlm, vls, correctValuesWithDistance).TryPick(out (UnitFit M, UnitFit S) fits, out Failure failure))
                return failure;

            // Indexes only ever join this set; a point removed once is never put back.
            var excluded = new HashSet<int>();
            double sigmaM = 0;
            double sigmaS = 0;

            // There are maxIterations + 1 fits; the last one only measures sigma after the final
            // removals, so maxIterations 0 just reports the full fit.
            for (int iteration = 0; iteration <= maxIterations; iteration++)
            {
                if (!FitBoth(fits, excluded).TryPick(out var sigmas, out failure))
                    return failure;

                (sigmaM, sigmaS) = sigmas;

                if (iteration == maxIterations)
                    break;

                // Each candidate is scored by its worst residual in sigmas over the two units.
                var candidates = new List<(int Index, double Score)>();
                for (int i = 0; i < measurements.Count; i++)
                {
                    if (excluded.Contains(i))
                        continue;

                    // Scores use the sigmas of the fit just made; a near-zero sigma scores 0, so
                    // no point is removed.
                    double score = Math.Max(fits.M.ResidualInSigmas(i, sigmaM), fits.S.ResidualInSigmas(i, sigmaS));
                    if (score > sigmaMultiplier)
                        candidates.Add((i, score));
                }

                // Indexes are shared, so the smaller included count bounds removals; e.g. 10
                // points and minPoints 7 allow the 3 worst candidates this round.
                int removable = Math.Min(fits.M.IncludedCount(excluded), fits.S.IncludedCount(excluded)) - minPoints;
                if (candidates.Count == 0 || removable <= 0)
                    break;

                foreach (var (index, _) in candidates.OrderByDescending(candidate => candidate.Score).Take(removable))
                    excluded.Add(index);
            }

            return (excluded.OrderBy(index => index).ToArray(), RoundSigma(sigmaM, digits), RoundSigma(sigmaS, digits));
        }

        /// <summary>
        /// One leave-one-out pass for small samples. The point whose removal lowers a unit's
        /// sigma the most is excluded when, for that unit: the new sigma is at most
        /// improvementRatio × the current one; the next best removal leaves more than
        /// separationRatio × that sigma (one point stands out); the point misses the fit of the
        /// others by at least omittedResidualRatio × the current sigma; and the signal
        /// significance keeps at least signalConfidencePreservationRatio of its value. At least
        /// minPoints stay. The flag tells whether a point was excluded.
        /// </summary>
        public static VLResult<(HashSet<int> excluded, double sigmaM, double sigmaS, bool increasedAfterExclude), Failure>
            CalculateExcludedMeasurementPointsSmallSample(
                BothUnitsMeasurementsSoA measurements,
                HashSet<int> alreadyExcluded,
                TelmeZaDevice vlm,
                TelmeZaDevice vls,
                int minPoints,
                bool correctValuesWithDistance,
                int digits)
        {
            if (!CreateUnitFits(measurements, vlm, vls, correctValuesWithDistance).TryPick(out (UnitFit M, UnitFit S) fits, out Failure failure))
                return failure;

            // Copied so the caller's set is not changed; null counts as no exclusions.
            var excluded = new HashSet<int>(alreadyExcluded ?? new HashSet<int>());

            if (!FitBoth(fits, excluded).TryPick(out var sigmas, out failure))
                return failure;

            // One more exclusion must still leave at least minPoints, e.g. 6 included with
            // minPoints 5 allows one removal.
            bool canExclude = Math.Min(fits.M.IncludedCount(excluded), fits.S.IncludedCount(excluded)) > minPoints;
            (int Index, double Ratio)? best = null;

            // Each unit proposes its own best removal and the lower new-to-old sigma ratio wins,
            // so at most one point leaves per call.
            foreach (UnitFit fit in new[] { fits.M, fits.S })
            {
                if (!canExclude)
                    break;

                (int Index, double Ratio)? candidate = FindSmallSampleExclusion(fit, excluded);
                if (candidate.HasValue && (!best.HasValue || candidate.Value.Ratio < best.Value.Ratio))
                    best = candidate;
            }

            // Without a proposal the sigmas of the current set are returned and the flag is false.
            if (!best.HasValue)
                return (excluded, RoundSigma(sigmas.M, digits), RoundSigma(sigmas.S, digits), false);

            excluded.Add(best.Value.Index);

            // Refits both units without the new point, so the returned sigmas belong to the
            // returned set.
            if (!FitBoth(fits, excluded).TryPick(out sigmas, out failure))
                return failure;

            return (excluded, RoundSigma(sigmas.M, digits), RoundSigma(sigmas.S, digits), true);
        }

        /// <summary>
        /// Per point: SigmaX1 within σ of the sine, SigmaX2 within sigmaMultiplier·σ, SigmaX3
        /// beyond. σ is the unit's stored sigma, or the sigma of all its points when none is
        /// stored.
        /// </summary>
        public static RMSEStatus[] GetUnitRMSEStatuses(
            UnitMeasurementsSoA measurements,
            TelmeZaDevice device,
            MeasurementVector vector,
            MeasurementVector? distanceVector,
            double sigmaMultiplier)
        {
            if (measurements == null)
                return null;

            // SetVector takes the given vector as is and applies distance correction around its
            // shift, without fitting.
            var unit = new UnitFit(measurements, device, distanceVector);
            unit.SetVector(vector);

            // A stored sigma of 0 or less counts as missing.
            double sigma = measurements.RMSESigma > 0 ? measurements.RMSESigma : unit.Sigma(null);
            var statuses = new RMSEStatus[measurements.Count];

            for (int i = 0; i < statuses.Length; i++)
            {
                double residual = Math.Abs(unit.Residual(i));
                // A near-zero sigma marks every point SigmaX1. Example: σ 0.01 and multiplier 3
                // make residual 0.008 X1, 0.02 X2 and 0.05 X3.
                statuses[i] = sigma <= SIGMA_EPSILON || residual <= sigma
                    ? RMSEStatus.SigmaX1
                    : residual <= sigmaMultiplier * sigma
                        ? RMSEStatus.SigmaX2
                        : RMSEStatus.SigmaX3;
            }

            return statuses;
        }

        private static (int Index, double Ratio)? FindSmallSampleExclusion(UnitFit fit, HashSet<int> excluded)
        {
            // A failed fit or a near-zero sigma gives no proposal.
            if (!fit.Fit(excluded).TryPick(out double sigma, out _) || sigma <= SIGMA_EPSILON)
                return null;

            int included = fit.IncludedCount(excluded);
            double significance = CalculateSignalSignificance(fit.Vector, sigma, included);
            var candidates = new List<(int Index, double Sigma, double OmittedResidual, double Significance)>();

            for (int i = 0; i < fit.Count; i++)
            {
                if (excluded.Contains(i))
                    continue;

                // Each Fit replaces fit.Vector, so the residual below is point i against the fit
                // of the other points; afterwards Vector holds the last fit made here.
                var without = new HashSet<int>(excluded) { i };
                if (!fit.Fit(without).TryPick(out double sigmaWithout, out _))
                    continue;

                // The significance uses the vector fitted without i and one point fewer.
                candidates.Add((i, sigmaWithout, Math.Abs(fit.Residual(i)),
                    CalculateSignalSignificance(fit.Vector, sigmaWithout, included - 1)));
            }

            if (candidates.Count == 0)
                return null;

            candidates.Sort((a, b) => a.Sigma.CompareTo(b.Sigma));
            var bestCandidate = candidates[0];
            // With a single candidate there is no runner-up, so standsOut always holds.
            double nextSigma = candidates.Count > 1 ? candidates[1].Sigma : double.PositiveInfinity;

            // Example with the defaults: σ 0.010, best without 0.006, next 0.009, omitted residual
            // 0.02 pass as 0.006 ≤ 0.008, 0.009 > 0.0072 and 0.02 ≥ 0.013.
            bool improves = bestCandidate.Sigma <= _smallSampleImprovementRatio * sigma;
            bool standsOut = nextSigma > _smallSampleSeparationRatio * bestCandidate.Sigma;
            bool missesFit = bestCandidate.OmittedResidual >= _smallSampleOmittedResidualRatio * sigma;
            bool keepsSignal = bestCandidate.Significance >= _smallSampleSignalConfidencePreservationRatio * significance;

            // The ratio of new to old sigma is returned so a smaller ratio means a bigger
            // improvement.
            return improves && standsOut && missesFit && keepsSignal
                ? (bestCandidate.Index, bestCandidate.Sigma / sigma)
                : null;
        }

        /// <summary>
        /// Fits both units without the excluded points and gives their unrounded sigmas.
        /// </summary>
        private static VLResult<(double M, double S), Failure> FitBoth((UnitFit M, UnitFit S) fits, HashSet<int> excluded)
        {
            // Both units use the same excluded set, since one index names one measurement of both
            // units.
            if (!fits.M.Fit(excluded).TryPick(out double sigmaM, out Failure failure))
                return failure;

            if (!fits.S.Fit(excluded).TryPick(out double sigmaS, out failure))
                return failure;

            return (sigmaM, sigmaS);
        }

        /// <summary>
        /// Negative digits count as 0 and midpoints round away from zero.
        /// </summary>
        private static double RoundSigma(double sigma, int digits) =>
            Math.Round(sigma, Math.Max(0, digits), MidpointRounding.AwayFromZero);

        private static VLResult<(UnitFit M, UnitFit S), Failure> CreateUnitFits(
            BothUnitsMeasurementsSoA measurements,
            TelmeZaDevice vlm,
            TelmeZaDevice vls,
            bool correctValuesWithDistance)
        {
            if (measurements == null || measurements.Count == 0)
                return new Failure("RMSE", "There are no measurements.", FailureType.Warning);

            // The single distance vector, fitted from the VLM data, corrects both units.
            MeasurementVector? distance = FitDistanceVector(measurements, vlm, correctValuesWithDistance);

            return (new UnitFit(measurements.GetUnitMeasurementsRef(vlm), vlm, distance),
                new UnitFit(measurements.GetUnitMeasurementsRef(vls), vls, distance));
        }

        /// <summary>
        /// The distance (LDM of the VLM) as a sine of the VLM angle, when asked for and present.
        /// </summary>
        private static MeasurementVector? FitDistanceVector(BothUnitsMeasurementsSoA measurements, TelmeZaDevice vlm, bool useDistance)
        {
            if (!useDistance || !measurements.HasDistanceData)
                return null;

            UnitMeasurementsSoA unit = measurements.GetUnitMeasurementsRef(vlm);
            var angles = new double[unit.Count];
            var values = new double[unit.Count];
            for (int i = 0; i < unit.Count; i++)
            {
                angles[i] = ConvertDeviceInclinometerDataToRadians(vlm, unit.Cos[i], unit.Sin[i]);
                values[i] = unit.Distance[i];
            }

            // A failed distance fit turns correction off instead of failing the call.
            return TryFitSine(angles, values, null, out MeasurementVector vector) ? vector : null;
        }

        private static VLResult<MeasurementVector, Failure> FitUnit(
            UnitMeasurementsSoA measurements,
            TelmeZaDevice device,
            MeasurementVector? distance,
            HashSet<int> excluded)
        {
            // A fresh UnitFit per call, so no corrected values or vector are shared with other
            // fits.
            var unit = new UnitFit(measurements, device, distance);
            if (!unit.Fit(excluded).TryPick(out _, out Failure failure))
                return failure;

            return unit.Vector;
        }

        private static bool TryFitSine(double[] angles, double[] values, HashSet<int> excluded, out MeasurementVector vector)
        {
            var points = new List<MsrPoint>(angles.Length);
            for (int i = 0; i < angles.Length; i++)
            {
                if (excluded != null && excluded.Contains(i))
                    continue;

                points.Add(new MsrPoint { Index = i, Xpos = Math.Cos(angles[i]), Ypos = Math.Sin(angles[i]), Value = values[i] });
            }

            vector = default;
            // Three parameters need at least three included points.
            if (points.Count < SINE_PARAMETERS)
                return false;

            PlaneFit plane;
            try
            {
                plane = LeastSquaresFit.FitPlaneLSM(points);
            }
            catch (InvalidOperationException)
            {
                // Fewer than three distinct angles.
                return false;
            }

            // a·cosθ + b·sinθ equals R·cos(θ − φ) with R = √(a² + b²) and φ = atan2(b, a); e.g. a
            // = 0.3 and b = 0.4 give amplitude 0.5.
            vector = new MeasurementVector(
                Math.Sqrt(plane.A * plane.A + plane.B * plane.B),
                NormalizeRadians(Math.Atan2(plane.B, plane.A)),
                plane.C);
            return true;
        }

        /// <summary>
        /// One unit's points with its fitted sine. With a distance vector the laser values are
        /// corrected around the fitted shift, which is refined until it settles.
        /// </summary>
        private sealed class UnitFit
        {
            private readonly UnitMeasurementsSoA _measurements;
            private readonly MeasurementVector? _distance;
            private readonly double[] _angles;
            /// <summary>
            /// Current laser values, raw or distance-corrected, rewritten on every fit and by
            /// SetVector.
            /// </summary>
            private readonly double[] _values;

            public MeasurementVector Vector { get; private set; }
            public int Count => _angles.Length;

            public UnitFit(UnitMeasurementsSoA measurements, TelmeZaDevice device, MeasurementVector? distance)
            {
                _measurements = measurements;
                _distance = distance;
                // Null measurements give an empty fit with no points.
                int count = measurements?.Count ?? 0;
                _angles = new double[count];
                _values = new double[count];

                for (int i = 0; i < count; i++)
                {
                    _angles[i] = ConvertDeviceInclinometerDataToRadians(device, measurements.Cos[i], measurements.Sin[i]);
                    _values[i] = measurements.LaserValues[i];
                }
            }

            public void SetVector(MeasurementVector vector)
            {
                Vector = vector;
                // Correction around the given shift makes Residual compare against the corrected
                // values.
                ApplyDistanceCorrection(vector.Shift);
            }

            /// <summary>
            /// Fits the included points and returns their unrounded sigma.
            /// </summary>
            public VLResult<double, Failure> Fit(HashSet<int> excluded)
            {
                // Starts from raw values so a correction from an earlier fit does not carry into
                // this one.
                ApplyDistanceCorrection(null);
                if (!TryFitSine(_angles, _values, excluded, out MeasurementVector vector))
                    return CreateFitFailure(excluded);

                // The fitted shift sets the correction, which changes the values and so the shift;
                // stops when it moves less than 1e-12 or after 5 passes.
                for (int pass = 0; _distance.HasValue && pass < MAX_DISTANCE_CORRECTION_PASSES; pass++)
                {
                    double shift = vector.Shift;
                    ApplyDistanceCorrection(shift);
                    if (!TryFitSine(_angles, _values, excluded, out vector))
                        return CreateFitFailure(excluded);

                    if (Math.Abs(vector.Shift - shift) < SIGMA_EPSILON)
                        break;
                }

                // Vector is only replaced on success; a failure leaves the previous vector.
                Vector = vector;
                return Sigma(excluded);
            }

            public double Residual(int i) =>
                _values[i] - (Vector.Amplitude * Math.Cos(_angles[i] - Vector.Phase) + Vector.Shift);

            public double ResidualInSigmas(int i, double sigma)
            {
                // An index past the end or a near-zero sigma gives 0.
                if (i >= Count || sigma <= SIGMA_EPSILON)
                    return 0;

                return Math.Abs(Residual(i)) / sigma;
            }

            public int IncludedCount(HashSet<int> excluded)
            {
                int count = 0;
                for (int i = 0; i < Count; i++)
                {
                    if (excluded == null || !excluded.Contains(i))
                        count++;
                }

                return count;
            }

            public double Sigma(HashSet<int> excluded)
            {
                int count = IncludedCount(excluded);
                // Three or fewer points are fitted exactly, so sigma is 0. Example: 7 points with
                // squared residual sum 0.0004 give √(0.0004 / 4) = 0.01.
                if (count <= SINE_PARAMETERS)
                    return 0;

                double sum = 0;
                for (int i = 0; i < Count; i++)
                {
                    if (excluded != null && excluded.Contains(i))
                        continue;

                    double residual = Residual(i);
                    sum += residual * residual;
                }

                return Math.Sqrt(sum / (count - SINE_PARAMETERS));
            }

            private void ApplyDistanceCorrection(double? shift)
            {
                for (int i = 0; i < Count; i++)
                {
                    // Corrected only when both a distance vector and a shift exist; otherwise the
                    // raw laser values.
                    _values[i] = _distance.HasValue && shift.HasValue
                        ? _measurements.GetCorrectedLaserValue(i, shift.Value, _distance.Value, _angles[i])
                        : _measurements.LaserValues[i];
                }
            }

            private Failure CreateFitFailure(HashSet<int> excluded)
            {
                // Null measurements name the unit generically in the message.
                string unit = _measurements?.Device.Type.ToString() ?? "unit";
                return new Failure(
                    "SineFit",
                    $"{unit}: a sine needs at least {SINE_PARAMETERS} points at different angles, {IncludedCount(excluded)} available.",
                    FailureType.Warning);
            }
        }
    }
}
