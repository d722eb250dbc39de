using Models;

namespace Libraries.TelmeZaAlgorithms
{
	public struct EquipmentParameters
	{
		// [<vertical/horizontal>][<moveBackFoot, moveForwardFoot, distanceBetweenUnits>]
		public (double[] V, double[] H, double[] F) Dimensions;

		// Coupling
		public double Coupling;
		public CouplingType CouplingType;

		// Locked equipment parameters, null if not locked (Moves, Rigidity)
		public (int? Moves, int? Rigidity) Locked;

		// Thermal data
		public (double Forward, double Backward, double TemperatureNow, double TemperatureReference) Thermal;

		/// <summary>
		/// Thermal data counts as present when any one field is nonzero, so a set of values that
		/// are all exactly zero reads as no thermal data.
		/// </summary>
		public readonly bool HasThermal =>
			Thermal.Forward != 0 ||
			Thermal.Backward != 0 ||
			Thermal.TemperatureNow != 0 ||
			Thermal.TemperatureReference != 0;

		public double DistanceRecalculationCoefficient;
	}
}
