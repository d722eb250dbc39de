/*
 * Grades, normalizes, recalculates and tracks the freshness of alignment measurement results held
 * as ResultMeasurement values, most of them keyed by id in a dictionary. CreateResultPreview is
 * the main pipeline: it copies the measurements without excluded points, runs the library
 * calculation on the thread pool, and zeroes vectors that look like noise. It then attaches raw
 * data, a context hash and a quality score, and marks per-point RMSE statuses on the unfiltered
 * copy. The RMSE helpers work out which points to exclude and the sigmas with and without them.
 * The refresh methods compare each result's stored context hash with the current one and set the
 * result's CalculationState.
 */
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using System;
using System.Collections.Generic;
using System.Linq;
using static Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms;
using static Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms.CalculateMeasurementResultParams;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;

namespace Models
{
    public static class ResultsCalculationUtils
    {
        private const double EXCELLENT_SIGNAL_SIGNIFICANCE_THRESHOLD = 10;

        /// <summary>
        /// A result with no Info is never treated as live alignment.
        /// </summary>
        public static bool IsLiveAlignmentResult(ResultMeasurement result) =>
            result.Info.HasValue ? result.Info.Value.Type == MeasurementMethodType.LiveAlignment : false;

        /// <summary>
        /// Falls back to the first value in the dictionary's enumeration order when the id is null
        /// or unknown, and returns null only when the dictionary is empty.
        /// </summary>
        public static ResultMeasurement? GetSelectedResult(Dictionary<string, ResultMeasurement> results, string selectedResultId)
        {
            if (selectedResultId != null && results.TryGetValue(selectedResultId, out var result))
                return result;

            return results.Count > 0 ? results.Values.First() : null;
        }

        /// <summary>
        /// Does nothing for a null or missing id, and writes the refreshed result back under the
        /// same key.
        /// </summary>
        public static void RefreshResultCalculationState(Dictionary<string, ResultMeasurement> results, string id)
        {
            if (id == null || !results.TryGetValue(id, out var result))
                return;

            // The bool from TryCreateCurrentHash is not checked; a null or empty hash is handled
            // by the no-hash branch of RefreshCalculationState.
            MeasurementCalculationContext.TryCreateCurrentHash(out string currentContextHash);
            results[id] = RefreshCalculationState(result, currentContextHash);
        }

        public static void RefreshResultsCalculationStates(Dictionary<string, ResultMeasurement> results)
        {
            MeasurementCalculationContext.TryCreateCurrentHash(out string currentContextHash);
            // The keys are copied to an array first so the loop does not enumerate the dictionary
            // it writes to.
            foreach (var id in results.Keys.ToArray())
            {
                results[id] = RefreshCalculationState(results[id], currentContextHash);
            }
        }

        /// <summary>
        /// Grades against whichever tolerance is currently selected in the shared Tolerances
        /// instance.
        /// </summary>
        public static EvaluationResultMeasurement EvaluateResult(ResultMeasurement result) =>
            EvaluateResult(result, Tolerances.Instance.SelectedTolerance);

