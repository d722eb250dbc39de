using Models;
using UI.Elements;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Views.MeasuringInformation.Methods
{
	public class SmartPointsMethodViewData : MeasurementMethodViewData
	{
		public override MeasurementMethodType Type { get; } = MeasurementMethodType.SmartPoints;

		public SmartPointsMethodViewData() { }

		public override void Clear()
		{
			base.Clear();
		}
	}

	internal class SmartPointsMethodView : IMeasurementMethodView
	{
		public MeasurementMethodType MethodType => MeasurementMethodType.SmartPoints;
		public VisualElement RootElement => _radial;

		private RadialTickSegmented _radial;

		public void Initialize(VisualElement root)
		{
			_radial = root?.Q<RadialTickSegmented>("SmartPoints");
		}

		public void Show(MeasurementMethodViewData data)
		{
			// Initialize for a new point-based measurement session.
			_radial?.Reset(true);
		}

		public void Hide()
		{
			// Clear visuals when measurement ends.
			_radial?.Reset(true);
		}

		public void UpdateProgress(MeasurementMethodViewData data, MeasurementStage stage, int duration)
		{
			// Keep sector count in sync with measurement count.
			var delta = data.PointsCount - _radial.SectorsCount;

			// Add new sector when a point is captured.
			if (delta > 0)
            {
                // One sector per call even if several points arrived; PointAngle must hold a value
                // or Value throws.
                _radial.AddSector(data.PointAngle.Value);
                return;
            }

			// Undo the last sector when a point is removed.
			if (delta < 0)
            {
                // Undoes as many sectors as points were removed.
                _radial.UndoLastAddedSector(-delta);
            }
		}

		public void OnHeadsRotation(MeasurementMethodViewData data, float angle)
		{
			// Update live cursor while heads move.
			_radial?.SetCursor(angle);
		}

		public void Refresh()
		{
			_radial?.Reset(true);
		}

		public IMeasurementMethodViewState CaptureState()
		{
			if (_radial == null)
				return null;

			return new ViewState
			{
				RadialState = _radial.CaptureState(),
			};
		}

		public void ApplyState(IMeasurementMethodViewState state)
		{
			if (state is not ViewState viewState)
				return;

			// A state of another view's type is ignored.
			_radial?.ApplyState(viewState.RadialState);
		}

		private sealed class ViewState : IMeasurementMethodViewState
		{
			public RadialTickSegmented.State RadialState;
		}
	}
}
