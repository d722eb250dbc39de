/*
 * Places flange measurement points and builds the ring mesh they are drawn on. GetPhysicalPosition
 * puts point k on a circle of half the circle's diameter at k times the angle step, while visual
 * markers sit on rings spread by GetVisualRadii and rotated by GetVisualAngleDegrees. CreateMesh
 * returns its vertex array, which UpdateMesh later rewrites in place, so both must keep the same
 * eight-row layout.
 */
using System;
using APP.Geometry.Models;
using UnityEngine;
using UnityEngine.Rendering;

namespace APP.Geometry
{
	public static class FlangeGeometry
	{
		/// <summary>
		/// Marker rings (0.25 to 0.45) sit inside the mesh ring (0.2 to 0.5).
		/// </summary>
		public const float OuterRadius = 0.5f;
		public const float InnerRadius = 0.2f;
		public const float MinPointRadius = 0.25f;
		public const float MaxPointRadius = 0.45f;
		public const float Thickness = 1f;
		public const int MeshSegments = 96;

		public static Vector2 GetPhysicalPosition(SetupModel setup, int pointIndex, int circleIndex)
		{
			float radius = setup.MeasurementCircleDiameters[circleIndex] * 0.5f;
			// Example: diameter 200 and a 45 degree step put point 2 at 90 degrees, position (0,
			// 100).
			float angle = pointIndex * setup.AngleStepDegrees * Mathf.Deg2Rad;
			return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
		}

		public static Vector3 GetVisualPosition(float radius, int pointIndex, int pointsPerCircle, float y)
		{
			float angle = GetVisualAngleDegrees(pointIndex, pointsPerCircle) * Mathf.Deg2Rad;
			return new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
		}

		public static float GetVisualAngleDegrees(int pointIndex, int pointsPerCircle)
		{
			float angleStep = 360f / pointsPerCircle;
			float startAngle = -90f;
			// Even counts start half a step before -90 degrees so no point lands there. Example: 4
			// points give -135, -45, 45, 135; 3 points give -90, 30, 150.
			if (pointsPerCircle % 2 == 0)
				startAngle -= angleStep * 0.5f;

			return startAngle + pointIndex * angleStep;
		}

		public static float[] GetVisualRadii(int count)
		{
			return GetVisualRadii(count, MinPointRadius, MaxPointRadius);
		}

		public static float[] GetVisualRadii(int count, float minRadius, float maxRadius)
		{
			// Negative counts give an empty array.
			count = Mathf.Max(0, count);
			float[] radii = new float[count];

			if (count == 0)
				return radii;

			FillEvenly(radii, minRadius, maxRadius);
			return radii;
		}

		public static Mesh CreateMesh(out Vector3[] vertices, string name = "Procedural Flange", float innerRadius = InnerRadius, float outerRadius = OuterRadius)
		{
			// The extra column repeats angle 0 with u = 1 so UVs do not wrap at the seam; 97
			// columns times 8 rows give 776 vertices, within the 16-bit index format.
			const int columns = MeshSegments + 1;

			vertices = new Vector3[columns * 8];
			Vector3[] normals = new Vector3[vertices.Length];
			Vector2[] uv = new Vector2[vertices.Length];
			int[] triangles = new int[MeshSegments * 24];
			float halfThickness = Thickness * 0.5f;

			for (int i = 0; i <= MeshSegments; i++)
			{
				float around = i / (float)MeshSegments;
				float angle = around * Mathf.PI * 2f;
				Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

				Vector3 innerTop = direction * innerRadius + Vector3.up * halfThickness;
				Vector3 outerTop = direction * outerRadius + Vector3.up * halfThickness;
				Vector3 innerBottom = direction * innerRadius - Vector3.up * halfThickness;
				Vector3 outerBottom = direction * outerRadius - Vector3.up * halfThickness;

				// Top, bottom, outer wall and inner wall each get their own rows so each carries a
				// flat normal, giving hard rim edges; v runs from inner or bottom (0) to outer or
				// top (1).
				SetVertex(vertices, normals, uv, i, innerTop, Vector3.up, new Vector2(around, 0f));
				SetVertex(vertices, normals, uv, columns + i, outerTop, Vector3.up, new Vector2(around, 1f));
				SetVertex(vertices, normals, uv, columns * 2 + i, innerBottom, Vector3.down, new Vector2(around, 0f));
				SetVertex(vertices, normals, uv, columns * 3 + i, outerBottom, Vector3.down, new Vector2(around, 1f));
				SetVertex(vertices, normals, uv, columns * 4 + i, outerBottom, direction, new Vector2(around, 0f));
				SetVertex(vertices, normals, uv, columns * 5 + i, outerTop, direction, new Vector2(around, 1f));
				SetVertex(vertices, normals, uv, columns * 6 + i, innerBottom, -direction, new Vector2(around, 0f));
				SetVertex(vertices, normals, uv, columns * 7 + i, innerTop, -direction, new Vector2(around, 1f));
			}

			int t = 0;
			for (int i = 0; i < MeshSegments; i++)
			{
				// Vertex order flips between top and bottom and between the two walls so opposite
				// surfaces wind opposite ways, matching their normals.
				AddQuad(triangles, ref t, i, i + 1, columns + i, columns + i + 1);
				AddQuad(triangles, ref t, columns * 2 + i, columns * 3 + i, columns * 2 + i + 1, columns * 3 + i + 1);
				AddQuad(triangles, ref t, columns * 4 + i, columns * 5 + i, columns * 4 + i + 1, columns * 5 + i + 1);
				AddQuad(triangles, ref t, columns * 6 + i, columns * 6 + i + 1, columns * 7 + i, columns * 7 + i + 1);
			}

			Mesh mesh = new Mesh
			{
				name = name,
				indexFormat = IndexFormat.UInt16,
				vertices = vertices,
				normals = normals,
				uv = uv,
				triangles = triangles
			};
			mesh.RecalculateBounds();

			return mesh;
		}

