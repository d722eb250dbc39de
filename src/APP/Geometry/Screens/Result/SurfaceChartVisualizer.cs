using System.Collections.Generic;
using APP.Geometry.Models;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace APP.Geometry.Screens.Result
{
    /// <summary>
    /// Shows the residuals as a surface through its own orbit camera; the report capture looks at
    /// it from a fixed oblique view and then gives the user's view back.
    /// </summary>
    public class SurfaceChartVisualizer : MonoBehaviour, IResultVisualizer
    {
        private static readonly Vector3 REPORT_VIEW_DIRECTION = new Vector3(1f, -1f, 1f);

        [SerializeField] private OrbitCamera _cam;
        [SerializeField] private float _maxHeight = 0.15f;  // the height columns' maximum [m]

        private ResultVisualizer _resultVisualizer;
        private Mesh _mesh;

        public ResultVisualizerType Type => ResultVisualizerType.SurfaceChart;

        /// <summary>
        /// Residuals indexed [v, h] as last applied, and the maximum the surface is scaled to.
        /// </summary>
        public float[,] Data { get; private set; }
        public float MaxDz { get; private set; }
        public bool IsVisible { get; private set; }

        public void Initialize(ResultVisualizer resultVisualizer)
        {
            _resultVisualizer = resultVisualizer;
        }

        public UniTaskVoid Show()
        {
            IsVisible = true;
            gameObject.SetActive(true);
            _cam.SetActive(true);
            return default;
        }

        public UniTaskVoid Hide()
        {
            IsVisible = false;
            _cam.SetActive(false);
            gameObject.SetActive(false);
            return default;
        }

        public void Apply(float[,] data, float maxDz)
        {
            Data = data;
            MaxDz = maxDz;

            // One vertex per grid point, at the point raised by its residual as the height columns
            // scale theirs (the largest |dz| reaches _maxHeight), and two triangles per cell whose
            // four points are all measured.
            var grid = FlatnessView.Instance.PointsGrid;
            var measured = MeasurementModel.Instance.MeasurementPoints;
            int rows = data.GetLength(0);
            int columns = data.GetLength(1);
            float scale = _maxHeight / Mathf.Max(maxDz, HeightColumnVisualizer.HEIGHT_INDICATOR_VISIBLE_EPSILON);
            var vertices = new Vector3[rows * columns];
            var triangles = new List<int>();

            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    int i = y * columns + x;
                    vertices[i] = transform.InverseTransformPoint(grid[y][x].Position) + Vector3.up * (data[y, x] * scale);
                    if (x == 0 || y == 0 || measured[y][x] == null || measured[y][x - 1] == null ||
                        measured[y - 1][x] == null || measured[y - 1][x - 1] == null)
                        continue;
                    // Clockwise seen from above (h runs towards -x, v towards +z), so the faces look up.
                    triangles.AddRange(new[] { i - columns - 1, i - columns, i, i - columns - 1, i, i - 1 });
                }
            }

            if (_mesh == null)
                GetComponent<MeshFilter>().sharedMesh = _mesh = new Mesh();
            // Cleared first, so a smaller grid's vertices never meet the previous triangles.
            _mesh.Clear();
            _mesh.vertices = vertices;
            _mesh.triangles = triangles.ToArray();
            _mesh.RecalculateNormals();
        }

        public void SaveCameraViewForReportCapture() => _cam.SaveView();

        public void PrepareForReportCapture() => _cam.SetViewDirection(REPORT_VIEW_DIRECTION);

        public void RestoreCameraViewAfterReportCapture() => _cam.RestoreSavedView();
    }
}
