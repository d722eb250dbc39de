/*
 * Draws a live runout trace and a static final graph for shaft runout, with minimum, maximum and
 * latest-value labels around a custom-painted plot. The outer element owns the labels and the
 * empty style class, and passes each update on to the nested plot layer. The plot keeps its points
 * in normalized space and animates them with a scheduled 16 ms tick. In live mode each new sample
 * grows out of the head marker while older samples slide left, and once more than ten samples have
 * finished animating the oldest are dropped. A final graph replaces the live samples and, when
 * animation is allowed, morphs from a resampled copy of the line already on screen.
 */
namespace APP.BasicAlignment.Screens.ShaftRunout
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using UnityEngine;
    using UnityEngine.UIElements;

    public sealed class ShaftRunoutChart : VisualElement 
    {
        /// <summary>
        /// Width of the live window. With ten samples the oldest sits at normalized x 0; an
        /// eleventh pushes it to -0.1, where drawing clips it until it is trimmed.
        /// </summary>
        private const int MAX_VISIBLE_SAMPLES = 10;
        /// <summary>
        /// Longest animation per update. Live updates shorten it to the measured interval between
        /// samples.
        /// </summary>
        private const long ANIMATION_DURATION = 500; // In milliseconds
        
        private readonly Label _minimum;
        private readonly Label _maximum;
        private readonly Label _emptyHint;
        private readonly Label _latest;
        private readonly PlotLayer _plot;

        /// <summary>
        /// The unit label is static text beside the latest value. An animationDurationMs of zero or
        /// less makes every plot change instant.
        /// </summary>
        public ShaftRunoutChart(string emptyHint, string unit, long animationDurationMs = ANIMATION_DURATION)
        {
            styleSheets.Add(Resources.Load<StyleSheet>("ShaftRunoutChart"));
            AddToClassList(USSClasses.Root);

            VisualElement limits = new VisualElement { pickingMode = PickingMode.Ignore };
            limits.AddToClassList(USSClasses.Limits);
            _minimum = AddLimit(limits, "min", USSClasses.LimitMinimum);
            _maximum = AddLimit(limits, "max", USSClasses.LimitMaximum);
            Add(limits);

            _plot = new PlotLayer(animationDurationMs);
            Add(_plot);

            _emptyHint = new Label(emptyHint);
            _emptyHint.AddToClassList(USSClasses.EmptyHint);
            Add(_emptyHint);

            VisualElement current = new VisualElement { pickingMode = PickingMode.Ignore };
            current.AddToClassList(USSClasses.Current);

            _latest = new Label();
            _latest.AddToClassList(USSClasses.Latest);
            current.Add(_latest);

            Label currentUnit = new Label(unit);
            currentUnit.AddToClassList(USSClasses.Unit);
            current.Add(currentUnit);
            Add(current);

            // Starts in the empty state, with all three labels showing 0.000.
            Clear();
        }

        public void Clear()
        {
            // The Empty class is added here and removed by AddMeasurement and ShowFinal, so styles
            // can switch between the hint and the plot.
            EnableInClassList(USSClasses.Empty, true);
            _minimum.text = Format(0f);
            _maximum.text = Format(0f);
            _latest.text = Format(0f);
            _plot.Clear();
        }

        /// <summary>
        /// minimum and maximum drive both the labels and the vertical scale that every live sample
        /// is re-normalized against.
        /// </summary>
        public void AddMeasurement(float value, float minimum, float maximum)
        {
            EnableInClassList(USSClasses.Empty, false);
            _minimum.text = Format(minimum);
            _maximum.text = Format(maximum);
            _latest.text = Format(value);
            _plot.Add(value, minimum, maximum);
        }

        public void ShowFinal(Models.ShaftRunoutGraphData graphData, bool animate)
        {
            // A missing graph or one without points is treated as no data, so the plot layer never
            // receives a null or empty graph from here.
            if (graphData == null || graphData.Points.Count == 0)
            {
                Clear();
                return;
            }

            EnableInClassList(USSClasses.Empty, false);
            _minimum.text = Format(graphData.Minimum);
            _maximum.text = Format(graphData.Maximum);
            // Shows the value of the last final point, which matches the right end of the drawn
            // line.
            _latest.text = Format(graphData.Points[^1].Value);
            _plot.ShowFinal(graphData, animate);
        }

        /// <summary>
        /// Returns only the value label so callers can update the number; the caption text stays
        /// fixed.
        /// </summary>
        private static Label AddLimit(VisualElement parent, string caption, string positionClass)
        {
            VisualElement limit = new VisualElement { pickingMode = PickingMode.Ignore };
            limit.AddToClassList(USSClasses.Limit);
            limit.AddToClassList(positionClass);

            Label value = new Label();
            value.AddToClassList(USSClasses.LimitValue);
            limit.Add(value);

            Label title = new Label(caption);
            title.AddToClassList(USSClasses.LimitCaption);
            limit.Add(title);

            parent.Add(limit);
            return value;
        }

        /// <summary>
        /// Uses three decimals in invariant culture, so 0.5f becomes "0.500" whatever the device
        /// locale.
        /// </summary>
        private static string Format(float value) => value.ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>
        /// Paints the curve in normalized space: x runs from 0 at the left inset to 1 at the head
        /// marker, and y from 0 at the top to 1 at the bottom. Draw reads _displayPoints. During an
        /// animation each entry is lerped between the same index of _animationStartPoints and
        /// _animationTargetPoints, so these lists must stay index-aligned and are trimmed together.
        /// </summary>
        private sealed class PlotLayer : VisualElement
        {
            private const float LineWidth = 2f;
            private const float GradientStepLength = 6;
            private const float HeadRadius = 6f;
            private const float HeadStrokeWidth = 3f;
            /// <summary>
            /// The head sits at 90% of the usable width, between the insets on either side.
            /// </summary>
            private const float HeadHorizontalPosition = 0.9f;
            private const float MinimumAnimationDurationSeconds = 1f / 60f;
            /// <summary>
            /// The tail fades from this translucent blue at its oldest end to white at the head.
            /// </summary>
            private static readonly Color TailStartColor = new Color(83f / 255f, 85f / 255f, 238f / 255f, 0.1f);
            private static readonly Color TailEndColor = Color.white;
            private static readonly Color HeadStrokeColor = new Color(83f / 255f, 85f / 255f, 238f / 255f, 1f);
            /// <summary>
            /// Draw uses only the y of head positions. The x of 1 places the head at the end of the
            /// line in SampleDisplayLine.
            /// </summary>
            private static readonly Vector2 InitialHeadPosition = new Vector2(1f, 0.5f);
            private readonly float _maximumAnimationDurationSeconds;
            /// <summary>
            /// A capacity of eleven covers ten kept samples plus the one animating in before the
            /// trim.
            /// </summary>
            private readonly List<float> _samples = new List<float>(MAX_VISIBLE_SAMPLES + 1);
            private readonly List<Vector2> _displayPoints = new List<Vector2>(MAX_VISIBLE_SAMPLES + 1);
            private readonly List<Vector2> _animationStartPoints = new List<Vector2>(MAX_VISIBLE_SAMPLES + 1);
            private readonly List<Vector2> _animationTargetPoints = new List<Vector2>(MAX_VISIBLE_SAMPLES + 1);
            private readonly List<Vector2> _visiblePoints = new List<Vector2>(MAX_VISIBLE_SAMPLES + 1);
            private float _minimum;
            private float _maximum;
            private float _currentAnimationDurationSeconds;
            private float _animationStartTime;
            private IVisualElementScheduledItem _animationItem;
            /// <summary>
            /// A negative value means there is no previous live measurement, so the next sample
            /// uses the full animation duration.
            /// </summary>
            private float _lastMeasurementTime = -1f;
            private Vector2 _displayHeadPosition = InitialHeadPosition;
            private Vector2 _animationStartHeadPosition = InitialHeadPosition;
            private Vector2 _animationTargetHeadPosition = InitialHeadPosition;

            public PlotLayer(long animationDurationMs)
            {
                // Converts to seconds. Negative input is clamped to 0, which disables animation.
                _maximumAnimationDurationSeconds = Mathf.Max(0f, animationDurationMs / 1000f);
                pickingMode = PickingMode.Ignore;
                AddToClassList(USSClasses.Plot);
                generateVisualContent += Draw;
            }

            public void Clear()
            {
                _samples.Clear();
                _displayPoints.Clear();
                _animationStartPoints.Clear();
                _animationTargetPoints.Clear();
                _visiblePoints.Clear();
                _minimum = 0f;
                _maximum = 0f;
                _lastMeasurementTime = -1f;
                _displayHeadPosition = InitialHeadPosition;
                _animationStartHeadPosition = InitialHeadPosition;
                _animationTargetHeadPosition = InitialHeadPosition;
                StopAnimation();
                MarkDirtyRepaint();
            }

            /// <summary>
            /// Any running animation is frozen at its current frame first, so the new animation
            /// starts from what is on screen instead of jumping.
            /// </summary>
            public void Add(float value, float minimum, float maximum)
            {
                float now = Time.realtimeSinceStartup;
                CaptureCurrentAnimationState();
                StopAnimation();

                // After a final graph or Clear, the display points follow another layout and
                // cannot pair with samples, so the live line restarts.
                if (_samples.Count == 0)
                {
                    _displayPoints.Clear();
                }

                _samples.Add(value);
                _minimum = minimum;
                _maximum = maximum;
                // The new sample's point starts at the head position and animates out to its slot,
                // so it appears to grow from the marker.
                _displayPoints.Add(_displayHeadPosition);

                // Example: with samples 0.2 s apart and a 0.5 s maximum, each animation lasts 0.2
                // s and ends about when the next sample arrives.
                _currentAnimationDurationSeconds = GetAnimationDuration(now);
                _lastMeasurementTime = now;
                StartLiveAnimation(now);
            }

            /// <summary>
            /// graphData is dereferenced without a check. The outer ShowFinal only calls this with
            /// a non-null graph that has points.
            /// </summary>
            public void ShowFinal(Models.ShaftRunoutGraphData graphData, bool animate)
            {
                CaptureCurrentAnimationState();
                StopAnimation();
                _samples.Clear();
                _minimum = graphData.Minimum;
                _maximum = graphData.Maximum;
                _lastMeasurementTime = -1f;
                // Builds the targets from the minimum and maximum set just above, because
                // GetNormalizedY reads them.
                BuildFinalTargetPoints(graphData);

                if (_animationTargetPoints.Count == 0)
                {
                    Clear();
                    return;
                }

                _animationTargetHeadPosition = new Vector2(1f, _animationTargetPoints[^1].y);
                // Snaps straight to the final shape when animation is off, nothing is on screen to
                // morph from, or the duration is zero.
                if (!animate || _displayPoints.Count == 0 || _maximumAnimationDurationSeconds <= 0f)
                {
                    _displayPoints.Clear();
                    _displayPoints.AddRange(_animationTargetPoints);
                    _displayHeadPosition = _animationTargetHeadPosition;
                    MarkDirtyRepaint();
                    return;
                }

                // The current line may have any number of points, so it is resampled at as many
                // evenly spaced positions as the final graph has, which gives index-aligned start
                // and target lists. Example: three targets sample positions 0, 0.5 and 1, and the
                // last of these lands on the current head.
                _animationStartPoints.Clear();
                int count = _animationTargetPoints.Count;
                for (int i = 0; i < count; i++)
                {
                    float position = count == 1 ? 1f : i / (float)(count - 1);
                    _animationStartPoints.Add(SampleDisplayLine(position));
                }

                _animationStartHeadPosition = _displayHeadPosition;
                _displayPoints.Clear();
                _displayPoints.AddRange(_animationStartPoints);
                // Morphing to the final graph always uses the full maximum duration, not the live
                // interval.
                _currentAnimationDurationSeconds = _maximumAnimationDurationSeconds;
                StartPreparedAnimation(Time.realtimeSinceStartup);
            }

            /// <summary>
            /// Clamps the live duration between one 60 Hz frame and the maximum. It returns the
            /// maximum unchanged when animation is off or when there is no previous sample.
            /// </summary>
            private float GetAnimationDuration(float now)
            {
                if (_maximumAnimationDurationSeconds <= 0f || _lastMeasurementTime < 0f)
                {
                    return _maximumAnimationDurationSeconds;
                }

                float measurementInterval = now - _lastMeasurementTime;
                return Mathf.Min(_maximumAnimationDurationSeconds, Mathf.Max(MinimumAnimationDurationSeconds, measurementInterval));
            }

            private void StartLiveAnimation(float startedAt)
            {
                _animationStartPoints.Clear();
                _animationStartPoints.AddRange(_displayPoints);
                _animationStartHeadPosition = _displayHeadPosition;
                BuildLiveTargetPoints();
                StartPreparedAnimation(startedAt);
            }

            /// <summary>
            /// A zero duration finishes at once, trim included, so no tick is scheduled and
            /// _animationItem stays null.
            /// </summary>
            private void StartPreparedAnimation(float startedAt)
            {
                _animationStartTime = startedAt;
                if (_currentAnimationDurationSeconds <= 0f)
                {
                    ApplyAnimationProgress(1f);
                    TrimOverflowSamples();
                    MarkDirtyRepaint();
                    return;
                }

                // Ticks every 16 ms until UpdateAnimation reaches full progress and stops itself.
                _animationItem = schedule.Execute(UpdateAnimation).Every(16);
            }

            /// <summary>
            /// Slots are assigned from the newest sample backwards, one tenth of the width apart.
            /// The newest lands at x 0.9; with ten samples the oldest is at 0, and an eleventh sits
            /// at -0.1. The head target takes the newest sample's y.
            /// </summary>
            private void BuildLiveTargetPoints()
            {
                _animationTargetPoints.Clear();
                for (int i = 0; i < _samples.Count; i++)
                {
                    int samplesFromEnd = _samples.Count - i;
                    float x = 1f - samplesFromEnd / (float)MAX_VISIBLE_SAMPLES;
                    _animationTargetPoints.Add(new Vector2(x, GetNormalizedY(_samples[i])));
                }

                _animationTargetHeadPosition = new Vector2(1f, _animationTargetPoints[^1].y);
            }

            /// <summary>
            /// The first and last points are pinned to x 0 and 1. Middle points are spaced by their
            /// index in the source series, not by their position in the reduced list. Example:
            /// SourcePointsCount 101 and SampleIndex 25 give x 0.25.
            /// </summary>
            private void BuildFinalTargetPoints(Models.ShaftRunoutGraphData graphData)
            {
                _animationTargetPoints.Clear();
                // The floor of 1 keeps the divisor non-zero when the source has one point or none.
                int sourceLastSampleIndex = Mathf.Max(1, graphData.SourcePointsCount - 1);
                for (int i = 0; i < graphData.Points.Count; i++)
                {
                    Models.ShaftRunoutGraphPoint point = graphData.Points[i];
                    float x = graphData.Points.Count <= 1
                        ? 1f
                        : i == 0
                            ? 0f
                            : i == graphData.Points.Count - 1
                                ? 1f
                                : Mathf.Clamp01(point.SampleIndex / (float)sourceLastSampleIndex);
                    _animationTargetPoints.Add(new Vector2(x, GetNormalizedY(point.Value)));
                }
            }

            /// <summary>
            /// Maps a value to 0 at the top and 1 at the bottom, with 12% of the range as headroom
            /// above and below. Example: minimum 0 and maximum 1 give a scale from -0.12 to 1.12,
            /// so 1 maps to about 0.097 and 0 to about 0.903. Values outside the scale are clamped
            /// to the edges.
            /// </summary>
            private float GetNormalizedY(float value)
            {
                float range = _maximum - _minimum;
                // A flat or inverted range is widened to 0.001 so the division stays finite.
                if (range < 0.001f)
                {
                    range = 0.001f;
                }

                float padding = range * 0.12f;
                float minimum = _minimum - padding;
                float total = range + padding * 2f;
                float normalized = Mathf.Clamp01((value - minimum) / total);
                return 1f - normalized;
            }

            /// <summary>
            /// Walks the current line as count equal parts, each running from one point to the
            /// next; the last part runs from the final point to the head. Example: four points and
            /// position 0.5 give scaled 2 and index 2, so the result is point 2. Position 1 yields
            /// the head itself.
            /// </summary>
            private Vector2 SampleDisplayLine(float position)
            {
                if (_displayPoints.Count == 0)
                {
                    return _displayHeadPosition;
                }

                int count = _displayPoints.Count;
                float scaled = Mathf.Clamp01(position) * count;
                int index = Mathf.Min(Mathf.FloorToInt(scaled), count - 1);
                float localPosition = scaled - index;
                Vector2 start = _displayPoints[index];
                Vector2 end = index + 1 < _displayPoints.Count ? _displayPoints[index + 1] : _displayHeadPosition;
                return Vector2.Lerp(start, end, localPosition);
            }

            /// <summary>
            /// Applies the progress reached so far to the display lists. It trims only when that
            /// progress is complete, because the oldest point is still sliding out of view until
            /// then.
            /// </summary>
            private void CaptureCurrentAnimationState()
            {
                if (_animationItem == null)
                {
                    return;
                }

                float progress = GetAnimationProgress();
                ApplyAnimationProgress(progress);
                if (progress >= 1f)
                {
                    TrimOverflowSamples();
                }
            }

            /// <summary>
            /// Scheduled tick: repaints each frame, and at full progress trims excess samples and
            /// stops.
            /// </summary>
            private void UpdateAnimation()
            {
                float progress = GetAnimationProgress();
                ApplyAnimationProgress(progress);
                MarkDirtyRepaint();

                if (progress >= 1f)
                {
                    TrimOverflowSamples();
                    StopAnimation();
                }
            }

            /// <summary>
            /// Divides elapsed time by the duration, clamps to 0..1 and eases with SmoothStep. It
            /// is only reached while an animation is scheduled, and that requires a positive
            /// duration.
            /// </summary>
            private float GetAnimationProgress()
            {
                float progress = Mathf.Clamp01((Time.realtimeSinceStartup - _animationStartTime) / _currentAnimationDurationSeconds);
                return Mathf.SmoothStep(0f, 1f, progress);
            }

            /// <summary>
            /// _animationStartPoints and _animationTargetPoints must each hold at least as many
            /// entries as _displayPoints.
            /// </summary>
            private void ApplyAnimationProgress(float progress)
            {
                for (int i = 0; i < _displayPoints.Count; i++)
                {
                    _displayPoints[i] = Vector2.Lerp(_animationStartPoints[i], _animationTargetPoints[i], progress);
                }

                _displayHeadPosition = Vector2.Lerp(_animationStartHeadPosition, _animationTargetHeadPosition, progress);
            }

            /// <summary>
            /// Removes the same count from the front of all four index-aligned lists so they stay
            /// paired.
            /// </summary>
            private void TrimOverflowSamples()
            {
                int overflow = _samples.Count - MAX_VISIBLE_SAMPLES;
                if (overflow <= 0)
                {
                    return;
                }

                _samples.RemoveRange(0, overflow);
                _displayPoints.RemoveRange(0, overflow);
                _animationStartPoints.RemoveRange(0, overflow);
                _animationTargetPoints.RemoveRange(0, overflow);
            }

            private void StopAnimation()
            {
                _animationItem?.Pause();
                _animationItem = null;
            }

            /// <summary>
            /// Skips drawing when there are no points or when the element is smaller than the head
            /// marker. A radius of 6 and a stroke of 3 give a 15 px minimum on each side.
            /// </summary>
            private void Draw(MeshGenerationContext context)
            {
                if (_displayPoints.Count == 0)
                {
                    return;
                }

                float width = contentRect.width;
                float height = contentRect.height;
                float minimumVisualHeight = HeadRadius * 2f + HeadStrokeWidth;
                if (width < minimumVisualHeight || height < minimumVisualHeight)
                {
                    return;
                }

                // Half the line width keeps strokes at the top and left edges inside the element.
                // The head uses its own larger inset so the whole circle fits.
                float topLeftInset = LineWidth * 0.5f;
                float headInset = HeadRadius + HeadStrokeWidth * 0.5f;
                Vector2 head = new Vector2(
                    Mathf.Lerp(headInset, width - headInset, HeadHorizontalPosition),
                    Mathf.Lerp(headInset, height - headInset, _displayHeadPosition.y));
                // The head position is computed first so the tail's last vertex meets the marker.
                BuildVisiblePoints(topLeftInset, height - topLeftInset, head);

                Painter2D painter = context.painter2D;
                painter.lineWidth = LineWidth;
                painter.lineCap = LineCap.Butt;
                // The tail is stroked before the head so the marker covers the end of the line.
                DrawTail(painter);

                painter.fillColor = Color.white;
                painter.strokeColor = HeadStrokeColor;
                painter.lineWidth = HeadStrokeWidth;
                painter.BeginPath();
                // Fill and stroke use separate paths of the same circle, which gives a white disc
                // with a 3 px blue ring.
                painter.Arc(head, HeadRadius, Angle.Degrees(0f), Angle.Degrees(360f));
                painter.Fill();
                painter.BeginPath();
                painter.Arc(head, HeadRadius, Angle.Degrees(0f), Angle.Degrees(360f));
                painter.Stroke();
            }

            /// <summary>
            /// Converts normalized points to pixels, ending with the head, and clips at the left
            /// inset. Points left of the inset are dropped, and where a segment crosses it the
            /// crossing point is inserted so the line starts exactly at the edge.
            /// </summary>
            private void BuildVisiblePoints(float topLeftInset, float bottom, Vector2 head)
            {
                // x uses LerpUnclamped so a negative normalized x lands left of the inset and can
                // be clipped; y is clamped.
                Vector2 GetPoint(int index)
                {
                    Vector2 normalized = _displayPoints[index];
                    return new Vector2(
                        Mathf.LerpUnclamped(topLeftInset, head.x, normalized.x),
                        Mathf.Lerp(topLeftInset, bottom, normalized.y));
                }

                _visiblePoints.Clear();
                Vector2 previous = GetPoint(0);
                if (previous.x >= topLeftInset)
                {
                    AddVisiblePoint(previous);
                }

                // The loop runs one step past the last index to append the head as the final
                // vertex.
                for (int i = 1; i <= _displayPoints.Count; i++)
                {
                    Vector2 current = i < _displayPoints.Count ? GetPoint(i) : head;
                    if (previous.x < topLeftInset && current.x >= topLeftInset)
                    {
                        float ratio = Mathf.InverseLerp(previous.x, current.x, topLeftInset);
                        AddVisiblePoint(Vector2.Lerp(previous, current, ratio));
                    }

                    if (current.x >= topLeftInset)
                    {
                        AddVisiblePoint(current);
                    }

                    previous = current;
                }
            }

            /// <summary>
            /// Skips a point equal to the previous one, so zero-length segments rarely reach
            /// DrawTail.
            /// </summary>
            private void AddVisiblePoint(Vector2 point)
            {
                if (_visiblePoints.Count == 0 || Vector2.SqrMagnitude(_visiblePoints[^1] - point) > Mathf.Epsilon)
                {
                    _visiblePoints.Add(point);
                }
            }

            /// <summary>
            /// Needs at least two vertices. The gradient runs along the total length from the
            /// oldest end to the head, so each segment's color comes from the distance already
            /// walked.
            /// </summary>
            private void DrawTail(Painter2D painter)
            {
                if (_visiblePoints.Count < 2)
                {
                    return;
                }

                float totalLength = 0f;
                Vector2 previous = _visiblePoints[0];
                for (int i = 1; i < _visiblePoints.Count; i++)
                {
                    Vector2 current = _visiblePoints[i];
                    totalLength += Vector2.Distance(previous, current);
                    previous = current;
                }

                if (totalLength <= Mathf.Epsilon)
                {
                    return;
                }

                float traversedLength = 0f;
                previous = _visiblePoints[0];
                for (int i = 1; i < _visiblePoints.Count; i++)
                {
                    Vector2 current = _visiblePoints[i];
                    float segmentLength = Vector2.Distance(previous, current);
                    if (segmentLength > Mathf.Epsilon)
                    {
                        DrawGradientSegment(painter, previous, current, traversedLength, totalLength);
                    }

                    traversedLength += segmentLength;
                    previous = current;
                }
            }

            /// <summary>
            /// Splits one segment into pieces of up to 6 px, measured from its start, and strokes
            /// each piece in its own color to approximate a smooth gradient. Example: a 15 px
            /// segment is drawn as 0–6, 6–12 and 12–15.
            /// </summary>
            private static void DrawGradientSegment(
                Painter2D painter,
                Vector2 start,
                Vector2 end,
                float traversedLength,
                float totalLength)
            {
                Vector2 difference = end - start;
                float segmentLength = difference.magnitude;
                if (segmentLength <= Mathf.Epsilon)
                {
                    return;
                }

                Vector2 direction = difference / segmentLength;
                float localEnd;
                for (float localStart = 0f; localStart < segmentLength; localStart = localEnd)
                {
                    localEnd = Mathf.Min((Mathf.Floor(localStart / GradientStepLength) + 1f) * GradientStepLength, segmentLength);
                    // A piece's color comes from the distance of its midpoint along the whole
                    // tail, divided by the total length.
                    float gradientPosition = (traversedLength + (localStart + localEnd) * 0.5f) / totalLength;
                    painter.strokeColor = Color.Lerp(TailStartColor, TailEndColor, gradientPosition);
                    painter.BeginPath();
                    painter.MoveTo(start + direction * localStart);
                    painter.LineTo(start + direction * localEnd);
                    painter.Stroke();
                }
            }
        }

        /// <summary>
        /// Root and Empty are applied to the chart itself; the other names go on its child
        /// elements.
        /// </summary>
        public static class USSClasses
        {
            public const string Root = "shaft-runout-chart";
            public const string Empty = "shaft-runout-chart--empty";
            public const string Limits = "shaft-runout-chart__limits";
            public const string Limit = "shaft-runout-chart__limit";
            public const string LimitMinimum = "shaft-runout-chart__limit--minimum";
            public const string LimitMaximum = "shaft-runout-chart__limit--maximum";
            public const string LimitValue = "shaft-runout-chart__limit-value";
            public const string LimitCaption = "shaft-runout-chart__limit-caption";
            public const string Plot = "shaft-runout-chart__plot";
            public const string EmptyHint = "shaft-runout-chart__empty-hint";
            public const string Current = "shaft-runout-chart__current";
            public const string Latest = "shaft-runout-chart__latest";
            public const string Unit = "shaft-runout-chart__unit";
        }
    }
}
