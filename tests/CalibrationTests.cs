/*
 * Checks that the head selection's Connect button follows the selection: disabled at start,
 * enabled once a head entry is clicked, and disabled again when that entry is clicked a second
 * time.
 */
using Host;
using UnityEngine.UIElements;
using Xunit;

namespace Tests
{
    /// <summary>The Calibration controls' example, started through the host's scene.</summary>
    public class CalibrationTests
    {
        /// <summary>
        /// True only when the first button inside HeadSelection and all of its parents are enabled.
        /// </summary>
        private static bool ConnectEnabled() =>
            HostConsole.Find("HeadSelection").Q<Button>().enabledInHierarchy;

        [Fact]
        public void SelectingAHeadEnablesConnectAndDeselectingDisablesIt()
        {
            AppRun.Start("calibration");
            Assert.False(ConnectEnabled());
            AppRun.Click("1. VLM: BBCC000001");
            Assert.True(ConnectEnabled());
            AppRun.Click("1. VLM: BBCC000001");
            Assert.False(ConnectEnabled());
        }
    }
}
