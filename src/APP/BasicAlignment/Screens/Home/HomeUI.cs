/*
 * Builds the home screen of the basic alignment app and a device picker used while connecting.
 * HomeUI passes every constructor argument through CreateOptions into one options object for its
 * base class, adding handlers that read license, report, express and measuring-stand singletons.
 * SelectionDevices keeps one list per device kind and records the address picked in each. It
 * enables its continue button only when both lists have a pick, and the button then hands both
 * addresses to the connect callback.
 */
using System;
using System.Threading;
using APP.BasicAlignment.Express;
using API;
using Cysharp.Threading.Tasks;
using Libraries.TelmeZaAlgorithms;
using Models;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;
using static Libraries.I18n;

namespace APP.BasicAlignment.Screens.Home
{
    /// <summary>
    /// Specializes the shared home screen for this app. It fixes two-device selection, shows the
    /// express button, and turns on settings for units, precision and coupling.
    /// </summary>
    public class HomeUI : UI.Elements.HomeUI
    {
        private new const string
            StyleResource = "HomeUI"; // надо для верной работы конструкторов наследников, иначе в них будет Null

        /// <summary>
        /// These class names are public so SelectionDevices can give its content and button row the
        /// home screen's styles.
        /// </summary>
        public const string USSContent = "home__content";
        public const string USSButtonContainerDuo = "home-button-container-duo";
        public const string USSButtonContainerDuoSmallBtn = "home-button-container-duo__small";
        public const string USSButtonContainerDuoBigBtn = "home-button-container-duo__big";
        public const string USSExpressButton = "home-button-express";

        /// <summary>
        /// The parameterless constructor wires placeholder callbacks that only log or do nothing,
        /// an automatic connection type and a last alignment value of 0.
        /// </summary>
        public HomeUI()
            : this(
                ConnectionType.Auto,
                (_, _) => { },
                _ => { },
                () => Debug.Log("On new alignment"),
                () => Debug.Log("On continue alignment"),
                () => Debug.Log("On demo alignment"),
                () => Debug.Log("On main menu"),
                () => Debug.Log("On restart connection"),
                0
            )
        {
        }

        /// <summary>
        /// Forwards all arguments to CreateOptions. styleRes defaults to this class's own
        /// StyleResource constant, and a derived class can pass its own.
        /// </summary>
        public HomeUI(
            ConnectionType connectionType,
            Action<string, string> onConnect,
            Action<ModelMode> onSelectMode,
            Action onNew,
            Action onContinue,
            Action onDemo,
            Action onMainMenu,
            Action onRestartConnection,
            int lastDateAlignment,
            string styleRes = StyleResource
        ) : base(CreateOptions(
            connectionType,
            onConnect,
            onSelectMode,
            onNew,
            onContinue,
            onDemo,
            onMainMenu,
            onRestartConnection,
            lastDateAlignment,
            styleRes
        ))
        {
        }

        /// <summary>
        /// Binds the report button to WebApp.Instance.ShowReport. The singleton is read when this
        /// method is called, so it must exist by then.
        /// </summary>
        public static FlatButton CreateReportButton(bool enabled) => CreateReportButton(enabled, WebApp.Instance.ShowReport);

