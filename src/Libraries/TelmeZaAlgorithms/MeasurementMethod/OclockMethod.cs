/*
 * Three-point method that expects readings at 270, 0 and 90 degrees, which its failure message
 * names as 9, 12 and 3 o'clock. The constructor fixes three points and 90° spacing from a start of
 * 270, and sets ShouldCalculateFinalResult from the outset. ValidateCompletedMeasurements first
 * checks that each unit has exactly three finite angles, each landing on a different expected
 * position within 3°. It then checks that the two units agree within 3° at each index. Any breach
 * yields the same warning Failure.
 */
using System;
using System.Linq;

namespace Libraries.TelmeZaAlgorithms.MeasurementMethod
{
	public class OclockMethod : MeasurementMethod
	{
		private const double POSITION_TOLERANCE_DEGREES = 3.0;
		private const double UNITS_ANGLE_TOLERANCE_DEGREES = 3.0;

		private static readonly double[] EXPECTED_POSITIONS = new double[]
		{
			270,
			0,
			90
		};

		public OclockMethod()
		{
			// The StartPosition setter stores this as -90.
			StartPosition = 270;

			_minPoints = 3;
			_maxPoints = 3;
			ShouldCalculateFinalResult = true;

			MinimalDistanceBetweenTargetSteps = 90;

			_completedStepsSoA = new Models.BothUnitsMeasurementsSoA();
			_completedStepsSoA.EstimatedLength = (short)_maxPoints;
			_completedStepsSoA.Allocate();

			InitSteps();
		}

		public override MeasureDirection GetCurrentDirection()
		{
			// Direction is fixed, whatever angles were recorded.
			return MeasureDirection.Clockwise;
		}

		public override Failure ValidateCompletedMeasurements(
			Models.BothUnitsMeasurementsSoA measurements,
			TelmeZaDevice vlm,
			TelmeZaDevice vls)
		{
			// A null set or a wrong count for either unit fails before any angle is read.
			if (measurements == null
				|| measurements.CountM != EXPECTED_POSITIONS.Length
				|| measurements.CountS != EXPECTED_POSITIONS.Length)
			{
				return CreateInvalidMeasurementsFailure();
			}

			Models.UnitMeasurementsSoA vlmMeasurements = measurements.GetUnitMeasurementsRef(vlm);
			Models.UnitMeasurementsSoA vlsMeasurements = measurements.GetUnitMeasurementsRef(vls);

			if (!HasExpectedPositions(vlmMeasurements) || !HasExpectedPositions(vlsMeasurements))
			{
				return CreateInvalidMeasurementsFailure();
			}

			for (int expectedIndex = 0; expectedIndex < EXPECTED_POSITIONS.Length; expectedIndex++)
			{
				double vlmAngle = vlmMeasurements.Angle(expectedIndex);
				double vlsAngle = vlsMeasurements.Angle(expectedIndex);
				// Readings at the same index are compared across the two units.
				double unitsDifference = CircularAngleDifference(vlmAngle, vlsAngle);

				if (unitsDifference > UNITS_ANGLE_TOLERANCE_DEGREES)
				{
					return CreateInvalidMeasurementsFailure();
				}
			}

			return null;
		}

		public override MeasurementInfo GetMeasurementInfo()
		{
			MeasurementInfo info = base.GetMeasurementInfo();
			info.Type = Models.MeasurementMethodType.Oclock;
			return info;
		}

		private static bool HasExpectedPositions(Models.UnitMeasurementsSoA measurements)
		{
			if (measurements == null || measurements.Count != EXPECTED_POSITIONS.Length)
			{
				return false;
			}

			bool[] matched = new bool[EXPECTED_POSITIONS.Length];

			for (int measurementIndex = 0; measurementIndex < measurements.Count; measurementIndex++)
			{
				double angle = measurements.Angle(measurementIndex);

				if (double.IsNaN(angle) || double.IsInfinity(angle))
				{
					return false;
				}

				int bestMatchIndex = -1;
				double bestDifference = double.MaxValue;

				for (int expectedIndex = 0; expectedIndex < EXPECTED_POSITIONS.Length; expectedIndex++)
				{
					double difference = CircularAngleDifference(
						angle,
						EXPECTED_POSITIONS[expectedIndex]);

					// For example, angles 268, 2 and 91 match 270, 0 and 90 and pass. With 268 and
					// 272, both pick 270, so the second is rejected as a duplicate.
					if (difference < bestDifference)
					{
						bestDifference = difference;
						bestMatchIndex = expectedIndex;
					}
				}

				if (bestMatchIndex < 0
					|| matched[bestMatchIndex]
					|| bestDifference > POSITION_TOLERANCE_DEGREES)
				{
					return false;
				}

				matched[bestMatchIndex] = true;
			}

			return matched.All(isMatched => isMatched);
		}

		private static double CircularAngleDifference(double left, double right)
		{
			double difference = Math.Abs(
				TelmeZaAlgorithms.NormalizeAngle(left)
				- TelmeZaAlgorithms.NormalizeAngle(right));

			// Folds the gap to at most 180, so 359 and 1 differ by 2.
			return Math.Min(difference, 360.0 - difference);
		}

		private static Failure CreateInvalidMeasurementsFailure()
		{
			// A missing or blank localized message falls back to the built-in English text.
			string message = I18n.Current?.errors?.InvalidOclockMeasurements;

			return new Failure(
				"InvalidOclockMeasurements",
				string.IsNullOrWhiteSpace(message)
					? "The saved measurements do not contain valid 9, 12 and 3 o'clock positions for both units. Repeat the measurement."
					: message,
				FailureType.Warning
			);
		}
	}
}
