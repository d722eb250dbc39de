/*
 * Abstract base for a measurement routine that takes paired readings from the two units, VLM and
 * VLS, and decides how many readings are needed and at which rotations. PerformMeasurementStep
 * runs one filtered pair measurement, turns it into a MeasurementStep, and records it twice: raw
 * cos/sin/laser/status values go into _completedStepsSoA and angles go into
 * completedMeasurementSteps. StepBack and Clear must keep both stores in step. Each subclass shown
 * sets the point limits, target spacing and flags in its constructor before calling InitSteps.
 * Progress, arc coverage and direction come from the VLM angle (Rotations.Item2) of the recorded
 * steps, and MeasurementInfoChanged fires after each change.
 */
using System;
using System.Collections.Generic;
using API.UnitCommands;
using Cysharp.Threading.Tasks;
using OneOf;
using UnityEngine;
using UnityEngine.Events;

namespace Libraries.TelmeZaAlgorithms.MeasurementMethod
{
	public abstract class MeasurementMethod
	{
		protected List<Models.MeasurementStep> completedMeasurementSteps = new List<Models.MeasurementStep>();
		public List<Models.MeasurementStep> CompletedMeasurementSteps => completedMeasurementSteps;
		private int? _startPosition;

		public int PointsToComplete => _minPoints;

		public int PointsRange => _maxPoints - _minPoints;

		public MeasureDirection Direction => _direction;

		protected int _minPoints;
		protected int _maxPoints;
		/// <summary>
		/// Index of the next target step, capped at the last one. With _maxPoints 3, counts 0, 1
		/// and 2 give 0, 1 and 2, and a full list of 3 stays at 2.
		/// </summary>
		private int _currentStepMult => completedMeasurementSteps.Count < _maxPoints ? completedMeasurementSteps.Count : _maxPoints - 1;

		public int? TargetRotation
		{
			get
			{
				// Without a start position there is no target to show.
				if (_startPosition is null)
				{
					return null;
				}

				// The target is the start plus one spacing per completed step, passed through
				// NormalizeAngle. For example, a stored start of -90 with 90° spacing gives -90, 0
				// and 90 before normalization.
				return (int)(TelmeZaAlgorithms.NormalizeAngle(_startPosition.Value + _currentStepMult * MinimalDistanceBetweenTargetSteps));
			}
			private set
			{
			}
		}

		public int? StartPosition
		{
			get => _startPosition; set
			{
				// Stores the start in a signed form: negatives become 0, values from 0 to 180
				// stay, values from 181 to 360 lose a full turn (270 becomes -90), and larger
				// values go through NormalizeAngle.
				_startPosition = (value == null
					? null : value switch
					{
						< 0 => 0,
						<= 180 => value,
						<= 360 => value - 360,
						_ => (int)TelmeZaAlgorithms.NormalizeAngle(value.Value)
					});
			}
		}

		public float MinimalDistanceBetweenTargetSteps { get; protected set; }

		public bool CanAutoMeasure { get; protected set; }
		public int AutoMeasurementTimeout { get; protected set; }

		public bool ShouldCalculateFinalResult { get; protected set; }
		public bool ShouldRecommend { get; protected set; }

		public bool IsContinuous { get; protected set; }

		public Action MeasurementInfoChanged;

		protected MeasureDirection _direction;
		protected Models.BothUnitsMeasurementsSoA _completedStepsSoA;

		protected void InitSteps()
		{
			// Presizes the list to _maxPoints, so it must run after the constructor sets the
			// limits.
			completedMeasurementSteps = new List<Models.MeasurementStep>(_maxPoints);
		}

		public virtual void Initialize()
		{
			// Resets the rotation validator's zones and boundaries for this method's point count.
			// Overrides add their own zones after calling this.
			Models.DevicesRotationValidator.Instance.RemoveUnmeasurebleZones();
			Models.DevicesRotationValidator.Instance.ReinitializeBoundariesArray(_maxPoints);
		}

		public virtual void StepBack()
		{
			int index = completedMeasurementSteps.Count - 1;

			// An empty list gives -1 here and leaves both stores untouched.
			if (index < 0 || index >= completedMeasurementSteps.Count) return;

			// The last step is removed from both the list and the SoA so the two stay aligned.
			completedMeasurementSteps.RemoveAt(index);
			_completedStepsSoA.RemoveLast();

			MeasurementInfoChanged?.Invoke();
		}

		public virtual void Clear()
		{
			completedMeasurementSteps.Clear();
			_completedStepsSoA.Clear((short)_maxPoints);

			MeasurementInfoChanged?.Invoke();
		}

		protected virtual void AddCompletedMeasurementStep(Models.MeasurementStep step)
		{
			// Once _maxPoints steps are held, further steps are not added to the list.
			if (completedMeasurementSteps.Count >= _maxPoints)
			{
				return;
			}

			completedMeasurementSteps.Add(step);
		}

		public virtual bool IsPositionMeasureble(double angle)
		{
			return true;
		}