        /// <summary>
        /// Assembles the options handed to the base class. OnSelectMode turns StartMode.Demo into
        /// ModelMode value 1 and every other mode into 0. Lambda entries read their singletons each
        /// time they run, so report availability (any primary results), express licensing and
        /// spacer-shaft availability reflect the current state. The spacer check looks up the stand
        /// view only when the license feature is present. OnShowLicense, ShowReport and
        /// EnableExpress are fixed to the instances and license state present when the options are
        /// built, so those singletons must exist before construction.
        /// </summary>
        private static Options CreateOptions(
            ConnectionType connectionType,
            Action<string, string> onConnect,
            Action<ModelMode> onSelectMode,
            Action onNew,
            Action onContinue,
            Action onDemo,
            Action onMainMenu,
            Action onRestartConnection,
            int lastDateAlignment,
            string styleRes) => new()
        {
            ConnectionType = connectionType,
            DeviceSelectionMode = DeviceSelectionMode.TwoDevices,
            OnConnect = onConnect,

            OnSelectMode = mode => onSelectMode((ModelMode)((mode == StartMode.Demo) ? 1 : 0)),
            OnNew = onNew,
            OnContinue = onContinue,
            OnDemo = onDemo,
            OnMainMenu = onMainMenu,
            OnRestartConnection = onRestartConnection,
            OnShutdown = () => Bootstrap.Instance.ShutDownApplication().Forget(),

            // common
            LastDateAlignment = lastDateAlignment,
            StyleResource = styleRes,

            ShowExpressButton = true,
            OnShowLicense = LicenseService.Instance.IsDisabled ? null : WebApp.Instance.ShowLicense,
            CreateUserManualButton = CreateUserManualButton,
            ShowReport = WebApp.Instance.ShowReport,
            IsReportAvailable = () => ResultsMeasurement.Instance.PrimaryResults.Count > 0,
            IsExpressEnabled = () => LicenseService.Instance.Features.Has(LicenseService.Feature.ExpressMeasurement),
            EnableExpress = ExpressService.Instance.Enable,

            Settings = new SettingsOptions
            {
                ShowUnits = true,
                ShowPrecision = true,
                ShowCoupling = true,
                IsSpacerShaftAvailable = () =>
                    LicenseService.Instance.Features.Has(LicenseService.Feature.SpacerShaft) &&
                    global::Views.MeasuringStandView.MeasuringStandView.FindInstance().FeetsControl.IsAvailable,
                OnCouplingTypeApplied = couplingType =>
                {
                    // Applying a coupling type updates the setup dimensions first, then the stand
                    // view, and regenerates the result image last, after both have changed. The
                    // subscribe and unsubscribe hooks below attach to LicenseService.OnChanged, so
                    // a caller must remove the same handler it added.
                    MeasurementSetup.Instance.Dimensions.SetCouplingType(couplingType);
                    global::Views.MeasuringStandView.MeasuringStandView.Instance.SetupControl.ChangeCouplingType(couplingType);
                    WebApp.Instance.CreateResultImage();
                },
                SubscribeCouplingOptionsChanged = handler => LicenseService.Instance.OnChanged += handler,
                UnsubscribeCouplingOptionsChanged = handler => LicenseService.Instance.OnChanged -= handler
            }
        };

        /// <summary>
        /// Builds the user manual button with the class name inherited from the base home screen.
        /// </summary>
        private static VisualElement CreateUserManualButton()
        {
            var button = new UserManual.Btn(USSUserManualButton);
            // Hotfix
            if (LicenseService.Instance.IsDisabled) button.style.top = 0;
            return button;
        }
    }

    [UxmlElement]
    public partial class SelectionDevices : VisualElement
    {
        private const string USSSelectionDevices = "selection-devices";
        private const string USSList = "selection-devices__list";
        private const string USSSubListS = "selection-devices-sub-list--s";

        /// <summary>
        /// There is one list per device kind. _subListS holds Vls devices and _subListM holds every
        /// other kind, as routed by AddDevice.
        /// </summary>
        private ListItem _subListS;
        private ListItem _subListM;
        private FlatButton _connectButton;

        /// <summary>
        /// These start null and hold either an address or empty once a selection or clear has
        /// happened. UpdateConnectButton's IsNullOrEmpty covers both states.
        /// </summary>
        private string _selectedDeviceS;
        private string _selectedDeviceM;

        /// <summary>
        /// This constructor builds no children. Only the three-argument constructor creates the
        /// lists and the connect button that the other members use.
        /// </summary>
        public SelectionDevices()
        {
        }

