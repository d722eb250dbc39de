/*
 * Turns a 2D array of measured height deviations into 3D columns on the shared flatness point
 * grid, sized relative to the largest absolute deviation and colored by tolerance status, and
 * builds a value axis grid beside them. Initialize must run first to capture the FlatnessView
 * singleton and the point prefab's resting offset. Apply then writes each point's target column
 * into StoredScaleY/StoredPosZ and either snaps to it or tweens toward it when the map is already
 * showing. Show and Hide switch points between height map and normal mode, reset columns to zero,
 * and drive the orbit camera and value grid. The value grid's vertical mapping is measured from
 * the target tips of the extreme columns, so the axis lines up with the drawn geometry.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using APP.Geometry.Models;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace APP.Geometry.Screens.Result
{
    public class HeightColumnVisualizer : MonoBehaviour, IResultVisualizer
    {
        [field: SerializeField] public ResultVisualizerType Type { get; }
        [SerializeField] private float _maxHeight = 0.15f;  // 최대 높이 제한 [m]
        [SerializeField] private ResultYAxisGrid _valueGrid;
        [SerializeField] private OrbitCamera _cam;
        /// <summary>
        /// World-space margin added to each side of the platform bounds before the camera frames
        /// them; BuildCameraFrameBounds doubles it because Bounds.Expand grows the total size.
        /// </summary>
        [SerializeField] private float _cameraFrameExtraExtent = 0.35f;

        private const string COLOR_PROP = "_BaseColor";
        /// <summary>
        /// Gap between the far end of a column and its label along local z, used by GetTargetTextZ.
        /// </summary>
        private const float HEIGHT_LABEL_OFFSET = 0.008f;
        /// <summary>
        /// Shared threshold: scales at or below it hide the column, and values or offsets at or
        /// below it count as zero in the axis mapping.
        /// </summary>
        internal const float HEIGHT_INDICATOR_VISIBLE_EPSILON = 0.000001f;
        /// <summary>
        /// Unsubscribe action returned by the IsValid subscription in Show; Hide invokes and clears
        /// it.
        /// </summary>
        private Action _unBindLifeTime;
        /// <summary>
        /// Snapshot of one point's start and target column scale, column z and label z for a single
        /// tween; ApplyAnimationFrame interpolates between them.
        /// </summary>
        private readonly struct AnimData
        {
            public readonly FlatnessView.Point Point;
            public readonly float StartScaleY;
            public readonly float TargetScaleY;
            public readonly float StartPosZ;
            public readonly float TargetPosZ;
            public readonly float StartTextZ;
            public readonly float TargetTextZ;

            public AnimData(
                FlatnessView.Point point,
                float startScaleY,
                float targetScaleY,
                float startPosZ,
                float targetPosZ,
                float startTextZ,
                float targetTextZ)
            {
                Point = point;
                StartScaleY = startScaleY;
                TargetScaleY = targetScaleY;
                StartPosZ = startPosZ;
                TargetPosZ = targetPosZ;
                StartTextZ = startTextZ;
                TargetTextZ = targetTextZ;
            }
        }

        /// <summary>
        /// True between Show and Hide; when false, Apply only stores targets and keeps the columns
        /// collapsed.
        /// </summary>
        private bool _isHeightMapVisible;
        /// <summary>
        /// Set by SetTopDownView so the value grid stays hidden until RestoreCameraView, even if
        /// something else asks to show it.
        /// </summary>
        private bool _isValueGridHiddenForTopView;
        private ResultVisualizer _resultVisualizer;
        private FlatnessView _flatnessView;
        /// <summary>
        /// Local position of the point prefab's first child; its z is the resting column position
        /// used whenever a column is collapsed.
        /// </summary>
        private Vector3 _pointDefaultPosition;
        /// <summary>
        /// Point currently marked as the measurement cursor, so the mark can be removed when the
        /// cursor moves or is cleared.
        /// </summary>
        private FlatnessView.Point _highlightedPoint;
        /// <summary>
        /// Reused per tween; it is cleared and refilled by each animation, so starting a new one
        /// replaces the old point list.
        /// </summary>
        private readonly List<AnimData> _animDatas = new();
        /// <summary>
        /// The one running column tween; every path that starts or collapses columns stops it first
        /// so two tweens never write the same transforms.
        /// </summary>
        private Tween _currentTween;
        /// <summary>
        /// Cancels the awaits inside a pending Show when Show or Hide is called again.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;

        /// <summary>
        /// Must be called before Apply or Show; caches the FlatnessView singleton and hands the
        /// value grid the TextMeshPro found on the point prefab's first child.
        /// </summary>
        public void Initialize(ResultVisualizer resultVisualizer)
        {
            _flatnessView = FlatnessView.Instance;
            _resultVisualizer = resultVisualizer;
            _pointDefaultPosition = _flatnessView.PointPrefab.GetChild(0).localPosition;
            _valueGrid.Initialize(_flatnessView.PointPrefab.GetChild(0).GetComponent<TextMeshPro>());
            _valueGrid.SetVisible(false);
        }

        /// <summary>
        /// Uses the data's own largest absolute value as the normalization extent, not the maxDz
        /// argument. Example: measured values -1 and 2 give axisExtent 2, so a value of -1 gets
        /// half of _maxHeight.
        /// </summary>
        public void Apply(float[,] data, float maxDz)
        {
            GetDataRange(data, out float dataMin, out float dataMax);
            float axisExtent = Mathf.Max(Mathf.Abs(dataMin), Mathf.Abs(dataMax));
            // Tweening only makes sense when the columns are on screen; otherwise each point is
            // written immediately below.
            bool canAnimate = _isHeightMapVisible && gameObject.activeInHierarchy;
            bool hasResultUpdate = false;

            int rows = data.GetLength(0);
            int columns = data.GetLength(1);

            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    var point = _flatnessView.PointsGrid[y][x];
                    // Cells with no measurement point in MeasurementModel become null, which Apply
                    // renders as a zero-height column in the unmeasured color.
                    float? dz = IsMeasuredPoint(x, y) ? data[y, x] : (float?)null;
                    // The point-level Apply always stores new targets; hasResultUpdate records
                    // whether any target actually changed, to skip an empty tween.
                    hasResultUpdate |= Apply(point, dz, axisExtent, !canAnimate);
                }
            }

            // The update tween starts from each column's current transform, so a change
            // mid-animation continues smoothly toward the new targets.
            if (canAnimate && hasResultUpdate)
                PlayResultUpdateAnimation();

            // Rebuilt on every Apply so the axis labels and heights follow the new data range.
            UpdateValueGrid(data, dataMin, dataMax);

            if (gameObject.activeInHierarchy)
                UpdateSelectedPointHighlight();
        }

        /// <summary>
        /// Stops any earlier Show, marks the map visible, collapses every column, waits one frame,
        /// then grows columns over a 0.3 s tween before framing the camera and showing the value
        /// grid.
        /// </summary>
        public async UniTaskVoid Show()
        {
            _cts?.Cancel();
            _cts = new System.Threading.CancellationTokenSource();
            var ct = _cts.Token;

            _isHeightMapVisible = true;
            gameObject.SetActive(true);
            // Re-evaluates the current point highlight whenever the IsValid data emits.
            _unBindLifeTime = _resultVisualizer.Data.IsValid.Subscribe(OnHighlightStateChanged);

            if (_currentTween.isAlive)
                _currentTween.Stop();

            SetHeightMapVisualState(true);
            // Columns start from zero so PlayVisibleAnimation has a known start state.
            CollapseHeightIndicators();
            _cam.SetActive(true);
            // Throws on cancellation if Hide or another Show runs in the meantime, which ends this
            // call before the tween starts.
            await UniTask.Yield(cancellationToken: ct);

            PlayVisibleAnimation();
            // Waits for the 0.3 s grow tween so the camera is framed and the grid shown against
            // final column heights.
            await UniTask.Delay(TimeSpan.FromSeconds(0.3d), cancellationToken: ct);
            _cam.SetActive(true);
            // BuildCameraFrameBounds uses the platform renderer bounds plus
            // _cameraFrameExtraExtent on each side.
            _cam.RecalculateDistance(BuildCameraFrameBounds());
            SetValueGridVisible(true);

            if (ResultModel.Instance.IsBasePointSelectionMode)
                ClearSelectedPointHighlight();
            else
                UpdateSelectedPointHighlight();
        }

        private void OnHighlightStateChanged((ValueTuple<int, int> pos, bool) _)
        {
            UpdateSelectedPointHighlight();
        }

        /// <summary>
        /// Runs synchronously: cancels a pending Show, drops the highlight and subscription, turns
        /// off camera and grid, stops any tween, then snaps every column to zero before
        /// deactivating.
        /// </summary>
        public UniTaskVoid Hide()
        {
            _cts?.Cancel();
            _cts = new System.Threading.CancellationTokenSource();

            _isHeightMapVisible = false;
            ClearSelectedPointHighlight();
            // Null after a previous Hide, so repeated Hide calls do not unsubscribe twice.
            _unBindLifeTime?.Invoke();
            _unBindLifeTime = null;
            _cam.SetActive(false);
            SetValueGridVisible(false);

            if (_currentTween.isAlive)
                _currentTween.Stop();

            SetHeightMapVisualState(false);
            // Snaps columns down instead of tweening, because the object is deactivated right
            // after.
            CollapseHeightIndicators();
            gameObject.SetActive(false);
            return default;
        }

        private void PlayVisibleAnimation()
        {
            PlayAnimation(true);
        }

        /// <summary>
        /// Tweens each column from its current scale and position to the targets stored by the
        /// latest Apply.
        /// </summary>
        private void PlayResultUpdateAnimation()
        {
            if (_currentTween.isAlive)
                _currentTween.Stop();

            _animDatas.Clear();

            for (int z = 0; z < _flatnessView.VerticalSize; z++)
            {
                for (int x = 0; x < _flatnessView.HorizontalSize; x++)
                {
                    var flatnessPoint = _flatnessView.PointsGrid[z][x];
                    var indicatorTransform = flatnessPoint.HeightIndicator;

                    if (indicatorTransform == null)
                        continue;

                    // Label target is recomputed from the stored targets because points do not
                    // store a label z.
                    _animDatas.Add(new AnimData(
                        flatnessPoint,
                        indicatorTransform.localScale.y,
                        flatnessPoint.StoredScaleY,
                        indicatorTransform.localPosition.z,
                        flatnessPoint.StoredPosZ,
                        flatnessPoint.TmpTransform.localPosition.z,
                        GetTargetTextZ(flatnessPoint.StoredPosZ, flatnessPoint.StoredScaleY)));
                }
            }

            // Nothing to tween when no point has a height indicator; _currentTween then stays
            // stopped.
            if (_animDatas.Count == 0)
                return;

            // Drives t from 0 to 1 over 0.3 s with OutCubic; the callback lerps every AnimData
            // entry each frame.
            _currentTween = Tween.Custom(
                    _flatnessView.transform, 0f, 1f, 0.3f,
                    (_, t) => ApplyAnimationFrame(t),
                    Ease.OutCubic)
                .OnComplete(() =>
                {
                    // Snaps each point to its exact target at the end so easing rounding does not
                    // leave a residual offset.
                    foreach (var data in _animDatas)
                        ApplyPointState(
                            data.Point,
                            data.TargetScaleY,
                            data.TargetPosZ,
                            data.TargetTextZ);
                });
        }

        /// <summary>
        /// With visible true, columns grow from zero at the resting z toward the stored targets;
        /// with false, they shrink from the current state to zero. On completion each point's
        /// height map mode is set to match.
        /// </summary>
        private void PlayAnimation(bool visible)
        {
            if (_currentTween.isAlive)
                _currentTween.Stop();

            _animDatas.Clear();

            for (int z = 0; z < _flatnessView.VerticalSize; z++)
            {
                for (int x = 0; x < _flatnessView.HorizontalSize; x++)
                {
                    var flatnessPoint = _flatnessView.PointsGrid[z][x];
                    var indicatorTransform = flatnessPoint.HeightIndicator;
                    var tmpTransform = flatnessPoint.TmpTransform.transform;

                    if (indicatorTransform == null)
                        continue;

                    if (visible)
                        indicatorTransform.gameObject.SetActive(true);

                    // Growing starts at scale 0 so the first frame shows nothing; shrinking starts
                    // from wherever the column currently is.
                    float startScaleY = visible ? 0f : indicatorTransform.localScale.y;
                    float startPosZ = visible ? _pointDefaultPosition.z : indicatorTransform.localPosition.z;
                    float startTextZ = visible ? tmpTransform.localPosition.z : tmpTransform.localPosition.z;

                    float targetScaleY = visible ? flatnessPoint.StoredScaleY : 0f;
                    float targetPosZ = visible ? flatnessPoint.StoredPosZ : _pointDefaultPosition.z;
                    float targetTextZ = visible ? GetTargetTextZ(targetPosZ, targetScaleY) : 0f;

                    _animDatas.Add(new AnimData(
                        flatnessPoint,
                        startScaleY,
                        targetScaleY,
                        startPosZ,
                        targetPosZ,
                        startTextZ,
                        targetTextZ));
                }
            }

            // Uses the same 0.3 s OutCubic tween as the result update; Show's delay relies on that
            // duration.
            _currentTween = Tween.Custom(
                    _flatnessView.transform, 0f, 1f, 0.3f,
                    (_, t) => ApplyAnimationFrame(t),
                    Ease.OutCubic)
                .OnComplete(() =>
                {
                    foreach (var data in _animDatas)
                    {
                        bool visibleState = visible;

                        // Background shows only for unfilled points; Filled is active only when
                        // the map is not visible.
                        data.Point.Background.enabled = !data.Point.IsFilled;
                        data.Point.Filled.SetActive(!visibleState);
                        if (!visibleState)
                            data.Point.HeightIndicator.gameObject.SetActive(false);

                        data.Point.SetHeightMapMode(visibleState);
                    }
                });
        }

        /// <summary>
        /// Computes the target column for one point, stores it on the point and, when asked, writes
        /// it at once. Returns true when the stored scale or z changed, compared with
        /// Mathf.Approximately. Points without an indicator or its renderer are skipped and report
        /// no change.
        /// </summary>
        private bool Apply(FlatnessView.Point point, float? dz, float maxDz, bool applyImmediately)
        {
            if (point.HeightIndicator == null || point.HeightIndicatorRenderer == null)
                return false;

            float targetScaleY;
            float targetPosZ;
            float targetTextZ;

            if (dz == null)
            {
                // Missing results get a collapsed column at the resting z and a hidden label.
                point.SetResultMissing(true);
                targetScaleY = 0f;
                targetPosZ = _pointDefaultPosition.z;
                targetTextZ = 0f;
                point.SetHeightIndicatorColor(FlatnessView.Point.UNMEASURED_RESULT_COLOR);
            }
            else
            {
                point.SetResultMissing(false);
                // maxDz 기준으로 정규화, 최대 높이 제한 적용
                float normalizationMax = Mathf.Max(maxDz, HEIGHT_INDICATOR_VISIBLE_EPSILON);
                // Example with _maxHeight 0.15 and maxDz 2: dz -1 gives normalized 0.5 and height
                // 0.075; dz 2 gives height 0.15. The cap at 1.1 × _maxHeight limits values beyond
                // the extent.
                float normalized = Mathf.Abs(dz.Value) / normalizationMax;
                float limited = normalized * _maxHeight;
                float height = Mathf.Min(limited, _maxHeight * 1.1f);  // 약간의 여유 추가

                // A small floor keeps a measured zero above the visibility epsilon, so it still
                // shows a thin column.
                targetScaleY = Mathf.Max(0.0001f, height);
                // Positive values extend toward negative local z and negative ones the other way,
                // with a fixed 0.02 shift. Example: dz -1 at height 0.075 gives z 0.055 and label
                // z 0.055 - 0.075 - 0.008 = -0.028; dz 2 gives z -0.15 and label z -0.308.
                targetPosZ = dz >= 0 ? -height : height - 0.02f;
                targetTextZ = GetTargetTextZ(targetPosZ, targetScaleY);

                var color = point.GetResultColor(_resultVisualizer.GetStatusColor(
                    ToleranceModel.Instance.GetStatus(dz.Value), dz.Value));

                point.SetHeightIndicatorColor(color);
            }

            bool updated = !Mathf.Approximately(point.StoredScaleY, targetScaleY) ||
                           !Mathf.Approximately(point.StoredPosZ, targetPosZ);
            point.StoredScaleY = targetScaleY;
            point.StoredPosZ = targetPosZ;

            // While the map is hidden, immediate application keeps columns collapsed even though
            // the real targets were stored for the next Show.
            if (applyImmediately)
            {
                ApplyPointState(
                    point,
                    _isHeightMapVisible ? targetScaleY : 0f,
                    _isHeightMapVisible ? targetPosZ : _pointDefaultPosition.z,
                    _isHeightMapVisible ? targetTextZ : 0f);
            }

            return updated;
        }

        /// <summary>
        /// Switches every point between height map mode and normal display; Filled markers are
        /// shown only outside the map and only for filled points.
        /// </summary>
        private void SetHeightMapVisualState(bool visible)
        {
            if (_flatnessView.PointsGrid == null)
                return;

            for (int z = 0; z < _flatnessView.PointsGrid.Length; z++)
            {
                for (int x = 0; x < _flatnessView.PointsGrid[z].Length; x++)
                {
                    var point = _flatnessView.PointsGrid[z][x];

                    point.Background.enabled = !point.IsFilled;

                    point.Filled.SetActive(!visible && point.IsFilled);

                    point.SetHeightMapMode(visible);
                }
            }
        }

        /// <summary>
        /// Snaps every point's column to zero height at the resting z with the label reset, without
        /// tweening.
        /// </summary>
        private void CollapseHeightIndicators()
        {
            if (_flatnessView.PointsGrid == null)
                return;

            for (int z = 0; z < _flatnessView.PointsGrid.Length; z++)
            {
                for (int x = 0; x < _flatnessView.PointsGrid[z].Length; x++)
                    ApplyPointState(
                        _flatnessView.PointsGrid[z][x],
                        0f,
                        _pointDefaultPosition.z,
                        0f);
            }
        }

        /// <summary>
        /// Per-frame tween callback; LerpUnclamped lets any overshoot from the easing curve pass
        /// through rather than clipping.
        /// </summary>
        private void ApplyAnimationFrame(float t)
        {
            foreach (var animData in _animDatas)
            {
                var indicatorTransform = animData.Point.HeightIndicator;
                var localScale = indicatorTransform.localScale;
                localScale.y = Mathf.LerpUnclamped(animData.StartScaleY, animData.TargetScaleY, t);
                indicatorTransform.localScale = localScale;
                // Columns at near-zero scale are deactivated so flat or collapsed points draw
                // nothing.
                indicatorTransform.gameObject.SetActive(localScale.y > HEIGHT_INDICATOR_VISIBLE_EPSILON);

                var localPosition = indicatorTransform.localPosition;
                localPosition.z = Mathf.LerpUnclamped(animData.StartPosZ, animData.TargetPosZ, t);
                indicatorTransform.localPosition = localPosition;

                var textPosition = animData.Point.TmpTransform.localPosition;
                textPosition.z = Mathf.LerpUnclamped(animData.StartTextZ, animData.TargetTextZ, t);
                animData.Point.TmpTransform.localPosition = textPosition;
            }
        }

        /// <summary>
        /// Writes one point's column scale, column z and label z directly; shared by snap paths and
        /// tween completion.
        /// </summary>
        private void ApplyPointState(FlatnessView.Point point, float scaleY, float posZ, float textZ)
        {
            var indicatorTransform = point.HeightIndicator;
            if (indicatorTransform == null)
                return;

            var localScale = indicatorTransform.localScale;
            localScale.y = scaleY;
            indicatorTransform.localScale = localScale;
            indicatorTransform.gameObject.SetActive(scaleY > HEIGHT_INDICATOR_VISIBLE_EPSILON);

            var localPosition = indicatorTransform.localPosition;
            localPosition.z = posZ;
            indicatorTransform.localPosition = localPosition;

            var textPosition = point.TmpTransform.localPosition;
            textPosition.z = textZ;
            point.TmpTransform.localPosition = textPosition;
        }

        /// <summary>
        /// Places the label just past the far end of the column along local z; a zero scale puts
        /// the label back at 0.
        /// </summary>
        private static float GetTargetTextZ(float posZ, float scaleY)
        {
            return scaleY > 0f ? posZ - scaleY - HEIGHT_LABEL_OFFSET : 0f;
        }

        /// <summary>
        /// Highlights the point at MeasurementModel's current measurement position. Base point
        /// selection mode, a negative coordinate or an unknown point clears the mark instead.
        /// </summary>
        private void UpdateSelectedPointHighlight()
        {
            if (ResultModel.Instance.IsBasePointSelectionMode)
            {
                ClearSelectedPointHighlight();
                return;
            }

            var measurementPos = MeasurementModel.Instance.CurrentMeasurementPoint;
            if (measurementPos.Item1 < 0 || measurementPos.Item2 < 0)
            {
                ClearSelectedPointHighlight();
                return;
            }

            var flatnessPoint = FlatnessView.Instance.GetPointData(measurementPos);
            if (flatnessPoint == null)
            {
                ClearSelectedPointHighlight();
                return;
            }

            // Same point already highlighted: returning here avoids turning the mark off and on
            // again.
            if (ReferenceEquals(_highlightedPoint, flatnessPoint))
                return;

            _highlightedPoint?.SetCurrentPointHighlighted(false);
            _highlightedPoint = flatnessPoint;
            _highlightedPoint.SetCurrentPointHighlighted(true);
        }

        private void ClearSelectedPointHighlight()
        {
            if (_highlightedPoint == null)
                return;

            _highlightedPoint.SetCurrentPointHighlighted(false);
            _highlightedPoint = null;
        }

        public void RecalculateCameraFrame()
        {
            _cam.RecalculateDistance(BuildCameraFrameBounds());
        }

        /// <summary>
        /// Hides the value grid, turns the camera to look straight down and saves the previous view
        /// so RestoreCameraView can return to it.
        /// </summary>
        public void SetTopDownView()
        {
            _isValueGridHiddenForTopView = true;
            SetValueGridVisible(false);

            // 수직 하강 뷰
            _cam.SetViewDirection(
                viewDirection: Vector3.down,
                upDirection: Vector3.back,
                rememberCurrentView: true);

            // Reframes the platform bounds while keeping the current distance setting.
            _cam.RecalculateDistanceKeepingCurrentDistance(BuildCameraFrameBounds());
        }

        /// <summary>
        /// Restores the saved camera view and shows the value grid again only if SetTopDownView was
        /// what hid it.
        /// </summary>
        public void RestoreCameraView()
        {
            _cam.RestoreSavedView();

            if (!_isValueGridHiddenForTopView)
                return;

            _isValueGridHiddenForTopView = false;
            SetValueGridVisible(true);
        }

        /// <summary>
        /// LateUpdate runs after camera movement in Update, so the grid turns toward the camera's
        /// final pose for the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (gameObject.activeInHierarchy)
                _valueGrid?.FaceCamera(_cam.transform);
        }

        /// <summary>
        /// Rebuilds the value grid in this object's local space from the platform extents, axis
        /// samples and a value-to-height mapping. Any missing input clears the grid instead.
        /// </summary>
        private void UpdateValueGrid(float[,] data, float dataMin, float dataMax)
        {
            if (_flatnessView.PointsGrid == null ||
                _flatnessView.PointsGrid.Length == 0 ||
                _flatnessView.PointsGrid[0].Length == 0)
            {
                _valueGrid?.Clear();
                return;
            }

            if (!TryGetPlatformExtents(out var minX, out var maxX, out var minZ, out var maxZ))
            {
                _valueGrid?.Clear();
                return;
            }

            // Flange setups use three ticks per axis at min, center and max of the platform; other
            // setups use one tick per grid row and column.
            bool useCenteredAxis = SetupModel.Instance.Type == SetupModel.MeasurementType.Flange;
            float[] xSamples = useCenteredAxis
                ? BuildCenteredAxisSamples(minX, maxX)
                : BuildXAxisSamples();
            float[] zSamples = useCenteredAxis
                ? BuildCenteredAxisSamples(minZ, maxZ)
                : BuildZAxisSamples();
            float axisExtent = Mathf.Max(Mathf.Abs(dataMin), Mathf.Abs(dataMax));

            if (!TryCreateValueHeightMapper(data, dataMin, dataMax, out var valueToHeight))
            {
                _valueGrid?.Clear();
                return;
            }

            // Padding grows with the platform but has a floor. Example: 1.0 wide gives max(0.08,
            // 0.16) = 0.16; 3.0 wide gives 0.24. In z, 1.0 deep gives 0.06.
            float zoomPaddingX = Mathf.Max((maxX - minX) * 0.08f, 0.16f);
            float zoomPaddingZ = Mathf.Max((maxZ - minZ) * 0.06f, 0.04f);
            // Camera position in local space lets the grid choose placement relative to the
            // viewer.
            float cameraLocalX = transform.InverseTransformPoint(_cam.transform.position).x;
            float cameraLocalZ = transform.InverseTransformPoint(_cam.transform.position).z;

            _valueGrid?.ConfigureSpace(Vector3.zero, Quaternion.identity, Vector3.one);
            _valueGrid?.Rebuild(
                minX, maxX, minZ, maxZ,
                xSamples, zSamples,
                -axisExtent, axisExtent,
                valueToHeight,
                zoomPaddingX, zoomPaddingZ,
                cameraLocalX, cameraLocalZ,
                true, true, 1f);
        }

        /// <summary>
        /// Takes the x of every point in the first grid row, converted into this object's local
        /// space.
        /// </summary>
        private float[] BuildXAxisSamples()
        {
            int count = _flatnessView.PointsGrid[0].Length;
            var result = new float[count];

            for (int x = 0; x < count; x++)
            {
                Vector3 worldPos = _flatnessView.PointsGrid[0][x].Position;
                result[x] = transform.InverseTransformPoint(worldPos).x;
            }

            // Sorted ascending because local x need not increase with column index.
            Array.Sort(result);
            return result;
        }

        private float[] BuildZAxisSamples()
        {
            int count = _flatnessView.PointsGrid.Length;
            var result = new float[count];

            for (int z = 0; z < count; z++)
            {
                Vector3 worldPos = _flatnessView.PointsGrid[z][0].Position;
                result[z] = transform.InverseTransformPoint(worldPos).z;
            }

            Array.Sort(result);
            return result;
        }

        /// <summary>
        /// Returns the two ends and midpoint. Example: min -0.5, max 0.5 gives -0.5, 0, 0.5.
        /// </summary>
        private static float[] BuildCenteredAxisSamples(float min, float max)
        {
            float center = (min + max) * 0.5f;
            return new[] { min, center, max };
        }

        /// <summary>
        /// Finds the platform top face's x and z range in this object's local space. Returns false
        /// only when the platform has no Renderer.
        /// </summary>
        private bool TryGetPlatformExtents(out float minX, out float maxX, out float minZ, out float maxZ)
        {
            minX = maxX = minZ = maxZ = 0f;

            var renderer = _flatnessView.PlatformTransform.GetComponent<Renderer>();
            if (renderer == null)
                return false;

            var localBounds = renderer.localBounds;
            var center = localBounds.center;
            var extents = localBounds.extents;

            // The four corners of the top face (center.y + extents.y) of the renderer's local
            // bounds; their x/z span is the same as the full box.
            Vector3[] localCorners =
            {
                new Vector3(center.x - extents.x, center.y + extents.y, center.z - extents.z),
                new Vector3(center.x - extents.x, center.y + extents.y, center.z + extents.z),
                new Vector3(center.x + extents.x, center.y + extents.y, center.z - extents.z),
                new Vector3(center.x + extents.x, center.y + extents.y, center.z + extents.z)
            };

            bool initialized = false;

            for (int i = 0; i < localCorners.Length; i++)
            {
                Vector3 worldCorner = renderer.transform.TransformPoint(localCorners[i]);
                Vector3 localCorner = transform.InverseTransformPoint(worldCorner);

                if (!initialized)
                {
                    minX = maxX = localCorner.x;
                    minZ = maxZ = localCorner.z;
                    initialized = true;
                    continue;
                }

                minX = Mathf.Min(minX, localCorner.x);
                maxX = Mathf.Max(maxX, localCorner.x);
                minZ = Mathf.Min(minZ, localCorner.z);
                maxZ = Mathf.Max(maxZ, localCorner.z);
            }

            return initialized;
        }

        /// <summary>
        /// Finds min and max over measured cells only, skipping NaN and infinity. With no usable
        /// cell both stay 0, which makes the axis extent zero.
        /// </summary>
        private static void GetDataRange(float[,] data, out float minValue, out float maxValue)
        {
            minValue = 0f;
            maxValue = 0f;

            int rows = data.GetLength(0);
            int columns = data.GetLength(1);
            bool initialized = false;

            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    if (!IsMeasuredPoint(x, y))
                        continue;

                    float value = data[y, x];
                    if (float.IsNaN(value) || float.IsInfinity(value))
                        continue;

                    if (!initialized)
                    {
                        minValue = maxValue = value;
                        initialized = true;
                        continue;
                    }

                    minValue = Mathf.Min(minValue, value);
                    maxValue = Mathf.Max(maxValue, value);
                }
            }
        }

        /// <summary>
        /// Builds a function from a data value to a local y on the value grid. Zero maps to the
        /// first grid point's y, and each side scales linearly up to the larger of the two measured
        /// tip offsets. A flat data set or flat tips gives a constant mapping.
        /// </summary>
        private bool TryCreateValueHeightMapper(
            float[,] data,
            float dataMin,
            float dataMax,
            out Func<float, float> valueToHeight)
        {
            valueToHeight = null;

            // Uses the first grid point's local y as the zero level for the axis.
            float zeroY = transform.InverseTransformPoint(_flatnessView.PointsGrid[0][0].Position).y;
            float maxAbsValue = Mathf.Max(Mathf.Abs(dataMin), Mathf.Abs(dataMax));
            // Tip y comes from the target bounds of the columns holding the largest and smallest
            // values, so the scale matches the columns after any running tween ends.
            bool hasPositiveTip = TryGetExtremeTip(data, dataMax, true, out _, out float positiveTipY);
            bool hasNegativeTip = TryGetExtremeTip(data, dataMin, false, out _, out float negativeTipY);

            if (maxAbsValue <= HEIGHT_INDICATOR_VISIBLE_EPSILON)
            {
                valueToHeight = _ => zeroY;
                return true;
            }

            float positiveEndpoint = hasPositiveTip ? positiveTipY - zeroY : 0f;
            float negativeEndpoint = hasNegativeTip ? negativeTipY - zeroY : 0f;
            // Both directions share the larger offset, keeping the axis symmetric about zero.
            // Example: tips at 0.3 and -0.1 above zeroY give 0.3, so +2 maps to +0.3 and -2 to
            // -0.3.
            float maxEndpointOffset = Mathf.Max(
                Mathf.Abs(positiveEndpoint),
                Mathf.Abs(negativeEndpoint));

            if (maxEndpointOffset <= HEIGHT_INDICATOR_VISIBLE_EPSILON)
            {
                valueToHeight = _ => zeroY;
                return true;
            }

            // When one side has no tip, its direction is taken as the opposite of the other side;
            // with neither usable, positive falls back to -1.
            float positiveSign = hasPositiveTip
                ? GetSignOrFallback(positiveEndpoint, -1f)
                : -GetSignOrFallback(negativeEndpoint, 1f);
            float negativeSign = hasNegativeTip
                ? GetSignOrFallback(negativeEndpoint, -positiveSign)
                : -positiveSign;

            // If both sides come out with the same sign, the negative side is flipped so the axis
            // still runs in both directions.
            if (Mathf.Abs(positiveSign - negativeSign) <= HEIGHT_INDICATOR_VISIBLE_EPSILON)
                negativeSign = -positiveSign;

            float positiveGridOffset = positiveSign * maxEndpointOffset;
            float negativeGridOffset = negativeSign * maxEndpointOffset;

            // Example with maxAbsValue 2 and offsets +0.3 and -0.3: value 1 gives zeroY + 0.15,
            // value -1 gives zeroY - 0.15, and values past ±2 clamp to the end.
            valueToHeight = value =>
            {
                if (Mathf.Abs(value) <= HEIGHT_INDICATOR_VISIBLE_EPSILON)
                    return zeroY;

                if (value > 0f)
                {
                    float positiveT = Mathf.Clamp01(value / maxAbsValue);
                    return zeroY + positiveGridOffset * positiveT;
                }

                float negativeT = Mathf.Clamp01(Mathf.Abs(value) / maxAbsValue);
                return zeroY + negativeGridOffset * negativeT;
            };
            return true;
        }

        /// <summary>
        /// Returns the sign of value when it is clearly nonzero, else the sign of fallback, else 1.
        /// </summary>
        private static float GetSignOrFallback(float value, float fallback)
        {
            if (Mathf.Abs(value) > HEIGHT_INDICATOR_VISIBLE_EPSILON)
                return Mathf.Sign(value);

            return Mathf.Abs(fallback) > HEIGHT_INDICATOR_VISIBLE_EPSILON
                ? Mathf.Sign(fallback)
                : 1f;
        }

        /// <summary>
        /// Showing happens only while this object is active and no top-down view has hidden the
        /// grid; hiding always goes through.
        /// </summary>
        private void SetValueGridVisible(bool visible)
        {
            if (_valueGrid == null)
                return;

            bool shouldShow = visible &&
                              gameObject.activeInHierarchy &&
                              !_isValueGridHiddenForTopView;
            _valueGrid.SetVisible(shouldShow);
        }

        /// <summary>
        /// Expand adds to the full size, so doubling makes each side grow by
        /// _cameraFrameExtraExtent. Example: 0.35 adds 0.7 to each dimension.
        /// </summary>
        private Bounds BuildCameraFrameBounds()
        {
            Bounds frameBounds = _flatnessView.PlatformRenderer.bounds;
            if (_cameraFrameExtraExtent > 0f)
                frameBounds.Expand(_cameraFrameExtraExtent * 2f);
            return frameBounds;
        }

        /// <summary>
        /// Finds, among measured cells within 0.0001 of extremeValue, the highest column tip for
        /// the positive side or the lowest for the negative side. Returns false when the extreme is
        /// not beyond the epsilon on its own side or no cell matches.
        /// </summary>
        private bool TryGetExtremeTip(
            float[,] data,
            float extremeValue,
            bool positive,
            out float matchedValue,
            out float tipY)
        {
            matchedValue = 0f;
            tipY = 0f;

            if (positive ? extremeValue <= HEIGHT_INDICATOR_VISIBLE_EPSILON : extremeValue >= -HEIGHT_INDICATOR_VISIBLE_EPSILON)
                return false;

            int rows = data.GetLength(0);
            int columns = data.GetLength(1);
            bool found = false;

            // Iterates only where both the point grid and the data array have cells.
            for (int z = 0; z < _flatnessView.PointsGrid.Length && z < rows; z++)
            {
                for (int x = 0; x < _flatnessView.PointsGrid[z].Length && x < columns; x++)
                {
                    if (!IsMeasuredPoint(x, z))
                        continue;

                    float value = data[z, x];
                    if (Mathf.Abs(value - extremeValue) > 0.0001f)
                        continue;

                    // With several matching cells, the tip furthest in the requested direction
                    // wins through the Max/Min below.
                    float currentTipY = GetIndicatorTipLocalY(_flatnessView.PointsGrid[z][x], positive);
                    if (!found)
                    {
                        matchedValue = value;
                        tipY = currentTipY;
                        found = true;
                        continue;
                    }

                    if (positive)
                        tipY = Mathf.Max(tipY, currentTipY);
                    else
                        tipY = Mathf.Min(tipY, currentTipY);
                }
            }

            return found;
        }

        /// <summary>
        /// A cell counts as measured only when it lies inside MeasurementModel's jagged point array
        /// and its entry is non-null; out-of-range indices return false rather than throwing.
        /// </summary>
        private static bool IsMeasuredPoint(int x, int y)
        {
            var points = MeasurementModel.Instance.MeasurementPoints;
            return y >= 0 &&
                   y < points.Length &&
                   x >= 0 &&
                   x < points[y].Length &&
                   points[y][x] != null;
        }

        /// <summary>
        /// Returns the top or bottom of the column's target bounds in local space, or the point's
        /// own local y when bounds cannot be built.
        /// </summary>
        private float GetIndicatorTipLocalY(FlatnessView.Point point, bool positive)
        {
            if (!TryGetIndicatorTargetBoundsLocal(point, out Bounds bounds))
                return transform.InverseTransformPoint(point.Position).y;

            return positive ? bounds.max.y : bounds.min.y;
        }

        /// <summary>
        /// Builds the column's bounds as they will be at the stored target scale and z, not at its
        /// current animated state. Fails when the indicator, its parent or its Renderer is missing.
        /// </summary>
        private bool TryGetIndicatorTargetBoundsLocal(FlatnessView.Point point, out Bounds localBounds)
        {
            localBounds = default;

            var indicatorTransform = point.HeightIndicator;
            if (indicatorTransform == null || indicatorTransform.parent == null)
                return false;

            Renderer renderer = indicatorTransform.GetComponent<Renderer>();
            if (renderer == null)
                return false;

            Vector3 targetScale = indicatorTransform.localScale;
            targetScale.y = point.StoredScaleY;

            Vector3 targetPosition = indicatorTransform.localPosition;
            targetPosition.z = point.StoredPosZ;

            // Parent matrix times the target TRS gives the column's local-to-world matrix at its
            // target pose.
            Matrix4x4 sourceLocalToWorld = indicatorTransform.parent.localToWorldMatrix *
                                           Matrix4x4.TRS(
                                               targetPosition,
                                               indicatorTransform.localRotation,
                                               targetScale);

            localBounds = TransformBoundsToLocal(renderer.localBounds, sourceLocalToWorld);
            return true;
        }

        /// <summary>
        /// Maps all eight corners of the source box to world with the given matrix, then into this
        /// object's local space, and encloses them in an axis-aligned box.
        /// </summary>
        private Bounds TransformBoundsToLocal(Bounds sourceBounds, Matrix4x4 sourceLocalToWorld)
        {
            Vector3 center = sourceBounds.center;
            Vector3 extents = sourceBounds.extents;

            Vector3[] corners =
            {
                center + new Vector3(-extents.x, -extents.y, -extents.z),
                center + new Vector3(-extents.x, -extents.y, extents.z),
                center + new Vector3(-extents.x, extents.y, -extents.z),
                center + new Vector3(-extents.x, extents.y, extents.z),
                center + new Vector3(extents.x, -extents.y, -extents.z),
                center + new Vector3(extents.x, -extents.y, extents.z),
                center + new Vector3(extents.x, extents.y, -extents.z),
                center + new Vector3(extents.x, extents.y, extents.z)
            };

            // Starts as a zero-size box at the first corner so Encapsulate grows it to cover
            // exactly the eight transformed corners.
            Bounds result = new(
                transform.InverseTransformPoint(sourceLocalToWorld.MultiplyPoint3x4(corners[0])),
                Vector3.zero);

            for (int i = 1; i < corners.Length; i++)
                result.Encapsulate(transform.InverseTransformPoint(sourceLocalToWorld.MultiplyPoint3x4(corners[i])));

            return result;
        }
    }
}