		public async virtual UniTask<VLResult<Models.MeasurementStep[], Failure>> PerformMeasurementStep((TelmeZaAlgorithms.ICustomFilter, TelmeZaAlgorithms.ICustomFilter) filters, Action<double> filterComplition = null, UnityEvent stopMeasurement = null)
		{
			bool recalculateGlobalAccTime = false;

			// For the first step of a setup that has not been recalculated, a null accumulation
			// time is passed to the session. The times the session used are stored afterwards, so
			// later steps reuse them.
			if (_completedStepsSoA.Count == 0 && !Models.MeasurementSetup.Instance.IsRecalculated)
			{
				recalculateGlobalAccTime = true;
			}

			Models.Devices devices = Models.Devices.Instance;

			(uint, uint)? accTime = recalculateGlobalAccTime
				? null
				: (Models.MeasurementSetup.Instance.AccumulationTime.Item1, Models.MeasurementSetup.Instance.AccumulationTime.Item2);

			// Linking to the measurement object's destroy token cancels the session if that object
			// is destroyed. The using statement disposes the source when the method ends.
			using var cancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
				Models.Measurement.Instance.GetCancellationTokenOnDestroy());

			// The stop event cancels the run once. The returned remover runs in finally so the
			// listener does not outlive this call.
			Action removeStopListener = stopMeasurement?.OnceEventListener(cancellation.Cancel);
			VLResult<
				(API.DeviceService.FilteredMeasurementResult VLM, API.DeviceService.FilteredMeasurementResult VLS),
				Failure> measurementResult;
			try
			{
				measurementResult = await new API.DeviceService.FilteredMeasurementSession().RunPair(
					devices.VLM,
					devices.VLS,
					filters.Item1,
					filters.Item2,
					accTime,
					Models.Settings.Instance.VibrationFilterLevel,
					filterComplition,
					cancellation.Token);
			}
			finally
			{
				removeStopListener?.Invoke();
			}

			// On failure nothing is recorded and the failure is returned, but listeners are still
			// notified.
			if (!measurementResult.TryPick(out var sampled, out var vlFailure))
			{
				MeasurementInfoChanged?.Invoke();
				return vlFailure;
			}

			(UnitMeasurement VL1, UnitMeasurement VL2) measure =
				(sampled.VLM.Measurement, sampled.VLS.Measurement);
			(uint AccTimeVLM, uint AccTimeVLS) accTimes =
				(sampled.VLM.AccumulationTime, sampled.VLS.AccumulationTime);
			(API.CommandProtocol.CommandStatus VLM, API.CommandProtocol.CommandStatus VLS) statuses =
				(sampled.VLM.Status, sampled.VLS.Status);

			// Both tuples put VLS first and VLM second, so Item2 is the VLM angle that the
			// direction and arc calculations read.
			Models.MeasurementStep step = new()
			{
				Rotations = (
					measure.VL2.Angle(devices.VLS.ToVLDevice()),
					measure.VL1.Angle(devices.VLM.ToVLDevice())
				),
				LaserValues = (
					measure.VL2.LaserValue,
					measure.VL1.LaserValue
				)
			};

			// The SoA takes raw inclinometer counts and statuses, with VLM before VLS in each
			// pair.
			_completedStepsSoA.AddMeasurementStep(
				measure.VL1.Cos,
				measure.VL2.Cos,
				measure.VL1.Sin,
				measure.VL2.Sin,
				measure.VL1.LaserValue,
				measure.VL2.LaserValue,
				statuses.VLM.ToMeasureStatus(),
				statuses.VLS.ToMeasureStatus()
			);

			if (recalculateGlobalAccTime)
			{
				// Stores the times the session chose and marks the setup, so later steps skip
				// recalculation.
				Models.MeasurementSetup.Instance.AccumulationTime = (accTimes.AccTimeVLM, accTimes.AccTimeVLS);
				Models.MeasurementSetup.Instance.IsRecalculated = true;
			}

			AddCompletedMeasurementStep(step);

			MeasurementInfoChanged?.Invoke();

			// Returns a copy of every recorded step, not just the new one.
			return completedMeasurementSteps.ToArray();
		}

		public virtual Models.BothUnitsMeasurementsSoA GetMeasurementsSoA()
		{
			return _completedStepsSoA;
		}

		public virtual Failure ValidateCompletedMeasurements(Models.BothUnitsMeasurementsSoA measurements, TelmeZaDevice vlm, TelmeZaDevice vls)
		{
			// Null means the measurements passed; subclasses return a Failure otherwise.
			return null;
		}

		public virtual SectorsPositions? CalculateRecommendedSector(double phase)
		{
			return null;
		}

		public virtual MeasureDirection GetCurrentDirection()
		{
			if (completedMeasurementSteps.Count < 2)
				return MeasureDirection.Any;

			// measurements always near first measurement
			double start = completedMeasurementSteps[0].Rotations.Item2;
			double angle = completedMeasurementSteps[1].Rotations.Item2;

			// Difference from the first VLM angle to the second, wrapped into 0..360. For example,
			// 350 then 10 gives 20 (clockwise), while 10 then 350 gives 340 (counterclockwise).
			double signedDiff = (angle - start + 360.0) % 360.0;

			if (signedDiff < 180.0)
			{
				return MeasureDirection.Clockwise;
			}
			else
			{
				return MeasureDirection.Counterclockwise;
			}
		}

