/*
 * Switches the alignment app into an express mode and back out of it. Enable saves the current
 * setup screen and field positions and installs the express setup screen, a pinned sidebar, a
 * stylesheet and an express camera. It also limits the dimension fields, selects the SmartSpin
 * method and ties Disable to the initial-screen event. Disable runs the stored cleanup actions,
 * restores the models, visuals and screen manager, schedules a follow-up step and drops the
 * singleton. The next call to Instance then builds a fresh service with empty state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Libraries;
using Models;
using API.DeviceService;
using APP.BasicAlignment.Screens;
using APP.BasicAlignment.Screens.Results;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using Views;
using Views.MeasuringStandView;
using Screen = APP.BasicAlignment.Screens.Screen;

namespace APP.BasicAlignment.Express
{
    public sealed partial class ExpressService
    {
        /// <summary>
        /// Set to null by Disable, so each enable/disable cycle works on its own instance.
        /// </summary>
        private static ExpressService _instance;
        public static ExpressService Instance => _instance ?? (_instance = new ExpressService());
        /// <summary>
        /// True only while an instance exists and Enable has run without a later Disable.
        /// </summary>
        public static bool IsEnabled => _instance != null && _instance._isActive;

        /// <summary>
        /// Undo steps registered while enabled; Disable runs each one once and then clears the
        /// list.
        /// </summary>
        private readonly List<Action> _cleanupActions = new List<Action>();
        private bool _isActive;

        private Screen _originalSetupScreen;

        private Vector3 _initialRpmPosition;
        private Vector3 _initialCouplingPosition;

        private StyleSheet _expressStyleSheet;

        private Express.UI.ControlEndExpress _controlEndExpress;

        private ActionButton _backButton;
        private ActionButton _reportButton;
        private ActionButton _resultsButton;

        private ExpressService() { }

        public void Enable()
        {
            // Repeated calls are ignored, so the saved setup screen and field positions are not
            // overwritten by express-mode values.
            if (_isActive)
            {
                return;
            }

            _isActive = true;

            var screenManager = ScreenManager.Instance;
            var measuringStandView = MeasuringStandView.Instance;

            // The order matters: PrepareScreenManager stores the original setup screen and
            // ApplyExpressVisuals stores the field positions before changing them, and Disable
            // restores both from these saved values.
            PrepareScreenManager(screenManager);
            ApplyExpressVisuals(measuringStandView, screenManager);
            ConfigureModels();
            BindScreenManager(screenManager);
            BindModels();

            HeadsView.Instance.EnableAdvancedHeads();
            // Started without awaiting or cancellation, so Enable returns before the distance
            // refresh finishes.
            DeviceOperations.RefreshSmartDistance(Devices.Instance, MeasurementSetup.Instance.Dimensions, CancellationToken.None).Forget();
        }

        public void Disable()
        {
            Disable(false);
        }

        public void Disable(bool enterAlignment = false)
        {
            if (!_isActive)
            {
                return;
            }

            _isActive = false;

            // Runs the undo steps first, which removes the initial-screen subscription before the
            // rest of the teardown.
            foreach (var cleanup in _cleanupActions)
            {
                cleanup?.Invoke();
            }
            _cleanupActions.Clear();

            var screenManager = ScreenManager.Instance;
            var measuringStandView = MeasuringStandView.Instance;

            RestoreModels();
            RestoreVisuals(measuringStandView, screenManager);
            // The sidebar is cleared only when leaving for the initial screen; when entering
            // alignment it is left in place for the setup screen.
            RestoreScreenManager(screenManager, !enterAlignment);

            _controlEndExpress?.Hide();
            _controlEndExpress = null;

            _backButton = null;
            _resultsButton = null;
            _reportButton = null;

            if (enterAlignment)
            {
                // Waits 100 ms on the Update loop and then opens the setup screen, which by now is
                // the original one restored above.
                UniTask.Delay(100, false, PlayerLoopTiming.Update).ContinueWith(screenManager.SwitchSetupScreen);
            }
            else
            {
                UniTask.Delay(300, false, PlayerLoopTiming.Update).ContinueWith(HeadsView.Instance.DisableAdvancedHeads);
            }

            // Dropping the singleton means a later Instance call gets new fields and an empty
            // cleanup list.
            _instance = null;
        }

        public void EnterAlignment()
        {
            Disable(true);
        }

        /// <summary>
        /// Buttons are created once and reused on later calls, but the report button is disabled on
        /// every call until UpdateSidebarButtons enables it.
        /// </summary>
        public ActionButton[] CreateSidebar()
        {
            var localization = I18n.Current;

            if (_backButton == null)
            {
                _backButton = new ActionButton(BackScreen, localization.common.BackBtn, ActionButton.Color.Blue, true, "", "Back", "buttons/", null, false);
            }

            if (_reportButton == null)
            {
                _reportButton = WebApp.Instance.CreateReportButton(null);
            }

            _reportButton.Enabled = false;

            if (_resultsButton == null)
            {
                _resultsButton = new ActionButton(() => ScreenManager.Instance.SwitchState(ResultsScreen.Instance), localization.measurement.sideBarMeasurement.ResultBtn, ActionButton.Color.Blue, false, "", "Result", "buttons/", null, false);
            }

            return new[] { _backButton, _resultsButton, _reportButton };
        }

        private void BackScreen()
        {
            // Steps back one screen within express mode: express setup goes to the initial screen,
            // measurement to express setup, results to measurement, and any setup sub-screen to
            // the current setup screen. Any other screen is left unchanged.
            Screen currentState = ScreenManager.Instance.CurrentState;
            if(currentState is ExpressSetupScreen)
            {
                ScreenManager.Instance.SwitchInitialScreen();
                return;
            }
            else if (currentState is APP.BasicAlignment.Screens.Measurements.MeasurementScreen)
            {
                ScreenManager.Instance.SwitchState(ExpressSetupScreen.Instance);
                return;
            }
            else if (currentState is ResultsScreen)
            {
                ScreenManager.Instance.SwitchState(APP.BasicAlignment.Screens.Measurements.MeasurementScreen.Instance);
                return;
            }
            else if (currentState is DimensionsScreen || currentState is APP.BasicAlignment.Screens.Tolerances.TolerancesScreen ||
                currentState is CouplingScreen || currentState is RpmScreen) 
            {
                ScreenManager.Instance.SwitchSetupScreen();
            }
        }

        private void PrepareScreenManager(ScreenManager screenManager)
        {
            // Saved so that RestoreScreenManager can put the original setup screen back.
            _originalSetupScreen = screenManager.SetupScreen;
            screenManager.SetupScreen = ExpressSetupScreen.Instance;
            screenManager.PinSidebar(CreateSidebar());
            ExpressSetupScreen.Instance.gameObject.SetActive(true);
        }

        private void ApplyExpressVisuals(MeasuringStandView measuringStandView, ScreenManager screenManager)
        {
            var setup = measuringStandView.SetupControl;

            setup.CouplingToFirstFootMField.Hide();
            setup.BetweenFeetMField.Hide();

            // Captured before the fields are moved so RestoreVisuals can return them to these
            // positions.
            _initialRpmPosition = setup.RpmField.localPosition;
            _initialCouplingPosition = setup.CouplingField.localPosition;

            // Target positions are read from the instance returned by FindInstance, not from the
            // parameter passed in.
            setup.RpmField.localPosition = MeasuringStandView.FindInstance().SetupControl.RpmFieldExpressPosition;
            setup.CouplingField.localPosition = MeasuringStandView.FindInstance().SetupControl.CouplingFieldExpressPosition;

            if (_controlEndExpress == null)
            {
                _controlEndExpress = new Express.UI.ControlEndExpress();
            }

            var stylesheet = ExpressStyleSheet;
            if (stylesheet != null)
            {
                // Removing before adding keeps only one copy of the stylesheet when Enable runs
                // again, and puts it at the end of the list.
                screenManager.ScreenContentUI.styleSheets.Remove(stylesheet);
                screenManager.ScreenContentUI.styleSheets.Add(stylesheet);
            }

            measuringStandView.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.ExpressSetup, true);
        }

        private void ConfigureModels()
        {
            var dimensions = MeasurementSetup.Instance.Dimensions;
            // Only these two dimension fields stay available in express mode; RestoreModels resets
            // the list.
            dimensions.SetAvailableFields(new List<DimensionsFields>
            {
                DimensionsFields.BetweenUnits,
                DimensionsFields.CouplingToVLM
            });

            Measurement.Instance.SetMethod(MeasurementMethodType.SmartSpin);
        }

        private void BindScreenManager(ScreenManager screenManager)
        {
            // Returning to the initial screen by any route ends express mode; the matching removal
            // is queued for Disable.
            screenManager.OnSwitchToInitialScreen += Disable;
            _cleanupActions.Add(() => screenManager.OnSwitchToInitialScreen -= Disable);
        }

        private void UpdateCompletionControls(int totalResults, bool isLoading)
        {
            // For example, 3 results with loading finished attaches and shows the end control,
            // while 0 results or a load in progress hides it. The hide branch expects the control
            // to exist, as Enable creates it.
            if (totalResults > 0 && !isLoading)
            {
                EnsureControlEndExpressAttached();
                _controlEndExpress.Show();
            }
            else
            {
                _controlEndExpress.Hide();
            }
        }

        private void UpdateSidebarButtons(bool isLoading, bool hasSelectedResult, bool hasResults)
        {
            // Null checks are needed because Disable clears the buttons.
            if (_backButton != null)
            {
                _backButton.Enabled = !isLoading;
            }
            
            if (_resultsButton != null)
            {
                // Results needs a selected result, while report only needs some result to exist;
                // both stay disabled while loading.
                _resultsButton.Enabled = !isLoading && hasSelectedResult;
            }
            
            if (_reportButton != null)
            {
                _reportButton.Enabled = !isLoading && hasResults;
            }
        }

        private void RestoreModels()
        {
            MeasurementSetup.Instance.Dimensions.ResetAvailableFields();
            // Sets Oclock directly rather than restoring a saved method.
            Measurement.Instance.SetMethod(MeasurementMethodType.Oclock);
        }

        private void RestoreVisuals(MeasuringStandView measuringStandView, ScreenManager screenManager)
        {
            var setup = measuringStandView.SetupControl;
            setup.CouplingToFirstFootMField.Show();
            setup.BetweenFeetMField.Show();

            // Redrawn after the fields are shown again so the lines match the visible fields.
            setup.DrawDimensionFieldsLineRenderer();

            setup.RpmField.localPosition = _initialRpmPosition;
            setup.CouplingField.localPosition = _initialCouplingPosition;

            measuringStandView.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.Setup, false);

            // Removed only if it was attached to the measurement UI.
            if (_controlEndExpress != null && _controlEndExpress.parent != null)
            {
                _controlEndExpress.RemoveFromHierarchy();
            }

            var stylesheet = ExpressStyleSheet;
            if (stylesheet != null)
            {
                screenManager.ScreenContentUI.styleSheets.Remove(stylesheet);
            }
        }

        private void RestoreScreenManager(ScreenManager screenManager, bool clearSidebar = false)
        {
            // Restores the screen saved in PrepareScreenManager.
            screenManager.SetupScreen = _originalSetupScreen;
            screenManager.UnpinSidebar(clearSidebar);
            ExpressSetupScreen.Instance.gameObject.SetActive(false);
        }
        
        private void EnsureControlEndExpressAttached()
        {
            var measurementUI = APP.BasicAlignment.Screens.Measurements.MeasurementScreen.Instance.MeasurementUIScreen;
            // Skips the add if the control is already attached, so it is not added twice.
            if (_controlEndExpress.parent == measurementUI)
            {
                return;
            }

            measurementUI.Add(_controlEndExpress);
        }

        /// <summary>
        /// Loaded lazily from Resources. If loading returns null, the next access tries again, and
        /// the callers skip the stylesheet step.
        /// </summary>
        private StyleSheet ExpressStyleSheet => _expressStyleSheet ?? (_expressStyleSheet = Resources.Load<StyleSheet>("ExpressGlobal"));
    }
}
