/*
 * Raw inclinometer cos/sin counts and a laser value from one unit. Angle conversion needs the
 * device, and FromDegrees does the inverse, widening the short pair to ints.
 */
namespace Libraries.TelmeZaAlgorithms
{
	public struct UnitMeasurement
	{
		public int Cos;
		public int Sin;
		public double LaserValue;
		public double Angle(TelmeZaDevice device) => TelmeZaAlgorithms.ConvertDeviceInclinometerDataToDegrees(device, Cos, Sin);
		public double AngleRad(TelmeZaDevice device) => TelmeZaAlgorithms.ConvertDeviceInclinometerDataToRadians(device, Cos, Sin);

		public static UnitMeasurement FromDegrees(TelmeZaDevice device, double angle, double laserValue)
		{
			(short Cos, short Sin) cosSin = TelmeZaAlgorithms.ConvertDegreesToCosSin(device, angle);

			return new UnitMeasurement { Cos = cosSin.Cos, Sin = cosSin.Sin, LaserValue = laserValue };
		}
	}
}
