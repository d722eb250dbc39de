/*
 * Multi-point method taking three to five readings about 20° apart. Three points allow a result.
 * The final-result flag rises only once five steps are held, and the base lowers it again on step
 * back or clear.
 */
namespace Libraries.TelmeZaAlgorithms.MeasurementMethod
{
	public class SmartAngleMethod : MeasurementMethodMulti
	{
		public SmartAngleMethod()
		{
			_minPoints = 3;
			_maxPoints = 5;
			ShouldCalculateFinalResult = false;

			MinimalDistanceBetweenTargetSteps = 20;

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
			info.Type = Models.MeasurementMethodType.SmartAngle;
			return info;
		}
	}
}
