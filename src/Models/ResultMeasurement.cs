/*
 * Holds the outcome of one alignment calculation as a serializable struct. It carries vertical and
 * horizontal offsets and fissures with their spacer-shaft variants, quality, optional library
 * info, converted and raw measurement sets, measurement vectors and excluded point indexes. It
 * also carries bookkeeping: id, timestamp, calculation state and settings hash. The constructor
 * fills every member and stamps a new GUID and the current Unix time. ToMeasurementResult and
 * FromMeasurementResult convert the six numeric values to and from the library MeasurementResult,
 * while EvaluationResultMeasurement mirrors the same value names with one evaluation per value.
 */
using System;
using Libraries.TelmeZaAlgorithms;
using MeasurementMethod = Libraries.TelmeZaAlgorithms.MeasurementMethod;
using UnityEngine;

namespace Models
{
    [Serializable]
    public struct ResultMeasurement : IMeasurementResult<float>
    {
        /// <summary>
        /// Getters are readonly members, so reading them through a readonly copy of the struct
        /// needs no defensive copy.
        /// </summary>
        public string Id { readonly get; set; }

        public float VerticalOffset { readonly get; set; }
        public float HorizontalOffset { readonly get; set; }

        public float VerticalFissure { readonly get; set; }
        public float HorizontalFissure { readonly get; set; }

        public float VerticalFissureSpacerShaft { readonly get; set; }
        public float HorizontalFissureSpacerShaft { readonly get; set; }

        /// <summary>
        /// Public field, not a property; the constructor sets it to 0 and neither conversion
        /// carries it over.
        /// </summary>
        public float Quality;

        public MeasurementMethod.MeasurementInfo? Info { readonly get; set; }

        public BothUnitsMeasurementsSoA Measurements { readonly get; set; }

        public BothUnitsMeasurementsSoA RawMeasurements { readonly get; set; }
        public MeasurementCalculationState CalculationState { readonly get; set; }

        // Settings fingerprint captured when this result was created.
        public string CalculationContextHash { readonly get; set; }

        public (
            MeasurementVector verticalMeasurementVector,
            MeasurementVector horizontalMeasurementVector)
            MeasurementVectors { readonly get; set; }

        public int[] ExcludedMeasurementPointIndexes { readonly get; set; }

        public bool HasThermalGrowth { readonly get; set; }

        public int TimeStamp;

        /// <summary>
        /// A result counts as present only when Info is set; FromMeasurementResult never sets Info,
        /// so its results report false.
        /// </summary>
        public readonly bool HasValue => Info != null;

        /// <summary>
        /// Every parameter is optional, but new ResultMeasurement() with no arguments binds to the
        /// struct's parameterless default instead of this constructor, so that form gets no Id,
        /// timestamp or empty index array.
        /// </summary>
        public ResultMeasurement(
            float verticalOffset = 0,
            float horizontalOffset = 0,
            float verticalFissure = 0,
            float horizontalFissure = 0,
            float verticalFissureSpacerShaft = 0,
            float horizontalFissureSpacerShaft = 0,
            MeasurementMethod.MeasurementInfo? info = null,
            BothUnitsMeasurementsSoA measurements = null,
            BothUnitsMeasurementsSoA rawMeasurements = null,
            (MeasurementVector verticalMeasurementVector, MeasurementVector horizontalMeasurementVector)? vectors = null,
            bool hasThermalGrowth = false)
        {
            // Each construction gets a fresh GUID string, so two otherwise equal results still
            // differ by Id.
            Id = GenerateId();
            VerticalOffset = verticalOffset;
            HorizontalOffset = horizontalOffset;
            VerticalFissure = verticalFissure;
            HorizontalFissure = horizontalFissure;
            VerticalFissureSpacerShaft = verticalFissureSpacerShaft;
            HorizontalFissureSpacerShaft = horizontalFissureSpacerShaft;
            Quality = default;
            Info = info;
            HasThermalGrowth = hasThermalGrowth;
            // Missing vectors are replaced with newly constructed ones instead of being left at
            // the tuple default.
            MeasurementVectors = vectors ?? (new(), new());
            Measurements = measurements;
            RawMeasurements = rawMeasurements;
            CalculationState = MeasurementCalculationState.Unknown;
            // No fingerprint is computed here; the hash stays empty and the state Unknown until
            // assigned later.
            CalculationContextHash = "";
            ExcludedMeasurementPointIndexes = Array.Empty<int>();
            // Whole seconds since the Unix epoch in UTC, narrowed to int.
            TimeStamp = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            
        }
        
        public static string GenerateId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Copies only the six offset and fissure values; quality, info, measurements and
        /// bookkeeping are dropped.
        /// </summary>
        public MeasurementResult ToMeasurementResult() => new MeasurementResult
        {
            VerticalOffset = VerticalOffset,
            VerticalFissure = VerticalFissure,
            HorizontalOffset = HorizontalOffset,
            HorizontalFissure = HorizontalFissure,
            VerticalFissureSpacerShaft = VerticalFissureSpacerShaft,
            HorizontalFissureSpacerShaft = HorizontalFissureSpacerShaft
        };

        /// <summary>
        /// The object-initializer form starts from the zeroed struct, so Info, Measurements and
        /// Quality stay at their defaults and HasValue is false. Id is empty unless generateId is
        /// true. Inside the initializer, the capitalised parameters MeasurementVectors and
        /// HasThermalGrowth are the right-hand values, and the left-hand names are the members.
        /// </summary>
        public static ResultMeasurement FromMeasurementResult(
            MeasurementResult result,
            bool generateId = false,
            (MeasurementVector verticalMeasurementVector, MeasurementVector horizontalMeasurementVector) MeasurementVectors = default,
            bool HasThermalGrowth = false
        ) => new ResultMeasurement
        {
            Id = generateId == true ? GenerateId() : "",
            VerticalOffset = (float)result.VerticalOffset,
            VerticalFissure = (float)result.VerticalFissure,
            HorizontalOffset = (float)result.HorizontalOffset,
            HorizontalFissure = (float)result.HorizontalFissure,
            VerticalFissureSpacerShaft = (float)result.VerticalFissureSpacerShaft,
            HorizontalFissureSpacerShaft = (float)result.HorizontalFissureSpacerShaft,
            MeasurementVectors = MeasurementVectors,
            RawMeasurements = null,
            CalculationState = MeasurementCalculationState.Unknown,
            CalculationContextHash = "",
            HasThermalGrowth = HasThermalGrowth,
            ExcludedMeasurementPointIndexes = Array.Empty<int>(),
            TimeStamp = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
    }

    /// <summary>
    /// Per-value evaluation counterpart of ResultMeasurement with the same offset and fissure names
    /// plus separate Vertical and Horizontal entries. It declares no constructor, so a new instance
    /// has every member at its default.
    /// </summary>
    public struct EvaluationResultMeasurement : IMeasurementResult<EvaluationValueResultMeasurement>
    {
        public EvaluationValueResultMeasurement VerticalOffset { readonly get; set; }
        public EvaluationValueResultMeasurement VerticalFissure { readonly get; set; }
        public EvaluationValueResultMeasurement VerticalFissureSpacerShaft { readonly get; set; }
        public EvaluationValueResultMeasurement Vertical { readonly get; set; }

        public EvaluationValueResultMeasurement HorizontalOffset { readonly get; set; }
        public EvaluationValueResultMeasurement Horizontal;
        public EvaluationValueResultMeasurement HorizontalFissure { readonly get; set; }
        public EvaluationValueResultMeasurement HorizontalFissureSpacerShaft { readonly get; set; }
    }
}
