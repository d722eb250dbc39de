/*
 * Gives a point's physical position: flange setups use circle and angle, other setups add up the
 * intervals before each index, so intervals 100 and 150 put index 2 at 250.
 */
using APP.Geometry.Models;
using UnityEngine;

namespace APP.Geometry
{
	public static class GeometryCoordinates
	{
		public static Vector2 GetPhysicalPosition(SetupModel setup, int horizontalIndex, int verticalIndex)
		{
			if (setup.Type == SetupModel.MeasurementType.Flange)
				return FlangeGeometry.GetPhysicalPosition(setup, horizontalIndex, verticalIndex);

			float x = 0f;
			for (int i = 0; i < horizontalIndex; i++)
				x += setup.HorizontalDimensions[i];

			float y = 0f;
			for (int i = 0; i < verticalIndex; i++)
				y += setup.VerticalDimensions[i];

			return new Vector2(x, y);
		}
	}
}
