/*
 * Serializable amplitude, phase and shift of a unit's reading; every constructor argument defaults
 * to zero.
 */
using System;

namespace Libraries.TelmeZaAlgorithms
{
	[Serializable]
	public struct MeasurementVector
	{
		public double Amplitude;
		public double Phase;
		public double Shift;

		public MeasurementVector(double a = 0d, double p = 0d, double s = 0d)
		{
			Amplitude = a;
			Phase = p;
			Shift = s;
		}
	}
}
