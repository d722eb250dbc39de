using System;
using Cysharp.Threading.Tasks;
using Models;

namespace Libraries.TelmeZaAlgorithms
{
    /// <summary>
    /// Alignment math for the two units. Conventions used throughout:
    /// <list type="bullet">
    /// <item>Unit angle θ: 0 at 12 o'clock, 90 at 3 o'clock, growing clockwise, in [0, 360).</item>
    /// <item>A unit's readings follow laser(θ) = A·cos(θ − φ) + S (MeasurementVector), so the
    /// projection at 12 o'clock is A·cosφ and at 3 o'clock A·sinφ.</item>
    /// <item>Half of the 12−6 (3−9) projection difference of a unit is the height (side position)
    /// of the M shaft centre line relative to the S centre line, at that unit's plane.</item>
    /// <item>Shaft axis x: 0 at the coupling, positive towards M. VLM sits at x = CouplingToVLM,
    /// VLS at x = CouplingToVLM − BetweenUnits.</item>
    /// <item>Results are in mm (mm per 100 mm for the standard coupling) or in mils (mils per inch)
    /// for <see cref="Units.Inch"/>; laser readings are always mm, dimensions are in the unit
    /// type's length unit.</item>
    /// </list>
    /// </summary>
    public static partial class TelmeZaAlgorithms
    {
        /// <summary>
        /// Raw inclinometer full scale: a unit lying in the rotation plane reads this many counts
        /// along the gravity direction.
        /// </summary>
        private const double INCLINOMETER_FULL_SCALE = 16384;
        /// <summary>
        /// Below this share of the full scale the raw vector has no usable direction (the shaft is
        /// close to vertical).
        /// </summary>
        private const double INCLINOMETER_MIN_MAGNITUDE = INCLINOMETER_FULL_SCALE / 100;
        /// <summary>
        /// One count of a unit's AxesShift or OrthogonalAxesCorrection, in degrees.
        /// </summary>
        private const double CORRECTION_DEGREES_PER_COUNT = 0.1;
        private const double MILS_PER_MM = 1000 / 25.4;
        private const byte TARGET_MEASUREMENT_LEVEL = 170;
        private const byte MEASUREMENT_OVERFLOW_LEVEL = 255;
        private const double MAX_ACCUMULATION_GROWTH = 16;

        #region Angles and unit data

        /// <summary>
        /// Any angle in degrees mapped to [0, 360).
        /// </summary>
        public static double NormalizeAngle(double angle)
        {
            double normalized = angle % 360.0;
            if (normalized < 0)
                normalized += 360.0;

            return normalized >= 360.0 ? 0 : normalized;
        }

        /// <summary>
        /// Any angle in radians mapped to [0, 2π).
        /// </summary>
        public static double NormalizeRadians(double angle)
        {
            double fullTurn = 2 * Math.PI;
            double normalized = angle % fullTurn;
            if (normalized < 0)
                normalized += fullTurn;

            return normalized >= fullTurn ? 0 : normalized;
        }

        /// <summary>
        /// The raw axes with the unit's corrections applied, scaled like the raw data. The sensor
        /// Y axis is skewed from 90° by OrthogonalAxesCorrection, and the sensor zero sits
        /// AxesShift before the unit's zero (both in 0.1° counts), so the result is
        /// (R·cos θ, R·sin θ) for the unit angle θ.
        /// </summary>
        public static (double cos, double sin) CalculateRealCosSin(TelmeZaDevice device, double cos, double sin)
        {
            double skew = device.OrthogonalAxesCorrection * CORRECTION_DEGREES_PER_COUNT * Math.PI / 180;
            double shift = device.AxesShift * CORRECTION_DEGREES_PER_COUNT * Math.PI / 180;

            // Sensor frame: x = R·cos ψ, y = R·sin(ψ + skew).
            double sensorCos = cos;
            double sensorSin = (sin - cos * Math.Sin(skew)) / Math.Cos(skew);

            // Unit frame: θ = ψ + shift.
            return (sensorCos * Math.Cos(shift) - sensorSin * Math.Sin(shift),
                sensorCos * Math.Sin(shift) + sensorSin * Math.Cos(shift));
        }

        public static double ConvertDeviceInclinometerDataToRadians(TelmeZaDevice device, double cos, double sin)
        {
            (double realCos, double realSin) = CalculateRealCosSin(device, cos, sin);
            return NormalizeRadians(Math.Atan2(realSin, realCos));
        }

        public static double ConvertDeviceInclinometerDataToDegrees(TelmeZaDevice device, double cos, double sin) =>
            ConvertDeviceInclinometerDataToRadians(device, cos, sin) * 180 / Math.PI;

