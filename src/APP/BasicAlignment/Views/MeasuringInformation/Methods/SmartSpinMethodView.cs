/*
 * Shows the smart-spin measurement on a RadialTickSweep element found by the name "SmartSpin". The
 * sweep follows head rotation: its cursor always moves to the current angle, but it fills only
 * while the global Measurement stage is Measuring. Hide and Refresh reset the fill, and the number
 * of measured points plays no part.
 */
using Models;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Views.MeasuringInformation.Methods
{
    internal class SmartSpinMethodView : IMeasurementMethodView
    {
        private RadialTickSweep _tickSweep;

        public MeasurementMethodType MethodType => MeasurementMethodType.SmartSpin;
        public VisualElement RootElement => _tickSweep;

        public void Initialize(VisualElement root)
        {
            _tickSweep = root?.Q<RadialTickSweep>("SmartSpin");
        }

        public void Show(MeasurementMethodViewData data)
        {
        }

        public void Hide()
        {
            _tickSweep?.ResetFill(0.7f);
        }

        public void UpdateProgress(MeasurementMethodViewData data, MeasurementStage stage, int duration)
        {
            // Заливка не зависит от количества точек в этом режиме
        }

        public void OnHeadsRotation(MeasurementMethodViewData data, float angle)
        {
            // Outside the Measuring stage the head can turn without adding to the fill.
            if (Measurement.Instance.Stage == MeasurementStage.Measuring)
            {
                _tickSweep.Fill(angle);
            }

            _tickSweep.SetCursor(angle);
        }

        public void Refresh()
        {
            _tickSweep?.ResetFill(0.7f);
        }

        public IMeasurementMethodViewState CaptureState()
        {
            // Returns null when there is no sweep element.
            return _tickSweep != null
                ? new ViewState { SweepState = _tickSweep.CaptureState() }
                : null;
        }

        public void ApplyState(IMeasurementMethodViewState state)
        {
            // States captured by other views are ignored.
            if (state is not ViewState viewState)
            {
                return;
            }

            _tickSweep?.ApplyState(viewState.SweepState);
        }

        private sealed class ViewState : IMeasurementMethodViewState
        {
            public RadialTickSweep.State SweepState;
        }
    }
}
