/*
 * Runs the measurement step. While the screen is shown, it polls the current unit every 100 ms for
 * live laser readings and moves a 3D head marker to the current grid point, which it also
 * highlights in the flatness view. UniMob reactions mirror model state into MeasurementUI.
 * Pressing Measure pauses polling, runs MeasurementModel.Measure, and resumes polling only if the
 * screen is still entered and active. OnScreenEnter sets up the reactions and polling, and
 * OnScreenExit and OnDestroy tear them down through _unBind and StopMeasurementPolling. Holding
 * the measure button for 1.5 s measures every unmeasured point in turn.
 */
using System;
using System.Threading;
using Cinemachine;
using Cysharp.Threading.Tasks;
using GO;
using Libraries;
using Models;
using PrimeTween;
using UniMob;
using APP.Geometry.Models;
using API.CommandProtocol;
using API.DeviceService;
using API.UnitCommands;
using UnityEngine;
using static Libraries.Failure;

namespace APP.Geometry.Screens.Measurement
{
    public class MeasurementScreen : ScreenManager<ScreenType>.Screen
    {
        private static readonly TimeSpan MEASUREMENT_REFRESH_INTERVAL = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Polling asks for calibrated values with no angle or laser averaging.
        /// </summary>
        private static readonly MeasureSettings POLLING_MEASURE_SETTINGS = new()
        {
            CalibrateValues = true,
            AverageAngle = false,
            AverageLaserValue = false,
        };

        [SerializeField] CinemachineVirtualCamera _camera;
        
        [SerializeField] private GameObject _head;
        private Transform _headTransform;
        private Vector3 _defaultHeadScale;
        
        private MeasurementUI _measurementUI;
        private ActionButton _resultSidebar;
        /// <summary>
        /// Deactivate delegates for the reactions made in the last OnScreenEnter. An entry is null
        /// when no device was present.
        /// </summary>
        private Action[] _unBind = Array.Empty<Action>();
        /// <summary>
        /// Set by ActivateMeasurementPoint so the next enter keeps the tapped point instead of
        /// jumping to the first unmeasured one. Cleared on exit.
        /// </summary>
        private bool _wasSetPoint = false;
        /// <summary>
        /// The flatness-view point currently highlighted; it is compared by reference to avoid
        /// toggling the same point.
        /// </summary>
        private FlatnessView.Point _highlightedMeasurementPoint;
        /// <summary>
        /// Non-null exactly while a polling loop is running, which also makes it the "already
        /// polling" flag.
        /// </summary>
        private CancellationTokenSource _periodicMeasurementCancellation;
        /// <summary>
        /// Captured on enter; polling and the laser reaction use this unit even if CurrentDevice
        /// changes later.
        /// </summary>
        private Device _pollingDevice;
        /// <summary>
        /// Accumulation time sent with each poll, starting at 1 and replaced by Item2 of every
        /// successful measurement.
        /// </summary>
        private uint _pollingAccumulationTime = 1;
        private bool _isEntered;
        /// <summary>
        /// Blocks a second hold-to-measure-all loop while one is running or waiting.
        /// </summary>
        private bool _isDevMeasuring;

        /// <summary>
        /// The head's scale is read once here so ShowHead and HideHead can tween between zero and
        /// that default. The result button is kept in a field so a reaction can toggle its Enabled
        /// state.
        /// </summary>
        public override void Initialize()
        {
            Localization localization = I18n.Current;

            _headTransform = _head.transform;
            _defaultHeadScale = _headTransform.localScale;

            _resultSidebar = new ActionButton(() => { ScreenManager.SetActive(ScreenType.Result); },
                localization.measurement.sideBarMeasurement.ResultBtn, ActionButton.Color.Blue, false, "", "Result", "buttons/", null, false);

            _sidebarButtons = new[]
            {
                new ActionButton(() => { ScreenManager.SetActive(ScreenType.Setup); },
                    localization.common.sideBarCommon.BackBtn, ActionButton.Color.Blue, true, "", "Back", "buttons/", null, false),
                _resultSidebar
            };

            _measurementUI = new MeasurementUI(() => { Measure().Forget(); });
            _screenUI = _measurementUI;

            DEV_HandleAllMeasurement(_measurementUI.MeasureBtn);
        }

