using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;
using Xunit;

namespace Tests
{
    /// <summary>
    /// BasicAlignment's shaft runout (demo, and with units and a dial indicator), soft foot, thermal growth
    /// and live alignment, through the host's scene.
    /// </summary>
    public class BasicLiveTests
    {
        /// <summary>Demo with the dimensions set on the model (typing them is the setup job), then Continue to the setup.</summary>
        private static void StartDemoWithDimensions()
        {
            AppRun.Start("basic");
            AppRun.Click("Demo");
            var dimensions = Models.MeasurementSetup.Instance.Dimensions;
            dimensions.SetFieldValue(Models.DimensionsFields.BetweenUnits, 300);
            dimensions.SetFieldValue(Models.DimensionsFields.CouplingToVLM, 100);
            dimensions.SetFieldValue(Models.DimensionsFields.CouplingToFirstFootM, 200);
            dimensions.SetFieldValue(Models.DimensionsFields.BetweenFeetM, 400);
            AppRun.Click("Continue", 2000);
            Settle<APP.BasicAlignment.Screens.Setup.SetupScreen>();
        }

        /// <summary>
        /// Runs frames until the screen switch has ended: a switch can start after work on the thread
        /// pool (saving, the licence), which takes real time, not frames.
        /// </summary>
        private static void Settle<TScreen>()
        {
            var screens = Object.FindFirstObjectByType<APP.BasicAlignment.Screens.ScreenManager>();
            WaitFor(() => !screens.IsTransition && screens.CurrentState is TScreen);
        }

        /// <summary>Runs frames until the condition holds (the units' replies may take real time), ten seconds at most.</summary>
        private static void WaitFor(System.Func<bool> condition)
        {
            AppRun.Wait(100);
            AppRun.WaitUntil(condition, 10000);
        }

        /// <summary>A tap on a 3D object as the console gives it, with the pointer pressed over it for the screen's raycast.</summary>
        private static void Tap(string objectName)
        {
            Assert.True(HostConsole.Tap(objectName), $"no object '{objectName}'");
            var target = Scene.Objects.First(o => o.name == objectName);
            Pointer.current.Press(Camera.main.WorldToScreenPoint(target.transform.position));
            AppRun.Wait(100);
        }

        [Fact]
        public void ShaftRunoutInDemoSkipsTheDialogAndStoresTheSpreadOfAPosition()
        {
            AppRun.Start("basic");
            AppRun.Click("Demo");
            AppRun.Click("Continue", 2000);
            Settle<APP.BasicAlignment.Screens.Setup.SetupScreen>();
            AppRun.Click("Shaft runout", 2500);
            Assert.Contains("Button #MCardan \"---\"", AppRun.Show());
            AppRun.Click("MCardan", 1000);
            AppRun.Click("Measure", 4000);
            AppRun.Click("Stop", 1500);
            Assert.Contains("New measurement", AppRun.Show());
            AppRun.Click("Back", 1500);

            var runout = Models.PreAlignment.Instance.ShaftRunout.Positions[4];
            Assert.True(runout > 0f && runout <= 0.1f, $"runout {runout}");
            Assert.Contains($"Button #MCardan \"{runout.Value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}\"", AppRun.Show());
        }

        [Fact]
        public void SoftFootTapsAFootAndReadsItsLift()
        {
            StartDemoWithDimensions();
            AppRun.Click("Soft foot", 1500);
            Settle<APP.BasicAlignment.Screens.SoftFoot.SoftFootScreen>();
            AppRun.Wait(1000);
            Tap("2FootCorrection");
            AppRun.Wait(1000);
            // The demo unit's laser moves when its head turns, as it would when the loosened foot lifts the machine.
            Assert.True(HostConsole.Key("RightArrow"));
            AppRun.Wait(1000);
            var softFoot = Models.PreAlignment.Instance.SoftFoot;
            WaitFor(() => softFoot.Feet[2] is float value && value != 0f);
            Assert.Equal(2, softFoot.ActiveFoot);
            var lift = softFoot.Feet[2];
            Assert.True(lift.HasValue && lift.Value != 0f, $"lift {lift}");
            var marker = Scene.Objects.First(o => o.name == "2FootCorrection")
                .GetComponent<APP.BasicAlignment.Screens.SoftFoot.Views.FeetCorrection>();
            Assert.True(marker.IsActive);
            Assert.Equal(lift.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                marker.GetComponentInChildren<TMPro.TextMeshPro>().text);
            Assert.Null(softFoot.Feet[0]);

            // Confirmed and left: the panel goes once the camera is back on Setup; a second visit confirms foot 3.
            AppRun.Click(".confirm-soft-foot__confirm");
            AppRun.Click("Back", 3000);
            Assert.Null(HostConsole.Find(".container-confirm-soft-foot"));
            AppRun.Click("Soft foot", 1500);
            Settle<APP.BasicAlignment.Screens.SoftFoot.SoftFootScreen>();
            AppRun.Wait(1000);
            Tap("3FootCorrection");
            AppRun.Wait(2500);
            Assert.Equal(3, softFoot.ActiveFoot);
            AppRun.Click(".confirm-soft-foot__confirm");
            Assert.Null(softFoot.ActiveFoot);
        }

