/*
 * Keeps the two measuring units, VLS and VLM, as reactive Device models on one persistent
 * singleton, and drives how they are brought up. A Bluetooth session goes through
 * DevicesService.Connect and then runs the same startup command sequence on both units in
 * parallel, disconnecting if either step fails. Without Bluetooth the units are driven by
 * MockDevices in manual mode, and demo mode also binds mock command transports so unit commands
 * reach the mocks. Initialize must run before anything else, because it is where VLS and VLM are
 * created. CancelConnectionSource, the manual flag and the two mock clients are state shared
 * between these paths.
 */
using System;
using System.Threading;
using API.Bluetooth;
using API.DeviceService;
using API.UnitCommands;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using OneOf;
using OneOf.Types;
using UnityEngine;
using UniMob;

namespace Models
{
    /// <summary>
    /// VLS, VLM and CurrentDevice are [Value] members of an [Atom] model, so UniMob reactions built
    /// on Lifetime, like the one in BindDeviceRotations, can track them.
    /// </summary>
    [Atom]
    public class Devices : UniMobModelMB
    {
        /// <summary>
        /// Set only by the first instance that runs Initialize; any later instance destroys its own
        /// GameObject.
        /// </summary>
        public static Devices Instance { get; private set; }
        [Value] public Device VLS { get; private set; }
        [Value] public Device VLM { get; private set; }
        [Value] public Device CurrentDevice { get; set; }
        
        public MockDevices MockDevices
        {
            get { return _mockDevices; }
        }
        [SerializeField]
        private MockDevices _mockDevices;
        public bool IsManual
        {
            get { return _isManual; }
        }
        private bool _isManual = false;
        private UnitClient _mockVlmClient;
        private UnitClient _mockVlsClient;

        /// <summary>
        /// Each connection attempt captures this source's token at its start; a failed connect
        /// disposes the source and replaces it, so the next attempt starts with an uncancelled
        /// token.
        /// </summary>
        public CancellationTokenSource CancelConnectionSource = new();
        public bool IsStillConnected = false;
        [SerializeField]
        SideBarController _sideBarController;
        /// <summary>
        /// Any type other than Vlm returns VLS.
        /// </summary>
        public Device GetDevice(VlDeviceType type)
        {
            return type == VlDeviceType.Vlm
                ? VLM
                : VLS;
        }
        /// <summary>
        /// Calls onRotation whenever the angle of either unit changes; the returned action unbinds.
        /// </summary>
        public Action BindDeviceRotations(Action onRotation)
        {
            // The reaction tracks the pair of both angles and ignores its value, so a change to
            // either angle fires onRotation; the returned Deactivate stops it early, otherwise it
            // ends with Lifetime.
            return Atom.Reaction(Lifetime, () => (VLM.Angle, VLS.Angle), _ => onRotation()).Deactivate;
        }

        /// <summary>
        /// Only replaces the reference; nothing is enabled or bound until manual or demo mode
        /// starts.
        /// </summary>
        public void SetMock(MockDevices mock)
        {
            _mockDevices = mock; 
        }
        
        public override void Initialize()
        {
            // Destroy takes effect later, so execution continues, but the null check below keeps a
            // duplicate from touching Instance or the devices.
            if(Instance != null && Instance != this)
                Destroy(gameObject);
            
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
                // The devices are created only here, once, and every other member dereferences VLM
                // and VLS.
                VLS = new Device(Lifetime, VlDeviceType.Vls);
                VLM = new Device(Lifetime, VlDeviceType.Vlm);
            }
        }