        /// <summary>
        /// Starts live laser polling on the current unit, moves the head to the current point (the
        /// first unmeasured one unless a point was tapped) and follows the model while shown.
        /// </summary>
        public override UniTaskVoid OnScreenEnter()
        {
            base.OnScreenEnter();

            _isEntered = true;
            _camera.Priority = 1;
            _pollingDevice = Devices.Instance.CurrentDevice;
            _measurementUI.SetDevice(_pollingDevice);
            StartMeasurementPolling();

            var model = MeasurementModel.Instance;
            // The first unmeasured point is chosen only when no point was tapped.
            if (!_wasSetPoint)
                model.SetFirstUnMeasuredPoint();

            var device = _pollingDevice;
            // The second reaction watches the point together with its stored value, so the button
            // also updates after the same point is measured. A null device adds a null entry,
            // which exit and destroy skip.
            _unBind = new Action[]
            {
                Atom.Reaction(model.Lifetime, () => model.CurrentMeasurementPoint, point =>
                {
                    MoveHeadToPoint(point);
                    UpdateHighlightedMeasurementPoint(point);
                }, null, true).Deactivate,
                Atom.Reaction(model.Lifetime, () => (model.CurrentMeasurementPoint, GetCurrentPointMeasuredValue()),
                    _ => UpdateMeasureButtonState(_measurementUI), null, true).Deactivate,
                Atom.Reaction(model.Lifetime, () => model.IsResultAvailable,
                    isAvailable => _resultSidebar.Enabled = isAvailable, null, true).Deactivate,
                device == null
                    ? null
                    : Atom.Reaction(device.Lifetime, () => (device.LaserValue, device.LaserQuality),
                        laser => _measurementUI.SetLaserState((float)laser.LaserValue, laser.LaserQuality), null, true).Deactivate
            };

            ShowHead();
            return default;
        }

        public override UniTaskVoid OnScreenExit()
        {
            _isEntered = false;
            StopMeasurementPolling();
            _camera.Priority = 0;
            _wasSetPoint = false;
            _isDevMeasuring = false;

            ClearHighlightedMeasurementPoint();

            HideHead();

            // The ?? guards against OnDestroy having already set _unBind to null.
            foreach (var unbindAction in _unBind ?? Array.Empty<Action>())
            {
                unbindAction?.Invoke();
            }

            return base.OnScreenExit();
        }
        
        /// <summary>
        /// Does nothing if polling already runs, no device was captured, or the screen is not
        /// entered. The token is linked to destroy, so destroying the object also ends the loop.
        /// </summary>
        private void StartMeasurementPolling()
        {
            if (_periodicMeasurementCancellation != null || _pollingDevice == null || _isEntered == false)
                return;

            _periodicMeasurementCancellation = CancellationTokenSource
                .CreateLinkedTokenSource(this.GetCancellationTokenOnDestroy());
            // With stopOnException, the first thrown error ends polling until the next start.
            PeriodicRunner.Run(
                MEASUREMENT_REFRESH_INTERVAL,
                RefreshMeasurement,
                _periodicMeasurementCancellation.Token,
                stopOnException: true).Forget();
        }

        private void StopMeasurementPolling()
        {
            // Cancel, then dispose, then null, so a later start can create a new source.
            _periodicMeasurementCancellation?.Cancel();
            _periodicMeasurementCancellation?.Dispose();
            _periodicMeasurementCancellation = null;
        }