		/// <summary>
		/// Needs the array CreateMesh returned for this mesh; normals and UVs are left alone
		/// because they do not depend on the radii.
		/// </summary>
		public static void UpdateMesh(Mesh mesh, Vector3[] vertices, float innerRadius, float outerRadius)
		{
			const int columns = MeshSegments + 1;
			float halfThickness = Thickness * 0.5f;

			for (int i = 0; i <= MeshSegments; i++)
			{
				float angle = i / (float)MeshSegments * Mathf.PI * 2f;
				Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
				Vector3 inner = direction * innerRadius;
				Vector3 outer = direction * outerRadius;

				vertices[i] = inner + Vector3.up * halfThickness;
				vertices[columns + i] = outer + Vector3.up * halfThickness;
				vertices[columns * 2 + i] = inner - Vector3.up * halfThickness;
				vertices[columns * 3 + i] = outer - Vector3.up * halfThickness;
				vertices[columns * 4 + i] = outer - Vector3.up * halfThickness;
				vertices[columns * 5 + i] = outer + Vector3.up * halfThickness;
				vertices[columns * 6 + i] = inner - Vector3.up * halfThickness;
				vertices[columns * 7 + i] = inner + Vector3.up * halfThickness;
			}

			mesh.vertices = vertices;
			mesh.RecalculateBounds();
		}

		private static void FillEvenly(float[] radii, float minRadius, float maxRadius)
		{
			// Radii are clamped into the mesh ring, with max kept at or above min.
			minRadius = Mathf.Clamp(minRadius, InnerRadius, OuterRadius);
			maxRadius = Mathf.Clamp(maxRadius, minRadius, OuterRadius);

			if (radii.Length == 1)
			{
				// One radius takes the midpoint, 0.35 by default; otherwise both ends are
				// included, so 3 radii give 0.25, 0.35, 0.45.
				radii[0] = (minRadius + maxRadius) * 0.5f;
				return;
			}

			for (int i = 0; i < radii.Length; i++)
				radii[i] = Mathf.Lerp(minRadius, maxRadius, i / (float)(radii.Length - 1));
		}

		private static void SetVertex(Vector3[] vertices, Vector3[] normals, Vector2[] uv, int index, Vector3 vertex, Vector3 normal, Vector2 textureCoordinate)
		{
			vertices[index] = vertex;
			normals[index] = normal;
			uv[index] = textureCoordinate;
		}

		/// <summary>
		/// Emits triangles (a, b, c) and (c, b, d), advancing index by 6.
		/// </summary>
		private static void AddQuad(int[] triangles, ref int index, int a, int b, int c, int d)
		{
			triangles[index++] = a;
			triangles[index++] = b;
			triangles[index++] = c;
			triangles[index++] = c;
			triangles[index++] = b;
			triangles[index++] = d;
		}
	}
}
