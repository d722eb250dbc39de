/*
 * Drives one dimension label shown in 3D: its text, and a highlight state that tweens background
 * and border colors and raises its Cinemachine camera. It also controls the visibility of the two
 * endpoint transforms that it measures between. The nested serializable renderer draws dimension
 * graphics for a set of such fields. For each active field it reads the border's world bounds and
 * endpoint positions, places sliced arrow sprites and tiled dotted extension lines, and merges
 * segments that coincide. Renderers are recycled through per-kind pools between draws, and Draw
 * may move endpoints under a shared parent, which Clear puts back at the start of the next Draw.
 */
using System;
using System.Collections.Generic;
using Cinemachine;
using PrimeTween;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Modules
{
    public class DimensionField : MonoBehaviour
    {
        private static Color32 DEFAULT_BACKGROUND_COLOR = new Color32(36, 37, 39, 255);
        private static Color32 ACTIVE_BACKGROUND_COLOR = new Color32(83, 85, 238, 255);
        private static Color32 DEFAULT_BORDER_COLOR = new Color32(125, 125, 125, 255);
        private static Color32 ACTIVE_BORDER_COLOR = new Color32(186, 187, 248, 255);

        [SerializeField] private SpriteRenderer _background;
        [SerializeField] private TextMeshPro _text;
        [SerializeField] private SpriteRenderer _border;
        [SerializeField] private CinemachineVirtualCamera _camera;

        /// <summary>
        /// Holds the running color sequence so the next state change can stop it before starting
        /// its own.
        /// </summary>
        private Sequence _tween;

        [field: SerializeField] public Models.DimensionsFields FieldName { get; private set; }
        public SpriteRenderer Border => _border;
        [field: SerializeField] public DimensionFieldLinesRenderer.RenderingType LineRenderingType { get; set; }
        [field: SerializeField] public Transform DimensionStartPoint { get; set; }
        [field: SerializeField] public Transform DimensionEndPoint { get; set; }

        public string Value => _text.text;

        
        public void SetValue(string text)
        {
            _text.text = text;
        }

        public void SetActiveField(bool isActive)
        {
            // A default Sequence is not alive, so the first call skips Stop; stopping keeps an old
            // fade from fighting the new one.
            if (_tween.isAlive)
            {
                _tween.Stop();
            }

            if (isActive)
            {
                // The border is only ever switched on here; deactivating fades its color but
                // leaves it visible.
                _border.gameObject.SetActive(true);
                _tween = Tween.Color(_background, ACTIVE_BACKGROUND_COLOR, 0.3f)
                    .Group(Tween.Color(_border, ACTIVE_BORDER_COLOR, 0.3f));
                // Cinemachine blends to the live virtual camera with the highest priority, so the
                // active field at 2 outranks fields set to 0.
                _camera.Priority = 2;
            }
            else
            {
                _tween = Tween.Color(_background, DEFAULT_BACKGROUND_COLOR, 0.2f)
                    .Group(Tween.Color(_border, DEFAULT_BORDER_COLOR, 0.2f));
                _camera.Priority = 0;
            }
        }


        public void Show()
        {
            gameObject.SetActive(true);
            // Endpoints are toggled separately because Draw may move them under another parent,
            // where this object's active state no longer reaches them.
            DimensionStartPoint.gameObject.SetActive(true);
            DimensionEndPoint.gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
            DimensionStartPoint.gameObject.SetActive(false);
            DimensionEndPoint.gameObject.SetActive(false);
        }

        [Serializable]
        public class DimensionFieldLinesRenderer
        {
            public enum RenderingType
            {
                Auto,
                Top,
                Bottom,
                Center
            }

            /// <summary>
            /// When set, Draw moves every field's endpoints under _renderedParent, keeping world
            /// positions, until the next Clear.
            /// </summary>
            [SerializeField] private bool _reparentPoints = true;

            [Header("Sprites")]
            [SerializeField] private Sprite _arrowSprite;
            [SerializeField] private Sprite _dottedSprite;

            [Header("Rendered Settings")]
            [SerializeField] private Transform _renderedParent;

            [Header("Visual parameters (world-units)")]
            [SerializeField] private float _arrowHeight = 0.037f;
            [SerializeField] private float _arrowScale = 0.42f;
            [SerializeField] private float _arrowMargin = 0.01f;
            [SerializeField] private float _gapArrowToLine = 0.008f;
            [SerializeField] private float _lineWidth = 0.002f;
            [SerializeField] private float _lineScaleVertical = 0.5f;
            [SerializeField] private float _lineScaleHorizontal = 0.8f;
            [SerializeField] private string _sortingLayerName;

            [Header("Offset for bottom arrows")]
            [SerializeField] private float _bottomArrowOffset = 0.021f;

            [Header("Tolerance for merging duplicate lines")]
            [SerializeField] private float _mergeTolerance = 0.0001f;

            /// <summary>
            /// Maps each quantized segment drawn in the current pass to its renderer, so
            /// overlapping extension lines of neighboring fields share one sprite.
            /// </summary>
            private readonly Dictionary<LineKey, SpriteRenderer> _linesCache =
                new Dictionary<LineKey, SpriteRenderer>();

            /// <summary>
            /// Every renderer shown by the current pass; DeactivateAll returns them to the pool
            /// matching their object name.
            /// </summary>
            private readonly List<SpriteRenderer> _activeRenderers = new List<SpriteRenderer>();
            private readonly List<SpriteRenderer> _arrowPool = new List<SpriteRenderer>();
            private readonly List<SpriteRenderer> _linePool = new List<SpriteRenderer>();

            /// <summary>
            /// Original parent of each reparented endpoint; TryAdd keeps the first parent if one
            /// transform appears in two fields.
            /// </summary>
            private readonly Dictionary<Transform, Transform> _oldParents = new Dictionary<Transform, Transform>();

            /// <summary>
            /// Set once a Draw has run; Clear does nothing until then, so the first Draw's initial
            /// Clear is a no-op.
            /// </summary>
            private bool _isDrawing;

            
            public void Draw(DimensionField[] fields)
            {
                Clear();
                foreach (var dimensionField in fields)
                {
                    // Fields lacking an endpoint or border are skipped entirely, so their
                    // endpoints are neither reparented nor drawn.
                    if (dimensionField == null ||
                        dimensionField.DimensionStartPoint == null ||
                        dimensionField.DimensionEndPoint == null ||
                        dimensionField.Border == null)
                    {
                        continue;
                    }

                    if (_reparentPoints)
                    {
                        _oldParents.TryAdd(dimensionField.DimensionStartPoint,
                            dimensionField.DimensionStartPoint.parent);
                        _oldParents.TryAdd(dimensionField.DimensionEndPoint, dimensionField.DimensionEndPoint.parent);
                        dimensionField.DimensionStartPoint.SetParent(_renderedParent, true);
                        dimensionField.DimensionEndPoint.SetParent(_renderedParent, true);
                    }

                    // Inactive fields still have their endpoints reparented, but get no arrows or
                    // lines.
                    if (dimensionField.gameObject.activeSelf)
                    {
                        DrawFieldConnections(dimensionField, _renderedParent);
                    }
                }

                _isDrawing = true;
            }

            public void Clear()
            {
                if (!_isDrawing)
                {
                    return;
                }

                DeactivateAll();
                _linesCache.Clear();
                _isDrawing = false;

                foreach (var keyValue in _oldParents)
                {
                    // Implicit Unity bool checks skip transforms or parents destroyed since Draw.
                    if (keyValue.Key && keyValue.Value)
                    {
                        keyValue.Key.SetParent(keyValue.Value, true);
                    }
                }

                _oldParents.Clear();
            }

            public void DestroyAllObjects()
            {
                // The pools and active list are emptied, so the next Draw builds fresh renderers;
                // _oldParents and _isDrawing are left as they were.
                foreach (var sr in _activeRenderers)
                {
                    if (sr) Object.Destroy(sr.gameObject);
                }

                foreach (var sr in _arrowPool)
                {
                    if (sr) Object.Destroy(sr.gameObject);
                }

                foreach (var sr in _linePool)
                {
                    if (sr) Object.Destroy(sr.gameObject);
                }

                _activeRenderers.Clear();
                _arrowPool.Clear();
                _linePool.Clear();
                _linesCache.Clear();
            }

            private void DrawFieldConnections(DimensionField field, Transform parent)
            {
                var bounds = field.Border.bounds;

                // The field is treated as running along world Z when its border is at least as
                // deep as it is wide, otherwise along X.
                var alongZAxis = bounds.size.z >= bounds.size.x;

                // All graphics lie in the vertical plane through the border center, at this fixed
                // coordinate on the other horizontal axis.
                var planeCoord = alongZAxis ? bounds.center.x : bounds.center.z;
                // Builds a world point in that plane from a height and a coordinate along the run
                // axis.
                Vector3 Base(float y, float p) =>
                    alongZAxis ? new Vector3(planeCoord, y, p) : new Vector3(p, y, planeCoord);


                var centerY = bounds.center.y;
                // _bottomArrowOffset is used both below the border and above it for topY.
                var bottomY = bounds.min.y - _bottomArrowOffset;
                var topY = bounds.max.y + _bottomArrowOffset;

                // Border ends widened by the margin; for example, a border spanning x 1.0 to 1.5
                // with margin 0.01 gives leftExt 0.99 and rightExt 1.51.
                var leftExt = (alongZAxis ? bounds.min.z : bounds.min.x) - _arrowMargin;
                var rightExt = (alongZAxis ? bounds.max.z : bounds.max.x) + _arrowMargin;

                // Endpoint coordinates are pulled inward by the gap, so start is expected at the
                // lower coordinate: start x 1.1 with gap 0.008 becomes 1.108.
                var startAxis = (alongZAxis
                    ? field.DimensionStartPoint.position.z
                    : field.DimensionStartPoint.position.x) + _gapArrowToLine;
                var endAxis = (alongZAxis
                    ? field.DimensionEndPoint.position.z
                    : field.DimensionEndPoint.position.x) - _gapArrowToLine;

                // True when either raw endpoint lies within the widened border span plus a further
                // 0.01.
                var bothInside = IsBetween(alongZAxis
                                               ? field.DimensionStartPoint.position.z
                                               : field.DimensionStartPoint.position.x, leftExt, rightExt, 0.01f) ||
                                 IsBetween(alongZAxis
                                               ? field.DimensionEndPoint.position.z
                                               : field.DimensionEndPoint.position.x, leftExt, rightExt, 0.01f);

                switch (field.LineRenderingType)
                {
                    case DimensionFieldLinesRenderer.RenderingType.Auto:
                    {
                        // With an endpoint over the border, a double arrow is drawn below it
                        // between the endpoints; otherwise, two arrows point in from the endpoints
                        // toward the border ends at mid-height.
                        if (bothInside)
                        {
                            DrawDoubleArrow(parent, startAxis, endAxis, bottomY, planeCoord, alongZAxis);
                            DrawLines(parent, field.DimensionStartPoint.position, Base(bottomY, startAxis), alongZAxis);
                            DrawLines(parent, field.DimensionEndPoint.position, Base(bottomY, endAxis), alongZAxis);
                        }
                        else
                        {
                            DrawArrow(parent, startAxis, leftExt, centerY, planeCoord, alongZAxis);
                            DrawLines(parent, field.DimensionStartPoint.position, Base(centerY, leftExt), alongZAxis);

                            DrawArrow(parent, endAxis, rightExt, centerY, planeCoord, alongZAxis);
                            DrawLines(parent, field.DimensionEndPoint.position, Base(centerY, rightExt), alongZAxis);
                        }

                        break;
                    }

                    case DimensionFieldLinesRenderer.RenderingType.Top:
                        // Passing false makes the middle tick point down from the arrows instead
                        // of up.
                        DrawDoubleArrow(parent, startAxis, endAxis, topY, planeCoord, alongZAxis, false);
                        DrawLines(parent, field.DimensionStartPoint.position, Base(topY, startAxis), alongZAxis);
                        DrawLines(parent, field.DimensionEndPoint.position, Base(topY, endAxis), alongZAxis);
                        break;

                    case DimensionFieldLinesRenderer.RenderingType.Bottom:
                        DrawDoubleArrow(parent, startAxis, endAxis, bottomY, planeCoord, alongZAxis);
                        DrawLines(parent, field.DimensionStartPoint.position, Base(bottomY, startAxis), alongZAxis);
                        DrawLines(parent, field.DimensionEndPoint.position, Base(bottomY, endAxis), alongZAxis);
                        break;

                    case DimensionFieldLinesRenderer.RenderingType.Center:
                        // Center always uses the outside arrows from the endpoints to the border
                        // ends, regardless of where the endpoints lie.
                        DrawArrow(parent, startAxis, leftExt, centerY, planeCoord, alongZAxis);
                        DrawLines(parent, field.DimensionStartPoint.position, Base(centerY, leftExt), alongZAxis);
                        DrawArrow(parent, endAxis, rightExt, centerY, planeCoord, alongZAxis);
                        DrawLines(parent, field.DimensionEndPoint.position, Base(centerY, rightExt), alongZAxis);
                        break;
                }
            }

            private void DrawDoubleArrow(Transform parent, float left, float right, float y,
                float planeCoord, bool alongZ, bool isOnBottom = true)
            {
                var width = Mathf.Abs(left - right);
                // Spans shorter than 0.001 world units draw nothing, including no tick.
                if (width < 1e-3f)
                {
                    return;
                }

                // Two arrows run from each end to the midpoint; for example, left 1.108 and right
                // 1.392 give width 0.284 and both meet at 1.25.
                DrawArrow(parent, left, left + width * 0.5f, y, planeCoord, alongZ);
                DrawArrow(parent, right, right - width * 0.5f, y, planeCoord, alongZ);
                var from = alongZ
                    ? new Vector3(planeCoord, y, left + width * 0.5f)
                    : new Vector3(left + width * 0.5f, y, planeCoord);
                var to = from + Vector3.up * 0.013f * (isOnBottom ? 1 : -1);


                // Draws the 0.013-unit tick from the midpoint with scale 1.5; for X-running
                // fields, rotated resets its orientation to identity.
                DrawLine(parent, from, to, true, 1.5f, !alongZ);
            }

            private void DrawArrow(Transform parent, float head, float tail, float y,
                float planeCoord, bool alongZ)
            {
                var length = Mathf.Abs(head - tail);
                if (length < 1e-3f)
                {
                    return;
                }

                // Decides which way the sprite is mirrored: head below tail means the arrow points
                // toward lower coordinates.
                var isLeft = head < tail;

                Vector3 pos = alongZ
                    ? new Vector3(planeCoord, y, (head + tail) * 0.5f)
                    : new Vector3((head + tail) * 0.5f, y, planeCoord);

                var sr = GetArrowFromPool(parent, pos);
                // A 90 degree yaw turns the sprite's local X onto the Z axis for Z-running fields.
                sr.transform.rotation = alongZ
                    ? Quaternion.Euler(0f, 90f, 0f)
                    : Quaternion.identity;

                // The Z case uses the opposite sign because of that yaw, and a parent mirrored on
                // X flips the sign once more.
                var scaleSign = alongZ ? (isLeft ? -1 : 1) : (isLeft ? 1 : -1);
                if (parent.localScale.x < 0f)
                {
                    scaleSign *= -1;
                }

                sr.transform.localScale = new Vector3(_arrowScale * scaleSign, _arrowScale, _arrowScale);
                // The transform already scales by _arrowScale, so the sliced size is divided by
                // it; a length of 0.142 with scale 0.42 gives size 0.338, rendered as 0.142.
                sr.size = new Vector2(length / _arrowScale, _arrowHeight);
                sr.sortingLayerName = _sortingLayerName;

                _activeRenderers.Add(sr);
            }

            private void DrawLines(Transform parent, Vector3 anchor, Vector3 arrowBase, bool alongZ)
            {
                // Joins an endpoint to the arrow with an L of one vertical and one horizontal
                // segment, ending at the arrow height in the arrow plane, at the endpoint's
                // coordinate along the run.
                var corner = new Vector3(anchor.x, arrowBase.y, anchor.z);
                var arrowBaseOnPlane = alongZ
                    ? new Vector3(arrowBase.x, arrowBase.y, anchor.z)
                    : new Vector3(anchor.x, arrowBase.y, arrowBase.z);

                var yDiff = Mathf.Abs(anchor.y - arrowBase.y);
                var xDiff = alongZ
                    ? Mathf.Abs(anchor.x - arrowBase.x)
                    : Mathf.Abs(anchor.z - arrowBase.z);

                // Compares the drop in height with the sideways distance to the arrow plane; for
                // example, drop 0.05 and distance 0.1 goes down first, then across.
                if (yDiff <= xDiff)
                {
                    DrawLine(parent, anchor, corner, true);
                    DrawLine(parent, corner, arrowBaseOnPlane);
                }
                else
                {
                    // In the other order, the line first crosses to the plane at the endpoint's
                    // height, then drops vertically to the arrow height.
                    var start = alongZ
                        ? new Vector3(arrowBase.x, anchor.y, anchor.z)
                        : new Vector3(anchor.x, anchor.y, arrowBase.z);
                    DrawLine(parent, anchor, start);
                    DrawLine(parent, start, arrowBaseOnPlane, true);
                }
            }

            private void DrawLine(Transform parent, Vector3 a, Vector3 b,
                bool isVertical = false, float? lineScale = null, bool rotated = false)
            {
                // Segments shorter than about 0.003 world units (squared length under 1e-5) are
                // skipped.
                if ((b - a).sqrMagnitude < 1e-5f)
                {
                    return;
                }

                var key = new LineKey(a, b, _mergeTolerance);
                // A segment already drawn in either direction is reused and reactivated instead of
                // being drawn again.
                if (_linesCache.TryGetValue(key, out var cached))
                {
                    if (!cached.gameObject.activeSelf)
                    {
                        cached.gameObject.SetActive(true);
                    }

                    return;
                }

                var dir = b - a;
                var len = dir.magnitude;
                var mid = (a + b) * 0.5f;
                // An explicit lineScale overrides the vertical and horizontal defaults.
                var scaleY = lineScale ?? (isVertical ? _lineScaleVertical : _lineScaleHorizontal);

                var sr = GetLineFromPool(parent, mid);
                // The tiled height is divided by scaleY because the transform scales Y by the same
                // factor; length 0.05 with scale 0.5 gives height 0.1.
                sr.size = new Vector2(_lineWidth, len / scaleY);

                // Turns the sprite's up axis onto the segment; vertical segments get an extra 90
                // degree yaw.
                var rot = Quaternion.FromToRotation(Vector3.up, dir.normalized);
                if (isVertical)
                {
                    rot *= Quaternion.Euler(0f, 90f, 0f);
                }

                sr.transform.rotation = rot;
                if (rotated)
                {
                    // Discards the rotation just computed, leaving world identity.
                    sr.transform.eulerAngles = new Vector3(0, 0, 0);
                }

                sr.transform.localScale = new Vector3(1f, scaleY, 1f);
                sr.sortingLayerName = _sortingLayerName;

                _linesCache[key] = sr;
                _activeRenderers.Add(sr);
            }

            private SpriteRenderer GetArrowFromPool(Transform parent, Vector3 pos)
            {
                if (_arrowPool.Count > 0)
                {
                    // Reuses the last pooled arrow; a reused one keeps the parent it was created
                    // under, since parent applies only to new objects.
                    var sr = _arrowPool[^1];
                    _arrowPool.RemoveAt(_arrowPool.Count - 1);
                    sr.transform.position = pos;
                    sr.gameObject.SetActive(true);
                    return sr;
                }

                // The "Arrow" name is what DeactivateAll uses to send this renderer back to the
                // arrow pool.
                var go = new GameObject("Arrow");
                go.transform.SetParent(parent, false);
                go.transform.position = pos;
                var created = go.AddComponent<SpriteRenderer>();
                created.sprite = _arrowSprite;
                // Sliced mode lets DrawArrow stretch the arrow through size without distorting its
                // head.
                created.drawMode = SpriteDrawMode.Sliced;
                created.sortingLayerName = _sortingLayerName;
                return created;
            }

            private SpriteRenderer GetLineFromPool(Transform parent, Vector3 pos)
            {
                if (_linePool.Count > 0)
                {
                    // Reuses the last pooled line; like arrows, it keeps its original parent.
                    var sr = _linePool[^1];
                    _linePool.RemoveAt(_linePool.Count - 1);
                    sr.transform.position = pos;
                    sr.gameObject.SetActive(true);
                    return sr;
                }

                var go = new GameObject("Line");
                go.transform.SetParent(parent, false);
                go.transform.position = pos;
                var created = go.AddComponent<SpriteRenderer>();
                created.sprite = _dottedSprite;
                // Tiled mode repeats the dotted sprite along the set height instead of stretching
                // it.
                created.drawMode = SpriteDrawMode.Tiled;
                created.sortingLayerName = _sortingLayerName;
                return created;
            }

            private void DeactivateAll()
            {
                foreach (var sr in _activeRenderers)
                {
                    // Renderers destroyed elsewhere are dropped rather than pooled.
                    if (!sr)
                    {
                        continue;
                    }

                    sr.gameObject.SetActive(false);
                    (sr.gameObject.name == "Arrow" ? _arrowPool : _linePool).Add(sr);
                }

                _activeRenderers.Clear();
            }

            /// <summary>
            /// Inclusive range test widened by margin on both sides.
            /// </summary>
            private static bool IsBetween(float v, float min, float max, float margin) =>
                v >= min - margin && v <= max + margin;

            /// <summary>
            /// Segment identity that ignores direction and tiny differences, used to merge
            /// duplicate lines.
            /// </summary>
            private readonly struct LineKey : IEquatable<LineKey>
            {
                private readonly Vector3 _a;
                private readonly Vector3 _b;

                public LineKey(Vector3 a, Vector3 b, float tol)
                {
                    // Orders the endpoints before storing them so that a to b and b to a give the
                    // same key.
                    if (Compare(a, b) <= 0)
                    {
                        _a = Quant(a, tol);
                        _b = Quant(b, tol);
                    }
                    else
                    {
                        _a = Quant(b, tol);
                        _b = Quant(a, tol);
                    }
                }

                /// <summary>
                /// Lexicographic order by x, then y, then z on the unquantized values.
                /// </summary>
                private static int Compare(Vector3 a, Vector3 b)
                {
                    if (a.x != b.x)
                    {
                        return a.x < b.x ? -1 : 1;
                    }

                    if (a.y != b.y)
                    {
                        return a.y < b.y ? -1 : 1;
                    }

                    return a.z == b.z ? 0 : (a.z < b.z ? -1 : 1);
                }

                /// <summary>
                /// Rounds each component to a multiple of the tolerance; with 0.0001, 0.12344
                /// becomes 0.1234.
                /// </summary>
                private static Vector3 Quant(Vector3 v, float s) => new Vector3(
                    Mathf.Round(v.x / s) * s,
                    Mathf.Round(v.y / s) * s,
                    Mathf.Round(v.z / s) * s);

                public bool Equals(LineKey other) => _a == other._a && _b == other._b;
            }
        }
    }
}
