using System.Linq;
using APP.BasicAlignment.Screens;
using Host;
using Models;
using UnityEngine.UIElements;
using Xunit;

namespace Tests
{
    /// <summary>BasicAlignment's setup jobs (dimensions, coupling, RPM, tolerances, express, settings), started through the host's scene.</summary>
    public class BasicSetupTests
    {
        /// <summary>Demo, Continue: the setup hub, past its screen transition.</summary>
        private static void StartSetup()
        {
            AppRun.Start("basic");
            AppRun.Click("Demo");
            AppRun.Click("Continue");
            ReachSetup();
        }

        /// <summary>
        /// Runs frames until the setup screen is in and its transition over: starting the demo units
        /// runs on the thread pool, so this takes up to 30 s of real time.
        /// </summary>
        private static void ReachSetup() => WaitFor(() =>
            ScreenManager.Instance.CurrentState == ScreenManager.Instance.SetupScreen && !ScreenManager.Instance.IsTransition);

        private static void WaitFor(System.Func<bool> condition)
        {
            AppRun.WaitUntil(condition, 30000);
            AppRun.Wait(500);
        }

        /// <summary>Express setup's Continue, then a Smart Spin measurement turning the demo heads a full turn.</summary>
        private static void MeasureFromExpressSetup()
        {
            AppRun.Click("Continue", 2500);
            AppRun.Click("Measure", 1000);
            for (var i = 0; i < 8; i++)
            {
                HostConsole.Key("RightArrow");
                AppRun.Wait(700);
            }
            AppRun.Click("Stop", 1000);
            // The result is computed on the thread pool.
            WaitFor(() => ResultsMeasurement.Instance.NumberOfAllResults > 0 && !Measurement.Instance.IsLoading);
        }

        /// <summary>Types a number on the shown num pad and confirms it.</summary>
        private static void Enter(string number)
        {
            foreach (var c in number) AppRun.Click(c == '.' ? "Point" : "Num" + c, 50);
            AppRun.Click("Confirm", 100);
        }

        private static string PadText => ((Label)HostConsole.Find("Text")).text;

        /// <summary>Whether the action button captioned so is enabled.</summary>
        private static bool IsEnabled(string caption) => HostConsole.Find(caption).parent.Q<Button>().enabledInHierarchy;

        [Fact]
        public void SetupHubEnablesMeasureOnlyWhenTheDimensionsAreFilled()
        {
            StartSetup();
            Assert.True(IsEnabled("Dimensions"));
            Assert.False(IsEnabled("Measure"));
            Assert.False(IsEnabled("Soft foot"));
        }

        [Fact]
        public void DimensionsAreEnteredWithTheNumPadAndTabs()
        {
            StartSetup();
            AppRun.Click("Dimensions", 1500);
            // Smart distance is not a demo feature: no button to read it from the units.
            Assert.Null(HostConsole.Find(".update-smart-distance-btn"));
            Enter("400");
            // BetweenUnits fills CouplingToVLM with its half; the first digit typed replaces it.
            Assert.Equal("200", PadText);
            Enter("150");
            Enter("300");
            AppRun.Click("1", 100);
            Assert.Equal(DimensionsFields.BetweenUnits, DimensionsScreen.Instance.ActiveFieldName);
            Assert.Equal("400", PadText);
            AppRun.Click("4", 100);
            // A sign on the cleared pad has nothing to toggle.
            AppRun.Click("Cancel", 50);
            AppRun.Click("Sign", 50);
            Assert.Equal("", PadText);
            Enter("500");
            AppRun.Wait(1500);
            var dimensions = MeasurementSetup.Instance.Dimensions;
            Assert.Equal(new[] { 400.0, 150, 300, 500 }, dimensions.GetAvailableFields().Select(f => dimensions.GetField(f)));
            Assert.True(IsEnabled("Measure"));
        }

        [Fact]
        public void ALoneMinusOnTheNumPadIsConfirmedAsZero()
        {
            StartSetup();
            AppRun.Click("Dimensions", 1500);
            // A digit, its sign and a backspace leave the minus alone: confirmed, it is stored as an
            // empty pad would be, and the next field comes up.
            foreach (var key in new[] { "Num4", "Sign", "Backspace" }) AppRun.Click(key, 50);
            Assert.Equal("-", PadText);
            AppRun.Click("Confirm", 100);
            Assert.Equal(DimensionsFields.CouplingToVLM, DimensionsScreen.Instance.ActiveFieldName);
            Assert.Equal(0, MeasurementSetup.Instance.Dimensions.GetField(DimensionsFields.BetweenUnits));
        }

