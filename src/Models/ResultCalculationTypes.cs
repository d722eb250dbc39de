/*
 * Holds the value types that carry results between the recalculation steps, plus a per-phase
 * report of a batch recalculation. MeasurementProcessResult pairs the preview with the
 * CompletedMeasurementData built from the same run. CompletedMeasurementData sets HasData only in
 * its constructor, so a default instance reads as empty. The report counts successes through
 * AddRecalculated and derives its failure count and success flag from the Failures list.
 */
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;
using System.Collections.Generic;

namespace Models
{
    /// <summary>
    /// Runtime result data produced by a raw measurements recalculation.
    /// </summary>
    public readonly struct MeasurementProcessResult
    {
        public readonly ResultMeasurement Preview;
        public readonly CompletedMeasurementData CompletedMeasurementData;

        public MeasurementProcessResult(ResultMeasurement preview, CompletedMeasurementData completedMeasurementData)
        {
            Preview = preview;
            CompletedMeasurementData = completedMeasurementData;
        }
    }

    /// <summary>
    /// RMSE sigmas for raw and excluded-filtered values.
    /// </summary>
    public readonly struct RmseSigmaSnapshot
    {
        public readonly double RawM;
        public readonly double RawS;
        public readonly double FilteredM;
        public readonly double FilteredS;

        public RmseSigmaSnapshot(double rawM, double rawS, double filteredM, double filteredS)
        {
            RawM = rawM;
            RawS = rawS;
            FilteredM = filteredM;
            FilteredS = filteredS;
        }
    }

    /// <summary>
    /// Completed measurement data that depends on calculated result values in addition to raw measurements.
    /// </summary>
    public readonly struct CompletedMeasurementData
    {
        public readonly bool HasData;
        public readonly (MeasurementVector vM, MeasurementVector vS) Vectors;
        public readonly BothUnitsMeasurementsSoA Measurements;
        public readonly TelmeZaDevice Vlm;
        public readonly TelmeZaDevice Vls;
        public readonly MeasurementVector? DistanceVector;
        /// <summary>
        /// Read this only when HasData is true, because a default instance has a null Measurements
        /// reference.
        /// </summary>
        public int NumberMeasurements => Measurements.Count;

        public CompletedMeasurementData(
            (MeasurementVector vM, MeasurementVector vS) vectors,
            BothUnitsMeasurementsSoA measurements,
            TelmeZaDevice vlm,
            TelmeZaDevice vls,
            MeasurementVector? distanceVector)
        {
            // HasData is set only here, so default(CompletedMeasurementData) keeps it false.
            HasData = true;
            Vectors = vectors;
            Measurements = measurements;
            Vlm = vlm;
            Vls = vls;
            DistanceVector = distanceVector;
        }
    }

    #region Recalculation Report

    [System.Serializable]
    public class PhaseResultsRecalculationReport
    {
        /// <summary>
        /// TotalCount is fixed when the report is created, RecalculatedCount grows only through
        /// AddRecalculated, and Failures grows only through AddFailure.
        /// </summary>
        public ResultsMeasurement.PhaseType Phase { get; }
        public int TotalCount { get; }
        public int RecalculatedCount { get; private set; }
        public int FailedCount => Failures.Count;
        /// <summary>
        /// Success depends only on there being no failures; it does not check that
        /// RecalculatedCount reaches TotalCount.
        /// </summary>
        public bool IsSuccess => FailedCount == 0;
        public List<PhaseResultRecalculationFailure> Failures { get; } = new List<PhaseResultRecalculationFailure>();

        public PhaseResultsRecalculationReport(ResultsMeasurement.PhaseType phase, int totalCount)
        {
            Phase = phase;
            TotalCount = totalCount;
        }

        internal void AddRecalculated()
        {
            RecalculatedCount++;
        }

        internal void AddFailure(string resultId, Failure failure)
        {
            Failures.Add(new PhaseResultRecalculationFailure(resultId, failure));
        }
    }

    /// <summary>
    /// Links a failure to the id of the result whose recalculation produced it.
    /// </summary>
    public readonly struct PhaseResultRecalculationFailure
    {
        public readonly string ResultId;
        public readonly Failure Failure;

        public PhaseResultRecalculationFailure(string resultId, Failure failure)
        {
            ResultId = resultId;
            Failure = failure;
        }
    }

    #endregion
}
