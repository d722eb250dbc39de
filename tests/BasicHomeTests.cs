/*
 * Drives the BasicAlignment app through the host's scene the way a user would: AppRun starts it,
 * clicks elements by their label and returns the rendered screen as text, and the tests then check
 * the models those clicks change. StartAndConnectUnits is the shared preparation, and the other
 * test classes reuse it. It resets the Bluetooth service, points the BLE layer at a peripheral
 * list held in an environment variable, wires the simulated units and connects two of them from
 * Home's list. Restart tests call Start again with keepData so that files saved in the first run
 * are read by the second. Dispose clears the variable and shuts the service down after every test,
 * so each test begins with no adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using API;
using API.DeviceService;
using BleWin;
using Host;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Models;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using ScreenManager = APP.BasicAlignment.Screens.ScreenManager;

namespace Tests
{
    /// <summary>BasicAlignment's Home jobs, started through the host's scene.</summary>
    public class BasicHomeTests : IDisposable
    {
        /// <summary>
        /// Comma-separated peripherals, each written as address=name; the first two addresses are
        /// the ones the connect test expects on the VLM and VLS clients.
        /// </summary>
        public const string StandInUnits = "AA:BB:CC:00:00:01=VLM-0001,AA:BB:CC:00:00:02=VLS-0002";

        /// <summary>Starts with the two stand-in units on the radio and connects them from Home's unit list, as a user does.</summary>
        internal static void StartAndConnectUnits(bool keepData = false, string peripherals = StandInUnits)
        {
            // A fresh start: the radio of an earlier run is gone.
            UnitBleService.Instance.ShutdownImmediate();
            // The variable must be set before Wire and Start so the radio sees these peripherals
            // when it comes up; with null, as in Dispose, Home shows no adapter.
            Environment.SetEnvironmentVariable(BleApiV2.PeripheralsVariable, peripherals);
            BluetoothUnits.Wire();
            AppRun.Start("basic", keepData);
            AppRun.Wait(1000);
            // A list label shows the unit's position and its address without the first byte and
            // colons, so "AA:BB:CC:00:00:01" appears as "BBCC000001"; each unit is clicked and
            // then its own select button, #1 before #2.
            AppRun.Click("1. BBCC000001");
            AppRun.Click("Select the unit #1");
            AppRun.Click("1. BBCC000002");
            AppRun.Click("Select the unit #2");
            AppRun.Click("Continue");
            // Polls for the notice instead of waiting a fixed time, because connecting lasts as
            // long as the simulated units take to answer.
            AppRun.WaitUntil(() => AppRun.Show().Contains("Units connected"));
            // The unit list slides away.
            AppRun.Wait(500);
        }

        /// <summary>The radio goes back to having no adapter, as the other tests expect.</summary>
        public void Dispose()
        {
            // xUnit makes a new instance for each test and disposes it afterwards, so a test that
            // sets the peripheral list never leaves it set for the next test.
            Environment.SetEnvironmentVariable(BleApiV2.PeripheralsVariable, null);
            UnitBleService.Instance.ShutdownImmediate();
        }

        [Fact]
        public void OpensOnHomeAndShowsTheMissingAdapter()
        {
            // No units are on the radio here, so Home must show the missing-adapter state next to
            // the Demo button.
            AppRun.Start("basic");
            AppRun.Wait(1000);
            var screen = AppRun.Show();
            Assert.Contains("NoAdapter", screen);
            Assert.Contains("\"Demo\"", screen);
        }

        [Fact]
        public void ScanFindsTheTwoUnitsAndConnectsThem()
        {
            StartAndConnectUnits();
            Assert.Contains("Units connected", AppRun.Show());
            // The first selected address is bound to VLM and the second to VLS, in the order they
            // were picked from the list.
            var devices = Devices.Instance;
            Assert.Equal("AA:BB:CC:00:00:01", devices.VLM.Client.PeripheralId.Value);
            Assert.Equal("AA:BB:CC:00:00:02", devices.VLS.Client.PeripheralId.Value);
            Assert.Contains("DEMO-VLM01", devices.VLM.FormattedIDAndFirmware);
        }

        [Fact]
        public void ConnectedUnitsAreMarkedRecentOnTheNextStart()
        {
            // A third peripheral is on the radio but never connected, so only the first two may
            // carry the recent marker after the restart.
            StartAndConnectUnits(peripherals: StandInUnits + ",AA:BB:CC:00:00:03=VLM-0003");
            // Drops the radio between runs; keepData on the next start keeps what the first run
            // stored about the connected units.
            UnitBleService.Instance.ShutdownImmediate();
            AppRun.Start("basic", keepData: true);
            AppRun.Wait(1000);
            // Finds the nth element tagged as recent and returns the text of the first Label in
            // its parent, or null when there is no nth recent item.
            string Recent(int nth) => HostConsole.Find($".list-item__item-recently #{nth}")?.parent.Q<Label>().text;
            Assert.Equal("1. BBCC000001", Recent(1));
            Assert.Equal("1. BBCC000002", Recent(2));
            Assert.Null(Recent(3));
            // The unconnected unit is still listed under its own label, only without the recent
            // marker.
            Assert.NotNull(HostConsole.Find("2. BBCC000003"));
        }

        [Fact]
        public void DemoGoesThroughTheSettingsPageToSetup()
        {
            AppRun.Start("basic");
            AppRun.Click("Demo");
            AppRun.Click("Continue", 1000);
            var screen = AppRun.Show();
            Assert.Contains("SideBar #SideBar", screen);
            Assert.Contains("\"Dimensions\"", screen);
            // Demo needs no units: it switches Devices to manual and the license to demo, and
            // Continue leads straight to setup.
            Assert.True(Devices.Instance.IsManual);
            Assert.True(LicenseService.Instance.IsDemo);
        }

        [Fact]
        public void BackRightAfterDemoShowsTheStartButtonsAgain()
        {
            AppRun.Start("basic");
            // Back while the settings page is still sliding in (330 ms).
            AppRun.Click("Demo", 50);
            // Demo is clicked with a 50 ms wait, so Back lands mid-slide; the 800 ms wait after
            // Back gives the slide time to finish before the screen is read.
            AppRun.Click("Back", 800);
            Assert.Contains("\"Demo\"", AppRun.Show());
        }

        [Fact]
        public void NewAlignmentClearsTheSavedSetupAndOpensSetup()
        {
            StartAndConnectUnits();
            // A non-zero value, so that the reset done by New alignment shows up as 0.
            MeasurementSetup.Instance.Dimensions.SetFieldValue(DimensionsFields.BetweenUnits, 400);
            AppRun.Click("New alignment");
            AppRun.Click("Continue", 1000);
            Assert.Contains("\"Dimensions\"", AppRun.Show());
            Assert.Equal(0, MeasurementSetup.Instance.Dimensions.GetField(DimensionsFields.BetweenUnits));
            // New alignment also stamps the last alignment date in Settings.
            Assert.NotNull(Settings.Instance.LastAlignmentDate);
        }

        [Fact]
        public void ContinueKeepsTheSavedAlignmentAcrossARestart()
        {
            StartAndConnectUnits();
            AppRun.Click("New alignment");
            AppRun.Click("Continue", 1000);
            // A tolerance chosen in this alignment (New alignment would reset it to Standard).
            Tolerances.Instance.SelectAccuracyGOST(ToleranceGOST.Accuracy.High);
            // Gives the chosen tolerance time to be stored before the restart below, which keeps
            // the data.
            AppRun.Wait(300);
            StartAndConnectUnits(keepData: true);
            // Continue alignment, unlike New alignment, keeps the stored tolerance, and the assert
            // below checks exactly that.
            AppRun.Click("Continue alignment", 1000);
            Assert.Contains("\"Dimensions\"", AppRun.Show());
            Assert.Equal(ToleranceGOST.Accuracy.High, Tolerances.Instance.SelectedAccuracyGOST);
        }

        [Fact]
        public void AConnectedMeasurementIsSavedThenReportedAndContinuedAfterARestart()
        {
            StartAndConnectUnits();
            AppRun.Click("New alignment");
            AppRun.Click("Continue", 1000);
            var dimensions = MeasurementSetup.Instance.Dimensions;
            // Every available dimension field is set to 200; ToArray builds the list of fields
            // before any value is set.
            foreach (var field in dimensions.GetAvailableFields().ToArray()) dimensions.SetFieldValue(field, 200);
            AppRun.Wait(300);
            AppRun.Click(".step #2"); // the top bar's measure step
            // Waits for the measurement page's button and for the transition to end, so the clock
            // clicks land on a settled screen.
            AppRun.WaitUntil(() => AppRun.Show().Contains("\"New measurement\"") && !ScreenManager.Instance.IsTransition);
            BasicMeasureTests.MeasureClock();
            var result = ResultsMeasurement.Instance.SelectedResult!.Value;
            var saved = System.IO.Path.Combine(Application.persistentDataPath, "Data", "results.txt");
            // Polls the results file under persistentDataPath until the result's Id appears, and
            // asserts that WaitUntil reported success instead of timing out.
            Assert.True(AppRun.WaitUntil(() => System.IO.File.ReadAllText(saved).Contains(result.Id)));

            // This restart keeps data, so Home must find the file written above.
            StartAndConnectUnits(keepData: true);
            // Home's Report holds the saved alignment.
            ReportTests.AssertHoldsResult(ReportTests.OpenReport(), result);
            AppRun.Click("Continue alignment");
            AppRun.WaitUntil(() => ScreenManager.Instance.CurrentState == ScreenManager.Instance.SetupScreen && !ScreenManager.Instance.IsTransition);
            AppRun.Click(".step #3", 3000); // the top bar's results step
            // The field shows the vertical offset with two decimals in invariant culture, e.g.
            // 0.123 shows as "0.12", so the restored result must render the same text.
            Assert.Contains($"ResultField \"{result.VerticalOffset.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}\"", AppRun.Show());
        }

        [Fact]
        public void HomeSettingsAreWrittenToTheSettings()
        {
            StartAndConnectUnits();
            AppRun.Click("New alignment");
            // Both choices are made on Home's settings before Continue; "0.001" maps to
            // ValuePrecision.Three.
            AppRun.Click("inch");
            AppRun.Click("0.001");
            AppRun.Click("Continue", 1000);
            Assert.Equal(Units.Inch, Settings.Instance.UnitType);
            Assert.Equal(ValuePrecision.Three, Settings.Instance.ValuesPrecision);
            // Spacer shaft is not in the Demo firmware tier, so only Standard is offered and applied.
            Assert.Equal(CouplingType.Standard, Settings.Instance.CouplingType);
        }

        [Fact]
        public void ChosenLanguageIsShownAtOnceAndKeptForTheNextStart()
        {
            AppRun.Start("basic");
            AppRun.Click("English");
            AppRun.Click(".ES");
            try
            {
                // The screen dump is the failure message, so a failed wait shows what was
                // rendered.
                Assert.True(AppRun.WaitUntil(() => AppRun.Show().Contains("\"Nueva alineación\"")), AppRun.Show());
                Assert.Contains("\"Español\"", AppRun.Show());
                // The choice is written in the background; the next start reads it.
                var saved = System.IO.Path.Combine(Application.persistentDataPath, "Data", "language.txt");
                // SpinUntil gives up after 3000 ms without failing; the restart below still checks
                // that Spanish was kept.
                System.Threading.SpinWait.SpinUntil(() => System.IO.File.Exists(saved) && System.IO.File.ReadAllText(saved).Contains("ES"), 3000);
                // With keepData, the restart reads the stored choice and shows Spanish labels at
                // once.
                AppRun.Start("basic", keepData: true);
                Assert.Contains("\"Nueva alineación\"", AppRun.Show());
                AppRun.Click("Español");
                AppRun.Click(".EN");
                Assert.True(AppRun.WaitUntil(() => AppRun.Show().Contains("\"New alignment\"")), AppRun.Show());
            }
            finally
            {
                // Switches back to English even when an assert fails, since later tests click
                // English labels.
                TestLoop.Run(() => I18n.ChangeLanguage(I18n.Languages.EN));
            }
        }

        [Fact]
        public void BackFromExpressAtOnceShowsHomeAgain()
        {
            AppRun.Start("basic");
            AppRun.Wait(1000);
            // No wait after Express, so Back is clicked while Home's panel is still leaving.
            AppRun.Click("Express", 0);
            // Waits only for the state to change, not for the transition to end.
            AppRun.WaitUntil(() => ScreenManager.Instance.CurrentState is APP.BasicAlignment.Express.ExpressSetupScreen);
            // Back while Home's panel is still sliding away.
            AppRun.Click("Back", 2500);
            Assert.IsType<APP.BasicAlignment.Screens.Home.HomeScreen>(ScreenManager.Instance.CurrentState);
            Assert.Contains("\"Demo\"", AppRun.Show());
            // The panel shown is the new one: the one that slid away is gone.
            Assert.Null(HostConsole.Find(".home--hidden"));
        }

        [Fact]
        public void ShutDownTurnsTheUnitsOffAndQuits()
        {
            StartAndConnectUnits();
            // Collects the peripheral id and the second frame byte, the command, of every frame
            // written to the units.
            var written = new List<(string Id, byte Command)>();
            // Wraps the simulated answer, so the units keep answering while each write is
            // recorded.
            BleApiV2.SetPeripheralResponder((id, name, frame) =>
            {
                written.Add((id, frame[1]));
                return BluetoothUnits.Answer(id, name, frame);
            });
            try
            {
                AppRun.Click("Shut down");
                // Shut down only sets Application.isQuitting here; the test process goes on.
                Assert.True(Application.isQuitting);
                // Command 26 is turn-off, written to both units.
                Assert.Contains(("AA:BB:CC:00:00:01", (byte)26), written);
                Assert.Contains(("AA:BB:CC:00:00:02", (byte)26), written);
            }
            finally
            {
                // Restores the plain responder and clears the quitting flag, so later tests get a
                // working radio and a running app.
                BluetoothUnits.Wire();
                Application.isQuitting = false;
            }
        }
    }
}
