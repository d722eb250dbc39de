/*
 * Shows a scrolling two-column table of grid points and their values while the measurement or
 * result screen is up. The constructor builds the header and scroll view and subscribes to the
 * models. A grid size change rebuilds the whole `_cells` array through `DrawCells`. Later changes
 * (new measurements, current point, result, base points, tolerance) only rewrite text or swap USS
 * classes on the existing rows. On the result screen each value is the residual from the flatness
 * result, with a tolerance marker. Elsewhere it is the raw measurement. Clicking a row either
 * moves the current measurement point or, in base point selection mode, picks a base point.
 */
using System;
using System.Collections.Generic;
using APP.Geometry.Models;
using APP.Geometry.Screens;
using UniMob;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.Geometry.Screen.FlowingUI
{
    [UxmlElement]
    public partial class ListMeasurement : Libraries.ScreenManager<APP.Geometry.Screens.ScreenType>.FlowingScreenUI
    {
        /// <summary>
        /// Class names the stylesheet is expected to style; the code toggles them on rows, value
        /// cells and tolerance markers to show each state.
        /// </summary>
        public static class USSClasses
        {
            // Block
            public const string ROOT  = "list-measurement";

            // Cell Elements
            public const string CELL             = "cell";
            public const string CELL_TOLERANCE_STATUS = "cell__tolerance-status";
            public const string CELL_TOLERANCE_STATUS_BASE_POINT = "tolerance-status--base-point";
            public const string CELL_TOLERANCE_STATUS_EXCELLENT = "tolerance-status--excellent";
            public const string CELL_TOLERANCE_STATUS_ACCEPTABLE_UP = "tolerance-status--acceptable-up";
            public const string CELL_TOLERANCE_STATUS_BAD_UP = "tolerance-status--bad-up";
            public const string CELL_TOLERANCE_STATUS_ACCEPTABLE_DOWN = "tolerance-status--acceptable-down";
            public const string CELL_TOLERANCE_STATUS_BAD_DOWN = "tolerance-status--bad-down";
            public const string CELL_TOLERANCE_STATUS_MISSING = "tolerance-status--missing";
            public const string CELL_FIRST       = "cell-first";
            public const string CELL_VALUE       = "cell--value";
            public const string CELL_ROW         = "cell-row";
            public const string CELL_ROW_ACTIVE  = "cell-row--active";
            public const string CELL_ROW_PREVIEW_SELECTED = "cell-row--preview-selected";
            public const string CELL_ROW_PREVIEW_SELECTED_SOFT = "cell-row--preview-selected-soft";
            public const string CELL_ROW_PREVIEW_DIMMED = "cell-row--preview-dimmed";
            public const string CELL_ROW_PREVIEW_DISABLED = "cell-row--preview-disabled";
            public const string CELL_TOLERANCE  = "cell--tolerance";

            // Element
            public const string HEADER        = "header";
            public const string SCROLL_ITEMS  = "scroll-items";
            
        }

        /// <summary>
        /// Name handed to `Resources.Load`, so the stylesheet asset has to sit in a Resources
        /// folder under this name.
        /// </summary>
        private const string StyleResource = "ListMeasurement";

        /// <summary>
        /// One entry per grid point, indexed [y, x]. It stays null until the grid size reaction
        /// first draws the cells, so every reader checks it. The tolerance marker is created with
        /// the row but only attached to the value label while a status is shown.
        /// </summary>
        private (VisualElement cell, Label valueCell, VisualElement toleranceStatus)[,] _cells;
        private ScrollView _scrollBox;

        /// <summary>
        /// Row that currently carries the active class, kept so that moving the highlight can strip
        /// it from the old row first.
        /// </summary>
        private VisualElement _activeCellRow = null;

        /// <summary>
        /// Cleanup delegates run by `Dispose`: the event unsubscription plus each reaction's
        /// `Deactivate`.
        /// </summary>
        private Action[] _unBinds;
        /// <summary>
        /// The pending delayed scroll and the running tween are both kept so a new `SmoothScrollTo`
        /// can cancel them before starting its own.
        /// </summary>
        private IVisualElementScheduledItem _scrollScheduled;
        private global::UnityEngine.UIElements.Experimental.ValueAnimation<float> _scrollAnimation;

        public ListMeasurement() : this(string.Empty)
        {
        }

        /// <summary>
        /// Lists every grid point with its measurement, or its residual on the result screen, and
        /// follows the models for as long as it lives.
        /// </summary>
        public ListMeasurement(string elementName)
        {
            name = elementName;
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USSClasses.ROOT);
            // The element flows on these two screens, and `IsResultScreenActive` decides which of
            // the two kinds of value it shows.
            FlowingScreens = new HashSet<ScreenType> { ScreenType.Measurement, ScreenType.Result };

            var header = VisualElementTools.CreateElement(new VisualElement(), USSClasses.HEADER);
            header.Add(CreateCell(Libraries.I18n.Current.geometry.Point, true));
            header.Add(CreateCell(Libraries.I18n.Current.common.Value));
            _scrollBox = VisualElementTools.CreateElement(new ScrollView(), USSClasses.SCROLL_ITEMS);
            Add(header);
            Add(_scrollBox);

            SetupModel setup = SetupModel.Instance;
            MeasurementModel measurement = MeasurementModel.Instance;
            ResultModel result = ResultModel.Instance;
            // This is a plain C# event rather than a reaction, so it is undone by the first
            // delegate in `_unBinds`.
            measurement.OnPointMeasured += SetValueCell;

            // The grid size reaction rebuilds the rows, and the remaining reactions only refresh
            // them. The tolerance reaction is tied to the result model's lifetime even though it
            // reads `ToleranceModel`.
            _unBinds = new Action[]
            {
                () => measurement.OnPointMeasured -= SetValueCell,
                Atom.Reaction(setup.Lifetime, () => (setup.HorizontalLength, setup.VerticalLength), OnGridSizeChanged, null, true).Deactivate,
                Atom.Reaction(measurement.Lifetime, () => measurement.CurrentMeasurementPoint, OnCurrentPointChanged).Deactivate,
                Atom.Reaction(result.Lifetime, () => result.Result, OnResultChanged).Deactivate,
                Atom.Reaction(result.Lifetime, () => result.BasePointIndices, OnBasePointsChanged).Deactivate,
                Atom.Reaction(result.Lifetime, () => result.BasePointSelection, OnBasePointSelectionChanged).Deactivate,
                Atom.Reaction(result.Lifetime, () => ToleranceModel.Instance.Current, _ => RefreshVisibleValues()).Deactivate
            };
        }

        #region cell items

        /// <summary>
        /// Rebuilds every row for a grid of `horizontalCount` columns by `verticalCount` rows. It
        /// reads the current point first so the matching row is marked active as soon as it exists.
        /// Rows are added row-major, so a 3 by 2 grid lists (0,0), (1,0), (2,0), (0,1), (1,1),
        /// (2,1).
        /// </summary>
        private void DrawCells(int horizontalCount, int verticalCount)
        {
            (int currentX, int currentY) = MeasurementModel.Instance.CurrentMeasurementPoint;
            // Dimensions are [vertical, horizontal], which is why all later indexing is [y, x] and
            // bounds use `GetLength(0)` for y.
            _cells = new (VisualElement cell, Label valueCell, VisualElement toleranceStatus)[verticalCount, horizontalCount];
            _scrollBox.Clear();

            for (int y = 0; y < verticalCount; y++)
            {
                for (int x = 0; x < horizontalCount; x++)
                {
                    var cellRow = CreateCellRow(x, y, GetDisplayValue(x, y));
                    _cells[y, x] = cellRow;
                    _scrollBox.Add(cellRow.cell);
                    
                    // Marking the row active here also schedules a smooth scroll to it.
                    if(currentX == x && currentY == y) SetActiveCellRow(x, y);
                }
            }

            // Toggles the "full" class once the grid has more than five points. For example, 2 by
            // 3 = 6 sets it, while 1 by 5 = 5 clears it.
            EnableInClassList("full", horizontalCount * verticalCount > 5);
            // Initial texts came from `GetDisplayValue`, but this pass also attaches tolerance
            // markers and applies the selection classes.
            RefreshVisibleValues();
            RefreshSelectionVisualState();
        }

        /// <summary>
        /// Handler for `OnPointMeasured`. It drops the update when no grid exists, when the
        /// coordinates fall outside it, or when the result screen is showing residuals instead of
        /// raw values.
        /// </summary>
        private void SetValueCell((int x, int y, float? value) cellData)
        {
            if (_cells == null) return;
            if (cellData.y < 0 || cellData.x < 0 || cellData.y >= _cells.GetLength(0) || cellData.x >= _cells.GetLength(1)) return;
            if (_cells[cellData.y, cellData.x].valueCell == null) return;
            if (IsResultScreenActive()) return;

            _cells[cellData.y, cellData.x].valueCell.text = ToCellText(cellData.value);
        }

        /// <summary>
        /// Moves the highlight to (x, y) and scrolls to it. Coordinates outside the grid, or a
        /// missing grid, clear the highlight instead.
        /// </summary>
        private void SetActiveCellRow(int x, int y)
        {
            if (_cells == null || y < 0 || x < 0 || y >= _cells.GetLength(0) || x >= _cells.GetLength(1))
            {
                ClearActiveCellRow();
                return;
            }

            _activeCellRow?.RemoveFromClassList(USSClasses.CELL_ROW_ACTIVE);
            _activeCellRow = _cells[y, x].cell;

            _activeCellRow.AddToClassList(USSClasses.CELL_ROW_ACTIVE);
            SmoothScrollTo(_activeCellRow, 0.35f);
        }

        /// <summary>
        /// Does nothing when no row is highlighted.
        /// </summary>
        private void ClearActiveCellRow()
        {
            if (_activeCellRow == null) return;

            _activeCellRow.RemoveFromClassList(USSClasses.CELL_ROW_ACTIVE);
            _activeCellRow = null;
        }

        /// <summary>
        /// Builds one row with the point name label and a value label. The tolerance marker is
        /// returned but not yet attached; `ShowToleranceStatus` adds it when needed.
        /// </summary>
        private (VisualElement cell, Label valueCell, VisualElement toleranceStatus) CreateCellRow(int x, int y, float? value)
        {
            string label = FlatnessView.Point.GetPointName((x, y));

            var row = VisualElementTools.CreateElement(new VisualElement(), USSClasses.CELL_ROW);
            row.Add(CreateCell(label, true));

            var valueCell = CreateCell(ToCellText(value));
            var toleranceStatus = new VisualElement();
            toleranceStatus.AddToClassList(USSClasses.CELL_TOLERANCE_STATUS);
            valueCell.AddToClassList(USSClasses.CELL_VALUE);
            row.Add(valueCell);

            // x and y are parameters, so each row's click handler keeps its own coordinates.
            row.RegisterCallback<ClickEvent>(_ => OnCellRowClicked(x, y));
            return (row, valueCell, toleranceStatus);
        }

        /// <summary>
        /// `isFirst` adds the first-column class, used for the point name and its header.
        /// </summary>
        private Label CreateCell(string label, bool isFirst = false)
        {
            var cell = VisualElementTools.CreateElement(new Label(label), USSClasses.CELL);
            if (isFirst)
            {
                cell.AddToClassList(USSClasses.CELL_FIRST);
            }
            return cell;
        }

#endregion

        /// <summary>
        /// Runs every stored cleanup delegate and then drops the array.
        /// </summary>
        public override void Dispose()
        {
            foreach (var unBind in _unBinds)
            {
                unBind();
            }

            _unBinds = null;
        }

        /// <summary>
        /// No reaction watches which screen is active, so showing the element re-derives values and
        /// classes. That switches between raw values and residuals.
        /// </summary>
        public override void Show()
        {
            base.Show();
            RefreshVisibleValues();
            RefreshSelectionVisualState();
        }

        /// <summary>
        /// On the result screen it returns the residual, or null when there is none. Elsewhere it
        /// returns the raw measurement, which is null for a point not yet measured.
        /// `MeasurementPoints` is jagged and indexed [y][x].
        /// </summary>
        private float? GetDisplayValue(int x, int y)
        {
            if (IsResultScreenActive())
            {
                if (!TryGetResultValue(x, y, out float value))
                {
                    return null;
                }

                return value;
            }

            return MeasurementModel.Instance.MeasurementPoints[y][x];
        }

        /// <summary>
        /// A residual counts only for a measured point. The method returns false, with value 0,
        /// when the point is unmeasured, there is no result or residual matrix, or (x, y) lies
        /// outside that matrix.
        /// </summary>
        private bool TryGetResultValue(int x, int y, out float value)
        {
            value = 0f;

            if (!MeasurementModel.Instance.MeasurementPoints[y][x].HasValue)
            {
                return false;
            }

            FlatnessResult result = ResultModel.Instance.Result;
            if (result?.Residuals == null)
            {
                return false;
            }

            float[,] residuals = result.Residuals;
            if (y < 0 || x < 0 || y >= residuals.GetLength(0) || x >= residuals.GetLength(1))
            {
                return false;
            }

            value = residuals[y, x];
            return true;
        }

        private bool IsResultScreenActive()
        {
            // A missing screen manager instance is treated as not being on the result screen.
            var screenManager = Screens.ScreenManager.Instance;
            return screenManager != null && screenManager.IsActive(Screens.ScreenType.Result);
        }

        /// <summary>
        /// Rewrites the text and tolerance marker of every row, then reapplies the highlight and
        /// preview classes.
        /// </summary>
        private void RefreshVisibleValues()
        {
            if (_cells == null)
            {
                return;
            }

            int rows = _cells.GetLength(0);
            int columns = _cells.GetLength(1);

            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    if (_cells[y, x].valueCell != null)
                    {
                        _cells[y, x].valueCell.text = ToCellText(GetDisplayValue(x, y));
                        UpdateToleranceStatus(x, y);
                    }
                }
            }

            RefreshSelectionVisualState();
        }

        private void RefreshSelectionVisualState()
        {
            UpdateCurrentSelectionVisualState();
            UpdateBasePointSelectionPreview();
        }

        /// <summary>
        /// Highlights the current measurement point. No row is highlighted during base point
        /// selection on the result screen, or when either coordinate of the current point is
        /// negative.
        /// </summary>
        private void UpdateCurrentSelectionVisualState()
        {
            if (_cells == null)
            {
                return;
            }

            if (IsResultScreenActive() && ResultModel.Instance.IsBasePointSelectionMode)
            {
                ClearActiveCellRow();
                return;
            }

            (int x, int y) = MeasurementModel.Instance.CurrentMeasurementPoint;
            if (x < 0 || y < 0)
            {
                ClearActiveCellRow();
                return;
            }

            SetActiveCellRow(x, y);
        }

        /// <summary>
        /// Strips the preview classes from every row first, so leaving selection mode or switching
        /// screens removes old styling. Rows are restyled only when the result screen is in base
        /// point selection mode. A stage other than the two handled below leaves rows without a
        /// preview class.
        /// </summary>
        private void UpdateBasePointSelectionPreview()
        {
            if (_cells == null)
            {
                return;
            }

            ResultModel resultModel = ResultModel.Instance;
            BasePointSelectionStage stage = resultModel.CurrentBasePointSelectionStage;
            bool isActive = IsResultScreenActive() && resultModel.IsBasePointSelectionMode;

            // Sets give constant-time membership checks inside the per-cell loop, and a null list
            // becomes an empty set.
            HashSet<int> candidateSet = BuildIndexLookup(resultModel.SelectedBasePointCandidateIndices);
            HashSet<int> replaceSet = BuildIndexLookup(resultModel.SelectedBasePointIndicesToReplace);

            int rows = _cells.GetLength(0);
            int columns = _cells.GetLength(1);

            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    VisualElement cell = _cells[y, x].cell;
                    ClearPreviewClasses(cell);

                    if (!isActive)
                    {
                        continue;
                    }

                    // Flat row-major index, for example 4 columns and (x 1, y 2) give 2 * 4 + 1 =
                    // 9.
                    int index = y * columns + x;
                    bool isCurrentBasePoint = resultModel.IsBasePoint(index);
                    bool isCandidate = candidateSet.Contains(index);
                    bool willBeReplaced = replaceSet.Contains(index);
                    bool hasMeasurement = MeasurementModel.Instance.MeasurementPoints[y][x].HasValue;

                    switch (stage)
                    {
                        case BasePointSelectionStage.SelectNewBasePoints:
                            if (isCandidate)
                            {
                                cell.AddToClassList(USSClasses.CELL_ROW_PREVIEW_SELECTED);
                            }
                            else
                            {
                                // Rows that are not candidates are dimmed if measured and disabled
                                // if not.
                                cell.AddToClassList(hasMeasurement
                                    ? USSClasses.CELL_ROW_PREVIEW_DIMMED
                                    : USSClasses.CELL_ROW_PREVIEW_DISABLED);
                            }

                            break;

                        // Points marked for replacement get the strong class, and remaining
                        // candidates get the soft one.
                        case BasePointSelectionStage.SelectBasePointsToReplace:
                            if (willBeReplaced)
                            {
                                cell.AddToClassList(USSClasses.CELL_ROW_PREVIEW_SELECTED);
                            }
                            else if (isCandidate)
                            {
                                cell.AddToClassList(USSClasses.CELL_ROW_PREVIEW_SELECTED_SOFT);
                            }
                            else
                            {
                                // Rows outside both sets are dimmed only when measured and already
                                // a base point; all others are disabled.
                                cell.AddToClassList(hasMeasurement && isCurrentBasePoint
                                    ? USSClasses.CELL_ROW_PREVIEW_DIMMED
                                    : USSClasses.CELL_ROW_PREVIEW_DISABLED);
                            }

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the marker in a fixed order. An unmeasured point on the result screen shows the
        /// missing marker. Off the result screen, or with no residual, the marker is hidden. Base
        /// points show the base point marker whatever their residual. Every other point gets the
        /// class for its tolerance visual state.
        /// </summary>
        private void UpdateToleranceStatus(int x, int y)
        {
            var cell = _cells[y, x];
            if (cell.valueCell == null || cell.toleranceStatus == null)
            {
                return;
            }

            bool isResultScreenActive = IsResultScreenActive();
            if (isResultScreenActive && !MeasurementModel.Instance.MeasurementPoints[y][x].HasValue)
            {
                ShowToleranceStatus(cell.valueCell, cell.toleranceStatus);
                ApplyMissingStatusClass(cell.toleranceStatus);
                return;
            }

            if (!isResultScreenActive || !TryGetResultValue(x, y, out float residual))
            {
                HideToleranceStatus(cell.valueCell, cell.toleranceStatus);
                return;
            }

            Tolerance.Status status = ToleranceModel.Instance.GetStatus(residual);
            ToleranceModel.VisualState visualState = ToleranceModel.Instance.GetVisualState(status, residual);

            ShowToleranceStatus(cell.valueCell, cell.toleranceStatus);

            if (IsBasePoint(x, y))
            {
                ApplyBasePointStatusClass(cell.toleranceStatus);
                return;
            }

            ApplyToleranceStatusClass(cell.toleranceStatus, visualState);
        }

        private static void ShowToleranceStatus(Label valueCell, VisualElement toleranceStatus)
        {
            // The check keeps the marker from being added to the label twice on repeated
            // refreshes.
            if (!valueCell.Contains(toleranceStatus))
            {
                valueCell.Add(toleranceStatus);
            }

            valueCell.AddToClassList(USSClasses.CELL_TOLERANCE);
        }

        private static void HideToleranceStatus(Label valueCell, VisualElement toleranceStatus)
        {
            valueCell.RemoveFromClassList(USSClasses.CELL_TOLERANCE);
            ClearToleranceStatusClasses(toleranceStatus);

            if (valueCell.Contains(toleranceStatus))
            {
                valueCell.Remove(toleranceStatus);
            }
        }

        private static void ApplyToleranceStatusClass(VisualElement toleranceStatus, ToleranceModel.VisualState visualState)
        {
            ClearToleranceStatusClasses(toleranceStatus);
            toleranceStatus.AddToClassList(GetToleranceStatusClass(visualState));
        }

        private static void ApplyBasePointStatusClass(VisualElement toleranceStatus)
        {
            ClearToleranceStatusClasses(toleranceStatus);
            toleranceStatus.AddToClassList(USSClasses.CELL_TOLERANCE_STATUS_BASE_POINT);
        }

        private static void ApplyMissingStatusClass(VisualElement toleranceStatus)
        {
            ClearToleranceStatusClasses(toleranceStatus);
            toleranceStatus.AddToClassList(USSClasses.CELL_TOLERANCE_STATUS_MISSING);
        }

        /// <summary>
        /// Removing every status class before adding one leaves the marker with exactly one status
        /// class.
        /// </summary>
        private static void ClearToleranceStatusClasses(VisualElement toleranceStatus)
        {
            toleranceStatus.RemoveFromClassList(USSClasses.CELL_TOLERANCE_STATUS_BASE_POINT);
            toleranceStatus.RemoveFromClassList(USSClasses.CELL_TOLERANCE_STATUS_EXCELLENT);
            toleranceStatus.RemoveFromClassList(USSClasses.CELL_TOLERANCE_STATUS_ACCEPTABLE_UP);
            toleranceStatus.RemoveFromClassList(USSClasses.CELL_TOLERANCE_STATUS_BAD_UP);
            toleranceStatus.RemoveFromClassList(USSClasses.CELL_TOLERANCE_STATUS_ACCEPTABLE_DOWN);
            toleranceStatus.RemoveFromClassList(USSClasses.CELL_TOLERANCE_STATUS_BAD_DOWN);
            toleranceStatus.RemoveFromClassList(USSClasses.CELL_TOLERANCE_STATUS_MISSING);
        }

        /// <summary>
        /// Uses `SetupModel.HorizontalLength` as the column count, which matches the `_cells`
        /// columns only while the drawn grid is in sync with the setup.
        /// </summary>
        private static bool IsBasePoint(int x, int y)
        {
            int horizontalLength = SetupModel.Instance.HorizontalLength;
            int index = y * horizontalLength + x;
            return ResultModel.Instance.IsBasePoint(index);
        }

        /// <summary>
        /// In base point selection on the result screen a click picks a base point; otherwise it
        /// makes the row the current measurement point.
        /// </summary>
        private void OnCellRowClicked(int x, int y)
        {
            ResultModel resultModel = ResultModel.Instance;
            if (IsResultScreenActive() && resultModel.IsBasePointSelectionMode)
            {
                resultModel.SelectBasePoint((x, y));
                return;
            }

            MeasurementModel.Instance.SetCurrentPoint((x, y));
        }

        /// <summary>
        /// A null list yields an empty set, and duplicate indices collapse into one entry.
        /// </summary>
        private static HashSet<int> BuildIndexLookup(IReadOnlyList<int> indices)
        {
            var result = new HashSet<int>();
            if (indices == null)
            {
                return result;
            }

            for (int i = 0; i < indices.Count; i++)
            {
                result.Add(indices[i]);
            }

            return result;
        }

        private static void ClearPreviewClasses(VisualElement row)
        {
            row.RemoveFromClassList(USSClasses.CELL_ROW_PREVIEW_SELECTED);
            row.RemoveFromClassList(USSClasses.CELL_ROW_PREVIEW_SELECTED_SOFT);
            row.RemoveFromClassList(USSClasses.CELL_ROW_PREVIEW_DIMMED);
            row.RemoveFromClassList(USSClasses.CELL_ROW_PREVIEW_DISABLED);
        }

        private static string GetToleranceStatusClass(ToleranceModel.VisualState visualState)
        {
            // Every state not listed, including `BadDown`, falls through to the bad-down class.
            return visualState switch
            {
                ToleranceModel.VisualState.Excellent => USSClasses.CELL_TOLERANCE_STATUS_EXCELLENT,
                ToleranceModel.VisualState.AcceptableUp => USSClasses.CELL_TOLERANCE_STATUS_ACCEPTABLE_UP,
                ToleranceModel.VisualState.BadUp => USSClasses.CELL_TOLERANCE_STATUS_BAD_UP,
                ToleranceModel.VisualState.AcceptableDown => USSClasses.CELL_TOLERANCE_STATUS_ACCEPTABLE_DOWN,
                _ => USSClasses.CELL_TOLERANCE_STATUS_BAD_DOWN,
            };
        }

        private static string ToCellText(float? value)
        {
            // Two decimals in the invariant culture, so 1.5 becomes "1.50" with a dot in any
            // locale, and a missing value becomes "???".
            return value.HasValue ? value.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : "???";
        }

        /// <summary>
        /// Автоматическая плавная прокрутка ScrollView к выбранной строке
        /// </summary>
        /// <param name="row">Строка, к которой нужно прокрутить</param>
        /// <param name="duration">Длительность анимации в секундах</param>
        private void SmoothScrollTo(VisualElement row, float duration = 0.35f)
        {
            // Останавливаем предыдущую анимацию
            if (_scrollScheduled != null)
            {
                // Pausing the scheduled item keeps an older, not yet run scroll from firing after
                // this one.
                _scrollScheduled.Pause();
                _scrollScheduled = null;
            }
            if (_scrollAnimation != null && _scrollAnimation.isRunning)
            {
                _scrollAnimation.Stop();
                _scrollAnimation = null;
            }

            // Делаем задержку, чтобы Unity успела обновить лэйаут
            _scrollScheduled = _scrollBox.schedule.Execute(() =>
            {
                // Сохраняем текущее положение
                float start = _scrollBox.scrollOffset.y;

                // Скроллим мгновенно, чтобы получить финальную позицию
                _scrollBox.ScrollTo(row);
                // The target offset is found by jumping straight to the row. The old offset is
                // then restored inside the same callback so the tween can run from it.
                float end = _scrollBox.scrollOffset.y;

                // Возвращаем назад, чтобы сделать плавную анимацию
                _scrollBox.scrollOffset = new Vector2(0, start);

                // Запускаем плавную анимацию
                _scrollAnimation = _scrollBox.experimental.animation.Start(start, end, (int)(duration * 1000), (_, v) =>
                {
                    // The horizontal offset is forced to 0 on every tween step.
                    _scrollBox.scrollOffset = new Vector2(0, v);
                });
            }).StartingIn(1);

        }

        #region events

        /// <summary>
        /// A grid size change rebuilds all rows, and a current point change only moves the
        /// highlight.
        /// </summary>
        private void OnGridSizeChanged((int horizontalLength, int verticalLength) size) => DrawCells(size.horizontalLength, size.verticalLength);

        private void OnCurrentPointChanged((int x, int y) point) => UpdateCurrentSelectionVisualState();
        /// <summary>
        /// Result and base point changes alter residuals and markers, so they refresh all values;
        /// selection changes only touch classes.
        /// </summary>
        private void OnResultChanged(FlatnessResult result) => RefreshVisibleValues();

        private void OnBasePointsChanged(int[] basePointIndices) => RefreshVisibleValues();

        private void OnBasePointSelectionChanged((bool isEnabled, BasePointSelectionStage stage, int[] candidateIndices, int[] indicesToReplace) selection) => RefreshSelectionVisualState();

        #endregion
    }
}
