/*
 * Runs the measurement step of the alignment flow. On entry it builds the sidebar, fades in the
 * measurement UI, resets the measurement model, animates the scene and binds model reactions that
 * feed the information view and the sidebar buttons; on exit it undoes each of these. A lifecycle
 * counter, bumped by both entry and exit, lets an awaiting EnterState stop once it has been
 * overtaken. All show and hide transitions of the measurement UI and the results table share one
 * cancellation source that each new transition cancels and replaces, so only the latest one
 * applies its final display changes. A periodic task measures both devices and feeds each returned
 * accumulation time into the next poll, and that task is suspended while a measurement is loading.
 */
#pragma warning disable 612, 618
using Cysharp.Threading.Tasks;

using Libraries;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using API.UnitCommands;
using API.CommandProtocol;
using API.DeviceService;

using APP.BasicAlignment.Screens.Live;
using APP.BasicAlignment.Views.MeasuringInformation;
using APP.BasicAlignment.Views.MeasuringInformation.Methods;

using Models;

using UI.Elements;

using UnityEngine;

using UnityEngine.UIElements;

using Views;
using Views.MeasuringStandView;

namespace APP.BasicAlignment.Screens.Measurements
{
    /// <summary>
    /// Screen state whose sidebar, visual transitions, polling and reactive bindings are all driven
    /// from EnterState and ExitState.
    /// </summary>
    public class MeasurementScreen : Screen
    {

        /// <summary>
        /// Target of the results button through OpenResultsScreen.
        /// </summary>
        [Header("Switchable States")]
        [SerializeField]
        private Results.ResultsScreen resultsScreen;

        /// <summary>
        /// Target of the back button when the results table is not requested.
        /// </summary>
        [SerializeField]
        private Setup.SetupScreen _alignmentSetupState;

        /// <summary>
        /// Assigned in OnEnable, so it refers to the most recently enabled instance.
        /// </summary>
        public static MeasurementScreen Instance { get; private set; }

        /// <summary>
        /// Disposers returned by MobX.Reaction in BindModels; ExitState runs and clears them so
        /// reactions do not pile up over repeated entries.
        /// </summary>
        private readonly List<Action> _unBinds = new();

        /// <summary>
        /// Accumulation time passed to the next poll for VLM and VLS. It is reset to (1, 1) on each
        /// entry, and each successful measure replaces its own half.
        /// </summary>
        private (uint, uint) _pollingAccumulationTime = (1, 1);

        /// <summary>
        /// Polling asks for calibrated values with no angle or laser averaging.
        /// </summary>
        private static readonly MeasureSettings POLLING_MEASURE_SETTINGS = new() {
            CalibrateValues = true,
            AverageAngle = false,
            AverageLaserValue = false
        };

        private MeasuringInformationView _measuringInformationView;
        private VisualElement _screenContent;

        private ActionButton _backButton;
        private ActionButton _resultsButton;
        private Badget<ActionButton> _tableButton;

        private ActionButton[] _primarySidebarButtons;
        private ActionButton[] _controlSidebarButtons;

        private MeasurementUI _measurementUIScreen;
        private MeasurementTable _resultsTable;

        /// <summary>
        /// Set only after the table's Show has finished; HideResultsTable uses it to choose between
        /// the animated hide and the plain dispose path.
        /// </summary>
        private bool _resultsTableIsVisible;
        /// <summary>
        /// Source for the current visual transition; RestartVisualTransition cancels and replaces
        /// it.
        /// </summary>
        private CancellationTokenSource _visualTransitionCts;
        /// <summary>
        /// Handle from SuspendPeriodicTasks, non-null while a measurement is loading; disposing it
        /// lets the periodic tasks run again.
        /// </summary>
        private IDisposable _periodicTasksSuspension;
        /// <summary>
        /// Set on exit and when a navigation starts, and cleared on entry; while set, navigation
        /// and table toggles are ignored.
        /// </summary>
        private bool _isNavigatingAway;
        /// <summary>
        /// Requested state of the table toggle. While it is true, the back button closes the table
        /// instead of navigating.
        /// </summary>
        private bool _isResultsTableRequested;
        // Bumped on every enter and exit, so an entry resuming after its exit stops.
        private int _lifecycleVersion;

        public MeasurementUI MeasurementUIScreen
        {
            get => _measurementUIScreen;
        }

