using System.Linq;
using Models;
using UI.Elements;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Views.MeasuringInformation.Methods
{
	public class SmartAngleMethodViewData : MeasurementMethodViewData
	{
		public override MeasurementMethodType Type { get; } = MeasurementMethodType.SmartAngle;

		public SmartAngleMethodViewData(int pointsCount = 0)
		{
			PointsCount = pointsCount;
			PointAngle = null;
		}

		public override void Clear()
		{
			base.Clear();
			// PointAngle is null after construction but 0 after Clear.
			PointAngle = 0;
		}
	}

	internal class SmartAngleMethodView : IMeasurementMethodView
	{
		public MeasurementMethodType MethodType => MeasurementMethodType.SmartAngle;
		public VisualElement RootElement => _radial;

		private RadialTickSegmented _radial;

		public void Initialize(VisualElement root)
		{
			_radial = root?.Q<RadialTickSegmented>("SmartAngle");
		}

		public void Show(MeasurementMethodViewData data)
		{
			// Initialize for a new angle-based measurement session.
			_radial?.Reset(true);
		}

		public void Hide()
		{
			// Clear visuals when measurement ends.
			_radial?.Reset(true);
		}

		/// <summary>
		/// Only the sector count is compared; stage and duration are not read.
		/// </summary>
		public void UpdateProgress(MeasurementMethodViewData data, MeasurementStage stage, int duration)
		{
			// Keep sector count in sync with measurement count.
			var delta = data.PointsCount - _radial.SectorsCount;

			// Add new segment from captured angle when count increases.
			if (delta > 0)
            {
                // Adds one sector per call whatever the delta, and needs PointAngle set or Value
                // throws.
                _radial.AddSector(data.PointAngle.Value);
                return;
            }

			// Undo segment when a measurement point is removed.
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
			_radial.Reset(true);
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
