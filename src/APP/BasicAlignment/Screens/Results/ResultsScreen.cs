/*
 * Shows the selected measurement result when the alignment flow enters this screen, and tears it
 * down on exit. EnterState prepares the sidebar and refreshes the selected result. It then pushes
 * the result's offsets and angles to the device LCD, reveals the ResultsUI and hides the 3D stand
 * view; ExitState reverses this. Every entry and exit increments _lifecycleVersion, and each
 * awaited step rechecks it, so a continuation from a superseded entry stops instead of touching UI
 * that a later exit or re-entry now owns. The ResultsUI element is kept between visits and reused
 * when the orientation and coupling type still match.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using APP.BasicAlignment.Screens.Live;
using APP.BasicAlignment.Screens.Measurements;
using Screens.Results.UI;
using Views.MeasuringStandView;
using Libraries;
using Models;
using API.DeviceService;
using API.UnitCommands;
using Libraries.TelmeZaAlgorithms;

namespace APP.BasicAlignment.Screens.Results
{
    public class ResultsScreen : Screen
    {
        [Header("Screen UI"), SerializeField]
        UIDocument _uiDocument = null!;

        /// <summary>
        /// Cached "screen-content" element that ResultsUI is attached to, looked up in OnEnable.
        /// </summary>
        VisualElement _screenContentUI = null!;
        /// <summary>
        /// Null until the UI is first shown; the virtual alignment button reads it, and its click
        /// does nothing while this is null.
        /// </summary>
        ResultsUI? _resultsUI;

        [Header("Fields of measurement result"), SerializeField]
        WebApp _reportEditingWebApp = null!;

        [SerializeField]
        LiveScreen _liveScreen = null!;

        [SerializeField]
        MeasurementScreen _measurementScreen = null!;
        ActionButton _liveButton = null!;
        ActionButton _virtualAlignmentButton = null!;
        ActionButton _backButton = null!;
        /// <summary>
        /// One sidebar array for each license case, built on first use and reused on later entries.
        /// </summary>
        ActionButton[] _sidebarButtonsWithVirtualAlignment = null!;
        ActionButton[] _sidebarButtonsWithoutVirtualAlignment = null!;
        /// <summary>
        /// Incremented by both EnterState and ExitState; async work captures the value when it
        /// starts and compares it later to detect that a newer transition happened.
        /// </summary>
        int _lifecycleVersion;

        public static ResultsScreen Instance { get; private set; }
        
        void OnEnable()
        {
            Instance = this;
            _screenContentUI = _uiDocument.rootVisualElement.Q("screen-content");
        }

        public override async UniTask EnterState()
        {
            // Taken before any await, so the checks below can tell whether ExitState or another
            // EnterState ran while this entry was suspended.
            int lifecycleVersion = ++_lifecycleVersion;
            // Runs before base.EnterState so that _sidebarButtons is already assigned when the
            // base entry runs.
            PrepareSidebar();
            MeasurementSetup.Instance.BaseBound.EnsureValidOrReset();
            await base.EnterState();

            if (!IsCurrentLifecycle(lifecycleVersion))
            {
                return;
            }

            MeasuringStandView.Instance.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.Measurement);

            // A failed recalculation is only logged, so entry continues with whichever result is
            // currently selected.
            await EnsureSelectedResultActualOnEnter();
            if (!IsCurrentLifecycle(lifecycleVersion))
            {
                return;
            }

            var selectedResult = ResultsMeasurement.Instance.SelectedResult!.Value;
            var lcdConfig = new LCDConfig
            {
                ScreenType = LCDScreenType.Result,
                HorizontalOffset = selectedResult.HorizontalOffset,
                HorizontalAngle = selectedResult.HorizontalFissure,
                VerticalOffset = selectedResult.VerticalOffset,
                VerticalAngle = selectedResult.VerticalFissure,
            };
            await DeviceOperations.ConfigureLCD(Devices.Instance, lcdConfig, CancellationToken.None);
            if (!IsCurrentLifecycle(lifecycleVersion))
            {
                return;
            }

            // Not awaited: the UI reveal runs alongside the 600 ms delay, and the stand view is
            // hidden afterwards only if this entry is still current.
            ShowResultsUI(lifecycleVersion).Forget();
            await UniTask.Delay(600);
            if (!IsCurrentLifecycle(lifecycleVersion))
            {
                return;
            }
            MeasuringStandView.Instance.SetActiveView(false);
        }

        public override void ExitState()
        {
            // Invalidates any pending EnterState or ShowResultsUI continuation; HideResultsUI
            // receives this new value, so a later re-entry can stop it from setting display to
            // None.
            int lifecycleVersion = ++_lifecycleVersion;
            HideResultsUI(lifecycleVersion).Forget();
            MeasurementSetup.Instance.BaseBound.EnsureValidOrReset();
            MeasuringStandView.Instance.SetActiveView(true);
            var lcdConfig = new LCDConfig
            {
                ScreenType = LCDScreenType.Info
            };
            // Fire-and-forget, because ExitState is synchronous and does not wait for the device.
            DeviceOperations.ConfigureLCD(Devices.Instance, lcdConfig, CancellationToken.None).Forget();
        }

        void PrepareSidebar()
        {
            var localization = I18n.Current;
            // Buttons are created once and reused; only their Text is reassigned on every entry,
            // so a language change takes effect.
            _backButton ??= new ActionButton(() => AlignmentCtx.SwitchState(_measurementScreen).Forget(), "",
                ActionButton.Color.Blue, true, "", "Back");
            _backButton.Text = localization.common.sideBarCommon.BackBtn;

            _liveButton ??= new ActionButton(() => AlignmentCtx.SwitchState(_liveScreen).Forget(), "", ActionButton.Color.Blue, true, "", "LiveAlignment");
            _liveButton.Text = localization.result.sideBarResult.LiveAlignmentBtn;
            // The virtual alignment button is created and listed only when the license includes
            // the feature.
            bool virtualAlignmentAvailable = API.LicenseService.Instance.Features.Has(API.LicenseService.Feature.VirtualAlignment);
            if (virtualAlignmentAvailable)
            {
                _virtualAlignmentButton ??= new ActionButton(() => _resultsUI?.ToggleVirtualAlignment(), "",
                    ActionButton.Color.Blue, true, "", "flatness-icon");
                _virtualAlignmentButton.Text = localization.result.sideBarResult.VirtualAlignmentBtn;
            }

            var openContourMapButton = _reportEditingWebApp.GetReportButton();
            openContourMapButton.Text = localization.common.sideBarCommon.ReportBtn;

            _sidebarButtons = virtualAlignmentAvailable
                ? _sidebarButtonsWithVirtualAlignment ??= new[]
                    { _backButton, _liveButton, _virtualAlignmentButton, openContourMapButton }
                : _sidebarButtonsWithoutVirtualAlignment ??= new[]
                    { _backButton, _liveButton, openContourMapButton };
        }

        /// <summary>
        /// Recomputes the selected result for the current phase and RMSE parameters before it is
        /// displayed; returns at once when nothing is selected.
        /// </summary>
        async UniTask EnsureSelectedResultActualOnEnter()
        {
            var resultsMeasurement = ResultsMeasurement.Instance;
            var selectedResult = resultsMeasurement.SelectedResult;
            if (selectedResult == null)
            {
                return;
            }

            var ensureResult = await resultsMeasurement.EnsureResultActual(
                selectedResult.Value.Id,
                resultsMeasurement.Phase,
                MeasurementResultCalculator.CreateCurrentRMSEParams());
            if (ensureResult.TryPick(out var failure))
            {
                Debug.Log(Failure.ToFailureString(failure));
            }
        }

        /// <summary>
        /// Both conditions are needed: the version catches a newer enter or exit, and the state
        /// check catches the context having moved to another screen.
        /// </summary>
        bool IsCurrentLifecycle(int lifecycleVersion) => _lifecycleVersion == lifecycleVersion && AlignmentCtx.CurrentState == this;

        /// <summary>
        /// The reveal runs in stages: get or build the element, wait one frame, attach it and set
        /// display to Flex, wait 50 ms, then call Show. After each wait the element must still be
        /// the current _resultsUI, because a newer call may have replaced it.
        /// </summary>
        async UniTask ShowResultsUI(int lifecycleVersion)
        {
            if (!IsCurrentLifecycle(lifecycleVersion))
            {
                return;
            }

            var selectedResult = ResultsMeasurement.Instance.SelectedResult!.Value;
            bool isTurnedAround = ViewSettings.Instance.IsTurnedAround;
            bool isSpacerShaft = Settings.Instance.CouplingType == CouplingType.SpacerShaft;
            var resultsUI = GetOrCreateResultsUI(selectedResult, isTurnedAround, isSpacerShaft);
            await UniTask.NextFrame();
            if (!IsCurrentLifecycle(lifecycleVersion) || resultsUI != _resultsUI)
            {
                return;
            }

            // A reused element stays attached from a previous visit, so it is added only when it
            // has no parent.
            if (resultsUI.parent == null)
            {
                _screenContentUI.Add(resultsUI);
            }

            resultsUI.style.display = DisplayStyle.Flex;
            await UniTask.Delay(50);
            if (!IsCurrentLifecycle(lifecycleVersion) || resultsUI != _resultsUI)
            {
                return;
            }
            resultsUI.Show();
        }

        /// <summary>
        /// Reuse requires CanReuse to accept the result, the orientation and the spacer-shaft flag;
        /// the existing element then only receives the new result. Otherwise the old element is
        /// detached and a new one is built. The new one gets a delegate that derives the machine
        /// view from the setup, the unit type and the selected tolerance, plus a getter for the
        /// current corrections.
        /// </summary>
        ResultsUI GetOrCreateResultsUI(ResultMeasurement result, bool isTurnedAround, bool isSpacerShaft)
        {
            if (_resultsUI != null && _resultsUI.CanReuse(result, isTurnedAround, isSpacerShaft))
            {
                _resultsUI.SetResult(result, _liveButton, _virtualAlignmentButton);
                return _resultsUI;
            }

            _resultsUI?.RemoveFromHierarchy();
            _resultsUI = new ResultsUI(
                result,
                resultMeasurement => TelmeZaAlgorithms.CalculateMachineViewResult(
                    resultMeasurement.ToMeasurementResult(),
                    MeasurementSetup.Instance.ToEquipmentParameters(Settings.Instance.UnitType),
                    Models.Tolerances.Instance.SelectedTolerance
                ),
                () => ResultsMeasurement.Instance.CurrentCorrections,
                isTurnedAround,
                isSpacerShaft,
                _liveButton,
                _virtualAlignmentButton
            );
            return _resultsUI;
        }

        /// <summary>
        /// Only the version is compared, not the current state, because after ExitState this screen
        /// is no longer the current state. If EnterState ran during the hide animation, the version
        /// differs and the element is left visible for the new entry.
        /// </summary>
        async UniTask HideResultsUI(int lifecycleVersion)
        {
            var resultsUI = _resultsUI;
            if (resultsUI == null)
            {
                return;
            }

            await resultsUI.Hide();
            if (_lifecycleVersion != lifecycleVersion || resultsUI != _resultsUI)
            {
                return;
            }
            resultsUI.style.display = DisplayStyle.None;
        }
    }
}
