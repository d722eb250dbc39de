/*
 * Drives the geometry app end to end. Each test starts the scene through AppRun, clicks named
 * elements, and taps 3D objects through HostConsole. It then reads the singleton models
 * (SetupModel, MeasurementModel, ResultModel) and FlatnessView to see what the screens did. Most
 * tests begin with StartDemo, load a preset through Scene.RunContextMenu, and reach Result with
 * ToResult. Point names are a row letter and a column number: A2 is MeasurementPoints[0][1], and
 * on a five-wide grid E1 is flat index 20. The waits, in milliseconds, give the scene frames to
 * react between steps.
 */
using System;
using System.IO;
using System.Linq;
using APP.Geometry;
using APP.Geometry.Models;
using APP.Geometry.Screens.Result;
using Host;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Tests
{
    /// <summary>Geometry's jobs, started through the host's scene and driven through its console.</summary>
    public class GeometryTests : IDisposable
    {
        /// <summary>The radio goes back to having no adapter, as the other tests expect.</summary>
        public void Dispose()
        {
            // xUnit disposes the class instance after every test, so the peripheral list set in
            // AMeasuredPointIsSavedAndContinueRestoresIt never reaches the next test.
            Environment.SetEnvironmentVariable(BleWin.BleApiV2.PeripheralsVariable, null);
            API.DeviceService.UnitBleService.Instance.ShutdownImmediate();
        }

        [Fact]
        public void OpensOnHomeAndDemoStartsAPlaneSession()
        {
            AppRun.Start("geometry");
            AppRun.Wait(1000);
            var home = AppRun.Show();
            // With no radio adapter, home reports NoAdapter and New alignment stays disabled. Demo
            // then starts a session without a unit, which Devices marks as manual.
            Assert.Contains("NoAdapter", home);
            Assert.Contains("\"New alignment\" [disabled]", home);

            AppRun.Click("Demo");
            AppRun.Click("Continue", 1500);
            Assert.Contains("\"Counter\"", AppRun.Show());
            Assert.True(Models.Devices.Instance.IsManual);
            // The demo's default is a plane of two by two points.
            Assert.Equal((SetupModel.MeasurementType.Plane, 2, 2),
                (SetupModel.Instance.Type, SetupModel.Instance.HorizontalLength, SetupModel.Instance.VerticalLength));
        }

        [Fact]
        public void GridSetupResizesTheGridAndKeepsTheMeasurements()
        {
            StartDemo();
            Scene.RunContextMenu("Create a fake geometry data for testing");
            AppRun.Wait(500);
            // The preset's corner value is kept to check that resizing does not disturb existing
            // measurements.
            var corner = MeasurementModel.Instance.MeasurementPoints[0][0];

            // The vertical counter's plus button (the first on screen).
            AppRun.Click(".counter__controls-increment", 500);
            // One step up from the preset's five rows gives six. Row 0 keeps its measured corner,
            // and the new row 5 starts unmeasured.
            Assert.Equal(6, SetupModel.Instance.VerticalLength);
            Assert.Equal(6, FlatnessView.Instance.PointsGrid.Length);
            Assert.Equal(corner, MeasurementModel.Instance.MeasurementPoints[0][0]);
            Assert.Null(MeasurementModel.Instance.MeasurementPoints[5][0]);
            // F is the sixth row's letter, so a tappable F1 shows the 3D grid grew along with the
            // model.
            Assert.True(HostConsole.Tap("F1"));
        }

        [Fact]
        public void DimensionsAndMeasuringEveryPointGiveTheResidualsOfThePlane()
        {
            StartDemo();
            // Points can't be picked before every dimension is entered.
            Assert.True(HostConsole.Tap("A1"));
            AppRun.Wait(500);
            Assert.Contains("\"Counter\"", AppRun.Show());

            EnterDimensions();
            Assert.True(SetupModel.Instance.IsDimensionsFilled);

            // Each tuple is a point name with its column h and row v, and MeasurementPoints is
            // indexed as [v][h].
            foreach (var (name, h, v) in new[] { ("A1", 0, 0), ("A2", 1, 0), ("B1", 0, 1), ("B2", 1, 1) })
            {
                Assert.True(HostConsole.Tap(name));
                AppRun.Wait(1000);
                AppRun.Click("Measure", 100);
                // Polls up to 300 × 100 ms = 30 s for the measuring progress to fall back to 0,
                // and leaves as soon as it does.
                for (var i = 0; i < 300 && MeasurementModel.Instance.MeasuringProgress > 0; i++) AppRun.Wait(100);
                Assert.NotNull(MeasurementModel.Instance.MeasurementPoints[v][h]);
            }

            AppRun.Click("Results", 3000);
            var m = MeasurementModel.Instance.MeasurementPoints;
            // For a 2 × 2 plane the twist is |m00 − m01 − m10 + m11|. For example, values 0, 0, 0,
            // 1 give 1. FlatnessT must match it to 3 decimals.
            var twist = Math.Abs(m[0][0].Value - m[0][1].Value - m[1][0].Value + m[1][1].Value);
            Assert.Equal(twist, ResultModel.Instance.Result.FlatnessT, 3);
            Assert.Contains("\"Auto\"", AppRun.Show());
            // Only the point off the base plane stands up as a column.
            var residuals = ResultModel.Instance.Result.Residuals;
            // For each corner, a residual larger than 1e-3 must come with a column taller than
            // 1e-3, and a near-zero residual with a flat one.
            Assert.All(new[] { (0, 0), (0, 1), (1, 0), (1, 1) }, p =>
                Assert.Equal(Math.Abs(residuals[p.Item1, p.Item2]) > 1e-3f,
                    FlatnessView.Instance.PointsGrid[p.Item1][p.Item2].HeightIndicator.localScale.y > 1e-3f));
        }

        [Fact]
        public void TheLaserReadingIsShownAgainOnTheNextPoint()
        {
            StartDemo();
            EnterDimensions();
            Tap("A1");
            AppRun.Wait(1500);
            // A local function, so every call re-reads the label's current text.
            string Reading() => ((Label)HostConsole.Find(".laser-position__value")).text;
            var shown = Reading();
            // The reading is an optional minus, digits and exactly two decimals, for example
            // -12.34.
            Assert.Matches(@"^-?\d+\.\d\d$", shown);
            // The heads have not moved, so the next point's screen gets the same reading.
            AppRun.Click("Back", 1500);
            Tap("B2");
            AppRun.Wait(1500);
            Assert.Equal(shown, Reading());
        }

        [Fact]
        public void AFlangeGetsItsDiametersAndMeasuresAPoint()
        {
            AppRun.Start("geometry");
            AppRun.Click("Demo");
            // Flange replaces the default plane before Continue.
            AppRun.Click("Flange");
            AppRun.Click("Continue", 1500);
            AppRun.Click("Dimensions", 1000);
            // The two diameters are typed in order and read back as the first two
            // MeasurementCircleDiameters.
            Type("200");
            Type("300");
            AppRun.Wait(1500);
            Assert.Equal(new[] { 200f, 300f }, SetupModel.Instance.MeasurementCircleDiameters.Take(2));
            // Two diameters give two grid rows, and each row here holds eight points.
            Assert.Equal((2, 8), (FlatnessView.Instance.PointsGrid.Length, FlatnessView.Instance.PointsGrid[0].Length));

            // B3 is row 1, column 2, so it is read back as MeasurementPoints[1][2].
            Assert.True(HostConsole.Tap("B3"));
            AppRun.Wait(1000);
            AppRun.Click("Measure", 100);
            for (var i = 0; i < 300 && MeasurementModel.Instance.MeasuringProgress > 0; i++) AppRun.Wait(100);
            Assert.NotNull(MeasurementModel.Instance.MeasurementPoints[1][2]);
        }

        [Fact]
        public void SurfaceChartAndTheBaseModesChangeTheResult()
        {
            StartDemo();
            Scene.RunContextMenu("DEV/Support Base/Line Lower");
            ToResult();
            var result = FindObject<ResultVisualizer>();

            // The chart icon in the top bar switches to the surface chart, which hides the base modes.
            ClickClass("switch-items__option", 1);
            Assert.Equal(ResultVisualizerType.SurfaceChart, result.CurrentType);
            Assert.True(FindObject<SurfaceChartVisualizer>().IsVisible);
            Assert.DoesNotContain("\"Bottom points\"", AppRun.Show());
            ClickClass("switch-items__option", 0);

            AppRun.Click("Bottom points", 1000);
            // With the base through the bottom points nothing lies below it, so every residual is
            // at least −1e-4. Top points flips that, leaving every residual at most 1e-4.
            Assert.Equal(new[] { 0, 3 }, ResultModel.Instance.BasePointIndices.OrderBy(i => i));
            Assert.All(Residuals(), r => Assert.True(r >= -1e-4f));
            AppRun.Click("Top points", 1000);
            Assert.All(Residuals(), r => Assert.True(r <= 1e-4f));
            AppRun.Click("Auto", 1000);
        }

        [Fact]
        public void TheSurfaceChartIsAMeshOfTheResiduals()
        {
            StartDemo();
            Scene.RunContextMenu("Create a fake geometry data for testing");
            ToResult();
            ClickClass("switch-items__option", 1);
            var surface = FindObject<SurfaceChartVisualizer>();
            var mesh = surface.GetComponent<MeshFilter>().sharedMesh;
            var before = mesh.vertices;
            // The height of the grid's first point in the surface's local space, the level a zero
            // residual sits at.
            var y0 = surface.transform.InverseTransformPoint(FlatnessView.Instance.PointsGrid[0][0].Position).y;
            // The largest residual maps to 0.15 local units. With Max 3, a residual of 1.5 sits
            // 0.075 above y0.
            var scale = 0.15f / ResultModel.Instance.Result.Max;
            // The 5 × 5 preset gives 25 vertices and 4 × 4 = 16 cells, each two triangles of three
            // indices, so 96 entries.
            Assert.Equal((25, 16 * 6), (before.Length, mesh.triangles.Length));
            // Residuals() is row-major like the vertices, so residual i pairs with vertex i,
            // matched to 4 decimals.
            Assert.All(Residuals().Select((r, i) => (r, i)), p => Assert.Equal(p.r * scale, before[p.i].y - y0, 4));

            // C3 measured again with the heads turned gives other residuals and another surface.
            AppRun.Click("Back", 1500);
            Tap("C3");
            AppRun.Wait(1000);
            Assert.True(HostConsole.Key("LeftArrow"));
            AppRun.Click("New measurement", 100);
            // Blocks until measuring finishes instead of waiting a fixed time.
            AppRun.WaitUntil(() => MeasurementModel.Instance.MeasuringProgress == 0);
            AppRun.Click("Results", 3000);
            // Mesh.vertices returns a copy, so before still holds the old heights while a fresh
            // read of the same mesh shows the rebuilt surface.
            Assert.NotEqual(before.Select(v => v.y), mesh.vertices.Select(v => v.y));
        }

        [Fact]
        public void CustomBasePointsRefuseACollinearPick()
        {
            StartDemo();
            Scene.RunContextMenu("Create a fake geometry data for testing");
            ToResult();

            AppRun.Click("Manual", 1000);
            // A1, A2 and A3 all lie in row A, so the pick is refused with that message.
            foreach (var point in new[] { "A1", "A2", "A3" }) Tap(point);
            Assert.Contains("The base points lie on one line", AppRun.Show());

            // Clicking Manual again starts a fresh pick.
            AppRun.Click("Manual", 1000);
            foreach (var point in new[] { "A1", "A5", "E1" }) Tap(point);
            AppRun.Click("Apply", 1000);
            // A1, A5 and E1 are flat indices 0, 4 and 20 on the five-wide grid. The plane passes
            // through all three, so each one's residual is 0.
            Assert.Equal(new[] { 0, 4, 20 }, ResultModel.Instance.BasePointIndices.OrderBy(i => i));
            Assert.All(new[] { 0, 4, 20 }, i => Assert.Equal(0f, Residuals()[i], 4));
        }

        [Fact]
        public void TheToleranceModalChangesTheColours()
        {
            StartDemo();
            Scene.RunContextMenu("Create a fake geometry data for testing");
            ToResult();
            // Baseline count of shown, enabled elements carrying the excellent class.
            var excellentBefore = CountClass("tolerance-status--excellent");

            AppRun.Click("Tolerances", 500);
            Assert.Contains("\"Enter the tolerance\"", AppRun.Show());
            AppRun.Click("Cancel");
            Type("2");
            AppRun.Wait(500);
            // The typed 2 becomes the Excellent limit, and afterwards more shown elements carry
            // the excellent class than before.
            Assert.Equal(2f, ToleranceModel.Instance.Current.Excellent);
            Assert.True(CountClass("tolerance-status--excellent") > excellentBefore);
        }

        [Fact]
        public void AMeasuredPointIsSavedAndContinueRestoresIt()
        {
            StartDemo();
            EnterDimensions();
            Assert.True(HostConsole.Tap("B2"));
            AppRun.Wait(1000);
            AppRun.Click("Measure", 100);
            for (var i = 0; i < 300 && MeasurementModel.Instance.MeasuringProgress > 0; i++) AppRun.Wait(100);
            var measured = MeasurementModel.Instance.MeasurementPoints[1][1];
            Assert.NotNull(measured);

            // Continue needs a connected unit: the simulated radio gets one.
            API.DeviceService.UnitBleService.Instance.ShutdownImmediate();
            Environment.SetEnvironmentVariable(BleWin.BleApiV2.PeripheralsVariable, "AA:BB:CC:00:00:01=VLM-0001");
            BluetoothUnits.Wire();
            AppRun.Start("geometry", keepData: true);
            AppRun.Wait(1000);
            AppRun.Click("1. BBCC000001");
            AppRun.Click("Select the unit");
            AppRun.Click("Continue", 3000);
            AppRun.Click("Continue alignment", 1500);
            // Continue alignment restores both the measured point and the dimensions 500 and 300
            // entered earlier.
            Assert.Equal(measured, MeasurementModel.Instance.MeasurementPoints[1][1]);
            Assert.Equal(new[] { 500f, 300f }, new[] { SetupModel.Instance.HorizontalDimensions[0], SetupModel.Instance.VerticalDimensions[0] });
        }

        [Fact]
        public void TheReportPageHoldsTheResiduals()
        {
            StartDemo();
            Scene.RunContextMenu("Create a fake geometry data for testing");
            ToResult();
            var page = Path.Combine(Application.persistentDataPath, "webapp.html");
            // Any old webapp.html is removed first, so the read below can only pass on the page
            // this Report click writes.
            if (File.Exists(page)) File.Delete(page);

            AppRun.Click("Report", 4000);
            var html = File.ReadAllText(page);
            Assert.Contains("\"reportType\":\"ReportGeometry\"", html);
            // Takes everything after the residuals key. JArray.Load reads the first array only and
            // ignores the rest of the page.
            var json = html.Substring(html.IndexOf("\"residuals\":", StringComparison.Ordinal) + "\"residuals\":".Length);
            var rows = Newtonsoft.Json.Linq.JArray.Load(new Newtonsoft.Json.JsonTextReader(new StringReader(json)));
            // The rows, flattened in order, must equal the row-major residuals.
            Assert.Equal(Residuals(), rows.SelectMany(row => row).Select(v => (float)v));
        }

        [Fact]
        public void EachDevDataPresetGivesAResultOfItsGrid()
        {
            StartDemo();
            foreach (var item in new[]
            {
                "Create a fake geometry data for testing", "DEV/Flange/4 Circles 30 Points",
                "DEV/Flange/4 Circles 30 Points 30% Unmeasured", "DEV/Support Base/Line Lower",
                "DEV/Support Base/Line Upper", "DEV/Support Base/Plane Lower", "DEV/Support Base/Plane Upper",
                "DEV/Support Base/Plane Coplanar", "DEV/Support Base/Plane Large Lower 120 Points",
            })
            {
                // RunContextMenu gives false for an unknown item, and the item name becomes the
                // failure message.
                Assert.True(Scene.RunContextMenu(item), item);
                AppRun.Wait(1000);
                var residuals = ResultModel.Instance.Result.Residuals;
                // The residual array is vertical length rows by horizontal length columns for
                // every preset.
                Assert.Equal((SetupModel.Instance.VerticalLength, SetupModel.Instance.HorizontalLength),
                    (residuals.GetLength(0), residuals.GetLength(1)));
                Assert.Equal(SetupModel.Instance.VerticalLength, FlatnessView.Instance.PointsGrid.Length);
            }
        }

        private static void StartDemo()
        {
            AppRun.Start("geometry");
            AppRun.Click("Demo");
            AppRun.Click("Continue", 1500);
        }

        /// <summary>Enters the plane's two dimensions, 500 and 300, on Setup's number pad.</summary>
        private static void EnterDimensions()
        {
            // Taps the first instantiated dimension field, which opens the number pad for the
            // first of the two values.
            Assert.True(HostConsole.Tap("DimensionField(Clone)"));
            AppRun.Wait(500);
            Type("500");
            Type("300");
            AppRun.Wait(1500);
        }

        /// <summary>From Setup through a tapped point's Measurement screen to Result.</summary>
        private static void ToResult()
        {
            AppRun.Wait(1000);
            Assert.True(HostConsole.Tap("A1"));
            AppRun.Wait(1500);
            AppRun.Click("Results", 3000);
        }

        /// <summary>A tap on a named 3D object, then a few frames (taps come in separate frames).</summary>
        private static void Tap(string objectName)
        {
            Assert.True(HostConsole.Tap(objectName), $"no object '{objectName}'");
            AppRun.Wait(100);
        }

        /// <summary>Types a value on the shown number pad and confirms it.</summary>
        private static void Type(string value)
        {
            // A digit clicks NumX and '.' clicks Point. For example, "2.5" clicks Num2, Point,
            // Num5, then Confirm.
            foreach (var c in value) AppRun.Click(c == '.' ? "Point" : "Num" + c, 50);
            AppRun.Click("Confirm", 300);
        }

        /// <summary>
        /// Cast enumerates a 2D array row-major: [0,0], [0,1], …, then [1,0].
        /// </summary>
        private static float[] Residuals() => ResultModel.Instance.Result.Residuals.Cast<float>().ToArray();

        /// <summary>
        /// Includes inactive objects. First throws when no such object exists.
        /// </summary>
        private static T FindObject<T>() where T : UnityEngine.Object =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).First();

        /// <summary>
        /// Collects from every UIDocument the elements that are displayed along their whole path,
        /// carry the class and are enabled, in tree order.
        /// </summary>
        private static VisualElement[] ShownWithClass(string ussClass) =>
            UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                .SelectMany(d => Shown(d.rootVisualElement)).Where(e => e.ClassListContains(ussClass) && e.enabledInHierarchy).ToArray();

        /// <summary>
        /// An element with display None drops its whole subtree. Otherwise the element comes first
        /// and its hierarchy children follow, depth first.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<VisualElement> Shown(VisualElement e) =>
            e.resolvedStyle.display == DisplayStyle.None
                ? Enumerable.Empty<VisualElement>()
                : new[] { e }.Concat(e.hierarchy.Children().SelectMany(Shown));

        private static int CountClass(string ussClass) => ShownWithClass(ussClass).Length;

        /// <summary>A click on the index-th shown element with a class (the view switch's icons have no name or text).</summary>
        private static void ClickClass(string ussClass, int index)
        {
            var target = ShownWithClass(ussClass)[index];
            // Down, up and click are sent in the order a real press produces them. Each pooled
            // event returns to its pool when disposed.
            using (var down = PointerDownEvent.GetPooled()) { down.target = target; target.SendEvent(down); }
            using (var up = PointerUpEvent.GetPooled()) { up.target = target; target.SendEvent(up); }
            using (var click = ClickEvent.GetPooled()) { click.target = target; target.SendEvent(click); }
            AppRun.Wait(500);
        }
    }
}
