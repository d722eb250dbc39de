using System;
using System.Diagnostics;
using System.Threading.Tasks;
using API.Bluetooth;
using API.DeviceService;
using BleWin;
using Cysharp.Threading.Tasks;
using Host;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Units over Bluetooth (the units' scan and connect job is BasicHomeTests', the dial indicator's
    /// BasicLiveTests'): a unit that does not answer.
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
    }
}