        /// <summary>
        /// _screenContent must be queried before EnsureMeasurementUI, which adds the UI to it. The
        /// warmup is started without awaiting it, and ShowMeasurementUI awaits WarmupAsync again
        /// before the first display.
        /// </summary>
        private void OnEnable()
        {
            Instance = this;
            _measuringInformationView = MeasuringInformationView.Instance;
            _screenContent = _ctx.UIDocument.rootVisualElement.Q("screen-content");
            EnsureMeasurementUI();
            MeasurementUIWarmup.WarmupAsync().Forget();
        }

        public override async UniTask EnterState()
        {
            // Captures this entry's version. For example, entry sets it to 1 and then awaits
            // base.EnterState; if ExitState bumps it to 2 meanwhile, 1 != 2 and the remaining
            // steps are skipped.
            int lifecycleVersion = ++_lifecycleVersion;
            _measuringInformationView = MeasuringInformationView.Instance;
            // _sidebarButtons is chosen here before base.EnterState runs.
            PrepareSidebar();

            // Polling restarts from an accumulation time of one for both devices.
            _pollingAccumulationTime = (1, 1);
            await base.EnterState();
            if (lifecycleVersion != _lifecycleVersion) return;

            MeasuringStandView.Instance.SetupControl.HideUI();
            MeasuringStandView.Instance.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.Measurement);
            _isNavigatingAway = false;
            _isResultsTableRequested = false;

            // Runs without being awaited on a fresh token, so a later exit or table toggle cancels
            // it.
            ShowMeasurementUI(RestartVisualTransition()).Forget();

            // After each frame delay the version check ends the entry if ExitState ran during the
            // wait.
            await UniTask.DelayFrame(3, delayTiming: PlayerLoopTiming.Update);
            if (lifecycleVersion != _lifecycleVersion) return;

            Measurement.Instance.Reset();
            AnimateSceneOnEnter();

            await UniTask.DelayFrame(3, delayTiming: PlayerLoopTiming.Update);
            if (lifecycleVersion != _lifecycleVersion) return;
            BindModels();
            // The LDM power flag is set to false on entry; ExitState sets it back to true.
            await DeviceOperations.ConfigureLDMPower(Devices.Instance, false, CancellationToken.None);
        }

        public override void ExitState()
        {
            // Bumped first so a pending EnterState stops at its next check.
            _lifecycleVersion++;
            AnimateSceneOnExit();

            foreach(var unBind in _unBinds)
                unBind();
            _unBinds.Clear();
            _isNavigatingAway = true;
            _isResultsTableRequested = false;
            // Resumes the periodic tasks if exit happens while a measurement is still loading.
            ReleasePeriodicTasksSuspension();

            // One token serves both hides; showMeasurementUI is false so closing the table does
            // not fade the measurement UI back in.
            var token = RestartVisualTransition();
            HideResultsTable(token, showMeasurementUI: false).Forget();
            HideMeasurementUI(token).Forget();

            DeviceOperations.ConfigureLDMPower(Devices.Instance, true, CancellationToken.None).Forget();
        }

        protected override void RegisterPeriodicTasks()
        {
            // The interval is zero, so polls follow one another with no added wait.
            AddPeriodicTask(RefreshConnectedUnitsMeasurement, TimeSpan.Zero);
        }

        /// <summary>
        /// Measures both devices together and keeps each device's returned accumulation time for
        /// its next poll.
        /// </summary>
        private async UniTask RefreshConnectedUnitsMeasurement(CancellationToken cancellationToken)
        {
            var devices = Devices.Instance;

            // Returns null when the device is disconnected or the measure fails; otherwise it
            // returns Item2 of the result, which becomes that device's next accumulation time.
            async UniTask<uint?> Poll(Device device, uint accumulationTime)
            {
                if(!device.IsConnected) return null;
                var result = await DeviceOperations.Measure(device, POLLING_MEASURE_SETTINGS, accumulationTime, recalculateAccumulationTime: true, strict: false, angleFilterLevel: Settings.Instance.VibrationFilterLevel, cancellationToken);
                if(!result.TryPick(out var data, out var failure)) return null;
                return data.Item2;
            }

            var results = await UniTask.WhenAll(
                Poll(devices.VLM, _pollingAccumulationTime.Item1),
                Poll(devices.VLS, _pollingAccumulationTime.Item2)
            );

            // A null result keeps the previous value. For example, with VLM disconnected and VLS
            // returning 5, (3, 2) becomes (3, 5).
            if(results.Item1 is { } value1) _pollingAccumulationTime.Item1 = value1;
            if(results.Item2 is { } value2) _pollingAccumulationTime.Item2 = value2;
        }