		/// <summary>
		/// Type is Oclock here; each subclass shown overwrites it after calling this.
		/// </summary>
		public virtual MeasurementInfo GetMeasurementInfo()
		{
			return new MeasurementInfo
			{
				Type = Models.MeasurementMethodType.Oclock,
				PointsCount = CompletedMeasurementSteps.Count,
				ArcAngle = CalculateArcAngle(1).Angle
			};
		}

		public virtual MeasurementInfo GetNormalizedMeasurementInfo()
		{
			var info = GetMeasurementInfo();
			info.PointsCount = Math.Min(info.PointsCount / (float)_maxPoints, 1);

			if (MinimalDistanceBetweenTargetSteps > 0)
			{
				// A full arc is the spacing times one less than the minimum point count.
				// SmartAngle, with 20° and 3 points, needs 40°, so a 30° arc scores 0.75.
				float desirableDifference = MinimalDistanceBetweenTargetSteps * Math.Max((PointsToComplete - 1), 1);
				info.ArcAngle = Mathf.Clamp01(info.ArcAngle / desirableDifference);
			}
			else
			{
				// Without a spacing the arc counts as complete.
				info.ArcAngle = 1;
			}

			// Quality is the mean of the two fractions. SmartAngle with 4 of 5 points and a 30°
			// arc gives (0.8 + 0.75) / 2 = 0.775.
			info.Quality = Math.Min((info.PointsCount + info.ArcAngle) / 2f, 1);

			return info;
		}

		public virtual MeasurementInfo GetNormalizedProgressInfo() => GetNormalizedMeasurementInfo();

		/// <summary>
		/// Unwraps the VLM angles by summing shortest signed steps and returns the span between the
		/// lowest and highest point reached. A lastFromTail of 1 covers every step; each unit above
		/// 1 drops one more step from the end.
		/// </summary>
		protected virtual (float Angle, MeasureDirection Direction) CalculateArcAngle(int lastFromTail = 1)
		{
			if (completedMeasurementSteps == null || completedMeasurementSteps.Count < 2)
				return (0f, MeasureDirection.Clockwise);

			int effectiveSteps = completedMeasurementSteps.Count - lastFromTail;

			if (effectiveSteps < 1)
				return (0f, MeasureDirection.Clockwise);

			MeasureDirection direction = GetCurrentDirection();

			double currentAngle = completedMeasurementSteps[0].Rotations.Item2;
			double minAngle = currentAngle;
			double maxAngle = currentAngle;
			double previousAngle = completedMeasurementSteps[0].Rotations.Item2;

			// For example, 350, 10 and 40 accumulate to 350, 370 and 400, a span of 50 rather than
			// the raw 340.
			for (int i = 1; i <= effectiveSteps; i++)
			{
				double nextAngle = completedMeasurementSteps[i].Rotations.Item2;
				double delta = ShortestSignedDelta(previousAngle, nextAngle);

				currentAngle += delta;

				if (currentAngle < minAngle)
					minAngle = currentAngle;

				if (currentAngle > maxAngle)
					maxAngle = currentAngle;

				previousAngle = nextAngle;
			}

			// The span is floored to whole degrees and capped at one full turn.
			return ((float)Math.Min(Math.Floor(maxAngle - minAngle), 360.0), direction);
		}

		private static double ShortestSignedDelta(double from, double to)
		{
			// Maps a difference above -540 into [-180, 180). For example, 350 to 10 gives (200 %
			// 360) - 180 = 20.
			return ((to - from + 540.0) % 360.0) - 180.0;
		}

		public virtual bool ShouldCalculateResult()
		{
			// Here enough points alone allow a result; SmartPointsMethod also requires a minimum
			// arc.
			return CompletedMeasurementSteps.Count >= PointsToComplete;
		}
	}

	/// <summary>
	/// Base for methods that raise ShouldCalculateFinalResult when full. Removing or clearing steps
	/// lowers the flag again.
	/// </summary>
	public abstract class MeasurementMethodMulti : MeasurementMethod
	{
		public override void StepBack()
		{
			base.StepBack();
			ShouldCalculateFinalResult = false;
		}

		public override void Clear()
		{
			base.Clear();
			ShouldCalculateFinalResult = false;
		}
	}

	[Serializable]
	public struct MethodSettings
	{
		/// <summary>
		/// The isLDMenabled argument sets IsDistanceRangeEnabled.
		/// </summary>
		public static MethodSettings Create(
			MethodSettingsPresetType type,
			float pollingIntervalSeconds,
			bool isDataFilterEnabled,
			bool isLDMenabled)
		{
			return new MethodSettings
			{
				Type = type,
				PollingIntervalSeconds = pollingIntervalSeconds,
				IsDataFilterEnabled = isDataFilterEnabled,
				IsDistanceRangeEnabled = isLDMenabled
			};
		}

		public MethodSettingsPresetType Type;

		public float PollingIntervalSeconds;
		public bool IsDataFilterEnabled;
		public bool IsDistanceRangeEnabled;
	}
}
