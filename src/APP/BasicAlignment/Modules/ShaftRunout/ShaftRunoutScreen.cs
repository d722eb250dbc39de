/*
 * Runs the shaft runout screen. On entry it moves the measuring stand to its camera, builds the
 * sidebar back button, subscribes to dial-indicator disconnects and to the runout model, and shows
 * the main view only after a camera delay and one more frame, so anchor positions can be read
 * through Camera.main. Picking a field hands its index to a field controller and focuses the stand
 * on it, and the back button either closes that field or returns to setup. A transition token
 * source stops a pending reveal when the screen exits, and a reconnect token source allows one
 * recovery attempt at a time. _isEntered is checked after awaits so late continuations stop once
 * the screen has been left.
 */
using System.Threading;
using System;
using APP.BasicAlignment.Screens.Setup;
using Cysharp.Threading.Tasks;
using Libraries;
using UnityEngine;
using APP.BasicAlignment.Screens.ShaftRunout;
using API.AccessoryService;
using API.AccessoryService.DialIndicators;
using UI.Elements;

namespace APP.BasicAlignment.Modules.ShaftRunout
{
    /// <summary>
    /// Awake stores this object as Instance, so the most recently awakened screen wins.
    /// </summary>
    public sealed class ShaftRunoutScreen : APP.BasicAlignment.Screens.Screen
    {
        /// <summary>
        /// Main shows the overview of all positions and Field shows the one opened position;
        /// SetViewState maps these to ShowMain and ShowField.
        /// </summary>
        private enum ViewState
        {
            Main,
            Field
        }

        /// <summary>
        /// Delay in milliseconds before the main view is revealed. The timer starts before
        /// base.EnterState, so the two run at the same time.
        /// </summary>
        private const int CameraTransitionDelayMs = 1500;
        /// <summary>
        /// Progress, success and failure messages for reconnecting all use this id, and
        /// UnbindIndicatorConnection clears them by it.
        /// </summary>
        private const string ReconnectNotificationId = "shaft-runout-indicator-reconnect";

        protected override bool UseDefaultDevicePolling => false;

        public static ShaftRunoutScreen Instance { get; private set; }

        /// <summary>
        /// Holds a value only while the Field state is active. HandleActivePositionChanged also
        /// updates it when the controller moves to another position.
        /// </summary>
        public ShaftRunoutField? ActiveField { get; private set; }

        private ShaftRunoutUI _ui;
        private ActionButton _backButton;
        private Models.ShaftRunout _model;
        private ShaftRunoutFieldController _fieldController;
        private DialIndicatorsService _dialIndicators;
        /// <summary>
        /// Belongs to the current entry; it is replaced on every entry and cancelled on exit, which
        /// stops the delayed reveal in EnterState.
        /// </summary>
        private CancellationTokenSource _transitionCts;
        /// <summary>
        /// Not null while a reconnect attempt is running, and HandleIndicatorDisconnected then
        /// ignores further connection losses.
        /// </summary>
        private CancellationTokenSource _reconnectCts;
        private ViewState _viewState = ViewState.Main;
        private bool _isEntered;
        /// <summary>
        /// Blocks a second CloseFieldAsync while the first one is still awaiting its animations.
        /// </summary>
        private bool _isClosingField;

        private void Awake()
        {
            Instance = this;
        }