        /// <summary>
        /// The raw axes a unit with these corrections reports at the given angle: the inverse of
        /// <see cref="ConvertDeviceInclinometerDataToDegrees"/> up to the rounding to whole counts
        /// (about 0.004°).
        /// </summary>
        public static (short Cos, short Sin) ConvertDegreesToCosSin(TelmeZaDevice device, double angle)
        {
            double skew = device.OrthogonalAxesCorrection * CORRECTION_DEGREES_PER_COUNT * Math.PI / 180;
            double sensorAngle = (angle - device.AxesShift * CORRECTION_DEGREES_PER_COUNT) * Math.PI / 180;

            return (ToRawCount(INCLINOMETER_FULL_SCALE * Math.Cos(sensorAngle)),
                ToRawCount(INCLINOMETER_FULL_SCALE * Math.Sin(sensorAngle + skew)));
        }

        /// <summary>
        /// False when the raw vector is too short to give a direction.
        /// </summary>
        public static bool HasDefinedInclinometerDirection(int cos, int sin) =>
            (double)cos * cos + (double)sin * sin >= INCLINOMETER_MIN_MAGNITUDE * INCLINOMETER_MIN_MAGNITUDE;

        /// <summary>
        /// Accumulation time for the next reading of a unit with old firmware, which reports a
        /// 16-bit time. The signal level grows in proportion to the time, so the time is scaled
        /// to bring the level to 170, the middle of the strict window (at most ×16 per step); a
        /// saturated level (255) halves it.
        /// </summary>
        public static uint CalculateAccumulationTimeOld(byte measurementLevel, ushort accumulationTime) =>
            ScaleAccumulationTime(measurementLevel, accumulationTime);

        /// <summary>
        /// Same rule as <see cref="CalculateAccumulationTimeOld"/> for units with new firmware.
        /// </summary>
        public static uint CalculateAccumulationTimeNew(byte measurementLevel, uint accumulationTime) =>
            ScaleAccumulationTime(measurementLevel, accumulationTime);

        private static uint ScaleAccumulationTime(byte measurementLevel, uint accumulationTime)
        {
            double time = Math.Max(1, accumulationTime);
            double scaled = measurementLevel >= MEASUREMENT_OVERFLOW_LEVEL
                ? time / 2
                : time * Math.Min(MAX_ACCUMULATION_GROWTH, (double)TARGET_MEASUREMENT_LEVEL / Math.Max((byte)1, measurementLevel));

            // The time is sent to the unit as a 16-bit value.
            return (uint)Math.Clamp(Math.Round(scaled), 1, ushort.MaxValue);
        }

        private static short ToRawCount(double value) =>
            (short)Math.Clamp(Math.Round(value), short.MinValue, short.MaxValue);

        #endregion

        #region Result

        /// <summary>
        /// A class, because callers keep and change the instance after the call.
        /// </summary>
        public class CalculateMeasurementResultParams
        {
            public BothUnitsMeasurementsSoA Measurements;
            public TelmeZaDevice Vlm;
            public TelmeZaDevice Vls;
            public EquipmentParameters Equipment;
            public Units Units;
            public bool HasDistanceCheck;
            public int ResultPrecisionDigits;
        }

        /// <summary>
        /// The distance between the units must be positive: the angle is the difference of the
        /// two units' values over it.
        /// </summary>
        public static bool HasValidResultGeometry(double betweenUnits, Units units) =>
            double.IsFinite(betweenUnits) && betweenUnits > 0;

        /// <summary>
        /// Fits each unit's sine (laser values corrected with the fitted distance vector when
        /// the distance check is on and the data has distances) and turns the two vectors into
        /// the rounded result.
        /// </summary>
        public static UniTask<VLResult<(MeasurementResult, (MeasurementVector M, MeasurementVector S), MeasurementVector? distance), Failure>>
            CalculateMeasurementResult(CalculateMeasurementResultParams parameters)
        {
            return UniTask.FromResult(CalculateMeasurementResultNow(parameters));
        }

        private static VLResult<(MeasurementResult, (MeasurementVector M, MeasurementVector S), MeasurementVector? distance), Failure>
            CalculateMeasurementResultNow(CalculateMeasurementResultParams parameters)
        {
            BothUnitsMeasurementsSoA measurements = parameters.Measurements;
            if (measurements == null || measurements.Count == 0)
                return new Failure(nameof(CalculateMeasurementResult), "There are no measurements.", FailureType.Warning);

            UnitMeasurementsSoA unitM = measurements.GetUnitMeasurementsRef(parameters.Vlm);
            UnitMeasurementsSoA unitS = measurements.GetUnitMeasurementsRef(parameters.Vls);

            MeasurementVector? distance = FitDistanceVector(measurements, parameters.Vlm, parameters.HasDistanceCheck);

            if (!FitUnit(unitM, parameters.Vlm, distance, null).TryPick(out MeasurementVector vectorM, out Failure failure))
                return failure;

            if (!FitUnit(unitS, parameters.Vls, distance, null).TryPick(out MeasurementVector vectorS, out failure))
                return failure;

            MeasurementResult result = CalculateMeasurementProjections(
                ConvertVectorsToProjections(vectorM, vectorS), parameters.Equipment, parameters.Units);
            result.Round(parameters.ResultPrecisionDigits);

            return (result, (vectorM, vectorS), distance);
        }