        public static EvaluationResultMeasurement EvaluateResult(ResultMeasurement result, Tolerance tolerance)
        {
            var verticalOffsetTolerance = GetEvaluation(result.VerticalOffset, tolerance.ExcellentOffset, tolerance.AcceptableOffset);
            var verticalFissureTolerance = GetEvaluation(result.VerticalFissure, tolerance.ExcellentFissure, tolerance.AcceptableFissure);
            
            // The combined grade is the one with the larger underlying integer value in
            // EvaluationValueResultMeasurement, so it depends on the enum's order.
            var verticalTolerance = (EvaluationValueResultMeasurement)Math.Max(
                (int)verticalFissureTolerance, (int)verticalOffsetTolerance);

            var horizontalOffsetTolerance = GetEvaluation(result.HorizontalOffset, tolerance.ExcellentOffset, tolerance.AcceptableOffset);
            var horizontalFissureTolerance = GetEvaluation(result.HorizontalFissure, tolerance.ExcellentFissure, tolerance.AcceptableFissure);
            var horizontalTolerance = (EvaluationValueResultMeasurement)Math.Max(
                (int)horizontalFissureTolerance, (int)horizontalOffsetTolerance);

            // Without a spacer shaft these two grades stay Excellent and play no part in the
            // combined grades.
            var verticalFissureSpacerShaftTolerance = EvaluationValueResultMeasurement.Excellent;
            var horizontalFissureSpacerShaftTolerance = EvaluationValueResultMeasurement.Excellent;

            // For a spacer-shaft coupling, the combined vertical and horizontal grades use the
            // fissure and the spacer-shaft fissure and no longer use the offset. The offset grades
            // are still reported on their own.
            if (Settings.Instance.CouplingType == CouplingType.SpacerShaft)
            {
                verticalFissureSpacerShaftTolerance = GetEvaluation(result.VerticalFissureSpacerShaft, tolerance.ExcellentFissure, tolerance.AcceptableFissure);
                horizontalFissureSpacerShaftTolerance = GetEvaluation(result.HorizontalFissureSpacerShaft, tolerance.ExcellentFissure, tolerance.AcceptableFissure);

                verticalTolerance = (EvaluationValueResultMeasurement)Math.Max((int)verticalFissureTolerance, (int)verticalFissureSpacerShaftTolerance);
                horizontalTolerance = (EvaluationValueResultMeasurement)Math.Max((int)horizontalFissureTolerance, (int)horizontalFissureSpacerShaftTolerance);
            }

            return new EvaluationResultMeasurement
            {
                VerticalOffset = verticalOffsetTolerance,
                VerticalFissure = verticalFissureTolerance,
                VerticalFissureSpacerShaft = verticalFissureSpacerShaftTolerance,
                Vertical = verticalTolerance,
                HorizontalOffset = horizontalOffsetTolerance,
                HorizontalFissure = horizontalFissureTolerance,
                HorizontalFissureSpacerShaft = horizontalFissureSpacerShaftTolerance,
                Horizontal = horizontalTolerance
            };
        }

        /// <summary>
        /// Only the magnitude matters and both bounds are inclusive: with excellent 0.02 and
        /// acceptable 0.05, a value of -0.03 becomes 0.03, which is above 0.02 and no more than
        /// 0.05, so it is Acceptable. A value of exactly 0.02 is Excellent.
        /// </summary>
        public static EvaluationValueResultMeasurement GetEvaluation(float value, float excellent, float acceptable)
        {
            value = Math.Abs(value);
            if (value <= excellent)
                return EvaluationValueResultMeasurement.Excellent;            
            if (value <= acceptable)
                return EvaluationValueResultMeasurement.Acceptable;           
            return EvaluationValueResultMeasurement.Bad;
        }

        /// <summary>
        /// Builds a new result and leaves the input unchanged. The fissure fields are normalized
        /// from the sum of the plain fissure and the spacer-shaft fissure, while the spacer-shaft
        /// fields are normalized on their own. Offsets use the acceptable offset and fissures the
        /// acceptable fissure as the range.
        /// </summary>
        public static ResultMeasurement NormalizeResult(ResultMeasurement result, Tolerance tolerance)
        {
            return new ResultMeasurement
            {
                Id = result.Id,
                VerticalOffset = MathUtils.NormalizeToRange(result.VerticalOffset, tolerance.AcceptableOffset, true),
                HorizontalOffset = MathUtils.NormalizeToRange(result.HorizontalOffset, tolerance.AcceptableOffset, true),
                VerticalFissure = MathUtils.NormalizeToRange(result.VerticalFissure + result.VerticalFissureSpacerShaft, tolerance.AcceptableFissure, true),
                HorizontalFissure = MathUtils.NormalizeToRange(result.HorizontalFissure + result.HorizontalFissureSpacerShaft, tolerance.AcceptableFissure, true),
                VerticalFissureSpacerShaft = MathUtils.NormalizeToRange(result.VerticalFissureSpacerShaft, tolerance.AcceptableFissure, true),
                HorizontalFissureSpacerShaft = MathUtils.NormalizeToRange(result.HorizontalFissureSpacerShaft, tolerance.AcceptableFissure, true),
                Quality = result.Quality,
                MeasurementVectors = result.MeasurementVectors,
                RawMeasurements = result.RawMeasurements,
                CalculationState = result.CalculationState,
                CalculationContextHash = result.CalculationContextHash,
                ExcludedMeasurementPointIndexes = result.ExcludedMeasurementPointIndexes,
                TimeStamp = result.TimeStamp,
            };
        }