        /// <summary>
        /// Lays out the scanning message and both device lists above a row with a home button and a
        /// continue button. The continue button reads both selected addresses when it is clicked,
        /// not when it is built.
        /// </summary>
        public SelectionDevices(Action<string, string> onConnect, Action onHome, VisualElement scanningMessage)
        {
            pickingMode = PickingMode.Ignore;
            usageHints = UsageHints.DynamicTransform;
            AddToClassList(USSSelectionDevices);
            AddToClassList(HomeUI.USSContent);

            VisualElement title = new VisualElement();
            VisualElement core = new VisualElement();
            // The ListItem stylesheet is attached to the list container so both sub-lists pick it
            // up.
            core.styleSheets.Add(Resources.Load<StyleSheet>("ListItem"));
            core.AddToClassList(USSList);

            _subListS = new ListItem(
                "VLS", Libraries.I18n.Current.home.SelectDevice, HandleSelectDeviceS,
                FormatDeviceName);
            _subListS.AddToClassList(USSSubListS);

            _subListM = new ListItem(
                "VLM", Libraries.I18n.Current.home.SelectDevice, HandleSelectDeviceM,
                FormatDeviceName);

            core.Add(_subListS);
            core.Add(_subListM);

            VisualElement buttonContainerDuo = new VisualElement();
            buttonContainerDuo.AddToClassList(HomeUI.USSButtonContainerDuo);

            FlatButton home = new(new Label(Current.common.sideBarCommon.HomeBtn), onHome, true,
                FlatButton.Color.Blue, HomeUI.USSButtonContainerDuoSmallBtn, "buttons/Home");

            // Starts disabled (false). UpdateConnectButton enables it once both lists have a
            // selection.
            _connectButton = new(new Label(Current.common.ContinueBtn), () => onConnect(_selectedDeviceS, _selectedDeviceM),
                false, FlatButton.Color.Green, HomeUI.USSButtonContainerDuoBigBtn, "");

            title.Add(scanningMessage);
            title.Add(core);
            buttonContainerDuo.Add(home);
            buttonContainerDuo.Add(_connectButton);
            Add(title);
            Add(buttonContainerDuo);
        }

        /// <summary>
        ///     Just Helper method!
        /// </summary>
        private async UniTaskVoid RandomAddDevices()
        {
            this.AddDevice(VlDeviceType.Vls, "09C3E73368");

            await UniTask.Delay(1000, false, PlayerLoopTiming.Update, CancellationToken.None);

            this.AddDevice(VlDeviceType.Vls, "09C3E73368");

            await UniTask.Delay(1000, false, PlayerLoopTiming.Update, CancellationToken.None);

            this.AddDevice(VlDeviceType.Vls, "09C3E73368");

            await UniTask.Delay(1000, false, PlayerLoopTiming.Update, CancellationToken.None);

            this.AddDevice(VlDeviceType.Vlm, "09C3E73368");

            await UniTask.Delay(100, false, PlayerLoopTiming.Update, CancellationToken.None);

            this.AddDevice(VlDeviceType.Vlm, "09C3E73368");
        }

        /// <summary>
        /// Vls devices go to the S list and any other type to the M list. recentlyConnected is
        /// passed through unchanged to the list item.
        /// </summary>
        public void AddDevice(VlDeviceType deviceType, string address, bool recentlyConnected = false)
        {
           (deviceType == VlDeviceType.Vls ? _subListS : _subListM)
                .AddItem(address, recentlyConnected);
        }

        /// <summary>
        /// Empties both lists and both selections, which always leaves the continue button
        /// disabled.
        /// </summary>
        public void ClearDevices()
        {
            _subListS.ClearItems();
            _subListM.ClearItems();
            _selectedDeviceS = string.Empty;
            _selectedDeviceM = string.Empty;
            UpdateConnectButton();
        }

        /// <summary>
        /// A null address is stored as empty, which disables the continue button.
        /// </summary>
        private void HandleSelectDeviceS(string address)
        {
            this._selectedDeviceS = address ?? string.Empty;
            UpdateConnectButton();
        }
        private void HandleSelectDeviceM(string address)
        {
            this._selectedDeviceM = address ?? string.Empty;
            UpdateConnectButton();
        }

        /// <summary>
        /// The button is enabled only when both addresses are non-empty. For example, an S pick
        /// with M still empty keeps it disabled.
        /// </summary>
        private void UpdateConnectButton()
        {
            _connectButton.SetEnabled(
                !string.IsNullOrEmpty(_selectedDeviceS) && !string.IsNullOrEmpty(_selectedDeviceM));
        }

        /// <summary>
        /// Display formatter for both lists. It drops the first two characters and removes every
        /// colon, so "xxA1:B2" shows as "A1B2". Substring needs the name to be at least two
        /// characters long.
        /// </summary>
        private static string FormatDeviceName(string name)
        {
            var str = name;
            return str.Substring(2, str.Length - 2).Replace(":", "");
        }
    }
}
