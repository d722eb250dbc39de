/*
 * Drives the setup step of the alignment flow. Entering builds the sidebar buttons, an optional
 * base-bound switch, the dimension tabs, and the setup camera and overlay; it then sets the device
 * LCD to its info screen and may refresh the measured distance between units. Soft Foot and
 * Measure are enabled only when the setup is filled and, while base-bound customization is on, the
 * base bound is valid; the switch and its toggle call back into that check. Exiting closes any
 * accessory dialog, removes the switch after its hide animation, and hides the setup overlay
 * unless the next screen is one of the listed sub-screens. UpdateState rotates the camera each
 * frame.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using API.AccessoryService;
using API.AccessoryService.DialIndicators;
using APP.BasicAlignment.Modules.ShaftRunout;
using APP.BasicAlignment.Screens.Accessories;
using APP.BasicAlignment.Screens.SoftFoot;
using APP.BasicAlignment.Screens.Tolerances;
using Views.MeasuringStandView;
using APP.BasicAlignment.Screens.Measurements;
using Libraries;
using Libraries.Internationalization;
using Models;
using API;
using API.DeviceService;
using API.UnitCommands;

namespace APP.BasicAlignment.Screens.Setup
{
    public class SetupScreen : Screen
    {
        /// <summary>
        /// Resolved during EnterState, and again lazily in UpdateState; null before the first
        /// entry.
        /// </summary>
        MeasuringStandView _measuringStandView = null!;
        public static SetupScreen Instance { get; private set; } = null!;

        [Header("View settings"), SerializeField]
        ViewSettings _viewSettings = null!;

        [Header("Screens"), SerializeField]
        DimensionsScreen _dimensionsScreen = null!;

        [SerializeField]
        SoftFootScreen _softFootScreen = null!;

        [SerializeField]
        MeasurementScreen _measurementScreen = null!;

        ActionButton _dimensionsButton = null!;

        ActionButton _softFootButton = null!;
        ActionButton _shaftRunoutButton = null!;

        ActionButton _measureButton = null!;
        VisualElement _screenContent = null!;
        BaseBoundSwitch.BaseBoundSwitch _baseBoundSwitch = null!;
        /// <summary>
        /// Non-null only while the dial indicator connection dialog is open; this blocks opening a
        /// second dialog.
        /// </summary>
        AccessoryConnectionDialog<DialIndicatorDevice>? _accessoryConnectionDialog;

        void Awake()
        {
            Instance = this;
            _screenContent = _ctx.UIDocument.rootVisualElement.Q("screen-content");
        }

        public override async UniTask EnterState()
        {
            var lang = Libraries.I18n.Current.setup.sideBarSetup;

            // Soft foot needs both the feet control and the license. When either is missing, the
            // field is cleared, so the button is dropped from the sidebar and rebuilt on a later
            // entry where both hold.
            if (MeasuringStandView.Instance.FeetsControl.IsAvailable &&
                LicenseService.Instance.Features.Has(LicenseService.Feature.SoftFoot))
            {
                _softFootButton ??= new ActionButton(_softFootScreen.SwitchScreen, lang.SoftFootBtn,
                    ActionButton.Color.Blue, true, "soft-foot-btn", "SoftFoot");
            }
            else
            {
                _softFootButton = null;
            }

            _shaftRunoutButton ??= new ActionButton(OpenShaftRunout, lang.ShaftRunoutBtn, ActionButton.Color.Blue, true,
                "shaft-runout-btn", "shaft-runout");

            // Presses during a screen transition are ignored; otherwise the dimensions screen
            // opens on its first unfilled field.
            _dimensionsButton ??= new ActionButton(() =>
            {
                if (AlignmentCtx.IsTransition)
                {
                    return;
                }

                _dimensionsScreen.SetFirstUnFilledField();
                _dimensionsScreen.SwitchScreen();
            }, lang.DimensionsBtn, ActionButton.Color.Blue, true, "", "Dimensions");

            _measureButton ??= new ActionButton(_measurementScreen.SwitchScreen, lang.MeasureBtn,
                ActionButton.Color.Blue, true, "", "Measure");

            // The turn-around button is stored on ViewSettings and created once; when a base-bound
            // switch exists, the button also passes the new orientation to it.
            _viewSettings.TurnAroundButton ??= new ActionButton(() =>
            {
                _viewSettings.ToggleTurnAround().Forget();
                _baseBoundSwitch?.TurnAround(_viewSettings.IsTurnedAround);
            }, Libraries.I18n.Current.setup.sideBarSetup.TurnAroundBtn, ActionButton.Color.Blue, true, "", "Turn around"
            );

            bool baseBoundEnabled = MeasurementSetup.Instance.BaseBound.CustomizationEnabled;
            if (LicenseService.Instance.Features.Has(LicenseService.Feature.BoltOrBaseBound) &&
                MeasuringStandView.Instance.FeetsControl.IsAvailable)
            {
                // A new switch is created on each qualifying entry; its callbacks are
                // ToggleBaseBoundEnabled and the two-argument availability overload.
                _baseBoundSwitch = new BaseBoundSwitch.BaseBoundSwitch(baseBoundEnabled, ToggleBaseBoundEnabled,
                    UpdateSidebarButtonAvailability, ViewSettings.Instance.IsTurnedAround);
                _screenContent.Add(_baseBoundSwitch);
                _baseBoundSwitch.Show();
            }

            // Null entries, such as a soft foot button cleared above, are filtered out, so only
            // available buttons are listed.
            _sidebarButtons = new[]
            {
                _dimensionsButton, _softFootButton, _shaftRunoutButton, _measureButton, _viewSettings.TurnAroundButton,
            }.Where(btn => btn != null!).ToArray()!;
            await base.EnterState();

            DimensionFieldTabsController.Instance.CreateUI();
            // Runs after the dimension tabs are created, so the button states reflect the current
            // setup.
            UpdateSidebarButtonAvailability();

            _measuringStandView = MeasuringStandView.FindInstance();
            WebApp.Instance.CreateSetupImage();
            _measuringStandView.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.Setup);
            _measuringStandView.SetupControl.ShowUI();
            
            var lcdConfig = new LCDConfig
            {
                ScreenType = LCDScreenType.Info,
            };
            await DeviceOperations.ConfigureLCD(Devices.Instance, lcdConfig, CancellationToken.None);
            
            // The smart distance is refreshed only when the license allows it and the
            // between-units dimension is still 0.
            if (LicenseService.Instance.Features.Has(LicenseService.Feature.SmartDistance) && MeasurementSetup.Instance.Dimensions.GetField(DimensionsFields.BetweenUnits) == 0)
            {
                await DeviceOperations.RefreshSmartDistance(Devices.Instance, MeasurementSetup.Instance.Dimensions, CancellationToken.None);
            }
        }

        /// <summary>
        /// Called by the base-bound switch. After customization changes, the tabs are rebuilt and
        /// availability is rechecked, because the base bound may now count toward it or not.
        /// </summary>
        public void ToggleBaseBoundEnabled(bool value)
        {
            MeasuringStandView.Instance.SetupControl.ToggleCustomizationBaseBound(value);
            DimensionFieldTabsController.Instance.CreateUI();
            UpdateSidebarButtonAvailability();
        }

        /// <summary>
        /// Adapter matching the switch's per-foot callback; the foot index and locked flag are
        /// ignored, and the full check is rerun.
        /// </summary>
        void UpdateSidebarButtonAvailability(int footIndex, bool locked) =>
            UpdateSidebarButtonAvailability();

        /// <summary>
        /// Example: a filled setup with customization enabled and an invalid base bound gives
        /// false, so Soft Foot and Measure are both disabled. With customization off, or with no
        /// switch, only IsFilled matters.
        /// </summary>
        void UpdateSidebarButtonAvailability()
        {
            bool availability = MeasurementSetup.Instance.IsFilled;
            if (_baseBoundSwitch != null! && MeasurementSetup.Instance.BaseBound.CustomizationEnabled)
            {
                availability &= MeasurementSetup.Instance.BaseBound.IsValid();
            }

            if (_softFootButton != null!)
            {
                _softFootButton.Enabled = availability;
            }

            _measureButton.Enabled = availability;
        }

        public override void ExitState()
        {
            _accessoryConnectionDialog?.Close();
            _accessoryConnectionDialog = null;
            // The switch is detached and the field cleared only after its hide animation
            // completes.
            _baseBoundSwitch?.Hide().ContinueWith(() =>
            {
                _baseBoundSwitch?.RemoveFromHierarchy();
                _baseBoundSwitch = null;
            });

            var nextScreen = AlignmentCtx.NextState;
            // These sub-screens keep the setup overlay visible; any other next screen hides it
            // after 50 ms.
            if (nextScreen is DimensionsScreen or RpmScreen or CouplingScreen or TolerancesScreen)
            {
                return;
            }

            UniTask.Delay(50).ContinueWith(_measuringStandView.SetupControl.HideUI);
        }

        /// <summary>
        /// Opens shaft runout directly in demo mode or when at least one dial indicator is
        /// connected. Otherwise it shows a connection dialog whose Continue opens the screen and
        /// whose close clears the field, so the dialog can be opened again. Presses are ignored
        /// during transitions or while a dialog is open.
        /// </summary>
        void OpenShaftRunout()
        {
            if (AlignmentCtx.IsTransition || _accessoryConnectionDialog != null)
            {
                return;
            }

            var source = API.AccessoryService.Accessories.Instance.DialIndicators;
            if (LicenseService.Instance.IsDemo || source.Connected.Count > 0)
            {
                ShaftRunoutScreen.Instance.SwitchScreen();
                return;
            }

            // Devices are identified by Address; the displayed name falls back to the device Id
            // when Name is null or empty.
            _accessoryConnectionDialog = new AccessoryConnectionDialog<DialIndicatorDevice>(new AccessoryConnectionDialog<DialIndicatorDevice>.Options
            {
                Description = I18n.Current.accessories.ShaftRunoutDescription,
                DeviceType = I18n.Current.accessories.DialIndicator,
                DeviceIcon = Resources.Load<Texture2D>("AccessoryDialIndicator"),
                GetId = static device => device.Address,
                GetName = static device => string.IsNullOrEmpty(device.Name) ? device.Id : device.Name,
                Source = new DialIndicatorConnectionSource(source),
                OnClosed = () => _accessoryConnectionDialog = null,
                OnContinue = ShaftRunoutScreen.Instance.SwitchScreen,
            });
            _ctx.UIDocument.rootVisualElement.Add(_accessoryConnectionDialog);
            _accessoryConnectionDialog.BringToFront();
        }

        public override void UpdateState()
        {
            // Unity's object check also treats a destroyed stand view as missing, so that frame is
            // skipped.
            if (!MeasuringStandView.Instance)
            {
                return;
            }

            // Refreshes the cache when it is unset or its object has been destroyed.
            if (!_measuringStandView)
            {
                _measuringStandView = MeasuringStandView.Instance;
            }

            _measuringStandView.CameraControl.RotateByControls();
        }
    }
}
