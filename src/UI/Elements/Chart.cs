/*
 * Draws a UI Toolkit chart with Painter2D inside the generateVisualContent callback: a grid,
 * numbered point series shown as lines and/or circles, sine curves, and highlighted selection
 * markers. Most UXML-bound properties store a clamped value and either request a repaint or also
 * set the labels-dirty flag. Each repaint works out a grid layout from padding and from the range
 * expansion that inside labels need. It then maps data into the plot rect, and when the labels are
 * dirty or the plot rect has moved it queues one deferred rebuild of the text Label children. New
 * segments and sine curves can animate; a scheduled item repaints every 16 ms while any animation
 * is running and is paused otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using VisualElement = UnityEngine.UIElements.VisualElement;


namespace UI.Elements
{
	[UxmlElement]
	public partial class Chart: VisualElement
	{
		/// <summary>
		/// Smallest axis span GetSafeRange accepts before it widens the range to one unit around
		/// its centre. It is also the floor of the tolerance used by IsGridBorderValue.
		/// </summary>
		private const float K_MIN_RANGE = 0.0001f;
		/// <summary>
		/// Upper limit on grid lines or labels per axis. If a step would produce more, that axis
		/// draws no lines or labels at all rather than a cut-down set; for example, range 0..1000
		/// with step 1 gives 1001 lines, so nothing is drawn.
		/// </summary>
		private const int K_MAX_GRIN_LINES = 512;
		/// <summary>
		/// The selection marker radius is the point radius times 2.5, but never less than 5 pixels.
		/// With the default PointSize of 6: max(3, 1) * 2.5 = 7.5.
		/// </summary>
		private const float K_SELECTION_RADIUS_SCALE = 2.5f;
		private const float K_SELECTION_MIN_RADIUS = 5f;

		private const string USSChart = "chart";
		private const string USSLabelContainer = "chart__labels-container";
		private const string USSLabelYAxis = "chart__label--y";
		private const string USSLabelXAxis = "chart__label--x";

		/// <summary>
		/// Resource name that the constructor passes to Resources.Load to attach the stylesheet.
		/// </summary>
		public static string STYLE_RESOURCE = "Chart";

		/// <summary>
		/// Range setters only mark the labels dirty and repaint. Min greater than max is accepted,
		/// because GetSafeRange swaps the pair at draw time.
		/// </summary>
		[UxmlAttribute("x-min")]
		public float XMin
		{
			get => _xMin; set => SetRangeValue(ref _xMin, value);
		}

		[UxmlAttribute("x-max")]
		public float XMax
		{
			get => _xMax; set => SetRangeValue(ref _xMax, value);
		}

		[UxmlAttribute("y-min")]
		public float YMin
		{
			get => _yMin; set => SetRangeValue(ref _yMin, value);
		}

		[UxmlAttribute("y-max")]
		public float YMax
		{
			get => _yMax; set => SetRangeValue(ref _yMax, value);
		}

		/// <summary>
		/// Steps are stored as absolute values. A step of zero turns off both the grid lines and
		/// the labels for that axis.
		/// </summary>
		[UxmlAttribute("x-step")]
		public float XStep
		{
			get => _xStep; set => SetStepValue(ref _xStep, value);
		}

		[UxmlAttribute("y-step")]
		public float YStep
		{
			get => _yStep; set => SetStepValue(ref _yStep, value);
		}

		[UxmlAttribute("x-suffix")]
		public string XSuffix
		{
			get => _xSuffix; set => SetSuffixValue(ref _xSuffix, value);
		}

		[UxmlAttribute("y-suffix")]
		public string YSuffix
		{
			get => _ySuffix; set => SetSuffixValue(ref _ySuffix, value);
		}

		/// <summary>
		/// Multipliers scale only the label text, never positions. The step is scaled too, so the
		/// number of decimals follows the displayed values: step 0.5 with multiplier 100 gives a
		/// label step of 50, formatted as "F0".
		/// </summary>
		[UxmlAttribute("x-label-multiplier")]
		public float XLabelMultiplier
		{
			get => _xLabelMultiplier; set => SetLabelMultiplier(ref _xLabelMultiplier, value);
		}

		[UxmlAttribute("y-label-multiplier")]
		public float YLabelMultiplier
		{
			get => _yLabelMultiplier; set => SetLabelMultiplier(ref _yLabelMultiplier, value);
		}

		/// <summary>
		/// When true, each sampled x is converted from degrees to radians before EvaluateSine. The
		/// default x range of 0..360 then spans one full period.
		/// </summary>
		[UxmlAttribute("sine-x-in-degrees")]
		public bool SineXInDegrees
		{
			get => _sineXInDegrees; set {
				if (_sineXInDegrees == value)
				{
					return;
				}
				_sineXInDegrees = value;

				MarkDirtyRepaint();
			}
		}

		[UxmlAttribute("grid-color")]
		public Color GridColor
		{
			get => _gridColor; set => SetColorValue(ref _gridColor, value);
		}

		/// <summary>
		/// Unlike GridColor, a change here also sets the labels-dirty flag, so the labels are
		/// rebuilt on the next repaint.
		/// </summary>
		[UxmlAttribute("label-color")]
		public Color LabelColor
		{
			get => _labelColor; set => SetColorValue(ref _labelColor, value, true, true);
		}

		[UxmlAttribute("line-width")]
		public float LineWidth
		{
			// Series lines have a floor of 0.5 px; grid and axis widths below have a floor of 0.1
			// px. Painting clamps again with the same floors.
			get => _lineWidth; set => SetValue(ref _lineWidth, value, 0.5f);
		}

		[UxmlAttribute("grid-line-width")]
		public float GridLineWidth
		{
			get => _gridLineWidth; set => SetValue(ref _gridLineWidth, value, 0.1f);
		}

		[UxmlAttribute("axis-line-width")]
		public float AxisLineWidth
		{
			get => _axisLineWidth; set => SetValue(ref _axisLineWidth, value, 0.1f);
		}

		[UxmlAttribute("point-size")]
		public float PointSize
		{
			get => _pointSize; set => SetValue(ref _pointSize, value, 0f);
		}

		/// <summary>
		/// Pixel distance below which later points are skipped when OptimizePoints is on. A value
		/// of zero turns merging off even if OptimizePoints is true.
		/// </summary>
		[UxmlAttribute("point-merge-distance")]
		public float PointMergeDistance
		{
			get => _pointMergeDistance; set => SetValue(ref _pointMergeDistance, value, 0f);
		}

		[UxmlAttribute("animation-duration")]
		public float AnimationDuration
		{
			// Only clamped and stored, with no repaint. The value applies to animations started
			// afterwards, and zero turns off both segment and sine animation.
			get => _animationDuration; set => _animationDuration = Mathf.Max(0f, value);
		}

		[UxmlAttribute("sine-sample-count")]
		public int SineSampleCount
		{
			get => _sineSampleCount; set {
				// Kept at 2 or more so the sample spacing in BuildSineScreenPoints divides by a
				// positive count.
				int nextValue = Mathf.Max(2, value);

				if (_sineSampleCount == nextValue)
				{
					return;
				}

				_sineSampleCount = nextValue;
				MarkDirtyRepaint();
			}
		}

		[UxmlAttribute("padding-left")]
		public float PaddingLeft
		{
			// Padding only has an effect when UsePadding is true. SetValue's label flag makes the
			// labels rebuild against the moved plot rect.
			get => _paddingLeft; set => SetValue(ref _paddingLeft, value, 0f, true);
		}

		[UxmlAttribute("padding-right")]
		public float PaddingRight
		{
			get => _paddingRight; set => SetValue(ref _paddingRight, value, 0f, true);
		}

		[UxmlAttribute("padding-top")]
		public float PaddingTop
		{
			get => _paddingTop; set => SetValue(ref _paddingTop, value, 0f, true);
		}

		[UxmlAttribute("padding-bottom")]
		public float PaddingBottom
		{
			get => _paddingBottom; set => SetValue(ref _paddingBottom, value, 0f, true);
		}

		[UxmlAttribute("smooth-lines")]
		public bool SmoothLines
		{
			get => _smoothLines; set {
				if (_smoothLines == value)
				{
					return;
				}
				_smoothLines = value;
				MarkDirtyRepaint();
			}
		}

		[UxmlAttribute("show-lines")]
		public bool ShowLines
		{
			get => _showLines; set {
				if (_showLines == value)
				{
					return;
				}
				_showLines = value;
				MarkDirtyRepaint();
			}
		}

		[UxmlAttribute("show-points")]
		public bool ShowPoints
		{
			get => _showPoints; set {
				if (_showPoints == value)
				{
					return;
				}
				_showPoints = value;
				MarkDirtyRepaint();
			}
		}

		[UxmlAttribute("optimize-points")]
		public bool OptimizePoints
		{
			get => _optimizePoints; set {
				if (_optimizePoints == value)
				{
					return;
				}
				_optimizePoints = value;
				MarkDirtyRepaint();
			}
		}
		
		/// <summary>
		/// Label visibility also feeds GetGridLayout: labels drawn inside widen the grid ranges by
		/// one step. That is why these toggles mark the labels dirty instead of only repainting.
		/// </summary>
		[UxmlAttribute("show-x-labels")]
		public bool ShowXLabels
		{
			get => _showXLabels; set {
				if (_showXLabels == value)
				{
					return;
				}
				_showXLabels = value;
				MarkLabelsDirty();
			}
		}

		[UxmlAttribute("disable-last-x-label")]
		public bool DisableLastXLabel
		{
			// Only the last x label is skipped; its grid line is still drawn.
			get => _disableLastXLabel; set {
				if (_disableLastXLabel == value)
				{
					return;
				}
				_disableLastXLabel = value;
				MarkLabelsDirty();
			}
		}

		[UxmlAttribute("show-y-labels")]
		public bool ShowYLabels
		{
			get => _showYLabels; set {
				if (_showYLabels == value)
				{
					return;
				}
				_showYLabels = value;
				MarkLabelsDirty();
			}
		}

		[UxmlAttribute("labels-inside")]
		public bool LabelsInside
		{
			// With inside placement, labels sit within the grid area, and the grid ranges grow by
			// one step to make room for them (see GetGridLayout).
			get => _labelsInside; set {
				if (_labelsInside == value)
				{
					return;
				}
				_labelsInside = value;
				MarkLabelsDirty();
			}
		}

		[UxmlAttribute("expand-x")]
		public bool ExpandX
		{
			// Adds one x step past the maximum, but only when x labels are shown inside.
			get => _expandX; set {
				if (_expandX == value)
				{
					return;
				}
				_expandX = value;
				MarkLabelsDirty();
			}
		}

		[UxmlAttribute("grid-border")]
		public bool GridBorder
		{
			// When false, grid lines on the edges of the grid range are left out, and the edge
			// labels are anchored so they stay inside.
			get => _gridBorder; set {
				if (_gridBorder == value)
				{
					return;
				}
				_gridBorder = value;
				MarkLabelsDirty();
			}
		}

		[UxmlAttribute("use-padding")]
		public bool UsePadding
		{
			get => _usePadding; set {
				if (_usePadding == value)
				{
					return;
				}
				_usePadding = value;
				MarkLabelsDirty();
			}
		}

		[UxmlAttribute("fixed-horizontal-grid-lines")]
		public int FixedHorizontalGridLines
		{
			// A positive count replaces the YStep horizontal lines with evenly spaced ones. The y
			// labels still follow YStep, and this setter only repaints.
			get => _fixedHorizontalGridLines; set {
				int nextValue = Mathf.Max(0, value);
				if (_fixedHorizontalGridLines == nextValue)
				{
					return;
				}
				_fixedHorizontalGridLines = nextValue;
				MarkDirtyRepaint();
			}
		}
		
		[UxmlAttribute("label-headers")]
		public string LabelHeaders
		{
			// Comma-separated header text. The raw string is compared first so an unchanged value
			// is not parsed again. An empty parse result removes the header element; otherwise the
			// element is created or updated with the new headers.
			get => _LabelHeadersRaw; set {
				if (value == null)
				{
					value = string.Empty;
				}

				if (_LabelHeadersRaw == value)
				{
					return;
				}

				_LabelHeadersRaw = value;
				string[] headers = ParseLabelHeaders(value);
				if (headers.Length == 0)
				{
					_LabelHeaders = Array.Empty<string>();
					RemoveLabel();
					return;
				}

				_LabelHeaders = headers;
				EnsureLabel(headers);
			}
		}

		[UxmlAttribute("line-colors")]
		public string LineColors
		{
			// Comma-separated colour tokens. A token's position is the series index it colours,
			// and tokens that fail to parse leave that series unchanged. An empty or blank value
			// leaves the existing colours as they are.
			get => _lineColorsRaw;
			set {
				if (value == null)
				{
					value = string.Empty;
				}

				if (_lineColorsRaw == value)
				{
					return;
				}

				_lineColorsRaw = value;
				ApplyLineColors(value);
			}
		}

		/// <summary>
		/// A selected point in data coordinates, tagged with its series index. Equality compares
		/// coordinates with Mathf.Approximately, so SetSelectedPoints can ignore updates that are
		/// almost the same.
		/// </summary>
		public readonly struct SelectedPoint : IEquatable<SelectedPoint>
		{
			public readonly int SeriesIndex;
			public readonly float X;
			public readonly float Y;

			public SelectedPoint(int seriesIndex, float x, float y)
			{
				SeriesIndex = seriesIndex;
				X = x;
				Y = y;
			}

			public bool Equals(SelectedPoint other) => SeriesIndex == other.SeriesIndex && Mathf.Approximately(X, other.X) && Mathf.Approximately(Y, other.Y);

			public override bool Equals(object obj)
			{
				return obj is SelectedPoint other && Equals(other);
			}

			public override int GetHashCode()
			{
				// Mixes the fields with the multiplier 397. unchecked lets the multiplication wrap
				// instead of throwing on overflow.
				unchecked
				{
					var hash = SeriesIndex;
					hash = (hash * 397) ^ X.GetHashCode();
					hash = (hash * 397) ^ Y.GetHashCode();
					return hash;
				}
			}
		}

		/// <summary>
		/// State for one series index: raw data points, screen positions recomputed on each
		/// repaint, sine parameters, and the progress of the segment and sine animations.
		/// </summary>
		private sealed class PointSeries
		{
			public readonly List<Vector2> Points = new();

			public readonly List<Vector2> ScreenPoints = new();

			public readonly List<Vector2> SineScreenPoints = new();

			public Color Color = Color.white;

			public bool HasSine;

			public float SineAmplitude;

			public float SinePhase;

			public bool ShowLine = true;

			private bool _hasAnimation;

			private SegmentAnimation _animation;

			private bool _hasSineAnimation;

			private SineAnimation _sineAnimation;

			/// <summary>
			/// Records which segment grows (the one ending at the newest point) and the start time.
			/// Unscaled time keeps it running when Time.timeScale is zero, and the 0.01 s floor
			/// keeps the progress division away from zero.
			/// </summary>
			public void StartAnimation(int startIndex, float duration)
			{
				_animation = new SegmentAnimation
				{
					StartIndex = startIndex,
					StartTime = Time.unscaledTime,
					Duration = Mathf.Max(0.01f, duration),
				};
				_hasAnimation = true;
			}

			/// <summary>
			/// Progress is elapsed / duration; for example, 0.175 s into a 0.35 s animation gives t
			/// = 0.5. Once t reaches 1 the animation clears itself, so later calls return false
			/// with t = 1. The start index is clamped so it still names a real segment if the list
			/// has shrunk.
			/// </summary>
			public bool TryGetAnimation(out int startIndex, out float t)
			{
				if (!_hasAnimation || Points.Count < 2)
				{
					startIndex = -1;
					t = 1f;
					return false;
				}

				startIndex = Mathf.Clamp(_animation.StartIndex, 0, Points.Count - 2);
				float elapsed = Time.unscaledTime - _animation.StartTime;
				t = elapsed / _animation.Duration;
				if (t >= 1f)
				{
					t = 1f;
					_hasAnimation = false;
					return false;
				}

				t = Mathf.Clamp01(t);
				return true;
			}

			public void StartSineAnimation(float duration)
			{
				// A non-positive duration cancels any pending sine animation, so the curve is
				// drawn complete at once.
				if (duration <= 0f)
				{
					_hasSineAnimation = false;
					return;
				}

				_sineAnimation = new SineAnimation
				{
					StartTime = Time.unscaledTime,
					Duration = Mathf.Max(0.01f, duration),
				};
				_hasSineAnimation = true;
			}

			public bool TryGetSineAnimation(out float t)
			{
				if (!_hasSineAnimation)
				{
					t = 1f;
					return false;
				}

				float elapsed = Time.unscaledTime - _sineAnimation.StartTime;
				t = elapsed / _sineAnimation.Duration;
				if (t >= 1f)
				{
					t = 1f;
					_hasSineAnimation = false;
					return false;
				}

				t = Mathf.Clamp01(t);
				return true;
			}

			/// <summary>
			/// Maps data into the plot rect, flipping y because screen y grows downward (ny 0 maps
			/// to yMax). InverseLerp clamps, so out-of-range points stick to the rect edge.
			/// Example: x range 0..360 and a plot rect x of 0..720 put x = 90 at 180.
			/// </summary>
			public void BuildScreenPoints(Rect plotRect, Range xRange, Range yRange)
			{
				ScreenPoints.Clear();
				ScreenPoints.Capacity = Mathf.Max(ScreenPoints.Capacity, Points.Count);

				foreach (var point in Points)
				{
					float nx = Mathf.InverseLerp(xRange.Min, xRange.Max, point.x);
					float ny = Mathf.InverseLerp(yRange.Min, yRange.Max, point.y);
					float screenX = Mathf.Lerp(plotRect.xMin, plotRect.xMax, nx);
					float screenY = Mathf.Lerp(plotRect.yMax, plotRect.yMin, ny);
					ScreenPoints.Add(new Vector2(screenX, screenY));
				}
			}

			/// <summary>
			/// Removes the data, the cached positions, the sine and the segment animation, but
			/// keeps Color and ShowLine.
			/// </summary>
			public void Clear()
			{
				Points.Clear();
				ScreenPoints.Clear();
				ClearSine();
				_hasAnimation = false;
			}

			public void SetSine(float amplitude, float phase)
			{
				HasSine = true;
				SineAmplitude = amplitude;
				SinePhase = phase;
			}

			public void ClearSine()
			{
				// Returns early when no sine is set, so the sine animation flag is only reset
				// together with an existing sine.
				if (!HasSine)
				{
					return;
				}

				HasSine = false;
				SineScreenPoints.Clear();
				_hasSineAnimation = false;
			}
		}

		private struct SegmentAnimation
		{
			public int StartIndex;
			public float StartTime;
			public float Duration;
		}

		private struct SineAnimation
		{
			public float StartTime;
			public float Duration;
		}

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
		/// Next-pointers for the DrawOptimizedPoints spatial hash, indexed by screen-point index,
		/// with -1 ending a chain. The list only grows and is shared by all series.
		/// </summary>
		private readonly List<int> _pointCullNext = new();

		/// <summary>
		/// Series keyed by the caller's index, so indices can be sparse. DrawSeries paints them in
		/// the dictionary's enumeration order.
		/// </summary>
		private readonly Dictionary<int, PointSeries> _series = new();

		/// <summary>
		/// Maps a packed cell key to the index of the point most recently added to that cell, which
		/// is the head of its chain in _pointCullNext.
		/// </summary>
		private readonly Dictionary<long, int> _pointCullCells = new();

		private readonly List<SelectedPoint> _selectedPoints = new();

		/// <summary>
		/// Parallel screen-position and colour caches filled by BuildSelectionCache. Selections
		/// outside the axis ranges are skipped, so these indices do not line up with
		/// _selectedPoints.
		/// </summary>
		private readonly List<Vector2> _selectionScreenPoints = new();

		private readonly List<Color> _selectionColors = new();

		private readonly VisualElement _labelsContainer;

		private bool _labelsDirty = true;

		private ChartHeaderLabels _label;

		private IVisualElementScheduledItem _animationItem;

		/// <summary>
		/// Stops more than one deferred label update from being queued; the queued callback reads
		/// whatever _labelsUpdateData holds when it runs.
		/// </summary>
		private bool _labelsScheduled;

		/// <summary>
		/// Plot rect used for the last label request. A different rect triggers a new one even when
		/// nothing marked the labels dirty.
		/// </summary>
		private Rect _lastPlotRect;

		private LabelUpdateData _labelsUpdateData;

		/// <summary>
		/// The layout the selection cache was built for. SelectionLayoutMatches compares against it
		/// to decide whether the cache must be rebuilt.
		/// </summary>
		private Rect _selectionPlotRect;

		private Range _selectionXRange;

		private Range _selectionYRange;

		private bool _selectionDirty = true;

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
		/// Defaults: x runs 0..360 in steps of 30 and y runs -1..1 in steps of 0.5, which fit one
		/// period of a unit sine in degrees.
		/// </summary>
		private float _xMin;

		private float _xMax = 360f;

		private float _yMin = -1f;

		private float _yMax = 1f;

		private float _xStep = 30f;

		private float _yStep = 0.5f;

		private string _xSuffix = string.Empty;

		private string _ySuffix = string.Empty;

		private float _xLabelMultiplier = 1f;

		private float _yLabelMultiplier = 1f;

		private bool _sineXInDegrees;

		private string _lineColorsRaw = string.Empty;

		private Color _gridColor = new(1f, 1f, 1f, 0.25f);

		private Color _labelColor = new(1f, 1f, 1f, 0.7f);

		private float _lineWidth = 2.5f;

		private float _gridLineWidth = 1f;

		private float _axisLineWidth = 1.5f;

		private float _pointSize = 6f;

		private float _animationDuration = 0.35f;

		private float _pointMergeDistance;

		private bool _optimizePoints;

		private int _sineSampleCount = 256;

		private float _paddingLeft = 36f;

		private float _paddingRight = 8f;

		private float _paddingTop = 8f;

		private float _paddingBottom = 18f;

		private bool _smoothLines = true;

		private bool _showLines = true;

		private bool _showPoints = true;

		private bool _showXLabels = true;

		private bool _disableLastXLabel;

		private bool _showYLabels = true;

		private bool _labelsInside = true;

		private bool _expandX = true;

		private bool _gridBorder;

		private bool _usePadding;

		private int _fixedHorizontalGridLines;

		private string _LabelHeadersRaw = string.Empty;
		private string[] _LabelHeaders = Array.Empty<string>();

		public Chart()
		{
			styleSheets.Add(Resources.Load<StyleSheet>(STYLE_RESOURCE));
			// Ignoring picking keeps the chart and its labels from taking pointer events. flexGrow
			// lets it fill its parent.
			pickingMode = PickingMode.Ignore;
			style.flexGrow = 1f;

			AddToClassList(USSChart);

			_labelsContainer = VisualElementTools.CreateElement(new VisualElement { pickingMode = PickingMode.Ignore }, USSLabelContainer);
			
			Add(_labelsContainer);

			// Geometry changes mark the labels dirty so they are placed again after a resize; the
			// next repaint also notices the moved plot rect.
			RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
			generateVisualContent += OnGenerateVisualContent;
		}

		private void ApplyLineColors(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return;
			}

			// Splits on commas, and positions still count when a token is empty or invalid:
			// "red,,blue" colours series 0 and 2. Creating a series for each parsed colour means
			// GetSeriesCount can include series that have no points.
			var parts = value.Split(',');
			bool changed = false;

			for (int index = 0; index < parts.Length; index++)
			{
				string token = parts[index].Trim();
				if (string.IsNullOrEmpty(token))
				{
					continue;
				}

				if (!TryParseColorToken(token, out var color))
				{
					continue;
				}

				PointSeries series = GetOrCreateSeries(index);

				if (series.Color != color)
				{
					series.Color = color;
					changed = true;
				}
			}

			// Selection colours are copied into a cache, so the cache is marked dirty as well as
			// repainting.
			if (changed)
			{
				_selectionDirty = true;
				MarkDirtyRepaint();
			}
		}

		public void AddPoint(int seriesIndex, Vector2 point, bool animate = true)
		{
			AddPoint(seriesIndex, point.x, point.y, animate);
		}

		/// <summary>
		/// Creates the series on first use. The segment from the previous point to the new one
		/// animates, so the first point never does; adding a third point starts the animation of
		/// segment index 1.
		/// </summary>
		public void AddPoint(int seriesIndex, float x, float y, bool animate = true)
		{
			var series = GetOrCreateSeries(seriesIndex);
			series.Points.Add(new Vector2(x, y));

			if (animate && series.Points.Count >= 2 && _animationDuration > 0f)
			{
				series.StartAnimation(series.Points.Count - 2, _animationDuration);
				EnsureAnimationScheduler();
			}
			
			MarkDirtyRepaint();
		}

		public void SetSeriesShowLine(int seriesIndex, bool showLine)
		{
			// Creates the series if needed, so a line flag can be set before any points arrive.
			PointSeries series = GetOrCreateSeries(seriesIndex);
			if (series.ShowLine == showLine)
			{
				return;
			}
			series.ShowLine = showLine;
			MarkDirtyRepaint();
		}

		/// <summary>
		/// A sine series draws its line from the curve sampled across the whole x range instead of
		/// from its points; any points are still drawn as circles. StartSineAnimation handles a
		/// zero duration itself, so the scheduler is only needed when the duration is positive.
		/// </summary>
		public void DrawSine(int seriesIndex, float amplitude, float phase)
		{
			var series = GetOrCreateSeries(seriesIndex);
			series.SetSine(amplitude, phase);
			series.StartSineAnimation(_animationDuration);
			if (_animationDuration > 0f)
			{
				EnsureAnimationScheduler();
			}
			MarkDirtyRepaint();
		}

		/// <summary>
		/// Series entries stay, so colours and line flags survive; only their data and animations
		/// are dropped.
		/// </summary>
		public void ClearAllPoints()
		{
			foreach (var series in _series.Values)
			{
				series.Clear();
			}

			_animationItem?.Pause();
			MarkDirtyRepaint();
		}

		public void SetSelectedPoints(IReadOnlyList<SelectedPoint> points)
		{
			// A null list counts as empty. If nothing was selected before, there is nothing to
			// repaint.
			var count = points?.Count ?? 0;
			if (count == 0)
			{
				if (_selectedPoints.Count == 0)
				{
					return;
				}

				_selectedPoints.Clear();
				_selectionScreenPoints.Clear();
				_selectionColors.Clear();
				_selectionDirty = true;
				MarkDirtyRepaint();
				return;
			}

			// Compares element by element with approximate equality, so resending the same
			// selection causes no repaint.
			bool changed = _selectedPoints.Count != count;
			if (!changed)
			{
				for (int i = 0; i < count; i++)
				{
					if (_selectedPoints[i].Equals(points[i]))
					{
						continue;
					}

					changed = true;
					break;
				}
			}

			if (!changed)
			{
				return;
			}

			_selectedPoints.Clear();
			if (_selectedPoints.Capacity < count)
			{
				_selectedPoints.Capacity = count;
			}

			// Copies the items, so the caller may reuse its list afterwards.
			for (int i = 0; i < count; i++)
			{
				_selectedPoints.Add(points[i]);
			}

			_selectionDirty = true;
			MarkDirtyRepaint();
		}

		public void ClearSelection()
		{
			if (_selectedPoints.Count == 0)
			{
				return;
			}

			_selectedPoints.Clear();
			_selectionScreenPoints.Clear();
			_selectionColors.Clear();
			_selectionDirty = true;
			MarkDirtyRepaint();
		}

		public void ClearSeries(int seriesIndex)
		{
			if (_series.TryGetValue(seriesIndex, out var series))
			{
				series.Clear();
				MarkDirtyRepaint();
			}
		}
		
		public int GetSeriesCount()
		{
			return _series.Count;
		}

		public int GetPointCount(int seriesIndex)
		{
			return _series.TryGetValue(seriesIndex, out var series) ? series.Points.Count : 0;
		}

		/// <summary>
		/// A negative start counts from the end: with 10 points, start -3 and length 2 remove
		/// indices 7 and 8. A start still negative after that becomes 0. The length is capped at
		/// the remaining points, and zero or a negative length removes nothing.
		/// </summary>
		public void RemovePoints(int seriesIndex, int startIndex, int length)
		{
			if (!_series.TryGetValue(seriesIndex, out var series))
			{
				return;
			}

			int pointCount = series.Points.Count;

			if (startIndex < 0)
			{
				startIndex = pointCount + startIndex;
			}

			if (startIndex < 0)
			{
				startIndex = 0;
			}

			if (startIndex >= pointCount)
			{
				return;
			}

			int removeCount = Mathf.Min(length, pointCount - startIndex);
			if (removeCount <= 0)
			{
				return;
			}

			series.Points.RemoveRange(startIndex, removeCount);
			MarkDirtyRepaint();
		}

		/// <summary>
		/// Does nothing without headers. Headers are applied again through EnsureLabel before the
		/// values so the header element exists.
		/// </summary>
		public void SetLabelValues(string[] values)
		{
			if (_LabelHeaders == null || _LabelHeaders.Length == 0)
			{
				return;
			}

			EnsureLabel(_LabelHeaders);
			_label.SetValues(values);
		}

		private void OnGenerateVisualContent(MeshGenerationContext context)
		{
			Rect rect = contentRect;
			if (rect.width <= 0f || rect.height <= 0f)
			{
				return;
			}

			// Ranges are swapped or widened if needed, so the drawing below never divides by an
			// empty span.
			Range xRange = GetSafeRange(_xMin, _xMax);
			Range yRange = GetSafeRange(_yMin, _yMax);
			GridLayout layout = GetGridLayout(rect, xRange, yRange);
			Painter2D painter = context.painter2D;

			// The order matters: the grid goes first and selection markers last, so markers cover
			// both lines and points.
			DrawGrid(painter, layout.GridRect, layout.GridXRange, layout.GridYRange);
			DrawSeries(painter, layout.PlotRect, xRange, yRange);
			DrawSelections(painter, layout.PlotRect, xRange, yRange);

			// Labels are rebuilt in a scheduled callback instead of here, and only when flagged
			// dirty or when the plot rect has changed.
			if (_labelsDirty || !_lastPlotRect.Equals(layout.PlotRect))
			{
				_labelsDirty = false;
				_lastPlotRect = layout.PlotRect;
				RequestLabelsUpdate(layout.PlotRect, xRange, yRange, layout.Insets);
			}
		}

		private void DrawGrid(Painter2D painter, Rect gridRect, Range xRange, Range yRange)
		{
			// Every grid line joins one path and is stroked once, all in the grid colour.
			painter.strokeColor = GridColor;
			painter.lineWidth = Mathf.Max(0.1f, GridLineWidth);
			painter.lineCap = LineCap.Butt;
			painter.BeginPath();

			DrawVerticalGrid(painter, gridRect, xRange);
			DrawHorizontalGrid(painter, gridRect, yRange);

			painter.Stroke();
		}

		/// <summary>
		/// For each series, decides whether to draw a line and/or points, rebuilds screen points
		/// only when they are used, and draws the current animation frame. At the end it resumes
		/// the animation scheduler if any animation is still in progress and pauses it otherwise.
		/// </summary>
		private void DrawSeries(Painter2D painter, Rect plotRect, Range xRange, Range yRange)
		{
			bool hasAnimation = false;
			bool showLines = _showLines;
			bool showPoints = _showPoints;

			// When both layers are hidden there is nothing to animate, so the scheduler is paused
			// before any series is visited.
			if (!showLines && !showPoints)
			{
				_animationItem?.Pause();
				return;
			}

			foreach (var entry in _series)
			{
				var series = entry.Value;
				int count = series.Points.Count;
				bool isSine = series.HasSine;
				// A line needs either a sine or at least two points; for a sine series it is drawn
				// from the sampled curve.
				bool drawLine = showLines && series.ShowLine && (isSine || count >= 2);
				bool drawPoints = showPoints && count > 0;
				if (!drawLine && !drawPoints)
				{
					continue;
				}
				var needsScreenPoints = drawPoints || (showLines && !isSine && count >= 2);
				if (needsScreenPoints)
				{
					series.BuildScreenPoints(plotRect, xRange, yRange);

				}
				var isAnimating = false;
				int animStartIndex = -1;
				float animT = 1f;
				if (drawPoints || (showLines && !isSine && count >= 2))
				{
					// TryGetAnimation also clears a finished animation, so this call is where
					// segment animations end.
					isAnimating = series.TryGetAnimation(out animStartIndex, out animT);
					if (isAnimating && animT < 1f)
					{
						hasAnimation = true;
					}
				}

				if (drawLine)
				{
					painter.strokeColor = series.Color;
					painter.lineWidth = Mathf.Max(0.5f, LineWidth);
					painter.lineJoin = LineJoin.Round;
					painter.lineCap = LineCap.Round;

					if (isSine)
					{
						BuildSineScreenPoints(series, plotRect, xRange, yRange);

						if (series.TryGetSineAnimation(out float sineT) && sineT < 1f)
						{
							hasAnimation = true;
							DrawAnimatedLine(painter, series.SineScreenPoints, sineT, SmoothLines);
						}
						else
						{
							DrawLine(painter, series.SineScreenPoints, series.SineScreenPoints.Count, SmoothLines);
						}
					}

					else if (isAnimating && animT < 1f)
					{
						// While the newest segment grows, the line runs through point
						// animStartIndex and the last segment is drawn as a straight partial
						// stroke up to animT.
						DrawLine(painter, series.ScreenPoints, animStartIndex + 1, SmoothLines);
						DrawPartialSegment(painter, series.ScreenPoints[animStartIndex], series.ScreenPoints[animStartIndex + 1], animT);
					}
					else
					{
						DrawLine(painter, series.ScreenPoints, series.ScreenPoints.Count, SmoothLines);
					}
				}

				if (drawPoints)
				{
					DrawPoints(painter, series, isAnimating, animStartIndex, animT);
				}
			}

			if (_animationItem != null)
			{
				if (hasAnimation)
				{
					// The 16 ms scheduler keeps repainting only while some series is still
					// mid-animation.
					_animationItem.Resume();
				}
				else
				{
					_animationItem.Pause();
				}
			}
		}

		private void DrawSelections(Painter2D painter, Rect plotRect, Range xRange, Range yRange)
		{
			if (_selectedPoints.Count == 0)
			{
				return;
			}

			if (_selectionDirty || !SelectionLayoutMatches(plotRect, xRange, yRange))
			{
				BuildSelectionCache(plotRect, xRange, yRange);
			}

			int drawCount = _selectionScreenPoints.Count;
			if (drawCount == 0)
			{
				return;
			}

			// Markers are drawn larger than ordinary points, with a white fill and an outline in
			// the series colour.
			float radius = Mathf.Max(Mathf.Max(PointSize * 0.5f, 1f) * K_SELECTION_RADIUS_SCALE, K_SELECTION_MIN_RADIUS);
			float outlineWidth = Mathf.Max(1f, radius * 0.4f);

			painter.fillColor = Color.white;
			painter.lineWidth = outlineWidth;

			for (int i = 0; i < drawCount; i++)
			{
				painter.strokeColor = _selectionColors[i];
				DrawPoint(painter, _selectionScreenPoints[i], radius);
			}
		}

		/// <summary>
		/// Converts each selection to screen space using the same mapping as the series. Unlike
		/// series points, selections outside the ranges are dropped instead of clamped. Colours are
		/// copied at build time, which is why colour changes mark the cache dirty.
		/// </summary>
		private void BuildSelectionCache(Rect plotRect, Range xRange, Range yRange)
		{
			_selectionDirty = false;
			_selectionPlotRect = plotRect;
			_selectionXRange = xRange;
			_selectionYRange = yRange;

			_selectionScreenPoints.Clear();
			_selectionColors.Clear();

			int count = _selectedPoints.Count;
			if (_selectionScreenPoints.Capacity < count)
			{
				_selectionScreenPoints.Capacity = count;
			}

			if (_selectionColors.Capacity < count)
			{
				_selectionColors.Capacity = count;
			}

			for (int i = 0; i < count; i++)
			{
				var selection = _selectedPoints[i];
				float x = selection.X;
				float y = selection.Y;

				if (x < xRange.Min || x > xRange.Max || y < yRange.Min || y > yRange.Max)
				{
					continue;
				}

				float nx = Mathf.InverseLerp(xRange.Min, xRange.Max, x);
				float ny = Mathf.InverseLerp(yRange.Min, yRange.Max, y);
				float screenX = Mathf.Lerp(plotRect.xMin, plotRect.xMax, nx);
				float screenY = Mathf.Lerp(plotRect.yMax, plotRect.yMin, ny);

				_selectionScreenPoints.Add(new Vector2(screenX, screenY));
				_selectionColors.Add(GetSeriesColor(selection.SeriesIndex));
			}
		}

		private bool SelectionLayoutMatches(Rect plotRect, Range xRange, Range yRange)
		{
			return RectApproximately(plotRect, _selectionPlotRect) && RangeApproximately(xRange, _selectionXRange) && RangeApproximately(yRange, _selectionYRange);
		}

		private static bool RectApproximately(Rect a, Rect b)
		{
			return Mathf.Approximately(a.xMin, b.xMin) && Mathf.Approximately(a.xMax, b.xMax) && Mathf.Approximately(a.yMin, b.yMin) && Mathf.Approximately(a.yMax, b.yMax);
		}

		private static bool RangeApproximately(Range a, Range b)
		{
			return Mathf.Approximately(a.Min, b.Min) && Mathf.Approximately(a.Max, b.Max);
		}

		/// <summary>
		/// Samples the curve evenly across the x range, including both ends. With the default 256
		/// samples over 0..360 the spacing is 360 / 255 ≈ 1.41. y values beyond the y range are
		/// clamped to the rect edge.
		/// </summary>
		private void BuildSineScreenPoints(PointSeries series, Rect plotRect, Range xRange, Range yRange)
		{
			series.SineScreenPoints.Clear();
			int sampleCount = Mathf.Max(2, _sineSampleCount);
			series.SineScreenPoints.Capacity = Mathf.Max(series.SineScreenPoints.Capacity, sampleCount);
			float step = (xRange.Max - xRange.Min) / (sampleCount - 1);

			for (int i = 0; i < sampleCount; i++)
			{
				float x = xRange.Min + step * i;
				float phaseX = _sineXInDegrees ? x * Mathf.Deg2Rad : x;
				float y = EvaluateSine(series.SineAmplitude, series.SinePhase, phaseX);
				float nx = Mathf.InverseLerp(xRange.Min, xRange.Max, x);
				float ny = Mathf.InverseLerp(yRange.Min, yRange.Max, y);
				float screenX = Mathf.Lerp(plotRect.xMin, plotRect.xMax, nx);
				float screenY = Mathf.Lerp(plotRect.yMax, plotRect.yMin, ny);
				series.SineScreenPoints.Add(new Vector2(screenX, screenY));
			}
		}

		/// <summary>
		/// Circles use at least a 1 px radius, a white fill carrying the series alpha, and an
		/// outline in the series colour. The point at the end of the growing segment is left out of
		/// the main pass and drawn on top, scaled and faded in with SmoothStep.
		/// </summary>
		private void DrawPoints(Painter2D painter, PointSeries series, bool isAnimating, int animStartIndex, float animT)
		{
			float radius = Mathf.Max(PointSize * 0.5f, 1f);
			if (radius <= 0f)
			{
				return;
			}

			int count = series.ScreenPoints.Count;
			if (count == 0)
			{
				return;
			}

			int animatedIndex = -1;
			float animScale = 1f;

			if (isAnimating)
			{
				// The animated point is the end of the growing segment. Clamping keeps it a valid
				// index.
				animatedIndex = Mathf.Clamp(animStartIndex + 1, 0, count - 1);
				animScale = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(animT));
			}
			float outlineWidth = Mathf.Max(1f, radius * 0.4f);

			painter.fillColor = new Color(1f, 1f, 1f, series.Color.a);
			painter.strokeColor = series.Color;
			painter.lineWidth = outlineWidth;

			if (_optimizePoints && _pointMergeDistance > 0f)
			{
				DrawOptimizedPoints(painter, series.ScreenPoints, animatedIndex, radius, _pointMergeDistance);
			}
			else
			{
				for (int i = 0; i < count; i++)
				{
					if (i == animatedIndex)
					{
						continue;
					}

					DrawPoint(painter, series.ScreenPoints[i], radius);
				}
			}

			if (animatedIndex >= 0 && animScale > 0f)
			{
				float radiusScaled = radius * animScale;
				if (radiusScaled <= 0f)
				{
					return;
				}

				painter.fillColor = new Color(1f, 1f, 1f, series.Color.a * animScale);
				painter.strokeColor = new Color(series.Color.r, series.Color.g, series.Color.b, series.Color.a * animScale);
				painter.lineWidth = Mathf.Max(0.5f, radiusScaled * 0.4f);

				DrawPoint(painter, series.ScreenPoints[animatedIndex], radiusScaled);
			}
		}

		/// <summary>
		/// Greedy merge using a spatial hash with cells mergeDistance wide. Any point within that
		/// distance lies in the 3x3 block of cells around it, so only those chains are checked.
		/// Points are kept in index order, each only if no kept point is within range; the animated
		/// point is placed first, so nearby points give way to it and it is never dropped.
		/// </summary>
		private void DrawOptimizedPoints(Painter2D painter, List<Vector2> points, int animatedIndex, float radius, float mergeDistance)
		{
			int count = points.Count;
			if (count == 0)
			{
				return;
			}

			// Clearing the cells is enough to reset the hash. Stale next-pointers are never
			// reached, because a chain only visits indices written by AddPointToCullGrid in this
			// call.
			_pointCullCells.Clear();
			EnsurePointCullCapacity(count);

			float mergeDistanceSq = mergeDistance * mergeDistance;
			float inverseCell = 1f / mergeDistance;

			if (animatedIndex >= 0)
			{
				var reserved = points[animatedIndex];
				int cellX = Mathf.FloorToInt(reserved.x * inverseCell);
				int cellY = Mathf.FloorToInt(reserved.y * inverseCell);
				AddPointToCullGrid(animatedIndex, cellX, cellY);
			}

			for (int i = 0; i < count; i++)
			{
				if (i == animatedIndex)
				{
					continue;
				}

				var point = points[i];
				int cellX = Mathf.FloorToInt(point.x * inverseCell);
				int cellY = Mathf.FloorToInt(point.y * inverseCell);
				bool nearExisting = false;

				for (int dy = -1; dy <= 1 && !nearExisting; dy++)
				{
					for (int dx = -1; dx <= 1; dx++)
					{
						long key = PackCell(cellX + dx, cellY + dy);
						if (!_pointCullCells.TryGetValue(key, out int headIndex))
						{
							continue;
						}

						// Walks the cell's chain from the newest kept point back to -1.
						for (int candidateIndex = headIndex; candidateIndex >= 0; candidateIndex = _pointCullNext[candidateIndex])
						{
							var candidate = points[candidateIndex];
							float deltaX = candidate.x - point.x;
							float deltaY = candidate.y - point.y;
							float distanceSq = deltaX * deltaX + deltaY * deltaY;
							if (distanceSq <= mergeDistanceSq)
							{
								nearExisting = true;
								break;
							}
						}

						if (nearExisting)
						{
							break;
						}
					}
				}

				if (nearExisting)
				{
					continue;
				}

				// Only drawn points enter the hash, so skipped points never suppress their
				// neighbours.
				DrawPoint(painter, point, radius);
				AddPointToCullGrid(i, cellX, cellY);
			}
		}

		private Color GetSeriesColor(int seriesIndex)
		{
			return _series.TryGetValue(seriesIndex, out var series) ? series.Color : Color.white;
		}

		private void EnsurePointCullCapacity(int count)
		{
			// Grows with -1 entries and never shrinks, so the largest series seen sets the size.
			if (_pointCullNext.Count >= count)
			{
				return;
			}

			int required = count - _pointCullNext.Count;
			for (int i = 0; i < required; i++)
			{
				_pointCullNext.Add(-1);
			}
		}

		private void AddPointToCullGrid(int index, int cellX, int cellY)
		{
			// Pushes the index onto the front of its cell's chain: its next is the old head.
			long key = PackCell(cellX, cellY);
			int nextIndex = _pointCullCells.TryGetValue(key, out int head) ? head : -1;
			_pointCullNext[index] = nextIndex;
			_pointCullCells[key] = index;
		}

		private static long PackCell(int x, int y)
		{
			// Puts x in the high 32 bits and y as unsigned in the low 32 bits, so a negative y
			// does not sign-extend over x. Example: (1, -1) packs to 0x00000001FFFFFFFF.
			return ((long)x << 32) | (uint)y;
		}

		/// <summary>
		/// Fills and then strokes a full circle, as two separate paths, using whatever fill and
		/// stroke settings the caller left on the painter.
		/// </summary>
		private static void DrawPoint(Painter2D painter, Vector2 point, float radius)
		{
			painter.BeginPath();
			painter.Arc(point, radius, Angle.Degrees(0f), Angle.Degrees(360f));
			painter.Fill();

			painter.BeginPath();
			painter.Arc(point, radius, Angle.Degrees(0f), Angle.Degrees(360f));
			painter.Stroke();
		}

		/// <summary>
		/// Draws the first count points. Smooth mode turns Catmull-Rom into cubic Béziers with
		/// controls at p1 + (p2 - p0) / 6 and p2 - (p3 - p1) / 6, repeating the end points at the
		/// ends. With fewer than 3 points, straight lines are drawn.
		/// </summary>
		private static void DrawLine(Painter2D painter, List<Vector2> points, int count, bool smooth)
		{
			if (count < 2)
			{
				return;
			}

			painter.BeginPath();
			painter.MoveTo(points[0]);

			if (!smooth || count < 3)
			{
				for (int i = 1; i < count; i++)
				{
					painter.LineTo(points[i]);
				}
			}
			else
			{
				for (int i = 0; i < count - 1; i++)
				{
					var p0 = points[Mathf.Max(i - 1, 0)];
					var p1 = points[i];
					var p2 = points[i + 1];
					var p3 = points[Mathf.Min(i + 2, count - 1)];

					var control1 = p1 + (p2 - p0) / 6f;
					var control2 = p2 - (p3 - p1) / 6f;

					painter.BezierCurveTo(control1, control2, p2);
				}
			}

			painter.Stroke();
		}

		/// <summary>
		/// t is a share of the whole polyline. Example: 5 points and t 0.6 give total 2.4, segment
		/// 2 and localT 0.4, so points 0..2 are drawn and then a straight stroke 40% of the way
		/// toward point 3.
		/// </summary>
		private static void DrawAnimatedLine(Painter2D painter, List<Vector2> points, float t, bool smooth)
		{
			int count = points.Count;
			if (count < 2)
			{
				return;
			}

			if (t >= 1f)
			{
				DrawLine(painter, points, count, smooth);
				return;
			}

			if (t <= 0f)
			{
				return;
			}

			float total = Mathf.Clamp01(t) * (count - 1);
			int segment = Mathf.Clamp(Mathf.FloorToInt(total), 0, count - 2);
			float localT = total - segment;

			int visibleCount = segment + 1;
			if (visibleCount >= 2)
			{
				DrawLine(painter, points, visibleCount, smooth);
			}

			if (localT > 0f)
			{
				DrawPartialSegment(painter, points[segment], points[segment + 1], localT);
			}
		}

		private static void DrawPartialSegment(Painter2D painter, Vector2 start, Vector2 end, float t)
		{
			// The partial piece is always straight, even when the rest of the line is smoothed.
			var partialEnd = Vector2.Lerp(start, end, Mathf.Clamp01(t));
			painter.BeginPath();
			painter.MoveTo(start);
			painter.LineTo(partialEnd);
			painter.Stroke();
		}

		/// <summary>
		/// Lines sit at multiples of the step inside the grid range, which may be wider than the
		/// data range, mapped across gridRect. Example: grid x range -30..390 with step 30 gives
		/// the first line at ceil(-1) * 30 = -30 and floor(420 / 30) + 1 = 15 lines.
		/// </summary>
		private void DrawVerticalGrid(Painter2D painter, Rect gridRect, Range xRange)
		{
			if (XStep <= 0f)
			{
				return;
			}

			float step = Mathf.Abs(XStep);
			float firstValue = GetFirstGridValue(xRange.Min, step);

			if (firstValue > xRange.Max)
			{
				return;
			}

			int count = Mathf.FloorToInt((xRange.Max - firstValue) / step) + 1;
			if (count > K_MAX_GRIN_LINES)
			{
				return;
			}

			for (int i = 0; i < count; i++)
			{
				float value = firstValue + step * i;

				// With GridBorder off, lines within tolerance of either end of the grid range are
				// skipped.
				if (!_gridBorder && IsGridBorderValue(value, xRange.Min, xRange.Max, step))
				{
					continue;
				}

				float normalized = Mathf.InverseLerp(xRange.Min, xRange.Max, value);
				float screenX = Mathf.Lerp(gridRect.xMin, gridRect.xMax, normalized);

				painter.MoveTo(new Vector2(screenX, gridRect.yMin));
				painter.LineTo(new Vector2(screenX, gridRect.yMax));
			}
		}

		/// <summary>
		/// Same stepping as the vertical grid, with y flipped; a fixed line count takes precedence
		/// over YStep.
		/// </summary>
		private void DrawHorizontalGrid(Painter2D painter, Rect gridRect, Range yRange)
		{
			if (_fixedHorizontalGridLines > 0)
			{
				DrawFixedHorizontalGrid(painter, gridRect, _fixedHorizontalGridLines);
				return;
			}

			if (YStep <= 0f)
			{
				return;
			}

			float step = Mathf.Abs(YStep);
			float firstValue = GetFirstGridValue(yRange.Min, step);

			if (firstValue > yRange.Max)
			{
				return;
			}

			int count = Mathf.FloorToInt((yRange.Max - firstValue) / step) + 1;
			if (count > K_MAX_GRIN_LINES)
			{
				return;
			}

			for (int i = 0; i < count; i++)
			{
				float value = firstValue + step * i;

				if (!_gridBorder && IsGridBorderValue(value, yRange.Min, yRange.Max, step))
				{
					continue;
				}

				float normalized = Mathf.InverseLerp(yRange.Min, yRange.Max, value);
				float screenY = Mathf.Lerp(gridRect.yMax, gridRect.yMin, normalized);

				painter.MoveTo(new Vector2(gridRect.xMin, screenY));
				painter.LineTo(new Vector2(gridRect.xMax, screenY));
			}
		}

		/// <summary>
		/// Spaces the lines evenly and leaves out the edges: three lines sit at 25%, 50% and 75% of
		/// the height, measured from the bottom.
		/// </summary>
		private static void DrawFixedHorizontalGrid(Painter2D painter, Rect gridRect, int lineCount)
		{
			if (lineCount <= 0)
			{
				return;
			}

			float divisor = lineCount + 1f;

			for (int i = 1; i <= lineCount; i++)
			{
				float percent = (1f / divisor) * i;
				float screenY = Mathf.Lerp(gridRect.yMax, gridRect.yMin, percent);

				painter.MoveTo(new Vector2(gridRect.xMin, screenY));
				painter.LineTo(new Vector2(gridRect.xMax, screenY));
			}
		}

		/// <summary>
		/// Always stores the newest layout, so a callback that is already queued uses the latest
		/// data when it runs.
		/// </summary>
		private void RequestLabelsUpdate(Rect plotRect, Range xRange, Range yRange, LabelInsets insets)
		{
			_labelsUpdateData = new LabelUpdateData(plotRect, xRange, yRange, insets);
			if (_labelsScheduled)
			{
				return;
			}

			_labelsScheduled = true;
			schedule.Execute(() => {
				_labelsScheduled = false;
				UpdateLabels(_labelsUpdateData);
			});
		}

		private void UpdateLabels(LabelUpdateData data)
		{
			// Every label is removed and built again on each update; no Label is reused.
			_labelsContainer.Clear();

			if (_showXLabels)
			{
				DrawXAxisLabels(data.PlotRect, data.XRange, data.Insets);
			}

			if (_showYLabels)
			{
				DrawYAxisLabels(data.PlotRect, data.YRange, data.Insets);
			}
		}

		/// <summary>
		/// Uses the data range and the plot rect, not the expanded grid, so labels match the data
		/// positions. Only the last label may be edge-clamped, and only when GridBorder is off.
		/// </summary>
		private void DrawXAxisLabels(Rect plotRect, Range xRange, LabelInsets insets)
		{
			if (XStep <= 0f)
			{
				return;
			}

			float step = Mathf.Abs(XStep);
			float firstValue = GetFirstGridValue(xRange.Min, step);

			if (firstValue > xRange.Max)
			{
				return;
			}

			int count = Mathf.FloorToInt((xRange.Max - firstValue) / step) + 1;
			if (count > K_MAX_GRIN_LINES)
			{
				return;
			}

			for (int i = 0; i < count; i++)
			{
				if (_disableLastXLabel && i == count - 1)
				{
					continue;
				}

				float value = firstValue + step * i;
				float normalized = Mathf.InverseLerp(xRange.Min, xRange.Max, value);
				float screenX = Mathf.Lerp(plotRect.xMin, plotRect.xMax, normalized);
				// The formatted value and its decimals both come from the multiplied values.
				float labelValue = value * _xLabelMultiplier;
				float labelStep = step * _xLabelMultiplier;
				string text = FormatValue(labelValue, labelStep, XSuffix);
				var label = CreateLabel(text);

				ApplyXLabelStyle(label, plotRect, screenX, i == count - 1 && !_gridBorder, insets);
				_labelsContainer.Add(label);
			}
		}

		/// <summary>
		/// Same stepping as the x labels. Here the first (lowest) label is the one edge-clamped
		/// when GridBorder is off.
		/// </summary>
		private void DrawYAxisLabels(Rect plotRect, Range yRange, LabelInsets insets)
		{
			if (YStep <= 0f)
			{
				return;
			}

			float step = Mathf.Abs(YStep);
			float firstValue = GetFirstGridValue(yRange.Min, step);

			if (firstValue > yRange.Max)
			{
				return;
			}

			int count = Mathf.FloorToInt((yRange.Max - firstValue) / step) + 1;
			if (count > K_MAX_GRIN_LINES)
			{
				return;
			}

			for (int i = 0; i < count; i++)
			{
				float value = firstValue + step * i;
				float normalized = Mathf.InverseLerp(yRange.Min, yRange.Max, value);
				float screenY = Mathf.Lerp(plotRect.yMax, plotRect.yMin, normalized);
				float labelValue = value * _yLabelMultiplier;
				float labelStep = step * _yLabelMultiplier;
				string text = FormatValue(labelValue, labelStep, YSuffix);
				var label = CreateLabel(text);

				ApplyYLabelStyle(label, plotRect, screenY, i == 0 && !_gridBorder, false, i == count - 1, insets);
				_labelsContainer.Add(label);
			}
		}

		private Label CreateLabel(string text, bool isYAxis = false)
		{
			return VisualElementTools.CreateElement(new Label(text) { pickingMode = PickingMode.Ignore }, isYAxis ? USSLabelYAxis : USSLabelXAxis);
		}

		/// <summary>
		/// Created once and then resumed or paused. Every 16 ms it requests a repaint, and
		/// DrawSeries pauses it when nothing is animating.
		/// </summary>
		private void EnsureAnimationScheduler()
		{
			if (_animationItem == null)
			{
				_animationItem = schedule.Execute(MarkDirtyRepaint).Every(16);
				return;
			}

			_animationItem.Resume();
		}

		/// <summary>
		/// The grid rect is the content rect minus any padding. The x range gains a step below when
		/// y labels are inside, and a step above when x labels are inside and ExpandX is on. The y
		/// range gains a step below when x labels are inside. The plot rect is where the real data
		/// range lands within that widened grid.
		/// </summary>
		private GridLayout GetGridLayout(Rect rect, Range xRange, Range yRange)
		{
			float left = _usePadding ? PaddingLeft : 0f;
			float right = _usePadding ? PaddingRight : 0f;
			float top = _usePadding ? PaddingTop : 0f;
			float bottom = _usePadding ? PaddingBottom : 0f;

			var gridRect = new Rect(rect.xMin + left, rect.yMin + top, rect.width - left - right, rect.height - top - bottom);

			var gridXRange = GetExpandedRange(xRange, Mathf.Abs(XStep), _labelsInside && _showYLabels, _labelsInside && _showXLabels && _expandX);
			var gridYRange = GetExpandedRange(yRange, Mathf.Abs(YStep), _labelsInside && _showXLabels, false);

			var plotRect = GetPlotRect(gridRect, gridXRange, gridYRange, xRange, yRange);
			// Example: a grid rect 420 wide with grid x range -30..390 over data 0..360 puts the
			// plot rect at 30..390, so the left and right insets are both 30.
			var insets = new LabelInsets(Mathf.Max(0f, plotRect.xMin - gridRect.xMin), Mathf.Max(0f, gridRect.xMax - plotRect.xMax), Mathf.Max(0f, gridRect.yMax - plotRect.yMax));

			return new GridLayout(plotRect, gridRect, gridXRange, gridYRange, insets);
		}

		/// <summary>
		/// topY is taken from yRange.Min and bottomY from yRange.Max. Because screen y is flipped,
		/// bottomY is the smaller value and becomes the rect origin.
		/// </summary>
		private static Rect GetPlotRect(Rect gridRect, Range gridXRange, Range gridYRange, Range xRange, Range yRange)
		{
			float leftX = Mathf.Lerp(gridRect.xMin, gridRect.xMax, Mathf.InverseLerp(gridXRange.Min, gridXRange.Max, xRange.Min));
			float rightX = Mathf.Lerp(gridRect.xMin, gridRect.xMax, Mathf.InverseLerp(gridXRange.Min, gridXRange.Max, xRange.Max));
			float topY = Mathf.Lerp(gridRect.yMax, gridRect.yMin, Mathf.InverseLerp(gridYRange.Min, gridYRange.Max, yRange.Min));
			float bottomY = Mathf.Lerp(gridRect.yMax, gridRect.yMin, Mathf.InverseLerp(gridYRange.Min, gridYRange.Max, yRange.Max));

			return new Rect(leftX, bottomY, rightX - leftX, topY - bottomY);
		}

		private static Range GetExpandedRange(Range range, float step, bool addLower, bool addUpper)
		{
			// A non-positive step, or no side to widen, returns the range unchanged.
			if (step <= 0f || (!addLower && !addUpper))
			{
				return range;
			}

			float lower = range.Min - (addLower ? step : 0f);
			float upper = range.Max + (addUpper ? step : 0f);
			return new Range(lower, upper);
		}

		private void OnGeometryChanged(GeometryChangedEvent evt)
		{
			// Zero-sized layouts are ignored; labels only need rebuilding once there is real
			// space.
			if (evt.newRect.width <= 0f || evt.newRect.height <= 0f)
			{
				return;
			}

			MarkLabelsDirty();
		}

		private void SetRangeValue(ref float field, float value)
		{
			if (Mathf.Approximately(field, value))
			{
				return;
			}

			field = value;
			MarkLabelsDirty();
		}

		private void SetStepValue(ref float field, float value)
		{
			// Negative steps are stored as their absolute value: -30 becomes 30.
			float clamped = Mathf.Abs(value);

			if (Mathf.Approximately(field, clamped))
			{
				return;
			}

			field = clamped;
			MarkLabelsDirty();
		}

		private void SetSuffixValue(ref string field, string value)
		{
			if (value == null)
			{
				value = string.Empty;
			}

			if (field == value)
			{
				return;
			}

			field = value;
			MarkLabelsDirty();
		}

		private void SetLabelMultiplier(ref float field, float value)
		{
			if (Mathf.Approximately(field, value))
			{
				return;
			}

			field = value;
			MarkLabelsDirty();
		}

		/// <summary>
		/// labelDirty only sets the flag; the repaint comes from markDirty, which is on by default.
		/// </summary>
		private void SetColorValue(ref Color field, Color value, bool markDirty = true, bool labelDirty = false)
		{
			if (field == value)
			{
				return;
			}

			field = value;
			if (labelDirty)
			{
				_labelsDirty = true;
			}

			if (markDirty)
			{
				MarkDirtyRepaint();
			}
		}

		/// <summary>
		/// Clamps to min before comparing, so values below the floor that clamp to the current
		/// value cause no repaint.
		/// </summary>
		private void SetValue(ref float field, float value, float min, bool labelDirty = false)
		{
			float clamped = Mathf.Max(min, value);

			if (Mathf.Approximately(field, clamped))
			{
				return;
			}

			field = clamped;
			if (labelDirty)
			{
				_labelsDirty = true;
			}
			MarkDirtyRepaint();
		}

		private void MarkLabelsDirty()
		{
			_labelsDirty = true;
			MarkDirtyRepaint();
		}

		/// <summary>
		/// Creates the header element on first use and appends it after the labels container. Empty
		/// headers remove it instead.
		/// </summary>
		private void EnsureLabel(string[] headers)
		{
			if (headers == null || headers.Length == 0)
			{
				RemoveLabel();
				return;
			}

			if (_label == null)
			{
				_label = new ChartHeaderLabels();
				Add(_label);
			}

			_label.SetHeaders(headers);
		}

		private void RemoveLabel()
		{
			if (_label == null)
			{
				return;
			}

			_label.RemoveFromHierarchy();
			_label = null;
		}

		/// <summary>
		/// Segments are not trimmed, so " a, b" keeps its spaces. Empty segments are dropped here,
		/// unlike colour tokens, where positions count.
		/// </summary>
		private static string[] ParseLabelHeaders(string raw)
		{
			if (string.IsNullOrWhiteSpace(raw))
			{
				return Array.Empty<string>();
			}

			string[] parts = raw.Split(',');
			var list = new List<string>(parts.Length);

			for (int index = 0; index < parts.Length; index++)
			{
				string segment = parts[index];
				if (string.IsNullOrEmpty(segment))
				{
					continue;
				}

				list.Add(segment);
			}

			return list.ToArray();
		}

		/// <summary>
		/// Smallest multiple of step at or above min: min -1 with step 0.5 gives -1, and min 0.2
		/// with step 0.5 gives 0.5.
		/// </summary>
		private static float GetFirstGridValue(float min, float step)
		{
			if (step <= 0f)
			{
				return min;
			}

			return Mathf.Ceil(min / step) * step;
		}

		private static bool IsGridBorderValue(float value, float min, float max, float step)
		{
			// The tolerance grows with the step so float drift from repeated additions still
			// matches an edge. A step of 30 gives 0.03.
			float epsilon = Mathf.Max(K_MIN_RANGE, Mathf.Abs(step) * 0.001f);
			return Mathf.Abs(value - min) <= epsilon || Mathf.Abs(value - max) <= epsilon;
		}

		/// <summary>
		/// Decimals come from the step, so every label on an axis gets the same precision.
		/// Invariant culture always uses '.': value 0.5 with step 0.5 gives "0.5".
		/// </summary>
		private static string FormatValue(float value, float step, string suffix)
		{
			int decimals = GetDecimals(step);
			string format = decimals == 0 ? "F0" : $"F{decimals}";
			string valueText = value.ToString(format, CultureInfo.InvariantCulture);

			if (!string.IsNullOrEmpty(suffix))
			{
				return valueText + suffix;
			}

			return valueText;
		}

		/// <summary>
		/// Multiplies by 10 until the step is approximately an integer, up to 6 times: 0.25 becomes
		/// 2.5 and then 25, giving 2 decimals.
		/// </summary>
		private static int GetDecimals(float step)
		{
			if (step <= 0f)
			{
				return 0;
			}

			step = Mathf.Abs(step);

			int decimals = 0;
			float rounded = Mathf.Round(step);

			while (!Mathf.Approximately(step, rounded) && decimals < 6)
			{
				step *= 10f;
				rounded = Mathf.Round(step);
				decimals++;
			}

			return decimals;
		}

		/// <summary>
		/// Swaps a reversed pair and widens a span under K_MIN_RANGE to one unit around its centre:
		/// min = max = 2 becomes 1.5..2.5.
		/// </summary>
		private static Range GetSafeRange(float min, float max)
		{
			if (min > max)
			{
				(min, max) = (max, min);
			}

			if (Mathf.Abs(max - min) < K_MIN_RANGE)
			{
				float center = (min + max) * 0.5f;
				min = center - 0.5f;
				max = center + 0.5f;
			}

			return new Range(min, max);
		}

		private static float EvaluateSine(float amplitude, float phase, float x)
		{
			// amplitude * sin(x - phase + π/2) equals amplitude * cos(x - phase), so the peak is
			// at x = phase. The phase is subtracted after any degree conversion, so it uses the
			// same units as the converted x.
			return (float)(amplitude * Math.Sin(x - phase + Math.PI / 2d));
		}

		/// <summary>
		/// Positions are relative to the tick's screen x plus 11. Inside labels are bottom-anchored
		/// at the plot's bottom edge, or within the bottom inset when there is one. Outside labels
		/// hang below the plot. An edge-clamped label is anchored on its inner side so it does not
		/// stick out past the plot.
		/// </summary>
		private void ApplyXLabelStyle(Label label, Rect plotRect, float x, bool clampEdge, LabelInsets insets)
		{
			label.style.left = x + 11f;
			if (_labelsInside)
			{
				bool hasBottomInsetForXLabel = insets.Bottom > 0f;
				label.style.top = hasBottomInsetForXLabel ? plotRect.yMax + insets.Bottom - 4f : plotRect.yMax - 4f;

				if (clampEdge)
				{
					bool isLeftEdge = Mathf.Approximately(x, plotRect.xMin);
					bool isRightEdge = Mathf.Approximately(x, plotRect.xMax);

					if (isLeftEdge)
					{
						label.style.translate = new StyleTranslate(new Translate(0f, new Length(-100f, LengthUnit.Percent)));
						label.style.unityTextAlign = TextAnchor.LowerLeft;
						return;
					}

					if (isRightEdge)
					{
						// At the right edge the label is right-anchored only when there is no
						// bottom inset or no right inset. Otherwise it falls through to the
						// centred placement below.
						if (!hasBottomInsetForXLabel || insets.Right < 0.1f)
						{
							if (insets.Right < 0.1f)
							{
								label.style.left = x - 5f;
							}

							label.style.translate = new StyleTranslate(new Translate(new Length(-100f, LengthUnit.Percent), new Length(-100f, LengthUnit.Percent)));
							label.style.unityTextAlign = TextAnchor.LowerRight;
							return;
						}
					}
				}

				label.style.translate = new StyleTranslate(new Translate(new Length(-50f, LengthUnit.Percent), new Length(-100f, LengthUnit.Percent)));
				label.style.unityTextAlign = TextAnchor.LowerLeft;
				return;
			}

			label.style.top = plotRect.yMax + 2f;

			if (clampEdge)
			{
				if (Mathf.Approximately(x, plotRect.xMin))
				{
					label.style.translate = new StyleTranslate(new Translate(0f, 0f));
					label.style.unityTextAlign = TextAnchor.UpperLeft;
					return;
				}

				if (Mathf.Approximately(x, plotRect.xMax))
				{
					label.style.translate = new StyleTranslate(new Translate(new Length(-100f, LengthUnit.Percent), 0f));
					label.style.unityTextAlign = TextAnchor.UpperRight;
					return;
				}
			}

			label.style.translate = new StyleTranslate(new Translate(new Length(-50f, LengthUnit.Percent), 0f));
			label.style.unityTextAlign = TextAnchor.UpperCenter;
		}

		/// <summary>
		/// Inside labels without a left inset sit just inside the plot's left edge, left-aligned.
		/// In every other case they are right-aligned just left of xMin, which puts them in the
		/// inset. Clamped edge labels shift up or down so they stay beside their line within the
		/// plot.
		/// </summary>
		private void ApplyYLabelStyle(Label label, Rect plotRect, float y, bool clampEdge, bool isMin, bool isMax, LabelInsets insets)
		{
			bool hasLeftInsetForYLabel = _labelsInside && insets.Left > 0f;

			label.style.top = y + 4f;
			if (_labelsInside && !hasLeftInsetForYLabel)
			{
				label.style.left = plotRect.xMin + 2f;
				if (clampEdge)
				{
					if (isMin)
					{
						label.style.translate = new StyleTranslate(new Translate(0f, new Length(-130f, LengthUnit.Percent)));
						label.style.unityTextAlign = TextAnchor.LowerLeft;
						return;
					}

					if (isMax)
					{
						label.style.translate = new StyleTranslate(new Translate(0f, 0f));
						label.style.unityTextAlign = TextAnchor.UpperLeft;
						return;
					}
				}

				label.style.translate = new StyleTranslate(new Translate(0f, new Length(-50f, LengthUnit.Percent)));
				label.style.unityTextAlign = TextAnchor.MiddleLeft;
				return;
			}

			label.style.left = plotRect.xMin - 4f;
			if (clampEdge)
			{
				if (isMin)
				{
					label.style.translate = new StyleTranslate(new Translate(new Length(-100f, LengthUnit.Percent), new Length(-100f, LengthUnit.Percent)));
					label.style.unityTextAlign = TextAnchor.LowerRight;
					return;
				}

				if (isMax)
				{
					label.style.translate = new StyleTranslate(new Translate(new Length(-100f, LengthUnit.Percent), 0f));
					label.style.unityTextAlign = TextAnchor.UpperRight;
					return;
				}
			}

			label.style.translate = new StyleTranslate(new Translate(new Length(-100f, LengthUnit.Percent), new Length(-50f, LengthUnit.Percent)));
			label.style.unityTextAlign = TextAnchor.MiddleRight;
		}

		/// <summary>
		/// Accepts HTML colour strings, bare 6- or 8-digit hex, or 3 or 4 space-separated numbers.
		/// If any number is above 1, all of them are read as 0..255; for example, "255 128 0 255"
		/// gives (1, ~0.502, 0, 1). Results are clamped to 0..1.
		/// </summary>
		private static bool TryParseColorToken(string token, out Color color)
		{
			color = default;
			if (string.IsNullOrWhiteSpace(token))
			{
				return false;
			}

			token = token.Trim();

			if (ColorUtility.TryParseHtmlString(token, out color))
			{
				return true;
			}

			if (!token.StartsWith("#", StringComparison.Ordinal))
			{
				if (IsHexColor(token))
				{
					string prefixed = "#" + token;
					if (ColorUtility.TryParseHtmlString(prefixed, out color))
					{
						return true;
					}
				}
			}

			// Numbers are separated by spaces, because commas already separate the tokens in
			// LineColors.
			var parts = token.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 3 || parts.Length == 4)
			{
				if (!TryParseFloat(parts[0], out float r) ||
				    !TryParseFloat(parts[1], out float g) ||
				    !TryParseFloat(parts[2], out float b))
				{
					return false;
				}

				float alpha = 1f;
				if (parts.Length == 4 && !TryParseFloat(parts[3], out alpha))
				{
					return false;
				}

				bool normalized = r > 1f || g > 1f || b > 1f || alpha > 1f;
				if (normalized)
				{
					r /= 255f;
					g /= 255f;
					b /= 255f;
					alpha /= 255f;
				}

				color = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), Mathf.Clamp01(alpha));
				return true;
			}

			return false;
		}

		private static bool TryParseFloat(string value, out float result)
		{
			// Invariant culture makes "0.5" parse the same way in every locale.
			return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
		}

		private static bool IsHexColor(string value)
		{
			int length = value.Length;
			// Only 6- or 8-character strings made entirely of hex digits get a '#' prefix for a
			// second HTML parse.
			if (length != 6 && length != 8)
			{
				return false;
			}

			for (int i = 0; i < length; i++)
			{
				char c = value[i];
				bool isHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
				if (!isHex)
				{
					return false;
				}
			}

			return true;
		}

		private PointSeries GetOrCreateSeries(int seriesIndex)
		{
			// The single place series are created; every public mutator and ApplyLineColors go
			// through it.
			if (!_series.TryGetValue(seriesIndex, out var series))
			{
				series = new PointSeries();
				_series[seriesIndex] = series;
			}

			return series;
		}

		/// <summary>
		/// Gaps between the plot rect and the grid rect on the left, right and bottom. The label
		/// style methods use them to decide whether labels go into that space.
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

		/// <summary>
		/// One layout for a repaint: the grid is drawn in GridRect using the widened ranges, while
		/// data, selections and labels map into PlotRect using the real ranges.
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
	}
}
