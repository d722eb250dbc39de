/*
 * Builds the shaft runout measurement view from a point map, the runout chart and one measure
 * button with an indeterminate progress bar. It holds no measurement logic. Clicks and point
 * selections go out as events, and the owner pushes state back through SetPointState, SetMeasuring
 * and the chart pass-through methods. The button's look comes from two flags, whether a
 * measurement is running and whether the selected point is already measured, and it is rebuilt
 * only when that derived state changes.
 */
namespace APP.BasicAlignment.Screens.ShaftRunout
{
    using System;
    using System.Collections.Generic;
    using Libraries;
    using Modules;
    using UI.Elements;
    using UnityEngine;
    using UnityEngine.UIElements;
    public sealed class ShaftRunoutFieldUI : VisualElement 
    {
        private const string NotificationId = "shaft-runout-measurement";
        private readonly ShaftRunoutPointMap _pointMap;
        private readonly ShaftRunoutChart _chart;
        private readonly ActionButton _measureButton;
        private readonly ActionButton.IndeterminateProgressBar _measureProgress;
        private MeasureButtonState _measureButtonState;
        private bool _isMeasuring;
        private bool _isSelectedPointMeasured;
        
        /// <summary>
        /// Notifications come from the shared screen manager instance, so this view posts into one
        /// global layer.
        /// </summary>
        private static Notifications NotificationLayer => ScreenManager.Instance.Notifications;
        
        public event Action<int> PointSelected;
        public event Action MeasureRequested;

        public ShaftRunoutFieldUI()
        {
            AddToClassList(USSClasses.Root);
            AddToClassList("screen-content");
            pickingMode = PickingMode.Ignore;

            _pointMap = new ShaftRunoutPointMap();
            _pointMap.AddToClassList(USSClasses.PointMap);
            // Re-raised from the map so owners only need to subscribe here.
            _pointMap.PointSelected += index => PointSelected?.Invoke(index);
            Add(_pointMap);

            _chart = new ShaftRunoutChart(
                I18n.Current.measurement.ShaftRunoutEmptyHint,
                I18n.Current.settings.units.Mm);
            _chart.AddToClassList(USSClasses.Chart);
            Add(_chart);

            _measureButton = new ActionButton(
                Measure,
                I18n.Current.measurement.MeasureBtn,
                ActionButton.Color.Green,
                true,
                USSClasses.MeasureButton,
                "Measure");
            _measureProgress = new ActionButton.IndeterminateProgressBar();
            _measureButton.SetProgressBar(_measureProgress);
            Add(_measureButton);
        }

        /// <summary>
        /// Holds one flag per point. SetPointState reads exactly six entries from positions, so the
        /// list needs at least six and selectedIndex must be 0 to 5.
        /// </summary>
        private readonly bool[] _measured = new bool[6];
        public void SetPointState(int selectedIndex, IReadOnlyList<float?> positions)
        {
            for (int i = 0; i < _measured.Length; i++)
            {
                _measured[i] = positions[i].HasValue;
            }

            // When the selected point is already measured, the button switches to its
            // new-measurement form.
            _isSelectedPointMeasured = _measured[selectedIndex];
            _pointMap.SetState(selectedIndex, _measured);
            UpdateMeasureButton();
        }

        public void ClearChart() => _chart.Clear();
        
        public void AddMeasurement(float value, float minimum, float maximum) =>
            _chart.AddMeasurement(value, minimum, maximum);

        public void ShowFinalGraph(Models.ShaftRunoutGraphData graphData, bool animate) =>
            _chart.ShowFinal(graphData, animate);

        public void SetMeasuring(bool isMeasuring)
        {
            _isMeasuring = isMeasuring;
            UpdateMeasureButton();
        }

        /// <summary>
        /// Only the measure button is affected; point selection on the map stays active.
        /// </summary>
        public void SetInteractionEnabled(bool enabled) => _measureButton.Enabled = enabled;
        
        /// <summary>
        /// Measuring takes precedence over measured, and with neither the notification is removed.
        /// All branches share one id, so Clear and HideNotification target the message whichever
        /// branch posted it.
        /// </summary>
        public void SetNotificationState(bool isMeasuring, bool isMeasured)
        {
            if (isMeasuring)
            {
                NotificationLayer.AddItem(
                    Notifications.Type.Info,
                    I18n.Current.measurement.ShaftRunoutMeasurementStartedNotification,
                    NotificationId);
            }
            else if (isMeasured)
            {
                NotificationLayer.AddItem(
                    Notifications.Type.Success,
                    I18n.Current.measurement.ShaftRunoutMeasurementCompletedNotification,
                    NotificationId);
            }
            else
            {
                NotificationLayer.Clear(NotificationId);
            }
        }

        public void HideNotification() => NotificationLayer.Clear(NotificationId);

        /// <summary>
        /// Measuring takes priority over Completed, which takes priority over Ready. The field
        /// starts at Ready, the enum default, so a first call that resolves to Ready returns early
        /// and keeps the look set in the constructor.
        /// </summary>
        private void UpdateMeasureButton()
        {
            MeasureButtonState state = _isMeasuring
                ? MeasureButtonState.Measuring
                : _isSelectedPointMeasured
                    ? MeasureButtonState.Completed
                    : MeasureButtonState.Ready;
            if (_measureButtonState == state)
            {
                return;
            }

            _measureButtonState = state;
            bool isMeasuring = state == MeasureButtonState.Measuring;
            // Rotation is switched off before the progress bar stops, and switched on only after
            // the text, icon and color for measuring are set.
            if (!isMeasuring)
            {
                _measureButton.Rotation = false;
            }

            if (isMeasuring)
            {
                _measureProgress.Start();
            }
            else
            {
                _measureProgress.Stop();
            }

            switch (state)
            {
                case MeasureButtonState.Ready:
                    _measureButton.Text = I18n.Current.measurement.MeasureBtn;
                    _measureButton.IconName = "Measure";
                    _measureButton.ButtonColor = ActionButton.Color.Green;
                    break;
                case MeasureButtonState.Measuring:
                    _measureButton.Text = I18n.Current.common.Stop;
                    _measureButton.IconName = "stop-icon";
                    _measureButton.ButtonColor = ActionButton.Color.Transparent;
                    break;
                case MeasureButtonState.Completed:
                    _measureButton.Text = I18n.Current.measurement.NewMeasureBtn;
                    _measureButton.IconName = "new-measure";
                    _measureButton.ButtonColor = ActionButton.Color.Transparent;
                    break;
            }

            if (isMeasuring)
            {
                _measureButton.Rotation = true;
            }
        }

        /// <summary>
        /// The same handler serves all button states; the owner decides whether a click starts,
        /// stops or restarts a measurement.
        /// </summary>
        private void Measure() => MeasureRequested?.Invoke();
        
        private enum MeasureButtonState
        {
            Ready,
            Measuring,
            Completed
        }

        public static class USSClasses
        {
            public const string Root = "shaft-runout-field";
            public const string PointMap = "shaft-runout-field__point-map";
            public const string Chart = "shaft-runout-field__chart";
            public const string MeasureButton = "shaft-runout-field__measure";
        }
    }
}
