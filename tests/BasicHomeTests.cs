using Xunit;

namespace Tests
{
    /// <summary>BasicAlignment's Home jobs, started through the host's scene.</summary>
    public class BasicHomeTests
    {
        [Fact]
        public void OpensOnHomeAndShowsTheMissingAdapter()
        {
            AppRun.Start("basic");
            AppRun.Wait(1000);
            var screen = AppRun.Show();
            Assert.Contains("NoAdapter", screen);
            Assert.Contains("\"Demo\"", screen);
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
            Assert.True(Models.Devices.Instance.IsManual);
            Assert.True(API.LicenseService.Instance.IsDemo);
        }
    }
}
