/*
 * Draws two sine curves on a UI Toolkit element, each described by an amplitude, phase and shift,
 * with a grid, a zero axis, degree and value labels, and measured laser values shown as round
 * markers placed by their angle. Data comes in through SetData, the vector properties and UXML
 * attributes, ConfigureDevices and SetMeasurementPoints. Each change marks the element for
 * repaint, and changes to points or devices also rebuild the two side tables. The repaint callback
 * works out one vertical range and passes it to every drawing step, then schedules a label rebuild
 * with the same rect and range. _isMulti records whether the last points arrived as a list of
 * pairs or as a structure of arrays, and that choice selects the drawing and table path.
 */
using System;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Libraries.TelmeZaAlgorithms;
using Models;
using OneOf;

	[UxmlElement("SineGraphElement")]
	public partial class SineGraphElement : VisualElement
	{
		/// <summary>
		/// Added to the class list in the constructor so stylesheets can target the element.
		/// </summary>
		public const string UssClassName = "sine-graph";

		// Singleton instance
		public static SineGraphElement Instance { get; private set; }

		MeasurementVector _primaryVector = new MeasurementVector(1.0, 0.0, 0.0);
		MeasurementVector _secondaryVector = new MeasurementVector(0.5, 0.0, 0.0);
		/// <summary>
		/// Number of points each curve is sampled at. The setter keeps it at 8 or more, and repaint
		/// skips drawing below 2.
		/// </summary>
		int _sampleCount = 256;
		/// <summary>
		/// Width of the x domain in radians. The default of 2π makes the axis span 0° to 360°. Grid
		/// lines, labels, curves and markers all scale by it.
		/// </summary>
		float _xLength = (float)(System.Math.PI * 2.0);
		Color _backgroundColor = new Color(0f, 0f, 0f, 0.35f);
		Color _axisColor = new Color(0.3f, 0.3f, 0.3f, 1f);
		Color _primaryColor = new Color(0.25f, 0.62f, 0.95f, 1f);
		Color _secondaryColor = new Color(0.95f, 0.58f, 0.23f, 1f);
		/// <summary>
		/// List-mode points. Each pair holds the primary and secondary reading for the same index.
		/// Only these points widen the vertical range in CalculateRange.
		/// </summary>
		readonly List<(UnitMeasurement Primary, UnitMeasurement Secondary)> _measurementPoints = new();
		/// <summary>
		/// Points used while _isMulti is true. The setter swaps a null argument for an empty
		/// instance, so Count can be read without a null check.
		/// </summary>
		BothUnitsMeasurementsSoA _measurementPointsSOA = new();
		/// <summary>
		/// A device left unset means its markers and standard-mode rows are skipped. The device
		/// type decides which table a row lands in.
		/// </summary>
		TelmeZaDevice? _primaryDevice;
		TelmeZaDevice? _secondaryDevice;
		/// <summary>
		/// Set by whichever SetMeasurementPoints branch ran last. It selects both the marker
		/// drawing and the table refresh path.
		/// </summary>
		bool _isMulti = false;
		/// <summary>
		/// Full-size overlay that UpdateLabels clears and refills on every repaint.
		/// </summary>
		VisualElement _labelsContainer;

		// Measurement tables for M and S
		SineGraphMeasurementTable _measurementTableM;
		SineGraphMeasurementTable _measurementTableS;

		// Custom style property names (only drive updates when changed)
		static readonly CustomStyleProperty<Color> s_BackgroundColorProperty = new("--sine-graph-background-color");
		static readonly CustomStyleProperty<Color> s_AxisColorProperty = new("--sine-graph-axis-color");
		static readonly CustomStyleProperty<Color> s_PrimaryColorProperty = new("--sine-graph-primary-color");
		static readonly CustomStyleProperty<Color> s_SecondaryColorProperty = new("--sine-graph-secondary-color");

		/// <summary>
		/// The setter copies amplitude, phase and shift into the held vector and repaints. SetData,
		/// by contrast, assigns the vector itself.
		/// </summary>
		public MeasurementVector PrimaryVector
		{
			get => _primaryVector;
			set => SetPrimaryVector(value);
		}

		public MeasurementVector SecondaryVector
		{
			get => _secondaryVector;
			set => SetSecondaryVector(value);
		}

		/// <summary>
		/// UXML attributes are floats while the vector stores doubles. Each setter rebuilds the
		/// vector through SetPrimaryVector and keeps the other two components.
		/// </summary>
		[UxmlAttribute("primary-amplitude")]
		public float PrimaryAmplitude
		{
			get => (float)_primaryVector.Amplitude;
			set => SetPrimaryVector(value, _primaryVector.Phase, _primaryVector.Shift);
		}

		[UxmlAttribute("primary-phase")]
		public float PrimaryPhase
		{
			get => (float)_primaryVector.Phase;
			set => SetPrimaryVector(_primaryVector.Amplitude, value, _primaryVector.Shift);
		}

		[UxmlAttribute("primary-shift")]
		public float PrimaryShift
		{
			get => (float)_primaryVector.Shift;
			set => SetPrimaryVector(_primaryVector.Amplitude, _primaryVector.Phase, value);
		}

		[UxmlAttribute("secondary-amplitude")]
		public float SecondaryAmplitude
		{
			get => (float)_secondaryVector.Amplitude;
			set => SetSecondaryVector(value, _secondaryVector.Phase, _secondaryVector.Shift);
		}

		[UxmlAttribute("secondary-phase")]
		public float SecondaryPhase
		{
			get => (float)_secondaryVector.Phase;
			set => SetSecondaryVector(_secondaryVector.Amplitude, value, _secondaryVector.Shift);
		}

		[UxmlAttribute("secondary-shift")]
		public float SecondaryShift
		{
			get => (float)_secondaryVector.Shift;
			set => SetSecondaryVector(_secondaryVector.Amplitude, _secondaryVector.Phase, value);
		}

		[UxmlAttribute("x-length")]
		public float XLength
		{
			get => _xLength;
			set
			{
				// A floor of 0.01 keeps every division by _xLength in the grid, labels, curves and
				// markers finite.
				_xLength = Mathf.Max(0.01f, value);
				MarkDirtyRepaint();
			}
		}

		[UxmlAttribute("sample-count")]
		public int SampleCount
		{
			get => _sampleCount;
			set
			{
				// At least 8 samples, so the step in DrawCurve never divides by zero.
				_sampleCount = Mathf.Max(8, value);
				MarkDirtyRepaint();
			}
		}


		/// <summary>
		/// Plain auto-properties that do not repaint on their own. New values show at the next
		/// repaint.
		/// </summary>
		public float AxisLineWidth { get; set; } = 1.5f;
		public float CurveLineWidth { get; set; } = 2.5f;
		public float PointSize { get; set; } = 6f;

		/// <summary>
		/// This and the other color setters repaint only when the value actually changes.
		/// </summary>
		public Color BackgroundColor
		{
			get => _backgroundColor;
			set
			{
				if (_backgroundColor != value)
				{
					_backgroundColor = value;
					MarkDirtyRepaint();
				}
			}
		}

		public Color AxisColor
		{
			get => _axisColor;
			set
			{
				if (_axisColor != value)
				{
					_axisColor = value;
					MarkDirtyRepaint();
				}
			}
		}

		public Color PrimaryColor
		{
			get => _primaryColor;
			set
			{
				if (_primaryColor != value)
				{
					_primaryColor = value;
					MarkDirtyRepaint();
				}
			}
		}

		public Color SecondaryColor
		{
			get => _secondaryColor;
			set
			{
				if (_secondaryColor != value)
				{
					_secondaryColor = value;
					MarkDirtyRepaint();
				}
			}
		}

		public SineGraphElement()
		{
			// Singleton pattern: only one instance allowed
			if (Instance != null && Instance != this)
			{
				throw new System.InvalidOperationException("SineGraphElement is a singleton. Only one instance can exist at a time.");
			}

			Instance = this;

			// The element itself ignores pointer picking. The tables set PickingMode.Position so
			// they can still receive pointer events.
			focusable = false;
			pickingMode = PickingMode.Ignore;
			AddToClassList(UssClassName);

			// Create labels container
			_labelsContainer = new VisualElement
			{
				pickingMode = PickingMode.Ignore,
				style =
				{
					position = Position.Absolute,
					left = 0,
					top = 0,
					right = 0,
					bottom = 0
				}
			};
			Add(_labelsContainer);

			// Initialize measurement tables (fixed at left and right)
			InitializeMeasurementTable();

			// Set reasonable defaults for position and size
			// In UI Builder/UXML, users can override these by setting style.position, style.left, style.top, style.right, style.bottom
			// We set Absolute position as default
			style.position = Position.Absolute;
			style.left = 0;
			style.top = 0;
			style.right = 0;
			style.bottom = 0;
			// Ensure we have a minimum default size - stretch to parent by default
			style.height = new StyleLength(new Length(100f, LengthUnit.Percent));
			style.width = new StyleLength(new Length(100f, LengthUnit.Percent));

		style.paddingRight = new StyleLength(520);

		style.backgroundColor = _backgroundColor;

			style.minWidth = 100f;
			style.minHeight = 100f;

			RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
			RegisterCallback<CustomStyleResolvedEvent>(OnCustomStyleResolved);
			RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
			// Reattaching after a detach has cleared Instance registers this element again.
			RegisterCallback<AttachToPanelEvent>(_ => { if (Instance == null) Instance = this; });
			generateVisualContent += OnGenerateVisualContent;
		}


		/// <summary>
		/// Replaces both vectors at once and repaints. Tables are not touched, because they depend
		/// only on points and devices.
		/// </summary>
		public void SetData(MeasurementVector primary, MeasurementVector secondary)
		{
			_primaryVector = primary;
			_secondaryVector = secondary;
			MarkDirtyRepaint();
		}

		/// <summary>
		/// Tables are rebuilt here because row placement and angles depend on the devices.
		/// </summary>
		public void ConfigureDevices(TelmeZaDevice primary, TelmeZaDevice secondary)
		{
			_primaryDevice = primary;
			_secondaryDevice = secondary;
			// Refresh tables when devices change
			RefreshMeasurementTable();
			MarkDirtyRepaint();
		}

		/// <summary>
		/// OneOf dispatches to exactly one branch. That branch also decides the value of _isMulti.
		/// </summary>
		public void SetMeasurementPoints(OneOf<List<(UnitMeasurement Primary, UnitMeasurement Secondary)>, BothUnitsMeasurementsSoA> points)
		{
			points.Switch(
				list => SetMeasurementPointsStandard(list),
				soa => SetMeasurementPointsSoA(soa)
			);
		}

		/// <summary>
		/// Copies the caller's list into the owned list, so later edits to the caller's list have
		/// no effect. A null or empty list leaves no points. The SoA data is kept but ignored while
		/// _isMulti is false.
		/// </summary>
		void SetMeasurementPointsStandard(List<(UnitMeasurement Primary, UnitMeasurement Secondary)> points)
		{
			_isMulti = false;
			_measurementPoints.Clear();
			if (points != null && points.Count > 0)
			{
				_measurementPoints.AddRange(points);
			}
			// Refresh tables when points change
			RefreshMeasurementTable();
			MarkDirtyRepaint();
		}

		void SetMeasurementPointsSoA(BothUnitsMeasurementsSoA points)
		{
			_isMulti = true;
			_measurementPointsSOA = points ?? new BothUnitsMeasurementsSoA();
			// Refresh tables when points change
			RefreshMeasurementTable();
			MarkDirtyRepaint();
		}

	/// <summary>
	/// Creates the M table on the left and the S table on the right as children of this element.
	/// </summary>
	void InitializeMeasurementTable()
	{
		// Create tables for both M and S sides
		_measurementTableM = new SineGraphMeasurementTable("M", SineGraphMeasurementTable.TablePlacement.Left)
		{
			pickingMode = PickingMode.Position
		};
		_measurementTableS = new SineGraphMeasurementTable("S", SineGraphMeasurementTable.TablePlacement.Right)
		{
			pickingMode = PickingMode.Position
		};

		// Add both tables as children of this element (they are absolutely positioned)
		Add(_measurementTableM);
		Add(_measurementTableS);
		RefreshMeasurementTable();
	}

	/// <summary>
	/// Drawing order matters: grid, then axis, then curves, then markers, with later strokes
	/// painted over earlier ones. A zero-sized content rect draws nothing and schedules no labels.
	/// </summary>
	void OnGenerateVisualContent(MeshGenerationContext mgc)
	{
		Rect rect = contentRect;
		if (rect.width <= 0f || rect.height <= 0f || _sampleCount < 2)
			return;

		Painter2D painter = mgc.painter2D;
		(float minValue, float maxValue) = CalculateRange();

		DrawGrid(painter, rect, minValue, maxValue);
		DrawAxis(painter, rect, minValue, maxValue);
		DrawCurve(painter, rect, _primaryVector, PrimaryColor, minValue, maxValue);
		DrawCurve(painter, rect, _secondaryVector, SecondaryColor, minValue, maxValue);
		if (_isMulti)
			DrawMeasurementPointsMulti(painter, rect, minValue, maxValue);
		else
			DrawMeasurementPoints(painter, rect, minValue, maxValue);

		// Labels are updated here because they need rect and range
		schedule.Execute(() => UpdateLabels(rect, minValue, maxValue));
	}



	/// <summary>
	/// Draws vertical lines every π/6 radians (30°). The default 2π domain gives 13 lines at 0°,
	/// 30° and so on up to 360°. The 0.001 tolerance lets the last line at _xLength survive float
	/// drift as the steps add up. The 3 horizontal lines sit at quarter heights, and the edges are
	/// skipped.
	/// </summary>
	void DrawGrid(Painter2D painter, Rect rect, float minValue, float maxValue)
	{
		painter.lineWidth = 1f;
		painter.strokeColor = new Color(0.5f, 0.5f, 0.5f, 0.2f);

		// Vertical grid lines at PI/6 intervals
		float piOver6 = (float)(Math.PI / 6.0);
		for (float x = 0f; x <= _xLength + 0.001f; x += piOver6)
		{
			float xNormalized = x / _xLength;
			float screenX = rect.xMin + xNormalized * rect.width;
			painter.BeginPath();
			painter.MoveTo(new Vector2(screenX, rect.yMin));
			painter.LineTo(new Vector2(screenX, rect.yMax));
			painter.Stroke();
		}

		// Horizontal grid lines
		int horizontalLines = 4;
		for (int i = 1; i < horizontalLines; i++)
		{
			float normalized = i / (float)horizontalLines;
			float yPos = Mathf.Lerp(rect.yMax, rect.yMin, normalized);

			painter.BeginPath();
			painter.MoveTo(new Vector2(rect.xMin, yPos));
			painter.LineTo(new Vector2(rect.xMax, yPos));
			painter.Stroke();
		}
	}

	/// <summary>
	/// Rebuilds every label from scratch. Degree labels use the same π/6 stepping as DrawGrid, so
	/// each label sits on a grid line.
	/// </summary>
	void UpdateLabels(Rect rect, float minValue, float maxValue)
	{
		_labelsContainer.Clear();

		void CreateValueLabel(float value, float yPos)
		{
			Label label = new Label(value.ToString("F2"))
			{
				style =
				{
					position = Position.Absolute,
					right = new Length(100, LengthUnit.Percent),
					marginRight = 5,
					top = yPos - 7,
					color = new Color(0.8f, 0.8f, 0.8f),
					fontSize = 10,
					unityTextAlign = TextAnchor.MiddleRight
				}
			};
			_labelsContainer.Add(label);
		}

		// X-axis labels: integer steps of PI/6 radians
		float piOver6 = (float)(Math.PI / 6.0);
		for (float x = 0f; x <= _xLength + 0.001f; x += piOver6)
		{
			float xNormalized = x / _xLength;
			float screenX = rect.xMin + xNormalized * rect.width;
			float offset = 0f;
			// The label at the right end is shifted 25 px left so it stays inside the element.
			if (x >= (_xLength - 0.001f))
				offset = -25f;

			// Radians are converted to whole degrees, for example π/6 becomes 30.
			int degrees= Mathf.RoundToInt(x * Mathf.Rad2Deg);
			Label label = new Label($"{degrees}°")
			{
				style =
				{
					position = Position.Absolute,
					left = screenX + offset,
					bottom = 0,
					color = new Color(0.8f, 0.8f, 0.8f),
					fontSize = 10
				}
			};
			_labelsContainer.Add(label);
		}

		// Y-axis labels
		CreateValueLabel(minValue, rect.yMax - 15);
		CreateValueLabel(maxValue, rect.yMin);

		// Zero gets a label only when its position is more than 15 px from both edges, so it
		// cannot overlap the min or max label. When zero lies outside the range, InverseLerp
		// clamps it to an edge and the label is skipped.
		float zeroNormalized = Mathf.InverseLerp(minValue, maxValue, 0f);
		float zeroYPos = Mathf.Lerp(rect.yMax, rect.yMin, zeroNormalized);
		if (zeroYPos > rect.yMin + 15 && zeroYPos < rect.yMax - 15)
		{
			CreateValueLabel(0f, zeroYPos);
		}
	}

	/// <summary>
	/// Returns early until both tables exist. The rows are always cleared before the active mode
	/// adds new ones.
	/// </summary>
	void RefreshMeasurementTable()
	{
		if (_measurementTableM == null || _measurementTableS == null)
			return;

		// Clear all existing rows
		_measurementTableM.ClearAll();
		_measurementTableS.ClearAll();

		if (_isMulti)
		{
			RefreshMeasurementTableMulti();
		}
		else
		{
			RefreshMeasurementTableStandard();
		}
	}

	/// <summary>
	/// Adds one row per point for each configured device. Both rows from a pair share the same
	/// index.
	/// </summary>
	void RefreshMeasurementTableStandard()
	{
		bool hasPrimary = _primaryDevice.HasValue;
		bool hasSecondary = _secondaryDevice.HasValue;

		for (int index = 0; index < _measurementPoints.Count; index++)
		{
			(UnitMeasurement primary, UnitMeasurement secondary) = _measurementPoints[index];

			if (hasPrimary)
			{
				AddMeasurementRow(index, primary, _primaryDevice!.Value);
			}
			if (hasSecondary)
			{
				AddMeasurementRow(index, secondary, _secondaryDevice!.Value);
			}
		}
	}

	/// <summary>
	/// Both devices must be set, because .Value is read on each one. All primary rows are added
	/// first, then all secondary rows. Indices with no measurement are skipped, so row numbers can
	/// have gaps.
	/// </summary>
	void RefreshMeasurementTableMulti()
	{
		var primarySoA = _measurementPointsSOA.GetUnitMeasurementsRef(_primaryDevice!.Value);
		var secondarySoA = _measurementPointsSOA.GetUnitMeasurementsRef(_secondaryDevice!.Value);

		int count = _measurementPointsSOA.Count;


		StringBuilder sbM = new StringBuilder();
		StringBuilder sbS = new StringBuilder();
		for (int index = 0; index < count; index++)
		{
			var primary = primarySoA?.GetUnitMeasurement(index);
			if (primary.HasValue) // M added
			{
				AddMeasurementRow(index, primary.Value, _primaryDevice!.Value);
				GetCSVstring(sbM, index, primary.Value, _primaryDevice.Value);
			}
		}

		for (int index = 0; index < count; index++)
		{
			var secondary = secondarySoA?.GetUnitMeasurement(index);
			if (secondary.HasValue)// S added
			{
				AddMeasurementRow(index, secondary.Value, _secondaryDevice!.Value);
				GetCSVstring(sbS, index, secondary.Value, _primaryDevice!.Value);
			}
		}
		}


	/// <summary>
	/// Formats with the invariant culture so the decimal separator is always a dot. For index 3,
	/// angle 45.678 and value 1.2, the row shows "3: 45.68°" and "1.20". Vls devices go to the S
	/// table and every other type goes to M.
	/// </summary>
	void AddMeasurementRow(int index, UnitMeasurement measurement, TelmeZaDevice device)
	{
		double angle = measurement.Angle(device);
		double value = measurement.LaserValue;

		// Format values: angle in degrees, value with 2 decimals
		string angleStr  = $"{index}: {angle.ToString("F2", CultureInfo.InvariantCulture)}°";
		string valueStr = value.ToString("F2", CultureInfo.InvariantCulture);

		// Add to appropriate table based on device type
		if (_measurementTableM == null || _measurementTableS == null)
			return;

		SineGraphMeasurementTable table = device.Type == VlDeviceType.Vls ? _measurementTableS : _measurementTableM;
		table.Add(angleStr, valueStr);
	}



	/// <summary>
	/// Appends one line: index, device label, empty parentheses, angle and value. For index 2 on a
	/// Vlm device with angle 90 and value 0.5, it appends "2M(),90.00°,0.50" and a newline.
	/// </summary>
	void GetCSVstring(StringBuilder sb, int index, UnitMeasurement measurement, TelmeZaDevice device)
	{
		double angle = measurement.Angle(device);
		double value = measurement.LaserValue;

		sb.Append(index);
		sb.Append(GetDeviceLabel(device.Type));
		sb.Append("(");
		sb.Append(")");
		sb.Append(",");
		sb.Append(angle.ToString("F2", CultureInfo.InvariantCulture));
		sb.Append("°");
		sb.Append(",");
		sb.Append(value.ToString("F2", CultureInfo.InvariantCulture));
		sb.Append("\n");
	}

	static string GetDeviceLabel(VlDeviceType type)
	{
		return type switch
		{
			VlDeviceType.Vlm => "M",
			VlDeviceType.Vls => "S",
			_ => "unknosn"
		};
	}

	/// <summary>
	/// Fills the whole rect with BackgroundColor as a closed four-corner path.
	/// </summary>
	void DrawBackground(Painter2D painter, Rect rect)
	{
		painter.fillColor = BackgroundColor;
		painter.BeginPath();
		painter.MoveTo(new Vector2(rect.xMin, rect.yMin));
		painter.LineTo(new Vector2(rect.xMax, rect.yMin));
		painter.LineTo(new Vector2(rect.xMax, rect.yMax));
		painter.LineTo(new Vector2(rect.xMin, rect.yMax));
		painter.ClosePath();
		painter.Fill();
	}

	/// <summary>
	/// Draws a horizontal line where zero maps into the range. Clamping puts the line on an edge
	/// when zero falls outside: a range of 1 to 3 gives 0, which is the bottom edge.
	/// </summary>
	void DrawAxis(Painter2D painter, Rect rect, float minValue, float maxValue)
	{
		float normalized = Mathf.Clamp01(Mathf.InverseLerp(minValue, maxValue, 0f));
		float y = Mathf.Lerp(rect.yMax, rect.yMin, normalized);

		painter.strokeColor = AxisColor;
		painter.lineWidth = AxisLineWidth;
		painter.BeginPath();
		painter.MoveTo(new Vector2(rect.xMin, y));
		painter.LineTo(new Vector2(rect.xMax, y));
		painter.Stroke();
	}

	/// <summary>
	/// Samples _sampleCount evenly spaced points from 0 to _xLength and joins them into one stroked
	/// path. With 256 samples over 2π the step is about 0.0246 rad. The minimum value maps to yMax
	/// because screen y grows downward.
	/// </summary>
	void DrawCurve(Painter2D painter, Rect rect, MeasurementVector vector, Color color, float minValue, float maxValue)
	{
		painter.strokeColor = color;
		painter.lineWidth = CurveLineWidth;
		painter.lineJoin = LineJoin.Round;
		painter.lineCap = LineCap.Round;

		int count = _sampleCount;
		float xRange = _xLength;
		float step = xRange / (count - 1);
		float width = rect.width / xRange;

		painter.BeginPath();
		float xValue = 0f;
		for (int i = 0; i < count; i++)
		{
			float yValue = Evaluate(vector, xValue);
			float xPos = rect.xMin + xValue * width;

			float normalized = Mathf.InverseLerp(minValue, maxValue, yValue);
			float yPos = Mathf.Lerp(rect.yMax, rect.yMin, normalized);

			if (i == 0)
				painter.MoveTo(new Vector2(xPos, yPos));
			else
				painter.LineTo(new Vector2(xPos, yPos));

			xValue += step;
		}
		painter.Stroke();
	}

	/// <summary>
	/// Measurements are looked up by the device objects from Devices.Instance, while each marker's
	/// angle uses the configured device. A marker is drawn only where that device is set and a
	/// value exists at that index.
	/// </summary>
	void DrawMeasurementPointsMulti(Painter2D painter, Rect rect, float minValue, float maxValue)
	{
		if (_measurementPointsSOA.Count == 0)
			return;

		float domain = Mathf.Max(_xLength, 0.0001f);
		bool hasPrimaryDevice = _primaryDevice.HasValue;
		bool hasSecondaryDevice = _secondaryDevice.HasValue;

		if (!hasPrimaryDevice && !hasSecondaryDevice)
			return;

		var measurementsM = _measurementPointsSOA.GetUnitMeasurementsRef(Devices.Instance.VLM.ToVLDevice());
		var measurementsS = _measurementPointsSOA.GetUnitMeasurementsRef(Devices.Instance.VLS.ToVLDevice());
		for (int index = 0; index < _measurementPointsSOA.Count; index++)
		{
			var primary = measurementsM.GetUnitMeasurement(index);
			var secondary = measurementsS.GetUnitMeasurement(index);

			if (hasPrimaryDevice && primary.HasValue)
				DrawMeasurementPoint(painter, rect, minValue, maxValue, primary.Value, _primaryDevice!.Value, PrimaryColor, domain);
			if (hasSecondaryDevice && secondary.HasValue)
				DrawMeasurementPoint(painter, rect, minValue, maxValue, secondary.Value, _secondaryDevice!.Value, SecondaryColor, domain);
		}
	}

	/// <summary>
	/// Both readings in a pair are drawn for each configured device. No per-reading presence check
	/// is needed in list mode.
	/// </summary>
	void DrawMeasurementPoints(Painter2D painter, Rect rect, float minValue, float maxValue)
	{
		if (_measurementPoints.Count == 0)
			return;

		float domain = Mathf.Max(_xLength, 0.0001f);

		bool hasPrimaryDevice = _primaryDevice.HasValue;
		bool hasSecondaryDevice = _secondaryDevice.HasValue;

		if (!hasPrimaryDevice && !hasSecondaryDevice)
			return;

		foreach ((UnitMeasurement primary, UnitMeasurement secondary) in _measurementPoints)
		{
			if (hasPrimaryDevice)
				DrawMeasurementPoint(painter, rect, minValue, maxValue, primary, _primaryDevice!.Value, PrimaryColor, domain);
			if (hasSecondaryDevice)
				DrawMeasurementPoint(painter, rect, minValue, maxValue, secondary, _secondaryDevice!.Value, SecondaryColor, domain);
		}
	}

	/// <summary>
	/// Readings that are not finite are skipped. The angle is wrapped into [0, domain) with
	/// Mathf.Repeat: for a 2π domain, 7 rad becomes about 0.717 rad, which is 11.4% of the width.
	/// InverseLerp clamps values outside the range onto the top or bottom edge. The marker is a
	/// fill lightened 25% toward white, then an outline in the curve color.
	/// </summary>
	void DrawMeasurementPoint(Painter2D painter, Rect rect, float minValue, float maxValue, UnitMeasurement measurement,
			TelmeZaDevice device, Color color, float domain)
	{
		// Add safety checks for invalid values
		if (Double.IsNaN(measurement.LaserValue) || Double.IsInfinity(measurement.LaserValue))
			return;

		float angleRadians = (float)measurement.AngleRad(device);
		if (Single.IsNaN(angleRadians) || Single.IsInfinity(angleRadians))
			return;

		float domainClamped = Mathf.Max(domain, 0.0001f);
		float normalizedAngle = Mathf.Repeat(angleRadians, domainClamped);
		float xPos = rect.xMin + (normalizedAngle / domainClamped) * rect.width;

		float value = (float)measurement.LaserValue;
		float normalized = Mathf.InverseLerp(minValue, maxValue, value);
		float yPos = Mathf.Lerp(rect.yMax, rect.yMin, normalized);

		// Additional safety check before rendering
		if (Single.IsNaN(xPos) || Single.IsNaN(yPos) || Single.IsInfinity(xPos) || Single.IsInfinity(yPos))
			return;

		float markerRadius = Mathf.Max(PointSize * 0.5f, 1f);
		Vector2 center = new Vector2(xPos, yPos);

		painter.fillColor = Color.Lerp(color, Color.white, 0.25f);
		painter.BeginPath();
		painter.Arc(center, markerRadius, 0f, 360f);
		painter.Fill();

		painter.strokeColor = color;
		painter.lineWidth = Mathf.Max(1f, markerRadius * 0.4f);
		painter.BeginPath();
		painter.Arc(center, markerRadius, 0f, 360f);
		painter.Stroke();
	}

	void SetPrimaryVector(MeasurementVector vector)
	{
		SetPrimaryVector(vector.Amplitude, vector.Phase, vector.Shift);
	}

	/// <summary>
	/// Writes each component into the held vector instead of assigning a new one, then repaints.
	/// </summary>
	void SetPrimaryVector(double amplitude, double phase, double shift)
	{
		_primaryVector.Amplitude = amplitude;
		_primaryVector.Phase = phase;
		_primaryVector.Shift = shift;
		MarkDirtyRepaint();
	}

	void SetSecondaryVector(MeasurementVector vector)
	{
		SetSecondaryVector(vector.Amplitude, vector.Phase, vector.Shift);
	}

	void SetSecondaryVector(double amplitude, double phase, double shift)
	{
		_secondaryVector.Amplitude = amplitude;
		_secondaryVector.Phase = phase;
		_secondaryVector.Shift = shift;
		MarkDirtyRepaint();
	}

	(float min, float max) CalculateRange()
	{
		// Each curve spans shift ± |amplitude|, and the range is the union of both spans. With
		// amplitude 1 and 0.5 and zero shifts, the range is -1 to 1. A list reading of 1.4 then
		// widens it to -1 to 1.4.
		float primaryMin = (float)(_primaryVector.Shift - Math.Abs(_primaryVector.Amplitude));
		float primaryMax = (float)(_primaryVector.Shift + Math.Abs(_primaryVector.Amplitude));
		float secondaryMin = (float)(_secondaryVector.Shift - Math.Abs(_secondaryVector.Amplitude));
		float secondaryMax = (float)(_secondaryVector.Shift + Math.Abs(_secondaryVector.Amplitude));

		float minValue = Mathf.Min(primaryMin, secondaryMin);
		float maxValue = Mathf.Max(primaryMax, secondaryMax);

		if (_measurementPoints.Count > 0)
		{
			foreach ((UnitMeasurement primary, UnitMeasurement secondary) in _measurementPoints)
			{
				ExpandRange(ref minValue, ref maxValue, primary.LaserValue);
				ExpandRange(ref minValue, ref maxValue, secondary.LaserValue);
			}
		}

		// A flat range is widened by 0.5 on each side so InverseLerp has a nonzero span. Both
		// amplitudes at 0 with shift 2 give 1.5 to 2.5.
		if (Mathf.Approximately(minValue, maxValue))
		{
			minValue -= 0.5f;
			maxValue += 0.5f;
		}

		return (minValue, maxValue);
	}

	/// <summary>
	/// sin(x − phase + π/2) equals cos(x − phase), so the peak falls at x = phase. With amplitude
	/// 2, phase π/2 and shift 1, x = π/2 gives 3.
	/// </summary>
	static float Evaluate(MeasurementVector vector, float x)
	{
		// y(x) = A * sin(x - B + PI/2) + C, where A = amplitude, B = phase, C = shift
		// Phase measured in radians
		return (float)(vector.Amplitude * Math.Sin(x - vector.Phase + Math.PI/2) + vector.Shift);
	}

	/// <summary>
	/// Ignores values that are not finite, including doubles that overflow to infinity when cast to
	/// float.
	/// </summary>
	static void ExpandRange(ref float min, ref float max, double value)
{
	if (Double.IsNaN(value) || Double.IsInfinity(value))
		return;
	float floatVal = (float)value;
	if (Single.IsNaN(floatVal) || Single.IsInfinity(floatVal))
		return;
	min = Mathf.Min(min, floatVal);
	max = Mathf.Max(max, floatVal);
}

	/// <summary>
	/// Clears Instance only when this element holds it, so detaching another element leaves it in
	/// place.
	/// </summary>
	void OnDetachFromPanel(DetachFromPanelEvent evt)
	{
		if (Instance == this)
			Instance = null;
	}

	/// <summary>
	/// A collapsed size skips the repaint, since OnGenerateVisualContent would draw nothing.
	/// </summary>
	void OnGeometryChanged(GeometryChangedEvent evt)
	{
		if (evt.newRect.width <= 0f || evt.newRect.height <= 0f)
			return;
		MarkDirtyRepaint();
	}

	/// <summary>
	/// Collects every changed color first and repaints once at the end.
	/// </summary>
	void OnCustomStyleResolved(CustomStyleResolvedEvent evt)
	{
		bool dirty = false;

		if (evt.customStyle.TryGetValue(s_BackgroundColorProperty, out var bg) && _backgroundColor != bg)
		{
			_backgroundColor = bg;
			dirty = true;
		}
		if (evt.customStyle.TryGetValue(s_AxisColorProperty, out var axis) && _axisColor != axis)
		{
			_axisColor = axis;
			dirty = true;
		}
		if (evt.customStyle.TryGetValue(s_PrimaryColorProperty, out var primary) && _primaryColor != primary)
		{
			_primaryColor = primary;
			dirty = true;
		}
		if (evt.customStyle.TryGetValue(s_SecondaryColorProperty, out var secondary) && _secondaryColor != secondary)
		{
			_secondaryColor = secondary;
			dirty = true;
		}

		if (dirty)
			MarkDirtyRepaint();
	}
}
