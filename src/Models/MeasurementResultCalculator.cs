/*
 * Recomputes a measurement result from its stored raw samples, using the current settings and the
 * VLM and VLS device descriptors. RecalculateFromRaw reuses the exclusions already stored on the
 * result, while ApplyExcludedIndexes first replaces that stored set. ResetRmseExclusions derives a
 * fresh set from the raw data alone and hands it to ApplyExcludedIndexes. All three end in
 * CalculateFromRaw, which takes a snapshot of the raw samples, computes RMSE sigmas for the kept
 * points, writes them into the snapshot and builds the preview from it. The preview is then marked
 * Actual and stamped with a hash of the current calculation context.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;

namespace Models
{
    public static class MeasurementResultCalculator
    {
        /// <summary>
        /// Distance correction is turned on only when both devices report a distance check and the
        /// current method enables its distance range. The iteration limit, the minimum point count
        /// and the small-sample limit are fixed here, not taken from settings.
        /// </summary>
        public static RMSEParams CreateCurrentRMSEParams()
        {
            return new RMSEParams
            {
                SigmaMultiplier = Settings.Instance.RMSESigmaMultiplier,
                SigmaPrecisionDigits = (int)Settings.Instance.ValuesPrecision,
                MaxIterations = 5,
                MinPointsForRMSE = 4,
                CorrectVauesWithDistance = Devices.Instance.VLM.HasDistanceCheck
                                           && Devices.Instance.VLS.HasDistanceCheck
                                           && Settings.Instance.CurrentMethodSettings.IsDistanceRangeEnabled,
                SmallSampleMaxPoints = 10
            };
        }

        public static async UniTask<VLResult<MeasurementProcessResult, Failure>> RecalculateFromRaw(ResultMeasurement source, RMSEParams rmseParams)
        {
            // A missing raw set is reported as an Error here, whereas the two public wrappers
            // below report it as a Warning.
            if (source.RawMeasurements == null)
            {
                return new Failure(nameof(RecalculateFromRaw), "Raw measurements are unavailable.", FailureType.Error);
            }

            // The result's own stored exclusions are used, a missing Info falls back to its
            // default value, and the coverage quality is fixed at 1.
            if (!(await CalculateFromRaw(
                    source.RawMeasurements,
                    source.ExcludedMeasurementPointIndexes,
                    source.Info ?? default,
                    1f,
                    rmseParams)).TryPick(out var processResult, out var failure))
            {
                return failure;
            }

            // The new preview takes over the source's id, timestamp and raw samples, so callers
            // can store it in place of the source.
            var preview = processResult.Preview;
            preview.Id = source.Id;
            preview.TimeStamp = source.TimeStamp;
            preview.RawMeasurements = source.RawMeasurements;
            return new MeasurementProcessResult(preview, processResult.CompletedMeasurementData);
        }

        public static async UniTask<VLResult<MeasurementProcessResult, Failure>> ApplyExcludedIndexes(ResultMeasurement source, IEnumerable<int> indexes, RMSEParams rmseParams)
        {
            if (source.RawMeasurements == null)
            {
                return new Failure(nameof(ApplyExcludedIndexes), "Raw measurements are unavailable.", FailureType.Warning);
            }

            // The new exclusion set is written onto the source before the recalculation that reads
            // it. It stays on the source even if that recalculation then fails.
            source.ExcludedMeasurementPointIndexes = ResultsCalculationUtils.SnapshotMeasurementPointIndexes(
                ResultsCalculationUtils.CreateExcludedMeasurementPointIndexesSet(indexes));

            return await RecalculateFromRaw(source, rmseParams);
        }

        public static async UniTask<VLResult<MeasurementProcessResult, Failure>> ResetRmseExclusions(ResultMeasurement source, RMSEParams rmseParams)
        {
            if (source.RawMeasurements == null)
            {
                return new Failure(nameof(ResetRmseExclusions), "Raw measurements are unavailable.", FailureType.Warning);
            }

            // Exclusions are derived from the raw samples alone, so any manual exclusions on the
            // source are discarded and replaced.
            if (!CalculateRmseExcludedIndexes(source.RawMeasurements, rmseParams).TryPick(
                    out var indexes,
                    out var failure))
            {
                return failure;
            }

            return await ApplyExcludedIndexes(source, indexes, rmseParams);
        }

        public static VLResult<int[], Failure> CalculateRmseExcludedIndexes(
            BothUnitsMeasurementsSoA rawMeasurements,
            RMSEParams rmseParams)
        {
            var vlm = Devices.Instance.VLM.ToVLDevice();
            var vls = Devices.Instance.VLS.ToVLDevice();

            if (!ResultsCalculationUtils.CalculateRMSEExclusions(rawMeasurements, vlm, vls, rmseParams).TryPick(
                    out var result,
                    out var failure))
            {
                return failure;
            }

            // Only the index array from the returned tuple is used; its other items are ignored.
            return result.Item1;
        }

        public static async UniTask<VLResult<MeasurementProcessResult, Failure>> CalculateFromRaw(
            BothUnitsMeasurementsSoA sourceMeasurements,
            IEnumerable<int> excludedIndexes,
            MeasurementInfo measurementInfo,
            float coverageQuality,
            RMSEParams rmseParams)
        {
            // All later steps write into this snapshot rather than into sourceMeasurements; a null
            // snapshot is reported as an Error.
            var processedMeasurements = ResultsCalculationUtils.CreateRawMeasurementsCopy(sourceMeasurements);
            if (processedMeasurements == null)
            {
                return new Failure(nameof(CalculateFromRaw), "Raw measurements snapshot is unavailable.", FailureType.Error);
            }

            var excludedMeasurementPointIndexes = ResultsCalculationUtils.CreateExcludedMeasurementPointIndexesSet(excludedIndexes);

            var vlm = Devices.Instance.VLM.ToVLDevice();
            var vls = Devices.Instance.VLS.ToVLDevice();

            // Sigmas are computed only for the points not in the exclusion set, and a failure here
            // stops the calculation before anything is written.
            if (!ResultsCalculationUtils
                     .CalculateRmseSigmasForCurrentSelection(processedMeasurements, excludedMeasurementPointIndexes, vlm, vls, rmseParams)
                     .TryPick(out var sigmas, out var failure))
            {
                return failure;
            }

            // The sigmas must be in the snapshot before the preview is built, because the preview
            // is computed from these same measurements.
            ResultsCalculationUtils.ApplyRmseSigmas(processedMeasurements, sigmas);

            // HasDistanceCheck follows the distance-correction flag in rmseParams, and the sigma
            // multiplier and precision are passed both inside the parameters and as separate
            // arguments.
            if (!(await ResultsCalculationUtils.CreateResultPreview(
                    new TelmeZaAlgorithms.CalculateMeasurementResultParams
                    {
                        Measurements = processedMeasurements,
                        Vlm = vlm,
                        Vls = vls,
                        Equipment = MeasurementSetup.Instance.ToEquipmentParameters(Settings.Instance.UnitType),
                        Units = Settings.Instance.UnitType,
                        HasDistanceCheck = rmseParams.CorrectVauesWithDistance,
                        ResultPrecisionDigits = rmseParams.SigmaPrecisionDigits
                    },
                    measurementInfo,
                    coverageQuality,
                    excludedMeasurementPointIndexes,
                    3,
                    rmseParams.SigmaMultiplier,
                    rmseParams.SigmaPrecisionDigits)).TryPick(out var previewResult, out failure))
            {
                return failure;
            }

            var preview = previewResult.Preview;
            // The stored hash records which calculation context produced these values.
            preview.CalculationState = MeasurementCalculationState.Actual;
            preview.CalculationContextHash = MeasurementCalculationContext.CreateCurrentHash();
            return new MeasurementProcessResult(preview, previewResult.CompletedMeasurementData);
        }
    }
}
