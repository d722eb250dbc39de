/*
 * Places a fixed number of clickable button fields, each with a dot at its anchor, over a
 * connector layer that draws a dashed, corner-rounded line from each anchor. SetField and
 * SetFields push text, positions and line routes; positions are written to styles only when they
 * change, and a path rebuilds and repaints only when its points change. ShowAnimated grows every
 * line from zero to full length over 0.45 s of unscaled time, then enables and shows the fields
 * one after another, 30 ms apart. ShowImmediate and HideImmediate cancel that and jump straight to
 * the end state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    public sealed class FieldsWithLines : VisualElement
    {
        /// <summary>
        /// Describes one field: its text, its top-left position, the anchor where its line starts,
        /// and the line's route. The first constructor gives an L-shaped route through LineCorner
        /// to LineEnd. The second takes any list of points and leaves corner and end at zero.
        /// SetField picks the route by whether LinePoints is null.
        /// </summary>
        public readonly struct FieldData
        {
            public readonly string Value;
            public readonly Vector2 FieldPosition;
            public readonly Vector2 AnchorPosition;
            public readonly Vector2 LineCorner;
            public readonly Vector2 LineEnd;
            public readonly IReadOnlyList<Vector2> LinePoints;

            public FieldData(string value, Vector2 fieldPosition, Vector2 anchorPosition,
                Vector2 lineCorner, Vector2 lineEnd)
            {
                Value = value;
                FieldPosition = fieldPosition;
                AnchorPosition = anchorPosition;
                LineCorner = lineCorner;
                LineEnd = lineEnd;
                LinePoints = null;
            }

            public FieldData(string value, Vector2 fieldPosition, Vector2 anchorPosition,
                IReadOnlyList<Vector2> linePoints)
            {
                Value = value;
                FieldPosition = fieldPosition;
                AnchorPosition = anchorPosition;
                LineCorner = default;
                LineEnd = default;
                LinePoints = linePoints;
            }
        }

        private const string FieldVisibleClass = "fields-with-lines__field--visible";
        private const float LineAnimationDuration = 0.45f;
        private const int FieldRevealDelay = 30;

        private readonly ConnectorLayer _connectorLayer;
        private readonly Button[] _fields;
        private readonly VisualElement[] _dots;
        private readonly Vector2[] _fieldPositions;
        private readonly Vector2[] _anchorPositions;
        /// <summary>
        /// Marks indexes set at least once, so the first SetField always writes positions even when
        /// they equal the zero defaults in the position arrays.
        /// </summary>
        private readonly bool[] _hasFieldData;

        /// <summary>
        /// Non-null only while the line growth is running.
        /// </summary>
        private IVisualElementScheduledItem _lineAnimation;
        private float _animationStartedAt;

        public event Action<int> FieldClicked;

        public int FieldCount => _fields.Length;

        public FieldsWithLines(int fieldCount)
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("fields-with-lines");
            styleSheets.Add(Resources.Load<StyleSheet>("FieldsWithLines"));

            // Added first so it sits beneath the fields and dots, which later children draw over.
            _connectorLayer = new ConnectorLayer(fieldCount);
            Add(_connectorLayer);

            _fields = new Button[fieldCount];
            _dots = new VisualElement[fieldCount];
            _fieldPositions = new Vector2[fieldCount];
            _anchorPositions = new Vector2[fieldCount];
            _hasFieldData = new bool[fieldCount];
            for (var i = 0; i < fieldCount; i += 1) CreateField(i);

            // Pauses the line and reveal schedules so none of them run after the element leaves
            // its panel; a show still running is finished at once, so the fields are not left
            // hidden and disabled when the element is attached again.
            RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                if (_lineAnimation != null || _fieldRevealItems.Count > 0) ShowImmediate();
                else StopAnimation();
            });
        }

        /// <summary>
        /// Reads one entry per field by index, so the list needs at least FieldCount entries; any
        /// extra ones are ignored.
        /// </summary>
        public void SetFields(IReadOnlyList<FieldData> fields)
        {
            for (var i = 0; i < _fields.Length; i += 1) SetField(i, fields[i]);
        }

        public void SetField(int index, FieldData data)
        {
            var field = _fields[index];
            if (field.text != data.Value) field.text = data.Value;
            // Comparing with the cached position skips the style writes, and the layout work they
            // trigger, when a field is set again with the same position.
            if (!_hasFieldData[index] || !_fieldPositions[index].Equals(data.FieldPosition))
            {
                field.style.left = data.FieldPosition.x;
                field.style.top = data.FieldPosition.y;
                _fieldPositions[index] = data.FieldPosition;
            }

            var dot = _dots[index];
            if (!_hasFieldData[index] || !_anchorPositions[index].Equals(data.AnchorPosition))
            {
                dot.style.left = data.AnchorPosition.x;
                dot.style.top = data.AnchorPosition.y;
                _anchorPositions[index] = data.AnchorPosition;
            }

            _hasFieldData[index] = true;
            // A null LinePoints selects the corner-and-end route. The connector itself decides
            // whether the route changed and needs a repaint.
            if (data.LinePoints is null)
                _connectorLayer.SetConnection(index, data.AnchorPosition, data.LineCorner, data.LineEnd);
            else
                _connectorLayer.SetConnection(index, data.AnchorPosition, data.LinePoints);
        }

        /// <summary>
        /// Changes only the text; the position and line stay as they are.
        /// </summary>
        public void SetValue(int index, string value)
        {
            if (_fields[index].text != value) _fields[index].text = value;
        }

        public void ShowAnimated()
        {
            // Cancels any running growth and pending reveals first, so two shows never overlap.
            StopAnimation();
            // Fields stay hidden and disabled while the lines grow, until RevealFields runs.
            SetFieldsVisible(false);
            _connectorLayer.Progress = 0f;
            // Unscaled time keeps the animation at the same speed when Time.timeScale is changed
            // or set to zero.
            _animationStartedAt = Time.unscaledTime;
            // The 16 ms interval is only a polling rate; progress comes from elapsed time, not
            // from the number of ticks.
            _lineAnimation = schedule.Execute(UpdateLineAnimation).Every(16);
        }

        public void ShowImmediate()
        {
            StopAnimation();
            _connectorLayer.Progress = 1f;
            SetFieldsVisible(true);
        }

        public void HideImmediate()
        {
            StopAnimation();
            _connectorLayer.Progress = 0f;
            SetFieldsVisible(false);
        }

        private void CreateField(int index)
        {
            var field = new Button
            {
                name = $"field-{index}"
            };
            field.AddToClassList("fields-with-lines__field");
            // Each lambda captures its own index, so subscribers receive the position of the
            // clicked field.
            field.clicked += () => FieldClicked?.Invoke(index);
            _fields[index] = field;
            Add(field);

            // Dots ignore picking, so a dot lying over a field does not take its clicks.
            var dot = new VisualElement
            {
                name = $"anchor-{index}",
                pickingMode = PickingMode.Ignore
            };
            dot.AddToClassList("fields-with-lines__dot");
            _dots[index] = dot;
            Add(dot);
        }

        private void UpdateLineAnimation()
        {
            // Example: 0.225 s after the start gives 0.225 / 0.45 = 0.5, so every line is drawn to
            // half its length.
            var progress = Mathf.Clamp01((Time.unscaledTime - _animationStartedAt) / LineAnimationDuration);
            _connectorLayer.Progress = progress;
            if (progress < 1f) return;

            // At full progress the repeating item is paused and dropped before the fields are
            // revealed, so the reveal happens once per show.
            _lineAnimation.Pause();
            _lineAnimation = null;
            RevealFields();
        }

        /// <summary>
        /// Holds the scheduled reveal items so StopAnimation can pause them. The list is emptied
        /// only there.
        /// </summary>
        private readonly List<IVisualElementScheduledItem> _fieldRevealItems = new List<IVisualElementScheduledItem>();
        private void RevealFields()
        {
            for (var i = 0; i < _fields.Length; i += 1)
            {
                // Copied into a local so each scheduled action enables its own field.
                var field = _fields[i];
                // Field i appears i × 30 ms after the lines finish: the first at once, the fourth
                // after 90 ms.
                var item = schedule.Execute(() =>
                    {
                        field.SetEnabled(true);
                        field.AddToClassList(FieldVisibleClass);
                    })
                    .StartingIn(i * FieldRevealDelay);
                _fieldRevealItems.Add(item);
            }
        }

        private void SetFieldsVisible(bool visible)
        {
            foreach (var field in _fields)
            {
                // Disabling hidden fields keeps them from being clicked while invisible, and the
                // visible class is toggled together with it.
                field.SetEnabled(visible);
                field.EnableInClassList(FieldVisibleClass, visible);
            }
        }

        /// <summary>
        /// Scheduled items are cancelled by pausing them and are then forgotten.
        /// </summary>
        private void StopAnimation()
        {
            _lineAnimation?.Pause();
            _lineAnimation = null;

            foreach (var item in _fieldRevealItems) item.Pause();
            _fieldRevealItems.Clear();
        }

        /// <summary>
        /// Draws every connector path in one generateVisualContent callback. Progress is the shared
        /// fraction of each path's own length that is drawn.
        /// </summary>
        private sealed class ConnectorLayer : VisualElement
        {
            private const float DashLength = 4f;
            private const float DashGap = 4f;
            private const float CornerRadius = 6f;
            private readonly RoundedDashedPath[] _connections;
            private float _progress;
            /// <summary>
            /// Reused for each corner-and-end connection so that form allocates no array per call.
            /// SetPoints copies the points into its own list before returning.
            /// </summary>
            private readonly Vector2[] _twoPointBuffer = new Vector2[2];

            public float Progress
            {
                get => _progress;
                set
                {
                    value = Mathf.Clamp01(value);
                    // Clamping comes first, so 1.2 and 1 count as equal and trigger no repaint.
                    if (Mathf.Approximately(_progress, value)) return;

                    _progress = value;
                    MarkDirtyRepaint();
                }
            }

            public ConnectorLayer(int fieldCount)
            {
                pickingMode = PickingMode.Ignore;
                AddToClassList("fields-with-lines__connectors");

                _connections = new RoundedDashedPath[fieldCount];
                for (var i = 0; i < _connections.Length; i += 1) _connections[i] = new RoundedDashedPath();

                // Each MarkDirtyRepaint call makes this run again on the next repaint.
                generateVisualContent += DrawConnections;
            }

            public void SetConnection(int index, Vector2 start, Vector2 corner, Vector2 end)
            {
                _twoPointBuffer[0] = corner;
                _twoPointBuffer[1] = end;
                // Repaints only when the path actually changed.
                if (_connections[index].SetPoints(start, _twoPointBuffer, CornerRadius)) MarkDirtyRepaint();
            }

            public void SetConnection(int index, Vector2 start, IReadOnlyList<Vector2> linePoints)
            {
                if (_connections[index].SetPoints(start, linePoints, CornerRadius)) MarkDirtyRepaint();
            }

            private void DrawConnections(MeshGenerationContext context)
            {
                var painter = context.painter2D;
                // Lines are white at 70% opacity and 1.5 units wide, fixed here rather than taken
                // from styles.
                painter.strokeColor = new Color(1f, 1f, 1f, 0.7f);
                painter.lineWidth = 1.5f;

                var clipRect = contentRect;
                for (var i = 0; i < _connections.Length; i += 1)
                {
                    var connection = _connections[i];
                    // Paths whose padded bounds lie outside the layer's content rect are not
                    // drawn.
                    if (!connection.Intersects(clipRect)) continue;

                    // Each path shows the same fraction of its own length, so long and short lines
                    // reach their ends together. At progress 0.5 a 120-unit path draws its first
                    // 60 units.
                    connection.Draw(painter, connection.Length * _progress, DashLength, DashGap);
                }
            }
        }
    }

    /// <summary>
    /// Turns a polyline of control points into a flattened path with rounded interior corners, plus
    /// cumulative lengths that map any distance along the path to a point. The dashed drawing
    /// depends on that mapping.
    /// </summary>
    internal sealed class RoundedDashedPath
    {
        private const float Epsilon = 0.001f;
        private const float BoundsPadding = 3f;
        private const int MaxCornerSteps = 12;
        /// <summary>
        /// The start followed by the given line points, kept to detect unchanged input.
        /// </summary>
        private readonly List<Vector2> _controlPoints = new List<Vector2>(8);
        /// <summary>
        /// The flattened points that are drawn. _cumulativeLengths holds one entry per point,
        /// starting at 0.
        /// </summary>
        private readonly List<Vector2> _pathPoints = new List<Vector2>(32);
        private readonly List<float> _cumulativeLengths = new List<float>(32);
        private float _cornerRadius = -1f;

        public float Length { get; private set; }
        public Rect Bounds { get; private set; }
        public Vector2 End => _pathPoints.Count == 0 ? default : _pathPoints[_pathPoints.Count - 1];

        /// <summary>
        /// Returns false and keeps the built path when the start, the radius and every point match
        /// the stored ones; otherwise it copies the points and rebuilds.
        /// </summary>
        public bool SetPoints(Vector2 start, IReadOnlyList<Vector2> linePoints, float cornerRadius)
        {
            var pointCount = linePoints.Count + 1;
            var isSame = _controlPoints.Count == pointCount
                         && _cornerRadius.Equals(cornerRadius)
                         && _controlPoints[0].Equals(start);
            if (isSame)
            {
                for (var i = 0; i < linePoints.Count; i += 1)
                {
                    if (_controlPoints[i + 1].Equals(linePoints[i])) continue;

                    isSame = false;
                    break;
                }
            }

            if (isSame) return false;

            _controlPoints.Clear();
            _controlPoints.Add(start);
            for (var i = 0; i < linePoints.Count; i += 1) _controlPoints.Add(linePoints[i]);
            _cornerRadius = cornerRadius;
            Rebuild();
            return true;
        }

        public bool Intersects(Rect rect)
        {
            // At least two distinct path points are needed. A single point, or points all within
            // 0.001 of each other, never intersects.
            return _pathPoints.Count > 1 && Bounds.Overlaps(rect);
        }

        public void Draw(Painter2D painter, float visibleLength, float dashLength, float dashGap)
        {
            // Lengths past the end are capped, so the full path is the most ever drawn.
            visibleLength = Mathf.Min(visibleLength, Length);
            if (_pathPoints.Count < 2 || visibleLength <= Epsilon) return;

            // A dash starts every dashLength + dashGap units, and the sum must be positive for the
            // loop to advance. With 4 and 4 over a visible length of 10, the dashes cover 0–4 and
            // 8–10, the last one cut short.
            var period = dashLength + dashGap;
            // Shared by reference across dashes, so the segment search only moves forward and one
            // draw walks the path once.
            var segmentIndex = 0;
            for (var dashStart = 0f; dashStart < visibleLength; dashStart += period)
            {
                var dashEnd = Mathf.Min(dashStart + dashLength, visibleLength);
                painter.BeginPath();
                painter.MoveTo(GetPointAtDistance(dashStart, ref segmentIndex));

                // Adds each path point inside the dash, so a dash crossing a corner bends with it
                // instead of cutting straight across.
                while (segmentIndex + 1 < _pathPoints.Count && _cumulativeLengths[segmentIndex + 1] < dashEnd)
                {
                    segmentIndex += 1;
                    painter.LineTo(_pathPoints[segmentIndex]);
                }

                painter.LineTo(GetPointAtDistance(dashEnd, ref segmentIndex));
                painter.Stroke();
            }
        }

        private void Rebuild()
        {
            _pathPoints.Clear();
            _cumulativeLengths.Clear();
            Length = 0f;

            // With no control points the path is empty, with zero length and zero bounds.
            if (_controlPoints.Count == 0)
            {
                Bounds = default;
                return;
            }

            AddPathPoint(_controlPoints[0]);
            // Only interior control points are corners. The first and last are added unchanged.
            for (var i = 1; i < _controlPoints.Count - 1; i += 1)
            {
                var previous = _controlPoints[i - 1];
                var corner = _controlPoints[i];
                var next = _controlPoints[i + 1];
                var inputDelta = corner - previous;
                var outputDelta = next - corner;
                var inputLength = inputDelta.magnitude;
                var outputLength = outputDelta.magnitude;
                // A zero-length segment has no direction, so the corner is kept sharp.
                if (inputLength <= Epsilon || outputLength <= Epsilon)
                {
                    AddPathPoint(corner);
                    continue;
                }

                var inputDirection = inputDelta / inputLength;
                var outputDirection = outputDelta / outputLength;
                var cross = inputDirection.x * outputDirection.y - inputDirection.y * outputDirection.x;
                // A cross product near zero means the segments run straight on or double back,
                // where no arc fits, so the corner stays sharp. It also stays sharp when the
                // radius is about zero.
                if (Mathf.Abs(cross) <= Epsilon || _cornerRadius <= Epsilon)
                {
                    AddPathPoint(corner);
                    continue;
                }

                // The cut-back is capped at half the shorter segment so neighbouring corners
                // cannot overlap. Example: radius 6 with segments of 10 and 40 gives min(6, 5) =
                // 5.
                var cornerDistance = Mathf.Min(_cornerRadius, Mathf.Min(inputLength, outputLength) * 0.5f);
                var entry = corner - inputDirection * cornerDistance;
                var exit = corner + outputDirection * cornerDistance;
                AddPathPoint(entry);

                // The turn angle is in radians. Clamping the dot product keeps Acos valid when
                // rounding pushes it just outside -1..1.
                var turnAngle = Mathf.Acos(Mathf.Clamp(Vector2.Dot(inputDirection, outputDirection), -1f, 1f));
                // The step count grows with arc size. A 90-degree turn cut back 6 units gives
                // ceil(6 × 1.571 × 0.5) = 5, kept within 2..12.
                var cornerSteps = Mathf.Clamp(
                    Mathf.CeilToInt(cornerDistance * turnAngle * 0.5f), 2, MaxCornerSteps);
                for (var step = 1; step <= cornerSteps; step += 1)
                {
                    var t = step / (float)cornerSteps;
                    var u = 1f - t;
                    // A quadratic Bézier with the sharp corner as its control point. The last step
                    // has t = 1, so the arc ends exactly on exit.
                    var point = u * u * entry + 2f * u * t * corner + t * t * exit;
                    AddPathPoint(point);
                }
            }

            // With a single control point, that point was already added above.
            if (_controlPoints.Count > 1) AddPathPoint(_controlPoints[_controlPoints.Count - 1]);

            // Entry i is the distance from the start to _pathPoints[i], measured over the
            // deduplicated points.
            _cumulativeLengths.Add(0f);
            var min = _pathPoints[0];
            var max = _pathPoints[0];
            for (var i = 1; i < _pathPoints.Count; i += 1)
            {
                Length += Vector2.Distance(_pathPoints[i - 1], _pathPoints[i]);
                _cumulativeLengths.Add(Length);
                min = Vector2.Min(min, _pathPoints[i]);
                max = Vector2.Max(max, _pathPoints[i]);
            }

            // The bounds are grown by 3 units on each side before Intersects uses them.
            Bounds = Rect.MinMaxRect(
                min.x - BoundsPadding,
                min.y - BoundsPadding,
                max.x + BoundsPadding,
                max.y + BoundsPadding);
        }

        /// <summary>
        /// Moves segmentIndex forward to the segment containing distance, then interpolates within
        /// it. Example: cumulative lengths 0, 10, 30 and distance 15 land on segment 1 at t = 0.25.
        /// Distances past the end return the last point.
        /// </summary>
        private Vector2 GetPointAtDistance(float distance, ref int segmentIndex)
        {
            while (segmentIndex + 1 < _pathPoints.Count && _cumulativeLengths[segmentIndex + 1] < distance)
            {
                segmentIndex += 1;
            }

            if (segmentIndex + 1 >= _pathPoints.Count) return _pathPoints[_pathPoints.Count - 1];

            var segmentStart = _cumulativeLengths[segmentIndex];
            var segmentLength = _cumulativeLengths[segmentIndex + 1] - segmentStart;
            // A near-zero-length segment returns its end point rather than dividing by its length.
            if (segmentLength <= Epsilon) return _pathPoints[segmentIndex + 1];

            var interpolation = (distance - segmentStart) / segmentLength;
            return Vector2.LerpUnclamped(_pathPoints[segmentIndex], _pathPoints[segmentIndex + 1], interpolation);
        }

        private void AddPathPoint(Vector2 point)
        {
            // A point within 0.001 of the previous one is dropped, so no near-zero-length segments
            // enter the length table.
            if (_pathPoints.Count > 0 && (_pathPoints[_pathPoints.Count - 1] - point).sqrMagnitude <=
                Epsilon * Epsilon)
            {
                return;
            }

            _pathPoints.Add(point);
        }
    }
}
