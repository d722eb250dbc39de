using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using APP.Geometry.Models;
using UI.Elements;

namespace APP.Geometry.Screens.Result
{
    public class ResultScreen : Libraries.ScreenManager<ScreenType>.Screen
    {
        [SerializeField] private ResultVisualizer _resultVisualizer;

        private Action[] _unBind;
        private ResultUI _resultUI;

        private bool _isBasePointSelectionErrorVisible;

        /// <summary>
        /// The calculation is awaited, and the user may leave meanwhile, so the screen is checked
        /// again before the view is changed.
        /// </summary>
        public override async Cysharp.Threading.Tasks.UniTaskVoid OnScreenEnter()
        {
            base.OnScreenEnter();

            if (!await ResultModel.Instance.CalculateResultForCurrentMeasurements())
            {
                return;
            }

            // Skips the view changes if another screen became active during the calculation.
            if (!ScreenManager.IsActive(ScreenType.Result))
            {
                return;
            }

            FlatnessView.Instance.SetActiveOrbitCamera(false);
            FlatnessView.Instance.SetTransparent(true);
            FlatnessView.Instance.SetBasePointHighlights(ResultModel.Instance.BasePointIndices);
            _resultVisualizer.Show();
        }

        public async Cysharp.Threading.Tasks.UniTask<bool> PrepareReportScreenshot()
        {
            if (!await ResultModel.Instance.CalculateResultForCurrentMeasurements())
            {
                return false;
            }

            // Selection mode is left first so the capture shows the surface chart, not the top
            // view used while picking points.
            ExitBasePointSelection();
            FlatnessView.Instance.SetActiveOrbitCamera(false);
            FlatnessView.Instance.SetTransparent(true);
            FlatnessView.Instance.SetBasePointHighlights(ResultModel.Instance.BasePointIndices);
            _resultVisualizer.ShowSurfaceChartForReportCapture();
            _resultUI.SetVisualizerType(ResultVisualizerType.SurfaceChart);

            // Waits 1.5 s so the chart can render before the caller takes the screenshot.
            await Cysharp.Threading.Tasks.UniTask.Delay(1500);

            return true;
        }

        /// <summary>
        /// Switches the UI back to whatever visualizer type was current before the capture.
        /// </summary>
        public void RestoreAfterReportScreenshot()
        {
            _resultVisualizer.RestoreAfterReportCapture();
            _resultUI.SetVisualizerType(_resultVisualizer.CurrentType);
        }

        public override Cysharp.Threading.Tasks.UniTaskVoid OnScreenExit()
        {
            // Restoring the capture state first lets exit clean up from a screenshot that was
            // never restored.
            _resultVisualizer.RestoreAfterReportCapture();
            ExitBasePointSelection();
            _resultVisualizer.Hide();

            FlatnessView.Instance.SetActiveOrbitCamera(true);
            FlatnessView.Instance.SetTransparent(false);
            FlatnessView.Instance.SetBasePointHighlights(Array.Empty<int>());
            // Empty arrays clear both the highlights and the selection preview so none carry over
            // to other screens.
            FlatnessView.Instance.SetBasePointSelectionPreview(BasePointSelectionStage.None,
                Array.Empty<int>(),
                Array.Empty<int>());

            return base.OnScreenExit();
        }

        private void EnterBasePointSelection()
        {
            ResultModel.Instance.EnterBasePointSelectionMode();
            _resultVisualizer.ChangeVisualizer(ResultVisualizerType.HeightColumn);
            _resultVisualizer.SetHeightColumnTopView();
            _isBasePointSelectionErrorVisible = false;
            ShowNotificationSelectionBasePoint(Libraries.I18n.Current.geometry.SelectBasePoint);
        }

        private void ExitBasePointSelection()
        {
            ResultModel.Instance.SetBasePointSelectionMode(false);
            _resultVisualizer.RestoreHeightColumnView();
            _isBasePointSelectionErrorVisible = false;
            ShowNotificationSelectionBasePoint(null);
        }

        private void ApplyBasePointSelection()
        {
            ApplyBasePointSelectionAsync().Forget();
        }

        private async Cysharp.Threading.Tasks.UniTask ApplyBasePointSelectionAsync()
        {
            // A failed apply leaves selection mode open and asks the user for points to replace.
            var isApplied = await ResultModel.Instance.ApplyBasePointSelection();
            if (!isApplied)
            {
                ShowNotificationSelectionBasePoint(Libraries.I18n.Current.geometry.SelectBasePointReplace);
                return;
            }

            ExitBasePointSelection();
        }

        private void OnBasePointSelectionRejected()
        {
            _isBasePointSelectionErrorVisible = true;
            ShowNotificationSelectionBasePoint(
                Libraries.I18n.Current.geometry.CollinearBasePoints,
                global::UI.Elements.Notifications.Type.Error);
        }

        private void RestoreBasePointSelectionNotificationAfterError(BasePointSelectionStage stage)
        {
            // Restores the hint only while an error is on screen and selection is still active, so
            // the hint does not come back after leaving.
            if (!_isBasePointSelectionErrorVisible || !ResultModel.Instance.IsBasePointSelectionMode)
            {
                return;
            }

            _isBasePointSelectionErrorVisible = false;
            ShowNotificationSelectionBasePoint(
                stage == BasePointSelectionStage.SelectBasePointsToReplace
                    ? Libraries.I18n.Current.geometry.SelectBasePointReplace
                    : Libraries.I18n.Current.geometry.SelectBasePoint);
        }

        private void ShowNotificationSelectionBasePoint(string text, global::UI.Elements.Notifications.Type type = global::UI.Elements.Notifications.Type.Info)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Null or empty text removes the "select-base-point" notification, and that same
                // key is used for every message here.
                ScreenManager.Instance.Notifications.Clear("select-base-point");
                return;
            }

            ScreenManager.Instance.Notifications.AddItem(type, text, "select-base-point");
        }

        private void OnDestroy()
        {
            foreach (var action in _unBind)
            {
                action?.Invoke();
            }
            _unBind = null;
        }
    }
}