        /// <summary>
        /// Each check fails while loading. Results and Table pass only when the result list of the
        /// current phase, primary or control, is non-empty.
        /// </summary>
        private static class VisibilityButton
        {
            public static bool Back() {
                var measurementModel = Measurement.Instance;
                return !measurementModel.IsLoading;
            }

            public static bool Results() {
                var measurementModel = Measurement.Instance;
                var resultsModel = ResultsMeasurement.Instance;

                if(measurementModel.IsLoading) return false;

                return (resultsModel.IsPrimary ? resultsModel.PrimaryResults.Count : resultsModel.ControlResults.Count) > 0;
            }

            public static bool Table() {
                var measurementModel = Measurement.Instance;
                var resultsModel = ResultsMeasurement.Instance;

                if(measurementModel.IsLoading) return false;

                return (resultsModel.IsPrimary ? resultsModel.PrimaryResults.Count : resultsModel.ControlResults.Count) > 0;
            }
        }

        /// <summary>
        /// Buttons and arrays are created once through ??=, while texts and enabled states are
        /// refreshed on every entry so they follow the current language and model.
        /// </summary>
        private void PrepareSidebar()
        {
            var i18n = I18n.Current;
            var resultsModel = ResultsMeasurement.Instance;

            _backButton ??= new ActionButton(HandleBackButtonClick, "", ActionButton.Color.Blue, true, iconName: "Back");
            _backButton.Text = i18n.common.sideBarCommon.BackBtn;

            _resultsButton ??= new ActionButton(OpenResultsScreen, color: ActionButton.Color.Blue, iconName: "Result");
            _resultsButton.Text = i18n.measurement.sideBarMeasurement.ResultBtn;

            // The badge starts at the count of all results; the count is refreshed below and in
            // the bound Effects.
            _tableButton ??= new Badget<ActionButton>(new ActionButton(ToggleResultsTable, color: ActionButton.Color.Blue, iconName: "Tables"), tableButton => tableButton.Children().First(), resultsModel.NumberOfAllResults);
            _tableButton.Parent.Text = i18n.measurement.sideBarMeasurement.TableBtn;
            _tableButton.Number = resultsModel.NumberOfAllResults;

            _primarySidebarButtons ??= new[] {
                _backButton,
                _resultsButton,
                _tableButton.Parent,
            };
            _sidebarButtons = _primarySidebarButtons;

            // In the control phase the sidebar also holds the report button taken from WebApp.
            if(!resultsModel.IsPrimary)
            {
                var reportButton = WebApp.Instance.GetReportButton();
                reportButton.Text = i18n.common.sideBarCommon.ReportBtn;

                _controlSidebarButtons ??= new[] {
                    _backButton,
                    _resultsButton,
                    _tableButton.Parent,
                    reportButton
                };
                _sidebarButtons = _controlSidebarButtons;
            };

            var isLoading = Measurement.Instance.IsLoading;

            // Same rules as the bound Effects, so the buttons are correct before BindModels runs
            // three frames later.
            _backButton.Enabled = !isLoading;
            _resultsButton.Enabled = !isLoading && resultsModel.SelectedResult is not null;
            _tableButton.Parent.Enabled = !isLoading && resultsModel.NumberOfAllResults > 0;
        }

        private void ReleasePeriodicTasksSuspension()
        {
            _periodicTasksSuspension?.Dispose();
            _periodicTasksSuspension = null;
        }

        private void HandleBackButtonClick()
        {
            // An open or opening table is closed first and the UI is faded back in; navigation
            // needs a second click.
            if(_isResultsTableRequested)
            {
                _isResultsTableRequested = false;
                HideResultsTable(RestartVisualTransition(), showMeasurementUI: true).Forget();
                return;
            }

            NavigateTo(_alignmentSetupState);
        }

        private void OpenResultsScreen()
        {
            NavigateTo(resultsScreen);
        }

        /// <summary>
        /// The first call sets _isNavigatingAway, so repeated clicks during the state switch are
        /// ignored.
        /// </summary>
        private void NavigateTo(Screen nextScreen)
        {
            if(_isNavigatingAway || AlignmentCtx.IsTransition) return;

            _isNavigatingAway = true;
            _isResultsTableRequested = false;
            AlignmentCtx.SwitchState(nextScreen).Forget();
        }

