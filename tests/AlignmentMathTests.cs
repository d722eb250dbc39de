using System;
using System.Collections.Generic;
using System.Linq;
using API.UnitCommands;
using Libraries.TelmeZaAlgorithms;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;
using Models;
using Xunit;
using Algorithms = Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms;

namespace Tests
{
    /// <summary>
    /// The result pipeline (ResultsCalculationUtils) fed with unit readings made from a known
    /// offset and angle at known dimensions.
    /// </summary>
    public class AlignmentMathTests
    {
        private static readonly TelmeZaDevice Vlm = new TelmeZaDevice { Type = VlDeviceType.Vlm, AxesShift = 12, OrthogonalAxesCorrection = -7 };
        private static readonly TelmeZaDevice Vls = new TelmeZaDevice { Type = VlDeviceType.Vls, AxesShift = -5, OrthogonalAxesCorrection = 3 };

        // Base: between units, coupling to VLM, spacer; M and S: coupling to first foot, between feet.
        private static EquipmentParameters Machine() => new EquipmentParameters
        {
            Dimensions = (new double[] { 200, 100, 0 }, new double[] { 150, 300 }, new double[] { 150, 300 }),
            Coupling = 100,
            CouplingType = CouplingType.Standard,
            DistanceRecalculationCoefficient = 1,
        };

        /// <summary>Where each unit sees the other shaft's centre line, per plane, for an offset and angle at the coupling.</summary>
        private static (double V, double H) Seen(double atX, (double offset, double angle) v, (double offset, double angle) h) =>
            (v.offset + v.angle * atX, h.offset + h.angle * atX);

        private static BothUnitsMeasurementsSoA Readings((double V, double H) m, (double V, double H) s, double[] angles, double spikeAt = -1)
        {
            var soa = new BothUnitsMeasurementsSoA { EstimatedLength = 64 };
            soa.Allocate();
            foreach (var angle in angles)
            {
                var rad = angle * Math.PI / 180;
                // A unit's reading over a turn: laser(θ) = V·cos θ + H·sin θ + shift (θ from 12 o'clock).
                var laserM = m.V * Math.Cos(rad) + m.H * Math.Sin(rad) + 0.3 + (angle == spikeAt ? 0.5 : 0);
                var laserS = s.V * Math.Cos(rad) + s.H * Math.Sin(rad) - 0.2;
                var rawM = UnitMeasurement.FromDegrees(Vlm, angle, laserM);
                var rawS = UnitMeasurement.FromDegrees(Vls, angle, laserS);
                soa.AddMeasurementStep(rawM.Cos, rawS.Cos, rawM.Sin, rawS.Sin, laserM, laserS, default(MeasureStatus), default(MeasureStatus));
            }
            return soa;
        }

        private static ResultMeasurement Calculate(BothUnitsMeasurementsSoA soa, HashSet<int> excluded = null)
        {
            var parameters = new Algorithms.CalculateMeasurementResultParams
            {
                Measurements = soa, Vlm = Vlm, Vls = Vls, Equipment = Machine(), Units = Units.Mm, ResultPrecisionDigits = 4,
            };
            var info = new MeasurementInfo { Type = MeasurementMethodType.Oclock, PointsCount = soa.Count };
            var result = TestLoop.Run(() => ResultsCalculationUtils.CreateResultPreview(parameters, info, 1f, excluded ?? new HashSet<int>(), 3, 3.0, 4));
            Assert.True(result.TryPick(out var processed, out var failure), failure?.Message);
            return processed.Preview;
        }

        [Fact]
        public void KnownOffsetAndAngleComeBack()
        {
            var v = (offset: 0.12, angle: 0.0005);
            var h = (offset: -0.05, angle: -0.0002);
            var soa = Readings(Seen(100, v, h), Seen(100 - 200, v, h), new double[] { 0, 90, 180, 270 });
            var result = Calculate(soa);
            Assert.Equal(0.12, result.VerticalOffset, 3);
            Assert.Equal(-0.05, result.HorizontalOffset, 3);
            Assert.Equal(0.05, result.VerticalFissure, 3);   // angle × 100 mm coupling
            Assert.Equal(-0.02, result.HorizontalFissure, 3);
        }

