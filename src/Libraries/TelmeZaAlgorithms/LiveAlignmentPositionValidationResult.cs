/*
 * Result of a live position check: shifts plus an issue value, valid only when that value is None.
 * A null shifts array is stored as empty.
 */
using System;

namespace Libraries.TelmeZaAlgorithms
{
	public readonly struct LiveAlignmentPositionValidationResult
	{
		public double[] Shifts { get; }
		public LiveAlignmentPositionIssue Issues { get; }
		public bool IsValid => Issues == LiveAlignmentPositionIssue.None;

		public LiveAlignmentPositionValidationResult(double[] shifts, LiveAlignmentPositionIssue issues)
		{
			Shifts = shifts ?? Array.Empty<double>();
			Issues = issues;
		}
	}
}
