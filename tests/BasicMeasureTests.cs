/*
 * Drives the basic alignment app's measuring jobs against its demo units through AppRun and the
 * host console, then checks the Measurement, ResultsMeasurement, MeasurementSetup and Settings
 * singletons against what the console shows. StartMeasuring brings the app to the measuring screen
 * and also serves other test classes. Turn and Press move the demo heads, MeasureHere takes one
 * reading, and MeasureClock chains them into a nine, twelve and three measurement. Find and All
 * walk the UI Toolkit trees of the scene's UIDocuments to reach elements the console can't name,
 * and ClickOn sends those a pooled ClickEvent. Waits mix frame runs with real-time bounds because
 * heads, transitions and confirmations take real time.
 */
using System.Globalization;
using System.Linq;
using Models;
using UnityEngine.UIElements;
using Xunit;

namespace Tests
{
    /// <summary>BasicAlignment's measuring and result jobs with the demo units, started through the host's scene.</summary>
    public class BasicMeasureTests
    {
        /// <summary>Demo, the dimensions (set on the model: the dimensions screen is another job), Continue, Measure.</summary>
        internal static void StartMeasuring()
        {
            AppRun.Start("basic");
            AppRun.Click("Demo");
            var dimensions = MeasurementSetup.Instance.Dimensions;
            // These distances are the baseline for the results table test, which later doubles
            // BetweenUnits and CouplingToVLM and expects the vertical fissure to halve.
            dimensions.SetFieldValue(DimensionsFields.BetweenUnits, 200);
            dimensions.SetFieldValue(DimensionsFields.CouplingToVLM, 100);
            dimensions.SetFieldValue(DimensionsFields.CouplingToFirstFootM, 150);
            dimensions.SetFieldValue(DimensionsFields.BetweenFeetM, 300);
            // Measure is clicked only after the setup screen is current and its transition has
            // ended; a click that finds no element makes AppRun.Click throw.
            AppRun.Click("Continue");
            var screens = UnityEngine.Object.FindFirstObjectByType<APP.BasicAlignment.Screens.ScreenManager>();
            AppRun.WaitUntil(() => screens.CurrentState is APP.BasicAlignment.Screens.Setup.SetupScreen && !screens.IsTransition);
            AppRun.Click("Measure");
            // The measuring screen counts as ready once its "New measurement" label is printed and
            // no screen switch is running.
            AppRun.WaitUntil(() => AppRun.Show().Contains("\"New measurement\"") && !screens.IsTransition);
        }

        /// <summary>Turns the demo heads by 45° a press and waits until they get there (the demo turns them in real time).</summary>
        internal static void Turn(string key, int presses)
        {
            // The target is taken before any press, as the angle changes while the heads turn:
            // from 0° with two LeftArrow presses it is -90°.
            var target = Devices.Instance.VLM.Angle + (key == "LeftArrow" ? -45 : 45) * presses;
            for (var i = 0; i < presses; i++)
            {
                Press(key);
            }
            // IEEERemainder by 360 folds the difference into -180..180, so an angle of 270°
            // matches a target of -90°; within 0.05°. WaitUntil's result is ignored, so Turn
            // returns after the 20 s bound even if the heads never arrive.
            AppRun.WaitUntil(() => System.Math.Abs(System.Math.IEEERemainder(Devices.Instance.VLM.Angle - target, 360)) < 0.05);
            // A few more frames after the heads arrive, before the caller reads or clicks.
            AppRun.Wait(300);
        }

        /// <summary>A key press as the console's `key` gives it (input marked, so reactions see the frame).</summary>
        private static void Press(string key)
        {
            // The input mark comes before the key, so the frames run afterwards count as input.
            UnityEngine.EngineLoop.MarkInput();
            Host.HostConsole.Key(key);
            AppRun.Wait(100);
        }

