/*
 * Tracks a continuous spin measurement: how many points were collected and filtered, and how wide
 * an arc the device turned through. It raises MeasurementInfoChanged whenever any of these change.
 * The arc is either set live from a supplied angle or, once a result is applied, recomputed from
 * the recorded angle series of two units, keeping the smaller span. Info objects start from the
 * base class and can be normalized into 0–1 scores for progress and quality.
 */
using System;
using Models;
using UnityEngine;

namespace Libraries.TelmeZaAlgorithms.MeasurementMethod
{
    public class SmartSpinMethod : MeasurementMethod
    {
        private short _measuredPoints;
        private short _filteredPoints;

        public double ArcAngle;

        /// <summary>
        /// Setting either count raises MeasurementInfoChanged, so Clear triggers the event three
        /// times.
        /// </summary>
        public short EstimatedPointsCount
        {
            get => _measuredPoints;
            set 
            {
                _measuredPoints = value;
                MeasurementInfoChanged?.Invoke();
            }
        }

        public short FilteredPointsCount
        {
            get => _filteredPoints;
            set
            {
                _filteredPoints = value;
                MeasurementInfoChanged?.Invoke();
            }
        }

        public SmartSpinMethod()
        {
            _minPoints = 10;
            _maxPoints = 4096;
            IsContinuous = true;

            InitSteps();
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void StepBack()
        {
            Clear();
        }

        public override void Clear()
        {
            ArcAngle = 0;
            EstimatedPointsCount = 0;
            FilteredPointsCount = 0;
            MeasurementInfoChanged?.Invoke();
        }

        public override MeasurementInfo GetMeasurementInfo()
        {
            MeasurementInfo info = base.GetMeasurementInfo(); 
            info.Type = Models.MeasurementMethodType.SmartSpin;
            info.PointsCount = _measuredPoints;
            info.ArcAngle = (float)ArcAngle;
            return info;
        }

        public override MeasurementInfo GetNormalizedMeasurementInfo()
        {
            var info = GetMeasurementInfo();
            // Prefers the filtered count once any points were filtered, and falls back to the raw
            // count otherwise.
            info.PointsCount = _filteredPoints > 0 ? _filteredPoints : _measuredPoints;
            return NormalizeMeasurementInfo(info);
        }

        public override MeasurementInfo GetNormalizedProgressInfo()
        {
            var info = GetMeasurementInfo();
            info.PointsCount = _measuredPoints;
            return NormalizeMeasurementInfo(info);
        }

        /// <summary>
        /// Quality averages points/5000 with the arc (clamped to 360°) divided by 360, then caps
        /// the result at 1, so a surplus in one can make up for the other. Example: 2500 points
        /// over 180° give 0.5, and 10000 points with no arc give 1. ArcAngle is not carried into
        /// the returned object.
        /// </summary>
        private static MeasurementInfo NormalizeMeasurementInfo(MeasurementInfo info)
        {
            return new MeasurementInfo 
            { 
                Type = info.Type,
                Quality = Mathf.Min((info.PointsCount / 5000f + Mathf.Min(info.ArcAngle, 360f) / 360f) / 2f, 1f), 
                PointsCount = Mathf.Min(info.PointsCount / 5000f, 1f) 
            };
        }

        public void UpdateFinalArcAngle(BothUnitsMeasurementsSoA measurements, TelmeZaDevice vlm, TelmeZaDevice vls)
        {
            if (measurements == null) return;

            float angleM = CalculateArcAngle(measurements.GetUnitMeasurementsRef(vlm));
            float angleS = CalculateArcAngle(measurements.GetUnitMeasurementsRef(vls));
            // The smaller span of the two units is used, so the arc reflects the unit that covered
            // less.
            ArcAngle = Math.Min(angleM, angleS);
            
            MeasurementInfoChanged?.Invoke();
        }

        public void ApplyMeasurementResult(BothUnitsMeasurementsSoA measurements, TelmeZaDevice vlm, TelmeZaDevice vls)
        {
            _completedStepsSoA = measurements;
            UpdateFinalArcAngle(measurements, vlm, vls);
        }

        public void UpdateLiveArcAngle(double arcAngle)
        {
            ArcAngle = arcAngle;
            MeasurementInfoChanged?.Invoke();
        }

        /// <summary>
        /// Unwraps the angle series by adding the shortest signed step between neighbours. It
        /// returns the floor of the span between the lowest and highest accumulated angle, which
        /// can exceed 360 after more than one turn. Example: 350, 10, 30 step by +20 and +20,
        /// giving 40. A step beyond 180° is read as a turn the other way.
        /// </summary>
        private static float CalculateArcAngle(UnitMeasurementsSoA measurements)
        {
            if (measurements == null || measurements.Count < 2) return 0f;

            double accumulatedAngle = measurements.Angle(0);
            double minAccumulatedAngle = accumulatedAngle;
            double maxAccumulatedAngle = accumulatedAngle;

            double previousAngle = accumulatedAngle;
            for (int i = 1; i < measurements.Count; i++)
            {
                double currentAngle = measurements.Angle(i);
                double delta = ShortestSignedDelta(previousAngle, currentAngle);
                accumulatedAngle += delta;

                if (accumulatedAngle < minAccumulatedAngle) minAccumulatedAngle = accumulatedAngle;
                if (accumulatedAngle > maxAccumulatedAngle) maxAccumulatedAngle = accumulatedAngle;

                previousAngle = currentAngle;
            }

            return (float)Math.Floor(maxAccumulatedAngle - minAccumulatedAngle);
        }

        /// <summary>
        /// For angles in [0, 360), adding 540 keeps the dividend positive, since C# % keeps the
        /// dividend's sign, and the result falls in [−180, 180). Example: from 10 to 350 gives (880
        /// % 360) − 180 = −20.
        /// </summary>
        private static double ShortestSignedDelta(double from, double to)
        {
            return (((to - from + 540.0) % 360.0) - 180.0);
        }
    }
}