        private void EnsureMeasurementUI()
        {
            _measurementUIScreen ??= new MeasurementUI();
            // An element that is already attached is left as it is; a new one is added hidden so
            // it stays invisible until ShowMeasurementUI.
            if(_measurementUIScreen.parent is not null) return;

            _measurementUIScreen.style.display = DisplayStyle.None;
            _screenContent.Add(_measurementUIScreen);
        }

        private CancellationToken RestartVisualTransition()
        {
            // Cancelling the previous source makes its pending awaits throw or its token checks
            // stop, so older transitions leave the display alone.
            CancelVisualTransition();
            _visualTransitionCts = new CancellationTokenSource();
            return _visualTransitionCts.Token;
        }

        private void CancelVisualTransition()
        {
            _visualTransitionCts?.Cancel();
            _visualTransitionCts?.Dispose();
            _visualTransitionCts = null;
        }

        private async UniTask ShowMeasurementUI(CancellationToken token)
        {
            try
            {
                // Awaits the warmup and checks the token before the element is made visible.
                await MeasurementUIWarmup.WarmupAsync();
                token.ThrowIfCancellationRequested();

                EnsureMeasurementUI();
                await UniTask.Delay(300, cancellationToken: token, delayTiming: PlayerLoopTiming.Update);
                _measurementUIScreen.style.display = DisplayStyle.Flex;
                await _measurementUIScreen.FadeIn(token);
            }
            catch(OperationCanceledException) when(token.IsCancellationRequested)
            {
            }
        }

        private async UniTask HideMeasurementUI(CancellationToken token)
        {
            // Nothing to hide when the UI was never created, or when it is already hidden and
            // lacks the active class.
            if(_measurementUIScreen is null) return;
            if(
                _measurementUIScreen.style.display == DisplayStyle.None &&
                !_measurementUIScreen.ClassListContains("measurement-screen--active")
            ) return;

            try
            {
                // FadeOut is awaited without the token, and the token is checked afterwards so a
                // newer transition keeps its display setting.
                await _measurementUIScreen.FadeOut();
                token.ThrowIfCancellationRequested();
                _measurementUIScreen.style.display = DisplayStyle.None;
            }
            catch(OperationCanceledException) when(token.IsCancellationRequested)
            {
            }
        }

        private async UniTask ShowResultsTable(CancellationToken token)
        {
            if(_resultsTableIsVisible) return;

            try
            {
                // The measurement UI fades out in parallel with the overlay, on the same token.
                HideMeasurementUI(token).Forget();
                await BlurredOverlay.Instance.Show("Measurement");
                token.ThrowIfCancellationRequested();

                // The delay starts before preparation so both overlap; the table appears after
                // whichever of the 400 ms and the preparation takes longer.
                var showDelay = UniTask.Delay(400, cancellationToken: token, delayTiming: PlayerLoopTiming.Update);
                var resultsTable = await PrepareCachedResultsTable(token);
                await showDelay;

                resultsTable.Show();
                _resultsTableIsVisible = true;
            }
            catch(OperationCanceledException) when(token.IsCancellationRequested)
            {
            }
        }

        private async UniTask<MeasurementTable> PrepareCachedResultsTable(CancellationToken token)
        {
            // A cached table is reused unless CanReuse says no; in that case it is disposed and
            // detached before a new one is built.
            if(_resultsTable is not null && !_resultsTable.CanReuse())
            {
                _resultsTable.Dispose();
                _resultsTable.RemoveFromHierarchy();
                _resultsTable = null;
            }

            if(_resultsTable is null)
            {
                _resultsTable = new MeasurementTable();
                // One frame is waited after construction, and cancellation is checked before going
                // on.
                await UniTask.NextFrame();
                token.ThrowIfCancellationRequested();
            }

            var resultsTable = _resultsTable;
            resultsTable.style.display = DisplayStyle.Flex;

            // Attached only once; a frame is waited before PrepareAsync.
            if(resultsTable.parent is null)
            {
                _screenContent.Add(resultsTable);
                await UniTask.NextFrame();
                token.ThrowIfCancellationRequested();
            }

            await resultsTable.PrepareAsync(token);
            token.ThrowIfCancellationRequested();
            return resultsTable;
        }

