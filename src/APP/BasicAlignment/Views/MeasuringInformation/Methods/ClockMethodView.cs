/*
 * Keeps a clock-style measurement display in step with the measured point count, using a radial
 * sector control and three position labels named "9", "12" and "3". Initialize looks up the
 * elements and must run first, because the other methods use the radial control and label array
 * without null checks. UpdateProgress hides the sector and label of each captured point and
 * highlights the next position. OnHeadsRotation marks the position under the heads as active, and
 * CaptureState/ApplyState save and restore the radial control together with the label classes.
 */
using System.Collections.Generic;
using Models;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Views.MeasuringInformation.Methods
{
	public class ClockMethodViewData : MeasurementMethodViewData
	{
		public override MeasurementMethodType Type => MeasurementMethodType.Oclock;

		public ClockMethodViewData(int pointsCount = 0)
		{
			PointsCount = pointsCount;
		}

		public override void Clear()
		{
			base.Clear();
		}
	}

	internal class ClockMethodView : IMeasurementMethodView
	{
		public MeasurementMethodType MethodType => MeasurementMethodType.Oclock;
		public VisualElement RootElement => _container;

		private VisualElement _container;
		private RadialSector _radialSector;
		private Label[] _clockLabels;
		/// <summary>
		/// Indexes of labels hidden by UpdateProgress, most recent on top, so removed points unhide
		/// labels in the reverse order they were hidden.
		/// </summary>
		private readonly Stack<int> _hiddenLabelHistory = new Stack<int>();
		/// <summary>
		/// Cache of the last index and measurable flag applied by OnHeadsRotation; it is cleared on
		/// every reset or restore so the next call re-applies the classes.
		/// </summary>
		private bool _hasLastActiveState;
		private int _lastActiveIndex = -1;
		private bool _lastMeasurebleValue;

		private const string USSHighlighted = "highlighted";
		private const string USSActive = "active";
		private const string USSHidden = "hidden";

		public void Initialize(VisualElement root)
		{
			_container = root?.Q<VisualElement>("Clock");
			_radialSector = _container?.Q<RadialSector>();
			// Array order fixes the index mapping: 0 is "9", 1 is "12" and 2 is "3"; indexes of 3
			// or more match no label.
			_clockLabels = new[]
			{
				_container?.Q<Label>("9"),
				_container?.Q<Label>("12"),
				_container?.Q<Label>("3"),
			};

			ResetActiveStateCache();
		}

		public void Show(MeasurementMethodViewData data)
		{
			ResetActiveStateCache();
			_radialSector.SetHighlight(data.PointsCount, true);
			SetExclusiveLabelState(data.PointsCount, USSHighlighted);
		}

		public void Hide()
		{
			ClearLabelStates();
			ResetActiveStateCache();

			_radialSector.Reset();
			_radialSector.RemoveHighlights();
			_radialSector.RemoveActive();
		}

		public void UpdateProgress(MeasurementMethodViewData data, MeasurementStage stage, int duration)
		{
			// PreStart wipes all sector and label state and the hidden history before the count is
			// re-synced below.
			if (stage is MeasurementStage.PreStart)
			{
				_radialSector.Reset();
				_radialSector.RemoveHighlights();
				_radialSector.RemoveActive();
				ClearLabelStates();
				ResetActiveStateCache();
			}

			var totalPoints = data.PointsCount;
			var unhiddenCount = totalPoints - _radialSector.HiddenSectorsCount;
			if (unhiddenCount > 0)
			{
				// Each call hides only the newest point's sector; e.g. PointsCount 2 with one
				// hidden sector hides sector 1 and label "12". The label is hidden and recorded
				// only if the radial control reports that the sector was hidden.
				var sectorIndex = totalPoints - 1;
				if (_radialSector.HideSector(sectorIndex))
				{
					SetLabelHidden(sectorIndex, true);
					_hiddenLabelHistory.Push(sectorIndex);
				}
			}
			else if (unhiddenCount < 0)
			{
				// Labels are restored by the number of sectors the control actually undid; e.g.
				// PointsCount 1 with 2 hidden undoes one and unhides the last recorded label.
				var undoneCount = _radialSector.UndoLastHiddenSector(-unhiddenCount);
				RestoreHiddenLabels(undoneCount);
			}

			// Highlight moves to index totalPoints: after two points it lands on "3", and after
			// three no label matches, so all label highlights are cleared.
			_radialSector.RemoveHighlights();
			_radialSector.SetHighlight(totalPoints, true);
			SetExclusiveLabelState(totalPoints, USSHighlighted);
		}

		public void OnHeadsRotation(MeasurementMethodViewData data, float angle)
		{
			var index = data.PointsCount;
			var measurable = data.IsPositionMeasureble;

			// Avoid repeatedly adding/removing the same class to the same element.
			if (_hasLastActiveState && _lastActiveIndex == index && _lastMeasurebleValue == measurable)
				return;

			_hasLastActiveState = true;
			_lastActiveIndex = index;
			_lastMeasurebleValue = measurable;

			_radialSector.SetActive(index, measurable);

			if (measurable)
			{
				SetExclusiveLabelState(index, USSActive);
			}
			else
			{
				// A non-measurable position drops active marking from the sector control and from
				// every label, not just the one at index.
				_radialSector.RemoveActive();
				ClearStateForAllLabel(USSActive);
			}
		}

		public void Refresh() { }

		public IMeasurementMethodViewState CaptureState()
		{
			if (_radialSector == null || _clockLabels == null)
				return null;

			var labelStates = new LabelState[_clockLabels.Length];
			for (var i = 0; i < _clockLabels.Length; i++)
			{
				var label = _clockLabels[i];
				if (label == null)
					continue;

				labelStates[i] = new LabelState
				{
					Hidden = label.ClassListContains(USSHidden),
					Highlighted = label.ClassListContains(USSHighlighted),
					Active = label.ClassListContains(USSActive),
				};
			}

			// Stack.ToArray lists the history top first; RestoreHiddenLabelHistory pushes it back
			// in reverse so the same index ends on top.
			return new ViewState
			{
				RadialState = _radialSector.CaptureState(),
				LabelStates = labelStates,
				HiddenLabelHistory = _hiddenLabelHistory.ToArray(),
			};
		}

		public void ApplyState(IMeasurementMethodViewState state)
		{
			// States captured by another view type are ignored, leaving this view unchanged.
			if (state is not ViewState viewState)
				return;

			_radialSector?.ApplyState(viewState.RadialState);
			ApplyLabelStates(viewState.LabelStates);
			RestoreHiddenLabelHistory(viewState.HiddenLabelHistory);
			// Clearing the cache makes the next OnHeadsRotation re-apply active classes over the
			// restored ones.
			ResetActiveStateCache();
		}

		private void ClearLabelStates()
		{
			ClearStateForAllLabel();
			_hiddenLabelHistory.Clear();
		}

		private void ClearStateForAllLabel(string className)
		{
			for (var i = 0; i < _clockLabels.Length; ++i)
			{
				_clockLabels[i].RemoveFromClassList(className);
			}
		}

		private void ClearStateForAllLabel()
		{
			for (var i = 0; i < _clockLabels.Length; ++i)
			{
				// Removes only the three state classes, keeping any other class on the label.
				_clockLabels[i].RemoveFromClassList(USSHidden);
				_clockLabels[i].RemoveFromClassList(USSHighlighted);
				_clockLabels[i].RemoveFromClassList(USSActive);
			}
		}

		private void ApplyLabelStates(LabelState[] states)
		{
			if (states == null || _clockLabels == null)
				return;

			var count = Mathf.Min(states.Length, _clockLabels.Length);
			for (var i = 0; i < count; ++i)
			{
				var label = _clockLabels[i];
				if (label == null)
					continue;

				// Starts with no state classes so the label ends up with exactly the saved
				// flags.
				label.RemoveFromClassList(USSHidden);
				label.RemoveFromClassList(USSHighlighted);
				label.RemoveFromClassList(USSActive);
				if (states[i].Hidden)
					label.AddToClassList(USSHidden);
				if (states[i].Highlighted)
					label.AddToClassList(USSHighlighted);
				if (states[i].Active)
					label.AddToClassList(USSActive);
			}
		}

		private void RestoreHiddenLabelHistory(int[] hiddenHistory)
		{
			_hiddenLabelHistory.Clear();

			if (hiddenHistory == null)
				return;

			for (var i = hiddenHistory.Length - 1; i >= 0; --i)
			{
				_hiddenLabelHistory.Push(hiddenHistory[i]);
			}
		}

		private void ResetActiveStateCache()
		{
			_hasLastActiveState = false;
			_lastActiveIndex = -1;
			_lastMeasurebleValue = false;
		}

		private void SetExclusiveLabelState(int index, string className)
		{
			if (index < 0)
				return;

			// Removing the class from all labels first leaves at most one label with it; an index
			// past the array leaves none.
			ClearStateForAllLabel(className);
			GetClockLabel(index)?.AddToClassList(className);
		}

		private void SetLabelHidden(int index, bool hidden)
		{
			if (index < 0)
				return;

			var label = GetClockLabel(index);
			if (label == null)
				return;

			if (hidden)
			{
				label.RemoveFromClassList(USSHighlighted);
				label.RemoveFromClassList(USSActive);
				label.AddToClassList(USSHidden);
			}
			else
			{
				label.RemoveFromClassList(USSHidden);
			}
		}

		private void RestoreHiddenLabels(int count)
		{
			// Stops when the history runs out, so a count larger than the number of recorded hides
			// does no harm.
			while (count-- > 0 && _hiddenLabelHistory.Count > 0)
			{
				var index = _hiddenLabelHistory.Pop();
				SetLabelHidden(index, false);
			}
		}

		private Label GetClockLabel(int index)
		{
			if (index < 0 || index >= _clockLabels.Length)
				return null;

			return _clockLabels[index];
		}

		private sealed class ViewState : IMeasurementMethodViewState
		{
			public RadialSector.State RadialState;
			public LabelState[] LabelStates;
			public int[] HiddenLabelHistory;
		}

		private struct LabelState
		{
			public bool Hidden;
			public bool Highlighted;
			public bool Active;
		}
	}
}
