/*
 * Projects each unit's vector onto one clock position, with phase in radians. Twelve gives
 * amplitude times cos of phase, three gives amplitude times sin, and six and nine give the
 * negatives; any other position throws.
 */
using System;

namespace Libraries.TelmeZaAlgorithms
{
	public struct ProjectionOfMeasurement
	{
		public ClockPositions Position;
		public double VlmLaserValue;
		public double VlsLaserValue;

		public static ProjectionOfMeasurement CreateFromVectors(ClockPositions position, MeasurementVector vlm,
			MeasurementVector vls)
		{
			(double, double) clocksPositions;

			switch (position)
			{
				case ClockPositions.Twelve:
					clocksPositions = (vlm.Amplitude * Math.Cos(vlm.Phase), vls.Amplitude * Math.Cos(vls.Phase));
					break;

				case ClockPositions.Three:
					clocksPositions = (vlm.Amplitude * Math.Sin(vlm.Phase), vls.Amplitude * Math.Sin(vls.Phase));
					break;

				case ClockPositions.Six:
					// For example, amplitude 0.2 and phase 0 give 0.2 at twelve, -0.2 at six, and
					// 0 at three and nine.
					clocksPositions = (-1 * vlm.Amplitude * Math.Cos(vlm.Phase), -1 * vls.Amplitude * Math.Cos(vls.Phase));
					break;

				case ClockPositions.Nine:
					clocksPositions = (
						-1 * vlm.Amplitude * Math.Sin(vlm.Phase),
						-1 * vls.Amplitude * Math.Sin(vls.Phase));
					break;
				
				default:
					throw new ArgumentOutOfRangeException(nameof(position), position, null);
			}

			return new ProjectionOfMeasurement { Position = position, VlmLaserValue = clocksPositions.Item1, VlsLaserValue = clocksPositions.Item2 };
		}

		/// <summary>
		/// The angle is the enum's integer value times 90.
		/// </summary>
		public int Angle => (int)Position * 90;
	}
}
