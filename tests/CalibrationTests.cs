using Xunit;

namespace Tests
{
    /// <summary>The Calibration controls' example, started through the host's scene.</summary>
    public class CalibrationTests
    {
        [Fact]
        public void ShowsEachControlWithItsTexts()
        {
            AppRun.Start("calibration");
            var screen = AppRun.Show();
            foreach (var control in new[] { "CalibrationStatus", "Modal", "ErrorModal", "HeadSelection",
                         "SerialPortSelection", "ProcessControlButton", "Settings" })
            {
                Assert.Contains($"{control} #{control}", screen);
            }
            Assert.Contains("\"Inclinometer\"", screen);
            Assert.Contains("\"Error: Timeout\"", screen);
            Assert.Contains("\"Select a head\"", screen);
            Assert.Contains("\"1. Auto\"", screen);
        }
    }
}