        public static ProjectionOfMeasurement[] ConvertVectorsToProjections(MeasurementVector vlm, MeasurementVector vls)
        {
            return new[]
            {
                ProjectionOfMeasurement.CreateFromVectors(ClockPositions.Twelve, vlm, vls),
                ProjectionOfMeasurement.CreateFromVectors(ClockPositions.Three, vlm, vls),
                ProjectionOfMeasurement.CreateFromVectors(ClockPositions.Six, vlm, vls),
                ProjectionOfMeasurement.CreateFromVectors(ClockPositions.Nine, vlm, vls)
            };
        }

        /// <summary>
        /// Per plane (vertical from 12/6, horizontal from 3/9): m and s are half the projection
        /// differences of VLM and VLS, the angle is α = (m − s) / BetweenUnits, the offset at the
        /// coupling is m − α·CouplingToVLM and the fissure is α·Coupling. Thermal targets
        /// (vertical offset, vertical angle, horizontal offset, horizontal angle) are subtracted.
        /// With a spacer shaft, FissureSpacerShaft is the offset over the spacer length, times
        /// Coupling.
        /// </summary>
        public static MeasurementResult CalculateMeasurementProjections(
            ProjectionOfMeasurement[] projections,
            EquipmentParameters equipment,
            Units units)
        {
            double scale = units == Units.Mm ? 1 : MILS_PER_MM;

            ProjectionOfMeasurement twelve = FindProjection(projections, ClockPositions.Twelve);
            ProjectionOfMeasurement three = FindProjection(projections, ClockPositions.Three);
            ProjectionOfMeasurement six = FindProjection(projections, ClockPositions.Six);
            ProjectionOfMeasurement nine = FindProjection(projections, ClockPositions.Nine);

            (double verticalOffset, double verticalFissure) = CalculatePlane(
                (twelve.VlmLaserValue - six.VlmLaserValue) / 2 * scale,
                (twelve.VlsLaserValue - six.VlsLaserValue) / 2 * scale,
                equipment);
            (double horizontalOffset, double horizontalFissure) = CalculatePlane(
                (three.VlmLaserValue - nine.VlmLaserValue) / 2 * scale,
                (three.VlsLaserValue - nine.VlsLaserValue) / 2 * scale,
                equipment);

            if (equipment.HasThermal)
            {
                // The tuple carries (vertical offset, vertical angle, horizontal offset,
                // horizontal angle) from ThermalGrowth.ToTuple, whatever its field names say.
                verticalOffset -= equipment.Thermal.Item1;
                verticalFissure -= equipment.Thermal.Item2;
                horizontalOffset -= equipment.Thermal.Item3;
                horizontalFissure -= equipment.Thermal.Item4;
            }

            return CreateResult(verticalOffset, verticalFissure, horizontalOffset, horizontalFissure, equipment);
        }

        private static ProjectionOfMeasurement FindProjection(ProjectionOfMeasurement[] projections, ClockPositions position)
        {
            foreach (ProjectionOfMeasurement projection in projections)
            {
                if (projection.Position == position)
                    return projection;
            }

            return new ProjectionOfMeasurement { Position = position };
        }

        private static (double Offset, double Fissure) CalculatePlane(double m, double s, EquipmentParameters equipment)
        {
            double angle = (m - s) / equipment.Dimensions.Item1[0];
            return (m - angle * equipment.Dimensions.Item1[1], angle * equipment.Coupling);
        }

        private static MeasurementResult CreateResult(
            double verticalOffset,
            double verticalFissure,
            double horizontalOffset,
            double horizontalFissure,
            EquipmentParameters equipment)
        {
            return new MeasurementResult
            {
                VerticalOffset = verticalOffset,
                VerticalFissure = verticalFissure,
                VerticalFissureSpacerShaft = SpacerShaftFissure(verticalOffset, equipment),
                HorizontalOffset = horizontalOffset,
                HorizontalFissure = horizontalFissure,
                HorizontalFissureSpacerShaft = SpacerShaftFissure(horizontalOffset, equipment)
            };
        }

        private static double SpacerShaftFissure(double offset, EquipmentParameters equipment)
        {
            double[] shaft = equipment.Dimensions.Item1;
            bool hasSpacer = equipment.CouplingType == CouplingType.SpacerShaft
                             && shaft.Length > Dimensions.SPACER_SHAFT_INDEX
                             && shaft[Dimensions.SPACER_SHAFT_INDEX] > 0;

            return hasSpacer ? offset / shaft[Dimensions.SPACER_SHAFT_INDEX] * equipment.Coupling : 0;
        }

        #endregion
    }
}
