/*
 * Draws a 3D reference frame of value levels for a chart: horizontal lines on two walls at each
 * tick level, vertical edges, optional divisions, and a text label at each level on both walls.
 * Initialize must run first to create the line and label roots and the two shared materials;
 * ConfigureSpace then gives both roots the same local frame, so lines and labels share
 * coordinates. Rebuild works out symmetric tick values, chooses which walls to draw (the manual
 * setting, or the side away from the camera), collects segments into a list, then reuses pooled
 * LineRenderer and TextMeshPro objects, growing the pools as needed and deactivating the extras.
 * FaceCamera turns the active labels to the camera's orientation each time it is called.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace APP.Geometry.Screens.Result
{
    public class ResultYAxisGrid : MonoBehaviour
    {
        /// <summary>
        /// Seven evenly spaced ticks from +max to -max always put zero in the middle (i = 3 gives t
        /// = 0.5).
        /// </summary>
        private const int DEFAULT_TICK_COUNT = 7;
        private const float LABEL_MIN_WORLD_SCALE = 0.14f;
        private const float LABEL_MAX_WORLD_SCALE = 0.62f;
        private const float LABEL_WORLD_SCALE_FACTOR = 0.14f;
        private const float LABEL_SCALE_MULTIPLIER = 2.3f;
        private const float LABEL_X_OFFSET_MULTIPLIER = 0.5f;
        private const float LABEL_Z_OFFSET_MULTIPLIER = 0.5f;
        /// <summary>
        /// Line width in world units; GetLineWidth divides by the root's lossy scale so the drawn
        /// thickness stays the same under any parent scaling.
        /// </summary>
        private const float FIXED_WORLD_LINE_WIDTH = 0.003f;
        /// <summary>
        /// Fraction of the line width by which each end of a segment is extended, so lines meet at
        /// corners without gaps.
        /// </summary>
        private const float LINE_JOIN_OVERLAP_FACTOR = 0.35f;
        /// <summary>
        /// Tolerance for treating a tick as the zero level and for merging near-duplicate sample
        /// positions.
        /// </summary>
        private const float SAMPLE_EPSILON = 0.0001f;
        /// <summary>
        /// Floor that keeps divisors and scales away from zero.
        /// </summary>
        private const float SAFE_EPSILON = 0.000001f;
        /// <summary>
        /// Half the height of the frame drawn when all ticks map to the same height.
        /// </summary>
        private const float ZERO_VALUE_GRID_HALF_HEIGHT = 0.075f;

        /// <summary>
        /// Must run before ConfigureSpace, Rebuild and CreateLabel, which all use the roots made
        /// here; the two materials are created once and shared by every pooled line.
        /// </summary>
        public void Initialize(TextMeshPro labelTemplate)
        {
            _labelTemplate = labelTemplate;

            _lineRoot = new GameObject("Lines").transform;
            _lineRoot.SetParent(transform, false);
            _lineMaterial = CreateLineMaterial(GRID_LINE_COLOR);
            _zeroLineMaterial = CreateLineMaterial(ZERO_GRID_LINE_COLOR);

            _labelRoot = new GameObject("Labels").transform;
            _labelRoot.SetParent(transform, false);
        }

        public void ConfigureSpace(Vector3 localPosition, Quaternion localRotation, Vector3 localScale)
        {
            _lineRoot.localPosition = localPosition;
            _lineRoot.localRotation = localRotation;
            _lineRoot.localScale = localScale;

            _labelRoot.localPosition = localPosition;
            _labelRoot.localRotation = localRotation;
            _labelRoot.localScale = localScale;
        }

        public void SetVisible(bool visible)
        {
            if (gameObject.activeSelf != visible)
                gameObject.SetActive(visible);
        }

        /// <summary>
        /// Deactivates pooled objects without destroying them, so the next Rebuild can reuse them.
        /// </summary>
        public void Clear()
        {
            foreach (var segment in _lineSegments)
            {
                if (segment != null)
                    segment.gameObject.SetActive(false);
            }

            foreach (var label in _labels)
            {
                if (label != null)
                    label.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// xSamples and zSamples give candidate positions for interior divisions; valueToHeight
        /// maps a value to local Y. A null mapper clears the grid instead of drawing.
        /// </summary>
        public void Rebuild(
            float minX,
            float maxX,
            float minZ,
            float maxZ,
            IReadOnlyList<float> xSamples,
            IReadOnlyList<float> zSamples,
            float minValue,
            float maxValue,
            Func<float, float> valueToHeight,
            float labelXOffset,
            float labelZOffset,
            float cameraLocalX,
            float cameraLocalZ,
            bool includeSideWallDivisions,
            bool includeBackWallDivisions,
            float styleScale = 1f)
        {
            if (valueToHeight == null)
            {
                Clear();
                return;
            }

            // Keeps the scale positive, so line widths and label sizes never reach zero or flip
            // sign.
            styleScale = Mathf.Max(styleScale, SAFE_EPSILON);
            ResolveWallSides(minX, maxX, minZ, maxZ, cameraLocalX, cameraLocalZ, out var useMaxXWall, out var useMaxZWall);

            var tickValues = GetTickValues(minValue, maxValue);
            // Example: camera X below the center gives useMaxXWall true, so lines sit on the maxX
            // wall and the opposite edge is at minX; Z works the same way for the back wall.
            var sideWallX = useMaxXWall ? maxX : minX;
            var oppositeWallX = useMaxXWall ? minX : maxX;
            var frontZ = useMaxZWall ? minZ : maxZ;
            var backZ = useMaxZWall ? maxZ : minZ;
            var segments = new List<(Vector3 from, Vector3 to, bool isZeroLine)>();

            // Min and Max below keep the frame correct whichever way valueToHeight orders the
            // first tick (+max) and last tick (-max).
            var lowestHeight = valueToHeight(tickValues[0]);
            var highestHeight = valueToHeight(tickValues[tickValues.Length - 1]);
            var frameMinHeight = Mathf.Min(lowestHeight, highestHeight);
            var frameMaxHeight = Mathf.Max(lowestHeight, highestHeight);
            // All ticks at one height (the single zero tick) would give a flat frame; it is padded
            // to 0.15 in total height.
            if (Mathf.Abs(frameMaxHeight - frameMinHeight) <= SAFE_EPSILON)
            {
                frameMinHeight -= ZERO_VALUE_GRID_HALF_HEIGHT;
                frameMaxHeight += ZERO_VALUE_GRID_HALF_HEIGHT;
            }

            // Each tick adds two segments: one along the side wall from front to back, and one
            // along the back wall from minX to maxX.
            foreach (var tickValue in tickValues)
            {
                var tickHeight = valueToHeight(tickValue);
                var isZeroTick = Mathf.Abs(tickValue) <= SAMPLE_EPSILON;
                AddFrameLevelSegments(segments, minX, maxX, sideWallX, frontZ, backZ, tickHeight, isZeroTick);
            }

            // Three corner edges: side-front, side-back where the two walls meet, and
            // opposite-back.
            AddVerticalSegment(segments, sideWallX, frontZ, frameMinHeight, frameMaxHeight);
            AddVerticalSegment(segments, sideWallX, backZ, frameMinHeight, frameMaxHeight);
            AddVerticalSegment(segments, oppositeWallX, backZ, frameMinHeight, frameMaxHeight);

            if (includeSideWallDivisions)
            {
                // Only samples between the smallest and largest distinct value get a division
                // line.
                foreach (var zSample in GetIntermediateSamples(zSamples))
                    AddVerticalSegment(segments, sideWallX, zSample, frameMinHeight, frameMaxHeight);
            }

            if (includeBackWallDivisions)
            {
                foreach (var xSample in GetIntermediateSamples(xSamples))
                    AddVerticalSegment(segments, xSample, backZ, frameMinHeight, frameMaxHeight);
            }

            // The frame height, padding included, is one of the ranges that decide label size.
            var heightRange = Mathf.Abs(frameMaxHeight - frameMinHeight);
            var lineWidth = GetLineWidth(styleScale);
            var lineOverlap = lineWidth * LINE_JOIN_OVERLAP_FACTOR;
            // The pool grows to fit, and index i always carries segment i; unused lines after the
            // loop are hidden, not destroyed.
            EnsureLineCount(segments.Count);
            for (var i = 0; i < segments.Count; i++)
            {
                ConfigureLine(
                    _lineSegments[i],
                    segments[i].from,
                    segments[i].to,
                    lineWidth,
                    lineOverlap,
                    segments[i].isZeroLine);
            }
            for (var i = segments.Count; i < _lineSegments.Count; i++)
            {
                if (_lineSegments[i] != null)
                    _lineSegments[i].gameObject.SetActive(false);
            }

            UpdateLabels(
                tickValues,
                valueToHeight,
                sideWallX,
                oppositeWallX,
                frontZ,
                backZ,
                labelXOffset,
                labelZOffset,
                heightRange,
                useMaxXWall,
                useMaxZWall,
                styleScale);
        }

        private void ResolveWallSides(float minX, float maxX, float minZ, float maxZ, float cameraLocalX, float cameraLocalZ, out bool useMaxXWall, out bool useMaxZWall)
        {
            // Manual mode ignores the camera position entirely.
            if (_wallSelectionMode == ResultGridWallSelectionMode.Manual)
            {
                useMaxXWall = _manualXWallSide == ResultGridWallSide.Max;
                useMaxZWall = _manualZWallSide == ResultGridWallSide.Max;
                return;
            }

            var centerX = (minX + maxX) * 0.5f;
            var centerZ = (minZ + maxZ) * 0.5f;
            // A camera at or below the center picks the max wall, keeping the drawn walls on the
            // far side from the viewer.
            useMaxXWall = cameraLocalX <= centerX;
            useMaxZWall = cameraLocalZ <= centerZ;
        }

        /// <summary>
        /// Gives each label the camera's forward and up directions, so labels lie parallel to the
        /// view plane rather than pointing at the camera position; nothing happens while the grid
        /// is hidden.
        /// </summary>
        public void FaceCamera(Transform cameraTransform)
        {
            if (cameraTransform == null || !gameObject.activeInHierarchy) return;

            for (var i = 0; i < _labels.Count; i++)
            {
                var label = _labels[i];
                if (label == null || !label.gameObject.activeSelf) continue;

                label.transform.LookAt(
                    label.transform.position + (cameraTransform.rotation * Vector3.forward),
                    cameraTransform.rotation * Vector3.up);
            }
        }

        /// <summary>
        /// Shaders are tried in order and null is returned if none is found; the color goes into
        /// _BaseColor and _Color, whichever the chosen shader has.
        /// </summary>
        private static Material CreateLineMaterial(Color color)
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) return null;

            var material = new Material(shader);
            if (material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", color);
            return material;
        }

        /// <summary>
        /// Only grows the pool, never shrinks it.
        /// </summary>
        private void EnsureLineCount(int targetCount)
        {
            while (_lineSegments.Count < targetCount)
                _lineSegments.Add(CreateLineRenderer());
        }

        private LineRenderer CreateLineRenderer()
        {
            var segmentObject = new GameObject("GridLine");
            segmentObject.transform.SetParent(_lineRoot, false);
            var lineRenderer = segmentObject.AddComponent<LineRenderer>();

            // Local space makes the segment positions follow the transform set by ConfigureSpace.
            lineRenderer.useWorldSpace = false;
            lineRenderer.loop = false;
            lineRenderer.positionCount = 2;
            // View alignment turns each line's flat side toward the camera.
            lineRenderer.alignment = LineAlignment.View;
            lineRenderer.textureMode = LineTextureMode.Stretch;
            lineRenderer.numCapVertices = 0;
            lineRenderer.numCornerVertices = 0;
            lineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lineRenderer.receiveShadows = false;
            lineRenderer.sharedMaterial = _lineMaterial;
            lineRenderer.startColor = GRID_LINE_COLOR;
            lineRenderer.endColor = lineRenderer.startColor;

            return lineRenderer;
        }

        private void ConfigureLine(LineRenderer lineRenderer, Vector3 from, Vector3 to, float width, float overlap, bool isZeroLine)
        {
            if (lineRenderer == null) return;

            // Each end moves outward along the segment by the overlap: width 0.003 and factor 0.35
            // lengthen the line by 0.00105 per end; near-zero segments are skipped to avoid
            // dividing by their length.
            var delta = to - from;
            var deltaLength = delta.magnitude;
            if (deltaLength > SAFE_EPSILON && overlap > 0f)
            {
                var halfOverlap = (delta / deltaLength) * overlap;
                from -= halfOverlap;
                to += halfOverlap;
            }

            if (!lineRenderer.gameObject.activeSelf)
                lineRenderer.gameObject.SetActive(true);

            // Lines at the zero tick get the lighter color and their own material.
            var color = isZeroLine ? ZERO_GRID_LINE_COLOR : GRID_LINE_COLOR;
            lineRenderer.sharedMaterial = isZeroLine ? _zeroLineMaterial : _lineMaterial;
            lineRenderer.startColor = color;
            lineRenderer.endColor = color;
            lineRenderer.widthMultiplier = width;
            lineRenderer.SetPosition(0, @from);
            lineRenderer.SetPosition(1, to);
        }

        /// <summary>
        /// Example: min -0.2 and max 0.5 give magnitude 0.5 and ticks 0.5, 0.333, 0.167, 0, -0.167,
        /// -0.333, -0.5; both bounds near zero give the single tick 0.
        /// </summary>
        private static float[] GetTickValues(float minValue, float maxValue)
        {
            var maxMagnitude = Mathf.Max(Mathf.Abs(minValue), Mathf.Abs(maxValue));
            if (maxMagnitude <= SAFE_EPSILON)
                return new float[] { 0f };

            var result = new float[DEFAULT_TICK_COUNT];
            for (var i = 0; i < DEFAULT_TICK_COUNT; i++)
            {
                var t = i / (float)(DEFAULT_TICK_COUNT - 1);
                result[i] = Mathf.Lerp(maxMagnitude, -maxMagnitude, t);
            }

            return result;
        }

        /// <summary>
        /// Example: {3, 1, 1.00005, 0, 2} dedupes to {3, 1, 0, 2} (the first value seen is kept),
        /// sorts to {0, 1, 2, 3}, and returns {1, 2}; null or two or fewer distinct values give an
        /// empty array.
        /// </summary>
        private static float[] GetIntermediateSamples(IReadOnlyList<float> samples)
        {
            var result = new List<float>();
            if (samples != null)
            {
                for (var i = 0; i < samples.Count; i++)
                    AddUniqueSample(result, samples[i]);
            }

            result.Sort();
            if (result.Count <= 2) return Array.Empty<float>();

            var middle = new float[result.Count - 2];
            for (var i = 1; i < result.Count - 1; i++)
                middle[i - 1] = result[i];
            return middle;
        }

        private static void AddUniqueSample(List<float> result, float sample)
        {
            for (var i = 0; i < result.Count; i++)
            {
                if (Mathf.Abs(result[i] - sample) <= SAMPLE_EPSILON) return;
            }
            result.Add(sample);
        }

        private void UpdateLabels(
            IReadOnlyList<float> tickValues,
            Func<float, float> valueToHeight,
            float sideWallX,
            float oppositeWallX,
            float frontZ,
            float backZ,
            float labelXOffset,
            float labelZOffset,
            float heightRange,
            bool useMaxXWall,
            bool useMaxZWall,
            float styleScale)
        {
            // Two labels per tick: the even index goes on the back wall and the odd index on the
            // side wall.
            EnsureLabelCount(tickValues.Count * 2);

            var labelScale = GetLabelScale(heightRange, Mathf.Abs(sideWallX - oppositeWallX), Mathf.Abs(backZ - frontZ), styleScale);
            var baseScale = new Vector3(labelScale, labelScale, labelScale);
            var scaleSign = GetScaleSign();
            // With positive offsets, each label sits half an offset outside the frame; for
            // example, with useMaxXWall the back label X is minX - offset * 0.5 and the side label
            // X is maxX + offset * 0.5.
            var backLabelX = oppositeWallX + (useMaxXWall ? -labelXOffset : labelXOffset) * LABEL_X_OFFSET_MULTIPLIER;
            var backLabelZ = backZ + (useMaxZWall ? labelZOffset : -labelZOffset) * LABEL_Z_OFFSET_MULTIPLIER;
            var sideLabelX = sideWallX + (useMaxXWall ? labelXOffset : -labelXOffset) * LABEL_X_OFFSET_MULTIPLIER;
            var sideLabelZ = frontZ + (useMaxZWall ? -labelZOffset : labelZOffset) * LABEL_Z_OFFSET_MULTIPLIER;

            for (var i = 0; i < tickValues.Count; i++)
            {
                var value = tickValues[i];
                var height = valueToHeight(value);
                var text = FormatTickLabel(value);

                ConfigureLabel(_labels[i * 2], text, new Vector3(backLabelX, height, backLabelZ), Vector3.Scale(baseScale, scaleSign));
                ConfigureLabel(_labels[i * 2 + 1], text, new Vector3(sideLabelX, height, sideLabelZ), Vector3.Scale(baseScale, scaleSign));
            }

            for (var i = tickValues.Count * 2; i < _labels.Count; i++)
            {
                if (_labels[i] != null)
                    _labels[i].gameObject.SetActive(false);
            }
        }

        private static string FormatTickLabel(float value)
        {
            // Values within 0.005 print as "0.00", avoiding "-0.00"; invariant culture keeps the
            // dot as the decimal separator.
            return (Mathf.Abs(value) < 0.005f ? 0f : value).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Example with unit lossy scale: ranges 2, 4 and 3 give range 4, world scale 4 * 0.14 =
        /// 0.56 (inside 0.14..0.62), times 2.3 gives 1.288, then divided by the Y lossy scale so
        /// the world size is unaffected by parent scaling.
        /// </summary>
        private float GetLabelScale(float heightRange, float xRange, float zRange, float styleScale)
        {
            var lossyScale = _labelRoot.lossyScale;
            var lossyAbsX = Mathf.Max(Mathf.Abs(lossyScale.x), SAFE_EPSILON);
            var lossyAbsY = Mathf.Max(Mathf.Abs(lossyScale.y), SAFE_EPSILON);
            var lossyAbsZ = Mathf.Max(Mathf.Abs(lossyScale.z), SAFE_EPSILON);
            var range = Mathf.Max(heightRange * lossyAbsY, Mathf.Max(xRange * lossyAbsX, zRange * lossyAbsZ));
            var worldScale = Mathf.Clamp(range * LABEL_WORLD_SCALE_FACTOR, LABEL_MIN_WORLD_SCALE, LABEL_MAX_WORLD_SCALE);
            return (worldScale * LABEL_SCALE_MULTIPLIER * styleScale) / lossyAbsY;
        }

        /// <summary>
        /// Example: root lossy scale 0.5 gives a local width of 0.006, which the parent scaling
        /// turns back into 0.003 world units.
        /// </summary>
        private float GetLineWidth(float styleScale)
        {
            var lossyAbsScale = Mathf.Max(GetMaxAbsLossyScale(_lineRoot.lossyScale), SAFE_EPSILON);
            return FIXED_WORLD_LINE_WIDTH * styleScale / lossyAbsScale;
        }

        /// <summary>
        /// Matching each axis's sign cancels a negative parent scale, so labels are not mirrored;
        /// an axis with zero scale counts as positive.
        /// </summary>
        private Vector3 GetScaleSign()
        {
            var lossyScale = _labelRoot.lossyScale;
            return new Vector3(
                Mathf.Sign(Mathf.Approximately(lossyScale.x, 0f) ? 1f : lossyScale.x),
                Mathf.Sign(Mathf.Approximately(lossyScale.y, 0f) ? 1f : lossyScale.y),
                Mathf.Sign(Mathf.Approximately(lossyScale.z, 0f) ? 1f : lossyScale.z));
        }

        private static float GetMaxAbsLossyScale(Vector3 lossyScale)
        {
            return Mathf.Max(
                Mathf.Abs(lossyScale.x),
                Mathf.Max(Mathf.Abs(lossyScale.y), Mathf.Abs(lossyScale.z)));
        }

        private void EnsureLabelCount(int targetCount)
        {
            while (_labels.Count < targetCount)
                _labels.Add(CreateLabel());
        }

        /// <summary>
        /// Template clones and fresh objects get the same style overrides; raycastTarget is off so
        /// labels never take pointer input.
        /// </summary>
        private TextMeshPro CreateLabel()
        {
            TextMeshPro label;
            if (_labelTemplate != null)
            {
                label = Instantiate(_labelTemplate, _labelRoot);
            }
            else
            {
                var labelObject = new GameObject("Label");
                labelObject.transform.SetParent(_labelRoot, false);
                label = labelObject.AddComponent<TextMeshPro>();
            }

            label.name = "YLabel";
            label.raycastTarget = false;
            label.enableAutoSizing = false;
            label.alignment = TextAlignmentOptions.Center;
            label.overflowMode = TextOverflowModes.Overflow;
            label.color = GRID_LABEL_COLOR;

            if (label.transform is RectTransform rectTransform)
                rectTransform.sizeDelta = LABEL_RECT_SIZE;

            return label;
        }

        private static void ConfigureLabel(TextMeshPro label, string text, Vector3 localPosition, Vector3 localScale)
        {
            if (label == null) return;
            if (!label.gameObject.activeSelf)
                label.gameObject.SetActive(true);

            label.text = text;
            label.transform.localPosition = localPosition;
            label.transform.localScale = localScale;
        }

        private static void AddFrameLevelSegments(
            List<(Vector3 from, Vector3 to, bool isZeroLine)> segments,
            float minX,
            float maxX,
            float sideWallX,
            float frontZ,
            float backZ,
            float y,
            bool isZeroLine)
        {
            // The side-wall line runs along Z at sideWallX; the back-wall line spans the full X
            // range at backZ.
            segments.Add((new Vector3(sideWallX, y, frontZ), new Vector3(sideWallX, y, backZ), isZeroLine));
            segments.Add((new Vector3(minX, y, backZ), new Vector3(maxX, y, backZ), isZeroLine));
        }

        /// <summary>
        /// Vertical segments are never flagged as zero lines, so they always use the normal grid
        /// color.
        /// </summary>
        private static void AddVerticalSegment(List<(Vector3 from, Vector3 to, bool isZeroLine)> segments, float x, float z, float minY, float maxY)
        {
            segments.Add((
                new Vector3(x, minY, z),
                new Vector3(x, maxY, z),
                false));
        }

        [Header("Wall Selection")]
        [SerializeField] private ResultGridWallSelectionMode _wallSelectionMode;
        /// <summary>
        /// Used only in Manual mode; both walls default to Max.
        /// </summary>
        [SerializeField] private ResultGridWallSide _manualXWallSide = ResultGridWallSide.Max;
        [SerializeField] private ResultGridWallSide _manualZWallSide = ResultGridWallSide.Max;

        /// <summary>
        /// Pools reused across rebuilds; slot order matches the order in which Rebuild and
        /// UpdateLabels fill them.
        /// </summary>
        private readonly List<TextMeshPro> _labels = new List<TextMeshPro>();
        private readonly List<LineRenderer> _lineSegments = new List<LineRenderer>();

        private Transform _lineRoot;
        private Transform _labelRoot;
        private TextMeshPro _labelTemplate;
        private Material _lineMaterial;
        private Material _zeroLineMaterial;
        private static readonly Color GRID_LINE_COLOR = new Color(166f / 255f, 176f / 255f, 194f / 255f, 1f);
        private static readonly Color ZERO_GRID_LINE_COLOR = new Color(210f / 255f, 210f / 255f, 210f / 255f, 1f);
        private static readonly Color GRID_LABEL_COLOR = new Color(1f, 1f, 1f, 0.94f);
        private static readonly Vector2 LABEL_RECT_SIZE = new Vector2(2.4f, 0.6f);
    }
}