        [Obsolete]
        public static FeetCorrections GetCorrection(ResultMeasurement result) =>
            CalculateFeetCorrections(result.ToMeasurementResult(), MeasurementSetup.Instance.ToEquipmentParameters(Settings.Instance.UnitType));

        /// <summary>
        /// Both correction methods read the equipment parameters from the shared MeasurementSetup,
        /// using the unit type currently set in Settings.
        /// </summary>
        public static FootCorrections[] GetFeetCorrections(ResultMeasurement result) =>
            CalculateAllFeetCorrections(result.ToMeasurementResult(), MeasurementSetup.Instance.ToEquipmentParameters(Settings.Instance.UnitType));

        /// <summary>
        /// Null input gives an empty set, negative indexes are dropped and duplicates collapse: [3,
        /// -1, 3, 0] gives {3, 0}.
        /// </summary>
        public static HashSet<int> CreateExcludedMeasurementPointIndexesSet(IEnumerable<int> indexes)
        {
            var result = new HashSet<int>();
            if (indexes == null)
                return result;

            foreach (int index in indexes)
            {
                if (index >= 0)
                    result.Add(index);
            }

            return result;
        }

        public static BothUnitsMeasurementsSoA CreateFilteredMeasurementsCopy(BothUnitsMeasurementsSoA sourceMeasurements, HashSet<int> excludedMeasurementPointIndexes)
        {
            if (sourceMeasurements == null)
                return null;

            // With nothing to exclude, this gives the same result as a raw copy, so callers always
            // receive a new object and never the source.
            if (excludedMeasurementPointIndexes == null || excludedMeasurementPointIndexes.Count == 0)
                return CreateRawMeasurementsCopy(sourceMeasurements);

            // The set's Contains method is the predicate, so a point is judged by whether its
            // index is in the excluded set.
            return sourceMeasurements.CreateFilteredCopy(excludedMeasurementPointIndexes.Contains);
        }

        public static BothUnitsMeasurementsSoA CreateRawMeasurementsCopy(BothUnitsMeasurementsSoA sourceMeasurements)
        {
            if (sourceMeasurements == null)
                return null;

            // Uses the same copy routine as the filtered path, but with a predicate that matches
            // no index.
            return sourceMeasurements.CreateFilteredCopy(_ => false);
        }

        /// <summary>
        /// Returns the indexes sorted ascending, so {5, 1, 3} becomes [1, 3, 5]. Null and empty
        /// sets both give the shared empty array.
        /// </summary>
        public static int[] SnapshotMeasurementPointIndexes(HashSet<int> source)
        {
            if (source == null || source.Count == 0)
                return Array.Empty<int>();

            return source.OrderBy(index => index).ToArray();
        }

        /// <summary>
        /// The raw sigmas come from all points and the filtered sigmas from the points that remain
        /// after exclusion. A null measurement set is ignored.
        /// </summary>
        public static void ApplyRmseSigmas(BothUnitsMeasurementsSoA measurements, RmseSigmaSnapshot snapshot)
        {
            if (measurements == null)
                return;

            measurements.RawRMSESigmaM = snapshot.RawM;
            measurements.RawRMSESigmaS = snapshot.RawS;
            measurements.RMSESigmaM = snapshot.FilteredM;
            measurements.RMSESigmaS = snapshot.FilteredS;
        }

        /// <summary>
        /// Runs the RMSE calculation twice, first on every source point and then on a copy without
        /// the excluded points. The first failure is returned as it stands.
        /// </summary>
        public static VLResult<RmseSigmaSnapshot, Failure> CalculateRmseSigmasForCurrentSelection(
            BothUnitsMeasurementsSoA sourceMeasurements,
            HashSet<int> excludedMeasurementPointIndexes,
            TelmeZaDevice vlm,
            TelmeZaDevice vls,
            RMSEParams rmseParams)
        {
            if (sourceMeasurements == null)
                return new Failure(nameof(CalculateRmseSigmasForCurrentSelection), "Source measurements are unavailable.");

            var rawSigmasResult = CalculateRMSEForMeasurements(
                sourceMeasurements,
                vlm,
                vls,
                rmseParams.CorrectVauesWithDistance,
                rmseParams.SigmaPrecisionDigits);

            if (!rawSigmasResult.TryPick(out var rawSigmas, out var rawError))
                return rawError;

            // A null exclusion set is treated as empty, so the filtered sigmas then come from an
            // unfiltered copy.
            var excluded = excludedMeasurementPointIndexes ?? new HashSet<int>();
            var filteredMeasurements = CreateFilteredMeasurementsCopy(sourceMeasurements, excluded);
            if (filteredMeasurements == null)
                return new Failure(nameof(CalculateRmseSigmasForCurrentSelection), "Filtered measurements are unavailable.");

            var filteredSigmasResult = CalculateRMSEForMeasurements(
                filteredMeasurements,
                vlm,
                vls,
                rmseParams.CorrectVauesWithDistance,
                rmseParams.SigmaPrecisionDigits);

            if (!filteredSigmasResult.TryPick(out var filteredSigmas, out var filteredError))
                return filteredError;

            return new RmseSigmaSnapshot(
                rawSigmas.sigmaM,
                rawSigmas.sigmaS,
                filteredSigmas.sigmaM,
                filteredSigmas.sigmaS);
        }

