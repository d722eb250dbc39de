/*
 * Serializable summary of method type, point count, quality and arc angle; ToString leaves out
 * quality.
 */
using System;

namespace Libraries.TelmeZaAlgorithms.MeasurementMethod
{
	[Serializable]
	public struct MeasurementInfo
	{
		public Models.MeasurementMethodType Type;
		public float PointsCount;
		public float Quality;
		public float ArcAngle;

		public override string ToString()
		{
			return $"type: {Type}, points: {PointsCount}, arc: {ArcAngle}";
		}
	}
}