        private async UniTask HideResultsTable(CancellationToken token, bool showMeasurementUI = true)
        {
            BlurredOverlay.Instance.Hide();

            // A local copy lets the code detect whether the table was replaced while Hide was
            // awaited.
            var resultsTable = _resultsTable;
            if(resultsTable is not null && _resultsTableIsVisible)
            {
                _resultsTableIsVisible = false;
                await resultsTable.Hide();
                // When the transition was cancelled or the table replaced during Hide, the display
                // is left to the newer transition.
                if(token.IsCancellationRequested || !ReferenceEquals(resultsTable, _resultsTable))
                    return;
                resultsTable.style.display = DisplayStyle.None;
            }
            else
            {
                // A table that was never shown, such as one still preparing, is disposed and
                // hidden directly.
                resultsTable?.Dispose();
                if(resultsTable is not null)
                    resultsTable.style.display = DisplayStyle.None;
            }

            // The measurement UI returns only when asked for and the token is not cancelled.
            if(showMeasurementUI && !token.IsCancellationRequested)
                ShowMeasurementUI(token).Forget();
        }

        private void ToggleResultsTable()
        {
            if(_isNavigatingAway || AlignmentCtx.IsTransition) return;

            // Each toggle flips the request and restarts the transition, so a quick second click
            // cancels the first animation.
            _isResultsTableRequested = !_isResultsTableRequested;
            var token = RestartVisualTransition();
            if(_isResultsTableRequested)
            {
                ShowResultsTable(token).Forget();
                return;
            }

            HideResultsTable(token).Forget();
        }

        /// <summary>
        /// Cancels any running transition and disposes the cached table.
        /// </summary>
        private void OnDestroy()
        {
            CancelVisualTransition();
            _resultsTable?.Dispose();
        }

        private void AnimateSceneOnEnter()
        {
            MeasuringStandView.Instance.SetTransparentMotor(true);
            _measuringInformationView.Show();
        }

        private void AnimateSceneOnExit()
        {
            MeasuringStandView.Instance.SetTransparentMotor(false);
            // Null-checked because ExitState can run before the information view has been
            // assigned.
            if(_measuringInformationView != null) _measuringInformationView.Hide();
            HeadsView.Instance.HidePointerHeads();
        }

