/*
 * Runs live shaft alignment while the user adjusts the machine. On entry it resets the base bound,
 * builds the live UI and sidebar, calls the device setup, and creates a LiveAlignment algorithm
 * and session from the selected result's measurement vectors. BeginLive then starts StartLive,
 * which shows a seed result first. After that it polls the session in a loop that updates the
 * offset and fissure fields, the foot corrections, the displacement animation and the smart
 * control gap. _liveAlignmentCancellation is shared by the loop, ChangePositionMode and ExitState,
 * and stale runs are detected by comparing against it. _liveAlignmentPosition picks the camera,
 * the axis and the result fields that are shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Libraries.TelmeZaAlgorithms;
using Models;
using PrimeTween;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;
using Views;
using Views.MeasuringStandView;
using static Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms;
using static Models.ResultsMeasurement;
using Result = Models.EvaluationResultMeasurement;
using Value = Models.EvaluationValueResultMeasurement;
using static Libraries.I18n;
using Libraries;
using APP.BasicAlignment.Views.MeasuringInformation;

namespace APP.BasicAlignment.Screens.Live
{
    /// <summary>
    /// Represents the main screen for live alignment measurements.
    /// </summary>
    public class LiveScreen : Screen
    {
        /// <summary>
        /// Returns false so the base screen's default device polling is not used; devices are read
        /// through the live alignment session in ShowLiveResult instead.
        /// </summary>
        protected override bool UseDefaultDevicePolling => false;

        /// <summary>
        /// Assigned in OnEnable, so it refers to the most recently enabled instance.
        /// </summary>
        public static LiveScreen Instance { get; private set; }

        [Header("Animation")]
        [SerializeField] private float _delayAnimationEnter = 1f;
        /// <summary>
        /// Time the live UI is given to play its hide before RemoveLiveUIAfterHide detaches it from
        /// the hierarchy.
        /// </summary>
        private const int LIVE_UI_HIDE_DURATION_MILLISECONDS = 500;

        /// <summary>
        /// Watches the device rotation. ActivateRotationValidation arms it for the current mode,
        /// and ExitState deactivates it.
        /// </summary>
        [SerializeField] private ValidateTargetDevicesRotation _validateTargetDevicesRotation;

        // State & Resources
        private MeasuringStandView _measuringStandView;
        private HeadsView _headsView;
        private VisualElement _screenContentUI;
        private LiveUI _liveUI;
        private Coroutine _animateScreenOnEnterCoroutine;
        private CouplingType _couplingType;
        /// <summary>
        /// True from the start of EnterState until ExitState. EnterState rechecks it after each
        /// await, and the rotation onExit callback checks it, so work that finishes after the
        /// screen was left does nothing.
        /// </summary>
        private bool _isLiveAlignment = false;
        /// <summary>
        /// One fixed id is used for every accumulation-time warning, so repeated warnings share an
        /// entry and ExitState can clear it.
        /// </summary>
        private const string ACCUMULATION_TIME_NOTIFICATION_ID = "LiveAlignmentAccumulationTimeChanged";

        // Buttons
        [SerializeField] private WebApp _reportEditingWebApp;

        // Screens
        [SerializeField] private Results.ResultsScreen _resultScreen;
        [SerializeField] private Measurements.MeasurementScreen _measurementScreen;

        // Libraries & Services
        private Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms.LiveAlignment _liveAlignmentAlgorithm;
        /// <summary>
        /// Wraps the algorithm and the base vectors. MeasureNext is awaited once per loop iteration
        /// in ShowLiveResult.
        /// </summary>
        private API.DeviceService.LiveAlignmentSession _liveAlignmentSession;
        /// <summary>
        /// Starts from the VLM angle and changes only when the user confirms a mode change.
        /// IsVertical and IsHorizontal read it.
        /// </summary>
        private Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms.LiveAlignment.LiveAlignmentMode _liveAlignmentPosition;
        /// <summary>
        /// Source of the running StartLive, or null when no run is active. ChangePositionMode
        /// returns early on null and uses reference equality to spot a replaced run.
        /// </summary>
        private CancellationTokenSource _liveAlignmentCancellation;

        // Data Storage
        private EvaluationResultMeasurement _evaluationResultMeasurement;
        /// <summary>
        /// Seed result built in LoadInitialDataStartLive. Initial foot corrections and the
        /// displacement shown on rotation exit are computed from it, not from the latest live
        /// value.
        /// </summary>
        private ResultMeasurement _selectedResult;
        // Latest live result; persists across screen re-entry.
        // Kept alongside the source result ID so a re-entry onto a different base result doesn't reuse stale data.
        private MeasurementResult? _lastLiveResult;
        private string _lastLiveResultSourceId = "";
        private Devices _devicesModel;

        // Properties
        private MeasuringStandView.Displacement.Position _positionMode =>
            !IsVertical
                ? MeasuringStandView.Displacement.Position.Horizontal
                : MeasuringStandView.Displacement.Position.Vertical;

        // Lifecycle Methods
        private void OnEnable()
        {
            // The last enabled screen becomes the static instance; the content root must be found
            // here because InitializeLiveUI adds to it during EnterState.
            Instance = this;
            _screenContentUI = _ctx.UIDocument.rootVisualElement.Q("screen-content");
        }

        /// <summary>
        /// Setup order: the UI is built before base.EnterState, devices are configured after it,
        /// and the live loop starts only if ExitState has not run during the awaits.
        /// </summary>
        public override async UniTask EnterState()
        {
            _devicesModel = Devices.Instance;
            _isLiveAlignment = true;
            _couplingType = Settings.Instance.CouplingType;
            _measuringStandView = MeasuringStandView.Instance;
            _headsView = HeadsView.Instance;

            // Replaces an invalid base bound before anything reads it; ExitState does the same.
            MeasurementSetup.Instance.BaseBound.EnsureValidOrReset();

            // Setup UI
            InitializeLiveUI();

            InitializeSidebarButtons();

            await base.EnterState();

            // Calls ConfigureLDMPower with false and no cancellation, so leaving the screen cannot
            // interrupt it.
            await API.DeviceService.DeviceOperations.ConfigureLDMPower(_devicesModel, false,
                CancellationToken.None);

            if (MeasurementSetup.Instance.SmartControl.Enabled)
            {
                // Reads the starting distance; on failure smart control is disabled for the
                // session.
                await InitializeSmartControlDistance(CancellationToken.None);
            }

            // ExitState may have run while the awaits above were pending; stop without starting a
            // loop in that case.
            if (!_isLiveAlignment) return;

            // Initialize live alignment
            InitializeLiveAlignment();
            
            // Not awaited: BeginLive starts the loop in the background and EnterState carries on.
            BeginLive();

            MeasuringStandView.Instance.SetupControl.HideUI();
            DeviceMeasurementDataUI.Instance.Show();

            // Heads are bound after 300 ms. The flag is checked again because the screen may have
            // been left during the delay.
            await UniTask.Delay(300);
            if (!_isLiveAlignment) return;
            _headsView.BindRotationHeadsToDevices();
        }

        public override void ExitState()
        {
            // Chooses the mode opposite to the current one to fix on exit; for example, while in
            // Vertical it calls Fix(Horizontal).
            var position = _liveAlignmentPosition == LiveAlignment.LiveAlignmentMode.Vertical
                ? LiveAlignment.LiveAlignmentMode.Horizontal
                : LiveAlignment.LiveAlignmentMode.Vertical;

            // The shift is stored for the next entry only when an algorithm exists and the device
            // rotation is valid; otherwise the previous LiveAlignmentShift is kept.
            if (_liveAlignmentAlgorithm != null && DevicesRotationValidator.Instance.IsRotationValidSM)
            {
                ResultsMeasurement.Instance.LiveAlignmentShift = _liveAlignmentAlgorithm.Fix(position);
                ResultsMeasurement.Instance.OnShiftChange?.Invoke();
            }

            // Cleared before cancelling so that callbacks fired by the cancellation, such as the
            // rotation onExit, take their not-live branch.
            _isLiveAlignment = false;
            // Stops the loop. StartLive's finally clears and disposes this source.
            _liveAlignmentCancellation?.Cancel();
            _ctx.Notifications.Clear(ACCUMULATION_TIME_NOTIFICATION_ID);

            if (_animateScreenOnEnterCoroutine != null)
            {
                StopCoroutine(_animateScreenOnEnterCoroutine);
            }

            // Clears the start distance read by InitializeSmartControlDistance on this entry.
            MeasurementSetup.Instance.SmartControl.InitialDistance = 0;

            MeasurementSetup.Instance.BaseBound.EnsureValidOrReset();

            // Hide UI before removing
            DeviceMeasurementDataUI.Instance.Hide();
            _validateTargetDevicesRotation.Deactivate();
            // A local copy is needed because the next EnterState replaces _liveUI, and the delayed
            // removal must detach this instance, not the new one.
            var liveUIToRemove = _liveUI;
            liveUIToRemove.Hide();
            // Not awaited, so ExitState returns at once while the old UI fades out.
            RemoveLiveUIAfterHide(liveUIToRemove).Forget();

            // Unbind heads
            _headsView.UnBindRotationHeadsToDevices();

            // Hide vertical PMK
            _measuringStandView.FeetsControl.HideInstallingPlates();
            _measuringStandView.DisplacementControl.HideDisplacement();
        }

        /// <summary>
        /// Waits LIVE_UI_HIDE_DURATION_MILLISECONDS, ignoring time scale so a paused scale doesn't
        /// hold the removal, then detaches the element.
        /// </summary>
        private static async UniTask RemoveLiveUIAfterHide(LiveUI liveUI)
        {
            await UniTask.Delay(LIVE_UI_HIDE_DURATION_MILLISECONDS, ignoreTimeScale: true);
            liveUI.RemoveFromHierarchy();
        }

        // An angle near 90° or 270° starts in horizontal mode, otherwise vertical.
        private LiveAlignment.LiveAlignmentMode GetStartPositionMode(double angle)
        {
            // Bounds are inclusive. For example, 45 and 100 are horizontal, while 30, 180 and 200
            // are vertical. Negative angles and angles above 360 fall through to vertical.
            var isHorizontal = angle >= 45 && angle <= 135 || angle >= 225 && angle <= 315;
            return isHorizontal ? LiveAlignment.LiveAlignmentMode.Horizontal : LiveAlignment.LiveAlignmentMode.Vertical;
        }

        private void InitializeLiveUI()
        {
            var localization = Current;
            // Uses the same rule as InitializeLiveAlignment, so the UI axis and the algorithm's
            // start mode agree if the VLM angle hasn't changed between the two calls.
            var startPositionMode = GetStartPositionMode(Devices.Instance.VLM.Angle);

            _liveUI = new LiveUI(
                ChangePositionMode,
                startPositionMode,
                0f,
                default,
                0f,
                default,
                _couplingType,
                "LiveUI",
                startPositionMode == LiveAlignment.LiveAlignmentMode.Vertical
                    ? global::Screens.Results.UI.ResultValues.Axis.Vertical
                    : global::Screens.Results.UI.ResultValues.Axis.Horizontal,
                ViewSettings.Instance.IsTurnedAround,
                ResultsMeasurement.Instance.SelectedResult.Value.HasThermalGrowth
            );

            // Added hidden; ShowValues reveals it once the rotation check or
            // ShowInitialLiveResults allows it.
            _screenContentUI.Add(_liveUI);
            _liveUI.Hide();
        }

        private void InitializeSidebarButtons()
        {
            var localization = Current;
            // Three buttons: back to results, the report button wired to OpenReport, and switching
            // to measurement.
            _sidebarButtons = new[]
            {
                new ActionButton(() => _resultScreen.SwitchScreen(), localization.common.sideBarCommon.BackBtn,
                    ActionButton.Color.Blue, true, iconName: "Back"),
                _reportEditingWebApp.CreateReportButton(OpenReport),
                new ActionButton(_measurementScreen.SwitchScreenWithControl,
                    localization.setup.sideBarSetup.MeasureBtn, ActionButton.Color.Blue, true, iconName: "Measure")
            };
        }

        /// <summary>
        /// On success, the first reading becomes the smart control's initial distance. On failure,
        /// smart control is disabled and ConfigureLDMPower is called with false. This runs on entry
        /// and again from the loop when the distance is not yet initialized.
        /// </summary>
        private async UniTask InitializeSmartControlDistance(CancellationToken cancellationToken)
        {
            var distanceResult =
                await API.DeviceService.DeviceOperations.ReadUnitSetDistance(_devicesModel, cancellationToken);

            var smartControl = MeasurementSetup.Instance.SmartControl;
            if (distanceResult.TryPick(out var distances, out _))
            {
                smartControl.InitialDistance = distances.Item1;
            }
            else
            {
                smartControl.Disable();
                await API.DeviceService.DeviceOperations.ConfigureLDMPower(_devicesModel, false,
                    CancellationToken.None);
            }
        }

        /// <summary>
        /// Shows the report in every case. If a live result exists, it first asks whether to save
        /// it.
        /// </summary>
        private async void OpenReport()
        {
            var localization = Current;
            if (_lastLiveResult.HasValue)
            {
                var shouldSave = await ModalConfirm.Show(_screenContentUI.panel.visualTree,
                    localization.live.LiveToControl,
                    new ModalConfirm.ButtonData(localization.common.Yes, FlatButton.Color.Red),
                    new ModalConfirm.ButtonData(localization.common.No, FlatButton.Color.Green), "buttons/Live");

                if (shouldSave)
                {
                    // The saved result reuses the base result's measurement vectors and thermal
                    // growth flag. It is tagged as a LiveAlignment measurement and added in the
                    // Control phase.
                    var result = ResultMeasurement.FromMeasurementResult(
                        _lastLiveResult.Value, true,
                        ResultsMeasurement.Instance.SelectedResult.Value.MeasurementVectors,
                        ResultsMeasurement.Instance.SelectedResult.Value.HasThermalGrowth);
                    result.Info = new Libraries.TelmeZaAlgorithms.MeasurementMethod.MeasurementInfo
                    {
                        Type = MeasurementMethodType.LiveAlignment
                    };
                    ResultsMeasurement.Instance.AddResult(result, ResultsMeasurement.PhaseType.Control);
                }
            }

            _reportEditingWebApp.ShowReport();
        }

        private void InitializeLiveAlignment()
        {
            var unitType = Settings.Instance.UnitType;
            // The algorithm and the session both start from the selected result's two measurement
            // vectors.
            var (V1, V2) = ResultsMeasurement.Instance.SelectedResult.Value.MeasurementVectors;
            var projectionOfMeasurements =
                TelmeZaAlgorithms.ConvertVectorsToProjections(V1, V2);

            var equipmentParameters = MeasurementSetup.Instance.ToEquipmentParameters(unitType);
            _liveAlignmentAlgorithm = new LiveAlignment(projectionOfMeasurements, equipmentParameters, unitType);
            _liveAlignmentPosition = GetStartPositionMode(Devices.Instance.VLM.Angle);
            // Applies the shift stored by a previous ExitState or by a successful position
            // validation, so a re-entry continues from it.
            _liveAlignmentAlgorithm.SetBothShifts(ResultsMeasurement.Instance.LiveAlignmentShift);
            _liveAlignmentSession = new API.DeviceService.LiveAlignmentSession(
                _liveAlignmentAlgorithm, (V1, V2), MeasurementSetup.Instance.AccumulationTime);
        }

        // Live Alignment Methods
        private async void ChangePositionMode(Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms.LiveAlignment
            .LiveAlignmentMode mode)
        {
            // Captures the current run's source. With no active run there is nothing to validate,
            // so it returns.
            var cancellation = _liveAlignmentCancellation;
            if (cancellation == null) return;
            // Fix runs with the requested mode before the user answers, whatever the answer turns
            // out to be.
            _liveAlignmentAlgorithm.Fix(mode);

            var localization = Current;
            var (confirmTask, modalConfirm) = ModalConfirm.ShowWithModal(_screenContentUI.panel.visualTree,
                localization.live.TransitionCheck,
                new ModalConfirm.ButtonData(localization.common.ContinueBtn, FlatButton.Color.Gray, true),
                new ModalConfirm.ButtonData(localization.common.BackBtn, FlatButton.Color.Gray),
                new ModalConfirm.IconData("buttons/restart-icon-btn"));

            // Runs concurrently with the open modal and rewrites its content when the check
            // finishes; it stops if this run is cancelled.
            ValidatePositionChange(mode, modalConfirm, cancellation.Token).Forget();

            // Only a confirmation changes the mode. Choosing Back leaves _liveAlignmentPosition,
            // the camera and the axis unchanged.
            if (await confirmTask)
            {
                // The user confirmed after the old session was cancelled; don't apply a
                // position that belongs to the dismissed attempt to the replacement session.
                if (_liveAlignmentCancellation != cancellation) return;

                _liveAlignmentPosition = mode;
                // Re-arms rotation validation with the target angle of the new mode: 0 for
                // vertical, 90 for horizontal.
                ActivateRotationValidation();
                UpdateCameraAndUI(mode);
            }
        }

        /// <summary>
        /// Awaits the algorithm's check. When valid, it stores the returned shifts, raises
        /// OnShiftChange and shows a success message with a green Continue. When invalid, it
        /// appends the error text and makes Back green instead.
        /// </summary>
        private async UniTask ValidatePositionChange(Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms
            .LiveAlignment.LiveAlignmentMode mode, ModalConfirm modalConfirm, CancellationToken cancellationToken)
        {
            try
            {
                var result = await _liveAlignmentAlgorithm.ValidatePositionChange(mode, cancellationToken);

                // If the run was cancelled during the check, the modal is left as it was and no
                // shift is stored.
                if (cancellationToken.IsCancellationRequested) return;

                var localization = Current;
                if (result.IsValid)
                {
                    ResultsMeasurement.Instance.LiveAlignmentShift = result.Shifts;
                    ResultsMeasurement.Instance.OnShiftChange?.Invoke();
                    modalConfirm.UpdateContent(localization.live.SuccessfulChecking,
                        new ModalConfirm.ButtonData(localization.common.ContinueBtn, FlatButton.Color.Green),
                        new ModalConfirm.ButtonData(localization.common.BackBtn, FlatButton.Color.Gray),
                        "buttons/Confirm");
                }
                else
                {
                    var validationError = GetPositionValidationError(result.Issues);
                    modalConfirm.UpdateContent(localization.live.FailedChecking + validationError,
                        new ModalConfirm.ButtonData(localization.common.ContinueBtn, FlatButton.Color.Gray),
                        new ModalConfirm.ButtonData(localization.common.BackBtn, FlatButton.Color.Green),
                        "common/Warning");
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
        }

        /// <summary>
        /// NoMeasurements overrides the other flags and returns only the generic message. Otherwise
        /// the texts are joined with no separator: both flags give angle text followed by
        /// instability text, and no flags give an empty string.
        /// </summary>
        private static string GetPositionValidationError(LiveAlignmentPositionIssue issues)
        {
            var localization = Current.live.ValidationErrors;

            if ((issues & LiveAlignmentPositionIssue.NoMeasurements) != 0)
            {
                return localization.SomethingWentWrong;
            }

            var error = string.Empty;
            if ((issues & LiveAlignmentPositionIssue.UnitAngleDeviation) != 0)
            {
                error += localization.BlockAngleDeviation;
            }

            if ((issues & LiveAlignmentPositionIssue.PositionInstability) != 0)
            {
                error += localization.BlockPositionInstability;
            }

            return error;
        }

        /// <summary>
        /// onEnter hides the displacement and the live values while the devices turn. onExit shows
        /// them again if still live. If the screen was left and the next state is the measurement
        /// screen, onExit switches to the measurement camera with a transparent motor instead.
        /// </summary>
        private void ActivateRotationValidation()
        {
            _validateTargetDevicesRotation.Activate(
                IsVertical ? 0 : 90,
                35,
                isBindingHeadsToDevices: false,
                isTransparentMotor: true,
                onEnter: () =>
                {
                    _measuringStandView.DisplacementControl.HideDisplacement();
                    _liveUI.Hide();
                },
                onExit: async () =>
                {
                    if (_isLiveAlignment)
                    {
                        _liveUI.ShowValues();

                        // Uses the evaluation last stored by the loop, but the deviations come
                        // from the seed result _selectedResult.
                        var evaluation = GetEvaluation();
                        var deviations = TelmeZaAlgorithms.CalculateMachineViewResult(
                            _selectedResult.ToMeasurementResult(),
                            MeasurementSetup.Instance.ToEquipmentParameters(
                                Settings.Instance.UnitType), Models.Tolerances.Instance.SelectedTolerance);
                        await _measuringStandView.DisplacementControl.ShowDisplacement(evaluation,
                            deviations, 0f, _positionMode, isTransparent: true,
                            _couplingType == CouplingType.SpacerShaft,
                            showBaseBound: API.LicenseService.Instance.Features.Has(API.LicenseService.Feature.BoltOrBaseBound)
                                           && MeasurementSetup.Instance.BaseBound.CustomizationEnabled);
                    }
                    else
                    {
                        // Screen already left: the live visuals are not restored, and only the
                        // handover to the measurement screen's camera is done.
                        if (AlignmentCtx.NextState is Measurements.MeasurementScreen && _validateTargetDevicesRotation.IsEntered)
                        {
                            _measuringStandView.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.Measurement, false);
                            _measuringStandView.SetTransparentMotor(true);
                        }
                    }
                }
            );
        }

        /// <summary>
        /// Vertical and horizontal each set their own camera and result axis; any other mode
        /// changes neither.
        /// </summary>
        private void UpdateCameraAndUI(LiveAlignment.LiveAlignmentMode mode)
        {
            if (mode == LiveAlignment.LiveAlignmentMode.Vertical)
            {
                MeasuringStandView.Instance.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.LiveVertical, false);
                _liveUI.ResultValues.ChangeAxis(global::Screens.Results.UI.ResultValues.Axis.Vertical);
            }

            if (mode == LiveAlignment.LiveAlignmentMode.Horizontal)
            {
                MeasuringStandView.Instance.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.LiveHorizontal, false);
                _liveUI.ResultValues.ChangeAxis(global::Screens.Results.UI.ResultValues.Axis.Horizontal);
            }
        }

        private void EnterAdjustableSupport()
        {
            // Restarts the live loop through BeginLive, which cancels a run already in progress.
            BeginLive();
        }

        private IEnumerator AnimateInstallingPlates(FootCorrections[] feetCorrections, float delay = 0f)
        {
            yield return new WaitForSeconds(delay);

            // Indexes the first and last entries, so the available corrections must not be empty.
            var correctionsInVertical = MeasurementSetup.Instance.GetAvailableCorrections(feetCorrections);

            _measuringStandView.FeetsControl.ShowInstallingPlates((float)correctionsInVertical[0].Vertical,
                (float)correctionsInVertical[^1].Vertical);

            // The start button appears only after a fixed 5.5 s wait that follows the plates
            // animation.
            yield return new WaitForSeconds(5.5f);
            _liveUI.StartLiveBtn.Show();
        }

        private void BeginLive()
        {
            // Cancels the previous run before replacing the source, so at most one loop measures
            // at a time.
            _liveAlignmentCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            _liveAlignmentCancellation = cancellation;
            // Not awaited. The old run's finally sees a different source in the field and leaves
            // the new one alone.
            StartLive(cancellation).Forget();
        }

        private async UniTaskVoid StartLive(CancellationTokenSource cancellation)
        {
            try
            {
                // Seed data must be loaded first, because the rotation callback and the initial
                // display read _selectedResult and _evaluationResultMeasurement.
                LoadInitialDataStartLive();
                ActivateRotationValidation();
                SetLiveCamera();
                HideUIElements();
                await ShowInitialLiveResults();
                await ShowLiveResult(cancellation.Token);
            }
            finally
            {
                // Clears the field only if no newer run has replaced it. Each source is disposed
                // exactly once, by the run that owns it.
                if (_liveAlignmentCancellation == cancellation)
                    _liveAlignmentCancellation = null;

                cancellation.Dispose();
            }
        }

        private void LoadInitialDataStartLive()
        {
            // The selected result's id identifies the base that a cached live result belongs to.
            var sourceResult = ResultsMeasurement.Instance.SelectedResult.Value;
            var sourceResultId = sourceResult.Id;

            // Reuse the live result the user obtained last session only if it was derived from the same base
            // result; otherwise compute the seed from this base.
            var initialLiveResult = _lastLiveResult.HasValue && _lastLiveResultSourceId == sourceResultId
                ? _lastLiveResult.Value
                : _liveAlignmentAlgorithm.CalculateInitialLiveValues();
            // Rounds to the configured number of digits, the same as each live update in the loop.
            initialLiveResult.Round((int)Settings.Instance.ValuesPrecision);

            _selectedResult = ResultMeasurement.FromMeasurementResult(initialLiveResult, false,
                sourceResult.MeasurementVectors, sourceResult.HasThermalGrowth);
            _evaluationResultMeasurement = ResultsCalculationUtils.EvaluateResult(_selectedResult,
                Models.Tolerances.Instance.SelectedTolerance);

            // Record which base result the next cached live result belongs to; a cached result
            // from another base is dropped here, and the measurement loop updates it.
            if (_lastLiveResultSourceId != sourceResultId)
                _lastLiveResult = null;
            _lastLiveResultSourceId = sourceResultId;
        }

        private void SetLiveCamera()
        {
            if (IsVertical)
                MeasuringStandView.Instance.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.LiveVertical, false);
            else
                MeasuringStandView.Instance.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.LiveHorizontal, false);
        }

        private void HideUIElements()
        {
            // StartLiveBtn may be null, so the call is skipped in that case.
            _liveUI.StartLiveBtn?.Hide();
            _measuringStandView.FeetsControl.HideInstallingPlates();
        }

        private async UniTask ShowInitialLiveResults()
        {
            // Holds the seed values for the current axis. With a spacer shaft coupling, the top
            // field shows FissureSpacerShaft instead of offset; the bottom field always shows
            // fissure.
            var turnArounded = ViewSettings.Instance.IsTurnedAround;
            
            // Заполняем базовые значения сдвигов и излома
            Value offset;
            float offsetValue;
            Value fissure;
            float fissureValue;
            
            if (!IsVertical)
            {
                offsetValue = _selectedResult.HorizontalOffset;
                fissureValue = _selectedResult.HorizontalFissure;
                offset = _evaluationResultMeasurement.HorizontalOffset;
                fissure = _evaluationResultMeasurement.HorizontalFissure;
            }
            else
            {
                offsetValue = _selectedResult.VerticalOffset;
                fissureValue = _selectedResult.VerticalFissure;
                offset = _evaluationResultMeasurement.VerticalOffset;
                fissure = _evaluationResultMeasurement.VerticalFissure;
            }
            // Обработка Spacer Shaft
            if (_couplingType == CouplingType.SpacerShaft)
            {
                if (!IsVertical)
                {
                    offsetValue = _selectedResult.HorizontalFissureSpacerShaft;
                    fissureValue = _selectedResult.HorizontalFissure;
                    offset = _evaluationResultMeasurement.HorizontalFissureSpacerShaft;
                    fissure = _evaluationResultMeasurement.HorizontalFissure;
                }
                else
                {
                    offsetValue = _selectedResult.VerticalFissureSpacerShaft;
                    fissureValue = _selectedResult.VerticalFissure;
                    offset = _evaluationResultMeasurement.VerticalFissureSpacerShaft;
                    fissure = _evaluationResultMeasurement.VerticalFissure;
                }
            }

            _liveUI.ResultValues.FieldTop.SetValue(offset, offsetValue);
            _liveUI.ResultValues.FieldBottom.SetValue(fissure, fissureValue);

            // Set Feet corrections
            var feetCorrections = GetFeetCorrections();
            // Entries of CorrectionFields may be null and are skipped. The second argument is true
            // only when horizontal and turned around.
            for (int i = 0; i < feetCorrections.Length; i++)
            {
                _liveUI.CorrectionFields[i]?.SetValue(
                    IsHorizontal
                        ? feetCorrections[i].Horizontal
                        : feetCorrections[i].Vertical
                    , IsHorizontal & turnArounded);
            }

            // If the devices are still being rotated, the values and displacement are left to the
            // rotation onExit callback. Otherwise they are shown here with a 2 s animation.
            if (!_validateTargetDevicesRotation.IsEntered)
            {
                _liveUI.ShowValues();
                // Устанавливаем смещения дислокации рамки прибора
                var evaluation = GetEvaluation();
                var deviations = TelmeZaAlgorithms.CalculateMachineViewResult(_selectedResult.ToMeasurementResult(),
                    MeasurementSetup.Instance.ToEquipmentParameters(Settings.Instance.UnitType),
                    Models.Tolerances.Instance.SelectedTolerance);
                await _measuringStandView.DisplacementControl.ShowDisplacement(evaluation,
                    deviations, 2f, _positionMode, false,
                    _couplingType == CouplingType.SpacerShaft,
                    API.LicenseService.Instance.Features.Has(API.LicenseService.Feature.BoltOrBaseBound)
                    && MeasurementSetup.Instance.BaseBound.CustomizationEnabled);
            }
        }

        private FootCorrections[] GetFeetCorrections()
        {
            // Computed from the seed result, so the initial corrections match the seed values
            // shown in the fields.
            return TelmeZaAlgorithms.CalculateAllFeetCorrections(_selectedResult.ToMeasurementResult(),
                MeasurementSetup.Instance.ToEquipmentParameters(Settings.Instance.UnitType));
        }

        private async UniTask ShowLiveResult(CancellationToken cancellationToken)
        {
            // State variables for live updates
            var tolerance = Models.Tolerances.Instance.SelectedTolerance;
            var duration = 0.5f; // ResultMovementDuration
            var turnArounded = ViewSettings.Instance.IsTurnedAround;
            // Holds the latest displacement tween. Each update stops and replaces it, and it is
            // stopped once more after the loop ends.
            var sequence = Sequence.Create();
            var smartControl = MeasurementSetup.Instance.SmartControl;

            // The body runs repeatedly until cancellationToken is cancelled through BeginLive or
            // ExitState, with TimeSpan.Zero as the period argument.
            await PeriodicRunner.Run(TimeSpan.Zero, async (iterationCancellationToken) =>
            {
                var isRotationValid = DevicesRotationValidator.Instance.IsRotationValidSM;
                // Measures even while the rotation is invalid, but with a vibration filter level
                // of 0.
                var measureResult = await _liveAlignmentSession.MeasureNext(
                    _devicesModel.VLM, _devicesModel.VLS, _liveAlignmentPosition,
                    isRotationValid
                        ? (uint)Settings.Instance.VibrationFilterLevel
                        : 0, iterationCancellationToken);

                // While the rotation is invalid, the measurement is discarded and the smart
                // control gap is not read.
                if (isRotationValid)
                {
                    if (measureResult.TryPick(out var liveUpdate, out _))
                    {
                        if (liveUpdate.AccumulationTimeChanged)
                        {
                            ShowAccumulationTimeChangedNotification();
                        }

                        var liveResult = liveUpdate.Result;
                        liveResult.Round((int)Settings.Instance.ValuesPrecision);
                        // Cached for OpenReport and for seeding the next entry onto the same base
                        // result.
                        _lastLiveResult = liveResult;

                        UpdateLiveUIResults(liveResult, tolerance);
                        // The fields always update, but foot corrections and the displacement
                        // animation wait for a valid base bound.
                        if (MeasurementSetup.Instance.BaseBound.IsValid())
                        {
                            UpdateLiveUIFootCorrections(liveResult, turnArounded);
                            sequence = UpdateLiveDisplacement(sequence, liveResult, tolerance, duration);
                        }
                    }

                    if (smartControl.Enabled)
                    {
                        if (!smartControl.IsDistanceInitialized)
                        {
                            await InitializeSmartControlDistance(iterationCancellationToken);
                        }

                        // Checked again because InitializeSmartControlDistance disables smart
                        // control when its read fails.
                        if (smartControl.Enabled)
                        {
                            var gapResult = await API.DeviceService.DeviceOperations.ReadUnitSetDistance(
                                _devicesModel, iterationCancellationToken);

                            // A failed read maps to (0, GapTolerance.None), which the check below
                            // treats as "no update".
                            var position = gapResult.Match(
                                ok => smartControl.GetCurrentGap(ok.Item1),
                                _ => (0, GapTolerance.None));

                            if (position.Item2 != GapTolerance.None)
                            {
                                _liveUI.SmartControl.SetValue(position.Item1, smartControl.GetNormalizedGapForUI());
                            }
                        }
                    }
                }
            }, cancellationToken, immediate: true);

            // After cancellation the last tween is stopped and the displacement is hidden, so
            // nothing keeps moving after the loop.
            if (sequence.isAlive)
                sequence.Stop();
            _measuringStandView.DisplacementControl.HideDisplacement();
        }

        private void ShowAccumulationTimeChangedNotification()
        {
            // Reuses ACCUMULATION_TIME_NOTIFICATION_ID, which ExitState clears.
            _ctx.Notifications.AddItem(UI.Elements.Notifications.Type.Warning,
                I18n.Current.measurement.LiveAlignmentAccumulationTimeChangedNotification,
                ACCUMULATION_TIME_NOTIFICATION_ID);
        }

        private void UpdateLiveUIResults(MeasurementResult liveResult, Tolerance tolerance)
        {
            // Built without measurement vectors or thermal growth; it only feeds the evaluation
            // and the displayed values.
            var result = ResultMeasurement.FromMeasurementResult(liveResult, false);
            var evaluation = ResultsCalculationUtils.EvaluateResult(result, tolerance);

            Value offset;
            float offsetValue;
            Value fissure;
            float fissureValue;

            if (!IsVertical)
            {
                offset = evaluation.HorizontalOffset;
                offsetValue = result.HorizontalOffset;
                fissure = evaluation.HorizontalFissure;
                fissureValue = result.HorizontalFissure;
            }
            else
            {
                offset = evaluation.VerticalOffset;
                offsetValue = result.VerticalOffset;
                fissure = evaluation.VerticalFissure;
                fissureValue = result.VerticalFissure;
            }

            if (_couplingType == CouplingType.SpacerShaft)
            {
                if (!IsVertical)
                {
                    offset = evaluation.HorizontalFissureSpacerShaft;
                    offsetValue = result.HorizontalFissureSpacerShaft;
                    fissure = evaluation.HorizontalFissure;
                    fissureValue = result.HorizontalFissure;
                }
                else
                {
                    offset = evaluation.VerticalFissureSpacerShaft;
                    offsetValue = result.VerticalFissureSpacerShaft;
                    fissure = evaluation.VerticalFissure;
                    fissureValue = result.VerticalFissure;
                }
            }

            _liveUI.ResultValues.FieldTop.SetValue(offset, offsetValue);
            _liveUI.ResultValues.FieldBottom.SetValue(fissure, fissureValue);
            // Stored so that UpdateLiveDisplacement and GetEvaluation use this sample's
            // evaluation. The loop calls this method before UpdateLiveDisplacement for that
            // reason.
            _evaluationResultMeasurement = evaluation;
        }

        private void UpdateLiveUIFootCorrections(MeasurementResult liveResult, bool turnArounded)
        {
            // Corrections come from the live sample, unlike the seed corrections in
            // ShowInitialLiveResults.
            var feetCorrections = TelmeZaAlgorithms.CalculateAllFeetCorrections(liveResult,
                MeasurementSetup.Instance.ToEquipmentParameters(Settings.Instance.UnitType));
            for (int i = 0; i < feetCorrections.Length; i++)
            {
                _liveUI.CorrectionFields[i]?.SetValue(IsHorizontal
                    ? feetCorrections[i].Horizontal
                    : feetCorrections[i].Vertical, IsHorizontal & turnArounded);
            }
        }

        private Sequence UpdateLiveDisplacement(Sequence sequence,
            MeasurementResult liveResult, Tolerance tolerance, float duration)
        {
            // Uses the evaluation stored by UpdateLiveUIResults in the same iteration, for the
            // current axis.
            var evaluation = IsVertical ? _evaluationResultMeasurement.Vertical : _evaluationResultMeasurement.Horizontal;
            var deviations = TelmeZaAlgorithms.CalculateMachineViewResult(liveResult,
                MeasurementSetup.Instance.ToEquipmentParameters(Settings.Instance.UnitType), tolerance);

            // Stops the previous tween so that two displacement animations never run at once; the
            // caller keeps the returned sequence.
            if (sequence.isAlive)
                sequence.Stop();

            return _measuringStandView.DisplacementControl.ShowLiveDisplacement(evaluation,
                deviations, duration, _positionMode);
        }

        private Value GetEvaluation()
        {
            // Returns the stored evaluation for the current axis: horizontal unless the mode is
            // vertical.
            return !IsVertical
                ? _evaluationResultMeasurement.Horizontal
                : _evaluationResultMeasurement.Vertical;
        }

        // Properties
        private bool IsVertical => _liveAlignmentPosition == LiveAlignment.LiveAlignmentMode.Vertical;
        private bool IsHorizontal => _liveAlignmentPosition == LiveAlignment.LiveAlignmentMode.Horizontal;
    }
}
