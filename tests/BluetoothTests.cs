using System;
using System.Diagnostics;
using System.Threading.Tasks;
using API.AccessoryService;
using API.AccessoryService.DialIndicators;
using API.Bluetooth;
using API.DeviceService;
using BleWin;
using Cysharp.Threading.Tasks;
using Host;
using Models;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Units and the dial indicator over Bluetooth (the units' scan and connect job is
    /// BasicHomeTests'): a unit that does not answer; the dial indicator's scan, reading and zero.
    /// </summary>
    public class BluetoothTests : IDisposable
    {
        public void Dispose()
        {
            BluetoothUnits.Wire();
            Environment.SetEnvironmentVariable(BleApiV2.PeripheralsVariable, null);
            UnitBleService.Instance.ShutdownImmediate();
        }

        [Fact]
        public void ACommandTheUnitLeavesUnansweredTimesOut()
        {
            // A unit on the radio that takes writes and never answers.
            BluetoothUnits.Wire();
            Environment.SetEnvironmentVariable(BleApiV2.PeripheralsVariable, "AA:BB:CC:00:00:01=VLM-0001");
            BleApiV2.SetPeripheralResponder((id, name, frame) => Task.FromResult<byte[]>(null));
            Assert.True(TestLoop.Run(() => UnitBleService.Instance.Initialize(default)).TryPick(out _, out var initFailure), initFailure?.Message);
            var unit = new UnitClient(BlePlatform.Adapter, new PeripheralId("AA:BB:CC:00:00:01"), UnitRole.Vlm);
            Assert.True(TestLoop.Run(() => unit.Connect(default)).TryPick(out _, out var connectFailure), connectFailure?.Message);

            var clock = Stopwatch.StartNew();
            var reply = TestLoop.Run(() => API.UnitCommands.UnitCommands.GetFirmwareVersion(unit, default));
            Assert.True(reply.TryError(out var failure));
            Assert.Equal("UnitCommandTimeout", failure.Name);
            // One wait of the command timeout (5 s): a transport failure is not retried.
            Assert.InRange(clock.ElapsedMilliseconds, 5000, 9000);
            Assert.Equal(UnitClientState.Ready, unit.State);
        }

        [Fact]
        public void TheDialIndicatorIsFoundConnectedReadAndZeroed()
        {
            Environment.SetEnvironmentVariable(BleApiV2.PeripheralsVariable, "AA:BB:CC:00:00:10=RF-CRAZY-01");
            BluetoothUnits.Wire();
            AppRun.Start("basic");
            var mock = UnityEngine.Object.FindFirstObjectByType<MockDevices>(FindObjectsInactive.Include);
            mock.SetDialIndicatorValue(0.25f);
            var dials = Accessories.Instance.DialIndicators;
            DialIndicatorDevice found = null;
            dials.StartScan(device => found = device).Forget();
            TestLoop.Run(() => UniTask.WaitUntil(() => found != null));
            Assert.True(TestLoop.Run(() => dials.Connect(found, default)).TryPick(out var dial, out var connectFailure), connectFailure?.Message);

            Assert.True(TestLoop.Run(() => dials.ReadValue(dial)).TryPick(out var before, out var readFailure), readFailure?.Message);
            Assert.Equal(0.25, before.Value.Value, 3);
            Assert.True(TestLoop.Run(() => dials.Zero(dial)).TryPick(out _, out _));
            // Zeroing is fire-and-forget: the dial takes its reply time to act on it.
            TestLoop.Run(() => UniTask.Delay(1000));
            mock.SetDialIndicatorValue(0.3f);
            Assert.True(TestLoop.Run(() => dials.ReadValue(dial)).TryPick(out var after, out _));
            Assert.Equal(0.05, after.Value.Value, 3);
            TestLoop.Run(() => dials.Disconnect(dial));
        }
    }
}
