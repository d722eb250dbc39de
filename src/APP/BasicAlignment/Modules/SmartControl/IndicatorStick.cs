/*
 * Draws a thin vertical marker: a one-unit-wide stem whose opacity rises from 0.08 at the top to
 * 0.9 where it meets a small filled dot at the bottom. All drawing happens in the
 * generateVisualContent callback with Painter2D. The element is excluded from pointer picking, so
 * pointer events go to the elements beneath it.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Modules.SmartControl
{
    public class IndicatorStick : VisualElement
    {
        private const float StemWidth = 1f;
        private const float BallRadius = 1.5f;
        private static readonly Color StemColor = Color.white;
        private static readonly Color BallColor = Color.white;

        public IndicatorStick()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += OnGenerateVisualContent;
        }

        private void OnGenerateVisualContent(MeshGenerationContext ctx)
        {
            var rect = contentRect;

            // An empty content rect has nothing to draw, and returning here also avoids building a
            // zero-height stem.
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }

            // The dot is never wider than the element: for a rect 2 units wide the radius is
            // min(1, 1.5) = 1.
            var ballRadius = Mathf.Min(rect.width * 0.5f, BallRadius);
            // The center sits a quarter radius above the bottom edge, so the dot's lower edge lies
            // 0.75 radius below the content rect. The stem ends at the center, so the dot covers
            // its lower tip.
            var ballCenterY = rect.yMax - ballRadius * 0.25f;
            var stemBottomY = ballCenterY;
            var painter = ctx.painter2D;

            DrawVerticalFade(painter, new Rect(rect.center.x - StemWidth * 0.5f, rect.yMin, StemWidth, stemBottomY - rect.yMin), StemColor, 0.08f, 0.9f);

            painter.fillColor = BallColor;
            painter.BeginPath();
            painter.Arc(new Vector2(rect.center.x, ballCenterY), ballRadius, Angle.Turns(0f), Angle.Turns(1f));
            painter.ClosePath();
            painter.Fill();
        }

        private static void DrawVerticalFade(Painter2D painter, Rect rect, Color color, float topAlpha, float bottomAlpha)
        {
            // The fade is built from horizontal bands about one unit tall, one for each started
            // unit of height, with at least one band even for zero height. Each band takes the
            // alpha at its lower edge, so a height of 3 gives bands of about 0.353, 0.627 and 0.9.
            var quartiles = Mathf.Max(1, Mathf.CeilToInt(rect.height));

            for (var i = 0; i < quartiles; i++)
            {
                var progressTop = i / (float)quartiles;
                var progressBottom = (i + 1) / (float)quartiles;
                var yTop = Mathf.Lerp(rect.yMin, rect.yMax, progressTop);
                var yBottom = Mathf.Lerp(rect.yMin, rect.yMax, progressBottom);

                // color is a struct passed by value, so changing its alpha here leaves the
                // caller's color unchanged.
                color.a = Mathf.Lerp(topAlpha, bottomAlpha, progressBottom);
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
    }
}