        [Fact]
        public void CouplingDiameterIsStoredAndLeadsBackToSetup()
        {
            // A locale with a decimal comma.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                StartSetup();
                AppRun.Click("Dimensions", 1500);
                AppRun.Click("Coupling", 1500);
                Enter("12.5");
                AppRun.Wait(1500);
                Assert.Equal(12.5f, MeasurementSetup.Instance.Coupling);
                Assert.IsType<APP.BasicAlignment.Screens.Setup.SetupScreen>(ScreenManager.Instance.CurrentState);
                // Opened again, the pad shows the stored diameter.
                AppRun.Click("Dimensions", 1500);
                AppRun.Click("Coupling", 1500);
                Assert.Equal("12.5", PadText);
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void RpmIsOfferedWithoutThermalGrowthAndLeadsToTolerances()
        {
            StartSetup();
            AppRun.Click("Dimensions", 1500);
            // The demo licence has thermal growth in the RPM slot; a licence without it offers the RPM.
            Assert.Null(HostConsole.Find("Rotation"));
            API.LicenseService.Instance.SetDemo(false);
            AppRun.Click("Back", 1500);
            AppRun.Click("Dimensions", 1500);
            AppRun.Click("Rotation", 1500);
            // The pad opens on the current 1500 rpm; C clears it.
            AppRun.Click("Cancel", 50);
            Enter("3000");
            AppRun.Wait(1500);
            Assert.Equal(3000f, MeasurementSetup.Instance.Rpm);
            Assert.Contains("<b>3000</b> rpm", AppRun.Show());
        }

        [Fact]
        public void GostAccuracyAndStandardCardsAreChosen()
        {
            StartSetup();
            AppRun.Click("Dimensions", 1500);
            AppRun.Click("Tolerances", 1500);
            var tolerances = Models.Tolerances.Instance;
            // At 1500 rpm the high accuracy row reads 0.08 mm offset and 0.05 angularity.
            AppRun.Click("0.05");
            Assert.Equal(ToleranceGOST.Accuracy.High, tolerances.SelectedAccuracyGOST);
            AppRun.Click("Standard");
            // Past 6000 rpm the last range is doubled; with a 50 mm coupling its 0.16 angularity reads 0.08, converted once.
            MeasurementSetup.Instance.Rpm = 7000;
            MeasurementSetup.Instance.Coupling = 50;
            Assert.Equal(0.08f, tolerances.SelectedTolerance.AcceptableFissure, 5);
            AppRun.Click("3000 - 4000");
            Assert.Equal(Models.Tolerances.ToleranceType.Standard, tolerances.SelectedToleranceType);
            Assert.Equal(0.08f, tolerances.SelectedTolerance.AcceptableOffset);
        }

        [Fact]
        public void CustomToleranceIsAddedWithAnEmptyValueAndDeleted()
        {
            StartSetup();
            AppRun.Click("Dimensions", 1500);
            AppRun.Click("Tolerances", 1500);
            AppRun.Click("Standard");
            AppRun.Click(".standard__add-button", 600);
            // Cancelled and opened again at once, the dialog stays open.
            AppRun.Click(".cancel-button", 100);
            AppRun.Click(".standard__add-button", 600);
            AppRun.Set("ToleranceLabel", "Pump");
            AppRun.Click("AcceptableOffset", 50);
            foreach (var key in new[] { "Num0", "Point", "Num3", "Confirm", "Cancel" }) AppRun.Click(key, 50);
            // The acceptable angularity is left empty: it is stored as 0.
            AppRun.Click(".home-button--color-Green", 600);
            var added = Models.Tolerances.Instance.Personalized.Values.Single();
            Assert.Equal(("Pump", 0.3f, 0f), (added.Name, added.AcceptableOffset, added.AcceptableFissure));
            Assert.Contains("Pump", AppRun.Show());

            AppRun.Click(".standard-card__menu");
            AppRun.Click("Delete", 600);
            Assert.Empty(Models.Tolerances.Instance.Personalized);
            Assert.DoesNotContain("Pump", AppRun.Show());
        }

        [Fact]
        public void ExpressReadsTheDistanceMeasuresAndEndsInAlignment()
        {
            AppRun.Start("basic");
            AppRun.Wait(1000);
            // Without an adapter Express starts the demo units.
            AppRun.Click("Express");
            ReachSetup();
            Assert.True(APP.BasicAlignment.Express.ExpressService.IsEnabled);
            var dimensions = MeasurementSetup.Instance.Dimensions;
            Assert.Equal(new[] { DimensionsFields.BetweenUnits, DimensionsFields.CouplingToVLM }, dimensions.GetAvailableFields());
            // Smart distance: the button beside Continue reads the units' distance.
            AppRun.Click(".btn-icon--color-Transparent", 1000);
            Assert.Equal((100.0, 50.0), (dimensions.GetField(DimensionsFields.BetweenUnits), dimensions.GetField(DimensionsFields.CouplingToVLM)));
            Assert.Equal("100", Views.MeasuringStandView.MeasuringStandView.Instance.SetupControl.GetDimensionFieldByName(DimensionsFields.BetweenUnits).Value);

            MeasureFromExpressSetup();
            Assert.True(IsEnabled("Results"));
            AppRun.Click("Alignment");
            ReachSetup();
            Assert.False(APP.BasicAlignment.Express.ExpressService.IsEnabled);
            Assert.IsType<APP.BasicAlignment.Screens.Setup.SetupScreen>(ScreenManager.Instance.CurrentState);
        }

        [Fact]
        public void ExpressSetupKeepsItsContinueWhenComingBackAtOnce()
        {
            AppRun.Start("basic");
            AppRun.Wait(1000);
            AppRun.Click("Express");
            ReachSetup();
            // Back while the express setup's buttons are still sliding away.
            AppRun.Click("Continue", 100);
            AppRun.Click("Back", 2500);
            Assert.IsType<APP.BasicAlignment.Express.ExpressSetupScreen>(ScreenManager.Instance.CurrentState);
            Assert.Contains("Label \"Continue\"", AppRun.Show());
            Assert.NotNull(HostConsole.Find(".update-smart-distance-btn"));
            // Back to Home leaves express.
            AppRun.Click("Back", 1500);
            Assert.False(APP.BasicAlignment.Express.ExpressService.IsEnabled);
        }

        [Fact]
        public void ChangedDimensionsAskWhetherToRecalculateTheResults()
        {
            AppRun.Start("basic");
            AppRun.Wait(1000);
            AppRun.Click("Express");
            ReachSetup();
            AppRun.Click(".btn-icon--color-Transparent", 1000);
            MeasureFromExpressSetup();
            AppRun.Click("Alignment");
            ReachSetup();
            AppRun.Click("Dimensions", 1500);
            AppRun.Click("1", 100);
            AppRun.Click("Cancel", 50);
            Enter("200");
            // The modal turns active after 50 ms of real time (Task.Delay); only an active modal closes.
            System.Threading.Thread.Sleep(100);
            AppRun.Wait(100);
            var dimensions = MeasurementSetup.Instance.Dimensions;
            Assert.Contains("Recalculate results?", AppRun.Show());
            // The pad's C key is the first "Cancel", the modal's button the second.
            AppRun.Click("Cancel #2", 600);
            Assert.Equal(100.0, dimensions.GetField(DimensionsFields.BetweenUnits));
            Assert.DoesNotContain("Recalculate results?", AppRun.Show());
            AppRun.Click("Confirm", 100);
            System.Threading.Thread.Sleep(100);
            AppRun.Click("Recalculate all", 1500);
            Assert.Equal(200.0, dimensions.GetField(DimensionsFields.BetweenUnits));
            Assert.Equal(DimensionsFields.CouplingToVLM, DimensionsScreen.Instance.ActiveFieldName);
        }

        [Fact]
        public void SettingsModalSetsTheVibrationFilterAndTheDevLog()
        {
            StartSetup();
            // On the dimensions screen the dev log's switch is the only small switch shown.
            AppRun.Click("Dimensions", 1500);
            AppRun.Click("Settings", 600);
            var screen = AppRun.Show();
            Assert.Contains("DEMO-VLM01 (ver. 1.0.0)", screen);
            Assert.Contains("Software version", screen);
            // The level starts at its minimum, 1, where decreasing is disabled.
            Assert.False(HostConsole.Find(".counter__controls-decrement").enabledInHierarchy);
            AppRun.Click(".counter__controls-increment", 50);
            AppRun.Click(".counter__controls-increment", 50);
            Assert.Equal(3u, Settings.Instance.VibrationFilterLevel);
            AppRun.Click(".switch--size-small");
            Assert.True(Settings.Instance.UseDevLog);
            Assert.Contains("<b>MeasureParams</b>", AppRun.Show());
        }

        [Fact]
        public void SidebarAndStepsBarMoveBetweenScreens()
        {
            StartSetup();
            AppRun.Click("Dimensions", 1500);
            Assert.Contains("\"Tolerances\"", AppRun.Show());
            // The steps bar's first step is Setup.
            AppRun.Click(".step", 1500);
            Assert.IsType<APP.BasicAlignment.Screens.Setup.SetupScreen>(ScreenManager.Instance.CurrentState);
            AppRun.Click("Home", 1500);
            Assert.IsType<APP.BasicAlignment.Screens.Home.HomeScreen>(ScreenManager.Instance.CurrentState);
        }
    }
}
