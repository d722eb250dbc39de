/*
 * Runs the home screen of the geometry flow. On entry it builds a HomeUI and attaches it to the
 * screen manager's root element. If the BLE service is not ready yet, it resets device state and
 * starts a Bluetooth scan that feeds found units into the UI's device list. The UI's callbacks
 * come back into this class to connect to the chosen units (switching to demo mode if that fails),
 * start or resume a GeometrySession, launch a demo, restart the scan, show the license or report,
 * or shut down. StartConnection and StopScanIfNeeded share _isScanning, so StopScan is called only
 * while a scan is known to be running. _pendingMeasurementType carries the settings choice into
 * new sessions.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using API;
using API.Bluetooth;
using API.DeviceService;
using APP.Geometry.Models;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Models;
using UI.Elements;

namespace APP.Geometry.Screens.Home
{
    public class HomeScreen : ScreenManager<ScreenType>.Screen
    {
        /// <summary>
        /// Created by ShowHome on entry and set to null on exit; the scan callback uses ?. so units
        /// found after exit are dropped.
        /// </summary>
        private HomeUI _homeUI;
        /// <summary>
        /// True from a successful BLE initialize until the scan task finishes or StopScanIfNeeded
        /// stops it.
        /// </summary>
        private bool _isScanning;
        /// <summary>
        /// Blocks a second shutdown while units and BLE are being turned off; it is never reset
        /// because the run ends with Application.Quit.
        /// </summary>
        private bool _isShuttingDown;
        /// <summary>
        /// Set by the settings radio group and read only when a new or demo session starts, so a
        /// continued session keeps its own type.
        /// </summary>
        private SetupModel.MeasurementType _pendingMeasurementType = SetupModel.MeasurementType.Plane;
        public override async UniTaskVoid OnScreenEnter()
        {
            gameObject.SetActive(true);
            ShowHome();
            
            await UniTask.NextFrame();

            // A ready BLE service keeps the existing connection and just reports success.
            // Otherwise manual mode and cached unit info are cleared before a fresh scan.
            if (IsReady)
            {
                _homeUI.SetStatus(HomeUI.Status.SUCCESS, "");
            }
            else
            {
                Devices.Instance.StopManualMode();
                Devices.Instance.ClearUnitsMainInfo();
                StartConnection().Forget();
            }
        }

        public override async UniTaskVoid OnScreenExit()
        {
            // The scan is stopped before the hide animation, so no more devices are added to a UI
            // that is being removed.
            StopScanIfNeeded();
            if (_homeUI != null)
            {
                await _homeUI.Hide();
                _homeUI.RemoveFromHierarchy();
                _homeUI = null;
            }

            gameObject.SetActive(false);
        }

        private void ShowHome()
        {
            _homeUI = new HomeUI(new HomeUI.Options
            {
                ConnectionType = HomeUI.ConnectionType.Manual,
                DeviceSelectionMode = HomeUI.DeviceSelectionMode.SingleDevice,
                OnConnect = OnConnect,
                OnNew = NewSession,
                OnContinue = ContinueSession,
                OnDemo = DemoSession,
                OnMainMenu = MainMenu,
                OnRestartConnection = () => RestartConnection().Forget(),
                OnShutdown = () => ShutDownApplication().Forget(),
                LastDateAlignment = GeometrySession.LastSessionUnix,
                ShowExpressButton = false,
                OnShowLicense = ShowLicense,
                ShowReport = ShowReport,
                IsReportAvailable = IsReportAvailable,
                Settings = new HomeUI.SettingsOptions
                {
                    ShowUnits = true,
                    ShowPrecision = false,
                    ShowCoupling = false,
                    CreateAdditionalSetting = CreateMeasurementTypeSetting
                },
            });
            ScreenManager.UIDocument.rootVisualElement.Add(_homeUI);
        }
        
        /// <summary>
        /// The radio index is cast straight to SetupModel.MeasurementType, so the choice order
        /// (Plane, Flange) must match the enum's numeric values.
        /// </summary>
        private VisualElement CreateMeasurementTypeSetting()
        {
            var reverseAssemblyRadioGroup = new RadioButtonGroup("",
                [
                    I18n.Current.geometry.measurementType.Plane, I18n.Current.geometry.measurementType.Flange
                ]);
            reverseAssemblyRadioGroup.RegisterValueChangedCallback(evt =>
            {
                _pendingMeasurementType = (SetupModel.MeasurementType)evt.newValue;
            });
            // The initial selection mirrors the pending type, so reopening settings shows the last
            // choice.
            reverseAssemblyRadioGroup.value = (int)_pendingMeasurementType;
            return HomeUI.CreateSettingBlock(I18n.Current.geometry.measurementType.Label,
                reverseAssemblyRadioGroup);
        }
        
        /// <summary>
        /// Renews the device cancellation source and initializes BLE before scanning. An initialize
        /// that fails, or that reports false, shows an error and starts no scan.
        /// </summary>
        private async UniTask StartConnection()
        {
            Devices.Instance.RenewCancellationSource();
            _homeUI.SetStatus(HomeUI.Status.SCANNING, "");
            var result = await UnitBleService.Instance.Initialize(default);
            if (!result.TryPick(out var initialized, out var initializationFailure) || !initialized)
            {
                // When initialize returns false without a failure, initializationFailure is null
                // and the generic Failed message is shown.
                _homeUI.SetStatus(HomeUI.Status.ERROR, initializationFailure?.Message ?? I18n.Current.home.messages.Failed);
                return;
            }

            _isScanning = true;
            // Each scan result becomes a UI entry: role Vlm maps to VlDeviceType.Vlm and every
            // other role to Vls. The continuation clears _isScanning when the scan task completes.
            UnitBleService.Instance.Scan(result =>
                _homeUI?.AddDevice(
                    result.Role == UnitRole.Vlm ? VlDeviceType.Vlm : VlDeviceType.Vls,
                    result.PeripheralId.Value), default)
                .ContinueWith(_ => _isScanning = false)
                .Forget();
        }

        /// <summary>
        /// Connects to the chosen addresses and passes a callback that reactivates the Home screen.
        /// On failure the app falls into demo mode, with the demo unit type taken from which
        /// address is empty. On success the firmware version is passed as both license arguments
        /// before the saved key is applied.
        /// </summary>
        async void OnConnect(string vlsAddress, string vlmAddress)
        {
            StopScanIfNeeded();
            var connected = await Devices.Instance.ConnectToExistingDevices(vlsAddress, vlmAddress, true,
                () =>
                {
                    ScreenManager.SetActive(ScreenType.Home).Forget();
                });
            if (connected == false)
            {
                // An empty vlsAddress selects a VLM demo, for example ("", "AA") gives Vlm, and
                // any other value gives Vls.
                EnterDemoMode(string.IsNullOrEmpty(vlsAddress) ? VlDeviceType.Vlm : VlDeviceType.Vls);
            }

            if (connected)
            {
                var firmwareVersion = Devices.Instance.CurrentDevice.FirmwareVersion;
                LicenseService.Instance.ActivatePrimaryLicense(firmwareVersion, firmwareVersion);
                LicenseService.Instance.ActivateSavedKeyForCurrentDevice();
            }

            // Status is SUCCESS in both branches, because a failed connection has already switched
            // to demo mode.
            _homeUI.SetStatus(HomeUI.Status.SUCCESS, "");
        }

        private void NewSession()
        {
            GeometrySession.StartNew(_pendingMeasurementType);
            ScreenManager.SetActive(ScreenType.Setup).Forget();
        }

        private void ContinueSession()
        {
            // A false return from Continue keeps the user on this screen with the failure status.
            if (!GeometrySession.Continue())
            {
                _homeUI.SetStatus(HomeUI.Status.ERROR, I18n.Current.home.messages.Failed);
                return;
            }
            ScreenManager.SetActive(ScreenType.Setup).Forget();
        }

        private void DemoSession() => DemoSessionAsync().Forget();
        
        /// <summary>
        /// Stops scanning, cancels any pending connection and disconnects, then yields once before
        /// demo devices are set up. A demo always starts as VLM with a new session of the pending
        /// type.
        /// </summary>
        private async UniTaskVoid DemoSessionAsync()
        {
            StopScanIfNeeded();
            Devices.Instance.CancelConnectionSource?.Cancel();
            await DevicesService.Disconnect();
            await UniTask.Yield();

            EnterDemoMode();
            GeometrySession.StartNew(_pendingMeasurementType);
            ScreenManager.SetActive(ScreenType.Setup).Forget();
        }

        /// <summary>
        /// Does not navigate; it only stops the scan and shows the failure status.
        /// </summary>
        private void MainMenu()
        {
            StopScanIfNeeded();
            _homeUI.SetStatus(HomeUI.Status.ERROR, I18n.Current.home.messages.Failed);
        }

        /// <summary>
        /// Repeats the not-ready branch of OnScreenEnter, but disconnects the current units first.
        /// </summary>
        private async UniTask RestartConnection()
        {
            _homeUI.SetStatus(HomeUI.Status.SCANNING, "");
            StopScanIfNeeded();
            await DevicesService.Disconnect();
            Devices.Instance.StopManualMode();
            Devices.Instance.ClearUnitsMainInfo();

            await StartConnection();
        }

        /// <summary>
        /// The demo device becomes the current one; only Vls selects VLS, and any other value
        /// selects VLM.
        /// </summary>
        void EnterDemoMode(VlDeviceType deviceType = VlDeviceType.Vlm)
        {
            Devices.Instance.StartDemoMode();
            Devices.Instance.CurrentDevice = deviceType == VlDeviceType.Vls
                ? Devices.Instance.VLS
                : Devices.Instance.VLM;
        }

        private void StopScanIfNeeded()
        {
            if (!_isScanning)
            {
                return;
            }

            UnitBleService.Instance.StopScan();
            _isScanning = false;
        }

        /// <summary>
        /// Static: readiness is read from the shared BLE service, not from this screen's state.
        /// </summary>
        static bool IsReady => UnitBleService.Instance.IsReady;

        private void ShowLicense()
        {
            if (WebApp.Instance != null)
                WebApp.Instance.ShowLicense();
            else
                Debug.LogWarning("License UI is not configured for Geometry scene.");
        }

        /// <summary>
        /// The report button becomes available only once ResultModel holds a result.
        /// </summary>
        private bool IsReportAvailable() => ResultModel.Instance.Result != null;

        private void ShowReport()
        {
            ShowReportAsync().Forget();
        }

        /// <summary>
        /// The result image is created and awaited before the report that shows it is opened.
        /// </summary>
        private static async UniTask ShowReportAsync()
        {
            await WebApp.Instance.CreateResultImage();
            WebApp.Instance.ShowReport();
        }

        /// <summary>
        /// Connection recovery is stopped before the units are turned off. Failures from turning
        /// units off or from shutting down BLE are only logged, and the application quits anyway.
        /// </summary>
        private async UniTask ShutDownApplication()
        {
            if (_isShuttingDown)
                return;

            _isShuttingDown = true;
            StopScanIfNeeded();
            DevicesService.StopConnectionRecovery();

            var offStatusResult = await DeviceOperations.TurnOffUnits(Devices.Instance, default);
            // This TryPick overload returns true when the result holds a failure.
            if (offStatusResult.TryPick(out var failure))
                Debug.Log(Failure.ToFailureString(failure));

            var shutdownResult = await UnitBleService.Instance.Shutdown(default);
            if (!shutdownResult.TryPick(out _, out var bleShutdownFailure))
                Debug.Log(Failure.ToFailureString(bleShutdownFailure));

            Application.Quit();
        }
    }
}
