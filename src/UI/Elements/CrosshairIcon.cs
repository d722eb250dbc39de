using UnityEngine;
using UnityEngine.UIElements;
using Angle = UnityEngine.UIElements.Angle;

namespace UI.Elements
{
    // UITK-based «Прицел» icon: gray outer disc with dark inner disc and a
    // dark cross drawn over both.
    //
    // Geometry is expressed in units of an 80×80 viewBox.
    //
    // Geometry is snapped to the panel's device-pixel grid in
    // OnGenerateVisualContent so the rects always rasterise to an exact
    // number of physical pixels — this prevents antialiasing gaps between
    // fractional edges.
    [UxmlElement]
    public partial class CrosshairIcon : VisualElement
    {
        // Proportions are given in viewBox units and divided by VIEW_BOX.
        private const float VIEW_BOX = 80f;
        private const float K_STROKE = 2.9629629f;
        private const float K_INNER_RADIUS = 10.37037f;
        private static readonly Angle kA0 = Angle.Degrees(0f);
        private static readonly Angle kA360 = Angle.Degrees(360f);

        private float _size = 80f;
        [UxmlAttribute("size")]
        public float Size
        {
            get => _size;
            set
            {
                // Near-equal sizes skip the inline-style update and the repaint.
                if (Mathf.Approximately(_size, value)) return;
                _size = value;
                style.width = _size;
                style.height = _size;
                MarkDirtyRepaint();
            }
        }

        private Color _outerColor = new Color32(0x42, 0x42, 0x42, 0xFF);
        [UxmlAttribute("outer-color")]
        public Color OuterColor
        {
            get => _outerColor;
            set
            {
                if (_outerColor.Equals(value)) return;
                _outerColor = value;
                MarkDirtyRepaint();
            }
        }

        private Color _innerColor = new Color32(0x26, 0x26, 0x26, 0xFF);
        [UxmlAttribute("inner-color")]
        public Color InnerColor
        {
            get => _innerColor;
            set
            {
                if (_innerColor.Equals(value)) return;
                _innerColor = value;
                MarkDirtyRepaint();
            }
        }

        public CrosshairIcon()
        {
            // Allow the icon to sit inside RadialMenu and similar containers
            // without intercepting clicks meant for elements underneath.
            pickingMode = PickingMode.Ignore;
            style.width = _size;
            style.height = _size;
            generateVisualContent += OnGenerateVisualContent;
        }

        /// <summary>
        ///     Draws the crosshair into the visual element contentRect. Discs come first; the cross is drawn over them.
        /// </summary>
        private void OnGenerateVisualContent(MeshGenerationContext ctx)
        {
            var rect = contentRect;
            // The smaller side is used, so a non-square content rect still gets a round icon
            // centred in it.
            var s = Mathf.Min(rect.width, rect.height);
            // A collapsed or not-yet-laid-out element draws nothing.
            if (s <= 0.01f)
            {
                return;
            }

            var origin = rect.center - new Vector2(s * 0.5f, s * 0.5f);

            // Snap every geometric value to the panel's device-pixel grid.
            // Without this the cross rects often end up with fractional
            // edges, where rasterisation produces a partial-coverage pixel
            // that shows up as a 1-physical-pixel gap. Snapping to integer
            // physical pixels keeps the edges flush.
            var ppp = panel?.scaledPixelsPerPoint ?? 1f;
            // At 2 pixels per point, 10.3 becomes Round(20.6)/2 = 10.5 points, which is exactly 21
            // physical pixels.
            float Snap(float v) => Mathf.Round(v * ppp) / ppp;

            var cx = Snap(origin.x + s * 0.5f);
            var cy = Snap(origin.y + s * 0.5f);
            // The outer radius is snapped as a length, not as a coordinate.
            var outerR = Snap(s * 0.5f);
            // For s = 80 at 1 pixel per point, 80 × 10.37037 / 80 = 10.37, which rounds to 10.
            var innerR = Snap(s * (K_INNER_RADIUS / VIEW_BOX));
            // The stroke width is snapped before halving, so the full width is a whole number of
            // physical pixels.
            var crossHalfW = Snap(s * (K_STROKE / VIEW_BOX)) * 0.5f;

            // Bounding box of the cross, snapped to integer
            // pixels so its rasterisation is symmetric and gap-free.
            var boxLeft = Snap(origin.x);
            var boxTop = Snap(origin.y);
            var boxRight = Snap(origin.x + s);
            var boxBot = Snap(origin.y + s);

            var p = ctx.painter2D;
            // Only fills are used; zero line width keeps any stroke from adding to the edges.
            p.lineWidth = 0;

            // 1) Outer disc — gray
            p.fillColor = _outerColor;
            p.BeginPath();
            p.Arc(new Vector2(cx, cy), outerR, kA0, kA360);
            p.ClosePath();
            p.Fill();

            // 2) Inner disc — dark, over the gray above.
            p.fillColor = _innerColor;
            p.BeginPath();
            p.Arc(new Vector2(cx, cy), innerR, kA0, kA360);
            p.ClosePath();
            p.Fill();

            // 3) Cross — two filled rects in the inner color.
            // NonZero rule keeps the surrounding ring visible because we
            // only fill these specific rect contours.
            AddRectSubPath(p, cx - crossHalfW, boxTop, cx + crossHalfW, boxBot);
            // Both rects share one path and are filled together, so their overlap in the centre is
            // filled once.
            AddRectSubPath(p, boxLeft, cy - crossHalfW, boxRight, cy + crossHalfW);
            // The fill colour from the inner disc is still set, so the cross takes the inner
            // colour.
            p.Fill();
            return;

            // Each rect is closed separately, so the two subpaths are not joined by an extra edge.
            static void AddRectSubPath(Painter2D p, float left, float top, float right, float bottom)
            {
                p.MoveTo(new Vector2(left, top));
                p.LineTo(new Vector2(right, top));
                p.LineTo(new Vector2(right, bottom));
                p.LineTo(new Vector2(left, bottom));
                p.ClosePath();
            }
        }
    }
}
