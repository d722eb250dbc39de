/*
 * Draws the tolerance scale behind the live indicator: five colored bands (red, orange, a
 * double-width green, orange, red) with 29 tick marks over them. Each band fades from transparent
 * at the top to a set alpha at the bottom. The band whose index equals ActiveZone is drawn
 * brighter, and changing ActiveZone triggers a repaint. The static GetZoneProgressEnd and
 * ProgressToNormalized helpers give the same band layout in the −1..1 range that LiveSmartControl
 * uses to choose the zone.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Modules.SmartControl
{
    /// <summary>Визуализация "скобки": 30 засечек, 5 зон</summary>
    public class ToleranceRange : VisualElement
    {
        public const int ZoneCount = 5;
        private const int TicksPerZone = 5;
        /// <summary>
        /// This must equal the sum of ZoneWeights, or the bands won't exactly fill the width.
        /// </summary>
        private const int ZoneWeightTotal = 6;
        public const int TickCount = 30;

        private static readonly Color Red = new Color(244f / 255f, 45f / 255f, 45f / 255f);
        private static readonly Color Orange = new Color(244f / 255f, 151f / 255f, 45f / 255f);
        private static readonly Color Green = new Color(76f / 255f, 212f / 255f, 58f / 255f);
        private static readonly Color TickColor = new Color(1f, 1f, 1f, 0.24f);

        private static readonly Color[] ZoneColors =
        {
            Red,
            Orange,
            Green,
            Orange,
            Red
        };

        private static readonly float[] ZoneWeights =
        {
            1f,
            1f,
            2f,
            1f,
            1f
        };

        private static readonly float[] ZoneBottomAlpha =
        {
            0.2f,
            0.2f,
            0.3f,
            0.2f,
            0.25f
        };

        /// <summary>
        /// Equals 0.5 − 1/30: half the width minus one tick interval, as a fraction of the width.
        /// </summary>
        public const float IndicatorProgressHalfRange = 0.46666667f;

        private const float MajorTickHeight = 20f;
        private const float MinorTickHeight = 10f;
        private const float TickWidth = 1f;

        private ToleranceRangeZone _activeZone = ToleranceRangeZone.None;

        public ToleranceRange()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += OnGenerateVisualContent;
        }

        public ToleranceRangeZone ActiveZone
        {
            get => _activeZone;
            set
            {
                // Assigning the zone that is already active causes no repaint.
                if (_activeZone == value)
                {
                    return;
                }

                _activeZone = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Returns the cumulative weight up to and including the zone, as a value in 0..1. Index 2
        /// gives (1+1+2)/6 ≈ 0.667 and index 4 gives 1. A negative index returns 0, and an index
        /// above 4 reads past the array.
        /// </summary>
        internal static float GetZoneProgressEnd(int zoneIndex)
        {
            var normalized = 0f;

            for (var i = 0; i <= zoneIndex; i++)
            {
                normalized += ZoneWeights[i] / ZoneWeightTotal;
            }

            return normalized;
        }

        /// <summary>
        /// Maps progress from 0..1 onto −1..1; for example, 0.667 becomes about 0.333.
        /// </summary>
        internal static float ProgressToNormalized(float progress)
        {
            return progress * 2f - 1f;
        }

        private void OnGenerateVisualContent(MeshGenerationContext ctx)
        {
            var rect = contentRect;

            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }

            var painter = ctx.painter2D;

            DrawZones(painter, rect);
            DrawTicks(painter, rect);
        }

        private void DrawZones(Painter2D painter, Rect rect)
        {
            var x = rect.xMin;

            for (var i = 0; i < ZoneCount; i++)
            {
                // The band widths add up to the full rect: for 208 units they are about 34.7,
                // 34.7, 69.3, 34.7 and 34.7.
                var width = rect.width * ZoneWeights[i] / ZoneWeightTotal;
                var zoneRect = new Rect(x, rect.yMin, width, rect.height);
                var bottomAlpha = ZoneBottomAlpha[i];

                // The band index is compared with the integer value of the zone enum. With the
                // listed alphas the boosted value stays below the 0.8 cap; green, for example,
                // goes from 0.3 to 0.55.
                if ((int)_activeZone == i)
                {
                    bottomAlpha = Mathf.Min(0.8f, bottomAlpha + 0.25f);
                }

                DrawVerticalFade(painter, zoneRect, ZoneColors[i], bottomAlpha);
                x += width;
            }
        }

        private static void DrawVerticalFade(Painter2D painter, Rect rect, Color color, float bottomAlpha)
        {
            var quartiles = Mathf.Max(1, Mathf.CeilToInt(rect.height));

            for (var i = 0; i < quartiles; i++)
            {
                var yTop = Mathf.Lerp(rect.yMin, rect.yMax, i / (float)quartiles);
                var yBottom = Mathf.Lerp(rect.yMin, rect.yMax, (i + 1) / (float)quartiles);

                // Alpha grows linearly down to bottomAlpha at the lowest band, so a height of 4
                // with 0.2 gives 0.05, 0.1, 0.15 and 0.2.
                color.a = bottomAlpha * (i + 1) / quartiles;
                painter.fillColor = color;

                painter.BeginPath();
                painter.MoveTo(new Vector2(rect.xMin, yTop));
                painter.LineTo(new Vector2(rect.xMax, yTop));
                painter.LineTo(new Vector2(rect.xMax, yBottom));
                painter.LineTo(new Vector2(rect.xMin, yBottom));
                painter.ClosePath();
                painter.Fill();
            }
        }

        private static void DrawTicks(Painter2D painter, Rect rect)
        {
            painter.lineWidth = TickWidth;
            painter.strokeColor = TickColor;

            // Ticks 1 to 29 skip both edges, and every fifth tick is major. Ticks 5, 10, 20 and 25
            // fall on the band boundaries at 1/6, 2/6, 4/6 and 5/6, and tick 15 marks the center.
            for (var i = 1; i < TickCount; i++)
            {
                var height = i % TicksPerZone == 0 ? MajorTickHeight : MinorTickHeight;
                var x = Mathf.Lerp(rect.xMin, rect.xMax, i / (float)TickCount);
                // Keeps the one-unit stroke inside the rect when the rect is very narrow.
                x = Mathf.Clamp(x, rect.xMin + TickWidth * 0.5f, rect.xMax - TickWidth * 0.5f);

                painter.BeginPath();
                painter.MoveTo(new Vector2(x, rect.yMax));
                // Ticks grow upward from the bottom edge and are cut to the height of the rect.
                painter.LineTo(new Vector2(x, rect.yMax - Mathf.Min(height, rect.height)));
                painter.Stroke();
            }
        }
    }
}
