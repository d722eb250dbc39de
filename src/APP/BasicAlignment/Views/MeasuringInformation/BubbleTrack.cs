/*
 * Draws a five-segment horizontal level track: red, orange, green, orange and red, with rounded
 * outer ends. Segment widths and gaps are in units of a 208-wide design and are scaled to the
 * element's content width. Heights are scaled against an 8-high design and centered vertically.
 * Nothing is drawn while the content rect has no area.
 */
using PrimeTween;
using System.Linq;
using Libraries;
using UnityEngine;
using UnityEngine.UIElements;
using UI.Widgets;
using Libraries.TelmeZaAlgorithms;
using Models;
using API;

namespace APP.BasicAlignment.Views.MeasuringInformation
{
  [UxmlElement]
  public partial class BubbleTrack : VisualElement
  {
    private static readonly Color32 COLOR_RED = new Color32(141, 42, 42, 255);
    private static readonly Color32 COLOR_ORANGE = new Color32(140, 89, 52, 255);
    private static readonly Color32 COLOR_GREEN = new Color32(19, 135, 50, 255);

    /// <summary>
    /// The widths sum to 200, and the four gaps of 2 add 8, which gives BASE_WIDTH of 208, so the
    /// segments fill the full width at any scale.
    /// </summary>
    private static readonly float[] SEGMENT_WIDTHS = new float[] { 33f, 33f, 68f, 33f, 33f };
    /// <summary>
    /// Heights are relative to BASE_HEIGHT: at a content height of 16 the middle segment is 16 high
    /// and the outer ones are 8.
    /// </summary>
    private static readonly float[] SEGMENT_HEIGHTS = new float[] { 4f, 6f, 8f, 6f, 4f };
    private static readonly float[] GAPS = new float[] { 2f, 2f, 2f, 2f };

    private static readonly Color32[] SEGMENT_COLORS = new Color32[]
    {
        COLOR_RED,
        COLOR_ORANGE,
        COLOR_GREEN,
        COLOR_ORANGE,
        COLOR_RED
    };

    private const float BASE_WIDTH = 208f;
    private const float BASE_HEIGHT = 8f;

    private enum RoundSide
    {
      None,
      Left,
      Right
    }

    /// <summary>
    /// Only the two end segments are rounded, which gives the track pill-shaped ends.
    /// </summary>
    private static readonly RoundSide[] SEGMENT_ROUND = new RoundSide[]
    {
        RoundSide.Left,
        RoundSide.None,
        RoundSide.None,
        RoundSide.None,
        RoundSide.Right
    };

    public BubbleTrack() : base()
    {
      // Ignoring picking keeps the track from taking pointer events.
      pickingMode = PickingMode.Ignore;
      generateVisualContent += OnGenerateVisualContent;
    }

    private void OnGenerateVisualContent(MeshGenerationContext ctx)
    {
      Rect rect = contentRect;
      if (rect.width <= 0f || rect.height <= 0f)
        return;

      // At a content width of 416 the scale is 2, so the middle segment is 136 wide and each gap
      // is 4.
      float scale = rect.width / BASE_WIDTH;

      float x = rect.xMin;
      float y0 = rect.yMin;
      float maxHeight = rect.height;

      var painter = ctx.painter2D;
      painter.lineWidth = 0f;

      for (int i = 0; i < SEGMENT_WIDTHS.Length; i++)
      {
        float width = SEGMENT_WIDTHS[i] * scale;
        // The ratio is at most 1 because 8 is the largest height, and Min caps any overshoot at
        // the rect height.
        float height = Mathf.Min(maxHeight, SEGMENT_HEIGHTS[i] * maxHeight / BASE_HEIGHT);
        float y = y0 + (maxHeight - height) * 0.5f;

        DrawSegment(painter, new Rect(x, y, width, height), SEGMENT_ROUND[i], SEGMENT_COLORS[i]);

        x += width;
        // GAPS has one entry fewer than the segments, so no gap follows the last one.
        if (i < GAPS.Length)
          x += GAPS[i] * scale;
      }
    }

    private static void DrawSegment(Painter2D painter, Rect rect, RoundSide roundSide, Color color)
    {
      if (rect.width <= 0f || rect.height <= 0f)
        return;

      // The radius is half the shorter side. For a 33-by-4 segment it is 2, which makes the
      // rounded end a half circle.
      float r = roundSide == RoundSide.None
          ? 0f
          : Mathf.Min(rect.height * 0.5f, rect.width * 0.5f);

      painter.fillColor = color;
      painter.BeginPath();

      if (roundSide == RoundSide.Left)
      {
        float x = rect.xMin;
        float y = rect.yMin;
        float w = rect.width;
        float h = rect.height;
        // The path runs down the straight right edge and along the bottom, then the arc turns the
        // left end back toward the top. ClosePath supplies the top edge.
        painter.MoveTo(new Vector2(x + w, y));
        painter.LineTo(new Vector2(x + w, y + h));
        painter.LineTo(new Vector2(x + r, y + h));
        painter.Arc(new Vector2(x + r, y + h - r), r, 90f, 270f, ArcDirection.Clockwise);
      }
      else if (roundSide == RoundSide.Right)
      {
        float x = rect.xMin;
        float y = rect.yMin;
        float w = rect.width;
        float h = rect.height;
        painter.MoveTo(new Vector2(x, y));
        painter.LineTo(new Vector2(x, y + h));
        painter.LineTo(new Vector2(x + w - r, y + h));
        // This mirrors the Left case, with the arc swept the other way at the right end.
        painter.Arc(new Vector2(x + w - r, y + h - r), r, 90f, 270f, ArcDirection.CounterClockwise);
      }
      else
      {
        painter.MoveTo(new Vector2(rect.xMin, rect.yMin));
        painter.LineTo(new Vector2(rect.xMax, rect.yMin));
        painter.LineTo(new Vector2(rect.xMax, rect.yMax));
        painter.LineTo(new Vector2(rect.xMin, rect.yMax));
      }

      painter.ClosePath();
      painter.Fill();
    }
  }
}
