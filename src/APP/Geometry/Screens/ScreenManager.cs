/*
 * Specializes the generic screen manager for the geometry app. It publishes itself as a static
 * `Instance`, supplies the measurement list as its flowing UI and wires the sidebar buttons. It
 * also moves the align-step indicator on each screen change. Two periodic loops refresh battery
 * and connection quality for the connected devices. Both loops share one cancellation source,
 * which `StartPeriodicTasks` creates and `StopPeriodicTasks` cancels and disposes.
 */
using System.Threading;
using APP.Geometry.Screen.FlowingUI;
using APP.Geometry.UI;
using Cysharp.Threading.Tasks;
using global::UI.Elements;
using global::Models;
using Libraries;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.Geometry.Screens
{
    public class ScreenManager : Libraries.ScreenManager<ScreenType>
    {
        private static readonly System.TimeSpan BATTERY_REFRESH_INTERVAL = System.TimeSpan.FromSeconds(30);
        private static readonly System.TimeSpan CONNECTION_QUALITY_REFRESH_INTERVAL = System.TimeSpan.FromSeconds(15);

        public static ScreenManager Instance { get; private set; }

        /// <summary>
        /// Each read of this property builds a new array and a new `ListMeasurement`, whose
        /// constructor subscribes to the models.
        /// </summary>
        public override FlowingScreenUI[] FlowingScreenUIs =>
        new FlowingScreenUI[]
        {
            new ListMeasurement()
        };

                private CancellationTokenSource _periodicTasksCancellation;
        private APP.Geometry.UI.AlignSteps _alignStepsContainer;

        public Notifications Notifications { get; private set; }

        protected override void Awake()
        {
            // `Instance` is assigned before `base.Awake` runs.
            Instance = this;
            base.Awake();
            _uiDocument.rootVisualElement.Q<SideBar>()?.Initialize(
                () =>
                {
                    // The first sidebar action opens Home when no screen is active, and Setup
                    // otherwise.
                    if (_activeScreen.ScreenType == ScreenType.None) SetActive(ScreenType.Home);
                    else SetActive(ScreenType.Setup);
                },
                () => { Debug.Log("Settings pressed"); }
            );

            Notifications = _uiDocument.rootVisualElement.Q<Notifications>();
        }

        protected override void OnChangeScreenType(ScreenType newScreenType)
        {
            // The step indicator is looked up lazily on the first screen change and cached after
            // that.
            if (_alignStepsContainer == null)
                _alignStepsContainer = _uiDocument.rootVisualElement.Q<AlignSteps>();
            
            if (newScreenType != ScreenType.Home) _alignStepsContainer?.SetActiveStep(newScreenType);
        }

        public void StartPeriodicTasks()
        {
            // Stopping first means repeated calls never leave two sets of loops running.
            StopPeriodicTasks();

            // Linking to the destroy token also cancels both loops when this object is destroyed.
            _periodicTasksCancellation = CancellationTokenSource.CreateLinkedTokenSource(this.GetCancellationTokenOnDestroy());
            CancellationToken cancellationToken = _periodicTasksCancellation.Token;

            PeriodicRunner.Run(BATTERY_REFRESH_INTERVAL, RefreshConnectedUnitsBattery, cancellationToken).Forget();
            PeriodicRunner.Run(CONNECTION_QUALITY_REFRESH_INTERVAL, RefreshConnectedUnitsConnectionQuality, cancellationToken).Forget();
        }

        public void StopPeriodicTasks()
        {
            _periodicTasksCancellation?.Cancel();
            _periodicTasksCancellation?.Dispose();
            _periodicTasksCancellation = null;
        }

        /// <summary>
        /// Refreshes both devices concurrently and skips any that is not connected, so the awaited
        /// task ends when both are done.
        /// </summary>
        private static async UniTask RefreshConnectedUnitsBattery(CancellationToken cancellationToken)
        {
            var devices = global::Models.Devices.Instance;

            await UniTask.WhenAll(
                RefreshBatteryIfConnected(devices.VLM),
                RefreshBatteryIfConnected(devices.VLS));

            async UniTask RefreshBatteryIfConnected(Device device)
            {
                if (!device.IsConnected)
                {
                    return;
                }

                await API.DeviceService.DeviceOperations.RefreshBattery(device, cancellationToken);
            }
        }

        private static async UniTask RefreshConnectedUnitsConnectionQuality(CancellationToken cancellationToken)
        {
            var devices = global::Models.Devices.Instance;

            await UniTask.WhenAll(
                RefreshConnectionQualityIfConnected(devices.VLM),
                RefreshConnectionQualityIfConnected(devices.VLS));

            async UniTask RefreshConnectionQualityIfConnected(Device device)
            {
                if (!device.IsConnected)
                {
                    return;
                }

                await API.DeviceService.DeviceOperations.RefreshConnectionQuality(device, cancellationToken);
            }
        }
    }
}
