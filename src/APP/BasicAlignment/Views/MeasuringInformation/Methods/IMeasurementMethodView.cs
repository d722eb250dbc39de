/*
 * Defines the view for one measurement method, keyed by its method type. It is initialized with a
 * root element and is then shown, updated with progress and head angles, refreshed and hidden. Its
 * state can be captured and applied again. A second enum marks each sector's state.
 */
using Models;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Views.MeasuringInformation.Methods
{
    public interface IMeasurementMethodView
    {
        MeasurementMethodType MethodType { get; }
        VisualElement RootElement { get; }

        void Initialize(VisualElement root);
        void Show(MeasurementMethodViewData data);
        void Hide();
        void UpdateProgress(MeasurementMethodViewData data, MeasurementStage stage, int duration);
        void OnHeadsRotation(MeasurementMethodViewData data, float angle);

        void Refresh();

        IMeasurementMethodViewState CaptureState();
        void ApplyState(IMeasurementMethodViewState state);
    }
    public enum SectorMeasurementState
    {
        None,
        Current,
        Complete,
        Recommended,
        NotValid
    }
}
