/*
 * Connects a shaft runout view to a model and a measurement process. The view's point selections
 * and measure requests come into the controller, which starts, stops or cancels the process and
 * redraws the chart from the model's stored graph data. Open subscribes to model and process
 * events once and then refreshes the view for a position. CloseAsync cancels any running
 * measurement and removes those subscriptions. The _isOpen and _isBusy flags gate both view-driven
 * handlers, so no selection or toggle is accepted while an asynchronous cancel or stop is being
 * awaited.
 */
using System;
using Cysharp.Threading.Tasks;
using Models;

namespace APP.BasicAlignment.Screens.ShaftRunout
{
    public sealed class ShaftRunoutFieldController : IDisposable
    {
        private readonly Models.ShaftRunout _model;
        private readonly ShaftRunoutMeasurementProcess _measurement;
        private readonly ShaftRunoutFieldUI _view;
        /// <summary>
        /// True from Open until CloseAsync starts; it guards against subscribing to the model and
        /// process events twice.
        /// </summary>
        private bool _isOpen;
        /// <summary>
        /// Set while a cancel or stop is awaited, so SelectPosition and ToggleMeasurement cannot
        /// start overlapping operations.
        /// </summary>
        private bool _isBusy;
        private int _activePosition;

        public event Action<int> ActivePositionChanged;
        public event Action<int, bool> MeasurementRunningChanged;

        public ShaftRunoutFieldController(Models.ShaftRunout model, ShaftRunoutFieldUI view)
        {
            _model = model;
            _view = view;
            _measurement = new ShaftRunoutMeasurementProcess(model, null);
            // View subscriptions last for the controller's lifetime and are removed only in
            // Dispose, unlike the model and process subscriptions, which follow Open and
            // CloseAsync.
            _view.PointSelected += SelectPosition;
            _view.MeasureRequested += ToggleMeasurement;
        }

        public void Open(int position)
        {
            // A repeated Open only switches the position; subscribing again would make every
            // handler run twice per event.
            if (_isOpen == false)
            {
                _model.OnMeasurementAdded += OnMeasurementAdded;
                _model.OnResultChanged += OnResultChanged;
                _measurement.OnRunningChanged += OnRunningChanged;
                _isOpen = true;
            }

            _activePosition = position;
            ShowStoredGraph(position);
            _view.SetPointState(position, _model.Positions);
            _view.SetMeasuring(_measurement.IsRunning);
            // The notification reflects whether a measurement is running and whether a stored
            // result exists; Positions is indexed by position, so position must be in range.
            _view.SetNotificationState(_measurement.IsRunning, _model.Positions[position] != null);
            _view.SetInteractionEnabled(true);
        }

        public async UniTask CloseAsync()
        {
            // Returns when already closed and idle. A closed controller whose measurement is still
            // running still goes on to cancel it.
            if (_isOpen == false && _measurement.IsRunning == false) { return; }

            // _isOpen is cleared before the await so event handlers and pending continuations see
            // the controller as closed and skip view updates; wasOpen records whether
            // subscriptions exist to remove.
            bool wasOpen = _isOpen;
            _isOpen = false;
            _isBusy = true;
            _view.HideNotification();
            _view.SetInteractionEnabled(false);

            if (_measurement.IsRunning) { await _measurement.CancelMeasurement(); }

            if (wasOpen) { UnsubscribeFromMeasurement(); }
            _view.SetMeasuring(false);
            _isBusy = false;
        }

        public void Dispose()
        {
            _view.PointSelected -= SelectPosition;
            _view.MeasureRequested -= ToggleMeasurement;
            // Removing a delegate that is not subscribed is a no-op for C# events, so this is fine
            // even after CloseAsync.
            UnsubscribeFromMeasurement();
            _view.HideNotification();
            // Dispose cannot await, so the cancellation runs fire-and-forget.
            if (_measurement.IsRunning) { _measurement.CancelMeasurement().Forget(); }
        }

        private void SelectPosition(int position)
        {
            // Clicking the already active point does nothing.
            if (_isOpen == false || _isBusy || position == _activePosition) { return; }

            ChangePositionAsync(position).Forget();
        }

        private async UniTaskVoid ChangePositionAsync(int position)
        {
            _isBusy = true;
            _view.SetInteractionEnabled(false);
            // The measurement for the old position is cancelled before the new position is shown.
            if (_measurement.IsRunning) { await _measurement.CancelMeasurement(); }

            // Checked again because CloseAsync may have run during the await.
            if (_isOpen)
            {
                _activePosition = position;
                ShowStoredGraph(position);
                _view.SetPointState(position, _model.Positions);
                _view.SetNotificationState(false, _model.Positions[position] != null);
                // Raised only for user-driven changes, not from Open.
                ActivePositionChanged?.Invoke(position);
                _view.SetInteractionEnabled(true);
            }

            _isBusy = false;
        }

        private void ToggleMeasurement()
        {
            if (_isOpen == false || _isBusy) { return; }

            if (_measurement.IsRunning)
            {
                StopMeasurementAsync().Forget();
                return;
            }

            // The chart is cleared so live samples from OnMeasurementAdded draw onto an empty
            // chart.
            _view.ClearChart();
            _measurement.StartMeasurement(_activePosition);
        }

        private async UniTaskVoid StopMeasurementAsync()
        {
            _isBusy = true;
            _view.SetInteractionEnabled(false);
            // The stop result becomes the animate flag, so the final graph is animated only when
            // it is true.
            bool softFootCreated = await _measurement.StopMeasurement();

            if (_isOpen)
            {
                ShowStoredGraph(_activePosition, softFootCreated);
                _view.SetPointState(_activePosition, _model.Positions);
                _view.SetNotificationState(false, _model.Positions[_activePosition] != null);
                _view.SetInteractionEnabled(true);
            }

            _isBusy = false;
        }

        private void OnMeasurementAdded(float value)
        {
            // Samples are dropped until the model has both a Minimum and a Maximum, because the
            // view receives that range with each sample.
            if (_isOpen == false || _model.Minimum == null || _model.Maximum == null) { return; }

            _view.AddMeasurement(value, _model.Minimum.Value, _model.Maximum.Value);
        }

        private void OnResultChanged()
        {
            if (_isOpen) { _view.SetPointState(_activePosition, _model.Positions); }
        }

        private void OnRunningChanged(bool isRunning)
        {
            if (_isOpen)
            {
                _view.SetMeasuring(isRunning);

                // A stop that recorded a failure restores the stored graph here; a normal stop is
                // redrawn by StopMeasurementAsync.
                if (isRunning) { _view.SetNotificationState(true, false); }
                else if (_measurement.LastFailure != null)
                {
                    ShowStoredGraph(_activePosition);
                    _view.HideNotification();
                }
            }

            // Raised even while closed, with whichever position is active at that moment.
            MeasurementRunningChanged?.Invoke(_activePosition, isRunning);
        }

        private void ShowStoredGraph(int position, bool animate = false)
        {
            // A null entry means nothing is stored for the position, so the chart is cleared
            // instead.
            ShaftRunoutGraphData graph = _model.GraphData[position];
            if (graph == null) { _view.ClearChart(); }
            else { _view.ShowFinalGraph(graph, animate); }
        }

        private void UnsubscribeFromMeasurement()
        {
            _model.OnMeasurementAdded -= OnMeasurementAdded;
            _model.OnResultChanged -= OnResultChanged;
            _measurement.OnRunningChanged -= OnRunningChanged;
        }
    }
}
