/*
 * Draws a bar chart of unsigned 16-bit values in UI Toolkit, with grid lines, a baseline axis and
 * text labels, inside a horizontally scrolling plot element. SetValues stores the values and
 * either writes them straight away or sets up an eased transition from the values currently on
 * screen. During the transition a scheduled item repaints the plot every 16 ms. Each repaint runs
 * OnGenerateVisualContent: it derives the grid and plot rectangles from padding and any label
 * room, strokes the grid, bars and axis, and queues a rebuild of the Label children when the
 * layout moved or labels were marked dirty. Property setters share helpers that clamp, ignore
 * unchanged values and end in MarkLabelsDirty or MarkHistogramDirty, so every visible change comes
 * back through one plot repaint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    /// <summary>
    /// Histogram for UI Toolkit (UXML-friendly).
    /// Draws grid and bars, and provides dynamic axis label generation.
    /// 基于 UI Toolkit 的 Histogram，支持 UXML 属性与自适应轴标注。
    /// </summary>
    [UxmlElement]
    public partial class Histogram : VisualElement
    {
        /// <summary>
        /// Name passed to Resources.Load in the constructor. It is a mutable static, so a new value
        /// only affects histograms constructed after it is assigned.
        /// </summary>
        public static string STYLE_RESOURCE = "Chart";
        /// <summary>
        /// Smallest span GetSafeRange accepts before widening a range to one unit around its
        /// centre; also the lower bound of the edge tolerance in IsGridBorderValue.
        /// </summary>
        private const float K_MIN_RANGE = 0.0001f;
        /// <summary>
        /// Upper cap on how many lines or labels GetAdaptiveStride will allow along one axis,
        /// however large the span.
        /// </summary>
        private const int K_MAX_GRID_LINES = 512;
        /// <summary>
        /// Minimum pixel spacing between vertical grid lines. For example, a 240 px wide grid
        /// allows at most floor(240/24)+1 = 11 lines before lines are skipped.
        /// </summary>
        private const float K_MIN_X_GRID_SPACING = 24f;
        /// <summary>
        /// Minimum pixel spacing between horizontal grid lines, used the same way as the x spacing.
        /// </summary>
        private const float K_MIN_Y_GRID_SPACING = 12f;
        /// <summary>
        /// Label spacings are wider than the grid spacings, so labels thin out before the grid
        /// lines beneath them do.
        /// </summary>
        private const float K_MIN_X_LABEL_SPACING = 52f;
        /// <summary>
        /// Minimum vertical pixel spacing between y labels.
        /// </summary>
        private const float K_MIN_Y_LABEL_SPACING = 18f;
        /// <summary>
        /// Extra bottom space reserved by GetResolvedPaddingBottom when x labels are shown below
        /// the plot rather than inside it.
        /// </summary>
        private const float K_OUTSIDE_X_LABEL_GUTTER = 18f;

        // USS class names
        private const string USSChart = "chart";
        /// <summary>
        /// Block name for this element. The element class names below are built from it, so
        /// "histogram__layout" and so on must match the stylesheet.
        /// </summary>
        private const string USSHistogram = "histogram";
        private const string USSHistogramLayout = USSHistogram + "__layout";
        private const string USSHistogramYAxis = USSHistogram + "__y-axis";
        private const string USSHistogramScroll = USSHistogram + "__scroll";
        private const string USSHistogramPlot = USSHistogram + "__plot";
        /// <summary>
        /// The "chart" prefix is shared with the root class, so the label rules can apply to any
        /// element carrying the chart class.
        /// </summary>
        private const string USSLabelContainer = USSChart + "__labels-container";
        private const string USSLabelYAxis = USSChart + "__label--y";
        private const string USSLabelXAxis = USSChart + "__label--x";

        /// <summary>
        /// Root child that holds the fixed y-axis column and the scroll view as siblings.
        /// </summary>
        private readonly VisualElement _layout;
        /// <summary>
        /// Separate y-axis column outside the scroll view, so its labels don't scroll with the
        /// bars. UpdateLayoutState shows it only when a fixed width is set and y labels are on.
        /// </summary>
        private readonly VisualElement _yAxis;
        /// <summary>
        /// Element that paints the grid, bars and axis through generateVisualContent. It sits in
        /// the scroll view, so it scrolls when BarWidthPx makes it wider than the viewport.
        /// </summary>
        private readonly VisualElement _plot;
        /// <summary>
        /// Holds the x labels, and the y labels when no fixed y axis is used. It is cleared and
        /// refilled on every label rebuild.
        /// </summary>
        private readonly VisualElement _plotLabelsContainer;
        /// <summary>
        /// Holds the y labels when the fixed y-axis column is in use.
        /// </summary>
        private readonly VisualElement _yAxisLabelsContainer;
        private readonly ScrollView _scrollView;
        /// <summary>
        /// Values shown when no animation is running. During an animation it holds the start
        /// values, and drawing interpolates between _animationFromValues and _animationToValues
        /// instead.
        /// </summary>
        private readonly List<float> _values = new List<float>();
        /// <summary>
        /// Start and target values of the current transition. SetValues keeps both lists the same
        /// length as _values.
        /// </summary>
        private readonly List<float> _animationFromValues = new List<float>();
        private readonly List<float> _animationToValues = new List<float>();
        /// <summary>
        /// Per-pixel-column scratch buffers for DrawBinnedThinBars. They are kept as fields and
        /// reused on every repaint instead of being allocated per frame.
        /// </summary>
        private readonly List<float> _thinColumnTop = new List<float>();
        private readonly List<float> _thinColumnBottom = new List<float>();
        private readonly List<bool> _thinColumnOverMax = new List<bool>();
        /// <summary>
        /// Repaint ticker, created lazily by EnsureAnimationScheduler, paused when an animation
        /// ends and resumed by the next animated SetValues.
        /// </summary>
        private IVisualElementScheduledItem _animationItem;
        private bool _hasAnimation;
        /// <summary>
        /// Taken from Time.unscaledTime, so the transition length does not depend on
        /// Time.timeScale.
        /// </summary>
        private float _animationStartTime;
        /// <summary>
        /// Set while a label rebuild is queued, so that several requests before it runs give only
        /// one rebuild, using the most recent _labelsUpdateData.
        /// </summary>
        private bool _labelsScheduled;
        /// <summary>
        /// Starts true so the first successful paint builds the labels.
        /// </summary>
        private bool _labelsDirty = true;
        /// <summary>
        /// Plot rectangle used for the last label rebuild. A different rectangle on a later paint
        /// triggers a new rebuild even without a dirty flag.
        /// </summary>
        private Rect _lastPlotRect;
        /// <summary>
        /// Latest layout snapshot for the queued label rebuild. It is overwritten by each request,
        /// so the rebuild uses the newest geometry.
        /// </summary>
        private LabelUpdateData _labelsUpdateData;

        // 数据范围与步长
        [UxmlAttribute("x-min")]
        public float XMin
        {
            get => _xMin;
            // Min greater than max is accepted here. GetSafeRange swaps the two at draw time.
            set => SetRangeValue(ref _xMin, value);
        }

        private float _xMin;

        [UxmlAttribute("x-max")]
        public float XMax
        {
            get => _xMax;
            set => SetRangeValue(ref _xMax, value);
        }

        /// <summary>
        /// With the default x step of 30, the range 0..360 yields 13 grid values: 0, 30, …, 360.
        /// </summary>
        private float _xMax = 360;

        [UxmlAttribute("y-min")]
        public float YMin
        {
            get => _yMin;
            set => SetRangeValue(ref _yMin, value);
        }

        [UxmlAttribute("y-max")]
        public float YMax
        {
            get => _yMax;
            set => SetRangeValue(ref _yMax, value);
        }

        /// <summary>
        /// The defaults -1..1 with a y step of 0.5 give five horizontal grid values, and the bar
        /// baseline is 0.
        /// </summary>
        private float _yMin = -1;
        private float _yMax = 1;
        private float _xStep = 30;
        private float _yStep = 0.5f;

        /// <summary>
        /// Suffixes are appended to label text only, for example "90" plus "s" gives "90s".
        /// </summary>
        private string _xSuffix = string.Empty;
        private string _ySuffix = string.Empty;
        /// <summary>
        /// Multipliers scale the label text, and the step used to choose decimals, but not where
        /// labels or bars are placed.
        /// </summary>
        private float _xLabelMultiplier = 1f;
        private float _yLabelMultiplier = 1f;

        [UxmlAttribute("x-step")]
        public float XStep
        {
            get => _xStep;
            // SetStepValue stores the absolute value, so a negative step behaves like its positive
            // counterpart. A step of 0 turns off the stepped grid and labels for that axis.
            set => SetStepValue(ref _xStep, value);
        }

        [UxmlAttribute("y-step")]
        public float YStep
        {
            get => _yStep;
            set => SetStepValue(ref _yStep, value);
        }

        [UxmlAttribute("x-suffix")]
        public string XSuffix
        {
            get => _xSuffix;
            // Null is stored as an empty string by SetSuffixValue.
            set => SetSuffixValue(ref _xSuffix, value);
        }

        [UxmlAttribute("y-suffix")]
        public string YSuffix
        {
            get => _ySuffix;
            set => SetSuffixValue(ref _ySuffix, value);
        }

        [UxmlAttribute("x-label-multiplier")]
        public float XLabelMultiplier
        {
            get => _xLabelMultiplier;
            // Stored as given, including zero or negative factors, which scale or flip the printed
            // numbers.
            set => SetLabelMultiplier(ref _xLabelMultiplier, value);
        }

        [UxmlAttribute("y-label-multiplier")]
        public float YLabelMultiplier
        {
            get => _yLabelMultiplier;
            set => SetLabelMultiplier(ref _yLabelMultiplier, value);
        }

        #region UXML Attributes

        // 颜色
        [UxmlAttribute("grid-color")]
        public Color GridColor
        {
            get => _gridColor;
            // Grid color change only repaints. DrawAxis also derives the axis color from it.
            set => SetColorValue(ref _gridColor, value);
        }

        [UxmlAttribute("label-color")]
        public Color LabelColor
        {
            get => _labelColor;
            // Also marks labels dirty, because CreateLabel copies the label color inline into each
            // Label, and only a rebuild applies the new color.
            set => SetColorValue(ref _labelColor, value, true, true);
        }

        [UxmlAttribute("bar-color")]
        public Color BarColor
        {
            get => _barColor;
            set => SetColorValue(ref _barColor, value);
        }

        /// <summary>
        /// Threshold for the over-max color. 0 turns the feature off; otherwise any value at or
        /// above it, before clamping to the y range, is drawn in BarOverMaxColor.
        /// </summary>
        [UxmlAttribute("bar-max-value")]
        public ushort BarMaxValue
        {
            get => _barMaxValue;
            set
            {
                if (_barMaxValue == value)
                    return;

                _barMaxValue = value;
                MarkHistogramDirty();
            }
        }

        [UxmlAttribute("bar-over-max-color")]
        public Color BarOverMaxColor
        {
            get => _barOverMaxColor;
            set => SetColorValue(ref _barOverMaxColor, value);
        }

        /// <summary>
        /// The axis line reuses this RGB with alpha raised by 0.3, so by default it draws at 0.55
        /// alpha over a 0.25-alpha grid.
        /// </summary>
        private Color _gridColor = new Color(1f, 1f, 1f, 0.25f);
        private Color _labelColor = new Color(1f, 1f, 1f, 0.7f);
        private Color _barColor = Color.white;
        private Color _barOverMaxColor = Color.red;
        private ushort _barMaxValue;

        // 网格线
        [UxmlAttribute("grid-line-width")]
        public float GridLineWidth
        {
            get => _gridLineWidth;
            // SetValue clamps the width to at least 0.1 px; the drawing code clamps it again.
            set => SetValue(ref _gridLineWidth, value, 0.1f);
        }

        [UxmlAttribute("axis-line-width")]
        public float AxisLineWidth
        {
            get => _axisLineWidth;
            set => SetValue(ref _axisLineWidth, value, 0.1f);
        }

        private float _gridLineWidth = 1f;
        private float _axisLineWidth = 1.5f;

        [UxmlAttribute("bar-gap")]
        public float BarGap
        {
            get => _barGap;
            set => SetValue(ref _barGap, value, 0f);
        }

        /// <summary>
        /// Fixed pixel width per bar. When it is above 0 and values exist, UpdateContentWidth sizes
        /// the plot to count × width so the scroll view can scroll horizontally. At 0 the plot
        /// stretches to fit.
        /// </summary>
        [UxmlAttribute("bar-width-px")]
        public float BarWidthPx
        {
            get => _barWidthPx;
            set
            {
                float resolvedValue = Mathf.Max(0f, value);
                if (Mathf.Approximately(_barWidthPx, resolvedValue))
                    return;

                _barWidthPx = resolvedValue;
                // The plot width depends on this value, so the width is recomputed before the
                // repaint.
                UpdateContentWidth();
                MarkLabelsDirty();
            }
        }

        [UxmlAttribute("animation-duration")]
        public float AnimationDuration
        {
            get => _animationDuration;
            // Only stored, with no repaint. 0 makes SetValues jump straight to the new values, and
            // it ends a running transition at the next paint.
            set => _animationDuration = Mathf.Max(0f, value);
        }

        [UxmlAttribute("fixed-y-axis-width")]
        public float FixedYAxisWidth
        {
            get => _fixedYAxisWidth;
            // Above 0.01 px, and with y labels shown, this puts y labels in a separate column of
            // this width outside the scroll view.
            set
            {
                float resolvedValue = Mathf.Max(0f, value);
                if (Mathf.Approximately(_fixedYAxisWidth, resolvedValue))
                    return;

                _fixedYAxisWidth = resolvedValue;
                // Shows or hides the y-axis column and applies its width before labels are rebuilt
                // into it.
                UpdateLayoutState();
                MarkLabelsDirty();
            }
        }

        private float _barGap;
        private float _barWidthPx;
        private float _animationDuration = 0.35f;
        private float _fixedYAxisWidth;

        // 边距（内边距）
        [UxmlAttribute("padding-left")]
        public float PaddingLeft
        {
            get => _paddingLeft;
            // Paddings apply only while UsePadding is true. Setting one marks labels dirty because
            // label positions follow the plot rectangle.
            set => SetValue(ref _paddingLeft, value, 0f, true);
        }

        [UxmlAttribute("padding-right")]
        public float PaddingRight
        {
            get => _paddingRight;
            set => SetValue(ref _paddingRight, value, 0f, true);
        }

        [UxmlAttribute("padding-top")]
        public float PaddingTop
        {
            get => _paddingTop;
            set => SetValue(ref _paddingTop, value, 0f, true);
        }

        [UxmlAttribute("padding-bottom")]
        public float PaddingBottom
        {
            get => _paddingBottom;
            set => SetValue(ref _paddingBottom, value, 0f, true);
        }

        private float _paddingLeft = 36f;
        private float _paddingRight = 8f;
        private float _paddingTop = 8f;
        private float _paddingBottom = 18f;

        /// <summary>
        /// Vertical grid lines are off by default; horizontal ones are on.
        /// </summary>
        [UxmlAttribute("show-x-grid")]
        public bool ShowXGrid
        {
            get => _showXGrid;
            set
            {
                if (_showXGrid == value)
                    return;

                _showXGrid = value;
                MarkHistogramDirty();
            }
        }

        private bool _showXGrid;

        [UxmlAttribute("show-y-grid")]
        public bool ShowYGrid
        {
            get => _showYGrid;
            set
            {
                if (_showYGrid == value)
                    return;

                _showYGrid = value;
                MarkHistogramDirty();
            }
        }

        private bool _showYGrid = true;

        [UxmlAttribute("show-axis")]
        public bool ShowAxis
        {
            get => _showAxis;
            set
            {
                if (_showAxis == value)
                    return;

                _showAxis = value;
                MarkHistogramDirty();
            }
        }

        private bool _showAxis = true;

        /// <summary>
        /// Off by default. When on with labels outside, GetResolvedPaddingBottom reserves
        /// K_OUTSIDE_X_LABEL_GUTTER below the plot.
        /// </summary>
        [UxmlAttribute("show-x-labels")]
        public bool ShowXLabels
        {
            get => _showXLabels;
            set
            {
                if (_showXLabels == value)
                    return;

                _showXLabels = value;
                MarkLabelsDirty();
            }
        }

        private bool _showXLabels;

        /// <summary>
        /// Suppresses only the label at the last grid index; its grid line is still drawn.
        /// </summary>
        [UxmlAttribute("disable-last-x-label")]
        public bool DisableLastXLabel
        {
            get => _disableLastXLabel;
            set
            {
                if (_disableLastXLabel == value)
                    return;

                _disableLastXLabel = value;
                MarkLabelsDirty();
            }
        }

        private bool _disableLastXLabel;

        [UxmlAttribute("show-y-labels")]
        public bool ShowYLabels
        {
            get => _showYLabels;
            set
            {
                if (_showYLabels == value)
                    return;

                _showYLabels = value;
                // The fixed y-axis column appears only while y labels are shown, so its visibility
                // is updated with this flag.
                UpdateLayoutState();
                MarkLabelsDirty();
            }
        }

        private bool _showYLabels = true;

        /// <summary>
        /// Draws labels within the chart area. GetGridLayout then extends the grid range by one
        /// step on the sides where labels need room.
        /// </summary>
        [UxmlAttribute("labels-inside")]
        public bool LabelsInside
        {
            get => _labelsInside;
            set
            {
                if (_labelsInside == value)
                    return;

                _labelsInside = value;
                MarkLabelsDirty();
            }
        }

        private bool _labelsInside;

        /// <summary>
        /// With labels inside and x labels shown, this adds one extra x step past the upper end,
        /// leaving room on the right.
        /// </summary>
        [UxmlAttribute("expand-x")]
        public bool ExpandX
        {
            get => _expandX;
            set
            {
                if (_expandX == value)
                    return;

                _expandX = value;
                MarkLabelsDirty();
            }
        }

        private bool _expandX = true;

        /// <summary>
        /// When false, grid lines within a small tolerance of a range edge are skipped, and the
        /// edge labels get their clamped alignment.
        /// </summary>
        private bool _gridBorder;

        [UxmlAttribute("grid-border")]
        public bool GridBorder
        {
            get => _gridBorder;
            set
            {
                if (_gridBorder == value)
                    return;

                _gridBorder = value;
                MarkLabelsDirty();
            }
        }

        /// <summary>
        /// When false, all four padding values are ignored; the outside-x-label gutter is still
        /// added at the bottom.
        /// </summary>
        private bool _usePadding;

        [UxmlAttribute("use-padding")]
        public bool UsePadding
        {
            get => _usePadding;
            set
            {
                if (_usePadding == value)
                    return;

                _usePadding = value;
                MarkLabelsDirty();
            }
        }

        /// <summary>
        /// When above 0, DrawHorizontalGrid draws this many evenly spaced lines and ignores YStep.
        /// </summary>
        private int _fixedHorizontalGridLines;

        [UxmlAttribute("fixed-horizontal-grid-lines")]
        public int FixedHorizontalGridLines
        {
            get => _fixedHorizontalGridLines;
            set
            {
                // Negative counts are treated as 0, which falls back to the stepped grid.
                int resolvedValue = Mathf.Max(0, value);
                if (_fixedHorizontalGridLines == resolvedValue)
                    return;

                _fixedHorizontalGridLines = resolvedValue;
                MarkHistogramDirty();
            }
        }

        /// <summary>
        /// Exposes the inner scroll view so callers can read or set its scroll offset.
        /// </summary>
        public ScrollView ScrollView => _scrollView;

        #endregion

        /// <summary>
        /// Immutable min/max pair for an axis range. GetSafeRange produces ranges with Min below
        /// Max and a span of at least K_MIN_RANGE.
        /// </summary>
        private readonly struct Range
        {
            public readonly float Min;
            public readonly float Max;

            public Range(float min, float max)
            {
                Min = min;
                Max = max;
            }
        }

        /// <summary>
        /// Builds the fixed hierarchy: root, then layout, then the y-axis column with its label
        /// container and the horizontal scroll view holding the plot and its label container.
        /// </summary>
        public Histogram()
        {
            // Load default USS
            StyleSheet sheet = Resources.Load<StyleSheet>(STYLE_RESOURCE);
            // If the stylesheet is not found, the chart still draws, and labels keep their inline
            // color.
            if (sheet != null)
            {
                styleSheets.Add(sheet);
            }
            // Every child created here ignores picking, so pointer events go to the root or the
            // scroll view rather than the drawing layers.
            pickingMode = PickingMode.Position;

            style.flexGrow = 1;
            AddToClassList(USSChart);
            AddToClassList(USSHistogram);

            // Layout
            _layout = VisualElementTools.CreateElement(
                new VisualElement
                {
                    pickingMode = PickingMode.Ignore
                },
                USSHistogramLayout
            );
            Add(_layout);

            _yAxis = VisualElementTools.CreateElement(
                new VisualElement
                {
                    pickingMode = PickingMode.Ignore
                },
                USSHistogramYAxis
            );
            _layout.Add(_yAxis);

            _yAxisLabelsContainer = VisualElementTools.CreateElement(
                new VisualElement
                {
                    pickingMode = PickingMode.Ignore
                },
                USSLabelContainer
            );
            _yAxis.Add(_yAxisLabelsContainer);

            // ScrollView
            _scrollView = new ScrollView(ScrollViewMode.Horizontal)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Auto,
                verticalScrollerVisibility = ScrollerVisibility.Hidden
            };
            _scrollView.AddToClassList(USSHistogramScroll);
            // A row-direction content container with full minimum height lets the plot fill the
            // viewport's height while widening horizontally.
            _scrollView.contentContainer.style.flexDirection = FlexDirection.Row;
            _scrollView.contentContainer.style.minHeight = new Length(100, LengthUnit.Percent);
            _layout.Add(_scrollView);

            // Plot
            _plot = VisualElementTools.CreateElement(
                new VisualElement
                {
                    pickingMode = PickingMode.Ignore
                },
                USSHistogramPlot);
            // All grid, bar and axis drawing happens in this callback whenever the plot is marked
            // dirty.
            _plot.generateVisualContent += OnGenerateVisualContent;
            _scrollView.Add(_plot);

            _plotLabelsContainer = VisualElementTools.CreateElement(
                new VisualElement
                {
                    pickingMode = PickingMode.Ignore
                },
                USSLabelContainer
            );
            _plot.Add(_plotLabelsContainer);
            // Hides the y-axis column at start-up, because the default fixed width is 0.
            UpdateLayoutState();

            // Size changes of the root, plot or y-axis column all mark labels dirty, so label
            // positions follow layout.
            RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            _plot.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            _yAxis.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        }

        public void SetValues(ushort[] values, bool animate = true)
        {
            // Forwards to the list overload; an array already implements IReadOnlyList.
            SetValues((IReadOnlyList<ushort>)values, animate);
        }

        public void SetValues(IReadOnlyList<ushort> values, bool animate = true)
        {
            // Null or empty input clears the chart instead of animating to nothing.
            var valueCount = values?.Count ?? 0;
            if (valueCount <= 0)
            {
                ClearValues();
                return;
            }

            // Must run before the lists are resized. It freezes a running transition at its
            // current eased point, so a new transition starts from what is on screen rather than
            // jumping.
            SnapshotAnimatedValuesIfNeeded();

            Range yRange = GetSafeRange(_yMin, _yMax);
            // New slots are filled with the baseline, so bars added by a longer input grow out of
            // the axis.
            float baseline = GetHistogramBaseline(yRange);
            int previousCount = _values.Count;
            ResizeList(_values, valueCount, baseline);
            ResizeList(_animationFromValues, valueCount, baseline);
            ResizeList(_animationToValues, valueCount, baseline);
            // The number of values may have changed, so the fixed-width plot size is recomputed.
            UpdateContentWidth();

            // Immediate path: all three lists get the new values and the ticker is paused.
            if (!animate || _animationDuration <= 0f)
            {
                for (int i = 0; i < valueCount; i++)
                {
                    float value = values[i];
                    _values[i] = value;
                    _animationFromValues[i] = value;
                    _animationToValues[i] = value;
                }

                _hasAnimation = false;
                _animationItem?.Pause();
                MarkHistogramDirty();
                return;
            }

            // Animated path. Existing indices start from their snapshotted value and new ones from
            // the baseline. For example, going from 3 to 5 values starts indices 3 and 4 at the
            // baseline.
            for (int i = 0; i < valueCount; i++)
            {
                float fromValue = i < previousCount ? _values[i] : baseline;
                _values[i] = fromValue;
                _animationFromValues[i] = fromValue;
                _animationToValues[i] = values[i];
            }

            _hasAnimation = true;
            _animationStartTime = Time.unscaledTime;
            // Starts or resumes the 16 ms repaint ticker that advances the transition.
            EnsureAnimationScheduler();
            MarkHistogramDirty();
        }

        public int GetValueCount()
        {
            return _values.Count;
        }

        /// <summary>
        /// Returns early when already empty, so repeated clears do not trigger repaints.
        /// </summary>
        public void ClearValues()
        {
            if (_values.Count == 0 && _animationFromValues.Count == 0 && _animationToValues.Count == 0)
                return;

            _values.Clear();
            _animationFromValues.Clear();
            _animationToValues.Clear();
            UpdateContentWidth();
            _hasAnimation = false;
            _animationItem?.Pause();
            MarkHistogramDirty();
        }

        /// <summary>
        /// Draws in a fixed order: grid first, bars over it, then the axis line on top. It also
        /// decides whether labels need rebuilding.
        /// </summary>
        private void OnGenerateVisualContent(MeshGenerationContext context)
        {
            Rect rect = _plot.contentRect;
            // Before layout, the content rectangle can be empty, so nothing is drawn and labels
            // stay dirty.
            if (rect.width <= 0f || rect.height <= 0f)
                return;

            Range xRange = GetSafeRange(_xMin, _xMax);
            Range yRange = GetSafeRange(_yMin, _yMax);
            // Padding, label room and the plot rectangle are worked out in one place; see
            // GetGridLayout.
            GridLayout layout = GetGridLayout(rect, xRange, yRange);
            Painter2D painter = context.painter2D;

            // The grid uses the expanded ranges over the whole grid rectangle, while bars and axis
            // use the plot rectangle and the unexpanded y range.
            DrawGrid(painter, layout.GridRect, layout.GridXRange, layout.GridYRange);
            // Besides reading the eased progress, this finishes the transition once time is up,
            // copying the targets into _values and pausing the ticker.
            bool isAnimating = TryGetAnimationT(out float animationT);
            DrawBars(painter, layout.PlotRect, yRange, isAnimating, animationT);
            DrawAxis(painter, layout.PlotRect, yRange);

            // Labels are rebuilt through a queued callback only when flagged or when the plot
            // rectangle moved, not on every animation frame.
            if (_labelsDirty || !_lastPlotRect.Equals(layout.PlotRect))
            {
                _labelsDirty = false;
                _lastPlotRect = layout.PlotRect;
                RequestLabelsUpdate(layout.PlotRect, xRange, yRange, layout.Insets);
            }
        }

        /// <summary>
        /// All grid lines are added to one path and stroked once.
        /// </summary>
        private void DrawGrid(Painter2D painter, Rect gridRect, Range xRange, Range yRange)
        {
            painter.strokeColor = GridColor;
            painter.lineWidth = Mathf.Max(0.1f, GridLineWidth);
            painter.lineCap = LineCap.Butt;
            painter.BeginPath();

            if (_showXGrid)
            {
                DrawVerticalGrid(painter, gridRect, xRange);
            }

            if (_showYGrid)
            {
                DrawHorizontalGrid(painter, gridRect, yRange);
            }

            painter.Stroke();
        }

        /// <summary>
        /// Divides the plot width into one equal slot per value. For example, a 300 px plot with 10
        /// values gives 30 px slots, and a BarGap of 4 leaves bars 26 px wide, inset 2 px on each
        /// side.
        /// </summary>
        private void DrawBars(Painter2D painter, Rect plotRect, Range yRange, bool isAnimating, float animationT)
        {
            int count = _values.Count;
            if (count <= 0)
                return;

            float slotWidth = plotRect.width / count;
            if (slotWidth <= 0f)
                return;

            // The gap is clamped so at least 0.1 px of bar remains in each slot.
            float gap = Mathf.Clamp(BarGap, 0f, Mathf.Max(0f, slotWidth - 0.1f));
            float halfGap = gap * 0.5f;
            float baseline = GetHistogramBaseline(yRange);
            float baselineY = ValueToY(plotRect, yRange, baseline);

            // Slots of 1.5 px or less are drawn as strokes instead of filled rectangles.
            if (slotWidth <= 1.5f)
            {
                DrawThinBars(painter, plotRect, yRange, isAnimating, animationT, baselineY, slotWidth, gap);
                return;
            }

            for (int i = 0; i < count; i++)
            {
                float value = GetAnimatedValue(i, isAnimating, animationT);
                // The drawn height is clamped to the y range so bars stay inside the plot. The
                // color test uses the unclamped value, so an over-max value still shows red even
                // when capped.
                float clampedValue = Mathf.Clamp(value, yRange.Min, yRange.Max);
                float valueY = ValueToY(plotRect, yRange, clampedValue);

                float barX = plotRect.xMin + i * slotWidth + halfGap;
                float barXMax = plotRect.xMin + (i + 1) * slotWidth - halfGap;
                if (barXMax <= barX)
                    continue;

                // Min and max let bars grow down from the baseline for values below it.
                float barY = Mathf.Min(baselineY, valueY);
                float barHeight = Mathf.Max(baselineY, valueY) - barY;
                // Bars that round to no height are skipped.
                if (barHeight <= 0.01f)
                    continue;

                painter.fillColor = GetBarColor(value);
                DrawFilledRect(painter, barX, barY, barXMax - barX, barHeight);
            }
        }

        /// <summary>
        /// Draws one vertical stroke per value, centred in its slot, using a line width of slot
        /// minus gap (at least 0.1 px). Slots under 1 px go to the binned path instead.
        /// </summary>
        private void DrawThinBars(
            Painter2D painter,
            Rect plotRect,
            Range yRange,
            bool isAnimating,
            float animationT,
            float baselineY,
            float slotWidth,
            float gap)
        {
            int count = _values.Count;

            // When there are more values than available pixels, multiple values map
            // to the same pixel column. Bin them: track min and max Y per column,
            // then draw one line spanning the full range — avoids overdraw and
            // eliminates anti-aliased loops that cause flickering.
            if (slotWidth < 1f)
            {
                DrawBinnedThinBars(painter, plotRect, yRange, isAnimating, animationT, baselineY);
                return;
            }

            float barWidth = Mathf.Max(0.1f, slotWidth - gap);
            painter.lineWidth = barWidth;
            painter.lineCap = LineCap.Butt;

            for (int i = 0; i < count; i++)
            {
                float value = GetAnimatedValue(i, isAnimating, animationT);
                float clampedValue = Mathf.Clamp(value, yRange.Min, yRange.Max);
                float valueY = ValueToY(plotRect, yRange, clampedValue);
                // Each stroke is centred in its slot, so (i + 0.5) × slotWidth.
                float centerX = plotRect.xMin + (i + 0.5f) * slotWidth;

                // Each value needs its own stroke because the stroke color can differ per bar.
                painter.strokeColor = GetBarColor(value);
                painter.BeginPath();
                painter.MoveTo(new Vector2(centerX, baselineY));
                painter.LineTo(new Vector2(centerX, valueY));
                painter.Stroke();
            }
        }

        /// <summary>
        /// Bins multiple values into pixel columns. For each column, tracks the minimum
        /// and maximum Y so that each column is drawn as a single filled line (avoids
        /// overdraw from many individually-drawn lines landing on the same column).
        /// </summary>
        private void DrawBinnedThinBars(
            Painter2D painter,
            Rect plotRect,
            Range yRange,
            bool isAnimating,
            float animationT,
            float baselineY)
        {
            int count = _values.Count;
            // One column per whole pixel of plot width, with at least one column.
            int columnCount = Mathf.Max(1, Mathf.FloorToInt(plotRect.width));
            if (count <= 0 || columnCount <= 0)
                return;

            // Every column starts as a zero-length span at the baseline, so each drawn line
            // reaches the baseline and columns whose values all sit on it are skipped.
            ResizeList(_thinColumnTop, columnCount, baselineY);
            ResizeList(_thinColumnBottom, columnCount, baselineY);
            ResizeList(_thinColumnOverMax, columnCount, false);

            for (int i = 0; i < columnCount; i++)
            {
                _thinColumnTop[i] = baselineY;
                _thinColumnBottom[i] = baselineY;
                _thinColumnOverMax[i] = false;
            }

            for (int i = 0; i < count; i++)
            {
                float value = GetAnimatedValue(i, isAnimating, animationT);
                float clampedValue = Mathf.Clamp(value, yRange.Min, yRange.Max);
                float valueY = ValueToY(plotRect, yRange, clampedValue);

                // Maps a value's slot centre to a pixel column. For example, with 1000 values over
                // 400 columns, value 0 gives 0.2, which is column 0, and value 999 gives 399.8,
                // which is column 399.
                int column = Mathf.Clamp((int)((i + 0.5f) / count * columnCount), 0, columnCount - 1);
                // Smaller Y is higher on screen, so the top keeps the minimum Y and the bottom the
                // maximum.
                if (valueY < _thinColumnTop[column])
                    _thinColumnTop[column] = valueY;
                if (valueY > _thinColumnBottom[column])
                    _thinColumnBottom[column] = valueY;

                // A single over-max value colors the whole column.
                if (IsOverMaxValue(value))
                    _thinColumnOverMax[column] = true;
            }

            // Because the column count is the floored width, each column is at least 1 px wide,
            // slightly more for fractional widths.
            float pixelWidthPerColumn = plotRect.width / columnCount;
            painter.lineWidth = Mathf.Max(0.5f, pixelWidthPerColumn);
            painter.lineCap = LineCap.Butt;

            for (int col = 0; col < columnCount; col++)
            {
                float topY = _thinColumnTop[col];
                float bottomY = _thinColumnBottom[col];
                if (Mathf.Abs(bottomY - topY) < 0.01f)
                    continue;

                float centerX = plotRect.xMin + (col + 0.5f) * pixelWidthPerColumn;
                painter.strokeColor = _thinColumnOverMax[col] ? _barOverMaxColor : _barColor;
                painter.BeginPath();
                painter.MoveTo(new Vector2(centerX, topY));
                painter.LineTo(new Vector2(centerX, bottomY));
                painter.Stroke();
            }
        }

        /// <summary>
        /// Draws a horizontal line at the baseline across the plot, in the grid color with alpha
        /// raised by 0.3 and clamped to 1.
        /// </summary>
        private void DrawAxis(Painter2D painter, Rect plotRect, Range yRange)
        {
            if (!_showAxis)
                return;

            float baseline = GetHistogramBaseline(yRange);
            if (baseline < yRange.Min || baseline > yRange.Max)
                return;

            float zeroY = ValueToY(plotRect, yRange, baseline);
            painter.strokeColor = new Color(
                _gridColor.r,
                _gridColor.g,
                _gridColor.b,
                Mathf.Clamp01(_gridColor.a + 0.3f)
            );
            painter.lineWidth = Mathf.Max(0.1f, AxisLineWidth);
            painter.lineCap = LineCap.Butt;
            painter.BeginPath();
            painter.MoveTo(new Vector2(plotRect.xMin, zeroY));
            painter.LineTo(new Vector2(plotRect.xMax, zeroY));
            painter.Stroke();
        }

        /// <summary>
        /// Walks the multiples of XStep inside the expanded x range, thinning them with an adaptive
        /// stride and always keeping the last. For example, 11 values at a stride of 3 draw indices
        /// 0, 3, 6 and 9, then 10 is added because 10 % 3 is not 0.
        /// </summary>
        private void DrawVerticalGrid(Painter2D painter, Rect gridRect, Range xRange)
        {
            if (XStep <= 0)
                return;

            float xStep = Mathf.Abs(XStep);
            if (!TryGetGridIteration(xRange, xStep, out float xStart, out int xCount))
                return;

            int xStride = GetAdaptiveStride(xCount, gridRect.width, K_MIN_X_GRID_SPACING);
            for (int i = 0; i < xCount; i += xStride)
            {
                DrawVerticalGridLineAtIndex(painter, gridRect, xRange, xStep, xStart, i);
            }

            int lastIndex = xCount - 1;
            if (lastIndex > 0 && lastIndex % xStride != 0)
            {
                DrawVerticalGridLineAtIndex(painter, gridRect, xRange, xStep, xStart, lastIndex);
            }
        }

        /// <summary>
        /// Converts a grid index to its value and then to an x position in the grid rectangle. Edge
        /// values are skipped unless GridBorder is on.
        /// </summary>
        private void DrawVerticalGridLineAtIndex(Painter2D painter, Rect gridRect, Range xRange, float step, float start, int index)
        {
            float value = start + step * index;
            if (!_gridBorder && IsGridBorderValue(value, xRange.Min, xRange.Max, step))
                return;

            // Positions are relative to the expanded range, so a value's line lands at the same x
            // as the plot rectangle's mapping of that value.
            float t = Mathf.InverseLerp(xRange.Min, xRange.Max, value);
            float x = Mathf.Lerp(gridRect.xMin, gridRect.xMax, t);
            painter.MoveTo(new Vector2(x, gridRect.yMin));
            painter.LineTo(new Vector2(x, gridRect.yMax));
        }

        /// <summary>
        /// Uses the same stride scheme as the vertical grid, but a fixed line count takes priority
        /// over YStep.
        /// </summary>
        private void DrawHorizontalGrid(Painter2D painter, Rect gridRect, Range yRange)
        {
            if (_fixedHorizontalGridLines > 0)
            {
                DrawFixedHorizontalGrid(painter, gridRect, _fixedHorizontalGridLines);
                return;
            }

            if (YStep <= 0)
                return;

            float yStep = Mathf.Abs(YStep);
            if (!TryGetGridIteration(yRange, yStep, out float yStart, out int yCount))
                return;

            int yStride = GetAdaptiveStride(yCount, gridRect.height, K_MIN_Y_GRID_SPACING);
            for (int i = 0; i < yCount; i += yStride)
            {
                DrawHorizontalGridLineAtIndex(painter, gridRect, yRange, yStep, yStart, i);
            }

            int lastIndex = yCount - 1;
            if (lastIndex > 0 && lastIndex % yStride != 0)
            {
                DrawHorizontalGridLineAtIndex(painter, gridRect, yRange, yStep, yStart, lastIndex);
            }
        }

        private void DrawHorizontalGridLineAtIndex(Painter2D painter, Rect gridRect, Range yRange, float step, float start, int index)
        {
            float value = start + step * index;
            if (!_gridBorder && IsGridBorderValue(value, yRange.Min, yRange.Max, step))
                return;

            float t = Mathf.InverseLerp(yRange.Min, yRange.Max, value);
            // Screen Y grows downward, so the range maximum maps to the top edge.
            float y = Mathf.Lerp(gridRect.yMax, gridRect.yMin, t);
            painter.MoveTo(new Vector2(gridRect.xMin, y));
            painter.LineTo(new Vector2(gridRect.xMax, y));
        }

        /// <summary>
        /// Spaces lines at 1/(n+1) fractions of the height and leaves out the top and bottom edges.
        /// For example, 3 lines sit at 25%, 50% and 75%.
        /// </summary>
        private static void DrawFixedHorizontalGrid(Painter2D painter, Rect gridRect, int lineCount)
        {
            if (lineCount <= 0)
                return;

            float ratioStep = 1f / (lineCount + 1f);
            for (int i = 1; i <= lineCount; i++)
            {
                float ratio = ratioStep * i;
                float y = Mathf.Lerp(gridRect.yMax, gridRect.yMin, ratio);
                painter.MoveTo(new Vector2(gridRect.xMin, y));
                painter.LineTo(new Vector2(gridRect.xMax, y));
            }
        }

        /// <summary>
        /// Always stores the latest geometry, but queues at most one callback. That callback clears
        /// the flag before rebuilding, so a request made during the rebuild queues a new one.
        /// </summary>
        private void RequestLabelsUpdate(Rect plotRect, Range xRange, Range yRange, LabelInsets insets)
        {
            _labelsUpdateData = new LabelUpdateData(plotRect, xRange, yRange, insets);
            if (_labelsScheduled)
                return;

            _labelsScheduled = true;
            schedule.Execute(() =>
            {
                _labelsScheduled = false;
                UpdateLabels(_labelsUpdateData);
            });
        }

        /// <summary>
        /// Rebuilds every label from scratch: both containers are emptied, then refilled according
        /// to the current flags.
        /// </summary>
        private void UpdateLabels(LabelUpdateData data)
        {
            _plotLabelsContainer.Clear();
            _yAxisLabelsContainer.Clear();

            if (_showXLabels)
                DrawXAxisLabels(_plotLabelsContainer, data.PlotRect, data.XRange, data.Insets);

            if (_showYLabels)
            {
                // A fixed y axis draws its labels in the separate column using that column's own
                // rectangle. There are no insets there, so the default struct is passed.
                if (HasFixedYAxis())
                {
                    Rect fixedYAxisPlotRect = GetFixedYAxisPlotRect();
                    if (fixedYAxisPlotRect.width > 0f && fixedYAxisPlotRect.height > 0f)
                        DrawYAxisLabels(_yAxisLabelsContainer, fixedYAxisPlotRect, data.YRange, default, true);
                }
                else
                {
                    DrawYAxisLabels(_plotLabelsContainer, data.PlotRect, data.YRange, data.Insets);
                }
            }
        }

        /// <summary>
        /// Uses the unexpanded x range and the plot rectangle. This puts labels at the same pixel
        /// positions as the grid lines drawn over the expanded range and grid rectangle.
        /// </summary>
        private void DrawXAxisLabels(VisualElement container, Rect plotRect, Range xRange, LabelInsets insets)
        {
            if (XStep <= 0)
                return;

            float xStep = Mathf.Abs(XStep);
            if (!TryGetGridIteration(xRange, xStep, out float xStart, out int xCount))
                return;

            // Labels use a wider minimum spacing than grid lines, so only some lines get a label
            // when space is tight.
            int xStride = GetAdaptiveStride(xCount, plotRect.width, K_MIN_X_LABEL_SPACING);
            for (int i = 0; i < xCount; i += xStride)
            {
                DrawXAxisLabelAtIndex(container, plotRect, xRange, insets, xStep, xStart, xCount, i);
            }

            int lastIndex = xCount - 1;
            if (lastIndex > 0 && lastIndex % xStride != 0)
            {
                DrawXAxisLabelAtIndex(container, plotRect, xRange, insets, xStep, xStart, xCount, lastIndex);
            }
        }

        private void DrawXAxisLabelAtIndex(VisualElement container, Rect plotRect, Range xRange, LabelInsets insets, float step, float start, int totalCount, int index)
        {
            // Checked against the true last index, so the suppressed label is the range's top
            // value even when thinning would otherwise have kept it.
            if (_disableLastXLabel && index == totalCount - 1)
                return;

            float value = start + step * index;
            float t = Mathf.InverseLerp(xRange.Min, xRange.Max, value);
            float x = Mathf.Lerp(plotRect.xMin, plotRect.xMax, t);
            // The step is scaled too, so decimals follow the printed numbers. For example, a step
            // of 0.5 with a multiplier of 100 prints whole numbers.
            float labelValue = value * _xLabelMultiplier;
            float labelStep = step * _xLabelMultiplier;
            Label label = CreateLabel(FormatValue(labelValue, labelStep, XSuffix));
            // Only the last label may be edge-clamped, and only when GridBorder is off.
            ApplyXLabelStyle(label, plotRect, x, index == totalCount - 1 && !_gridBorder, insets);
            container.Add(label);
        }

        /// <summary>
        /// Same index walk as the x labels, along the height, with the y label spacing. With a
        /// fixed axis the plot rectangle is the y-axis column's rectangle.
        /// </summary>
        private void DrawYAxisLabels(VisualElement container, Rect plotRect, Range yRange, LabelInsets insets, bool fixedAxis = false)
        {
            if (YStep <= 0)
                return;

            float yStep = Mathf.Abs(YStep);
            if (!TryGetGridIteration(yRange, yStep, out float yStart, out int yCount))
                return;

            int yStride = GetAdaptiveStride(yCount, plotRect.height, K_MIN_Y_LABEL_SPACING);
            for (int i = 0; i < yCount; i += yStride)
            {
                DrawYAxisLabelAtIndex(container, plotRect, yRange, insets, yStep, yStart, yCount, i, fixedAxis);
            }

            int lastIndex = yCount - 1;
            if (lastIndex > 0 && lastIndex % yStride != 0)
            {
                DrawYAxisLabelAtIndex(container, plotRect, yRange, insets, yStep, yStart, yCount, lastIndex, fixedAxis);
            }
        }

        /// <summary>
        /// Maps the index to a value and a y position. Labels on the fixed axis use their own
        /// simpler style and skip the edge handling.
        /// </summary>
        private void DrawYAxisLabelAtIndex(VisualElement container, Rect plotRect, Range yRange, LabelInsets insets, float step, float start, int totalCount, int index, bool fixedAxis)
        {
            float value = start + step * index;
            float t = Mathf.InverseLerp(yRange.Min, yRange.Max, value);
            float y = Mathf.Lerp(plotRect.yMax, plotRect.yMin, t);
            float labelValue = value * _yLabelMultiplier;
            float labelStep = step * _yLabelMultiplier;
            Label label = CreateLabel(FormatValue(labelValue, labelStep, YSuffix), true);
            bool isMax = index == totalCount - 1;
            if (fixedAxis)
            {
                ApplyFixedYLabelStyle(label, plotRect, y);
                container.Add(label);
                return;
            }

            ApplyYLabelStyle(label, plotRect, y, index == 0 && !_gridBorder, false, isMax, insets);
            container.Add(label);
        }

        /// <summary>
        /// The label color is set inline, so labels are tinted even without the stylesheet.
        /// Changing LabelColor therefore needs a rebuild to take effect.
        /// </summary>
        private Label CreateLabel(string text, bool isYAxis = false)
        {
            Label label = VisualElementTools.CreateElement(
                new Label(text)
                {
                    pickingMode = PickingMode.Ignore
                },
                isYAxis ? USSLabelYAxis : USSLabelXAxis
            );
            // Inline style fallback
            label.style.color = _labelColor;
            return label;
        }

        #region Plot Content

        /// <summary>
        /// Creates the repaint ticker on first use, about 60 repaints a second. Later calls just
        /// resume the existing item.
        /// </summary>
        private void EnsureAnimationScheduler()
        {
            if (_animationItem == null)
            {
                _animationItem = schedule.Execute(MarkHistogramDirty).Every(16);
                return;
            }

            _animationItem.Resume();
        }

        /// <summary>
        /// Returns false with t = 1 when no transition is running or it has finished, and completes
        /// it in the latter case. Otherwise it eases the linear progress. For example, a raw
        /// progress of 0.25 gives SmoothStep 0.15625.
        /// </summary>
        private bool TryGetAnimationT(out float t)
        {
            if (!_hasAnimation)
            {
                t = 1f;
                return false;
            }

            if (_animationDuration <= 0f)
            {
                CompleteAnimation();
                t = 1f;
                return false;
            }

            // The elapsed time is measured in unscaled time to match _animationStartTime.
            float elapsed = Time.unscaledTime - _animationStartTime;
            float rawT = elapsed / _animationDuration;
            if (rawT >= 1f)
            {
                CompleteAnimation();
                t = 1f;
                return false;
            }

            t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(rawT));
            return true;
        }

        /// <summary>
        /// Bakes the current eased values into _values and stops the transition. SetValues uses
        /// this so an interrupted transition continues from its visible state.
        /// </summary>
        private void SnapshotAnimatedValuesIfNeeded()
        {
            if (!_hasAnimation)
                return;

            if (_animationDuration <= 0f)
            {
                CompleteAnimation();
                return;
            }

            float elapsed = Time.unscaledTime - _animationStartTime;
            float rawT = elapsed / _animationDuration;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(rawT));
            // Takes the shortest list length, so the loop stays in bounds if the lists ever differ
            // in length.
            int count = Mathf.Min(_values.Count, Mathf.Min(_animationFromValues.Count, _animationToValues.Count));
            for (int i = 0; i < count; i++)
            {
                _values[i] = Mathf.Lerp(_animationFromValues[i], _animationToValues[i], t);
            }

            _hasAnimation = false;
            _animationItem?.Pause();
        }

        /// <summary>
        /// Jumps straight to the targets and stops the ticker; later paints read _values directly.
        /// </summary>
        private void CompleteAnimation()
        {
            int count = Mathf.Min(_values.Count, _animationToValues.Count);
            for (int i = 0; i < count; i++)
            {
                _values[i] = _animationToValues[i];
            }

            _hasAnimation = false;
            _animationItem?.Pause();
        }

        /// <summary>
        /// Outside a transition, and for indices past the end of the from/to lists, the stored
        /// value is used; otherwise the value is interpolated with the eased t.
        /// </summary>
        private float GetAnimatedValue(int index, bool isAnimating, float animationT)
        {
            if (!isAnimating)
                return _values[index];

            if (index >= _animationFromValues.Count || index >= _animationToValues.Count)
                return _values[index];

            return Mathf.Lerp(_animationFromValues[index], _animationToValues[index], animationT);
        }

        /// <summary>
        /// The grid rectangle is the content rectangle minus padding. The ranges are widened by one
        /// step where inside labels need room, and the plot rectangle is where the unwidened range
        /// falls. For example, x 0..360 with a step of 30 and y labels inside becomes -30..360. On
        /// a 390 px grid the plot then starts 30 px in.
        /// </summary>
        private GridLayout GetGridLayout(Rect rect, Range xRange, Range yRange)
        {
            float paddingLeft = _usePadding ? PaddingLeft : 0f;
            float paddingRight = _usePadding ? PaddingRight : 0f;
            float paddingTop = GetResolvedPaddingTop();
            float paddingBottom = GetResolvedPaddingBottom();
            var gridRect = new Rect(
                rect.xMin + paddingLeft,
                rect.yMin + paddingTop,
                rect.width - paddingLeft - paddingRight,
                rect.height - paddingTop - paddingBottom
            );

            // The lower x end gets room for inside y labels; the upper end gets room only if x
            // labels are inside and ExpandX is on.
            Range expandedXRange = GetExpandedRange(
                xRange,
                Mathf.Abs(XStep),
                _labelsInside && _showYLabels,
                _labelsInside && _showXLabels && _expandX
            );
            // The y range is widened only at the bottom, to make room for inside x labels.
            Range expandedYRange = GetExpandedRange(
                yRange,
                Mathf.Abs(YStep),
                _labelsInside && _showXLabels,
                false
            );
            Rect plotRect = GetPlotRect(gridRect, expandedXRange, expandedYRange, xRange, yRange);

            // Pixel gaps between the plot and the grid on the left, right and bottom. The label
            // style methods use them to tell whether a gutter exists.
            var insets = new LabelInsets(
                Mathf.Max(0f, plotRect.xMin - gridRect.xMin),
                Mathf.Max(0f, gridRect.xMax - plotRect.xMax),
                Mathf.Max(0f, gridRect.yMax - plotRect.yMax)
            );

            return new GridLayout(plotRect, gridRect, expandedXRange, expandedYRange, insets);
        }

        /// <summary>
        /// Maps the data range's ends through the expanded range onto the grid rectangle. Top comes
        /// from the y maximum because screen Y increases downward.
        /// </summary>
        private static Rect GetPlotRect(Rect gridRect, Range gridXRange, Range gridYRange, Range xRange, Range yRange)
        {
            float left = Mathf.Lerp(
                gridRect.xMin,
                gridRect.xMax,
                Mathf.InverseLerp(gridXRange.Min, gridXRange.Max, xRange.Min)
            );
            float right = Mathf.Lerp(
                gridRect.xMin,
                gridRect.xMax,
                Mathf.InverseLerp(gridXRange.Min, gridXRange.Max, xRange.Max)
            );
            float bottom = Mathf.Lerp(
                gridRect.yMax,
                gridRect.yMin,
                Mathf.InverseLerp(gridYRange.Min, gridYRange.Max, yRange.Min)
            );
            float top = Mathf.Lerp(
                gridRect.yMax,
                gridRect.yMin,
                Mathf.InverseLerp(gridYRange.Min, gridYRange.Max, yRange.Max)
            );
            return new Rect(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Adds one step to either end on request. A step of 0 or no requested side returns the
        /// range unchanged.
        /// </summary>
        private static Range GetExpandedRange(Range range, float step, bool addLower, bool addUpper)
        {
            if (step <= 0f || (!addLower && !addUpper))
                return range;

            float min = range.Min - (addLower ? step : 0f);
            float max = range.Max + (addUpper ? step : 0f);
            return new Range(min, max);
        }

        /// <summary>
        /// Geometry captured at paint time for the queued label rebuild.
        /// </summary>
        private readonly struct LabelUpdateData
        {
            public readonly Rect PlotRect;
            public readonly Range XRange;
            public readonly Range YRange;
            public readonly LabelInsets Insets;

            public LabelUpdateData(Rect plotRect, Range xRange, Range yRange, LabelInsets insets)
            {
                PlotRect = plotRect;
                XRange = xRange;
                YRange = yRange;
                Insets = insets;
            }
        }

        /// <summary>
        /// Result of GetGridLayout. The grid rectangle and grid ranges drive grid lines; the plot
        /// rectangle drives bars, axis and labels.
        /// </summary>
        private readonly struct GridLayout
        {
            public readonly Rect PlotRect;
            public readonly Rect GridRect;
            public readonly Range GridXRange;
            public readonly Range GridYRange;
            public readonly LabelInsets Insets;

            public GridLayout(Rect plotRect, Rect gridRect, Range gridXRange, Range gridYRange, LabelInsets insets)
            {
                PlotRect = plotRect;
                GridRect = gridRect;
                GridXRange = gridXRange;
                GridYRange = gridYRange;
                Insets = insets;
            }
        }

        /// <summary>
        /// Gaps from GetGridLayout. There is no top inset, because no layout option widens the
        /// range upward in y.
        /// </summary>
        private readonly struct LabelInsets
        {
            public readonly float Left;
            public readonly float Right;
            public readonly float Bottom;

            public LabelInsets(float left, float right, float bottom)
            {
                Left = left;
                Right = right;
                Bottom = bottom;
            }
        }

        #endregion

        #region Property Helpers

        /// <summary>
        /// Zero-sized geometry from hidden or collapsed states is ignored, so labels are not
        /// rebuilt against an empty rectangle.
        /// </summary>
        private void OnGeometryChanged(GeometryChangedEvent evt)
        {
            if (evt.newRect.width <= 0f || evt.newRect.height <= 0f)
                return;

            MarkLabelsDirty();
        }

        /// <summary>
        /// Range setters do no validation; GetSafeRange repairs inverted or degenerate ranges when
        /// they are used.
        /// </summary>
        private void SetRangeValue(ref float field, float value)
        {
            if (Mathf.Approximately(field, value))
                return;

            field = value;
            MarkLabelsDirty();
        }

        private void SetStepValue(ref float field, float value)
        {
            // Negative input is stored as positive, so stepped drawing is disabled only by a step
            // of 0.
            float resolvedValue = Mathf.Abs(value);
            if (Mathf.Approximately(field, resolvedValue))
                return;

            field = resolvedValue;
            MarkLabelsDirty();
        }

        private void SetSuffixValue(ref string field, string value)
        {
            // Treating null as empty keeps label formatting and comparison free of null checks.
            value ??= string.Empty;
            if (field == value)
                return;

            field = value;
            MarkLabelsDirty();
        }

        private void SetLabelMultiplier(ref float field, float value)
        {
            if (Mathf.Approximately(field, value))
                return;

            field = value;
            MarkLabelsDirty();
        }

        /// <summary>
        /// Repaints by default, and also flags labels when they depend on the value, as with
        /// LabelColor.
        /// </summary>
        private void SetColorValue(ref Color field, Color value, bool markDirty = true, bool labelDirty = false)
        {
            if (field == value)
                return;

            field = value;
            if (labelDirty)
            {
                _labelsDirty = true;
            }

            if (markDirty)
            {
                MarkHistogramDirty();
            }
        }

        /// <summary>
        /// Clamps to a minimum, ignores near-equal values and always repaints; labels are flagged
        /// only when asked.
        /// </summary>
        private void SetValue(ref float field, float value, float min, bool labelDirty = false)
        {
            float resolvedValue = Mathf.Max(min, value);
            if (Mathf.Approximately(field, resolvedValue))
                return;

            field = resolvedValue;
            if (labelDirty)
            {
                _labelsDirty = true;
            }

            MarkHistogramDirty();
        }

        /// <summary>
        /// Labels are rebuilt only as a result of the next paint, so the flag must be paired with a
        /// repaint request.
        /// </summary>
        private void MarkLabelsDirty()
        {
            _labelsDirty = true;
            MarkHistogramDirty();
        }

        /// <summary>
        /// Only the plot is repainted; label changes follow from OnGenerateVisualContent queuing a
        /// rebuild.
        /// </summary>
        private void MarkHistogramDirty()
        {
            _plot?.MarkDirtyRepaint();
        }

        /// <summary>
        /// Places an x label near its grid x. Inside labels sit just above the plot bottom, or in
        /// the bottom gutter when one exists. Outside labels hang below the plot. Labels on an edge
        /// are aligned toward the inside.
        /// </summary>
        private void ApplyXLabelStyle(Label label, Rect plotRect, float x, bool clampEdge, LabelInsets insets)
        {
            label.style.left = x + 11f;
            if (_labelsInside)
            {
                bool hasBottomGutter = insets.Bottom > 0f;
                // With a bottom gutter the label bottom aligns inside that gutter; otherwise it
                // sits just above the plot's bottom edge.
                label.style.top = hasBottomGutter ? plotRect.yMax + insets.Bottom - 4f : plotRect.yMax - 4f;

                if (clampEdge)
                {
                    bool isMin = Mathf.Approximately(x, plotRect.xMin);
                    bool isMax = Mathf.Approximately(x, plotRect.xMax);

                    if (isMin)
                    {
                        // A label at the left edge starts at x and rises above its anchor, so its
                        // text begins at the edge.
                        label.style.translate = new Translate(new Length(0), new Length(-100, LengthUnit.Percent));
                        label.style.unityTextAlign = TextAnchor.LowerLeft;
                        return;
                    }

                    if (isMax)
                    {
                        // A right-hand gutter leaves room past the plot, so the last label can
                        // stay centred on its line.
                        if (hasBottomGutter && insets.Right >= 0.1f)
                        {
                            label.style.translate = new Translate(new Length(-50, LengthUnit.Percent), new Length(-100, LengthUnit.Percent));
                            label.style.unityTextAlign = TextAnchor.LowerLeft;
                            return;
                        }

                        // With no right gutter the label is moved 5 px left of x and right-aligned
                        // to it, keeping its text inside the plot.
                        if (insets.Right < 0.1f)
                            label.style.left = x - 5f;

                        label.style.translate = new Translate(new Length(-100, LengthUnit.Percent), new Length(-100, LengthUnit.Percent));
                        label.style.unityTextAlign = TextAnchor.LowerRight;
                        return;
                    }
                }

                label.style.translate = new Translate(new Length(-50, LengthUnit.Percent), new Length(-100, LengthUnit.Percent));
                label.style.unityTextAlign = TextAnchor.LowerLeft;
                return;
            }

            // Outside labels start 2 px below the plot. Edge labels are left- or right-aligned to
            // their anchor, and the rest are centred.
            label.style.top = plotRect.yMax + 2f;
            if (clampEdge)
            {
                if (Mathf.Approximately(x, plotRect.xMin))
                {
                    label.style.translate = new Translate(new Length(0), new Length(0));
                    label.style.unityTextAlign = TextAnchor.UpperLeft;
                    return;
                }

                if (Mathf.Approximately(x, plotRect.xMax))
                {
                    label.style.translate = new Translate(new Length(-100, LengthUnit.Percent), new Length(0));
                    label.style.unityTextAlign = TextAnchor.UpperRight;
                    return;
                }
            }

            label.style.translate = new Translate(new Length(-50, LengthUnit.Percent), new Length(0));
            label.style.unityTextAlign = TextAnchor.UpperCenter;
        }

        /// <summary>
        /// Inside labels with no left gutter sit just right of the plot's left edge. Otherwise,
        /// whether outside or inside with a gutter, labels are right-aligned 4 px left of it. Edge
        /// labels shift vertically so they don't hang past the plot.
        /// </summary>
        private void ApplyYLabelStyle(Label label, Rect plotRect, float y, bool clampEdge, bool isMin, bool isMax, LabelInsets insets)
        {
            bool hasLeftGutter = _labelsInside && insets.Left > 0f;
            label.style.top = y + 4f;
            if (_labelsInside && !hasLeftGutter)
            {
                label.style.left = plotRect.xMin + 2f;
                if (clampEdge)
                {
                    if (isMin)
                    {
                        label.style.translate = new Translate(new Length(0), new Length(-130, LengthUnit.Percent));
                        label.style.unityTextAlign = TextAnchor.LowerLeft;
                        return;
                    }

                    if (isMax)
                    {
                        label.style.translate = new Translate(new Length(0), new Length(0));
                        label.style.unityTextAlign = TextAnchor.UpperLeft;
                        return;
                    }
                }

                label.style.translate = new Translate(new Length(0), new Length(-50, LengthUnit.Percent));
                label.style.unityTextAlign = TextAnchor.MiddleLeft;
                return;
            }

            label.style.left = plotRect.xMin - 4f;
            if (clampEdge)
            {
                if (isMin)
                {
                    label.style.translate = new Translate(new Length(-100, LengthUnit.Percent), new Length(-100, LengthUnit.Percent));
                    label.style.unityTextAlign = TextAnchor.LowerRight;
                    return;
                }

                if (isMax)
                {
                    label.style.translate = new Translate(new Length(-100, LengthUnit.Percent), new Length(0));
                    label.style.unityTextAlign = TextAnchor.UpperRight;
                    return;
                }
            }

            label.style.translate = new Translate(new Length(-100, LengthUnit.Percent), new Length(-50, LengthUnit.Percent));
            label.style.unityTextAlign = TextAnchor.MiddleRight;
        }

        /// <summary>
        /// Right-aligns the label 8 px inside the y-axis column and centres it vertically on y.
        /// Margins are zeroed so stylesheet margins don't move it away from that position.
        /// </summary>
        private static void ApplyFixedYLabelStyle(Label label, Rect plotRect, float y)
        {
            label.style.top = y;
            label.style.left = plotRect.xMax - 8f;
            label.style.marginTop = 0f;
            label.style.marginLeft = 0f;
            label.style.translate = new Translate(new Length(-100, LengthUnit.Percent), new Length(-50, LengthUnit.Percent));
            label.style.unityTextAlign = TextAnchor.MiddleRight;
        }

        private bool HasFixedYAxis()
        {
            // The small threshold treats near-zero widths as no fixed axis.
            return _fixedYAxisWidth > 0.01f;
        }

        private void UpdateLayoutState()
        {
            // The column is shown only when both conditions hold; otherwise it collapses to 0
            // width.
            bool hasFixedYAxis = HasFixedYAxis() && _showYLabels;
            _yAxis.style.display = hasFixedYAxis ? DisplayStyle.Flex : DisplayStyle.None;
            _yAxis.style.width = hasFixedYAxis ? _fixedYAxisWidth : 0f;
        }

        /// <summary>
        /// Builds a rectangle for the y-axis column with the same top and bottom padding as the
        /// plot, so fixed y labels line up with the horizontal grid. The height comes from the plot
        /// once it has been laid out.
        /// </summary>
        private Rect GetFixedYAxisPlotRect()
        {
            float paddingTop = GetResolvedPaddingTop();
            float paddingBottom = GetResolvedPaddingBottom();
            float width = _fixedYAxisWidth > 0f ? _fixedYAxisWidth : _yAxis.contentRect.width;
            float availableHeight = _plot != null && _plot.contentRect.height > 0f
                ? _plot.contentRect.height
                : _yAxis.contentRect.height;
            float height = Mathf.Max(0f, availableHeight - paddingTop - paddingBottom);
            return new Rect(0f, paddingTop, width, height);
        }

        private float GetResolvedPaddingTop()
        {
            return _usePadding ? PaddingTop : 0f;
        }

        private float GetResolvedPaddingBottom()
        {
            // The outside-x-label gutter is added even when padding is off, so labels below the
            // plot always have room.
            float paddingBottom = _usePadding ? PaddingBottom : 0f;
            if (_showXLabels && !_labelsInside)
            {
                paddingBottom += K_OUTSIDE_X_LABEL_GUTTER;
            }

            return paddingBottom;
        }
        #endregion

        #region Static Helpers

        /// <summary>
        /// The baseline is 0 when the range spans it, otherwise the range end nearest zero. For
        /// example, 10..50 gives 10 and -50..-10 gives -10.
        /// </summary>
        private static float GetHistogramBaseline(Range yRange)
        {
            if (yRange.Min <= 0f && yRange.Max >= 0f)
                return 0f;

            return yRange.Min > 0f ? yRange.Min : yRange.Max;
        }

        private bool IsOverMaxValue(float value)
        {
            // A BarMaxValue of 0 turns the over-max coloring off.
            return _barMaxValue != 0 && value >= _barMaxValue;
        }

        private Color GetBarColor(float value)
        {
            return IsOverMaxValue(value) ? _barOverMaxColor : _barColor;
        }

        /// <summary>
        /// Starts at the first multiple of the step at or above min and counts multiples up to max.
        /// For example, -1..1 with a step of 0.5 gives start -1 and count 5, while 0.2..1 gives
        /// start 0.5 and count 2.
        /// </summary>
        private static bool TryGetGridIteration(Range range, float step, out float start, out int count)
        {
            start = 0f;
            count = 0;
            if (step <= 0f)
                return false;

            start = GetFirstGridValue(range.Min, step);
            if (start > range.Max)
                return false;

            count = Mathf.FloorToInt((range.Max - start) / step) + 1;
            return count > 0;
        }

        /// <summary>
        /// Returns how many indices to skip so that no more than span/minSpacing + 1 lines fit,
        /// capped to 2..K_MAX_GRID_LINES. For example, 13 values over 120 px at 24 px spacing allow
        /// 6 lines, giving a stride of ceil(13/6) = 3.
        /// </summary>
        private static int GetAdaptiveStride(int totalCount, float span, float minSpacing)
        {
            if (totalCount <= 1)
                return 1;

            int maxVisibleLines = Mathf.Clamp(
                Mathf.Max(2, Mathf.FloorToInt(span / Mathf.Max(1f, minSpacing)) + 1),
                2,
                K_MAX_GRID_LINES);

            return Mathf.Max(1, Mathf.CeilToInt(totalCount / (float)maxVisibleLines));
        }

        /// <summary>
        /// Fills an axis-aligned rectangle as a closed four-point path.
        /// </summary>
        private static void DrawFilledRect(Painter2D painter, float x, float y, float width, float height)
        {
            painter.BeginPath();
            painter.MoveTo(new Vector2(x, y));
            painter.LineTo(new Vector2(x + width, y));
            painter.LineTo(new Vector2(x + width, y + height));
            painter.LineTo(new Vector2(x, y + height));
            painter.ClosePath();
            painter.Fill();
        }

        /// <summary>
        /// Truncates the list, or pads it with the given value; existing items keep their values.
        /// SetValues relies on this to keep earlier values while resizing.
        /// </summary>
        private static void ResizeList<T>(List<T> list, int targetCount, T newItemsValue)
        {
            int currentCount = list.Count;
            if (currentCount == targetCount)
            {
                return;
            }

            if (currentCount > targetCount)
            {
                list.RemoveRange(targetCount, currentCount - targetCount);
            }
            else
            {
                int itemsToAdd = targetCount - currentCount;
                for (int i = 0; i < itemsToAdd; i++)
                {
                    list.Add(newItemsValue);
                }
            }
        }

        private void UpdateContentWidth()
        {
            // With no fixed bar width or no values, the plot goes back to stretching with the
            // viewport, and any inline width is cleared.
            if (_barWidthPx <= 0f || _values.Count <= 0)
            {
                _plot.style.flexGrow = 1;
                _plot.style.width = StyleKeyword.Null;
                _plot.style.minWidth = StyleKeyword.Null;
                return;
            }

            // Fixed width is count × bar width, at least 1 px. For example, 200 values at 3 px
            // make a 600 px plot that scrolls inside a narrower viewport.
            float contentWidth = Mathf.Max(1f, _values.Count * _barWidthPx);
            _plot.style.flexGrow = 0;
            _plot.style.width = contentWidth;
            _plot.style.minWidth = contentWidth;
        }

        private static float ValueToY(Rect plotRect, Range yRange, float value)
        {
            // Mathf.InverseLerp clamps to 0..1, so out-of-range values pin to the plot edges. For
            // example, range -1..1 on a plot from y 0 to 100 maps 0.5 to t 0.75 and y 25.
            float t = Mathf.InverseLerp(yRange.Min, yRange.Max, value);
            return Mathf.Lerp(plotRect.yMax, plotRect.yMin, t);
        }

        private static float GetFirstGridValue(float min, float step)
        {
            if (step <= 0f)
                return min;
            // Rounds up to a multiple of the step. For example, min -45 with a step of 30 gives
            // ceil(-1.5) = -1, which is -30.
            return Mathf.Ceil(min / step) * step;
        }

        private static bool IsGridBorderValue(float value, float min, float max, float step)
        {
            // The tolerance is 0.1% of the step, with K_MIN_RANGE as a floor. For example, a step
            // of 30 allows 0.03, while a step of 0.05 gives 0.00005 and is raised to 0.0001.
            float epsilon = Mathf.Max(K_MIN_RANGE, Mathf.Abs(step) * 0.001f);
            return Mathf.Abs(value - min) <= epsilon || Mathf.Abs(value - max) <= epsilon;
        }

        private static string FormatValue(float value, float step, string suffix)
        {
            int decimals = GetDecimals(step);
            string format = decimals == 0 ? "F0" : $"F{decimals}";
            // Invariant culture keeps a period as the decimal separator whatever the system
            // locale.
            string text = value.ToString(format, CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(suffix) ? text : $"{text}{suffix}";
        }

        /// <summary>
        /// Counts how many times the step must be multiplied by 10 to become whole, up to 6. For
        /// example, 0.25 becomes 2.5, then 25, giving 2 decimals, and 30 needs none.
        /// </summary>
        private static int GetDecimals(float step)
        {
            if (step <= 0f)
                return 0;
            float current = Mathf.Abs(step);
            int decimals = 0;
            float rounded = Mathf.Round(current);
            while (!Mathf.Approximately(current, rounded) && decimals < 6)
            {
                current *= 10f;
                rounded = Mathf.Round(current);
                decimals++;
            }
            return decimals;
        }

        private static Range GetSafeRange(float min, float max)
        {
            // Inverted bounds are swapped, so XMin and XMax can be set in either order.
            if (min > max)
            {
                (min, max) = (max, min);
            }

            // A near-zero span is widened to one unit around its centre, so min = max = 5 becomes
            // 4.5..5.5 and the divisions in the mapping stay finite.
            if (Mathf.Abs(max - min) < K_MIN_RANGE)
            {
                float center = (min + max) * 0.5f;
                min = center - 0.5f;
                max = center + 0.5f;
            }

            return new Range(min, max);
        }

        #endregion
    }
}