        /// <summary>
        /// Returns true only when the Bluetooth connect succeeds and both units finish their
        /// startup commands; with useBluetooth false it enters manual mode and returns false.
        /// </summary>
        public async UniTask<bool> ConnectToExistingDevices(string vlsAddress, string vlmAddress, bool useBluetooth, Action goToHomeScreen = null)
        {
            var hasBluetoothConnection = false;
            var cancelConnectionToken = CancelConnectionSource.Token;

            if (!useBluetooth)
            {
                StartManualMode();
                return hasBluetoothConnection;
            }

            // Default callback for the service: go to the home screen through the side bar, or do
            // nothing if none is assigned.
            goToHomeScreen ??= () =>
            {
                if (_sideBarController == null)
                    return;

                _sideBarController.GoToHomeScreen();
            };

            var connected = await DevicesService.Connect(vlsAddress, vlmAddress, cancelConnectionToken, goToHomeScreen);
            connected.Switch(failure =>
            {
                hasBluetoothConnection = false;
                // The token captured above now belongs to the disposed source; the fresh source
                // serves later attempts.
                CancelConnectionSource.Dispose();
                RenewCancellationSource();
                Debug.Log(Failure.ToFailureString(failure, 105, nameof(ConnectToExistingDevices)));
            }, _ =>
            {
                hasBluetoothConnection = true;
            });

            if (!hasBluetoothConnection)
            {
                // A failed connect still calls Disconnect so the service is left without a partial
                // session.
                await DevicesService.Disconnect();
                return hasBluetoothConnection;
            }

            // Startup runs with the same token as the connect, so cancelling the source also stops
            // the startup commands.
            var startup = await RunStartupCommands(cancelConnectionToken);
            if (startup.TryError(out var failure))
            {
                Debug.Log(Failure.ToFailureString(failure, 118, nameof(ConnectToExistingDevices)));
                await DevicesService.Disconnect();
                return false;
            }
            return hasBluetoothConnection;
        }

        public void RenewCancellationSource()
        {
            CancelConnectionSource = new CancellationTokenSource();
        }

        public void StartManualMode()
        {
            // The flag is set before the null check, so manual mode is reported even when no mock
            // devices are assigned.
            _isManual = true;

            if (_mockDevices == null)
            {
                Debug.LogError("Null reference to mock devices!");
                return;
            }

            _mockDevices.Enable();
            var (vlsInfo, vlmInfo) = _mockDevices.InitializeBaseMockData();
            VLM.SetAngle(vlsInfo.rotation);
            VLS.SetAngle(vlmInfo.rotation);
            // Full battery and Excellent quality mark the units as usable; ClearUnitsMainInfo uses
            // -1 and None as the cleared values.
            VLM.Battery = VLS.Battery = 1;
            VLM.ConnectionQuality = VLS.ConnectionQuality = BluetoothConnectionQulaity.Excellent;

        }

        /// <summary>
        /// Demo mode is manual mode plus Demo firmware and mock transports, so unit commands are
        /// answered by the mocks.
        /// </summary>
        public void StartDemoMode()
        {
            StartManualMode();
            VLM.FirmwareVersion = DeviceFirmwareVersion.Demo;
            VLS.FirmwareVersion = DeviceFirmwareVersion.Demo;
            ActivateMockTransports();
        }

        public void StopManualMode()
        {
            DeactivateMockTransports();
            _isManual = false;
            _mockDevices.Disable();
        }

        private void ActivateMockTransports()
        {
            // When both units are already bound to the current mock clients this is a no-op, so
            // repeated demo starts are harmless.
            if (_mockVlmClient != null && _mockVlsClient != null
                && ReferenceEquals(VLM.Client, _mockVlmClient)
                && ReferenceEquals(VLS.Client, _mockVlsClient))
                return;

            // Drops any existing mock clients first, so the check below sees only clients that are
            // not mocks.
            DeactivateMockTransports();

            if (_mockDevices == null)
            {
                Debug.LogError("Null reference to mock devices!");
                return;
            }

            // Refuses to replace a bound real client rather than overwrite it.
            if (VLM.Client != null || VLS.Client != null)
            {
                Debug.LogError("Mock unit transports cannot be activated while real unit clients are bound.");
                return;
            }

            _mockVlmClient = new UnitClient(new MockUnitCommandTransport(_mockDevices, VLM));
            _mockVlsClient = new UnitClient(new MockUnitCommandTransport(_mockDevices, VLS));
            VLM.BindClient(_mockVlmClient);
            VLS.BindClient(_mockVlsClient);
        }

