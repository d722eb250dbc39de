/*
 * Auto-measuring method taking between 5 and 100 readings, with a 0.5° target spacing and a
 * timeout value of 3000. It replaces the normalized score and also requires an arc of at least 40°
 * before a result may be calculated.
 */
using UnityEngine;

namespace Libraries.TelmeZaAlgorithms.MeasurementMethod
{
	public class SmartPointsMethod : MeasurementMethodMulti
	{
		/// <summary>
		/// Quality reaches 1 at 20 points together with a 359° arc.
		/// </summary>
		private const int QUALITY_POINTS = 20;
		private const int QUALITY_ANGLE = 359;

		private const float MIN_ANGLE_TO_CALCULATE = 40f;

		public SmartPointsMethod()
		{
			_minPoints = 5;
			_maxPoints = 100;
			ShouldCalculateFinalResult = false;

			MinimalDistanceBetweenTargetSteps = 0.5f;
			CanAutoMeasure = true;
			AutoMeasurementTimeout = 3000;

			_completedStepsSoA = new Models.BothUnitsMeasurementsSoA();
			_completedStepsSoA.EstimatedLength = (short)_maxPoints;
			_completedStepsSoA.Allocate();

			InitSteps();
		}

		protected override void AddCompletedMeasurementStep(Models.MeasurementStep step)
		{
			base.AddCompletedMeasurementStep(step);

			if (completedMeasurementSteps.Count >= _maxPoints)
			{
				ShouldCalculateFinalResult = true;
			}
		}

		public override MeasurementInfo GetMeasurementInfo()
		{
			MeasurementInfo info = base.GetMeasurementInfo();
			info.Type = Models.MeasurementMethodType.SmartPoints;
			return info;
		}

		public override MeasurementInfo GetNormalizedMeasurementInfo()
		{
			MeasurementInfo info = GetMeasurementInfo();
			MeasurementInfo normalizedInfo = new MeasurementInfo();
			normalizedInfo.Type = info.Type;

			// For example, 10 points and a 179.5° arc give (0.5 + 0.5) / 2 = 0.5.
			normalizedInfo.Quality = Mathf.Min((
				(info.PointsCount / QUALITY_POINTS) + (info.ArcAngle / QUALITY_ANGLE)) / 2,
				1
			);
			// Unlike quality, the points fraction is measured against the 100-point maximum.
			normalizedInfo.PointsCount = Mathf.Min(info.PointsCount / _maxPoints, 1);

			return normalizedInfo;
		}

		public override bool ShouldCalculateResult()
		{
			// Six points spanning only 30° are not enough.
			return base.ShouldCalculateResult()
					&& CalculateArcAngle(1).Angle >= MIN_ANGLE_TO_CALCULATE;
		}
	}
}