        public static VLResult<(int[] indexes, double sigmaM, double sigmaS), Failure> CalculateRMSEExclusions(
            BothUnitsMeasurementsSoA sourceMeasurements,
            TelmeZaDevice vlm,
            TelmeZaDevice vls,
            RMSEParams rmseParams)
        {
            if (sourceMeasurements == null)
                return new Failure(nameof(CalculateRMSEExclusions), "Source measurements are unavailable.");

            // Small samples, with MinCount no greater than SmallSampleMaxPoints, use the repeated
            // small-sample exclusion below. Larger samples go to the iterative sigma-multiplier
            // routine at the end of the method.
            if (sourceMeasurements.MinCount <= rmseParams.SmallSampleMaxPoints)
            {
                // The loop body always runs at least once, so the initial sigmas of -1 are always
                // replaced before they are returned.
                bool loopNeeded = true;

                (HashSet<int> excluded, double sigmaM, double sigmaS) = (new HashSet<int>(), -1, -1);

                while (loopNeeded)
                {
                    // Each pass starts from the exclusions found so far and may add more points to
                    // them.
                    var exclusionsResult = CalculateExcludedMeasurementPointsSmallSample(
                        sourceMeasurements,
                        excluded,
                        vlm,
                        vls,
                        rmseParams.MinPointsForRMSE,
                        rmseParams.CorrectVauesWithDistance,
                        rmseParams.SigmaPrecisionDigits);

                    if (!exclusionsResult.TryPick(out var exclusions, out var exclusionsError))
                        return exclusionsError;

                    (var _excluded, var _sigmaM, var _sigmaS, var _encreasedAfterExclude) = exclusions;

                    // Another pass is made only when the routine reports its flag as set and the
                    // exclusion set actually grew. If the set did not grow, the loop stops even
                    // when the flag is set.
                    loopNeeded = _encreasedAfterExclude && _excluded.Count > excluded.Count;

                    (excluded, sigmaM, sigmaS) = (_excluded, _sigmaM, _sigmaS);
                }

                // The tuple is converted to the success case of the result, with the indexes
                // sorted ascending.
                return (SnapshotMeasurementPointIndexes(excluded), sigmaM, sigmaS);
            }

            return CalculateExcludedMeasurementPointsRMSE(
                sourceMeasurements,
                vlm,
                vls,
                rmseParams.SigmaMultiplier,
                rmseParams.SigmaPrecisionDigits,
                rmseParams.MaxIterations,
                rmseParams.MinPointsForRMSE,
                rmseParams.CorrectVauesWithDistance);
        }

        /// <summary>
        /// Each unit's points are checked against that unit's own fitted vector, with the shared
        /// optional distance vector. A null measurement set gives (null, null) and not a failure.
        /// </summary>
        public static (RMSEStatus[] statusesM, RMSEStatus[] statusesS) CalculatePointsRMSEStatuses(
            BothUnitsMeasurementsSoA sourceMeasurements,
            TelmeZaDevice vlm,
            TelmeZaDevice vls,
            MeasurementVector vectorM,
            MeasurementVector vectorS,
            MeasurementVector? distanceVector,
            double sigmaMultiplier = 3.0)
        {
            if (sourceMeasurements == null)
                return (null, null);

            var measurementsM = sourceMeasurements.GetUnitMeasurementsRef(vlm);
            var measurementsS = sourceMeasurements.GetUnitMeasurementsRef(vls);

            var statusesM = GetUnitRMSEStatuses(measurementsM, vlm, vectorM, distanceVector, sigmaMultiplier);
            var statusesS = GetUnitRMSEStatuses(measurementsS, vls, vectorS, distanceVector, sigmaMultiplier);

            return (statusesM, statusesS);
        }

