/*
 * Drives the result screen. It wires the result UI callbacks to the visualizer and to ResultModel,
 * and uses reactions to keep the 3D flatness view's base point highlights and selection preview in
 * step with the model. Entering the screen first calculates a result for the current measurements.
 * Only after that does it switch the view to transparent, non-orbit mode and show the visualizer,
 * and leaving reverses those steps. Base point selection moves through enter, apply and exit, and
 * a shared error flag decides whether a rejection notice is later swapped back for a prompt.
 * Report capture is a pair: PrepareReportScreenshot forces the surface chart, and
 * RestoreAfterReportScreenshot returns to the chosen visualizer.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using APP.Geometry.Models;
using UI.Elements;
using UniMob;

namespace APP.Geometry.Screens.Result
{
    public class ResultScreen : Libraries.ScreenManager<ScreenType>.Screen
    {
        [SerializeField] private ResultVisualizer _resultVisualizer;

        /// <summary>
        /// Undo actions collected in Initialize: the event unsubscription and each reaction's
        /// Deactivate. OnDestroy runs them.
        /// </summary>
        private Action[] _unBind;
        private ResultUI _resultUI;

        /// <summary>
        /// Set when the collinear-points error is shown. The next selection state change then
        /// replaces that error once with the matching prompt. Entering or leaving selection clears
        /// it.
        /// </summary>
        private bool _isBasePointSelectionErrorVisible;

        /// <summary>
        /// Builds the result UI and sidebar and, while this screen is shown, keeps the views in
        /// step with the result, the base points and the base point selection.
        /// </summary>
        public override void Initialize()
        {
            var localization = Libraries.I18n.Current;
            var resultModel = ResultModel.Instance;

            _resultVisualizer.Initialize();
            // The first callback reads _resultUI, which is assigned before any callback can run,
            // and sets both the visualizer and the UI so the toggle matches. The two recalculation
            // callbacks start their tasks without awaiting them.
            _resultUI = new ResultUI(
                type =>
                {
                    _resultVisualizer.ChangeVisualizer(type);
                    _resultUI.SetVisualizerType(type);
                },
                EnterBasePointSelection,
                ExitBasePointSelection,
                ApplyBasePointSelection,
                () => resultModel.RecalculateWithAutoBaseAsync().Forget(),
                isLower => resultModel.RecalculateWithSupportBaseAsync(isLower).Forget());
            _screenUI = _resultUI;

            _sidebarButtons = new[]
            {
                new ActionButton(() => ScreenManager.SetActive(ScreenType.Measurement),
                    localization.common.sideBarCommon.BackBtn, ActionButton.Color.Blue, true, "", "Back", "buttons/", null, false),
                new ActionButton(() => ToleranceModal.Instance.Show(),
                    localization.setup.sideBarSetup.TolerancesBtn, ActionButton.Color.Blue, true, "", "Tolerance", "buttons/", null, false),
                WebApp.Instance.CreateReportButton(() => ShowReport().Forget())
            };

            // The subscription is paired with its removal as the first entry of _unBind, so
            // OnDestroy detaches it.
            resultModel.OnBasePointSelectionRejected += OnBasePointSelectionRejected;
            _unBind = new Action[]
            {
                () => resultModel.OnBasePointSelectionRejected -= OnBasePointSelectionRejected,
                Atom.Reaction(resultModel.Lifetime, () => (resultModel.Result, ToleranceModel.Instance.Current), state =>
                {
                    // Reapplies the residuals when either the result or the current tolerance
                    // changes, but only while this screen is active. A null result, meaning
                    // nothing has been calculated yet, is skipped.
                    if (state.Result != null && ScreenManager.IsActive(ScreenType.Result))
                        _resultVisualizer.Apply(state.Result.Residuals, state.Result.Max);
                }).Deactivate,
                Atom.Reaction(resultModel.Lifetime, () => resultModel.BasePointIndices, indices =>
                {
                    // Gated on the active screen because OnScreenExit clears the highlights, and a
                    // later model change must not bring them back on another screen.
                    if (ScreenManager.IsActive(ScreenType.Result))
                        FlatnessView.Instance.SetBasePointHighlights(indices);
                }).Deactivate,
                Atom.Reaction(resultModel.Lifetime, () => (resultModel.BasePointSelection, resultModel.CanApplyBasePointSelection), state =>
                {
                    // Unlike the other reactions, this one runs whether or not the screen is
                    // active. The preview and the apply button state follow every change in the
                    // selection stage or in whether it can be applied.
                    FlatnessView.Instance.SetBasePointSelectionPreview(state.BasePointSelection.stage,
                        state.BasePointSelection.candidateIndices, state.BasePointSelection.indicesToReplace);
                    _resultUI.SetBasePointSelectionApplyState(state.BasePointSelection.isEnabled, state.CanApplyBasePointSelection);
                    // Runs after each selection state change, so a visible collinear error gives
                    // way to the prompt for the new stage.
                    RestoreBasePointSelectionNotificationAfterError(state.BasePointSelection.stage);
                }).Deactivate
            };
        }

        /// <summary>
        /// The report page shows the result image, so it is captured first.
        /// </summary>
        private static async UniTask ShowReport()
        {
            await WebApp.Instance.CreateResultImage();
            WebApp.Instance.ShowReport();
        }

        public override async Cysharp.Threading.Tasks.UniTaskVoid OnScreenEnter()
        {
            base.OnScreenEnter();

            // When no result can be calculated, the view is left unchanged and the visualizer
            // stays hidden.
            if (!await ResultModel.Instance.CalculateResultForCurrentMeasurements())
            {
                return;
            }

            // The calculation is awaited, so the user may have left meanwhile. Setting up the view
            // then would override the state of the next screen.
            if (!ScreenManager.IsActive(ScreenType.Result))
            {
                return;
            }

            FlatnessView.Instance.SetActiveOrbitCamera(false);
            FlatnessView.Instance.SetTransparent(true);
            FlatnessView.Instance.SetBasePointHighlights(ResultModel.Instance.BasePointIndices);
            _resultVisualizer.Show();
        }

        /// <summary>
        /// Returns false if no result can be calculated. Otherwise it leaves base point selection,
        /// sets the same view as on entry and shows the surface chart. It then waits 1500 ms before
        /// returning true. RestoreAfterReportScreenshot undoes the chart switch.
        /// </summary>
        public async Cysharp.Threading.Tasks.UniTask<bool> PrepareReportScreenshot()
        {
            if (!await ResultModel.Instance.CalculateResultForCurrentMeasurements())
            {
                return false;
            }

            ExitBasePointSelection();
            FlatnessView.Instance.SetActiveOrbitCamera(false);
            FlatnessView.Instance.SetTransparent(true);
            FlatnessView.Instance.SetBasePointHighlights(ResultModel.Instance.BasePointIndices);
            _resultVisualizer.ShowSurfaceChartForReportCapture();
            _resultUI.SetVisualizerType(ResultVisualizerType.SurfaceChart);

            await Cysharp.Threading.Tasks.UniTask.Delay(1500);

            return true;
        }

        public void RestoreAfterReportScreenshot()
        {
            _resultVisualizer.RestoreAfterReportCapture();
            // The UI toggle is set from the visualizer's restored type, not from a stored value,
            // so the two cannot disagree.
            _resultUI.SetVisualizerType(_resultVisualizer.CurrentType);
        }

        public override Cysharp.Threading.Tasks.UniTaskVoid OnScreenExit()
        {
            // Capture is restored first in case the screen is left between prepare and restore.
            // The shared view then goes back to orbit and opaque, with no highlights and an empty
            // preview.
            _resultVisualizer.RestoreAfterReportCapture();
            ExitBasePointSelection();
            _resultVisualizer.Hide();

            FlatnessView.Instance.SetActiveOrbitCamera(true);
            FlatnessView.Instance.SetTransparent(false);
            FlatnessView.Instance.SetBasePointHighlights(Array.Empty<int>());
            FlatnessView.Instance.SetBasePointSelectionPreview(BasePointSelectionStage.None,
                Array.Empty<int>(),
                Array.Empty<int>());

            return base.OnScreenExit();
        }

        /// <summary>
        /// Selection happens on a top view of the height columns. The error flag is reset so that
        /// an old rejection is not replaced later.
        /// </summary>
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
            // Passing null to the notification helper clears the prompt.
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
            // On failure, selection mode stays on and the prompt changes to ask for points to
            // replace, so the user continues instead of starting over.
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
            // Acts once per error: it returns unless an error is showing and selection mode is
            // still on. It then clears the flag and shows the replace prompt in the
            // SelectBasePointsToReplace stage, and the plain prompt in any other stage.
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

        /// <summary>
        /// Every notice here uses the key "select-base-point", so Clear removes whatever this
        /// screen added under it. Null or empty text clears instead of adding.
        /// </summary>
        private void ShowNotificationSelectionBasePoint(string text, global::UI.Elements.Notifications.Type type = global::UI.Elements.Notifications.Type.Info)
        {
            if (string.IsNullOrEmpty(text))
            {
                Screens.ScreenManager.Instance.Notifications.Clear("select-base-point");
                return;
            }

            Screens.ScreenManager.Instance.Notifications.AddItem(type, text, "select-base-point");
        }

        private void OnDestroy()
        {
            // The null check makes destruction before Initialize a no-op, and clearing the array
            // afterwards keeps a second call from running the actions again.
            foreach (var action in _unBind ?? Array.Empty<Action>())
            {
                action?.Invoke();
            }
            _unBind = null;
        }
    }
}
