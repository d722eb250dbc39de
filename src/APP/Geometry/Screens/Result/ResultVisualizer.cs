/*
 * Switches the result screen between a height-column view and a surface-chart view, and feeds
 * whichever one is current with the residual grid and maximum from ResultModel. Initialize must
 * run first: it builds the type-to-visualizer map, makes the height column current, hands both
 * visualizers this object, and starts a reaction that pushes the current measurement point and
 * whether a result exists into Data.IsValid. Show and ChangeVisualizer reapply the stored result
 * before showing, so the newly shown view gets the latest residuals whenever a result exists.
 * Report capture temporarily forces the surface chart and remembers the previous type, so
 * RestoreAfterReportCapture can switch back.
 */
using System;
using System.Collections.Generic;
using APP.Geometry.Models;
using UniMob;
using UnityEngine;

namespace APP.Geometry.Screens.Result
{
    public class ResultVisualizer : MonoBehaviour
    {
        [Header("Visualizers")]
        [SerializeField] private HeightColumnVisualizer _heightColumnVisualizer;
        [SerializeField] private SurfaceChartVisualizer _surfaceChartVisualizer;

        /// <summary>
        /// Filled only by Initialize; ChangeVisualizer and every other lookup need Initialize to
        /// have run first.
        /// </summary>
        private Dictionary<ResultVisualizerType, IResultVisualizer> _visualizers;
        private IResultVisualizer _currentVisualizer;
        private ResultVisualizerType _currentVisualizerType;
        /// <summary>
        /// Null while no report capture is pending; otherwise it holds the type to return to once
        /// capture ends.
        /// </summary>
        private ResultVisualizerType? _reportCaptureVisualizerType;

        public ResultVisualizerType CurrentType => _currentVisualizerType;

        public VisualizerData Data { get; } = new VisualizerData();

        public void Initialize()
        {
            _visualizers = new Dictionary<ResultVisualizerType, IResultVisualizer>
            {
                { ResultVisualizerType.HeightColumn, _heightColumnVisualizer },
                { ResultVisualizerType.SurfaceChart, _surfaceChartVisualizer }
            };

            // The height column is the starting view; this lookup works only because the
            // dictionary was just built.
            _currentVisualizer = _visualizers[ResultVisualizerType.HeightColumn];
            _currentVisualizerType = ResultVisualizerType.HeightColumn;
            _heightColumnVisualizer.Initialize(this);
            _surfaceChartVisualizer.Initialize(this);

            // Base point selection mode is watched too, since it decides whether the current
            // point is highlighted.
            Atom.Reaction(ResultModel.Instance.Lifetime,
                () => (MeasurementModel.Instance.CurrentMeasurementPoint, ResultModel.Instance.Result != null,
                    ResultModel.Instance.IsBasePointSelectionMode),
                state => Data.IsValid.Invoke((state.Item1, state.Item2)));
        }

        public void Show()
        {
            ApplyCurrentResult();
            _currentVisualizer.Show();
        }

        public void Hide() => _currentVisualizer.Hide();

        /// <summary>
        /// Sends raw data to the current visualizer only; a later switch replaces it with
        /// ResultModel's result through ApplyCurrentResult.
        /// </summary>
        public void Apply(float[,] data, float maxDz) => _currentVisualizer.Apply(data, maxDz);

        public Color GetStatusColor(Tolerance.Status st, float signedValue) => ToleranceModel.Instance.GetStatusColor(st, signedValue);

        public void ChangeVisualizer(ResultVisualizerType type)
        {
            // Asking for the type already shown returns at once, so the view is not hidden,
            // re-shown or given new data.
            if (_currentVisualizer != null && _currentVisualizer.Type == type) return;

            if (_visualizers.TryGetValue(type, out var visualizer))
            {
                // The old view is hidden before the swap, so only one visualizer is visible at a
                // time.
                _currentVisualizer.Hide();
                _currentVisualizer = visualizer;
                _currentVisualizerType = type;
                ApplyCurrentResult();
                _currentVisualizer.Show();
            }
            else
            {
                Debug.LogWarning($"Visualizer of type {type} not found.");
            }
        }

        public void SetHeightColumnTopView()
        {
            _heightColumnVisualizer.SetTopDownView();
        }

        /// <summary>
        /// Prepares a dedicated surface camera view for report capture.
        /// </summary>
        public void ShowSurfaceChartForReportCapture()
        {
            // The ??= keeps the first saved type, so a second call before a restore still returns
            // to the original view and not to SurfaceChart.
            _reportCaptureVisualizerType ??= _currentVisualizerType;

            ChangeVisualizer(ResultVisualizerType.SurfaceChart);
            // Needed because ChangeVisualizer returns early when the surface chart is already
            // current, which would otherwise leave it with old data.
            ApplyCurrentResult();

            // The camera view is saved before PrepareForReportCapture moves it, so the restore has
            // the earlier view.
            _surfaceChartVisualizer.SaveCameraViewForReportCapture();
            _surfaceChartVisualizer.PrepareForReportCapture();
        }

        /// <summary>
        /// Restores the camera and visualizer that were active before report export capture changed the view.
        /// </summary>
        public void RestoreAfterReportCapture()
        {
            if (_reportCaptureVisualizerType == null) return;

            var type = _reportCaptureVisualizerType.Value;
            _surfaceChartVisualizer.RestoreCameraViewAfterReportCapture();
            // Cleared before the switch back, so the next capture records the type active at that
            // time.
            _reportCaptureVisualizerType = null;

            if (_currentVisualizerType != type)
                ChangeVisualizer(type);
        }

        public void RestoreHeightColumnView()
        {
            _heightColumnVisualizer.RestoreCameraView();
        }

        private void ApplyCurrentResult()
        {
            var result = ResultModel.Instance.Result;
            // With no result, the current visualizer keeps whatever data it last had.
            if (result == null) return;

            _currentVisualizer.Apply(result.Residuals, result.Max);
        }

        /// <summary>
        /// What the visualizers watch while shown.
        /// </summary>
        public sealed class VisualizerData
        {
            /// <summary>
            /// The current measurement point and whether a result exists.
            /// </summary>
            public Signal<((int, int) pos, bool)> IsValid { get; } = new Signal<((int, int) pos, bool)>();
        }

        /// <summary>
        /// A small multicast event: Invoke with no listeners does nothing.
        /// </summary>
        public sealed class Signal<T>
        {
            private Action<T> _listeners;

            /// <summary>
            /// Returns the action that unsubscribes the listener.
            /// </summary>
            public Action Subscribe(Action<T> listener)
            {
                _listeners += listener;
                // By delegate rules this removes one occurrence, so a listener added twice needs
                // both returned actions to be called.
                return () => _listeners -= listener;
            }

            public void Invoke(T value) => _listeners?.Invoke(value);
        }
    }
}