        public static async UniTask<VLResult<MeasurementProcessResult, Failure>> CreateResultPreview(
            CalculateMeasurementResultParams parameters,
            MeasurementInfo measurementInfo,
            float coverageQuality,
            HashSet<int> excludedMeasurementPointIndexes,
            int minimumPointsPerUnit,
            double sigmaMultiplier = 3.0,
            int sigmaPrecisionDigits = 2)
        {
            // The preview is calculated from the filtered copy, so excluded points do not affect
            // the fitted vectors.
            var filteredMeasurements = CreateFilteredMeasurementsCopy(parameters.Measurements, excludedMeasurementPointIndexes);
            if (filteredMeasurements == null)
                return new Failure(nameof(CreateResultPreview), "Filtered measurements are unavailable.");

            // Too few points left on either unit is returned as a Warning failure that reports
            // both counts. For example, with a minimum of 3 and counts M=2, S=5, no calculation is
            // run.
            if (filteredMeasurements.MinCount < minimumPointsPerUnit)
            {
                return new Failure(
                    nameof(CreateResultPreview),
                    $"Need at least {minimumPointsPerUnit} points on each unit after exclusion. Current counts: M={filteredMeasurements.CountM}, S={filteredMeasurements.CountS}.",
                    FailureType.Warning);
            }

            // The raw copy must be taken before parameters.Measurements is replaced on the next
            // line, or it would copy the filtered points.
            var rawMeasurements = CreateRawMeasurementsCopy(parameters.Measurements);
            if (rawMeasurements == null)
                return new Failure(nameof(CreateResultPreview), "Raw measurements snapshot is unavailable.");

            // From here on parameters.Measurements is the filtered copy, which includes the
            // MinCount check used for the quality score below.
            parameters.Measurements = filteredMeasurements;
            // Runs the calculation on a thread-pool thread, off the thread that calls this method.
            var resultTask = UniTask.RunOnThreadPool(async () => await CalculateResult(parameters));

            if (!(await resultTask).TryPick(out var result, out var error))
                return error;

            var (calculatedResult, distanceVector) = result;
            calculatedResult.Measurements = filteredMeasurements;
            calculatedResult.Info = measurementInfo;
            calculatedResult.ExcludedMeasurementPointIndexes = SnapshotMeasurementPointIndexes(excludedMeasurementPointIndexes);
            // Suppression comes before the remaining fields are set because it may return a new
            // result that copies only some fields. Raw data, state, hash and quality are therefore
            // set afterwards on whichever result comes back.
            calculatedResult = SuppressLowSignificanceVectors(
                calculatedResult,
                filteredMeasurements,
                measurementInfo,
                parameters.Equipment,
                parameters.Units,
                sigmaPrecisionDigits);
            calculatedResult.RawMeasurements = rawMeasurements;
            calculatedResult.CalculationState = MeasurementCalculationState.Actual;
            calculatedResult.CalculationContextHash = MeasurementCalculationContext.CreateCurrentHash();
            // The RMSE part of the quality score is used only when every unit keeps more than 4
            // points. With 4 or fewer, quality is simply the clamped coverage quality.
            calculatedResult.Quality = CalculateResultQuality(
                coverageQuality,
                filteredMeasurements,
                calculatedResult.MeasurementVectors.Item1,
                calculatedResult.MeasurementVectors.Item2,
                parameters.Measurements.MinCount > 4);

            // Statuses are worked out on the raw copy with the final, possibly suppressed,
            // vectors, so excluded points also get a status.
            var rmseStatuses = CalculatePointsRMSEStatuses(
                rawMeasurements,
                parameters.Vlm,
                parameters.Vls,
                calculatedResult.MeasurementVectors.Item1,
                calculatedResult.MeasurementVectors.Item2,
                distanceVector,
                sigmaMultiplier);

            var (statusesM, statusesS) = rmseStatuses;
            rawMeasurements.RMSEStatusesM = statusesM;
            rawMeasurements.RMSEStatusesS = statusesS;

            // The completed data carries the raw copy, which holds the statuses, and not the
            // filtered copy.
            var completedDate = new CompletedMeasurementData(
                calculatedResult.MeasurementVectors,
                rawMeasurements,
                parameters.Vlm,
                parameters.Vls,
                distanceVector);

            return new MeasurementProcessResult(calculatedResult, completedDate);
        }

