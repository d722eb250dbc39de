/*
 * Builds synthetic geometry measurement sets (plane grids, single lines and flange circles) and
 * loads them into the scene's singleton models, so the geometry screens can run without manual
 * input. Each public entry point fills a float?[,] indexed [row, column], or [circle, point] for
 * flanges. Each value is a base function evaluated at cumulative positions or circle coordinates,
 * plus a residual. Some cells may then be nulled as unmeasured, and the result goes to
 * ApplyFakeDataAsync. That method sets the type and layout on SetupModel, refreshes FlatnessView,
 * loads MeasurementModel and can trigger a ResultModel recalculation. Custom requests use a seeded
 * System.Random, so an identical FakeDataRequest reproduces identical values.
 */
using APP.Geometry.Models;
using APP.Geometry.Screens;
using APP.Geometry.Screens.Dimensions;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace APP.Geometry {
    public static class GeometryDevFakeData {
        /// <summary>
        /// Parameters for CreateCustomFakeDataAsync. Values are not trusted as given: lengths and
        /// counts are clamped to SetupModel limits, spacings and diameters are floored at 1, and
        /// amplitude is floored at 0 before use. Plane fields and flange fields are read only by
        /// their own generator.
        /// </summary>
        public sealed class FakeDataRequest {
            /// <summary>
            /// Flange routes to the circle generator; every other value produces line or plane data
            /// that is loaded with type Plane.
            /// </summary>
            public SetupModel.MeasurementType MeasurementType;
            /// <summary>
            /// Clamped to SetupModel.MIN_LENGTH..MAX_LENGTH. A clamped vertical length equal to
            /// MIN_LENGTH switches generation from a plane grid to a single line.
            /// </summary>
            public int HorizontalLength = 5;
            public int VerticalLength = 5;
            /// <summary>
            /// Only for flange requests. Points per circle are clamped to the flange point limits,
            /// and the circle count is clamped to the general length limits.
            /// </summary>
            public int PointsPerCircle = 30;
            public int CircleCount = 4;
            /// <summary>
            /// Floored at 1 and repeated as every gap between neighbouring columns or rows, via
            /// CreateUniformDimensions.
            /// </summary>
            public float HorizontalSpacing = 100f;
            public float VerticalSpacing = 100f;
            /// <summary>
            /// Circle i gets diameter DiameterStart + DiameterStep * i. With the defaults and four
            /// circles this yields 240, 340, 440 and 540, the same diameters as the fixed flange
            /// set.
            /// </summary>
            public float DiameterStart = 240f;
            public float DiameterStep = 100f;
            /// <summary>
            /// BaseValue is the constant term of the base plane, line or flange surface. Amplitude
            /// scales every residual profile, so an amplitude of 0 leaves only the base function.
            /// </summary>
            public float BaseValue = 6f;
            public float Amplitude = 1f;
            /// <summary>
            /// PlanePreset is read only for plane and line data, FlangePreset only for flange data.
            /// </summary>
            public PlaneProfile PlanePreset;
            public FlangeProfile FlangePreset;
            /// <summary>
            /// A percentage. It is divided by 100 and then clamped to 0..1 inside
            /// ApplyUnmeasuredPoints, so values outside 0..100 saturate.
            /// </summary>
            public float UnmeasuredPointsPercent;
            /// <summary>
            /// Seeds the residual generator. The unmeasured-point shuffle uses this seed plus 701
            /// for planes or plus 1701 for flanges, so the choice of removed points does not depend
            /// on how many draws the residuals consumed.
            /// </summary>
            public int RandomSeed = 12345;
            /// <summary>
            /// When false, the data and layout are loaded but ResultModel is not recalculated.
            /// </summary>
            public bool CalculateResultImmediately = true;
        }

        /// <summary>
        /// Residual shapes for custom planes and lines. Random is a sine pattern plus noise.
        /// SupportLower gives anchor points zero residual and all others a positive one, so the
        /// anchors sit lowest relative to the base. SupportUpper is the mirror image, and Coplanar
        /// puts every point exactly on the base function.
        /// </summary>
        public enum PlaneProfile {
            Random,
            SupportLower,
            SupportUpper,
            Coplanar
        }

        /// <summary>
        /// Reference uses a fixed analytic pattern scaled by amplitude and consumes no random
        /// values. Randomized mixes three harmonics with seeded noise.
        /// </summary>
        public enum FlangeProfile {
            Reference,
            Randomized
        }

        /// <summary>
        /// Fixed 5x5 plane set. The heights depend only on grid indices, not on the dimension
        /// arrays, and the cell (0,0) is pushed far above its neighbours by its 5.35 residual.
        /// </summary>
        public static async UniTask CreateFakeDataAsync(ScreenManager screenManager, bool calculateResultImmediately = true) {
            // Four spacing values for five columns; the layout receives them even though the
            // heights below ignore them.
            float[] horizontalDimensions = {
                420f,
                380f,
                360f,
                400f
            };
            float[] verticalDimensions = {
                315f,
                305f,
                290f,
                325f
            };
            // Indexed [y, x], matching the measurement array.
            float[,] residuals = new float[5, 5] {
                { 5.35f, 0.08f, 0.22f, -0.04f, 0.31f },
                { -0.18f, 0.12f, -0.05f, 0.24f, 0.02f },
                { 0.28f, -0.26f, 0f, 0.33f, -0.21f },
                { -0.09f, 0.19f, -0.14f, 0.11f, 0.27f },
                { 0.14f, -0.18f, 0.25f, -0.07f, 0.39f }
            };
            float?[,] measurements = new float?[5, 5];

            for (int y = 0; y < 5; y++) {
                for (int x = 0; x < 5; x++) {
                    // Tilted base plane plus residual. For example, y = 0 and x = 0 give 8.6 + 0 +
                    // 4 * 0.33 + 5.35 = 15.27, while y = 4 and x = 0 give 8.6 + 0 + 0 + 0.14 =
                    // 8.74.
                    measurements[y, x] = 8.6f + x * 0.52f + (4 - y) * 0.33f + residuals[y, x];
                }
            }

            await ApplyFakeDataAsync(
                screenManager,
                "Geometry fake data generated for 5x5 grid.",
                horizontalLength: 5,
                verticalLength: 5,
                horizontalDimensions,
                verticalDimensions,
                measurements,
                measurementType: SetupModel.MeasurementType.Plane,
                calculateResultImmediately: calculateResultImmediately);
        }

        /// <summary>
        /// A null request only logs a warning and returns, so nothing in the scene changes.
        /// </summary>
        public static async UniTask CreateCustomFakeDataAsync(ScreenManager screenManager, FakeDataRequest request) {
            if (request == null) {
                Debug.LogWarning("Geometry fake data request is null.");
                return;
            }

            if (request.MeasurementType == SetupModel.MeasurementType.Flange) {
                await CreateCustomFlangeFakeDataAsync(screenManager, request);
                return;
            }

            await CreateCustomPlaneFakeDataAsync(screenManager, request);
        }

        /// <summary>
        /// Same fixed flange set with every point measured.
        /// </summary>
        public static async UniTask CreateFlangeFakeDataAsync(ScreenManager screenManager, bool calculateResultImmediately = true) {
            await CreateFlangeFakeDataAsync(screenManager, unmeasuredPointsRatio: 0f, calculateResultImmediately);
        }

        /// <summary>
        /// A ratio of 0.3 on 30 points per circle removes 9 points from each of the 4 circles, 36
        /// in total.
        /// </summary>
        public static async UniTask CreateFlangeFakeDataWithUnmeasuredPointsAsync(ScreenManager screenManager, bool calculateResultImmediately = true) {
            await CreateFlangeFakeDataAsync(screenManager, unmeasuredPointsRatio: 0.3f, calculateResultImmediately);
        }

        /// <summary>
        /// Fixed flange with four circles of 30 points. Its residual lambda computes the same
        /// expression as GetReferenceFlangeResidual with a multiplier of 2.2, but it is written out
        /// separately, so editing one does not change the other.
        /// </summary>
        private static async UniTask CreateFlangeFakeDataAsync(ScreenManager screenManager, float unmeasuredPointsRatio, bool calculateResultImmediately) {
            float[] measurementCircleDiameters = {
                240f,
                340f,
                440f,
                540f
            };

            float?[,] measurements = CreateFlangeMeasurements(
                pointsPerCircle: 30,
                measurementCircleDiameters,
                baseSurface: (x, y) => 6.2f + x * 0.0014f - y * 0.0011f,
                residual: (pointIndex, circleIndex) => {
                    // Angle in radians. With 30 points the step is 12 degrees, matching the
                    // coordinates CreateFlangeMeasurements uses.
                    float angle = pointIndex / 30f * Mathf.PI * 2f;
                    // Maps circle indices 0..3 to 0, 1/3, 2/3 and 1.
                    float diameter01 = circleIndex / (measurementCircleDiameters.Length - 1f);
                    // A parabola in the radial position with its minimum at 0.42. It gives about
                    // -0.012 on the inner circle and about 0.140 on the outer one.
                    float radialBowl = (diameter01 - 0.42f) * (diameter01 - 0.42f) * 0.95f - 0.18f;
                    float waviness = Mathf.Sin(angle - 0.35f) * (0.18f + diameter01 * 0.22f);
                    float harmonic = Mathf.Cos(angle * 2f + 0.55f) * 0.42f;
                    float localRipple = Mathf.Sin(angle * 3f - circleIndex * 0.3f) * 0.17f;
                    // A Gaussian dip centred at 215 degrees. DeltaAngle takes the shortest signed
                    // difference, so the distance wraps around 0/360. A distance of 0.4 rad falls
                    // to exp(-1), and the dip grows from 0.22 to 0.80 toward the outer circle.
                    float outerBump = Mathf.Exp(-Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 215f) * Mathf.Deg2Rad * Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 215f) * Mathf.Deg2Rad / 0.16f) *
                        (0.22f + diameter01 * 0.58f) * -1f;
                    // A narrower positive bump at 38 degrees, reaching exp(-1) at 0.3 rad, and
                    // strongest on the inner circle.
                    float innerDip = Mathf.Exp(-Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 38f) * Mathf.Deg2Rad * Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 38f) * Mathf.Deg2Rad / 0.09f) *
                        (0.16f + (1f - diameter01) * 0.2f);
                    // A small deterministic jitter. (p*17 + c*11) % 9 lies in 0..8, so the offset
                    // is -0.072..0.072; for example, p = 1 and c = 0 give 17 % 9 = 8, which yields
                    // 0.072.
                    float offset = ((pointIndex * 17 + circleIndex * 11) % 9 - 4) * 0.018f;
                    return (radialBowl + waviness + harmonic + localRipple + outerBump + innerDip + offset) * 2.2f;
                });
            // Removal happens after all values are generated, so the remaining points keep the
            // same heights as in the fully measured set.
            int unmeasuredPointsCount = ApplyUnmeasuredFlangePoints(measurements, unmeasuredPointsRatio);

            string logMessage = unmeasuredPointsCount > 0
                ? $"Flange fake data generated for 4 circles x 30 points with {unmeasuredPointsCount} unmeasured points."
                : "Flange fake data generated for 4 circles x 30 points.";

            // Flanges have no spacing dimensions. The layout's horizontal size is the number of
            // points per circle, and the vertical size is the number of circles.
            await ApplyFakeDataAsync(
                screenManager,
                logMessage,
                horizontalLength: 30,
                verticalLength: measurementCircleDiameters.Length,
                horizontalDimensions: System.Array.Empty<float>(),
                verticalDimensions: System.Array.Empty<float>(),
                measurements,
                measurementType: SetupModel.MeasurementType.Flange,
                measurementCircleDiameters: measurementCircleDiameters,
                calculateResultImmediately: calculateResultImmediately);
        }

        /// <summary>
        /// Six points with five gaps. Residuals are zero at points 0 and 3 and positive elsewhere,
        /// so those two points are the lowest relative to the rising base line.
        /// </summary>
        public static async UniTask CreateSupportLineLowerDataAsync(ScreenManager screenManager, bool calculateResultImmediately = true) {
            float[] horizontalDimensions = { 100f, 110f, 90f, 120f, 95f };
            float[] verticalDimensions = System.Array.Empty<float>();
            // Indexed by point; this array must hold at least horizontalLength entries.
            float[] residuals = { 0f, 1.2f, 0.8f, 0f, 1.6f, 0.9f };
            float?[,] measurements = CreateLineMeasurements(
                horizontalLength: 6,
                horizontalDimensions,
                baseLine: x => 3f + x * 0.01f,
                residuals);

            await ApplyFakeDataAsync(
                screenManager,
                "Support line lower fake data generated. Expected lower base: points 0 and 3.",
                horizontalLength: 6,
                verticalLength: 1,
                horizontalDimensions,
                verticalDimensions,
                measurements,
                measurementType: SetupModel.MeasurementType.Plane,
                calculateResultImmediately: calculateResultImmediately);
        }

        /// <summary>
        /// Mirror of the lower case: the residuals are zero at points 0 and 3 and negative
        /// elsewhere, on a slightly falling base line.
        /// </summary>
        public static async UniTask CreateSupportLineUpperDataAsync(ScreenManager screenManager, bool calculateResultImmediately = true) {
            float[] horizontalDimensions = { 100f, 110f, 90f, 120f, 95f };
            float[] verticalDimensions = System.Array.Empty<float>();
            float[] residuals = { 0f, -0.8f, -1.4f, 0f, -0.6f, -1.1f };
            float?[,] measurements = CreateLineMeasurements(
                horizontalLength: 6,
                horizontalDimensions,
                baseLine: x => 11f - x * 0.006f,
                residuals);

            await ApplyFakeDataAsync(
                screenManager,
                "Support line upper fake data generated. Expected upper base: points 0 and 3.",
                horizontalLength: 6,
                verticalLength: 1,
                horizontalDimensions,
                verticalDimensions,
                measurements,
                measurementType: SetupModel.MeasurementType.Plane,
                calculateResultImmediately: calculateResultImmediately);
        }

        /// <summary>
        /// A 5x4 grid. The residuals are zero at columns 0 and 4 of row 0 and at column 0 of row 3,
        /// and positive elsewhere.
        /// </summary>
        public static async UniTask CreateSupportPlaneLowerDataAsync(ScreenManager screenManager, bool calculateResultImmediately = true) {
            float[] horizontalDimensions = { 120f, 130f, 110f, 100f };
            float[] verticalDimensions = { 90f, 100f, 95f };
            // Rows are y and columns are x, so this is 4 rows by 5 columns.
            float[,] residuals = {
                { 0f, 0.7f, 1.1f, 0.5f, 0f },
                { 1.2f, 0.8f, 1.4f, 0.9f, 1.5f },
                { 0.6f, 1.3f, 0.75f, 1.1f, 0.95f },
                { 0f, 0.9f, 1.6f, 0.85f, 1.25f }
            };
            float?[,] measurements = CreatePlaneMeasurements(
                horizontalLength: 5,
                verticalLength: 4,
                horizontalDimensions,
                verticalDimensions,
                basePlane: (x, y) => 5f + x * 0.01f - y * 0.015f,
                residuals);

            await ApplyFakeDataAsync(
                screenManager,
                "Support plane lower fake data generated. Expected lower base: (0,0), (4,0), (0,3).",
                horizontalLength: 5,
                verticalLength: 4,
                horizontalDimensions,
                verticalDimensions,
                measurements,
                measurementType: SetupModel.MeasurementType.Plane,
                calculateResultImmediately: calculateResultImmediately);
        }

        /// <summary>
        /// Same layout as the lower plane with the residual signs negated, so the three zero cells
        /// become the highest relative to the base.
        /// </summary>
        public static async UniTask CreateSupportPlaneUpperDataAsync(ScreenManager screenManager, bool calculateResultImmediately = true) {
            float[] horizontalDimensions = { 120f, 130f, 110f, 100f };
            float[] verticalDimensions = { 90f, 100f, 95f };
            float[,] residuals = {
                { 0f, -0.7f, -1.1f, -0.5f, 0f },
                { -1.2f, -0.8f, -1.4f, -0.9f, -1.5f },
                { -0.6f, -1.3f, -0.75f, -1.1f, -0.95f },
                { 0f, -0.9f, -1.6f, -0.85f, -1.25f }
            };
            float?[,] measurements = CreatePlaneMeasurements(
                horizontalLength: 5,
                verticalLength: 4,
                horizontalDimensions,
                verticalDimensions,
                basePlane: (x, y) => 12f - x * 0.008f + y * 0.012f,
                residuals);

            await ApplyFakeDataAsync(
                screenManager,
                "Support plane upper fake data generated. Expected upper base: (0,0), (4,0), (0,3).",
                horizontalLength: 5,
                verticalLength: 4,
                horizontalDimensions,
                verticalDimensions,
                measurements,
                measurementType: SetupModel.MeasurementType.Plane,
                calculateResultImmediately: calculateResultImmediately);
        }

        /// <summary>
        /// With null residuals the adapter overload adds 0, so all 16 points lie on the base plane
        /// up to float rounding.
        /// </summary>
        public static async UniTask CreateSupportPlaneCoplanarDataAsync(ScreenManager screenManager, bool calculateResultImmediately = true) {
            float[] horizontalDimensions = { 100f, 100f, 100f };
            float[] verticalDimensions = { 100f, 100f, 100f };
            float?[,] measurements = CreatePlaneMeasurements(
                horizontalLength: 4,
                verticalLength: 4,
                horizontalDimensions,
                verticalDimensions,
                basePlane: (x, y) => 2f + x * 0.01f + y * 0.02f,
                residuals: null);

            await ApplyFakeDataAsync(
                screenManager,
                "Support plane coplanar fake data generated. Every non-collinear triple is an equivalent support base.",
                horizontalLength: 4,
                verticalLength: 4,
                horizontalDimensions,
                verticalDimensions,
                measurements,
                measurementType: SetupModel.MeasurementType.Plane,
                calculateResultImmediately: calculateResultImmediately);
        }

        /// <summary>
        /// A 12x10 grid with uniform 80 and 75 spacings. This is 11 and 9 gaps, so the positions
        /// reach 880 and 675.
        /// </summary>
        public static async UniTask CreateSupportPlaneLargeLowerDataAsync(ScreenManager screenManager, bool calculateResultImmediately = true) {
            float[] horizontalDimensions = CreateUniformDimensions(11, 80f);
            float[] verticalDimensions = CreateUniformDimensions(9, 75f);
            float?[,] measurements = CreatePlaneMeasurements(
                horizontalLength: 12,
                verticalLength: 10,
                horizontalDimensions,
                verticalDimensions,
                basePlane: (x, y) => 4f + x * 0.004f - y * 0.003f,
                residual: (xIndex, yIndex) =>
                    xIndex == 0 && yIndex == 0 || xIndex == 11 && yIndex == 0 || xIndex == 0 && yIndex == 9
                        ? 0f
                        : 0.25f + (xIndex * 7 + yIndex * 11) % 13 * 0.04f);

            await ApplyFakeDataAsync(
                screenManager,
                "Large support plane lower fake data generated for 120 points.",
                horizontalLength: 12,
                verticalLength: 10,
                horizontalDimensions,
                verticalDimensions,
                measurements,
                measurementType: SetupModel.MeasurementType.Plane,
                calculateResultImmediately: calculateResultImmediately);
        }

        /// <summary>
        /// Shared loader for every generator. It returns after a warning without touching any model
        /// when a required singleton or the screen manager is missing; otherwise it applies the
        /// data in a fixed sequence.
        /// </summary>
        private static async UniTask ApplyFakeDataAsync(
            ScreenManager screenManager,
            string logMessage,
            int horizontalLength,
            int verticalLength,
            System.Collections.Generic.IReadOnlyList<float> horizontalDimensions,
            System.Collections.Generic.IReadOnlyList<float> verticalDimensions,
            float?[,] measurements,
            SetupModel.MeasurementType measurementType = SetupModel.MeasurementType.Plane,
            System.Collections.Generic.IReadOnlyList<float> measurementCircleDiameters = null,
            bool calculateResultImmediately = true) {
            if (SetupModel.Instance == null || MeasurementModel.Instance == null
                || ResultModel.Instance == null || FlatnessView.Instance == null || screenManager == null) {
                Debug.LogWarning("Geometry scene is not initialized yet.");
                return;
            }

            // The null-conditional call skips this when no DimensionsScreen instance exists.
            DimensionsScreen.Instance?.ActivateField(null);

            // Steps run in this sequence: type, layout, view refresh, measurements, current point,
            // selection mode, then the optional recalculation. New steps should keep this ordering
            // relative to the existing ones.
            SetupModel.Instance.Type = measurementType;
            // Only flange layouts receive circle diameters; the plane overload gets the dimension
            // arrays alone.
            if (measurementType == SetupModel.MeasurementType.Flange) {
                SetupModel.Instance.ApplyLayout(
                    horizontalLength,
                    verticalLength,
                    horizontalDimensions,
                    verticalDimensions,
                    measurementCircleDiameters);
            } else {
                SetupModel.Instance.ApplyLayout(
                    horizontalLength,
                    verticalLength,
                    horizontalDimensions,
                    verticalDimensions);
            }

            FlatnessView.Instance.RefreshLayout();

            MeasurementModel.Instance.ApplyMeasurements(
                measurements,
                horizontalLength,
                verticalLength);

            // With at least two columns the current point moves to (1,0) and then back to (0,0).
            // With one column, Math.Min yields 0, so both calls target (0,0).
            MeasurementModel.Instance.SetCurrentPoint((Mathf.Min(1, horizontalLength - 1), 0));
            MeasurementModel.Instance.SetCurrentPoint((0, 0));
            ResultModel.Instance.SetBasePointSelectionMode(false);

            // The log line is written either way, after the awaited recalculation when one is
            // requested.
            if (calculateResultImmediately) {
                await ResultModel.Instance.RecalculateWithAutoBaseAsync();
            }
            Debug.Log(logMessage);
        }

        /// <summary>
        /// Produces a single-row array. Each point is the base line evaluated at that point's
        /// cumulative position plus the residual with the same index.
        /// </summary>
        private static float?[,] CreateLineMeasurements(int horizontalLength, float[] horizontalDimensions, System.Func<float, float> baseLine, System.Collections.Generic.IReadOnlyList<float> residuals) {
            float[] horizontalCumSum = Libraries.MathUtils.CumSum(horizontalDimensions, horizontalLength);
            float?[,] measurements = new float?[1, horizontalLength];

            for (int x = 0; x < horizontalLength; x++) {
                measurements[0, x] = baseLine(horizontalCumSum[x]) + residuals[x];
            }

            return measurements;
        }

        /// <summary>
        /// Same as the list overload, but the residual comes from a callback. Callers that share a
        /// random generator depend on it being invoked in index order.
        /// </summary>
        private static float?[,] CreateLineMeasurements(int horizontalLength, float[] horizontalDimensions, System.Func<float, float> baseLine, System.Func<int, float> residual) {
            float[] horizontalCumSum = Libraries.MathUtils.CumSum(horizontalDimensions, horizontalLength);
            float?[,] measurements = new float?[1, horizontalLength];

            for (int x = 0; x < horizontalLength; x++) {
                measurements[0, x] = baseLine(horizontalCumSum[x]) + residual(x);
            }

            return measurements;
        }

        /// <summary>
        /// Adapts a residual table to the callback overload. A null table yields 0 everywhere, and
        /// a non-null one is read as residuals[y, x], so it needs at least verticalLength rows and
        /// horizontalLength columns.
        /// </summary>
        private static float?[,] CreatePlaneMeasurements(
            int horizontalLength,
            int verticalLength,
            float[] horizontalDimensions,
            float[] verticalDimensions,
            System.Func<float, float, float> basePlane,
            float[,] residuals) {
            return CreatePlaneMeasurements(
                horizontalLength,
                verticalLength,
                horizontalDimensions,
                verticalDimensions,
                basePlane,
                residual: (x, y) => residuals == null ? 0f : residuals[y, x]);
        }

        /// <summary>
        /// Fills the grid row by row, y outer and x inner. The base plane receives cumulative
        /// positions, while the residual receives integer indices.
        /// </summary>
        private static float?[,] CreatePlaneMeasurements(
            int horizontalLength,
            int verticalLength,
            float[] horizontalDimensions,
            float[] verticalDimensions,
            System.Func<float, float, float> basePlane,
            System.Func<int, int, float> residual) {
            float[] horizontalCumSum = Libraries.MathUtils.CumSum(horizontalDimensions, horizontalLength);
            float[] verticalCumSum = Libraries.MathUtils.CumSum(verticalDimensions, verticalLength);
            float?[,] measurements = new float?[verticalLength, horizontalLength];

            for (int y = 0; y < verticalLength; y++) {
                for (int x = 0; x < horizontalLength; x++) {
                    measurements[y, x] = basePlane(horizontalCumSum[x], verticalCumSum[y]) + residual(x, y);
                }
            }

            return measurements;
        }

        /// <summary>
        /// Points are spread evenly around each circle starting at angle 0. A null diameter list
        /// gives zero circles, and negative diameters are treated as radius 0.
        /// </summary>
        private static float?[,] CreateFlangeMeasurements(
            int pointsPerCircle,
            System.Collections.Generic.IReadOnlyList<float> measurementCircleDiameters,
            System.Func<float, float, float> baseSurface,
            System.Func<int, int, float> residual) {
            int circleCount = measurementCircleDiameters?.Count ?? 0;
            float?[,] measurements = new float?[circleCount, pointsPerCircle];
            // For example, 30 points give a 12-degree step.
            float angleStepDegrees = 360f / pointsPerCircle;

            for (int circleIndex = 0; circleIndex < circleCount; circleIndex++) {
                float radius = Mathf.Max(0f, measurementCircleDiameters[circleIndex]) * 0.5f;

                for (int pointIndex = 0; pointIndex < pointsPerCircle; pointIndex++) {
                    float angle = pointIndex * angleStepDegrees * Mathf.Deg2Rad;
                    float x = Mathf.Cos(angle) * radius;
                    float y = Mathf.Sin(angle) * radius;

                    // The residual callback takes (pointIndex, circleIndex), which is the reverse
                    // of the array's [circle, point] order.
                    measurements[circleIndex, pointIndex] = baseSurface(x, y) + residual(pointIndex, circleIndex);
                }
            }

            return measurements;
        }

        /// <summary>
        /// Builds a custom plane or line with a uniform grid. One seeded generator is shared by all
        /// residual calls, so each cell's value depends on the row-major visiting order and on how
        /// many draws earlier cells used.
        /// </summary>
        private static async UniTask CreateCustomPlaneFakeDataAsync(ScreenManager screenManager, FakeDataRequest request) {
            int horizontalLength = Mathf.Clamp(request.HorizontalLength, SetupModel.MIN_LENGTH, SetupModel.MAX_LENGTH);
            int verticalLength = Mathf.Clamp(request.VerticalLength, SetupModel.MIN_LENGTH, SetupModel.MAX_LENGTH);
            float horizontalSpacing = Mathf.Max(1f, request.HorizontalSpacing);
            float verticalSpacing = Mathf.Max(1f, request.VerticalSpacing);
            float amplitude = Mathf.Max(0f, request.Amplitude);
            // n points need n - 1 gaps. Mathf.Max guards the count against going negative.
            float[] horizontalDimensions = CreateUniformDimensions(Mathf.Max(0, horizontalLength - 1), horizontalSpacing);
            float[] verticalDimensions = CreateUniformDimensions(Mathf.Max(0, verticalLength - 1), verticalSpacing);
            System.Random random = new(request.RandomSeed);

            // A clamped vertical length equal to MIN_LENGTH produces a one-row line; anything
            // longer produces a full grid with a different base slope.
            float?[,] measurements = verticalLength == SetupModel.MIN_LENGTH
                ? CreateLineMeasurements(
                    horizontalLength,
                    horizontalDimensions,
                    baseLine: x => request.BaseValue + x * 0.0045f,
                    residual: xIndex => GetLineResidual(request.PlanePreset, xIndex, horizontalLength, amplitude, random))
                : CreatePlaneMeasurements(
                    horizontalLength,
                    verticalLength,
                    horizontalDimensions,
                    verticalDimensions,
                    basePlane: (x, y) => request.BaseValue + x * 0.0018f - y * 0.0014f,
                    residual: (xIndex, yIndex) => GetPlaneResidual(request.PlanePreset, xIndex, yIndex, horizontalLength, verticalLength, amplitude, random));

            // At least 2 points stay measured on a line and 3 on a plane. The points to remove are
            // drawn at random, so anchor points can be among them.
            int minimumMeasuredPoints = verticalLength == SetupModel.MIN_LENGTH ? 2 : 3;
            int unmeasuredPointsCount = ApplyUnmeasuredPoints(measurements, request.UnmeasuredPointsPercent / 100f, minimumMeasuredPoints, request.RandomSeed + 701);
            string measurementKind = verticalLength == SetupModel.MIN_LENGTH ? "line" : "plane";
            string profileName = GetPlaneProfileName(request.PlanePreset, verticalLength == SetupModel.MIN_LENGTH);
            string logMessage = $"Geometry {measurementKind} fake data generated ({horizontalLength}x{verticalLength}, {profileName}, {unmeasuredPointsCount} unmeasured points).";

            await ApplyFakeDataAsync(
                screenManager,
                logMessage,
                horizontalLength,
                verticalLength,
                horizontalDimensions,
                verticalDimensions,
                measurements,
                measurementType: SetupModel.MeasurementType.Plane,
                calculateResultImmediately: request.CalculateResultImmediately);
        }

        /// <summary>
        /// Builds a custom flange from clamped counts, diameters increasing by a constant step, and
        /// the chosen residual profile.
        /// </summary>
        private static async UniTask CreateCustomFlangeFakeDataAsync(ScreenManager screenManager, FakeDataRequest request) {
            int pointsPerCircle = Mathf.Clamp(request.PointsPerCircle, SetupModel.MIN_FLANGE_POINTS_PER_CIRCLE, SetupModel.MAX_FLANGE_POINTS_PER_CIRCLE);
            int circleCount = Mathf.Clamp(request.CircleCount, SetupModel.MIN_LENGTH, SetupModel.MAX_LENGTH);
            float diameterStart = Mathf.Max(1f, request.DiameterStart);
            float diameterStep = Mathf.Max(1f, request.DiameterStep);
            float amplitude = Mathf.Max(0f, request.Amplitude);
            float[] measurementCircleDiameters = new float[circleCount];

            for (int circleIndex = 0; circleIndex < circleCount; circleIndex++) {
                measurementCircleDiameters[circleIndex] = diameterStart + diameterStep * circleIndex;
            }

            System.Random random = new(request.RandomSeed);
            // The Reference profile never touches the generator. Randomized draws one value per
            // point, in circle-by-circle order, whenever the noise amplitude is positive.
            float?[,] measurements = CreateFlangeMeasurements(
                pointsPerCircle,
                measurementCircleDiameters,
                baseSurface: (x, y) => request.BaseValue + x * 0.0014f - y * 0.0011f,
                residual: (pointIndex, circleIndex) => request.FlangePreset == FlangeProfile.Reference
                    ? GetReferenceFlangeResidual(pointIndex, circleIndex, pointsPerCircle, measurementCircleDiameters, amplitude)
                    : GetRandomizedFlangeResidual(pointIndex, circleIndex, pointsPerCircle, measurementCircleDiameters, amplitude, random));

            // At least 3 flange points stay measured. Unlike the fixed flange helper, the points
            // are chosen by a seeded random shuffle rather than spaced evenly per circle.
            int unmeasuredPointsCount = ApplyUnmeasuredPoints(measurements, request.UnmeasuredPointsPercent / 100f, 3, request.RandomSeed + 1701);
            string profileName = request.FlangePreset == FlangeProfile.Reference ? "reference" : "randomized";
            string logMessage = $"Flange fake data generated ({circleCount} circles x {pointsPerCircle} points, {profileName}, {unmeasuredPointsCount} unmeasured points).";

            await ApplyFakeDataAsync(
                screenManager,
                logMessage,
                horizontalLength: pointsPerCircle,
                verticalLength: circleCount,
                horizontalDimensions: System.Array.Empty<float>(),
                verticalDimensions: System.Array.Empty<float>(),
                measurements,
                measurementType: SetupModel.MeasurementType.Flange,
                measurementCircleDiameters: measurementCircleDiameters,
                calculateResultImmediately: request.CalculateResultImmediately);
        }

        /// <summary>
        /// The anchors are the first and last points. The support profiles give anchors exactly 0
        /// and draw random values only for the other points.
        /// </summary>
        private static float GetLineResidual(PlaneProfile profile, int xIndex, int horizontalLength, float amplitude, System.Random random) {
            bool anchor = IsLineAnchorPoint(xIndex, horizontalLength);

            return profile switch {
                PlaneProfile.Random => GetSmoothedRandomValue(random, amplitude, xIndex),
                PlaneProfile.SupportLower => anchor ? 0f : GetPositiveRandomValue(random, amplitude),
                PlaneProfile.SupportUpper => anchor ? 0f : -GetPositiveRandomValue(random, amplitude),
                PlaneProfile.Coplanar => 0f,
                _ => 0f
            };
        }

        /// <summary>
        /// The Random profile flattens the cell to x + y * horizontalLength for its sine phase. The
        /// anchors are the corners (0,0), (last,0) and (0,last row).
        /// </summary>
        private static float GetPlaneResidual(PlaneProfile profile, int xIndex, int yIndex, int horizontalLength, int verticalLength, float amplitude, System.Random random) {
            bool anchor = IsPlaneAnchorPoint(xIndex, yIndex, horizontalLength, verticalLength);

            return profile switch {
                PlaneProfile.Random => GetSmoothedRandomValue(random, amplitude, xIndex + yIndex * horizontalLength),
                PlaneProfile.SupportLower => anchor ? 0f : GetPositiveRandomValue(random, amplitude),
                PlaneProfile.SupportUpper => anchor ? 0f : -GetPositiveRandomValue(random, amplitude),
                PlaneProfile.Coplanar => 0f,
                _ => 0f
            };
        }

        /// <summary>
        /// The reference pattern scaled by amplitudeMultiplier. For example, point 0 of circle 0
        /// with 30 points gives roughly -0.012 - 0.062 + 0.358 + 0 + 0 + 0.003 - 0.072 ≈ 0.215 per
        /// unit of multiplier.
        /// </summary>
        private static float GetReferenceFlangeResidual(
            int pointIndex,
            int circleIndex,
            int pointsPerCircle,
            System.Collections.Generic.IReadOnlyList<float> measurementCircleDiameters,
            float amplitudeMultiplier) {
            float angle = pointIndex / (float)pointsPerCircle * Mathf.PI * 2f;
            // A single circle maps to 0, which avoids dividing by zero.
            float diameter01 = measurementCircleDiameters.Count <= 1
                ? 0f
                : circleIndex / (measurementCircleDiameters.Count - 1f);
            float radialBowl = (diameter01 - 0.42f) * (diameter01 - 0.42f) * 0.95f - 0.18f;
            float waviness = Mathf.Sin(angle - 0.35f) * (0.18f + diameter01 * 0.22f);
            float harmonic = Mathf.Cos(angle * 2f + 0.55f) * 0.42f;
            float localRipple = Mathf.Sin(angle * 3f - circleIndex * 0.3f) * 0.17f;
            float outerBump = -Mathf.Exp(-Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 215f) * Mathf.Deg2Rad * Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 215f) * Mathf.Deg2Rad / 0.16f) *
                (0.22f + diameter01 * 0.58f);
            float innerDip = Mathf.Exp(-Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 38f) * Mathf.Deg2Rad * Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 38f) * Mathf.Deg2Rad / 0.09f) *
                (0.16f + (1f - diameter01) * 0.2f);
            float offset = ((pointIndex * 17 + circleIndex * 11) % 9 - 4) * 0.018f;

            return (radialBowl + waviness + harmonic + localRipple + outerBump + innerDip + offset) * amplitudeMultiplier;
        }

        /// <summary>
        /// Three harmonics weighted 0.48, 0.32 and 0.14 of amplitude plus noise up to 0.08, so the
        /// magnitude never exceeds 1.02 times amplitude. The circle index and radial position shift
        /// each harmonic's phase.
        /// </summary>
        private static float GetRandomizedFlangeResidual(
            int pointIndex,
            int circleIndex,
            int pointsPerCircle,
            System.Collections.Generic.IReadOnlyList<float> measurementCircleDiameters,
            float amplitude,
            System.Random random) {
            float angle = pointIndex / (float)pointsPerCircle * Mathf.PI * 2f;
            float diameter01 = measurementCircleDiameters.Count <= 1
                ? 0f
                : circleIndex / (measurementCircleDiameters.Count - 1f);
            float harmonic1 = Mathf.Sin(angle + circleIndex * 0.43f) * amplitude * 0.48f;
            float harmonic2 = Mathf.Cos(angle * 2f - diameter01 * 1.7f) * amplitude * 0.32f;
            float harmonic3 = Mathf.Sin(angle * 4f + diameter01 * 2.1f) * amplitude * 0.14f;
            float noise = GetSignedRandomValue(random, amplitude * 0.08f);

            return harmonic1 + harmonic2 + harmonic3 + noise;
        }

        /// <summary>
        /// Nulls a random subset of cells and returns how many were nulled. The count is
        /// round(total * clamped ratio), capped so that minimumMeasuredPointsCount cells survive.
        /// For example, 100% of a 5x5 grid with a minimum of 3 removes 22 cells.
        /// </summary>
        private static int ApplyUnmeasuredPoints(float?[,] measurements, float unmeasuredPointsRatio, int minimumMeasuredPointsCount, int randomSeed) {
            if (measurements == null) {
                return 0;
            }

            int verticalLength = measurements.GetLength(0);
            int horizontalLength = measurements.GetLength(1);
            int totalPoints = verticalLength * horizontalLength;

            if (totalPoints == 0) {
                return 0;
            }

            // The minimum is clamped to the total, so a grid smaller than the minimum loses
            // nothing.
            int minimumMeasuredPoints = Mathf.Clamp(minimumMeasuredPointsCount, 0, totalPoints);
            int maxUnmeasuredPoints = totalPoints - minimumMeasuredPoints;
            int unmeasuredPointsCount = Mathf.Clamp(Mathf.RoundToInt(totalPoints * Mathf.Clamp01(unmeasuredPointsRatio)), 0, maxUnmeasuredPoints);

            if (unmeasuredPointsCount == 0) {
                return 0;
            }

            int[] indices = new int[totalPoints];

            for (int i = 0; i < totalPoints; i++) {
                indices[i] = i;
            }

            System.Random random = new(randomSeed);

            // A partial Fisher-Yates shuffle: after k swaps the first k indices are a uniform
            // random set of distinct cells. Next's upper bound is exclusive.
            for (int i = 0; i < unmeasuredPointsCount; i++) {
                int swapIndex = random.Next(i, totalPoints);
                (indices[i], indices[swapIndex]) = (indices[swapIndex], indices[i]);
            }

            // Converts flat row-major indices back to coordinates. For example, with width 5,
            // index 13 becomes y = 2 and x = 3.
            for (int i = 0; i < unmeasuredPointsCount; i++) {
                int flatIndex = indices[i];
                int yIndex = flatIndex / horizontalLength;
                int xIndex = flatIndex % horizontalLength;
                measurements[yIndex, xIndex] = null;
            }

            return unmeasuredPointsCount;
        }

        /// <summary>
        /// A single point is its own only anchor; otherwise the anchors are the two ends.
        /// </summary>
        private static bool IsLineAnchorPoint(int xIndex, int horizontalLength) {
            if (horizontalLength <= 1) {
                return xIndex == 0;
            }

            return xIndex == 0 || xIndex == horizontalLength - 1;
        }

        /// <summary>
        /// These three corners span the grid's first row and first column.
        /// </summary>
        private static bool IsPlaneAnchorPoint(int xIndex, int yIndex, int horizontalLength, int verticalLength) {
            return (xIndex == 0 && yIndex == 0)
                || (xIndex == horizontalLength - 1 && yIndex == 0)
                || (xIndex == 0 && yIndex == verticalLength - 1);
        }

        /// <summary>
        /// A deterministic sine of magnitude up to 0.55 times amplitude plus uniform noise up to
        /// 0.45 times amplitude, so the total magnitude stays within amplitude. A positive
        /// amplitude consumes exactly one draw.
        /// </summary>
        private static float GetSmoothedRandomValue(System.Random random, float amplitude, int index) {
            float smooth = Mathf.Sin((index + 1) * 0.73f) * amplitude * 0.55f;
            float noise = GetSignedRandomValue(random, amplitude * 0.45f);
            return smooth + noise;
        }

        /// <summary>
        /// Returns a value in [0.15, 1) times amplitude, never 0 for a positive amplitude, so
        /// non-anchor points stay strictly off the base. A zero amplitude consumes no draw.
        /// </summary>
        private static float GetPositiveRandomValue(System.Random random, float amplitude) {
            if (amplitude <= 0f) {
                return 0f;
            }

            return (0.15f + (float)random.NextDouble() * 0.85f) * amplitude;
        }

        /// <summary>
        /// Uniform in [-amplitude, amplitude). No draw is consumed when amplitude is 0 or less.
        /// </summary>
        private static float GetSignedRandomValue(System.Random random, float amplitude) {
            if (amplitude <= 0f) {
                return 0f;
            }

            return ((float)random.NextDouble() * 2f - 1f) * amplitude;
        }

        /// <summary>
        /// Used only to build the log message.
        /// </summary>
        private static string GetPlaneProfileName(PlaneProfile profile, bool isLine) {
            return profile switch {
                PlaneProfile.Random => isLine ? "random line" : "random plane",
                PlaneProfile.SupportLower => isLine ? "support line lower" : "support plane lower",
                PlaneProfile.SupportUpper => isLine ? "support line upper" : "support plane upper",
                PlaneProfile.Coplanar => isLine ? "coplanar line" : "coplanar plane",
                _ => isLine ? "line" : "plane"
            };
        }

        /// <summary>
        /// Removes the same number of evenly spaced points from every circle, each circle rotated
        /// by two positions. It keeps no minimum, so a ratio of 1 nulls every point.
        /// </summary>
        private static int ApplyUnmeasuredFlangePoints(float?[,] measurements, float unmeasuredPointsRatio) {
            if (measurements == null) {
                return 0;
            }

            int circleCount = measurements.GetLength(0);
            int pointsPerCircle = measurements.GetLength(1);

            if (circleCount == 0 || pointsPerCircle == 0) {
                return 0;
            }

            int unmeasuredPointsPerCircle = Mathf.Clamp(
                Mathf.RoundToInt(pointsPerCircle * Mathf.Clamp01(unmeasuredPointsRatio)),
                0,
                pointsPerCircle);

            if (unmeasuredPointsPerCircle == 0) {
                return 0;
            }

            for (int circleIndex = 0; circleIndex < circleCount; circleIndex++) {
                for (int unmeasuredIndex = 0; unmeasuredIndex < unmeasuredPointsPerCircle; unmeasuredIndex++) {
                    // Integer division spreads the points. With 30 points and 9 removals, circle 0
                    // loses 0, 3, 6, 10, 13, 16, 20, 23 and 26, while circle 1 loses the same set
                    // shifted by 2. The indices within a circle never repeat, so the returned
                    // count is exact.
                    int pointIndex = (unmeasuredIndex * pointsPerCircle / unmeasuredPointsPerCircle + circleIndex * 2) % pointsPerCircle;
                    measurements[circleIndex, pointIndex] = null;
                }
            }

            return circleCount * unmeasuredPointsPerCircle;
        }

        /// <summary>
        /// A count of 0 yields an empty array, which is what a one-point axis receives.
        /// </summary>
        private static float[] CreateUniformDimensions(int count, float value) {
            float[] dimensions = new float[count];

            for (int i = 0; i < dimensions.Length; i++) {
                dimensions[i] = value;
            }

            return dimensions;
        }
    }
}
