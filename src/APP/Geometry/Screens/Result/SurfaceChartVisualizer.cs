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

        private ResultVisualizer _resultVisualizer;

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
        }

        public void SaveCameraViewForReportCapture() => _cam.SaveView();

        public void PrepareForReportCapture() => _cam.SetViewDirection(REPORT_VIEW_DIRECTION);

        public void RestoreCameraViewAfterReportCapture() => _cam.RestoreSavedView();
    }
}
