/*
 * Turns a stream of inclinometer angles and laser centres from the M and S units into full
 * alignment results while the machine is moved. The constructor fixes base values from the
 * measured 12/3/6/9 projections. CalculateLiveResult puts each reading into a bounded history and,
 * when both units lie near the chosen plane's axis, updates that plane's two values and reruns
 * CalculateMeasurementProjections on rebuilt projections. Fix and SetBothShifts move values
 * between the stored shifts and the live values and clear the references. ValidatePositionChange
 * reads the same history until the position is steady, then sets new references. Shifts,
 * references, last values and the history are shared mutable state across these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using API.UnitCommands;
using Cysharp.Threading.Tasks;

namespace Libraries.TelmeZaAlgorithms
{
    public static partial class TelmeZaAlgorithms
    {
        /// <summary>
        /// Live values while the machine is moved. Each unit's value in a plane (half its 12−6 or
        /// 3−9 projection difference, mm) starts from the measured projections plus a stored
        /// shift. In the live plane, a reading minus the measured sine at the reading's angle,
        /// divided by cosθ (vertical) or sinθ (horizontal), is the change of that value; it is
        /// taken relative to a reference reading, set by the first usable reading or by
        /// <see cref="ValidatePositionChange"/>. The other plane keeps its stored value.
        /// Shifts are (vertical M, vertical S, horizontal M, horizontal S).
        /// </summary>
        public class LiveAlignment
        {
            /// <summary>
            /// Vertical projects with cosθ and uses indexes 0–1; Horizontal projects with sinθ and
            /// uses indexes 2–3.
            /// </summary>
            public enum LiveAlignmentMode
            {
                Vertical,
                Horizontal
            }

            private const int SHIFTS_COUNT = 4;
            /// <summary>
            /// Beyond 45° from the plane's axis a reading belongs to the other plane.
            /// </summary>
            private static readonly double MIN_USABLE_PROJECTION = Math.Cos(Math.PI / 4);
            /// <summary>
            /// Within 35° the projection is at least cos 35° ≈ 0.819, so validation is stricter
            /// than the 45° (≈ 0.707) cut used for live values.
            /// </summary>
            private const double POSITION_TOLERANCE_DEGREES = 35;
            /// <summary>
            /// Largest allowed difference between the two units' angles during validation, about
            /// 0.052 rad.
            /// </summary>
            private const double UNITS_ANGLE_TOLERANCE_DEGREES = 3;
            /// <summary>
            /// Largest allowed spread (max − min) of either unit's change over the validation
            /// window.
            /// </summary>
            private const double STABILITY_TOLERANCE_MM = 0.02;
            private const int VALIDATION_READINGS = 5;
            /// <summary>
            /// The loop checks at waited = 0, 100, …, 30000, i.e. 301 checks with a delay after
            /// each failed one.
            /// </summary>
            private const int VALIDATION_POLL_MS = 100;
            private const int VALIDATION_TIMEOUT_MS = 30000;
            /// <summary>
            /// Older readings are dropped from the front; _readingsCount still counts every reading
            /// ever added.
            /// </summary>
            private const int MAX_KEPT_READINGS = 64;

            private readonly EquipmentParameters _equipment;
            private readonly Units _units;
            /// <summary>
            /// Half differences from the measured projections, set once in the constructor.
            /// </summary>
            private readonly double[] _base = new double[SHIFTS_COUNT];
            /// <summary>
            /// Offsets on top of _base for each index, changed only by Fix and SetBothShifts.
            /// </summary>
            private readonly double[] _shifts = new double[SHIFTS_COUNT];
            /// <summary>
            /// Null until a change has been taken for that index; LiveValue subtracts it, so the
            /// first change after a reset maps exactly to base plus shift.
            /// </summary>
            private readonly double?[] _references = new double?[SHIFTS_COUNT];
            /// <summary>
            /// Last value produced per index, read by Fix to turn it into a shift.
            /// </summary>
            private readonly double[] _lastValues = new double[SHIFTS_COUNT];
            private readonly List<LiveReading> _readings = new List<LiveReading>();
            /// <summary>
            /// Total readings ever added, so GetReadingsSince can tell new readings apart even
            /// after old ones are dropped.
            /// </summary>
            private long _readingsCount;

            /// <summary>
            /// Each unit's angle in radians and its deviation: laser centre divided by 1000 minus
            /// the fitted sine's value at that angle.
            /// </summary>
            private readonly struct LiveReading
            {
                public readonly double AngleM;
                public readonly double AngleS;
                public readonly double DeviationM;
                public readonly double DeviationS;

                public LiveReading(double angleM, double angleS, double deviationM, double deviationS)
                {
                    AngleM = angleM;
                    AngleS = angleS;
                    DeviationM = deviationM;
                    DeviationS = deviationS;
                }
            }

            public LiveAlignment(ProjectionOfMeasurement[] projections, EquipmentParameters equipment, Units units)
            {
                _equipment = equipment;
                _units = units;

                ProjectionOfMeasurement twelve = FindProjection(projections, ClockPositions.Twelve);
                ProjectionOfMeasurement three = FindProjection(projections, ClockPositions.Three);
                ProjectionOfMeasurement six = FindProjection(projections, ClockPositions.Six);
                ProjectionOfMeasurement nine = FindProjection(projections, ClockPositions.Nine);

                // Example: 12 at 0.40 and 6 at −0.20 give (0.40 + 0.20) / 2 = 0.30 as the vertical
                // M value.
                _base[0] = (twelve.VlmLaserValue - six.VlmLaserValue) / 2;
                _base[1] = (twelve.VlsLaserValue - six.VlsLaserValue) / 2;
                _base[2] = (three.VlmLaserValue - nine.VlmLaserValue) / 2;
                _base[3] = (three.VlsLaserValue - nine.VlsLaserValue) / 2;

                // Shifts are all zero here, so the last values start at the base.
                for (int i = 0; i < SHIFTS_COUNT; i++)
                    _lastValues[i] = _base[i];
            }

            /// <summary>
            /// Needs no reading: every index shows base plus shift.
            /// </summary>
            public MeasurementResult CalculateInitialLiveValues()
            {
                var values = new double[SHIFTS_COUNT];
                for (int i = 0; i < SHIFTS_COUNT; i++)
                    values[i] = _base[i] + _shifts[i];

                return CreateLiveResult(values);
            }

            /// <summary>
            /// None when either unit is more than 45° away from the mode's axis.
            /// </summary>
            public UniTask<VLOption<MeasurementResult>> CalculateLiveResult(
                (TelmeZaDevice Vlm, TelmeZaDevice Vls) devices,
                (MeasureData Vlm, MeasureData Vls) measures,
                (MeasurementVector Vlm, MeasurementVector Vls) vectors,
                LiveAlignmentMode mode)
            {
                double angleM = MeasureAngle(devices.Item1, measures.Item1);
                double angleS = MeasureAngle(devices.Item2, measures.Item2);
                var reading = new LiveReading(
                    angleM,
                    angleS,
                    measures.Item1.Center / 1000.0 - ExpectedReading(vectors.Item1, angleM),
                    measures.Item2.Center / 1000.0 - ExpectedReading(vectors.Item2, angleS));
                // Every reading enters the history, including ones rejected below, so validation
                // can see and report out-of-position readings.
                AddReading(reading);

                double projectionM = Projection(mode, angleM);
                double projectionS = Projection(mode, angleS);
                // Nothing is updated and no reference is taken while either unit is beyond 45°,
                // where dividing by the projection would also magnify the deviation.
                if (Math.Abs(projectionM) < MIN_USABLE_PROJECTION || Math.Abs(projectionS) < MIN_USABLE_PROJECTION)
                    return UniTask.FromResult<VLOption<MeasurementResult>>(new OneOf.Types.None());

                int indexM = ShiftIndex(mode, false);
                int indexS = ShiftIndex(mode, true);
                // Dividing by the projection gives the plane value's change: a deviation of 0.10
                // at cosθ = 0.5 is a change of 0.20 in the vertical plane.
                _lastValues[indexM] = LiveValue(indexM, reading.DeviationM / projectionM);
                _lastValues[indexS] = LiveValue(indexS, reading.DeviationS / projectionS);

                // Only the live plane's indexes use live values; the other plane shows base plus
                // shift, not its last live values.
                var values = new double[SHIFTS_COUNT];
                for (int i = 0; i < SHIFTS_COUNT; i++)
                    values[i] = i == indexM || i == indexS ? _lastValues[i] : _base[i] + _shifts[i];

                return UniTask.FromResult<VLOption<MeasurementResult>>(CreateLiveResult(values));
            }

            /// <summary>
            /// Prepares the move to the given mode: the plane being left keeps its last live
            /// values in its shifts, and both planes take a new reference reading. Returns the
            /// shifts to store.
            /// </summary>
            public double[] Fix(LiveAlignmentMode mode)
            {
                // The plane being left is the opposite of the target mode.
                LiveAlignmentMode leaving = mode == LiveAlignmentMode.Vertical
                    ? LiveAlignmentMode.Horizontal
                    : LiveAlignmentMode.Vertical;

                foreach (int index in new[] { ShiftIndex(leaving, false), ShiftIndex(leaving, true) })
                {
                    // An index without a reference got no live value since the last reset, so its
                    // shift stays; otherwise e.g. base 0.30 and last live 0.45 give shift 0.15.
                    if (_references[index].HasValue)
                        _shifts[index] = _lastValues[index] - _base[index];
                }

                // With no references, the next live reading or validation sets a new reference for
                // every index, so live values restart from base plus shift.
                Array.Clear(_references, 0, _references.Length);
                // A copy, so later changes to _shifts do not reach what the caller stores.
                return (double[])_shifts.Clone();
            }

            public void SetBothShifts(double[] shifts)
            {
                for (int i = 0; i < SHIFTS_COUNT; i++)
                {
                    // A null or short array fills the rest with zero, e.g. two elements set the
                    // vertical shifts and clear the horizontal ones; last values follow the new
                    // shifts.
                    _shifts[i] = shifts != null && i < shifts.Length ? shifts[i] : 0;
                    _lastValues[i] = _base[i] + _shifts[i];
                }

                Array.Clear(_references, 0, _references.Length);
            }

            /// <summary>
            /// Waits for readings taken after the call (up to 30 s) until the last five have both
            /// units within 35° of the mode's axis, within 3° of each other, and steady within
            /// 0.02 mm; their mean becomes the mode's reference. Otherwise the issues of the last
            /// readings are reported.
            /// </summary>
            public async UniTask<LiveAlignmentPositionValidationResult> ValidatePositionChange(
                LiveAlignmentMode mode,
                CancellationToken cancellationToken)
            {
                // Only readings added after this point count, so a position held before the call
                // cannot pass validation by itself.
                long start = _readingsCount;

                for (int waited = 0; waited <= VALIDATION_TIMEOUT_MS; waited += VALIDATION_POLL_MS)
                {
                    // Fewer than five new readings means keep waiting.
                    LiveReading[] window = GetReadingsSince(start).TakeLast(VALIDATION_READINGS).ToArray();
                    if (window.Length == VALIDATION_READINGS && CheckPosition(mode, window) == LiveAlignmentPositionIssue.None)
                    {
                        int indexM = ShiftIndex(mode, false);
                        int indexS = ShiftIndex(mode, true);
                        // The mean change over the window becomes the reference, so live values
                        // continue from base plus shift at this steady position.
                        _references[indexM] = window.Average(reading => reading.DeviationM / Projection(mode, reading.AngleM));
                        _references[indexS] = window.Average(reading => reading.DeviationS / Projection(mode, reading.AngleS));

                        // Shifts are not changed by validation; the copy is returned for storing.
                        return new LiveAlignmentPositionValidationResult((double[])_shifts.Clone(), LiveAlignmentPositionIssue.None);
                    }

                    // A cancelled token ends the wait through the exception UniTask.Delay raises,
                    // so no result is returned.
                    await UniTask.Delay(VALIDATION_POLL_MS, cancellationToken: cancellationToken);
                }

                // After the timeout the issues of whatever new readings exist are reported, even
                // fewer than five; none at all gives NoMeasurements.
                LiveReading[] last = GetReadingsSince(start).TakeLast(VALIDATION_READINGS).ToArray();
                LiveAlignmentPositionIssue issues = last.Length == 0
                    ? LiveAlignmentPositionIssue.NoMeasurements
                    : CheckPosition(mode, last);

                return new LiveAlignmentPositionValidationResult((double[])_shifts.Clone(), issues);
            }

            private static LiveAlignmentPositionIssue CheckPosition(LiveAlignmentMode mode, LiveReading[] readings)
            {
                LiveAlignmentPositionIssue issues = LiveAlignmentPositionIssue.None;
                double minProjection = Math.Cos(POSITION_TOLERANCE_DEGREES * Math.PI / 180);

                foreach (LiveReading reading in readings)
                {
                    // The difference is shifted by π, passed through NormalizeRadians and shifted
                    // back, and its absolute value is compared with 3° in radians.
                    double unitsDifference = Math.Abs(NormalizeRadians(reading.AngleM - reading.AngleS + Math.PI) - Math.PI);
                    if (Math.Abs(Projection(mode, reading.AngleM)) < minProjection
                        || Math.Abs(Projection(mode, reading.AngleS)) < minProjection
                        || unitsDifference > UNITS_ANGLE_TOLERANCE_DEGREES * Math.PI / 180)
                    {
                        issues |= LiveAlignmentPositionIssue.UnitAngleDeviation;
                    }
                }

                // Angle problems are returned alone; stability is judged only when every reading
                // is in position.
                if (issues != LiveAlignmentPositionIssue.None)
                    return issues;

                double[] changesM = readings.Select(reading => reading.DeviationM / Projection(mode, reading.AngleM)).ToArray();
                double[] changesS = readings.Select(reading => reading.DeviationS / Projection(mode, reading.AngleS)).ToArray();
                // Example: M changes of 0.10, 0.11 and 0.13 mm spread 0.03 > 0.02, which flags
                // instability.
                if (changesM.Max() - changesM.Min() > STABILITY_TOLERANCE_MM || changesS.Max() - changesS.Min() > STABILITY_TOLERANCE_MM)
                    issues |= LiveAlignmentPositionIssue.PositionInstability;

                return issues;
            }

            private double LiveValue(int index, double change)
            {
                // The first change after a reset becomes the reference, so that call returns
                // exactly base plus shift.
                _references[index] ??= change;
                return _base[index] + _shifts[index] + change - _references[index].Value;
            }

            /// <summary>
            /// Each value v becomes +v at 12 or 3 and −v at 6 or 9, so (v − (−v)) / 2 gives v back
            /// and the full calculation can be reused.
            /// </summary>
            private MeasurementResult CreateLiveResult(double[] values)
            {
                var projections = new[]
                {
                    new ProjectionOfMeasurement { Position = ClockPositions.Twelve, VlmLaserValue = values[0], VlsLaserValue = values[1] },
                    new ProjectionOfMeasurement { Position = ClockPositions.Three, VlmLaserValue = values[2], VlsLaserValue = values[3] },
                    new ProjectionOfMeasurement { Position = ClockPositions.Six, VlmLaserValue = -values[0], VlsLaserValue = -values[1] },
                    new ProjectionOfMeasurement { Position = ClockPositions.Nine, VlmLaserValue = -values[2], VlsLaserValue = -values[3] }
                };

                return CalculateMeasurementProjections(projections, _equipment, _units);
            }

            private void AddReading(LiveReading reading)
            {
                _readings.Add(reading);
                _readingsCount++;
                if (_readings.Count > MAX_KEPT_READINGS)
                    _readings.RemoveAt(0);
            }

            private IEnumerable<LiveReading> GetReadingsSince(long start)
            {
                // New readings are those added since start, capped by what the history still
                // holds; e.g. 70 added since start with 64 kept gives all 64.
                long newReadings = Math.Min(_readingsCount - start, _readings.Count);
                return _readings.Skip(_readings.Count - (int)newReadings);
            }

            private static double MeasureAngle(TelmeZaDevice device, MeasureData measure)
            {
                (short cos, short sin) = measure.CosSin;
                return ConvertDeviceInclinometerDataToRadians(device, cos, sin);
            }

            /// <summary>
            /// Sine value: amplitude · cos(angle − phase) + shift.
            /// </summary>
            private static double ExpectedReading(MeasurementVector vector, double angle) =>
                vector.Amplitude * Math.Cos(angle - vector.Phase) + vector.Shift;

            private static double Projection(LiveAlignmentMode mode, double angle) =>
                mode == LiveAlignmentMode.Vertical ? Math.Cos(angle) : Math.Sin(angle);

            /// <summary>
            /// Vertical M, vertical S, horizontal M and horizontal S map to 0, 1, 2 and 3.
            /// </summary>
            private static int ShiftIndex(LiveAlignmentMode mode, bool isVls) =>
                (mode == LiveAlignmentMode.Vertical ? 0 : 2) + (isVls ? 1 : 0);
        }
    }
}