        /// <summary>What the result calculation is given (MeasurementSetup.ToEquipmentParameters is internal).</summary>
        private static Libraries.TelmeZaAlgorithms.EquipmentParameters Equipment() =>
            (Libraries.TelmeZaAlgorithms.EquipmentParameters)typeof(Models.MeasurementSetup)
                .GetMethod("ToEquipmentParameters", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(Models.MeasurementSetup.Instance, new object[] { Models.Settings.Instance.UnitType });

        /// <summary>Opens thermal growth from Dimensions and confirms a vertical offset of 1.5 on its pad.</summary>
        private static void EnterThermalGrowthOffset()
        {
            StartDemoWithDimensions();
            AppRun.Click("Dimensions", 1500);
            Settle<APP.BasicAlignment.Screens.DimensionsScreen>();
            AppRun.Click("Thermal growth", 2500);
            foreach (var key in new[] { "Num1", "Point", "Num5" }) AppRun.Click(key, 50);
            AppRun.Click("Confirm");
        }

        [Fact]
        public void ThermalGrowthEntryShiftsTheResults()
        {
            EnterThermalGrowthOffset();
            Assert.Contains("ResultField \"+1.50\"", AppRun.Show());

            var setup = Models.MeasurementSetup.Instance;
            Assert.Equal(1.5, setup.ThermalGrowth.VerticalOffset);
            var units = Models.Settings.Instance.UnitType;
            var equipment = Equipment();
            Assert.True(equipment.HasThermal);
            var projections = Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms.ConvertVectorsToProjections(
                new Libraries.TelmeZaAlgorithms.MeasurementVector(0.35, 0.7, 0.1), new Libraries.TelmeZaAlgorithms.MeasurementVector(0.22, 3.75, -0.2));
            var withThermal = Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms.CalculateMeasurementProjections(projections, equipment, units);
            equipment.Thermal = default;
            var without = Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms.CalculateMeasurementProjections(projections, equipment, units);
            Assert.Equal(without.VerticalOffset - 1.5, withThermal.VerticalOffset, 6);
            Assert.Equal(without.HorizontalOffset, withThermal.HorizontalOffset, 6);
        }

        [Fact]
        public void ThermalGrowthPadConfirmsALoneMinusAsZero()
        {
            EnterThermalGrowthOffset();
            // C, the sign and a backspace leave the minus alone: confirmed, it clears the offset as an
            // empty pad would.
            foreach (var key in new[] { "Cancel", "Sign", "Backspace" }) AppRun.Click(key, 50);
            AppRun.Click("Confirm");
            Assert.Equal(0, Models.MeasurementSetup.Instance.ThermalGrowth.VerticalOffset);
        }

        /// <summary>Demo, the dimensions, a Clock measurement, then Results and Live alignment with the heads at 12 o'clock.</summary>
        private static void StartLive()
        {
            BasicMeasureTests.StartMeasuring();
            BasicMeasureTests.MeasureClock();
            // Back from 3 to 12 o'clock: live alignment starts in the vertical plane.
            BasicMeasureTests.Turn("LeftArrow", 2);
            AppRun.Click("Results", 1500);
            Settle<APP.BasicAlignment.Screens.Results.ResultsScreen>();
            AppRun.Click("Live alignment", 6000);
        }

        private static Models.MockDevice DemoUnitM() =>
            Object.FindFirstObjectByType<Models.MockDevices>().InitializeBaseMockData().vlm;

        /// <summary>The first value shown (the live offset of the plane in view).</summary>
        private static string FirstValue() =>
            System.Text.RegularExpressions.Regex.Match(AppRun.Show(), "ResultField \"([^\"]*)\"").Groups[1].Value;

        [Fact]
        public void LiveAlignmentFollowsTheMachineChangesPositionAndSavesAControlResult()
        {
            StartLive();
            Assert.Contains("ChangePositionButton\n        Label \"Vertical\"", AppRun.Show().Replace("\r", ""));
            var before = FirstValue();
            // The demo unit's laser moves as the machine is moved.
            DemoUnitM().laserValue += 0.1f;
            WaitFor(() => FirstValue() != before);
            Assert.NotEqual(before, FirstValue());

            // The SmartControl gap: switched on, it follows the units' distance.
            AppRun.Click(".switch", 1000);
            var smartControl = Models.MeasurementSetup.Instance.SmartControl;
            WaitFor(() => smartControl.IsDistanceInitialized);
            // The demo units' distance (one setting for both) grows as the machines are moved apart.
            Object.FindFirstObjectByType<Models.MockDevices>()._distance += 3;
            WaitFor(() => smartControl.CurrentGap != 0);
            AppRun.Wait(500);
            Assert.Equal(3, smartControl.CurrentGap);
            Assert.Contains("Label \"3\"", AppRun.Show());

            AppRun.Click(".change-position-button", 500);
            Assert.Contains("Checking the units in the new position", AppRun.Show());
            Assert.True(HostConsole.Key("RightArrow"));
            AppRun.Wait(200);
            Assert.True(HostConsole.Key("RightArrow"));
            WaitFor(() => AppRun.Show().Contains("The check passed"));
            Assert.Contains("The check passed", AppRun.Show());
            AppRun.Click("Continue", 3000);
            Assert.Contains("ChangePositionButton\n        Label \"Horizontal\"", AppRun.Show().Replace("\r", ""));

            AppRun.Click("Report", 1000);
            AppRun.Click("Yes", 2000);
            var control = Assert.Single(Models.ResultsMeasurement.Instance.ControlResults.Values);
            Assert.Equal(Models.MeasurementMethodType.LiveAlignment, control.Info?.Type);
        }

        [Fact]
        public void PositionChangeWithTheHeadsLeftInPlaceFailsItsCheck()
        {
            StartLive();
            AppRun.Click(".change-position-button", 0);
            // The check waits half a minute for the heads to reach the new position.
            AppRun.Wait(40000);
            var screen = AppRun.Show();
            Assert.DoesNotContain("The check passed", screen);
            Assert.Contains("The check failed", screen);
            // The dialog's Back (the sidebar's Back comes first in the tree).
            AppRun.Click("Back #2", 2000);
            Assert.DoesNotContain("The check failed", AppRun.Show());
            Assert.Contains("ChangePositionButton\n        Label \"Vertical\"", AppRun.Show().Replace("\r", ""));
        }

        [Fact]
        public void ShaftRunoutWithUnitsConnectsTheDialIndicatorInItsDialogAndReadsIt()
        {
            try
            {
                BasicHomeTests.StartAndConnectUnits(peripherals: BasicHomeTests.StandInUnits + ",AA:BB:CC:00:00:10=RF-CRAZY-01");
                // The setup being saved meanwhile is written (New alignment reloads it).
                var setupFile = new System.IO.FileInfo(System.IO.Path.Combine(Application.persistentDataPath, "Data", "measurement_setup.txt"));
                WaitFor(() => { setupFile.Refresh(); return setupFile.Exists && setupFile.Length > 0; });
                AppRun.Click("New alignment");
                AppRun.Click("Continue", 1000);
                Settle<APP.BasicAlignment.Screens.Setup.SetupScreen>();

                AppRun.Click("Shaft runout", 1000);
                WaitFor(() => AppRun.Show().Contains("RF-CRAZY-01"));
                AppRun.Click("RF-CRAZY-01");
                WaitFor(() => AppRun.Show().Contains("Connected"));
                // The dialog's continue button (an icon button; its class names it).
                var next = HostConsole.Find(".accessory-connection__continue").Q<Button>();
                using (var click = ClickEvent.GetPooled()) { click.target = next; next.SendEvent(click); }
                AppRun.Wait(500);
                Settle<APP.BasicAlignment.Modules.ShaftRunout.ShaftRunoutScreen>();
                AppRun.Wait(2000);

                var dial = Object.FindFirstObjectByType<Models.MockDevices>(FindObjectsInactive.Include);
                dial.SetDialIndicatorValue(0.10f);
                AppRun.Click("SBottom", 1000);
                AppRun.Click("Measure", 1500);
                WaitFor(() => Models.PreAlignment.Instance.ShaftRunout.Minimum != null);
                dial.SetDialIndicatorValue(0.25f);
                WaitFor(() => Models.PreAlignment.Instance.ShaftRunout.Maximum is float max && max > 0.2f);
                AppRun.Click("Stop", 1500);
                Assert.Equal(0.15f, Models.PreAlignment.Instance.ShaftRunout.Positions[2].Value, 3);
                Assert.Null(Models.PreAlignment.Instance.ShaftRunout.Positions[0]);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable(BleWin.BleApiV2.PeripheralsVariable, null);
                API.DeviceService.UnitBleService.Instance.ShutdownImmediate();
            }
        }
    }
}
