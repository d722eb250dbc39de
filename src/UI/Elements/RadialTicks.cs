/*
 * Draws evenly spaced tick marks as radial line segments between an inner and an outer radius,
 * around the center of the content rectangle, from the start angle to the end angle. Every
 * property setter requests a repaint, and OnGenerate, which the constructor hooks into
 * generateVisualContent, rebuilds the whole stroke from the current values.
 */
using UnityEngine;
using UnityEngine.UIElements;

#nullable enable

namespace UI.Elements
{
	[UxmlElement]
	public partial class RadialTicks : VisualElement
	{
		private float _startAngleDeg;

		[UxmlAttribute("start-angle-deg")]
		public float StartAngleDeg
		{
			get => _startAngleDeg;
			set
			{
				// Near-equal values are skipped, so assigning the same angle again does not
				// trigger a repaint.
				if (Mathf.Approximately(_startAngleDeg, value))
				{
					return;
				}

				_startAngleDeg = value;
				MarkDirtyRepaint();
			}
		}

		[UxmlAttribute("end-angle-deg")]
		public float EndAngleDeg
		{
			get => _endAngleDeg;
			set
			{
				if (Mathf.Approximately(_endAngleDeg, value))
				{
					return;
				}

				_endAngleDeg = value;
				MarkDirtyRepaint();
			}
		}

		[Min(0.0001f)]
		[UxmlAttribute("step-deg")]
		public float StepDeg
		{
			get => _stepDeg;
			set
			{
				// The clamp keeps the step positive, so the tick count division never divides by
				// zero.
				_stepDeg = Mathf.Max(0.0001f, value);
				MarkDirtyRepaint();
			}
		}

		[Min(0)]
		[UxmlAttribute("inner-radius")]
		public float InnerRadius
		{
			get => _innerRadius;
			set
			{
				_innerRadius = Mathf.Max(0f, value);
				MarkDirtyRepaint();
			}
		}

		[Min(0)]
		[UxmlAttribute("outer-radius")]
		public float OuterRadius
		{
			get => _outerRadius;
			set
			{
				_outerRadius = Mathf.Max(0f, value);
				MarkDirtyRepaint();
			}
		}

		[Min(0)]
		[UxmlAttribute("tick-width")]
		public float TickWidth
		{
			get => _tickWidth;
			set
			{
				_tickWidth = Mathf.Max(0f, value);
				MarkDirtyRepaint();
			}
		}

		[UxmlAttribute("tick-color")]
		public Color TickColor
		{
			get => _tickColor;
			set
			{
				_tickColor = value;
				MarkDirtyRepaint();
			}
		}

		private float _endAngleDeg = 360f - 3f;
		private float _stepDeg = 3f;
		private float _innerRadius = 140.5f;
		private float _outerRadius = 191.5f;
		private float _tickWidth = 3.3f;
		private Color _tickColor = new(1f, 1f, 1f, 0.2f);

		public RadialTicks()
		{
			generateVisualContent += OnGenerate;
		}

		private void OnGenerate(MeshGenerationContext ctx)
		{
			if (StepDeg <= 0f)
			{
				return;
			}

			Vector2 center = contentRect.center;
			var painter = ctx.painter2D;

			painter.strokeColor = TickColor;
			painter.lineWidth = TickWidth;
			painter.lineCap = LineCap.Round;

			// Both ends count when the range is a multiple of the step: the defaults, 0 to 357 by
			// 3, give floor(119) + 1 = 120 ticks. An end below the start gives zero or fewer, and
			// then nothing is drawn.
			int tickCount = Mathf.FloorToInt((EndAngleDeg - StartAngleDeg) / StepDeg) + 1;

			painter.BeginPath();
			for (int i = 0; i < tickCount; i++)
			{
				// Subtracting 90 degrees puts 0 at the top, and because y points down, larger
				// angles run clockwise.
				float deg = StartAngleDeg + i * StepDeg - 90f;
				float rad = deg * Mathf.Deg2Rad;

				var dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
				painter.MoveTo(center + dir * InnerRadius);
				painter.LineTo(center + dir * OuterRadius);
			}

			// All the ticks are separate subpaths of one path and are stroked together with round
			// caps.
			painter.Stroke();
		}
	}
}