        private void BindModels()
        {
            // Each block below registers one reaction and stores its disposer in _unBinds, where
            // ExitState releases it.
            var measurementModel = Measurement.Instance;
            var resultModel = Models.ResultsMeasurement.Instance;
            var deviceModel = Devices.Instance;

            var firstCall = true; // NOTE: to avoid disabling home button when measurement living is loaded for the first time

            {
                // Refreshes the information view with the method metadata while the stage is
                // PreStart.
                void Reactions()
                {
                    if(measurementModel.Stage == Models.MeasurementStage.PreStart)
                    {
                        _measuringInformationView.Refresh(measurementModel.CurrentMethodMetadata);
                    }
                }

                // Keeps the periodic-task suspension, HomeButton and sidebar buttons in step with
                // the loading state and the result count.
                void Effects()
                {

                    var hasResults = resultModel.NumberOfAllResults;
                    var isLoading = Measurement.Instance.IsLoading;

                    if(isLoading)
                    {
                        // ??= keeps a single suspension handle however often Effects runs while
                        // loading.
                        _periodicTasksSuspension ??= SuspendPeriodicTasks();
                    }
                    else
                    {
                        ReleasePeriodicTasksSuspension();
                    }

                    if(!firstCall) SideBar.HomeButton.Enabled = !Measurement.Instance.IsLoading;
                    else firstCall = false;

                    _backButton.Enabled = !isLoading;
                    _resultsButton.Enabled = !isLoading && resultModel.SelectedResult is not null;
                    _tableButton.Parent.Enabled = !isLoading && hasResults > 0;
                    _tableButton.Number = hasResults;
                }

                _unBinds.Add(MobX.Reaction(Reactions, Effects));
                // Called once directly so the buttons and the suspension reflect the state at bind
                // time.
                Effects();
            }

            // Sets the information view to the current method before the method-change reaction
            // below takes over.
            _measuringInformationView.ChangeMethod(measurementModel.CurrentMethod);

            {
                // Keyed on the number of completed measurement steps.
                int Reactions() => measurementModel.CompletedMeasurementSteps.Length;

                void Effects(int pointsCount)
                {
                    var measureMethodData = measurementModel.CurrentMethodMetadata;
                    // A lower count than before means a measure was removed. For example, going
                    // from 4 to 3 sets RemoveMeasure for this update, and it is cleared again
                    // before the heads refresh.
                    if(measureMethodData.PointsCount > pointsCount) measureMethodData.RemoveMeasure = true;

                    measureMethodData.PointsCount = pointsCount;
                    // Angle of the last completed step's Rotations.Item2, or null when no step is
                    // complete.
                    var lastMeasuredAngle = pointsCount == 0 ? null : (float?)measurementModel.CompletedMeasurementSteps[^1].Rotations.Item2;
                    // Turns the metadata into the view data of the current method. SmartAngle and
                    // SmartPoints receive the last angle, and SmartSector is filled from the
                    // method instance, that angle, the phase of the active result's first vector
                    // and the count.
                    measureMethodData = measureMethodData.Type switch {
                        Models.MeasurementMethodType.Oclock => MeasurementMethodViewData.Cast<ClockMethodViewData>(measureMethodData, data => { }),
                        Models.MeasurementMethodType.SmartAngle => MeasurementMethodViewData.Cast<SmartAngleMethodViewData>(measureMethodData, data => { data.PointAngle = lastMeasuredAngle; }),
                        Models.MeasurementMethodType.SmartPoints => MeasurementMethodViewData.Cast<SmartPointsMethodViewData>(measureMethodData, data => { data.PointAngle = lastMeasuredAngle; }),
                        Models.MeasurementMethodType.SmartSector => MeasurementMethodViewData.Cast<SmartSectorMethodViewData>(measureMethodData, data => { SmartSectorMethodViewData.FillWithCurrentData(data, measurementModel.CurrentMethodInstance, lastMeasuredAngle, resultModel.ActiveResult.MeasurementVectors.Item1.Phase, pointsCount); }),
                        Models.MeasurementMethodType.SmartSpin => MeasurementMethodViewData.Cast<SmartSpinMethodViewData>(measureMethodData, data => { }),
                    };

                    // Progress and direction are pushed only while the stage is PreStart or Measuring.
                    if(measurementModel.Stage is Models.MeasurementStage.PreStart or Models.MeasurementStage.Measuring)
                    {
                        measureMethodData.Direction = measurementModel.CurrentMethodInstance.GetCurrentDirection();
                        _measuringInformationView.UpdateMeasureProgress(measureMethodData, measurementModel.Stage, 1);
                    }

                    measureMethodData.RemoveMeasure = false;
                    // Redraws the heads with the device angles read at this moment.
                    _measuringInformationView.OnHeadsRotation(measurementModel.CurrentMethodMetadata, (float)deviceModel.VLM.Angle, (float)deviceModel.VLS.Angle);
                }

                _unBinds.Add(MobX.Reaction(Reactions, Effects));
            }

            {
                (float VLMAngle, float VLSAngle, bool IsRotationValid, MeasurementStage Stage) Reactions() =>
                    (
                        (float)deviceModel.VLM.Angle,
                        (float)deviceModel.VLS.Angle,
                        DevicesRotationValidator.Instance.IsRotationValidM,
                        measurementModel.Stage
                    );

                // The tuple changes whenever either angle, rotation validity or the stage changes;
                // validity is read again from the validator rather than from the tuple.
                void Effects((float VLMAngle, float VLSAngle, bool IsRotationValid, MeasurementStage Stage) state)
                {
                    measurementModel.CurrentMethodMetadata.IsPositionMeasureble = DevicesRotationValidator.Instance.IsRotationValidM;
                    _measuringInformationView.OnHeadsRotation(measurementModel.CurrentMethodMetadata, state.VLMAngle, state.VLSAngle);
                }

                _unBinds.Add(MobX.Reaction(Reactions, Effects));
            }

            {
                // A change of the current method makes the information view switch to it.
                MeasurementMethodType Reactions() => measurementModel.CurrentMethod;

                void Effects(MeasurementMethodType method)
                {
                    _measuringInformationView.ChangeMethod(method).Forget();
                }

                _unBinds.Add(MobX.Reaction(Reactions, Effects));
            }
        }

        /// <summary>
        /// Sets the results phase to Control before the screen switch.
        /// </summary>
        public void SwitchScreenWithControl()
        {
            ResultsMeasurement.Instance.Phase = ResultsMeasurement.PhaseType.Control;
            SwitchScreen();
        }

        /// <summary>
        /// Goes through the control phase only when the current state is the live screen; otherwise
        /// it switches screens without changing the phase.
        /// </summary>
        public void SwitchScreenWithControlIfLive()
        {
            if(_ctx.CurrentState == LiveScreen.Instance) SwitchScreenWithControl();
            else SwitchScreen();
        }
    }
}

#pragma warning restore 612, 618