        /// <summary>
        /// A vector that only looks like noise gets amplitude zero, while its phase and shift are
        /// kept. If any vector changes, projections are recalculated from the adjusted vectors and
        /// rounded to sigmaPrecisionDigits. The new result then takes over the identity, data and
        /// quality fields of the preview.
        /// </summary>
        private static ResultMeasurement SuppressLowSignificanceVectors(
            ResultMeasurement preview,
            BothUnitsMeasurementsSoA filteredMeasurements,
            MeasurementInfo measurementInfo,
            EquipmentParameters equipment,
            Units units,
            int sigmaPrecisionDigits)
        {
            if (filteredMeasurements == null)
                return preview;

            var vectors = preview.MeasurementVectors;
            bool changed = false;

            if (ShouldSuppressVector(vectors.Item1, filteredMeasurements.RMSESigmaM, filteredMeasurements.CountM, sigmaPrecisionDigits))
            {
                vectors.Item1 = new MeasurementVector(0, vectors.Item1.Phase, vectors.Item1.Shift);
                changed = true;
            }

            if (ShouldSuppressVector(vectors.Item2, filteredMeasurements.RMSESigmaS, filteredMeasurements.CountS, sigmaPrecisionDigits))
            {
                vectors.Item2 = new MeasurementVector(0, vectors.Item2.Phase, vectors.Item2.Shift);
                changed = true;
            }

            // When nothing was suppressed, the preview is returned unchanged and no recalculation
            // happens.
            if (!changed)
                return preview;

            var rawAdjusted = ConvertVectorsToProjections(vectors.Item1, vectors.Item2);
            var measurementResult = CalculateMeasurementProjections(rawAdjusted, equipment, units);
            measurementResult.Round(sigmaPrecisionDigits);
            // The caller sets the calculation state, context hash and quality after this call, so
            // they are not copied here.
            var adjustedResult = ResultMeasurement.FromMeasurementResult(measurementResult, false, vectors, preview.HasThermalGrowth);
            adjustedResult.Id = preview.Id;
            adjustedResult.Info = preview.Info;
            adjustedResult.Measurements = preview.Measurements;
            adjustedResult.RawMeasurements = preview.RawMeasurements;
            adjustedResult.ExcludedMeasurementPointIndexes = preview.ExcludedMeasurementPointIndexes;
            adjustedResult.Quality = preview.Quality;
            adjustedResult.TimeStamp = preview.TimeStamp;

            return adjustedResult;
        }

        private static bool ShouldSuppressVector(
            MeasurementVector vector,
            double sigma,
            int pointsCount,
            int sigmaPrecisionDigits)
        {
            // A vector whose amplitude is already zero is never suppressed.
            if (Math.Abs(vector.Amplitude) <= 0)
                return false;

            // Drop only noise-like vectors: tiny amplitude and small signal significance.
            if (Math.Abs(vector.Amplitude) >= CalculateLowAmplitudeSuppressionThreshold(sigmaPrecisionDigits))
                return false;

            // A small vector is dropped only if its significance, given the unit's sigma and point
            // count, is below MinSignalSignificanceThreshold.
            return CalculateSignalSignificance(vector, sigma, pointsCount) < MinSignalSignificanceThreshold;
        }

        /// <summary>
        /// The constant 10 serves here as the base of the power: with 2 digits the threshold is 5 ×
        /// 10^-2 = 0.05, and a negative digit count is clamped to 0, which gives 5.
        /// </summary>
        private static double CalculateLowAmplitudeSuppressionThreshold(int sigmaPrecisionDigits)
        {
            int precision = Math.Max(0, sigmaPrecisionDigits);
            return 5 * Math.Pow(EXCELLENT_SIGNAL_SIGNIFICANCE_THRESHOLD, -precision);
        }

