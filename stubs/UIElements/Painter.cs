// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): vector drawing for
// generateVisualContent. There is no renderer: the painter keeps its settings and accepts path
// calls, and nothing is drawn.
namespace UnityEngine.UIElements
{
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext()
        {
        }

        public Painter2D painter2D { get; } = new Painter2D();
    }

    public class Painter2D
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        public Color fillColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
    }
}
