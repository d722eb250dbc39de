/*
 * Draws a ring of annular sectors and animates their length and colour as callers highlight,
 * activate, hide, restore or add them. The layout comes from the UXML attributes, or from a
 * captured State. RebuildFromAttributes fills _initialDefinitions, and
 * RestoreFromInitialDefinitions turns those definitions into live SectorState entries in _sectors.
 * Mutators change only target length and target colour, then call RequestAnimation. A 16 ms
 * scheduled tick moves the current values toward their targets until they settle, and each repaint
 * draws the current values through Painter2D.
 */
using System;
using System.Collections.Generic;
using Libraries;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    /// <summary>
    /// Visual element usable from UXML whose public API takes either a sector index or an angle in
    /// degrees. Angle overloads resolve to an index through FindSectorIndex.
    /// </summary>
    [UxmlElement]
    public class RadialSector : VisualElement
    {
#pragma warning disable UXML0001 // Serialized fields initialize UXML attributes.
        /// <summary>
        /// Setter clamps to zero or more and keeps inner no larger than outer by raising outer.
        /// With outer at 194.8, setting 250 moves both radii to 250.
        /// </summary>
        [MinAttribute(0f)]
        [UxmlAttribute("inner-radius")]
        public float InnerRadius
        {
            get => _innerRadius;
            set
            {
                // Negative input becomes 0, and the Approximately check skips a repaint when
                // nothing really changed.
                var newValue = Mathf.Max(0f, value);
                if (Mathf.Approximately(_innerRadius, newValue))
                {
                    return;
                }

                _innerRadius = newValue;
                if (_outerRadius < _innerRadius)
                {
                    _outerRadius = _innerRadius;
                }

                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Mirror of InnerRadius: lowering outer below inner drags inner down with it, so the ring
        /// width never goes negative.
        /// </summary>
        [MinAttribute(0f)]
        [UxmlAttribute("outer-radius")]
        public float OuterRadius
        {
            get => _outerRadius;
            set
            {
                var newValue = Mathf.Max(0f, value);
                if (Mathf.Approximately(_outerRadius, newValue))
                {
                    return;
                }

                _outerRadius = newValue;
                if (_outerRadius < _innerRadius)
                {
                    _innerRadius = _outerRadius;
                }

                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Each colour setter snaps every visible sector straight to its new resolved colour
        /// instead of fading, because RefreshAllColorTargets is called with snap set.
        /// </summary>
        [UxmlAttribute("sector-color")]
        public Color SectorColor
        {
            get => _sectorColor;
            set
            {
                if (_sectorColor.Equals(value))
                {
                    return;
                }

                _sectorColor = value;
                // Hidden sectors are left alone by the refresh, so they keep fading toward their
                // own transparent colour.
                RefreshAllColorTargets(true);
            }
        }

        [UxmlAttribute("highlight-color")]
        public Color HighlightColor
        {
            get => _highlightColor;
            set
            {
                if (_highlightColor.Equals(value))
                {
                    return;
                }

                _highlightColor = value;
                RefreshAllColorTargets(true);
            }
        }

        [UxmlAttribute("active-color")]
        public Color ActiveColor
        {
            get => _activeColor;
            set
            {
                if (_activeColor.Equals(value))
                {
                    return;
                }

                _activeColor = value;
                RefreshAllColorTargets(true);
            }
        }
#pragma warning restore UXML0001

        /// <summary>
        /// Whitespace or list text parsed by StringUtils.ParseFloatList. Two or more values give
        /// one sector per centre, while zero or one value gives an evenly tiled ring starting at
        /// that value.
        /// </summary>
        [UxmlAttribute("sector-angles")]
        public string SectorAngles
        {
            get => _sectorAnglesRaw;
            set
            {
                if (string.Equals(_sectorAnglesRaw, value, StringComparison.Ordinal))
                {
                    return;
                }

                // Null is stored as empty. Any change rebuilds the whole layout and drops hidden,
                // active and highlight state.
                _sectorAnglesRaw = value ?? string.Empty;
                RebuildFromAttributes();
            }
        }

        /// <summary>
        /// Angular width in degrees given to every sector built from attributes and to sectors
        /// added later through AddSector.
        /// </summary>
        [MinAttribute(0f)]
        [UxmlAttribute("sector-length")]
        public float SectorLength
        {
            get => _SectorLength;
            set
            {
                var newValue = Mathf.Max(0f, value);
                if (Mathf.Approximately(_SectorLength, newValue))
                {
                    return;
                }

                _SectorLength = newValue;
                // Changing the width regenerates all sectors, because the tiled layout's sector
                // count depends on it.
                RebuildFromAttributes();
            }
        }

        /// <summary>
        /// Plain copy of one sector's layout and flags. LengthDeg is the full width even when
        /// Hidden is set.
        /// </summary>
        public struct SectorSnapshot
        {
            public float CenterDeg;
            public float LengthDeg;
            public bool Highlighted;
            public bool Active;
            public bool Hidden;
        }

        /// <summary>
        /// Snapshot returned by CaptureState and consumed by ApplyState.
        /// </summary>
        public struct State
        {
            public SectorSnapshot[] Sectors;
            public int ActiveIndex;
            /// <summary>
            /// Ordered as Stack.ToArray gives it, most recently hidden first.
            /// </summary>
            public int[]            HiddenHistory;
        }

        private struct SectorDefinition
        {
            public float CenterDeg;
            public float LengthDeg;

            public SectorDefinition(float centerDeg, float lengthDeg)
            {
                CenterDeg = centerDeg;
                LengthDeg = lengthDeg;
            }
        }

        /// <summary>
        /// Live per-sector data. LengthDeg is the full width, and CurrentLength/CurrentColor ease
        /// each tick toward TargetLength/TargetColor. TargetLength is 0 while the sector is hidden.
        /// </summary>
        private struct SectorState
        {
            public float CenterDeg;
            public float LengthDeg;
            public float CurrentLength;
            public float TargetLength;
            public Color CurrentColor;
            public Color TargetColor;
            public bool  Highlighted;
            public bool  Active;
            public bool  Hidden;
        }

        /// <summary>
        /// Degrees of tolerance when matching a requested angle to a sector centre.
        /// </summary>
        private const float ANGLE_MATCH_EPSILON = 0.1f;
        private const float LENGTH_ANIM_DURATION = 0.25f;
        private const float COLOR_ANIM_DURATION = 0.18f;
        private const float LENGTH_EPSILON = 0.01f;

        private float _innerRadius = 137f;
        private float _outerRadius = 194.8f;

        private Color _sectorColor = new Color(0.12f, 0.12f, 0.12f, 1f);
        private Color _highlightColor = new Color(0.6f, 0.6f, 0.6f, 1f);
        private Color _activeColor = Color.white;

        private string _sectorAnglesRaw = string.Empty;
        private float _SectorLength = 30f;

        /// <summary>
        /// Layout that Reset returns to. AddSector appends to it, so added sectors survive a Reset.
        /// </summary>
        private readonly List<SectorDefinition> _initialDefinitions = new List<SectorDefinition>();
        /// <summary>
        /// Index into this list is the sector index used by the whole public API.
        /// </summary>
        private readonly List<SectorState> _sectors = new List<SectorState>();
        /// <summary>
        /// At most one sector is tracked as active; -1 means none.
        /// </summary>
        private int _activeSectorIndex = -1;
        /// <summary>
        /// Indices in the order they were hidden, so UndoLastHiddenSector restores the latest
        /// first.
        /// </summary>
        private readonly Stack<int> _hiddenHistory = new Stack<int>();

        /// <summary>
        /// Non-null only while the animation timer is running, which is how RequestAnimation avoids
        /// starting a second timer.
        /// </summary>
        private IVisualElementScheduledItem _animationSchedule;
        /// <summary>
        /// Unscaled time of the previous animation step, used to derive per-tick delta time.
        /// </summary>
        private float _lastStepTime;

        public RadialSector()
        {
            // Ignoring picking lets pointer events reach elements underneath. Drawing happens in
            // OnGenerateVisualContent.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += OnGenerateVisualContent;
        }

        /// <summary>
        /// Copies flags and full lengths, but not in-flight animation values, so a restore lands at
        /// the final state of any running fade.
        /// </summary>
        public State CaptureState()
        {
            var snapshots = new SectorSnapshot[_sectors.Count];
            for (int index = 0; index < _sectors.Count; index++)
            {
                var sector = _sectors[index];
                snapshots[index] = new SectorSnapshot
                {
                    CenterDeg = sector.CenterDeg,
                    LengthDeg = sector.LengthDeg,
                    Highlighted = sector.Highlighted,
                    Active = sector.Active,
                    Hidden = sector.Hidden
                };
            }

            // Stack.ToArray yields the top of the stack first; ApplyState pushes in reverse to
            // rebuild the same order.
            return new State
            {
                Sectors = snapshots,
                ActiveIndex = _activeSectorIndex,
                HiddenHistory = _hiddenHistory.ToArray()
            };
        }

        /// <summary>
        /// Replaces everything with the snapshot without animating: current and target values start
        /// equal and one repaint shows the result. The snapshot also becomes the new Reset layout,
        /// so a later Reset returns to it with every sector visible.
        /// </summary>
        public void ApplyState(in State state)
        {
            // The timer is stopped first so a pending tick cannot act on the sectors being
            // replaced.
            StopAnimationSchedule();
            _sectors.Clear();
            _initialDefinitions.Clear();
            _hiddenHistory.Clear();
            _activeSectorIndex = -1;

            // A null or empty snapshot leaves the element with no sectors and clears the old
            // drawing.
            if (state.Sectors == null || state.Sectors.Length == 0)
            {
                MarkDirtyRepaint();
                return;
            }

            for (int index = 0; index < state.Sectors.Length; index++)
            {
                var snapshot = state.Sectors[index];
                var centerDeg = MathUtils.NormalizeAngle(snapshot.CenterDeg);
                var lengthDeg = Mathf.Clamp(snapshot.LengthDeg, 0f, 360f);
                _initialDefinitions.Add(new SectorDefinition(centerDeg, lengthDeg));

                // Hidden wins over the other flags: a hidden sector is never restored as
                // highlighted or active.
                bool hidden = snapshot.Hidden;
                bool highlighted = !hidden && snapshot.Highlighted;
                bool active = !hidden && snapshot.Active;
                var targetColor = ResolveColor(active, highlighted);
                if (hidden)
                {
                    targetColor = ColorUtils.FadeOut(targetColor);
                }

                // Hidden sectors start collapsed to 0 width but keep LengthDeg, so undo can grow
                // them back.
                var targetLength = hidden ? 0f : lengthDeg;
                _sectors.Add(new SectorState
                {
                    CenterDeg = centerDeg,
                    LengthDeg = lengthDeg,
                    CurrentLength = targetLength,
                    TargetLength = targetLength,
                    CurrentColor = targetColor,
                    TargetColor = targetColor,
                    Highlighted = highlighted,
                    Active = active,
                    Hidden = hidden
                });
            }

            // An out-of-range active index is dropped and leaves -1.
            if (state.ActiveIndex >= 0 && state.ActiveIndex < _sectors.Count)
            {
                _activeSectorIndex = state.ActiveIndex;
            }

            if (state.HiddenHistory != null)
            {
                // Walking the array backwards pushes the oldest entry first. An array [5, 2]
                // pushes 2 then 5, so 5 is popped first as it was before capture. Invalid indices
                // are skipped.
                for (int index = state.HiddenHistory.Length - 1; index >= 0; index--)
                {
                    var sectorIndex = state.HiddenHistory[index];
                    if (sectorIndex < 0 || sectorIndex >= _sectors.Count)
                    {
                        continue;
                    }

                    _hiddenHistory.Push(sectorIndex);
                }
            }

            MarkDirtyRepaint();
        }

        /// <summary>
        /// Matches only a sector whose centre lies within ANGLE_MATCH_EPSILON of the angle;
        /// otherwise the index is -1 and the call does nothing.
        /// </summary>
        public void SetHighlight(float angleDeg, bool enabled)
        {
            var index = FindSectorIndex(angleDeg);
            SetHighlight(index, enabled);
        }

        /// <summary>
        /// Only the target colour changes, and the animation fades toward it. Active colour still
        /// takes priority over highlight in ResolveColor.
        /// </summary>
        public void SetHighlight(int index, bool enabled)
        {
            if (index < 0 || index >= _sectors.Count)
            {
                return;
            }

            var sector = _sectors[index];
            // Hidden sectors cannot be highlighted, and repeating the current state does not
            // restart the animation.
            if (sector.Hidden || sector.Highlighted == enabled)
            {
                return;
            }

            sector.Highlighted = enabled;
            sector.TargetColor = ResolveColor(sector.Active, sector.Highlighted);
            _sectors[index] = sector;
            RequestAnimation();
        }

        public void SetActive(float angleDeg, bool enabled)
        {
            var index = FindSectorIndex(angleDeg);
            SetActive(index, enabled);
        }

        /// <summary>
        /// Enabling moves the single active slot: the previously active sector is cleared first,
        /// then this one is set. Disabling clears this sector and the slot if it points here.
        /// </summary>
        public void SetActive(int index, bool enabled)
        {
            if (index < 0 || index >= _sectors.Count)
            {
                return;
            }

            bool changed = false;

            if (enabled)
            {
                if (_activeSectorIndex != index)
                {
                    // Range check guards against a slot left pointing past the list.
                    if (_activeSectorIndex >= 0 && _activeSectorIndex < _sectors.Count)
                    {
                        var previous = _sectors[_activeSectorIndex];
                        if (previous.Active)
                        {
                            previous.Active = false;
                            previous.TargetColor = ResolveColor(false, previous.Highlighted);
                            _sectors[_activeSectorIndex] = previous;
                            changed = true;
                        }
                    }

                    var current = _sectors[index];
                    if (!current.Active)
                    {
                        current.Active = true;
                        current.TargetColor = ResolveColor(true, current.Highlighted);
                        _sectors[index] = current;
                        changed = true;
                    }

                    _activeSectorIndex = index;
                }
            }
            else
            {
                // Disabling a sector that is not the tracked active one still clears its own
                // Active flag if set.
                if (_activeSectorIndex == index)
                {
                    _activeSectorIndex = -1;
                }

                var sector = _sectors[index];
                if (sector.Active)
                {
                    sector.Active = false;
                    sector.TargetColor = ResolveColor(false, sector.Highlighted);
                    _sectors[index] = sector;
                    changed = true;
                }
            }

            if (changed)
            {
                RequestAnimation();
            }
        }

        /// <summary>
        /// Clears highlight on every visible sector. Hidden ones already had it cleared when
        /// hidden.
        /// </summary>
        public void RemoveHighlights()
        {
            bool changed = false;
            for (int index = 0; index < _sectors.Count; index++)
            {
                var sector = _sectors[index];
                if (sector.Hidden || !sector.Highlighted)
                {
                    continue;
                }

                sector.Highlighted = false;
                sector.TargetColor = ResolveColor(sector.Active, false);
                _sectors[index] = sector;
                changed = true;
            }

            if (changed)
            {
                RequestAnimation();
            }
        }

        /// <summary>
        /// Clears the tracked active sector first, then sweeps all visible sectors, so no Active
        /// flag is left even if the slot and the flags disagree.
        /// </summary>
        public void RemoveActive()
        {
            bool changed = false;
            if (_activeSectorIndex >= 0 && _activeSectorIndex < _sectors.Count)
            {
                var activeSector = _sectors[_activeSectorIndex];
                if (activeSector.Active)
                {
                    activeSector.Active = false;
                    activeSector.TargetColor = ResolveColor(false, activeSector.Highlighted);
                    _sectors[_activeSectorIndex] = activeSector;
                    changed = true;
                }

                _activeSectorIndex = -1;
            }

            // The sweep covers sectors whose Active flag was set without the slot pointing at
            // them.
            for (int index = 0; index < _sectors.Count; index++)
            {
                var sector = _sectors[index];
                if (sector.Hidden || !sector.Active)
                {
                    continue;
                }

                sector.Active = false;
                sector.TargetColor = ResolveColor(false, sector.Highlighted);
                _sectors[index] = sector;
                changed = true;
            }

            if (changed)
            {
                RequestAnimation();
            }
        }

        public bool HideSector(float angleDeg)
        {
            var index = FindSectorIndex(angleDeg);
            return HideSector(index);
        }

        /// <summary>
        /// Returns false for an invalid index or an already hidden sector, so each hide adds
        /// exactly one history entry.
        /// </summary>
        public bool HideSector(int index)
        {
            if (index < 0 || index >= _sectors.Count)
            {
                return false;
            }

            var sector = _sectors[index];
            if (sector.Hidden)
            {
                return false;
            }

            sector.Highlighted = false;
            sector.Active = false;
            sector.Hidden = true;
            // The sector shrinks to zero width while fading its present colour to transparent, so
            // it disappears in place rather than first changing hue.
            sector.TargetLength = 0f;
            var fadedColor = sector.CurrentColor;
            fadedColor.a = 0f;
            sector.TargetColor = fadedColor;
            _sectors[index] = sector;
            // Recorded for UndoLastHiddenSector, which pops it later.
            _hiddenHistory.Push(index);

            if (_activeSectorIndex == index)
            {
                _activeSectorIndex = -1;
            }

            RequestAnimation();
            return true;
        }

        /// <summary>
        /// Restores up to count of the most recently hidden sectors and returns how many came back.
        /// With history [3, 5] (3 on top) and count 2, it restores 3 then 5 and returns 2. An entry
        /// that is out of range or no longer hidden still uses one unit of count.
        /// </summary>
        public int UndoLastHiddenSector(int count = 1)
        {
            if (count <= 0)
            {
                return 0;
            }

            int restored = 0;
            bool changed = false;

            // count is decremented on every pass, including skipped entries, so stale entries
            // reduce the number restored.
            while (count-- > 0 && _hiddenHistory.Count > 0)
            {
                var index = _hiddenHistory.Pop();
                if (index < 0 || index >= _sectors.Count)
                {
                    continue;
                }

                var sector = _sectors[index];
                if (!sector.Hidden)
                {
                    continue;
                }

                // Restored sectors grow back to full width in the base colour; their earlier
                // highlight or active state is not brought back.
                sector.Hidden = false;
                sector.TargetLength = sector.LengthDeg;
                sector.TargetColor = ResolveColor(false, false);
                _sectors[index] = sector;
                restored++;
                changed = true;
            }

            if (changed)
            {
                RequestAnimation();
            }

            return restored;
        }

        public int HiddenSectorsCount => _hiddenHistory.Count;

        /// <summary>
        /// Appends a sector of the current SectorLength at the given centre. It grows from zero
        /// width and transparent, and its index is returned for later calls.
        /// </summary>
        public int AddSector(float centerDeg)
        {
            var lengthDeg = _SectorLength;
            var normalizedCenter = MathUtils.NormalizeAngle(centerDeg);
            var targetColor = ResolveColor(false, false);
            var startColor = targetColor;
            // Starting from the target colour with alpha 0 makes the new sector fade in with its
            // final hue.
            startColor.a = 0f;

            var newSector = new SectorState
            {
                CenterDeg = normalizedCenter,
                LengthDeg = lengthDeg,
                CurrentLength = 0f,
                TargetLength = lengthDeg,
                CurrentColor = startColor,
                TargetColor = targetColor,
                Highlighted = false,
                Active = false,
                Hidden = false
            };

            _sectors.Add(newSector);
            // Also recorded in the Reset layout so Reset keeps it.
            _initialDefinitions.Add(new SectorDefinition(normalizedCenter, lengthDeg));

            RequestAnimation();
            return _sectors.Count - 1;
        }

        /// <summary>
        /// Returns to _initialDefinitions at once, with no animation, clearing hidden history and
        /// the active sector.
        /// </summary>
        public void Reset()
        {
            RestoreFromInitialDefinitions();
        }

        /// <summary>
        /// Turns SectorAngles and SectorLength into _initialDefinitions, then rebuilds live sectors
        /// from them. Length is clamped to 0..360, and 0 produces no sectors.
        /// </summary>
        private void RebuildFromAttributes()
        {
            _initialDefinitions.Clear();

            var parsedCenters = StringUtils.ParseFloatList(_sectorAnglesRaw);
            float lengthValue = Mathf.Clamp(_SectorLength, 0f, 360f);

            // Explicit centres give one sector each, and sectors may overlap or leave gaps
            // depending on the angles given.
            if (parsedCenters.Count > 1)
            {
                for (int index = 0; index < parsedCenters.Count; index++)
                {
                    if (lengthValue <= 0f)
                    {
                        continue;
                    }

                    var center = MathUtils.NormalizeAngle(parsedCenters[index]);
                    _initialDefinitions.Add(new SectorDefinition(center, lengthValue));
                }
            }
            else
            {
                // A single value only sets where the tiled ring starts. With no values the ring
                // starts at 0.
                float offset = parsedCenters.Count == 1
                    ? MathUtils.NormalizeAngle(parsedCenters[0])
                    : 0f;
                GenerateSequentialDefinitions(offset, lengthValue);
            }

            RestoreFromInitialDefinitions();
        }

        /// <summary>
        /// Rebuilds live sectors from _initialDefinitions with current equal to target, so the
        /// layout appears on the next repaint without animating.
        /// </summary>
        private void RestoreFromInitialDefinitions()
        {
            StopAnimationSchedule();
            _sectors.Clear();
            foreach (var definition in _initialDefinitions)
            {
                // Zero-width definitions produce no live sector.
                if (definition.LengthDeg <= 0f)
                {
                    continue;
                }

                var color = ResolveColor(false, false);
                _sectors.Add(new SectorState
                {
                    CenterDeg = MathUtils.NormalizeAngle(definition.CenterDeg),
                    LengthDeg = Mathf.Clamp(definition.LengthDeg, 0f, 360f),
                    CurrentLength = Mathf.Clamp(definition.LengthDeg, 0f, 360f),
                    TargetLength = Mathf.Clamp(definition.LengthDeg, 0f, 360f),
                    CurrentColor = color,
                    TargetColor = color,
                    Highlighted = false,
                    Active = false,
                    Hidden = false
                });
            }

            _activeSectorIndex = -1;
            _hiddenHistory.Clear();
            MarkDirtyRepaint();
        }

        /// <summary>
        /// Linear search returning the first sector whose centre is within 0.1 degrees of the
        /// angle, or -1. Hidden sectors can match too.
        /// </summary>
        private int FindSectorIndex(float angleDeg)
        {
            if (_sectors.Count == 0)
            {
                return -1;
            }

            float normalized = MathUtils.NormalizeAngle(angleDeg);
            for (int index = 0; index < _sectors.Count; index++)
            {
                // DeltaAngle handles the wrap at 360, so a request at 359.95 matches a centre at
                // 0.02 (difference 0.07).
                if (Mathf.Abs(Mathf.DeltaAngle(_sectors[index].CenterDeg, normalized)) <= ANGLE_MATCH_EPSILON)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Repaint callback: draws every sector from its current, animated values around the
        /// content rectangle's centre.
        /// </summary>
        private void OnGenerateVisualContent(MeshGenerationContext context)
        {
            if (_sectors.Count == 0)
            {
                return;
            }

            if (_outerRadius <= 0f)
            {
                return;
            }

            var painter = context.painter2D;
            painter.strokeColor = Color.clear;
            var center = contentRect.center;
            for (int index = 0; index < _sectors.Count; index++)
            {
                var sector = _sectors[index];
                // Fully collapsed or fully transparent sectors are skipped so no empty path is
                // built.
                if (sector.CurrentLength <= LENGTH_EPSILON || sector.CurrentColor.a <= 0f)
                {
                    continue;
                }

                DrawSector(painter, center, sector.CenterDeg, sector.CurrentLength, sector.CurrentColor);
            }
        }

        /// <summary>
        /// Converts a centre and width into a start and end angle and draws that range; widths are
        /// clamped to 360.
        /// </summary>
        private void DrawSector(Painter2D painter, Vector2 center, float centerDeg, float lengthDeg, Color fill)
        {
            float clampedLength = Mathf.Clamp(lengthDeg, 0f, 360f);
            if (clampedLength <= 0f)
            {
                return;
            }

            // Centre 90 with width 30 gives the range 75 to 105.
            float halfLength = clampedLength * 0.5f;
            float start = centerDeg - halfLength;
            float end = start + clampedLength;

            DrawSectorRange(painter, center, start, end, fill);
        }

        /// <summary>
        /// Builds one closed annular wedge: the outer arc runs clockwise from start to end, then
        /// the inner arc runs back counter-clockwise, and the path is filled.
        /// </summary>
        private void DrawSectorRange(Painter2D painter, Vector2 center, float startDeg, float endDeg, Color fill)
        {
            float outer = _outerRadius;
            // Taking the smaller radius keeps the inner arc inside the outer one.
            float inner = Mathf.Min(_innerRadius, _outerRadius);

            // Every angle is offset by 90 before reaching Arc, so a sector angle of 0 sits a
            // quarter turn away from Arc's own 0.
            float startRad = startDeg - 90f;
            float endRad = endDeg - 90f;

            painter.BeginPath();
            painter.Arc(center, outer, startRad, endRad, ArcDirection.Clockwise);
            // Tracing the inner arc in reverse lets ClosePath join the two arcs into one ring
            // segment instead of crossing the hole.
            painter.Arc(center, inner, endRad, startRad, ArcDirection.CounterClockwise);
            painter.ClosePath();
            painter.fillColor = fill;
            painter.Fill(FillRule.NonZero);
        }

        /// <summary>
        /// Tiles the ring with equal sectors starting at offset, with the count being 360 divided
        /// by length, rounded, and at least 1.
        /// </summary>
        private void GenerateSequentialDefinitions(float offset, float length)
        {
            if (length <= 0f)
            {
                return;
            }

            // Length 30 gives 12 sectors; length 50 gives round(7.2) = 7 sectors covering 350
            // degrees; length 100 gives round(3.6) = 4 sectors covering 400 degrees.
            var sectorCount = Mathf.Max(1, Mathf.RoundToInt(360f / Mathf.Max(0.0001f, length)));
            AppendEqualLengthSectors(offset, length, sectorCount);
        }

        /// <summary>
        /// Appends count definitions of equal width whose centres step by one width, beginning at
        /// offset.
        /// </summary>
        private void AppendEqualLengthSectors(float offset, float length, int count)
        {
            float clampedLength = Mathf.Clamp(length, 0f, 360f);
            if (clampedLength <= 0f)
            {
                return;
            }

            // The first centre works out to offset itself. With offset 15 and width 30 the centres
            // are 15, 45, 75 and so on, each normalised through MathUtils.NormalizeAngle.
            float boundaryStart = offset - clampedLength * 0.5f;

            for (int i = 0; i < count; i++)
            {
                var center = MathUtils.NormalizeAngle(boundaryStart + clampedLength * 0.5f);
                _initialDefinitions.Add(new SectorDefinition(
                    center,
                    clampedLength));

                boundaryStart += clampedLength;
            }
        }

        private float ResolveLength(List<float> lengths, int index, float fallbackLength)
        {
            if (lengths.Count == 0)
            {
                return Mathf.Clamp(fallbackLength, 0f, 360f);
            }

            if (lengths.Count == 1)
            {
                return Mathf.Clamp(lengths[0], 0f, 360f);
            }

            int resolvedIndex = Mathf.Min(index, lengths.Count - 1);
            return Mathf.Clamp(lengths[resolvedIndex], 0f, 360f);
        }

        /// <summary>
        /// Recomputes every visible sector's target colour from its flags. With snap set, current
        /// colours jump to the new value and the element only repaints; otherwise changes are
        /// animated.
        /// </summary>
        private void RefreshAllColorTargets(bool snap)
        {
            bool changed = false;
            for (int index = 0; index < _sectors.Count; index++)
            {
                var sector = _sectors[index];
                // Hidden sectors keep their transparent target, so a colour change cannot make
                // them reappear.
                if (!sector.Hidden)
                {
                    var color = ResolveColor(sector.Active, sector.Highlighted);
                    if (!ColorUtils.Approximately(sector.TargetColor, color))
                    {
                        sector.TargetColor = color;
                        changed = true;
                    }

                    if (snap)
                    {
                        sector.CurrentColor = color;
                    }

                    _sectors[index] = sector;
                }
            }

            // The snapped path skips the timer, but a timer already running keeps easing lengths.
            if (snap)
            {
                MarkDirtyRepaint();
                return;
            }

            if (changed)
            {
                RequestAnimation();
            }
        }

        /// <summary>
        /// Priority is active, then highlighted, then the base sector colour.
        /// </summary>
        private Color ResolveColor(bool active, bool highlighted)
        {
            if (active)
            {
                return _activeColor;
            }

            if (highlighted)
            {
                return _highlightColor;
            }

            return _sectorColor;
        }

        /// <summary>
        /// Starts a 16 ms repeating tick unless one is already running. Callers only set targets
        /// and rely on this to move current values.
        /// </summary>
        private void RequestAnimation()
        {
            if (_animationSchedule != null)
            {
                return;
            }

            // Resetting the step time here keeps the first tick's delta to about one interval
            // rather than the time since the last animation.
            _lastStepTime = Time.unscaledTime;
            _animationSchedule = schedule.Execute(AnimationTick).Every(16);
        }

        /// <summary>
        /// Pausing and dropping the handle lets the next RequestAnimation create a fresh schedule.
        /// </summary>
        private void StopAnimationSchedule()
        {
            if (_animationSchedule == null)
            {
                return;
            }

            _animationSchedule.Pause();
            _animationSchedule = null;
        }

        /// <summary>
        /// Runs each tick and stops the timer once StepAnimation reports that everything has
        /// settled.
        /// </summary>
        private void AnimationTick()
        {
            if (!StepAnimation())
            {
                StopAnimationSchedule();
            }
        }

        /// <summary>
        /// Moves every sector's current length and colour a fraction of the remaining distance
        /// toward its target and repaints if anything moved. Returns true while any sector is still
        /// outside its threshold.
        /// </summary>
        private bool StepAnimation()
        {
            if (_sectors.Count == 0)
            {
                return false;
            }

            float now = Time.unscaledTime;
            // If unscaled time has not advanced, a 16 ms step is assumed so the easing still
            // progresses.
            if (now <= _lastStepTime)
            {
                now = _lastStepTime + 0.016f;
            }

            float deltaTime = now - _lastStepTime;
            _lastStepTime = now;

            // A 0.016 s tick gives a length step of 0.064 and a colour step of about 0.089. A
            // sector growing from 0 to 30 reaches 1.92 on its first tick, and later ticks cover
            // less distance as the gap shrinks.
            float lengthStep = Mathf.Clamp01(deltaTime / LENGTH_ANIM_DURATION);
            float colorStep = Mathf.Clamp01(deltaTime / COLOR_ANIM_DURATION);

            bool needsMoreFrames = false;
            bool repaintNeeded = false;

            for (int index = 0; index < _sectors.Count; index++)
            {
                var sector = _sectors[index];
                bool sectorChanged = false;

                // Length counts as settled within 0.01 degrees.
                if (Mathf.Abs(sector.CurrentLength - sector.TargetLength) > LENGTH_EPSILON)
                {
                    var newLength = Mathf.Lerp(sector.CurrentLength, sector.TargetLength, lengthStep);
                    // Snap to target when within a small threshold to avoid endless micro animations near epsilon.
                    if (Mathf.Abs(newLength - sector.TargetLength) <= LENGTH_EPSILON)
                    {
                        newLength = sector.TargetLength;
                    }

                    sector.CurrentLength = newLength;
                    sectorChanged = true;
                    if (Mathf.Abs(sector.CurrentLength - sector.TargetLength) > LENGTH_EPSILON)
                    {
                        needsMoreFrames = true;
                    }
                }
                else if (!Mathf.Approximately(sector.CurrentLength, sector.TargetLength))
                {
                    // A gap smaller than LENGTH_EPSILON that is still not approximately equal is
                    // closed here so the stored length ends exactly on target.
                    sector.CurrentLength = sector.TargetLength;
                    sectorChanged = true;
                }

                // Same easing for colour, settling when ColorUtils.Difference reports 0.0025 or
                // less.
                if (ColorUtils.Difference(sector.CurrentColor, sector.TargetColor) > 0.0025f)
                {
                    var current = Color.Lerp(sector.CurrentColor, sector.TargetColor, colorStep);
                    if (ColorUtils.Difference(current, sector.TargetColor) <= 0.0025f)
                    {
                        current = sector.TargetColor;
                    }

                    sector.CurrentColor = current;
                    sectorChanged = true;
                    if (ColorUtils.Difference(sector.CurrentColor, sector.TargetColor) > 0.0025f)
                    {
                        needsMoreFrames = true;
                    }
                }
                else if (!ColorUtils.Approximately(sector.CurrentColor, sector.TargetColor))
                {
                    sector.CurrentColor = sector.TargetColor;
                    sectorChanged = true;
                }

                if (sectorChanged)
                {
                    repaintNeeded = true;
                }

                _sectors[index] = sector;
            }

            if (repaintNeeded)
            {
                MarkDirtyRepaint();
            }

            // False ends the timer through AnimationTick. Any later mutation starts it again
            // through RequestAnimation.
            return needsMoreFrames;
        }
    }
}