        private static float CalculateResultQuality(
            float coverageQuality,
            BothUnitsMeasurementsSoA filteredMeasurements,
            MeasurementVector vectorM,
            MeasurementVector vectorS,
            bool useRmseQuality)
        {
            double rmseQuality = useRmseQuality ? CalculateRmseQuality(filteredMeasurements, vectorM, vectorS) : 1;
            // Coverage quality is clamped to [0, 1] and multiplied by the RMSE factor; a NaN
            // coverage passes through Clamp01 unchanged.
            return (float)(Clamp01(coverageQuality) * rmseQuality);
        }

        /// <summary>
        /// Grades the weaker of the two units. A significance of zero or less gives 0, and one
        /// below the minimum threshold scales linearly from 0 up to 0.5. From the minimum threshold
        /// up to 10 it scales linearly from 0.5 up to 1, and above 10 it stays at 1.
        /// </summary>
        private static double CalculateRmseQuality(BothUnitsMeasurementsSoA filteredMeasurements, MeasurementVector vectorM, MeasurementVector vectorS)
        {
            if (filteredMeasurements == null)
                return 1;

            double significanceM = CalculateSignalSignificance(vectorM, filteredMeasurements.RMSESigmaM, filteredMeasurements.CountM);
            double significanceS = CalculateSignalSignificance(vectorS, filteredMeasurements.RMSESigmaS, filteredMeasurements.CountS);
            double signalSignificance = Math.Min(significanceM, significanceS);
            // An infinite significance on both units counts as a perfect fit.
            if (double.IsPositiveInfinity(signalSignificance))
                return 1;

            if (double.IsNaN(signalSignificance) || signalSignificance <= 0)
                return 0;

            double acceptableThreshold = MinSignalSignificanceThreshold;
            if (signalSignificance < acceptableThreshold)
                return 0.5 * Clamp01(signalSignificance / acceptableThreshold);

            double excellentThreshold = EXCELLENT_SIGNAL_SIGNIFICANCE_THRESHOLD;
            double range = excellentThreshold - acceptableThreshold;
            // If the minimum threshold is 10 or more, no band is left, so any value that reaches
            // this point scores 1.
            if (range <= 0)
                return 1;

            // A significance halfway between the minimum threshold and 10 scores 0.5 + 0.5 × 0.5 =
            // 0.75.
            return 0.5 + 0.5 * Clamp01((signalSignificance - acceptableThreshold) / range);
        }

        /// <summary>
        /// NaN fails both comparisons and is returned unchanged.
        /// </summary>
        private static double Clamp01(double value)
        {
            if (value <= 0)
                return 0;
            if (value >= 1)
                return 1;
            return value;
        }

        /// <summary>
        /// Wraps the library calculation. The distance vector is passed back separately because the
        /// preview needs it for the per-point statuses.
        /// </summary>
        private static async UniTask<VLResult<(ResultMeasurement, MeasurementVector?), Failure>> CalculateResult(
            CalculateMeasurementResultParams parameters)
        {
            var resultsResult = await CalculateMeasurementResult(parameters);
            if (!resultsResult.TryPick(out var results, out var error))
                return error;

            var (calculatedResult, calculatedVectors, distanceVector) = results;

            // The thermal flag comes from the equipment parameters used for the calculation.
            var result = ResultMeasurement.FromMeasurementResult(calculatedResult, true, calculatedVectors, parameters.Equipment.HasThermal);
            return (result, distanceVector);
        }

        /// <summary>
        /// The checks are ordered by priority. A live alignment result is always Actual, even
        /// without raw data, and otherwise missing raw data gives RawDataMissing. With no current
        /// hash, only an Unknown state becomes Stale and every other state is kept. When a hash
        /// exists, the state is Actual on an exact match with the stored hash and Stale otherwise.
        /// </summary>
        private static ResultMeasurement RefreshCalculationState(ResultMeasurement result, string currentContextHash)
        {
            if (IsLiveAlignmentResult(result))
            {
                result.CalculationState = MeasurementCalculationState.Actual;
                return result;
            }

            if (result.RawMeasurements == null)
            {
                result.CalculationState = MeasurementCalculationState.RawDataMissing;
                return result;
            }

            if (string.IsNullOrEmpty(currentContextHash))
            {
                if (result.CalculationState == MeasurementCalculationState.Unknown)
                    result.CalculationState = MeasurementCalculationState.Stale;
                return result;
            }

            result.CalculationState = result.CalculationContextHash == currentContextHash
                ? MeasurementCalculationState.Actual
                : MeasurementCalculationState.Stale;
            return result;
        }
    }
}
