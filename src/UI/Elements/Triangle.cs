/*
 * Draws a downward-pointing triangle with rounded corners, defined in a 24 by 24 design space and
 * scaled to the content rectangle, then fills it with the Fill colour. Changing Fill requests a
 * repaint.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class Triangle : VisualElement
    {
        [UxmlAttribute("fill")]
        public Color Fill
        {
            get => _fill;
            set
            {
                if (_fill != value)
                {
                    _fill = value;
                    // Repaints only when the colour actually changes.
                    MarkDirtyRepaint();
                }
            }
        }

        private Color _fill = new Color32(153, 255, 90, 255);

        /// <summary>
        /// Parameterless constructor for UXML, giving a 16 by 16 triangle.
        /// </summary>
        public Triangle() : this(16, 16) { }

        public Triangle(float width = 16, float height = 16)
        {
            generateVisualContent += OnGenerate;

            style.width = width;
            style.height = height;
        }

        private void OnGenerate(MeshGenerationContext mgc)
        {
            var r = contentRect;
            // Skips drawing when the content area is empty.
            if (r.width <= 0 || r.height <= 0) return;

            // The axes scale independently, e.g. a 48 by 24 rect gives sx 2 and sy 1, stretching
            // the shape horizontally.
            var sx = r.width / 24f;
            var sy = r.height / 24f;

            Vector2 M(float x, float y) => new Vector2(x * sx, y * sy);

            var p = mgc.painter2D;
            p.fillColor = _fill;

            p.BeginPath();
            // The path runs from the rounded bottom tip up the right side, along the top edge and
            // down the left side, with each corner drawn as a Bezier curve.
            p.MoveTo(M(8.70483f, 20.9823f));
            p.BezierCurveTo(M(10.2315f, 23.7128f), M(14.1608f, 23.7128f), M(15.6875f, 20.9823f));
            p.LineTo(M(23.862f, 6.36195f));
            p.BezierCurveTo(M(25.3528f, 3.69566f), M(23.4254f, 0.409876f), M(20.3707f, 0.409876f));
            p.LineTo(M(4.02163f, 0.409876f));
            p.BezierCurveTo(M(0.966872f, 0.409876f), M(-0.960481f, 3.69567f), M(0.5303f, 6.36196f));
            p.LineTo(M(8.70483f, 20.9823f));
            p.ClosePath();

            p.Fill();
        }
    }
}