        [Fact]
        public void FeetCorrectionsFollowTheLineOfTheResult()
        {
            var result = new MeasurementResult { VerticalOffset = 0.1, VerticalFissure = 0.05, HorizontalOffset = 0, HorizontalFissure = 0 };
            var feet = Algorithms.CalculateAllFeetCorrections(result, Machine());
            Assert.Equal(4, feet.Length);
            // Moving each foot by its correction must leave nothing to correct.
            var back = Algorithms.InvertMeasurementResultFromFeetCorrectionsOriginal(feet, feet, Machine());
            Assert.True(back.TryPick(out var aligned, out _));
            Assert.Equal(0, aligned.VerticalOffset, 6);
            Assert.Equal(0, aligned.VerticalFissure, 6);
            var none = Algorithms.InvertMeasurementResultFromFeetCorrectionsOriginal(feet, new FootCorrections[4], Machine());
            Assert.True(none.TryPick(out var same, out _));
            Assert.Equal(0.1, same.VerticalOffset, 6);
        }

        [Fact]
        public void SoftFootLiftScalesTheBeamByTheLever()
        {
            // The M machine pivots on its back foot (150 + 300 mm from the coupling); its unit sits 100 mm out.
            Assert.Equal(0.02 * 300 / 350, Algorithms.CalculateSoftFootCorrection(0.02, Machine(), MachineType.M), 9);
            // The S unit sits 100 mm on the other side of the coupling, 350 mm from its pivot too.
            Assert.Equal(0.02 * 300 / 350, Algorithms.CalculateSoftFootCorrection(0.02, Machine(), MachineType.S), 9);
        }

        [Fact]
        public void OutlierIsExcludedByRmse()
        {
            var v = (offset: 0.12, angle: 0.0005);
            var h = (offset: -0.05, angle: -0.0002);
            var angles = Enumerable.Range(0, 16).Select(i => i * 22.5).ToArray();
            var soa = Readings(Seen(100, v, h), Seen(-100, v, h), angles, spikeAt: 135);
            var rmse = new RMSEParams { SigmaMultiplier = 3, SigmaPrecisionDigits = 4, MaxIterations = 10, MinPointsForRMSE = 5, SmallSampleMaxPoints = 10 };
            var excluded = ResultsCalculationUtils.CalculateRMSEExclusions(soa, Vlm, Vls, rmse);
            Assert.True(excluded.TryPick(out var exclusions, out var failure), failure?.Message);
            Assert.Equal(new[] { 6 }, exclusions.indexes);
            var result = Calculate(soa, new HashSet<int>(exclusions.indexes));
            Assert.Equal(0.12, result.VerticalOffset, 3);
        }

        /// <summary>The steps a method is given, as its measuring loop adds them (heads at these angles).</summary>
        private static T Measured<T>(params double[] angles) where T : MeasurementMethod, new()
        {
            var method = new T();
            var add = typeof(MeasurementMethod).GetMethod("AddCompletedMeasurementStep", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            foreach (var angle in angles) add.Invoke(method, new object[] { new MeasurementStep((angle, angle), (1, 1)) });
            return method;
        }

        [Fact]
        public void EachMethodCalculatesFromItsMinimumAndEndsAtItsMaximum()
        {
            // Clock: the three positions give the final result.
            Assert.False(Measured<OclockMethod>(270, 0).ShouldCalculateResult());
            Assert.True(Measured<OclockMethod>(270, 0, 90).ShouldCalculateResult());
            Assert.True(Measured<OclockMethod>(270, 0, 90).ShouldCalculateFinalResult);

            // SmartAngle: a preliminary result from 3 points, the final one at 5; a step back takes it back.
            var angle = Measured<SmartAngleMethod>(0, 45, 90);
            Assert.True(angle.ShouldCalculateResult());
            Assert.False(angle.ShouldCalculateFinalResult);
            Assert.False(Measured<SmartAngleMethod>(0, 45).ShouldCalculateResult());
            var full = Measured<SmartAngleMethod>(0, 45, 90, 135, 180, 225);
            Assert.Equal(5, full.CompletedMeasurementSteps.Count);
            Assert.True(full.ShouldCalculateFinalResult);
            full.StepBack();
            Assert.False(full.ShouldCalculateFinalResult);

            // SmartSector: from 4 sectors, final at 8.
            Assert.False(Measured<SmartSectorMethod>(0, 45, 90).ShouldCalculateResult());
            Assert.True(Measured<SmartSectorMethod>(0, 45, 90, 135).ShouldCalculateResult());
            Assert.True(Measured<SmartSectorMethod>(0, 45, 90, 135, 180, 225, 270, 315).ShouldCalculateFinalResult);

            // SmartPoints: 5 points are not enough unless they span 40°.
            Assert.False(Measured<SmartPointsMethod>(0, 5, 10, 15, 20).ShouldCalculateResult());
            Assert.True(Measured<SmartPointsMethod>(0, 10, 20, 30, 45).ShouldCalculateResult());
        }
    }
}