        /// <summary>
        /// Skips disconnected units and ignores failed measurements; only a successful one updates
        /// the accumulation time for the next poll.
        /// </summary>
        private async UniTask RefreshMeasurement(CancellationToken cancellationToken)
        {
            if (_pollingDevice.IsConnected == false)
                return;

            if ((await DeviceOperations.Measure(
                    _pollingDevice,
                    POLLING_MEASURE_SETTINGS,
                    _pollingAccumulationTime,
                    true,
                    false,
                    null,
                    cancellationToken: cancellationToken))
                .TryPick(out var measurement, out _))
                _pollingAccumulationTime = measurement.Item2;
        }

        /// <summary>
        /// Polling stops first so the periodic measurement does not run alongside the explicit one.
        /// The finally block restarts polling even when Measure throws, but only if this screen is
        /// still entered and active.
        /// </summary>
        private async UniTask Measure()
        {
            StopMeasurementPolling();
            
            try
            {
                await MeasurementModel.Instance.Measure();
            }
            finally
            {
                if (_isEntered && ScreenManager.Active == this)
                    StartMeasurementPolling();
            }
        }

        /// <summary>
        /// _wasSetPoint is set before activation so OnScreenEnter keeps this point.
        /// </summary>
        public void ActivateMeasurementPoint((int, int) point)
        {
            _wasSetPoint = true;
            MeasurementModel.Instance.SetCurrentPoint(point);
            
            ScreenManager.SetActive(this);
        }

        /// <summary>
        /// A point with a negative or out-of-range index shows the not-measured button. Otherwise
        /// the value at MeasurementPoints[row][column] decides the look. For example, point (2, 1)
        /// with MeasurementPoints[1][2] = 0.5 gives the blue "new measure" button.
        /// </summary>
        private void UpdateMeasureButtonState(MeasurementUI measurementUI)
        {
            var model = MeasurementModel.Instance;
            (int column, int row) currentPoint = model.CurrentMeasurementPoint;

            if (currentPoint.column < 0 || currentPoint.row < 0)
            {
                measurementUI.SetMeasureButtonState(false);
                return;
            }

            if (currentPoint.row >= model.MeasurementPoints.Length ||
                currentPoint.column >= model.MeasurementPoints[currentPoint.row].Length)
            {
                measurementUI.SetMeasureButtonState(false);
                return;
            }

            bool buttonActive = model.MeasurementPoints[currentPoint.row][currentPoint.column] != null;
            measurementUI.SetMeasureButtonState(buttonActive);
        }

        /// <summary>
        /// Uses the same bounds checks as UpdateMeasureButtonState and returns null for an invalid
        /// or unmeasured point.
        /// </summary>
        private float? GetCurrentPointMeasuredValue()
        {
            var model = MeasurementModel.Instance;
            (int column, int row) currentPoint = model.CurrentMeasurementPoint;

            if (currentPoint.column < 0 || currentPoint.row < 0)
            {
                return null;
            }

            if (currentPoint.row >= model.MeasurementPoints.Length ||
                currentPoint.column >= model.MeasurementPoints[currentPoint.row].Length)
            {
                return null;
            }

            return model.MeasurementPoints[currentPoint.row][currentPoint.column];
        }

        /// <summary>
        /// Negative coordinates mean there is no current point, so the head stays put. The head
        /// sits 0.033587 units above the point. While hidden it snaps into place; while visible it
        /// tweens there over 0.3 s.
        /// </summary>
        private void MoveHeadToPoint((int row, int column) point)
        {
            if (point.row < 0 || point.column < 0)
                return;

            var pointPosition = FlatnessView.Instance.GetPointPosition(point) + Vector3.up * 0.033587f;

            if (!_head.activeSelf)
            {
                _headTransform.position = pointPosition;
                return;
            }

            Tween.Position(_headTransform, pointPosition, duration: 0.3f, ease: Ease.InOutSine);
        }