        private static void MeasureHere()
        {
            // Waits for a MeasurementUI whose Measure button is enabled; if the UI exists but has
            // no button with that text, First throws out of the wait.
            AppRun.WaitUntil(() => Find<APP.BasicAlignment.Screens.Measurements.MeasurementUI>() is { } ui && All<ActionButton>(ui).First(b => b.Text == "Measure").Enabled);
            AppRun.Click("Measure", 500);
            // The half-second of frames after loading ends lets the screen take the new point
            // before the next turn.
            AppRun.WaitUntil(() => !Measurement.Instance.IsLoading);
            AppRun.Wait(500);
        }

        internal static void MeasureClock()
        {
            // To 9 o'clock (270°) from where the heads are.
            var presses = (int)System.Math.Round(((Devices.Instance.VLM.Angle - 270) % 360 + 360) % 360 / 45);
            if (presses > 0) Turn("LeftArrow", presses);
            MeasureHere();
            // Two presses are 90°, from 9 to 12 o'clock, then from 12 to 3.
            Turn("RightArrow", 2);
            MeasureHere();
            Turn("RightArrow", 2);
            MeasureHere();
        }

        /// <summary>A click on an element the console can't name (an icon button, a table row).</summary>
        private static void ClickOn(VisualElement target, float thenWaitMs = 500)
        {
            // The using block disposes the pooled event after it is sent, which returns it to the
            // pool.
            using (var click = ClickEvent.GetPooled()) { click.target = target; target.SendEvent(click); }
            AppRun.Wait(thenWaitMs);
        }

        /// <summary>
        /// Returns the first match over all UIDocuments, in no set order, or null; documents
        /// without a root are skipped by the null-conditional.
        /// </summary>
        private static T Find<T>() where T : VisualElement =>
            UnityEngine.Object.FindObjectsByType<UIDocument>(UnityEngine.FindObjectsSortMode.None)
                .Select(d => d.rootVisualElement?.Q<T>()).FirstOrDefault(e => e != null);

        /// <summary>
        /// Depth-first, parent before children, the root included; it walks hierarchy.Children(),
        /// so it also reaches children outside a content container.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<T> All<T>(VisualElement root) where T : VisualElement
        {
            if (root is T t) yield return t;
            foreach (var child in root.hierarchy.Children())
                foreach (var found in All<T>(child)) yield return found;
        }

