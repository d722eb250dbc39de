/*
 * A UI Toolkit element that lays out a two-row grid of text cells, with headers on top and values
 * below, and paints a faint background behind each cell. SetHeaders creates or removes label pairs
 * to match the header count and sets their text, while SetValues only updates the value row that
 * already exists, so it does nothing until headers are set. When any text changes, BuildLayout
 * measures every label, sizes each column, places the absolutely positioned labels, stores the
 * cell rectangles and resizes the element. The repaint callback then fills those stored
 * rectangles.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class ChartHeaderLabels : VisualElement
    {
        private const float MIN_FIRST_COLUMN_WIDTH = 22f;
        private const float MIN_COLUMN_WIDTH = 52f;
        private const float CELL_GAP = 1f;
        private const float CELL_PADDING_X = 1f;
        private const float TEXT_MEASURE_EXTRA = 1f;
        private const float FALLBACK_CHAR_WIDTH = 6f;
        private const float ROW_HEIGHT = 14f;
        /// <summary>
        /// Fill color for every cell: white at 5% alpha.
        /// </summary>
        private static readonly Color CELL_COLOR = new Color(1f, 1f, 1f, 0.05f);

        /// <summary>
        /// These lists are parallel, so index i in each one is column i.
        /// </summary>
        private readonly List<Label> _headerLabels = new List<Label>();
        private readonly List<Label> _valueLabels = new List<Label>();
        private readonly List<float> _columnWidths = new List<float>();
        /// <summary>
        /// Holds the header-row rectangles first, then the value-row ones, so after layout it has
        /// two entries per column.
        /// </summary>
        private readonly List<Rect> _cellRects = new List<Rect>();

        public ChartHeaderLabels()
        {
            // The element is never a picking target, so pointer events reach whatever lies beneath
            // it.
            pickingMode = PickingMode.Ignore;
            AddToClassList("chart-header-labels");

            generateVisualContent += OnGenerateVisualContent;
            // Re-measures and redraws each time the element joins a panel; this does nothing while
            // there are no columns.
            RegisterCallback<AttachToPanelEvent>(_ => RebuildLayoutIfNeeded());
        }

        public void SetHeaders(IReadOnlyList<string> headers)
        {
            int columnCount = headers?.Count ?? 0;
            // A null or empty header list removes all labels and collapses the element to 0×0.
            if (columnCount <= 0)
            {
                ClearColumns();
                return;
            }

            // A different column count discards all labels, so value texts reset to "-" and
            // SetValues must be called again.
            if (_headerLabels.Count != columnCount)
            {
                RebuildColumns(columnCount);
            }

            bool textChanged = false;
            for (int i = 0; i < columnCount; i++)
            {
                string text = NormalizeText(headers[i]);
                textChanged |= SetTextIfChanged(_headerLabels[i], text);
            }

            // The empty-rects check forces a first layout even when no text changed. For example,
            // after a rebuild with all-blank headers, every label stays "-".
            if (textChanged || _cellRects.Count == 0)
            {
                BuildLayout();
                MarkDirtyRepaint();
            }
        }

        public void SetValues(IReadOnlyList<string> values)
        {
            int columnCount = _valueLabels.Count;
            if (columnCount == 0)
                return;

            bool textChanged = false;
            for (int i = 0; i < columnCount; i++)
            {
                // A null list or a missing entry shows "-", and entries past the column count are
                // ignored. With three columns and values ["5"], the cells read "5", "-", "-".
                string text = values != null && i < values.Count ? NormalizeText(values[i]) : "-";
                textChanged |= SetTextIfChanged(_valueLabels[i], text);
            }

            if (textChanged)
            {
                BuildLayout();
                MarkDirtyRepaint();
            }
        }

        private void OnGenerateVisualContent(MeshGenerationContext context)
        {
            if (_cellRects.Count == 0)
                return;

            // Skips drawing while the content rect has no area.
            if (contentRect.width <= 0f || contentRect.height <= 0f)
                return;

            Painter2D painter = context.painter2D;
            painter.fillColor = CELL_COLOR;

            for (int i = 0; i < _cellRects.Count; i++)
            {
                DrawRect(painter, _cellRects[i]);
            }
        }

        private void ClearColumns()
        {
            for (int i = 0; i < _headerLabels.Count; i++)
                _headerLabels[i].RemoveFromHierarchy();
            
            for (int i = 0; i < _valueLabels.Count; i++)
                _valueLabels[i].RemoveFromHierarchy();

            _headerLabels.Clear();
            _valueLabels.Clear();
            _columnWidths.Clear();
            _cellRects.Clear();
            style.width = 0f;
            style.height = 0f;
            MarkDirtyRepaint();
        }

        private void RebuildColumns(int count)
        {
            ClearColumns();
            // Capacities only grow. Cell rects need room for two per column.
            _headerLabels.Capacity = Mathf.Max(_headerLabels.Capacity, count);
            _valueLabels.Capacity = Mathf.Max(_valueLabels.Capacity, count);
            _columnWidths.Capacity = Mathf.Max(_columnWidths.Capacity, count);
            _cellRects.Capacity = Mathf.Max(_cellRects.Capacity, count * 2);

            for (int i = 0; i < count; i++)
            {
                var headerLabel = new Label("-") { pickingMode = PickingMode.Ignore };
                headerLabel.style.position = Position.Absolute;
                headerLabel.AddToClassList("chart-header-labels__text");
                headerLabel.AddToClassList("chart-header-labels__text--header");
                _headerLabels.Add(headerLabel);
                Add(headerLabel);

                var valueLabel = new Label("-") { pickingMode = PickingMode.Ignore };
                valueLabel.style.position = Position.Absolute;
                valueLabel.AddToClassList("chart-header-labels__text");
                // The first column's value cell gets the header style class instead of the value
                // one.
                valueLabel.AddToClassList(i == 0 ? "chart-header-labels__text--header" : "chart-header-labels__text--value");
                _valueLabels.Add(valueLabel);
                Add(valueLabel);

                _columnWidths.Add(0f);
            }
        }

        private void BuildLayout()
        {
            int count = _headerLabels.Count;
            if (count == 0)
                return;

            _cellRects.Clear();

            float totalWidth = 0f;
            for (int i = 0; i < count; i++)
            {
                float minimumWidth = i == 0 ? MIN_FIRST_COLUMN_WIDTH : MIN_COLUMN_WIDTH;
                float headerWidth = MeasureTextWidth(_headerLabels[i], _headerLabels[i].text);
                float valueWidth = MeasureTextWidth(_valueLabels[i], _valueLabels[i].text);
                float measuredWidth = Mathf.Max(headerWidth, valueWidth);
                if (!IsFinite(measuredWidth))
                    measuredWidth = minimumWidth;

                // Each column takes the wider of its header and value text, but no less than its
                // minimum. A header measuring 30 and a value measuring 70 give 70 in a later
                // column; two 10-wide texts in column 0 give 22.
                float columnWidth = Mathf.Max(minimumWidth, measuredWidth);
                if (!IsFinite(columnWidth))
                    columnWidth = minimumWidth;

                _columnWidths[i] = columnWidth;
                totalWidth += columnWidth;
            }

            // Adds the 1px gaps between columns, one fewer than the column count. Widths 22, 52
            // and 70 total 146.
            totalWidth += CELL_GAP * (count - 1);
            // If the sum is not a finite, non-negative number, the width is recomputed from the
            // minimum column widths alone.
            if (!IsFinite(totalWidth) || totalWidth < 0f)
            {
                totalWidth = 0f;
                for (int i = 0; i < count; i++)
                    totalWidth += i == 0 ? MIN_FIRST_COLUMN_WIDTH : MIN_COLUMN_WIDTH;
                totalWidth += CELL_GAP * (count - 1);
            }
            
            // Two 14px rows plus a 1px gap between them give 29.
            float totalHeight = ROW_HEIGHT + ROW_HEIGHT + 1f;
            style.width = totalWidth;
            style.height = totalHeight;

            float currentY = 0f;
            for (int rowIndex = 0; rowIndex < 2; rowIndex++)
            {
                float xOffset = 0f;
                for (int i = 0; i < count; i++)
                {
                    float columnWidth = _columnWidths[i];
                    var rect = new Rect(xOffset, currentY, columnWidth, ROW_HEIGHT);
                    _cellRects.Add(rect);

                    VisualElement label = rowIndex == 0 ? _headerLabels[i] : _valueLabels[i];
                    label.style.left = rect.x + CELL_PADDING_X;
                    label.style.top = rect.y;
                    // Labels sit inside the cell, inset by CELL_PADDING_X on each side, and their
                    // width is clamped at zero.
                    label.style.width = Mathf.Max(0, rect.width - (CELL_PADDING_X * 2f));
                    label.style.height = rect.height;
                    label.style.unityTextAlign = TextAnchor.MiddleCenter;

                    xOffset += columnWidth + CELL_GAP;
                }
                // The next row starts 15 below, leaving a 1px gap.
                currentY += ROW_HEIGHT + 1f;
            }
        }

        private static float MeasureTextWidth(Label label, string text)
        {
            string normalized = NormalizeText(text);
            // Undefined measure modes give the unconstrained natural text size, and only its width
            // is used.
            float measuredWidth = label.MeasureTextSize(
                    normalized,
                    0f,
                    MeasureMode.Undefined,
                    0f,
                    MeasureMode.Undefined).x;

            // Uses an estimate of 6px per character when measuring gives nothing usable, so "abc"
            // becomes 18.
            if (!IsFinite(measuredWidth) || measuredWidth <= 0f)
                measuredWidth = normalized.Length * FALLBACK_CHAR_WIDTH;
            
            // Rounds up, then adds both paddings and the extra pixel: 40.3 becomes 41 + 2 + 1 =
            // 44.
            float paddedWidth = Mathf.Ceil(measuredWidth) + CELL_PADDING_X * 2f + TEXT_MEASURE_EXTRA;
            if (!IsFinite(paddedWidth))
                return (normalized.Length * FALLBACK_CHAR_WIDTH) + (CELL_PADDING_X * 2f) + TEXT_MEASURE_EXTRA;

            return Mathf.Max(0f, paddedWidth);
        }

        private static bool SetTextIfChanged(Label label, string text)
        {
            // Returns whether the text changed, so callers can skip relayout and repaint.
            if (label.text == text)
                return false;

            label.text = text;
            return true;
        }

        private static string NormalizeText(string text)
        {
            // Null, empty or whitespace-only text becomes "-", so every cell shows and measures a
            // placeholder.
            if (string.IsNullOrWhiteSpace(text))
                return "-";

            return text.Trim();
        }

        private void RebuildLayoutIfNeeded()
        {
            if (_headerLabels.Count == 0)
                return;

            BuildLayout();
            MarkDirtyRepaint();
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Traces the four corners as a closed path and fills it with the painter's current fill
        /// color.
        /// </summary>
        private static void DrawRect(Painter2D painter, Rect rect)
        {
            painter.BeginPath();
            painter.MoveTo(new Vector2(rect.xMin, rect.yMin));
            painter.LineTo(new Vector2(rect.xMax, rect.yMin));
            painter.LineTo(new Vector2(rect.xMax, rect.yMax));
            painter.LineTo(new Vector2(rect.xMin, rect.yMax));
            painter.ClosePath();
            painter.Fill();
        }
    }
}
