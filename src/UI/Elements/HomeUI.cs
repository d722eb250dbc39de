using System;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.Internationalization;
using Libraries.TelmeZaAlgorithms;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    public partial class HomeUI : VisualElement, IHomeConnectionView
    {
        private const string DefaultStyleResource = "HomeUI";

        private const string USSHome = "home";
        private const string USSHidden = "home--hidden";

        private const string USSLogo = "home__logo";

        private const string USSDevices = "home__devices";

        private const string USSRestartConnection = "home__restart-connection";
        private const string USSShutDown = "home__shut-down";
        private const string USSRestartConnectionHidden = "home__restart-connection--hidden";

        private const string USSContinueDate = "home-continue-date";
        private const string USSContinueDateText = "home-continue-date__text";

        private const string USSContentContainer = "home__content-container";
        public const string USSContent = "home__content";

        private const string USSMessage = "home-message";

        private const string USSMessageIcon = "home-message__icon";

        public const string USSButtonContainerDuo = "home-button-container-duo";
        public const string USSButtonContainerDuoSmallBtn = "home-button-container-duo__small";
        public const string USSButtonContainerDuoBigBtn = "home-button-container-duo__big";
        
        public const string USSExpressButton = "home-button-express";

        private const string USSButtonsStart = "home-buttons-start";

        private const string USSMessageSettings = "home-message-settings";

        private const string USSSetting = "home-setting";
        private const string USSSettingCaption = "home-setting__caption";
        private const string USSSettingTypeAlignment = "home-setting-type-alignment";

        public const string USSUserManualButton = "home__manual-btn";

        private int _lastDateAlignment;
        private ActionButton _restartConnection;
        private VisualElement _userManualButton;
        private ActionButton _licenseButton;
        private ActionButton _shutDown;

        private VisualElement _contentContainer;

        private SelectionDevices _selectionDevices;

        private VisualElement _startContent;
        private VisualElement _settingContent;

        private VisualElement _messageContainer;
        private VisualElement _connectingMessage;
        private VisualElement _scanningMessage;
        private VisualElement _successMessage;

        private VisualElement _errorMessage;

        private Button _newButton;
        private Button _expressButton;
        private Button _continueButton;
        private Button _reportButton;
        private FlatButton _demoButton;

        private DeviceMonitor _deviceS;
        private DeviceMonitor _deviceM;

        private VisualElement _couplingTypeSetting;
        private VisualElement _couplingTypeSelection;
        private RadioButtonGroup _radioButtonCouplingTypeSelection;

        private System.Collections.Generic.List<Action> _unBind = new();

        private Screen _currentScreen = Screen.START;

        private System.Collections.Generic.Dictionary<Screen, VisualElement> _screens;

        private Status _currentStatus = Status.SCANNING;

        private Action _onStart;
        private Action _onDemo;
        private Action _onNew;

        private Action<StartMode> _onSelectMode;

        private ConnectionType _connectionType;

        private Options _options;

        private bool _isMobile;

        private bool _isHidding;

        public HomeUI() : this(new Options
        {
            ConnectionType = ConnectionType.Auto,
            OnNew = () => Debug.Log("On new alignment"),
            OnContinue = () => Debug.Log("On continue alignment"),
            OnDemo = () => Debug.Log("On demo alignment"),
            OnMainMenu = () => Debug.Log("On main menu"),
            OnRestartConnection = () => Debug.Log("On restart connection"),
        })
        {
        }

        /// <summary>
        /// Builds the three pages (SCANNING in Manual mode, START, SETTING), showing SCANNING in
        /// Manual mode and START otherwise, the logo, the restart, shut-down, licence and manual
        /// buttons and the language picker.
        /// </summary>
        public HomeUI(Options options)
        {
            _options = options;
            _connectionType = options.ConnectionType;
            _onNew = options.OnNew;
            _onDemo = options.OnDemo;
            _onSelectMode = options.OnSelectMode;
            // Set before CreateStartContent, which reads the field for the report button.
            _lastDateAlignment = options.LastDateAlignment;
#if UNITY_ANDROID || UNITY_IOS
            _isMobile = true;
#endif

            styleSheets.Add(Resources.Load<StyleSheet>(options.StyleResource));
            AddToClassList(USSHome);

            var logo = new VisualElement().CreateElement<VisualElement>(USSLogo);
            logo.style.backgroundImage = new StyleBackground(Resources.Load<Texture2D>("logo/logo"));
            Add(logo);

            _contentContainer = new VisualElement().CreateElement<VisualElement>(USSContentContainer);
            _contentContainer.pickingMode = PickingMode.Ignore;

            // The start page makes the status messages, so it comes before the selection list that
            // shows the scanning message.
            _startContent = CreateStartContent(_onSelectMode, options.OnContinue, _onNew, _onDemo, _lastDateAlignment);
            _settingContent = CreateSettingContent();
            _settingContent.style.display = DisplayStyle.None;

            if (_connectionType == ConnectionType.Manual)
            {
                _selectionDevices = new SelectionDevices(options.OnConnect, options.OnMainMenu, _scanningMessage,
                    options.DeviceSelectionMode);
                // Manual mode opens on the unit list while the first scan runs (the status starts as
                // SCANNING); START, right of it, waits off-screen on the right.
                _currentScreen = Screen.SCANNING;
                HideScreen(_startContent, false);
                _startContent.style.display = DisplayStyle.None;
            }
            else
            {
                var devices = new VisualElement().CreateElement<VisualElement>(USSDevices);
                devices.styleSheets.Add(Resources.Load<StyleSheet>(DeviceMonitor.StyleResource));
                _deviceS = new DeviceMonitor(DeviceStatus.UNCONNECTED, "S", Models.Devices.Instance.VLS, false);
                _deviceM = new DeviceMonitor(DeviceStatus.UNCONNECTED, "M", Models.Devices.Instance.VLM, false);
                devices.Add(_deviceS);
                devices.Add(_deviceM);
                Add(devices);
            }

            _screens = new System.Collections.Generic.Dictionary<Screen, VisualElement>
            {
                { Screen.SCANNING, _selectionDevices },
                { Screen.START, _startContent },
                { Screen.SETTING, _settingContent }
            };

            foreach (var screen in _screens.Values)
            {
                if (screen != null)
                {
                    _contentContainer.Add(screen);
                }
            }

            Add(_contentContainer);

            Home home = I18n.Current.home;
            _restartConnection = new ActionButton(options.OnRestartConnection, home.NewSearchBtn,
                ActionButton.Color.Blue, true, USSRestartConnection, "restart-icon-btn");
            Add(_restartConnection);
            if (_currentScreen == Screen.SCANNING)
            {
                // As SetStatus(SCANNING) leaves it: no new search while one runs.
                _restartConnection.AddToClassList(USSRestartConnectionHidden);
                _restartConnection.Enabled = false;
            }

            _shutDown = new ActionButton(ShutDown, home.ShutDownBtn, ActionButton.Color.Red, true, USSShutDown);
            Add(_shutDown);

            if (options.OnShowLicense != null)
            {
                _licenseButton = CreateLicenseButton(options.OnShowLicense);
                Add(_licenseButton);
            }

            _userManualButton = options.CreateUserManualButton?.Invoke();
            if (_userManualButton != null)
            {
                Add(_userManualButton);
            }

            Add(new SelectLanguage());

            // The coupling choice is rebuilt when its availability may change (the licence); Hide
            // unsubscribes.
            if (options.Settings.ShowCoupling && options.Settings.SubscribeCouplingOptionsChanged != null)
            {
                Action onCouplingOptionsChanged = CreateCouplingTypeSelection;
                options.Settings.SubscribeCouplingOptionsChanged(onCouplingOptionsChanged);
                _unBind.Add(() => options.Settings.UnsubscribeCouplingOptionsChanged?.Invoke(onCouplingOptionsChanged));
            }
        }

        /// <summary>
        /// The SETTING page: units, precision and coupling blocks as the options ask, any extra
        /// setting, then Back and Start. Start applies the coupling type and runs the start action
        /// that New or Demo recorded.
        /// </summary>
        private VisualElement CreateSettingContent()
        {
            var settings = I18n.Current.settings;
            var settingsOptions = _options.Settings;
            var blocks = new VisualElement();

            if (settingsOptions.ShowUnits)
            {
                // Option order follows the Units enum: 0 is mm, 1 is inch.
                var units = new RadioButtonGroup("", new() { settings.units.Mm, settings.units.Inch });
                units.value = (int)settingsOptions.GetUnit();
                units.RegisterValueChangedCallback(evt =>
                    settingsOptions.SetUnit((Libraries.TelmeZaAlgorithms.Units)evt.newValue));
                blocks.Add(CreateSettingBlock(settings.units.Label, units));
            }

            if (settingsOptions.ShowPrecision)
            {
                // ValuePrecision counts decimals from One = 1, so the option index is one less.
                var precision = new RadioButtonGroup("", new() { "0.1", "0.01", "0.001" });
                precision.value = (int)settingsOptions.GetPrecision() - 1;
                precision.RegisterValueChangedCallback(evt =>
                    settingsOptions.SetPrecision((Models.ValuePrecision)(evt.newValue + 1)));
                blocks.Add(CreateSettingBlock(settings.Precision, precision));
            }

            if (settingsOptions.ShowCoupling)
            {
                _couplingTypeSetting = CreateSetting(settings.couplingType.Label);
                _couplingTypeSetting.AddToClassList(USSSettingTypeAlignment);
                CreateCouplingTypeSelection();
                blocks.Add(_couplingTypeSetting);
            }

            if (settingsOptions.CreateAdditionalSetting != null)
            {
                blocks.Add(settingsOptions.CreateAdditionalSetting());
            }

            var buttons = new VisualElement();
            buttons.AddToClassList(USSButtonContainerDuo);
            var backButton = new FlatButton(new Label(I18n.Current.common.BackBtn), PrevScreen, true,
                FlatButton.Color.Blue, USSButtonContainerDuoSmallBtn, "");
            var startButton = new FlatButton(new Label(I18n.Current.common.ContinueBtn), () =>
            {
                settingsOptions.OnCouplingTypeApplied(settingsOptions.GetCouplingType());
                _onStart?.Invoke();
            }, true, FlatButton.Color.Green, USSButtonContainerDuoBigBtn, "");
            buttons.Add(backButton);
            buttons.Add(startButton);

            blocks.Add(buttons);

            return CreateContent(CreateSettingMessage(), blocks, true);
        }

        public void SetStatus(Status status, string message = "")
        {
            _currentStatus = status;
            switch (status)
            {
                case Status.SUCCESS:
                    // SUCCESS, CONNECTING and ERROR always bring the view back to START. Only
                    // SCANNING in Manual mode moves to the SCANNING screen.
                    if (_currentScreen != Screen.START)
                    {
                        SetScreen(Screen.START);
                    }

                    _newButton.SetEnabled(true);
                    _licenseButton?.SetEnabled(true);
                    // Continue is enabled only when a previous alignment date exists. A zero
                    // timestamp means there is nothing to continue, so the button stays disabled.
                    if (_lastDateAlignment != 0)
                    {
                        _continueButton?.SetEnabled(true);
                    }

                    _messageContainer.Clear();
                    _messageContainer.Add(_successMessage);
                    _restartConnection.Enabled = true;
                    // The express button's state is read 50 ms later instead of at once, so
                    // IsExpressEnabled sees the state after this status change. The continuation
                    // is not cancelled if the status changes again within that time.
                    UniTask.Delay(50).ContinueWith(() =>
                    {
                        _expressButton?.SetEnabled(_options.IsExpressEnabled.Invoke());
                    });

                    break;
                case Status.SCANNING:
                    // In Manual mode, scanning shows the device-selection screen and empties its
                    // list so results from the last scan do not stay. In Auto mode it stays on the
                    // current screen and only shows the scanning message.
                    if (_connectionType == ConnectionType.Manual)
                    {
                        SetScreen(Screen.SCANNING).Forget();

                        _selectionDevices?.ClearDevices();
                    }
                    else
                    {
                        _newButton.SetEnabled(false);
                        _continueButton?.SetEnabled(false);
                        _messageContainer.Clear();
                        _messageContainer.Add(_scanningMessage);
                    }

                    _licenseButton?.SetEnabled(false);
                    _restartConnection.Enabled = false;
                    _expressButton?.SetEnabled(false);
                    break;
                case Status.CONNECTING:
                    if (_currentScreen != Screen.START)
                    {
                        SetScreen(Screen.START);
                    }

                    _newButton.SetEnabled(false);
                    _continueButton?.SetEnabled(false);
                    _licenseButton?.SetEnabled(false);
                    _messageContainer.Clear();
                    _messageContainer.Add(_connectingMessage);
                    _restartConnection.Enabled = false;
                    _expressButton?.SetEnabled(false);
                    break;
                case Status.ERROR:
                    // An empty message falls back to the prebuilt generic error element. Any other
                    // text builds a new element on each call.
                    var optionalErrorMessage = message != "" ? CreateErrorMessage(message) : null;

                    _newButton.SetEnabled(false);
                    _continueButton?.SetEnabled(false);
                    _licenseButton?.SetEnabled(true);
                    _restartConnection.Enabled = true;
                    _messageContainer.Clear();
                    _messageContainer.Add(optionalErrorMessage == null ? _errorMessage : optionalErrorMessage);
                    if (_currentScreen != Screen.START)
                    {
                        SetScreen(Screen.START);
                    }

                    // Express stays usable after an error. EnterExpress then starts in Demo mode,
                    // because the status is not SUCCESS.
                    _expressButton?.SetEnabled(true);
                    break;
                default:
                    return;
            }
        }


        public void AddDevice(VlDeviceType deviceType, string address)
        {
            // A device is marked as remembered when its address matches either of the two saved
            // addresses.
            _selectionDevices?.AddDevice(deviceType, address,
                Models.Settings.Instance.SavedAddresses.Item1 == address ||
                Models.Settings.Instance.SavedAddresses.Item2 == address);
        }

        public async UniTask Hide()
        {
            // Setting this flag first makes ShutDown ignore clicks during the 450 ms hide
            // animation. The unbind actions run only after the animation ends.
            _isHidding = true;
            AddToClassList(USSHidden);
            await UniTask.Delay(450);

            // The unbind actions are invoked but the list is not cleared, so calling Hide twice
            // runs them twice.
            foreach (var i in _unBind)
            {
                i.Invoke();
            }
        }

        private void NextScreen()
        {
            // Screen values run SCANNING=0, START=1, SETTING=2, so with three screens the last
            // index is 2 and SETTING never advances further. The check assumes every Screen value
            // has an entry in _screens.
            if (_currentScreen >= (Screen)_screens.Count - 1) return;
            SetScreen(_currentScreen + 1);
        }

        private void PrevScreen()
        {
            // SCANNING is the first screen, so going back from it would produce a Screen value
            // with no entry in _screens.
            if (_currentScreen == Screen.SCANNING) return;
            SetScreen(_currentScreen - 1);
        }

        private async UniTaskVoid SetScreen(Screen screen)
        {
            if (_currentScreen == screen)
            {
                return;
            }

            if (screen == Screen.SETTING || screen == Screen.SCANNING)
            {
                _restartConnection.AddToClassList(USSRestartConnectionHidden);
            }
            else if (_restartConnection.ClassListContains(USSRestartConnectionHidden))
            {
                _restartConnection.RemoveFromClassList(USSRestartConnectionHidden);
            }

            // Direction is taken from enum order, so a higher Screen value slides the old screen
            // out to the left and a lower one slides it out to the right.
            var isNext = (int)screen > (int)_currentScreen;

            var prevScreenElm = _screens[_currentScreen];
            var nextScreenElm = _screens[screen];

            // _currentScreen is updated only after both elements exist, so a missing screen leaves
            // the state unchanged. The restart-connection class above has already been toggled by
            // then.
            if (prevScreenElm == null || nextScreenElm == null) return;
            _currentScreen = screen;

            HideScreen(prevScreenElm, isNext);
            // The next screen must be laid out (Flex) before ShowScreen runs, so the 70 ms gap
            // lets its starting translate and opacity apply first and the change animates instead
            // of jumping.
            nextScreenElm.style.display = DisplayStyle.Flex;

            await UniTask.Delay(70);
            ShowScreen(nextScreenElm);

            // The 330 ms wait should cover the slide-out transition; hiding the old screen earlier
            // would cut its animation short. A later SetScreen during this wait can still run, so
            // the element captured here is hidden only if it has not become current again.
            await UniTask.Delay(330);
            if (_screens[_currentScreen] != prevScreenElm)
            {
                prevScreenElm.style.display = DisplayStyle.None;
            }
        }

        private void HideScreen(VisualElement screen, bool isNext)
        {
            // Moving by 105% rather than 100% pushes the screen fully past the edge, with a 5%
            // margin, in the exit direction.
            screen.style.translate = new Translate(new Length(isNext ? -105 : 105, LengthUnit.Percent), 0);
            screen.style.opacity = 0;
        }

        private void ShowScreen(VisualElement screen)
        {
            screen.style.translate = new Translate(0, 0);
            screen.style.opacity = 1;
        }

        private VisualElement CreateStartContent(Action<StartMode> onSelectMode, Action onContinue, Action onNew,
            Action onDemo, int lastDateAlignment)
        {
            _messageContainer = new VisualElement();
            _connectingMessage = CreateConnectingMessage();
            _scanningMessage = CreateScanningMessage();
            _successMessage = CreateSuccessMessage();
            _errorMessage = CreateErrorMessage();
            _messageContainer.Add(_connectingMessage);

            Home home = I18n.Current.home;

            var buttons = new VisualElement().CreateElement<VisualElement>(USSButtonsStart);

            if (_options.ShowExpressButton)
            {
                // The express button is created only when ShowExpressButton is set. All later uses
                // go through null checks, because _expressButton may stay null.
                _expressButton = new FlatButton(new Label(home.ExpressBtn), EnterExpress, false, FlatButton.Color.Blue, USSExpressButton, "buttons/express");
                _expressButton.style.backgroundImage =
                    new StyleBackground(Resources.Load<Texture2D>("express-gradient"));
            }
            
            _newButton = new FlatButton(new Label(home.NewAlignmentBtn), () =>
            {
                onSelectMode.Invoke(StartMode.Normal);
                // The start action is only recorded here and runs later. NextScreen moves from
                // START on to SETTING.
                _onStart = onNew;

                NextScreen();
            }, false, FlatButton.Color.Green, "", "");

            VisualElement buttonsContinueReport = new();
            buttonsContinueReport.AddToClassList(USSButtonContainerDuo);

            // Enable on some condition. Cause it will be unable to perform on start
            _continueButton = CreateContinueButton(onContinue, lastDateAlignment);
            // This reads the _lastDateAlignment field rather than the lastDateAlignment parameter,
            // so the field must be assigned before this method runs.
            _reportButton = CreateReportButton(_lastDateAlignment != 0 && _options.IsReportAvailable(),
                _options.ShowReport);
            
            buttonsContinueReport.Add(_reportButton);
            buttonsContinueReport.Add(_continueButton);

            _demoButton = new FlatButton(new Label(home.DemoBtn), () =>
            {
                onSelectMode.Invoke(StartMode.Demo);
                // Demo skips NextScreen and jumps straight to SETTING, with the demo action set as
                // the one to start.
                _onStart = onDemo;
                SetScreen(Screen.SETTING).Forget();
            }, true, FlatButton.Color.Gray, "", "");

            if (_expressButton != null)
                buttons.Add(_expressButton);
            
            buttons.Add(_newButton);
            buttons.Add(buttonsContinueReport);
            // _demoButton has just been assigned, so this check always passes.
            if (_demoButton != null)
                buttons.Add(_demoButton);

            return CreateContent(_messageContainer, buttons);
        }

        private FlatButton CreateContinueButton(Action onContinue, int lastDateAlignment)
        {
            var continueContainer = new Label();
            var buttonContinueTitle = new Label(I18n.Current.home.ContinueAlignmentBtn);
            continueContainer.Add(buttonContinueTitle);
            if (lastDateAlignment != 0)
            {
                continueContainer.AddToClassList(USSContinueDate);
                // lastDateAlignment is in Unix seconds and is shown as a UTC day. For example,
                // 86400 is shown as 02.01.1970.
                var formattedDateAlignment = DateTimeOffset.FromUnixTimeSeconds(lastDateAlignment).ToString("dd.MM.yyyy");
                var continueDate = new Label(I18n.Current.home.FromDate + " " + formattedDateAlignment);
                continueDate.AddToClassList(USSContinueDateText);
                continueContainer.Add(continueDate);
            }

            var btn = new FlatButton(continueContainer, onContinue, false, FlatButton.Color.Blue, "", "");
            btn.AddToClassList(USSButtonContainerDuoBigBtn);
            return btn;
        }


        private static ActionButton CreateLicenseButton(Action onShowLicense)
        {
            return new ActionButton(
                onShowLicense,
                I18n.Current.license.Button,
                ActionButton.Color.Blue,
                true,
                "license-button",
                "license-icon",
                "buttons/"
            );
        }

        public static FlatButton CreateReportButton(bool enabled, Action onShowReport)
        {
            var reportButton = new FlatButton(new Label(I18n.Current.common.sideBarCommon.ReportBtn),
                onShowReport, enabled, FlatButton.Color.Blue, "", "buttons/Report");
            reportButton.AddToClassList(USSButtonContainerDuoSmallBtn);

            return reportButton;
        }

        private VisualElement CreateSettingMessage()
        {
            var icon = new VisualElement().CreateElement<VisualElement>(USSMessageIcon);
            icon.style.backgroundImage =
                new StyleBackground(Resources.Load<Texture2D>("buttons/Settings"));
            var message = CreateMessage(I18n.Current.home.SettingsLbl, icon);
            message.AddToClassList(USSMessageSettings);
            return message;
        }

        private VisualElement CreateSuccessMessage()
        {
            var icon = new VisualElement().CreateElement<VisualElement>(USSMessageIcon);
            icon.style.backgroundImage =
                new StyleBackground(Resources.Load<Texture2D>("buttons/confirm"));
            return CreateMessage(I18n.Current.home.messages.Success, icon);
        }

        private VisualElement CreateScanningMessage()
        {
            var icon = new VisualElement().CreateElement<VisualElement>(USSMessageIcon);
            icon.style.backgroundImage =
                new StyleBackground(Resources.Load<Texture2D>("buttons/restart-icon-btn"));
            icon.SetLoopAnimationRotation(true);

            return CreateMessage(I18n.Current.home.messages.Scanning, icon);
        }

        private VisualElement CreateConnectingMessage()
        {
            var icon = new VisualElement().CreateElement<VisualElement>(USSMessageIcon);
            icon.style.backgroundImage =
                new StyleBackground(Resources.Load<Texture2D>("buttons/restart-icon-btn"));
            icon.SetLoopAnimationRotation(true);

            return CreateMessage(I18n.Current.home.messages.Connecting, icon);
        }

        private VisualElement CreateErrorMessage(string message = "")
        {
            var icon = new VisualElement().CreateElement<VisualElement>(USSMessageIcon);
            icon.style.backgroundImage =
                new StyleBackground(Resources.Load<Texture2D>("common/Warning"));

            if (message != "")
            {
                return CreateMessage(message, icon);
            }

            return CreateMessage(I18n.Current.home.messages.Failed, icon);
        }

        public VisualElement CreateContent(VisualElement top, VisualElement bottom, bool isHidden = false)
        {
            var content = new VisualElement().CreateElement<VisualElement>(USSContent);
            // The content wrapper ignores pointer picking so that while screens overlap during a
            // transition, clicks reach the children and not the wrapper. DynamicTransform is set
            // because translate is animated often.
            content.pickingMode = PickingMode.Ignore;
            content.usageHints = UsageHints.DynamicTransform;
            content.Add(top);
            content.Add(bottom);

            if (isHidden)
            {
                // With isHidden, the content starts off-screen to the right, as though a screen
                // had been left by going back.
                HideScreen(content, false);
            }

            return content;
        }

        private VisualElement CreateMessage(string message, VisualElement icon)
        {
            var container = new VisualElement().CreateElement<VisualElement>(USSMessage);
            if (_isMobile)
            {
                // The 20 px margin is set inline, so on mobile it overrides any margin-bottom that
                // the stylesheet gives.
                container.style.marginBottom = 20;
            }

            var label = new Label(message);
            if (icon != null)
            {
                container.Add(icon);
            }

            container.Add(label);

            return container;
        }

        public static VisualElement CreateSettingBlock(string caption, VisualElement control = null)
        {
            var setting = new VisualElement().CreateElement<VisualElement>(USSSetting);
            var captionElm = new Label(caption).CreateElement<Label>(USSSettingCaption);
            setting.Add(captionElm);
            if (control != null)
            {
                setting.Add(control);
            }

            return setting;
        }

        private VisualElement CreateSetting(string caption)
        {
            return CreateSettingBlock(caption);
        }
        
        private void CreateCouplingTypeSelection()
        {
            var settings = I18n.Current.settings;
            
            // The container is made and attached only once. Later calls rebuild just the radio
            // group inside it.
            if (_couplingTypeSelection == null)
            {
                _couplingTypeSelection = new VisualElement();
                _couplingTypeSetting.Add(_couplingTypeSelection);
            }
            
            // With spacer shaft available, the radio index is cast directly to CouplingType, so
            // the option order (Standard, SpacerShaft) must match the enum values.
            if (_options.Settings.IsSpacerShaftAvailable())
            {
                _radioButtonCouplingTypeSelection = new RadioButtonGroup("", new()
                {
                    settings.couplingType.Standard, settings.couplingType.SpacerShaft
                });

                _radioButtonCouplingTypeSelection.RegisterValueChangedCallback(evt =>
                {
                    _options.Settings.SetCouplingType.Invoke((Models.CouplingType) evt.newValue);
                });

                _radioButtonCouplingTypeSelection.value = 
                    (int) _options.Settings.GetCouplingType();
            }
            else
            {
                _radioButtonCouplingTypeSelection = new RadioButtonGroup("", new()
                {
                    settings.couplingType.Standard
                });
                
                // When spacer shaft is not offered, any saved coupling type is forced back to
                // Standard so it matches the single option shown.
                _options.Settings.SetCouplingType(Models.CouplingType.Standard);

                _radioButtonCouplingTypeSelection.value = 0;
            }
            
            // The old radio group is removed before the new one is added, so repeated calls do not
            // stack controls.
            _couplingTypeSelection.Clear();
            _couplingTypeSelection.Add(_radioButtonCouplingTypeSelection);
        }

        private void ShutDown()
        {
            if (_isHidding)
            {
                return;
            }

            _options.OnShutdown();
        }

        /// <summary>
        /// Express follows the connection state. With SUCCESS it starts a normal alignment with the
        /// new action, and in any other status it starts the demo.
        /// </summary>
        private void EnterExpress()
        {
            var modeToSelect = StartMode.Demo;
            _onStart = _onDemo;
            if (_currentStatus == Status.SUCCESS)
            {
                _onStart = _onNew;
                modeToSelect = StartMode.Normal;
            }

            // Mode is selected and express enabled before the start action runs, so the start
            // action sees both.
            _onSelectMode(modeToSelect);
            _options.EnableExpress();

            _onStart();
        }


        private bool HasRequiredDeviceConnection(Models.Devices devicesModel)
        {
            // In SingleDevice mode either VLM or VLS is enough. In TwoDevices mode both must be
            // connected.
            if (_options.DeviceSelectionMode == DeviceSelectionMode.SingleDevice)
            {
                return devicesModel.VLM.IsConnected ||
                       devicesModel.VLS.IsConnected;
            }

            return devicesModel.VLM.IsConnected &&
                   devicesModel.VLS.IsConnected;
        }

        public sealed class SettingsOptions
        {
            public bool ShowUnits = true;
            public bool ShowPrecision = true;
            public bool ShowCoupling = true;

            public Func<Libraries.TelmeZaAlgorithms.Units> GetUnit = () => Models.Settings.Instance.UnitType;
            public Action<Libraries.TelmeZaAlgorithms.Units> SetUnit = (unit) => { Models.Settings.Instance.UnitType = unit; };

            public Func<Models.ValuePrecision> GetPrecision = () => Models.Settings.Instance.ValuesPrecision;
            public Action<Models.ValuePrecision> SetPrecision = (precision) => { Models.Settings.Instance.ValuesPrecision = precision; };

            public Func<Models.CouplingType> GetCouplingType = () => Models.Settings.Instance.CouplingType;
            public Action<Models.CouplingType> SetCouplingType = (couplingType) =>
                {
                    Models.Settings.Instance.CouplingType = couplingType;
                };

            /// <summary>
            /// Spacer shaft is off unless a caller supplies this delegate, and then the coupling
            /// choice offers only Standard.
            /// </summary>
            public Func<bool> IsSpacerShaftAvailable = () => false;
            public Action<Models.CouplingType> OnCouplingTypeApplied = _ => { };

            public Func<VisualElement> CreateAdditionalSetting;
            
            public Action<Action> SubscribeCouplingOptionsChanged;
            public Action<Action> UnsubscribeCouplingOptionsChanged;
        }

        public sealed class Options
        {
            public string StyleResource = DefaultStyleResource;

            public ConnectionType ConnectionType;

            public bool ShowExpressButton = true;

            public DeviceSelectionMode DeviceSelectionMode;

            public int LastDateAlignment;

            public Action<string, string> OnConnect = (_, _) => { };
            public Action<StartMode> OnSelectMode = (_) => { };

            public Action OnNew = () => { };
            public Action OnContinue = () => { };
            public Action OnDemo = () => { };
            public Action OnMainMenu = () => { };
            public Action OnRestartConnection = () => { };
            public Action OnShutdown = () => { };

            public Action ShowReport = () => { };

            public Func<VisualElement> CreateUserManualButton = null;

            public Action OnShowLicense = null;
            
            /// <summary>
            /// Report and express default to unavailable, so a caller must supply these delegates
            /// to enable them.
            /// </summary>
            public Func<bool> IsReportAvailable = () => false;
            public Func<bool> IsExpressEnabled = () => false;
            public Action EnableExpress = () => {};

            public SettingsOptions Settings = new SettingsOptions();
        }

        public enum Status
        {
            SUCCESS,
            SCANNING,
            CONNECTING,
            ERROR
        }

        public enum ConnectionType
        {
            Auto,
            Manual
        }

        public enum DeviceSelectionMode
        {
            TwoDevices,
            SingleDevice
        }

        public enum StartMode
        {
            Normal,
            Demo,
        }

        private enum Screen
        {
            SCANNING,
            START,
            SETTING
        }
    }
}