        /// <summary>
        /// Two decimals in the invariant culture, as the result fields print them: 1.5f gives
        /// "1.50".
        /// </summary>
        private static string Mm(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        [Fact]
        public void ClockMeasuresAtNineTwelveAndThreeFromTheDemoUnits()
        {
            StartMeasuring();
            // Heads at 12 o'clock, not at 9: the measure button stays off and takes no click.
            Assert.False(Host.HostConsole.Click("Measure"));
            // No step was taken by the refused click.
            Assert.Equal(0, Measurement.Instance.CurrentStep);

            MeasureClock();

            Assert.Equal(MeasurementStage.Finished, Measurement.Instance.Stage);
            // The null-forgiving Value throws if the measurement left no selected result.
            var result = ResultsMeasurement.Instance.SelectedResult!.Value;
            // The fitted sines are the demo units' (VLM 0.35 mm, VLS 0.22 mm amplitude).
            Assert.Equal(0.35, result.MeasurementVectors.verticalMeasurementVector.Amplitude, 2);
            Assert.Equal(0.22, result.MeasurementVectors.horizontalMeasurementVector.Amplitude, 2);
            var screen = AppRun.Show();
            // The screen is searched for magnitudes, quoted as the console prints labels.
            Assert.Contains($"\"{Mm(System.Math.Abs(result.VerticalOffset))}\"", screen);
            Assert.Contains($"\"{Mm(System.Math.Abs(result.HorizontalFissure))}\"", screen);
        }

        private static void AssertDemoVectors()
        {
            Assert.True(ResultsMeasurement.Instance.HasActiveResult);
            var vectors = ResultsMeasurement.Instance.ActiveResult.MeasurementVectors;
            // An absolute tolerance of 0.02 mm, so results from any method pass.
            Assert.Equal(0.35, vectors.verticalMeasurementVector.Amplitude, 0.02);
            Assert.Equal(0.22, vectors.horizontalMeasurementVector.Amplitude, 0.02);
        }

        [Fact]
        public void SmartMethodsMeasureUntilTheyHaveAResult()
        {
            StartMeasuring();
            (string method, int points)[] steps = { ("Smart Angle", 3), ("Smart Sector", 4), ("Smart Points", 5) };
            foreach (var (method, points) in steps)
            {
                AppRun.Click(method, 1500);
                for (var i = 0; i < points; i++)
                {
                    Assert.False(ResultsMeasurement.Instance.HasActiveResult, $"{method}: a result after {i} points");
                    Turn("RightArrow", 1);
                    MeasureHere();
                }
                Assert.Equal(points, Measurement.Instance.CurrentStep);
                AssertDemoVectors();
                // New measurement clears the points before the next method is chosen.
                AppRun.Click("New measurement", 1000);
            }
            // SmartSpin runs last, after the three point-based methods.
            Assert.Equal(MeasurementStage.Finished, MeasurementStageAfterSpin());
            AssertDemoVectors();
        }

        /// <summary>SmartSpin reads while the heads turn, until Stop.</summary>
        private static MeasurementStage MeasurementStageAfterSpin()
        {
            AppRun.Click("Smart Spin", 1500);
            AppRun.Click("Measure", 500);
            // Nine presses of 45° turn the heads 405°, more than a full turn, with 600 ms of
            // frames after each.
            for (var k = 0; k < 9; k++)
            {
                Press("RightArrow");
                AppRun.Wait(600);
            }
            AppRun.Click("Stop", 500);
            AppRun.WaitUntil(() => !Measurement.Instance.IsLoading);
            // The stage is returned for the caller to assert Finished.
            return Measurement.Instance.Stage;
        }

        [Fact]
        public void DemoOffersEveryMethodAndSmartSpinTakesAPreset()
        {
            StartMeasuring();
            foreach (var method in new[] { "Clock (9-12-3)", "Smart Angle", "Smart Sector", "Smart Points", "Smart Spin" })
                Assert.Contains($"\"{method}\"", AppRun.Show());
            AppRun.Click("Smart Spin", 1500);
            Assert.Equal(MeasurementMethodType.SmartSpin, Measurement.Instance.CurrentMethod);
            var select = Find<APP.BasicAlignment.Screens.Measurements.SelectMethods>();
            // The last Button inside the method selector is clicked; the test only checks that the
            // RealTime preset ends up in Settings.
            ClickOn(All<Button>(select).Last(), 1000);
            AppRun.Click("Real time", 300);
            var settings = Find<APP.BasicAlignment.Screens.Measurements.MethodSettings>();
            ClickOn(All<Button>(settings).Last(), 1000);
            Assert.Equal(Libraries.TelmeZaAlgorithms.MeasurementMethod.MethodSettingsPresetType.RealTime, Settings.Instance.CurrentMethodSettings.Type);
        }

        [Fact]
        public void StepBackAsksAndRemovesThePointAndNewMeasurementClearsAll()
        {
            StartMeasuring();
            Turn("LeftArrow", 2);
            MeasureHere();
            Turn("RightArrow", 2);
            MeasureHere();
            Assert.Equal(2, Measurement.Instance.CurrentStep);
            AppRun.Click("Step back");
            AwaitModal();
            AppRun.Click("Cancel", 500);
            // Cancel keeps both points.
            Assert.Equal(2, Measurement.Instance.CurrentStep);
            AppRun.Click("Step back");
            AwaitModal();
            AppRun.Click("Continue", 1000);
            // Continue in the confirmation removes one point.
            Assert.Equal(1, Measurement.Instance.CurrentStep);
            AppRun.Click("New measurement", 1000);
            Assert.Equal(0, Measurement.Instance.CurrentStep);
            Assert.Equal(MeasurementStage.PreStart, Measurement.Instance.Stage);
        }

        /// <summary>A confirmation opens after 50 ms of real time and answers only then; an edit mode closes after its save.</summary>
        private static void AwaitModal()
        {
            // The real sleep outlasts the 50 ms delay before the confirmation answers; frames then
            // let it be drawn and clickable.
            System.Threading.Thread.Sleep(150);
            AppRun.Wait(100);
        }

        private static VisualElement[] TableRows() =>
            All<VisualElement>(Find<APP.BasicAlignment.Screens.Measurements.MeasurementTable>()).Where(e => e.ClassListContains("list__item")).ToArray();

        [Fact]
        public void ResultsTableSelectsDeletesAndRecalculates()
        {
            StartMeasuring();
            MeasureClock();
            AppRun.Click("New measurement", 1000);
            MeasureClock();
            var results = ResultsMeasurement.Instance;
            Assert.Equal(2, results.NumberOfAllResults);
            // The second measurement is the selected one after MeasureClock.
            var second = results.SelectedPrimaryResultId;

            AppRun.Click("Table", 2000);
            var rows = TableRows();
            Assert.Equal(2, rows.Length);
            var first = rows.Select(r => All<Label>(r).First().text).ToArray();
            // Each row's first label is its result number; selecting "1" must move the selection
            // away from the second result.
            ClickOn(rows.First(r => All<Label>(r).First().text == "1"), 1000);
            Assert.NotEqual(second, results.SelectedPrimaryResultId);

            // The row's element with class "remove" opens the delete confirmation that Delete
            // answers.
            ClickOn(All<VisualElement>(TableRows().First(r => All<Label>(r).First().text == "1")).First(e => e.ClassListContains("remove")));
            AwaitModal();
            AppRun.Click("Delete", 1000);
            Assert.Equal(1, results.NumberOfAllResults);
            AppRun.Click("Table", 1500);

            // New dimensions make the kept result stale; the table's notice button recalculates it from its readings.
            var before = results.PrimaryResults.Values.Single().VerticalFissure;
            // Both distances doubled (200 to 400, 100 to 200); the test expects the recalculated
            // vertical fissure to be half, within 0.011.
            MeasurementSetup.Instance.Dimensions.SetFieldValue(DimensionsFields.BetweenUnits, 400);
            MeasurementSetup.Instance.Dimensions.SetFieldValue(DimensionsFields.CouplingToVLM, 200);
            results.RefreshAllResultsCalculationStates(); // as the dimensions' number pad does on a change
            AppRun.Click("Table", 2000);
            var recalculate = All<Button>(Find<APP.BasicAlignment.Screens.Measurements.MeasurementTable>()).First(b => b.ClassListContains("table__title-outdated-button"));
            ClickOn(recalculate, 2000);
            // The recalculation is awaited in real time before the value is compared.
            AppRun.WaitUntil(() => results.PrimaryResults.Values.Single().VerticalFissure != before);
            Assert.Equal(before / 2, results.PrimaryResults.Values.Single().VerticalFissure, 0.011);
        }

        [Fact]
        public void ResultsShowFootCorrectionsAndVirtualAlignmentPredictsTheShim()
        {
            StartMeasuring();
            MeasureClock();
            AppRun.Click("Results", 3000);
            // The fields show the corrections of the feet that are not held.
            var corrections = MeasurementSetup.Instance.GetAvailableCorrections(ResultsMeasurement.Instance.CurrentCorrections).SelectMany(f => new[] { f.Vertical, f.Horizontal })
                .Select(c => c.ToString("+0.00;-0.00", CultureInfo.InvariantCulture)).OrderBy(c => c).ToArray();
            var fields = All<Screens.Results.UI.CorrectionField>(Find<Screens.Results.UI.ResultsUI>()).Select(f => f.text).OrderBy(c => c).ToArray();
            Assert.Equal(corrections, fields);

            AppRun.Click("Virtual alignment", 1000);
            AppRun.Click(".virtual-alignment__field", 500);
            AppRun.Click("Num1", 100);
            AppRun.Click("Confirm", 1000);
            var predicted = All<Screens.Results.UI.CorrectionField>(Find<Screens.Results.UI.ResultsUI>()).Select(f => f.text).OrderBy(c => c).ToArray();
            // A 1 mm shim under one foot: that foot's predicted correction moves by 1 mm, the others stay.
            var changed = double.Parse(fields.Except(predicted).Single(), CultureInfo.InvariantCulture);
            Assert.Equal(1.0, System.Math.Abs(changed - double.Parse(predicted.Except(fields).Single(), CultureInfo.InvariantCulture)), 3);
        }

        [Fact]
        public void ResultFieldShowsANewRatingOfTheSameValueAndTheUnitsOfANewType()
        {
            AppRun.Start("basic");
            // Built directly, outside any UIDocument, after the app is started.
            var field = new Screens.Results.UI.ResultField(EvaluationValueResultMeasurement.Excellent, 0.05f, Screens.Results.UI.ResultField.Type.Offset);
            // The same value rated anew (a live value crossing the tolerance within its rounding).
            field.SetValue(EvaluationValueResultMeasurement.Bad, 0.05f);
            Assert.True(field.ClassListContains("results-field--bad"));
            // A coupling change turns the offset field into an angularity field, in angularity units.
            field.ChangeType(Screens.Results.UI.ResultField.Type.Fissure);
            // Q(null, className) finds the unit element by class, then its Label.
            Assert.Equal(MeasurementSetup.Instance.FormatFissureUnits(Settings.Instance.UnitType), field.Q(null, "results-field__unit-text").Q<Label>().text);
        }

        /// <summary>
        /// Clicks the first Button inside an ActionButton; overloaded with the key-press Press by
        /// parameter type.
        /// </summary>
        private static void Press(ActionButton button, float thenWaitMs = 1000) => ClickOn(All<Button>(button).First(), thenWaitMs);

        [Fact]
        public void EngineeringViewExcludesReincludesAndResetsAPoint()
        {
            StartMeasuring();
            AppRun.Click("Smart Angle", 1500);
            for (var i = 0; i < 5; i++)
            {
                Turn("RightArrow", 1);
                MeasureHere();
            }
            var results = ResultsMeasurement.Instance;
            // The outlier filter's own exclusions, made when the result was calculated.
            var automatic = results.ActiveResult.ExcludedMeasurementPointIndexes;
            // Point index 4 is flipped in the automatic exclusions: [1] gives [1, 4], [4] gives
            // [].
            var toggled = automatic.Contains(4) ? automatic.Where(i => i != 4).ToArray() : automatic.Append(4).OrderBy(i => i).ToArray();

            var views = Find<UI.Widgets.TopBar.TopBar>();
            // The third option of the top bar's switch; the next lines require an EngineeringView
            // to exist afterwards.
            ClickOn(All<VisualElement>(views).Where(e => e.ClassListContains("switch-items__option")).ElementAt(2), 1500);
            var ev = Find<APP.BasicAlignment.Screens.Measurements.EngineeringView>();
            Assert.NotNull(ev);
            var editing = All<APP.BasicAlignment.Screens.Measurements.EngineeringView.ControlEditing>(ev).Single();
            var buttons = All<ActionButton>(editing).ToArray(); // edit, back, save, reset RMSE

            void Saved(int[] expected)
            {
                AppRun.WaitUntil(() => results.ActiveResult.ExcludedMeasurementPointIndexes.SequenceEqual(expected));
                AppRun.Wait(500); // the view takes the saved result (and unlocks editing) after the model has it
                Assert.Equal(expected, results.ActiveResult.ExcludedMeasurementPointIndexes);
                // CountM is the point count the result was fitted with.
                Assert.Equal(5 - expected.Length, results.ActiveResult.Measurements.CountM); // fitted without them
            }
            void ToggleFifthRow(int[] expected)
            {
                Press(buttons[0]); // the list's rows are made again in edit mode
                // The fifth measurement row; its child at index 1 is the cell clicked.
                ClickOn(All<VisualElement>(ev).Where(e => e.GetType().Name == "MeasurementRowElement").ElementAt(4)[1]); // its M cell
                Press(buttons[2], 2000);
                Saved(expected);
            }

            // Three toggles alternate the exclusions, ending on the toggled set, so the reset
            // below has a change to undo.
            ToggleFifthRow(toggled);
            ToggleFifthRow(automatic);
            ToggleFifthRow(toggled);
            Press(buttons[0]);
            Press(buttons[3], 2000);
            Saved(automatic); // reset gives back the outlier filter's exclusions
        }
    }
}
