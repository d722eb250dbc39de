/*
 * xUnit tests that start the app, then check demo startup, licence tiers from firmware pairs,
 * refusal of licence keys and settings persistence. Devices and the licence service are reached
 * through static Instance members, so state set in one step carries into the next assertions.
 * Order matters: startup or Initialize runs before each service is used.
 */
using System.Linq;
using API;
using API.SaveSystem;
using Models;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Units, demo mode, saving and the licence rules, through the project's own models.</summary>
    public class UnitsTests
    {
        /// <summary>The app as the host starts it; its MockDevices hold the two simulated units (battery 87 % and 92 %).</summary>
        private static Devices DevicesScene()
        {
            // Startup with "basic" runs before Devices.Instance is read, so the returned instance
            // is the started one.
            AppRun.Start("basic");
            return Devices.Instance;
        }

        [Fact]
        public void DemoStartupReadsFirmwareIdAndBatteryThroughTheSimulatedUnits()
        {
            var devices = DevicesScene();
            // Demo mode is switched on before the startup commands, so they go to the simulated
            // units; TestLoop.Run drives the operation and returns its result.
            devices.StartDemoMode();
            var startup = TestLoop.Run(() => devices.RunStartupCommands());
            // TryPick gives either the success value or the failure, whose message becomes the
            // assertion text.
            Assert.True(startup.TryPick(out _, out var failure), failure?.Message);
            Assert.Equal(DeviceFirmwareVersion.Demo, devices.VLM.FirmwareVersion);
            Assert.Contains("DEMO-VLM01", devices.VLM.FormattedIDAndFirmware);
            Assert.Contains("DEMO-VLS01", devices.VLS.FormattedIDAndFirmware);
            Assert.Equal(0.87, devices.VLM.Battery, 2);
            Assert.Equal(0.92, devices.VLS.Battery, 2);
        }

        [Fact]
        public void FirmwarePairGivesTheTierAndAMismatchIsRefused()
        {
            var licence = LicenseService.Instance;
            licence.Initialize();
            licence.SetDemo(false);
            // A matching Basic5 pair yields Master, which has SoftFoot but not SmartDistance.
            Assert.True(licence.ActivatePrimaryLicense(DeviceFirmwareVersion.Basic5, DeviceFirmwareVersion.Basic5).TryPick(out var tier, out _));
            Assert.Equal(LicenseType.Master, tier);
            Assert.True(licence.Features.Has(LicenseService.Feature.SoftFoot));
            Assert.False(licence.Features.Has(LicenseService.Feature.SmartDistance));
            // A Basic4 pair lowers the tier to Basic and removes SoftFoot.
            Assert.True(licence.ActivatePrimaryLicense(DeviceFirmwareVersion.Basic4, DeviceFirmwareVersion.Basic4).TryPick(out tier, out _));
            Assert.Equal(LicenseType.Basic, tier);
            Assert.False(licence.Features.Has(LicenseService.Feature.SoftFoot));
            // A mismatched pair returns an error, and the tier stays Basic from the last
            // successful activation.
            Assert.True(licence.ActivatePrimaryLicense(DeviceFirmwareVersion.Advanced, DeviceFirmwareVersion.Basic5).TryError(out _));
            Assert.Equal(LicenseType.Basic, licence.CurrentLicenseType);
        }

        [Fact]
        public void KeysForOtherUnitsAreRefused()
        {
            var devices = DevicesScene();
            // Fixed addresses let each key be checked against this particular pair.
            devices.VLM.Address = "AA:BB:CC:00:00:01";
            devices.VLS.Address = "AA:BB:CC:00:00:02";
            var licence = LicenseService.Instance;
            // The result is ignored; this call only sets the tier before keys are tried.
            licence.ActivatePrimaryLicense(DeviceFirmwareVersion.Basic5, DeviceFirmwareVersion.Basic5);
            // A well-formed extended key naming two other units is refused before any decoding.
            Assert.False(licence.ActivateKey("1234567890" + "ABCDEF1234" + "AAAAAAAAAAAAAAAAAAAAAA=="));
            // A well-formed key for this pair that the ids don't unlock is refused too.
            Assert.False(licence.ActivateKey("AAAAAAAAAAAAAAAAAAAAAA=="));
            Assert.False(licence.HasLicenseKey);
        }

        [Fact]
        public void RepositorySavesAndLoadsBackAndDemoWritesNothing()
        {
            // The save system is initialised before any repository is built.
            SaveSystem.Initialize();
            var repository = new PersistentMemoryRepository<SettingsDto>(new SettingsDto());
            repository.Save(new SettingsDto { filterVibrationLevel = 7 });
            Assert.Equal(7u, repository.Load(new SettingsDto()).filterVibrationLevel);
            // A save through the demo repository must leave the stored 7 unchanged, which the
            // second load from the first repository checks.
            var demo = new PersistentMemoryRepository<SettingsDto>(new SettingsDto(), ModelMode.Demo);
            demo.Save(new SettingsDto { filterVibrationLevel = 2 });
            Assert.Equal(7u, repository.Load(new SettingsDto()).filterVibrationLevel);
        }
    }
}