        private void DeactivateMockTransports()
        {
            // The fields are cleared before unbinding, so a reentrant call sees no mock clients;
            // each Disconnect runs fire-and-forget through Forget.
            var vlmClient = _mockVlmClient;
            var vlsClient = _mockVlsClient;

            _mockVlmClient = null;
            _mockVlsClient = null;

            if (vlmClient != null)
            {
                VLM.UnbindClient(vlmClient);
                vlmClient.Disconnect().Forget();
            }

            if (vlsClient != null)
            {
                VLS.UnbindClient(vlsClient);
                vlsClient.Disconnect().Forget();
            }
        }

        /// <summary>
        /// Starts both units together and waits for both; if both fail, the VLM failure is the one
        /// returned.
        /// </summary>
        public async UniTask<VLResult<bool, Failure>> RunStartupCommands(CancellationToken cancellationToken = default)
        {
            var (vlmStartup, vlsStartup) = await UniTask.WhenAll(
                RunStartupCommands(VLM, cancellationToken),
                RunStartupCommands(VLS, cancellationToken));

            if (vlmStartup.TryError(out var failure))
                return failure;

            if (vlsStartup.TryError(out failure))
                return failure;

            return true;
        }

        /// <summary>
        /// A unit that is not connected counts as success. Steps run in order: corrections, unit
        /// info, laser on, LDM power only for units with a distance check, battery, then connection
        /// quality; the first failure stops the sequence and is returned.
        /// </summary>
        internal static async UniTask<VLResult<bool, Failure>> RunStartupCommands(Device device, CancellationToken cancellationToken)
        {
            if (!device.IsConnected)
                return true;

            if ((await DeviceOperations.RefreshCorrections(device, cancellationToken)).TryError(out var failure))
                return failure;
            if ((await DeviceOperations.RefreshUnitInfo(device, cancellationToken)).TryError(out failure))
                return failure;
            if ((await UnitCommands.SetLaserState(device.Client, true, cancellationToken)).TryError(out failure))
                return failure;
            if (device.HasDistanceCheck)
            {
                // The LDM power state comes from the global Settings, not from the unit.
                if ((await DeviceOperations.ConfigureLDMPower(device, Settings.Instance.IsLDMTurnedOn,
                        cancellationToken)).TryError(out failure))
                    return failure;
            }
            if ((await DeviceOperations.RefreshBattery(device, cancellationToken)).TryError(out failure))
                return failure;
            if ((await DeviceOperations.RefreshConnectionQuality(device, cancellationToken)).TryError(out failure))
                return failure;

            return true;
        }

        /// <summary>
        /// Resets both units to placeholder values (battery -1, empty strings, Unknown firmware,
        /// None quality) and unbinds whatever client each holds.
        /// </summary>
        public void ClearUnitsMainInfo()
        {
            VLM.Battery = -1;
            VLS.Battery = -1;
            VLM.Address = "";
            VLS.Address = "";
            VLM.Firmware = "";
            VLS.Firmware = "";
            VLM.FirmwareVersion = DeviceFirmwareVersion.Unknown;
            VLS.FirmwareVersion = DeviceFirmwareVersion.Unknown;
            VLM.UnbindClient(VLM.Client);
            VLS.UnbindClient(VLS.Client);
            VLM.ConnectionQuality = BluetoothConnectionQulaity.None;
            VLS.ConnectionQuality = BluetoothConnectionQulaity.None;
        }

        /// <summary>
        /// Maps a firmware major version to a feature level, for example 3 or 4 gives Basic4, 6
        /// gives Advanced, and 2 or 7 gives Unknown.
        /// </summary>
        public static DeviceFirmwareVersion ParseFirmwareVersion(int majorVersion)
        {
            return majorVersion switch
            {
                1 => DeviceFirmwareVersion.Demo,
                3 or 4 => DeviceFirmwareVersion.Basic4,
                5 => DeviceFirmwareVersion.Basic5,
                6 => DeviceFirmwareVersion.Advanced,
                _ => DeviceFirmwareVersion.Unknown
            };
        }
    }
}