        public override async UniTask EnterState()
        {
            _isEntered = true;
            // Cancels a reveal still pending from an earlier entry, for example after a quick exit
            // and re-entry.
            var cancellationToken = RestartTransition();
            var measuringStand = global::Views.MeasuringStandView.MeasuringStandView.Instance;
            measuringStand.CameraControl.SetActiveCamera(global::Views.MeasuringStandView.MeasuringStandView.Cameras.Type.ExpressSetup, false);
            measuringStand.ShaftRunoutControl.Enter();

            // Created once and reused on later entries. It is re-enabled every time because an
            // exit during CloseFieldAsync leaves it disabled.
            if (_backButton == null)
            {
                _backButton = new ActionButton(
                    HandleBackButton,
                    I18n.Current.common.sideBarCommon.BackBtn,
                    ActionButton.Color.Blue,
                    true, "",
                    "Back");
            }
            _backButton.Enabled = true;
            _sidebarButtons = new[] { _backButton };

            var showDelay = UniTask.Delay(CameraTransitionDelayMs, cancellationToken: cancellationToken);
            await base.EnterState();
            // ExitState may have run while base.EnterState was awaited. Binding at that point
            // would leave handlers attached after the exit.
            if (_isEntered == false)
            {
                return;
            }

            BindIndicatorConnection();
            // BindModel must run before EnsureUI, because the field controller is built with
            // _model the first time.
            BindModel();
            EnsureUI();
            RefreshValues();
            // The UI is built and filled with values but kept hidden until the camera has finished
            // moving.
            SetViewState(ViewState.Main, visible: false);
            // Only cancellation of this entry's token is caught here, which ends the entry
            // quietly; any other exception propagates.
            try
            {
                await showDelay;
                cancellationToken.ThrowIfCancellationRequested();
                // Waits one extra frame before reading anchor screen positions, and checks for
                // cancellation again after each await.
                await UniTask.NextFrame();
                cancellationToken.ThrowIfCancellationRequested();
                var anchors = measuringStand.ShaftRunoutControl.GetAnchorScreenPositions(Camera.main);
                _ui.SetAnchorScreenPositions(anchors);
                SetViewState(ViewState.Main, null, animate: true);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
        }

        /// <summary>
        /// _isEntered is cleared first so that pending async work returns early. The field
        /// controller is then closed without being awaited, through CompleteExitAsync.
        /// </summary>
        public override void ExitState()
        {
            _isEntered = false;
            _isClosingField = false;
            CancelTransition();
            UnbindIndicatorConnection();
            UnbindModel();
            SetViewState(ViewState.Main, visible: false);

            var measuringStand = global::Views.MeasuringStandView.MeasuringStandView.Instance;
            measuringStand.ShaftRunoutControl.Exit();
            CompleteExitAsync().Forget();
        }

        /// <summary>
        /// Runs only on the first entry. Later entries reuse the same UI and controller, and the
        /// controller keeps the model it was created with.
        /// </summary>
        private void EnsureUI()
        {
            if (_ui != null)
            {
                return;
            }

            _ui = new ShaftRunoutUI();
            _ui.FieldSelected += OpenField;

            _fieldController = new ShaftRunoutFieldController(_model, _ui.Field);
            _fieldController.ActivePositionChanged += HandleActivePositionChanged;
            _fieldController.MeasurementRunningChanged += HandleMeasurementRunningChanged;

            _ctx.ScreenContentUI.Add(_ui);
        }

        /// <summary>
        /// Records the state and ActiveField even before the UI exists. When visible is false the
        /// UI is hidden whatever the state, and a field is kept only in the Field state.
        /// </summary>
        private void SetViewState(
            ViewState state,
            ShaftRunoutField? field = null,
            bool animate = false,
            bool visible = true)
        {
            _viewState = state;
            ActiveField = state == ViewState.Field ? field : null;
            if (_ui == null)
            {
                return;
            }

            if (visible == false)
            {
                _ui.Hide();
            }
            else if (state == ViewState.Main)
            {
                _ui.ShowMain(animate);
            }
            else
            {
                _ui.ShowField();
            }
        }

        private void OpenField(ShaftRunoutField field)
        {
            SetViewState(ViewState.Field, field);
            // The enum value is cast to the int position index used by both the controller and the
            // stand.
            _fieldController.Open((int)field);
            global::Views.MeasuringStandView.MeasuringStandView.Instance.ShaftRunoutControl.Focus((int)field);
        }

        private void HandleBackButton()
        {
            // In Field state, Back closes the field; in Main state it leaves for the setup screen.
            if (_viewState == ViewState.Field)
            {
                CloseFieldAsync().Forget();
            }
            else
            {
                SetupScreen.Instance.SwitchScreen();
            }
        }

        /// <summary>
        /// Disables Back, hides the UI and waits for both the controller close and the stand's
        /// overview animation. It returns to Main only if the screen is still entered.
        /// </summary>
        private async UniTaskVoid CloseFieldAsync()
        {
            if (_isClosingField)
            {
                return;
            }

            _isClosingField = true;
            _backButton.Enabled = false;
            _ui.Hide();
            await UniTask.WhenAll(
                _fieldController.CloseAsync(),
                global::Views.MeasuringStandView.MeasuringStandView.Instance.ShaftRunoutControl.ShowOverview());

            // If the screen was exited during the close, the view stays hidden and Back stays
            // disabled until the next EnterState enables it again.
            if (_isEntered)
            {
                RefreshValues();
                SetViewState(ViewState.Main, animate: true);
                _backButton.Enabled = true;
            }

            _isClosingField = false;
        }

        private void HandleActivePositionChanged(int position)
        {
            // The controller reports positions as int indices, which are cast back to the field
            // enum here.
            ActiveField = (ShaftRunoutField)position;
            global::Views.MeasuringStandView.MeasuringStandView.Instance.ShaftRunoutControl.Focus(position);
        }

        private void HandleMeasurementRunningChanged(int position, bool isRunning)
        {
            global::Views.MeasuringStandView.MeasuringStandView.Instance.ShaftRunoutControl
                .SetMeasurementRunning(position, isRunning);
        }

        private void BindIndicatorConnection()
        {
            _dialIndicators = Accessories.Instance.DialIndicators;
            // Removing the handler before adding it keeps a single subscription even if
            // BindIndicatorConnection runs twice without an unbind.
            _dialIndicators.Disconnected -= HandleIndicatorDisconnected;
            _dialIndicators.Disconnected += HandleIndicatorDisconnected;
        }

        private void UnbindIndicatorConnection()
        {
            if (_dialIndicators != null)
            {
                _dialIndicators.Disconnected -= HandleIndicatorDisconnected;
                _dialIndicators = null;
            }
            CancelReconnect();
            // Null-conditional access lets this run even when the context or its notifications are
            // not set.
            _ctx?.Notifications?.Clear(ReconnectNotificationId);
        }

        private void HandleIndicatorDisconnected(
            DialIndicatorDevice device,
            AccessoryDisconnectionReason reason)
        {
            // A reconnect starts only while the screen is entered, only for ConnectionLost, and
            // only if no attempt is already running.
            if (_isEntered == false
                || reason != AccessoryDisconnectionReason.ConnectionLost
                || _reconnectCts != null)
            {
                return;
            }

            _ctx.Notifications.AddItem(
                Notifications.Type.Info,
                I18n.Current.accessories.ReconnectInProgressNotification,
                ReconnectNotificationId);
            var cancellation = new CancellationTokenSource();
            _reconnectCts = cancellation;
            ReconnectIndicator(device, cancellation).Forget();
        }

        private async UniTaskVoid ReconnectIndicator(
            DialIndicatorDevice device,
            CancellationTokenSource cancellation)
        {
            try
            {
                // If the attempt was cancelled or the screen was left during the await, no result
                // notification is shown.
                var result = await _dialIndicators.ReconnectAfterConnectionLoss(device, cancellation.Token);
                if (cancellation.IsCancellationRequested || _isEntered == false)
                {
                    return;
                }

                // A result from which TryPick can extract values counts as success; any other
                // result shows the failure notification.
                if (result.TryPick(out _, out _))
                {
                    _ctx.Notifications.AddItem(
                        Notifications.Type.Success,
                        I18n.Current.accessories.ReconnectSucceededNotification,
                        ReconnectNotificationId);
                }
                else
                {
                    _ctx.Notifications.AddItem(
                        Notifications.Type.Error,
                        I18n.Current.accessories.ReconnectFailedNotification,
                        ReconnectNotificationId);
                }
            }
            finally
            {
                // The field is cleared only if it still points to this attempt, because
                // CancelReconnect may already have cleared it or a newer attempt may have replaced
                // it. The source is always disposed here.
                if (ReferenceEquals(_reconnectCts, cancellation))
                {
                    _reconnectCts = null;
                }
                cancellation.Dispose();
            }
        }

        private void CancelReconnect()
        {
            // The field is cleared before cancelling so that a new disconnect can start a fresh
            // attempt. The running attempt disposes its own source in its finally block.
            var cancellation = _reconnectCts;
            _reconnectCts = null;
            cancellation?.Cancel();
        }

        private void BindModel()
        {
            _model = Models.PreAlignment.Instance.ShaftRunout;
            // Removing before adding avoids a double subscription on repeated entries.
            _model.OnResultChanged -= RefreshValues;
            _model.OnResultChanged += RefreshValues;
        }

        private void UnbindModel()
        {
            // _model is kept after unbinding, because the field controller still holds the same
            // instance.
            if (_model != null)
            {
                _model.OnResultChanged -= RefreshValues;
            }
        }

        private void RefreshValues()
        {
            // Does nothing until both the UI and the model exist.
            if (_ui == null || _model == null)
            {
                return;
            }
            _ui.SetValues(_model.Positions);
        }

        private CancellationToken RestartTransition()
        {
            CancelTransition();
            _transitionCts = new CancellationTokenSource();
            return _transitionCts.Token;
        }

        private void CancelTransition()
        {
            _transitionCts?.Cancel();
            _transitionCts?.Dispose();
            _transitionCts = null;
        }

        private async UniTask CompleteExitAsync()
        {
            if (_fieldController != null)
            {
                await _fieldController.CloseAsync();
            }
        }

        /// <summary>
        /// Tears down everything built lazily: the transition token, the indicator and model
        /// subscriptions, the field controller's events and the controller itself, and finally the
        /// UI element.
        /// </summary>
        private void OnDestroy()
        {
            CancelTransition();
            UnbindIndicatorConnection();
            UnbindModel();
            if (_fieldController != null)
            {
                _fieldController.ActivePositionChanged -= HandleActivePositionChanged;
                _fieldController.MeasurementRunningChanged -= HandleMeasurementRunningChanged;
                _fieldController.Dispose();
            }

            if (_ui == null)
            {
                return;
            }
            _ui.FieldSelected -= OpenField;
            _ui.RemoveFromHierarchy();
        }
    }
}