        /// <summary>
        /// Clears the highlight when another screen is active, the point is invalid or no flatness
        /// view exists. The same point object is left unchanged; otherwise the old point is
        /// unhighlighted and the new one highlighted, and either may be null.
        /// </summary>
        private void UpdateHighlightedMeasurementPoint((int column, int row) point)
        {
            if (ScreenManager.IsActive(ScreenType.Measurement) == false)
            {
                ClearHighlightedMeasurementPoint();
                return;
            }

            if (point.row < 0 || point.column < 0 || FlatnessView.Instance == null)
            {
                ClearHighlightedMeasurementPoint();
                return;
            }

            var pointData = FlatnessView.Instance.GetPointData((point.column, point.row));
            if (ReferenceEquals(_highlightedMeasurementPoint, pointData))
            {
                return;
            }

            _highlightedMeasurementPoint?.SetMeasurementPointHighlighted(false);
            _highlightedMeasurementPoint = pointData;
            _highlightedMeasurementPoint?.SetMeasurementPointHighlighted(true);
        }

        private void ClearHighlightedMeasurementPoint()
        {
            if (_highlightedMeasurementPoint == null)
            {
                return;
            }

            _highlightedMeasurementPoint.SetMeasurementPointHighlighted(false);
            _highlightedMeasurementPoint = null;
        }

        /// <summary>
        /// Activated first so the scale tween from zero is visible, and so MoveHeadToPoint tweens
        /// instead of snapping.
        /// </summary>
        private void ShowHead()
        {
            _head.SetActive(true);
            Tween.Scale(_headTransform, Vector3.zero, _defaultHeadScale, 0.5f, Ease.InOutBack);
        }
        /// <summary>
        /// Pointer down starts a 1.5 s delay, and pointer up cancels and replaces the token, so an
        /// early release aborts. After the delay, rows (v) and columns (h) from SetupModel are
        /// walked in order and each point without a value is measured, one after another. For
        /// example, a 2×3 grid with only (0,0) measured runs 5 measurements.
        /// </summary>
        private void DEV_HandleAllMeasurement(ActionButton measureBtn)
        {
            CancellationTokenSource cts = new();
            measureBtn.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(e =>
            {
                if (_isDevMeasuring) return;
                _isDevMeasuring = true;
                UniTask.Delay(1500, cancellationToken: cts.Token).SuppressCancellationThrow().ContinueWith(async isCanceled =>
                {
                    if (isCanceled)
                    {
                        _isDevMeasuring = false;
                        return;
                    }
                    for (int v = 0;
                         v < SetupModel.Instance.VerticalLength;
                         v++)
                    {
                        for (int h = 0;
                             h < SetupModel.Instance.HorizontalLength;
                             h++)
                        {
                            if (MeasurementModel.Instance.MeasurementPoints[v][h]
                                .HasValue) continue;
                            MeasurementModel.Instance.SetCurrentPoint((h, v));
                            await Measure();
                        }
                    }

                    _isDevMeasuring = false;
                });
            });
            measureBtn.RegisterCallback<UnityEngine.UIElements.PointerUpEvent>(_ =>
            {
                cts.Cancel();
                cts = new CancellationTokenSource();
            });
        }

        /// <summary>
        /// The head shrinks over 0.4 s and is then disabled, so the next MoveHeadToPoint snaps
        /// instead of tweening.
        /// </summary>
        private void HideHead()
        {
            Tween.Scale(_headTransform, _defaultHeadScale, Vector3.zero, 0.4f, Ease.InOutBack)
                .OnComplete(_head, GOUtils.Disable);
        }

        /// <summary>
        /// The same teardown as exit, for when the object is destroyed while shown; _unBind is then
        /// set to null.
        /// </summary>
        private void OnDestroy()
        {
            _isEntered = false;
            StopMeasurementPolling();
            foreach (var unbindAction in _unBind)
            {
                unbindAction?.Invoke();
            }

            _unBind = null;
        }
    }
}
