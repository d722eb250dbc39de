/*
 * Holds alignment results per plane (fissure, spacer-shaft fissure and offset) and derives rounded
 * and tolerance-normalized copies. Round rewrites each field in place. NormalizeBasedTolerance
 * builds a new result, passing each value to MathUtils.NormalizeToRange with the matching
 * tolerance limit.
 */
using System;
using Models;

namespace Libraries.TelmeZaAlgorithms
{
	public struct MeasurementResult
	{
		public double VerticalFissure;
		public double VerticalFissureSpacerShaft;
		public double VerticalOffset;

		public double HorizontalFissure;
		public double HorizontalFissureSpacerShaft;
		public double HorizontalOffset;

		public void Round(int digits = 2)
		{
			// Rounds away from zero, so 0.125 becomes 0.13 at two digits. Each value also passes
			// through float, so results carry float precision.
			VerticalFissure             = RoundResultValue(VerticalFissure, digits);
			VerticalFissureSpacerShaft  = RoundResultValue(VerticalFissureSpacerShaft, digits);
			VerticalOffset              = RoundResultValue(VerticalOffset, digits);
			HorizontalFissure           = RoundResultValue(HorizontalFissure, digits);
			HorizontalFissureSpacerShaft = RoundResultValue(HorizontalFissureSpacerShaft, digits);
			HorizontalOffset            = RoundResultValue(HorizontalOffset, digits);
		}
				
		public static MeasurementResult NormalizeBasedTolerance(MeasurementResult result, Tolerance tolerance)
		{
			MeasurementResult normalizedResult = new MeasurementResult();

			// Both offsets are measured against AcceptableOffset.
			normalizedResult.VerticalOffset = MathUtils.NormalizeToRange(
				result.VerticalOffset,
				(double)tolerance.AcceptableOffset,
				true
			);

			normalizedResult.HorizontalOffset = MathUtils.NormalizeToRange(
				result.HorizontalOffset,
				(double)tolerance.AcceptableOffset,
				true
			);

			// The normalized fissure is the total of fissure and spacer-shaft fissure against
			// AcceptableFissure, so this field no longer holds the plain fissure.
			normalizedResult.VerticalFissure = MathUtils.NormalizeToRange(
				result.VerticalFissure + result.VerticalFissureSpacerShaft,
				(double)tolerance.AcceptableFissure,
				true
			);
			
			normalizedResult.HorizontalFissure = MathUtils.NormalizeToRange(
				result.HorizontalFissure + result.HorizontalFissureSpacerShaft,
				(double)tolerance.AcceptableFissure,
				true
			);

			normalizedResult.VerticalFissureSpacerShaft = MathUtils.NormalizeToRange(
				result.VerticalFissureSpacerShaft,
				(double)tolerance.AcceptableFissure,
				true
			);

			normalizedResult.HorizontalFissureSpacerShaft = MathUtils.NormalizeToRange(
				result.HorizontalFissureSpacerShaft,
				(double)tolerance.AcceptableFissure,
				true
			);

			return normalizedResult;
		}

		private static float RoundResultValue(double value, int digits) => (float)Math.Round(value, digits, MidpointRounding.AwayFromZero);
	}
}
