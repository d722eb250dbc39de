/*
 * Draws a ring of evenly spaced radial ticks and colours runs of them as sectors to add,
 * highlight, activate, hide, remove and reset. Attribute setters parse angles, lengths and colours
 * into initial sector definitions. Public methods set target lengths and colours on a list of
 * SectorState structs, and a 16 ms scheduled step eases current values toward those targets and
 * drops sectors whose removal has finished. A repaint rebuilds per-tick ownership: transparent
 * parts reserve ticks, sectors stroke ticks by colour priority, base ticks fill the rest, and the
 * cursor tick goes last. CaptureState and ApplyState copy the sector list out and back in without
 * animation.
 */
using System;
using System.Collections.Generic;
using Libraries;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    // Radial element that discretises angles into fixed-size ticks.
    [UxmlElement]
    public partial class RadialTickSegmented : VisualElement
    {
        /// <summary>
        /// Tolerance in degrees for FindSectorIndex. An angle matches a sector only when it lies
        /// within 0.1° of the stored centre, so angle-based calls must pass the centre almost
        /// exactly.
        /// </summary>
        private const float ANGLE_MATCH_EPSILON = 0.1f;
        /// <summary>
        /// Each step lerps by elapsed time over this duration, so a 16 ms step closes about 12% of
        /// the remaining length gap (0.016 / 0.13 ≈ 0.123). This gives an ease-out rather than a
        /// fixed-time tween.
        /// </summary>
        private const float LENGTH_ANIM_DURATION = 0.13f;
        /// <summary>
        /// Colour uses the same scheme: a 16 ms step closes about 9% of the remaining colour gap
        /// (0.016 / 0.18).
        /// </summary>
        private const float COLOR_ANIM_DURATION = 0.18f;
        /// <summary>
        /// Lengths within this many degrees count as reached or as zero. Sweeps at or below it are
        /// not drawn, and sectors at or below it are dropped at once by an animated reset.
        /// </summary>
        private const float LENGTH_EPSILON = 0.01f;

        /// <summary>
        /// Priority written for ticks reserved by transparent parts. Sequential colour priorities
        /// are capped at this value, and only highlight (250) and active (255) exceed it, so only
        /// those two can stroke over another sector's transparent reservation.
        /// </summary>
        private const byte TRANSPARENT_CLAIM_PRIORITY = 240;
        
        /// <summary>
        /// Tick index of the cursor, kept in 0..TickCount-1 through WrapIndex.
        /// </summary>
        private int _cursorIndex;
        /// <summary>
        /// True when sector-length produced a mirrored multi-segment pattern;
        /// ParseSectorColorPattern then mirrors the colour list the same way.
        /// </summary>
        private bool _usingSymmetricPattern;
        /// <summary>
        /// Set by an animated Reset while sectors collapse. StepAnimation clears it and rebuilds
        /// the initial sectors once the list is empty.
        /// </summary>
        private bool _pendingAnimatedReset;
        /// <summary>
        /// Non-null while the repeating animation step is scheduled, so RequestAnimation never
        /// schedules a second one.
        /// </summary>
        private IVisualElementScheduledItem _animationSchedule;
        /// <summary>
        /// Time.unscaledTime of the previous animation step, used to compute each step's elapsed
        /// time.
        /// </summary>
        private float _lastStepTime;

        private float _stepDeg = 3f;
        private float _tickWidth = 3.3f;
        private Color _baseTickColor = new Color(1f, 1f, 1f, 0.2f);
        private bool _showCursor = true;
        private Color _cursorColor = Color.white;
        private bool _hasCursor = true;

        /// <summary>
        /// Directions and tick angles depend only on the step. Points also depend on the radii, so
        /// a radius change invalidates just the points.
        /// </summary>
        private bool _dirCacheDirty = true;
        private bool _pointsCacheDirty = true;
        /// <summary>
        /// Unit direction per tick. It starts straight up in element space, where y grows downward,
        /// and turns clockwise by StepDeg per index.
        /// </summary>
        private Vector2[] _dir = Array.Empty<Vector2>();
        /// <summary>
        /// Inner and outer end points of each tick, as offsets from the content centre.
        /// </summary>
        private Vector2[] _innerPts = Array.Empty<Vector2>();
        private Vector2[] _outerPts = Array.Empty<Vector2>();
        /// <summary>
        /// Normalised angle of each tick, in the frame where 0° points right. CollectTickIndices
        /// tests these angles against a range.
        /// </summary>
        private float[] _tickAngles = Array.Empty<float>();
        /// <summary>
        /// Scratch list reused by CollectTickIndices for the range currently being drawn.
        /// </summary>
        private readonly List<int> _tickIndexBuffer = new List<int>();
        /// <summary>
        /// Rebuilt on every repaint: the list index of the sector that last painted or claimed each
        /// tick, or -1. Base ticks are drawn only where it stays -1.
        /// </summary>
        private int[] _tickOwners = Array.Empty<int>();
        /// <summary>
        /// Priority of the colour that owns each tick. A new stroke may overpaint another sector's
        /// tick only with a strictly higher priority.
        /// </summary>
        private byte[] _tickOwnerPriorities = Array.Empty<byte>();
        /// <summary>
        /// True where a tick is reserved by a transparent part and no stroke has replaced it since;
        /// the cursor is hidden on such ticks.
        /// </summary>
        private bool[] _transparentTickClaims = Array.Empty<bool>();
        /// <summary>
        /// Priority per packed 32-bit ARGB colour. UpdateColorPriorityCache rebuilds it, and
        /// GetColorPriority adds unseen colours at priority 1.
        /// </summary>
        private readonly Dictionary<uint, byte> _colorPriorityLookup = new Dictionary<uint, byte>();

        private float _innerRadius = 140.5f;
        private float _outerRadius = 191.5f;
        /// <summary>
        /// Raw sector-color text. It is parsed into _sectorColor and, when a segment pattern
        /// exists, into _segmentColors.
        /// </summary>
        private string _sectorColorRaw = string.Empty;
        private Color _sectorColor = new Color(0.12f, 0.12f, 0.12f, 1f);
        private Color _highlightColor = new Color(0.6f, 0.6f, 0.6f, 1f);
        private Color _activeColor = Color.white;
        /// <summary>
        /// Raw attribute strings are kept so the setters can skip all work when the text is
        /// unchanged.
        /// </summary>
        private string _sectorAnglesRaw = string.Empty;
        private string _sectorLengthRaw = string.Empty;
        /// <summary>
        /// Length of each sector in degrees when there is no segment pattern. A single
        /// sector-length value replaces it, and a multi-value pattern sets it to the pattern total.
        /// </summary>
        private float _sectorLength = 30f;
        /// <summary>
        /// Fraction of the sweep given to each segment, summing to about 1. When empty, sectors are
        /// drawn in one colour.
        /// </summary>
        private float[] _segmentFractions = Array.Empty<float>();
        /// <summary>
        /// Sum of the mirrored raw pattern values, clamped to 0..360. It is the sector length while
        /// a pattern exists.
        /// </summary>
        private float _segmentTotalLength = 30f;
        /// <summary>
        /// Per-segment palette expanded to the pattern length, or empty when sector-color lists no
        /// colours.
        /// </summary>
        private Color[] _segmentColors = Array.Empty<Color>();

        /// <summary>
        /// Sectors the element starts with and returns to on Reset, built from the attributes by
        /// RebuildFromAttributes.
        /// </summary>
        private readonly List<SectorDefinition> _initialDefinitions = new List<SectorDefinition>();
        /// <summary>
        /// Live sectors in drawing order. Public methods address them by list index, and that index
        /// shifts when an earlier sector is removed.
        /// </summary>
        private readonly List<SectorState> _sectors = new List<SectorState>();
        /// <summary>
        /// Ids of sectors added through AddSector, in insertion order; UndoLastAddedSector pops
        /// from the end.
        /// </summary>
        private readonly List<int> _runtimeSectorOrder = new List<int>();
        /// <summary>
        /// List indexes whose removal finished during the current animation step. They are removed
        /// highest first after the loop.
        /// </summary>
        private readonly List<int> _pendingRemoval = new List<int>();
        /// <summary>
        /// Ids start at 1. FindSectorIndexById and RemoveRuntimeTracking treat zero and negative
        /// ids as no sector.
        /// </summary>
        private int _nextSectorId = 1;
        /// <summary>
        /// List index of the single tracked active sector, or -1. Because it is an index rather
        /// than an id, CompleteRemoval shifts it when earlier sectors go.
        /// </summary>
        private int _activeSectorIndex = -1;
        
        // === Attributes ===
        [UxmlAttribute("step-deg"), Min(0.0001f)]
        public float StepDeg
        {
            get => _stepDeg;
            set
            {
                // Clamped to a tiny positive step so TickCount never divides by zero. A change
                // invalidates directions, angles and points.
                float v = Mathf.Max(0.0001f, value);
                if (Mathf.Approximately(_stepDeg, v))
                {
                    return;
                }

                _stepDeg = v;
                InvalidateTickCache();
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute("tick-width"), Min(0f)]
        public float TickWidth
        {
            get => _tickWidth;
            set
            {
                // Width affects only strokes, so no cache is rebuilt.
                float v = Mathf.Max(0f, value);
                if (Mathf.Approximately(_tickWidth, v))
                {
                    return;
                }

                _tickWidth = v;
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute("base-tick-color")]
        public Color BaseTickColor
        {
            get => _baseTickColor;
            set
            {
                if (_baseTickColor.Equals(value))
                {
                    return;
                }

                _baseTickColor = value;
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute("show-cursor")]
        public bool ShowCursor
        {
            get => _showCursor;
            set
            {
                if (_showCursor == value)
                {
                    return;
                }

                _showCursor = value;
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute("cursor-color")]
        public Color CursorColor
        {
            get => _cursorColor;
            set
            {
                if (_cursorColor.Equals(value))
                {
                    return;
                }

                _cursorColor = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Ceiling of 360 / step, at least 1. A 3° step gives 120 ticks. A 7° step gives 52, with
        /// the last at tick angle 267 and a 3° gap before the first.
        /// </summary>
        private int TickCount => Mathf.Max(1, Mathf.CeilToInt(360f / Mathf.Max(0.0001f, _stepDeg)));

        [UxmlAttribute("inner-radius"), Min(0f)]
        public float InnerRadius
        {
            get => _innerRadius;
            set
            {
                float v = Mathf.Max(0f, value);
                if (Mathf.Approximately(_innerRadius, v))
                {
                    return;
                }

                _innerRadius = v;
                // Keeps outer at or above inner by raising the outer radius. OuterRadius does the
                // reverse, so the last value set wins.
                if (_outerRadius < _innerRadius)
                {
                    _outerRadius = _innerRadius;
                }

                InvalidatePointsCache();
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute("outer-radius"), Min(0f)]
        public float OuterRadius
        {
            get => _outerRadius;
            set
            {
                float v = Mathf.Max(0f, value);
                if (Mathf.Approximately(_outerRadius, v))
                {
                    return;
                }

                _outerRadius = v;
                if (_outerRadius < _innerRadius)
                {
                    _innerRadius = _outerRadius;
                }

                InvalidatePointsCache();
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute("sector-color")]
        public string SectorColor
        {
            get => _sectorColorRaw;
            set
            {
                string newValue = value ?? string.Empty;
                if (string.Equals(_sectorColorRaw, newValue, StringComparison.Ordinal))
                {
                    return;
                }

                // Segment counts before and after parsing decide between a full rebuild and a
                // palette refresh.
                int previousCount = _segmentFractions.Length;

                _sectorColorRaw = newValue;
                // True when the sector colour or the expanded segment palette changed.
                bool patternChanged = ParseSectorColorPattern();
                
                if (_segmentFractions.Length != previousCount)
                {
                    RebuildFromAttributes();
                    return;
                }

                // Each sector holds its own colour array, so the new palette is pushed into every
                // definition and live sector that has segments.
                if (patternChanged && _segmentFractions.Length > 0)
                {
                    RefreshSegmentPalettes();
                }
                
                // Current colours snap rather than animate, so the change shows on the next
                // repaint.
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
                // Priorities are re-registered so the new highlight colour gets 250. Every visible
                // sector then snaps to its resolved colour.
                UpdateColorPriorityCache(null);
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
                // Same as HighlightColor, with the active colour registered at priority 255.
                UpdateColorPriorityCache(null);
                RefreshAllColorTargets(true);
            }
        }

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

                // Any change rebuilds the initial definitions and replaces all live sectors
                // without animation, runtime ones included.
                _sectorAnglesRaw = value ?? string.Empty;
                RebuildFromAttributes();
            }
        }

        [UxmlAttribute("sector-length")]
        public string SectorLength
        {
            get => _sectorLengthRaw;
            set
            {
                string newValue = value ?? string.Empty;
                if (string.Equals(_sectorLengthRaw, newValue, StringComparison.Ordinal))
                {
                    return;
                }

                _sectorLengthRaw = newValue;
                // Lengths are parsed before colours because colour parsing depends on the segment
                // count and the mirroring mode.
                ParseSectorLengthPattern();
                ParseSectorColorPattern();
                RebuildFromAttributes();
            }
        }
        // === Public API ============================================================

        public int SectorsCount => _sectors.Count;

        /// <summary>
        /// Registers the repaint callback and seeds colour priorities, so highlight and active
        /// colours rank highest before any sector exists.
        /// </summary>
        public RadialTickSegmented()
        {
            // Keep mouse events targeting parent element
            pickingMode = PickingMode.Ignore;

            generateVisualContent += OnGenerateVisualContent;
            UpdateColorPriorityCache(null);
        }

        /// <summary>
        /// Copies each sector's logical fields. Current length and colour and the Removing flag are
        /// left out, so a sector captured mid-animation restores at its full logical length. The
        /// segment arrays are assigned by reference, so the snapshot shares them with the live
        /// sector.
        /// </summary>
        public State CaptureState()
        {
            SectorSnapshot[] sectorSnapshots = new SectorSnapshot[_sectors.Count];
            for (int i = 0; i < _sectors.Count; i++)
            {
                SectorState sector = _sectors[i];
                sectorSnapshots[i] = new SectorSnapshot
                {
                    Id = sector.Id,
                    CenterDeg = sector.CenterDeg,
                    LengthDeg = sector.LengthDeg,
                    Highlighted = sector.Highlighted,
                    Active = sector.Active,
                    Hidden = sector.Hidden,
                    IsRuntime = sector.IsRuntime,
                    SegmentFractions = sector.SegmentFractions,
                    SegmentColors = sector.SegmentColors,
                    HasCustomSegmentColors = sector.HasCustomSegmentColors
                };
            }

            // RuntimeOrder is copied into a new array, so later AddSector or undo calls do not
            // change the captured order.
            return new State
            {
                Sectors = sectorSnapshots,
                RuntimeOrder = _runtimeSectorOrder.ToArray(),
                ActiveSectorIndex = _activeSectorIndex,
                CursorIndex = _cursorIndex,
                HasCursor = _hasCursor
            };
        }

        public void ApplyState(in State state)
        {
            // Animation and pending work are stopped first, so no scheduled step runs against the
            // list while it is rebuilt.
            StopAnimationSchedule();
            _pendingAnimatedReset = false;
            _pendingRemoval.Clear();
            _sectors.Clear();
            _runtimeSectorOrder.Clear();
            _activeSectorIndex = -1;
            _nextSectorId = 1;

            // A null sector array leaves the element empty, with ids restarting at 1.
            if (state.Sectors != null)
            {
                int maxId = 0;
                for (int s = 0; s < state.Sectors.Length; s++)
                {
                    SectorSnapshot snapshot = state.Sectors[s];
                    // Colours are recomputed from the element's current active, highlight and
                    // sector colours rather than read from the snapshot. Lengths are set directly
                    // with no animation.
                    float center = MathUtils.NormalizeAngle(snapshot.CenterDeg);
                    float length = Mathf.Clamp(snapshot.LengthDeg, 0f, 360f);
                    bool hidden = snapshot.Hidden;
                    // Hidden sectors drop their highlight and active flags.
                    bool highlighted = !hidden && snapshot.Highlighted;
                    bool active = !hidden && snapshot.Active;

                    bool hasSegments = snapshot.SegmentFractions is { Length: > 0 };

                    Color color = ResolveColor(active, highlighted, hasSegments);

                    if (hidden)
                    {
                        color = ColorUtils.FadeOut(color);
                    }

                    // Hidden sectors come back collapsed and with a faded colour, matching what
                    // HideSector leaves.
                    float currentLength = hidden ? 0f : length;

                    _sectors.Add(new SectorState
                    {
                        Id = snapshot.Id,
                        CenterDeg = center,
                        LengthDeg = length,
                        CurrentLength = currentLength,
                        TargetLength = currentLength,
                        CurrentColor = color,
                        TargetColor = color,
                        Highlighted = highlighted,
                        Active = active,
                        Hidden = hidden,
                        Removing = false,
                        IsRuntime = snapshot.IsRuntime,
                        SegmentFractions = snapshot.SegmentFractions,
                        SegmentColors = snapshot.SegmentColors,
                        HasCustomSegmentColors = snapshot.HasCustomSegmentColors
                    });

                    if (snapshot.Id > maxId)
                    {
                        maxId = snapshot.Id;
                    }
                }

                // The next id follows the largest restored id, so new sectors never reuse one.
                // With ids 1, 4 and 2, the next AddSector gets id 5.
                _nextSectorId = maxId + 1;
            }

            // Only ids that still exist are kept. With no recorded order, runtime sectors are
            // queued for undo in list order.
            if (state.RuntimeOrder is { Length: > 0 })
            {
                for (int r = 0; r < state.RuntimeOrder.Length; r++)
                {
                    int id = state.RuntimeOrder[r];
                    if (FindSectorIndexById(id) >= 0)
                    {
                        _runtimeSectorOrder.Add(id);
                    }
                }
            }
            else
            {
                for (int s = 0; s < _sectors.Count; s++)
                {
                    if (_sectors[s].IsRuntime)
                    {
                        _runtimeSectorOrder.Add(_sectors[s].Id);
                    }
                }
            }

            // An out-of-range index leaves no active sector. An in-range index is taken as given,
            // without checking that sector's Active flag.
            if (state.ActiveSectorIndex >= 0 && state.ActiveSectorIndex < _sectors.Count)
            {
                _activeSectorIndex = state.ActiveSectorIndex;
            }

            // Wrapped to the current tick count, which may differ from the count at capture time.
            _cursorIndex = WrapIndex(state.CursorIndex);
            _hasCursor = state.HasCursor;

            UpdateColorPriorityCache(null);
            MarkDirtyRepaint();
        }

        /// <summary>
        /// The angle is measured clockwise from the top in degrees and rounded to the nearest tick.
        /// With a 3° step, 10° maps to tick 3, and 359° rounds to 120 and wraps to tick 0.
        /// </summary>
        public void SetCursor(float angleDeg)
        {
            _hasCursor = true;
            _cursorIndex = AngleToIndex(angleDeg);
            MarkDirtyRepaint();
        }

        /// <summary>
        /// Sector centres are stored in the tick-angle frame, where 0° points right and 90° points
        /// down. A sector added with AddSector(90) has centre 0 and is found here with 0.
        /// </summary>
        public void SetHighlight(float angleDeg, bool enabled)
        {
            int index = FindSectorIndex(angleDeg);
            SetHighlight(index, enabled);
        }

        public void SetHighlight(int index, bool enabled)
        {
            // The updater returns false for hidden or removing sectors, or when the flag already
            // matches. In that case nothing is written back and no animation is requested.
            if (!TryUpdateSector(index, (ref SectorState sector) =>
                {
                    if (!CanModify(sector) || sector.Highlighted == enabled)
                    {
                        return false;
                    }

                    sector.Highlighted = enabled;
                    sector.TargetColor = ResolveColor(sector);
                    return true;
                }))
            {
                return;
            }

            RequestAnimation();
        }

        public void SetActive(float angleDeg, bool enabled)
        {
            int index = FindSectorIndex(angleDeg);
            SetActive(index, enabled);
        }

        /// <summary>
        /// Enabling a sector first deactivates the previously tracked one, so at most one active
        /// sector is tracked. Enabling the sector that is already active changes nothing.
        /// </summary>
        public void SetActive(int index, bool enabled)
        {
            if (!TryGetSector(index, out SectorState sector) || sector.Removing)
            {
                return;
            }

            bool changed = false;
            if (enabled)
            {
                if (_activeSectorIndex != index)
                {
                    changed |= DeactivateSector(_activeSectorIndex);
                }

                if (TryUpdateSector(index, (ref SectorState current) =>
                    {
                        if (current.Active)
                        {
                            return false;
                        }

                        current.Active = true;
                        current.TargetColor = ResolveColor(current);
                        return true;
                    }))
                {
                    _activeSectorIndex = index;
                    changed = true;
                }
            }
            else
            {
                // Disabling clears the tracked index only when it points at this sector.
                changed |= DeactivateSector(index);
            }

            if (changed)
            {
                RequestAnimation();
            }
        }

        public void RemoveHighlights()
        {
            bool changed = false;
            for (int i = 0; i < _sectors.Count; i++)
            {
                if (TryUpdateSector(i, (ref SectorState sector) =>
                    {
                        if (!CanModify(sector) || !sector.Highlighted)
                        {
                            return false;
                        }

                        sector.Highlighted = false;
                        sector.TargetColor = ResolveColor(sector);
                        return true;
                    }))
                {
                    changed = true;
                }
            }

            if (changed)
            {
                RequestAnimation();
            }
        }

        public void RemoveActive()
        {
            // The tracked sector is cleared first. The sweep then also clears any Active flag on
            // an untracked sector, such as several active sectors restored by ApplyState.
            bool changed = DeactivateSector(_activeSectorIndex);
            for (int i = 0; i < _sectors.Count; i++)
            {
                if (TryUpdateSector(i, (ref SectorState sector) =>
                    {
                        if (!CanModify(sector) || !sector.Active)
                        {
                            return false;
                        }

                        sector.Active = false;
                        sector.TargetColor = ResolveColor(sector);
                        return true;
                    }))
                {
                    changed = true;
                }
            }

            if (changed)
            {
                RequestAnimation();
            }
        }

        public bool HideSector(float angleDeg)
        {
            int index = FindSectorIndex(angleDeg);
            return HideSector(index);
        }

        /// <summary>
        /// Hiding keeps the sector in the list but shrinks it to zero length and fades it. Drawing
        /// skips hidden sectors, and highlight and active calls ignore them.
        /// </summary>
        public bool HideSector(int index)
        {
            bool updated = TryUpdateSector(index, (ref SectorState sector) =>
            {
                if (!CanModify(sector) || sector.Hidden)
                {
                    return false;
                }

                sector.Highlighted = false;
                sector.Active = false;
                sector.Hidden = true;
                sector.Removing = false;
                sector.TargetLength = 0f;
                // The fade target is derived from the current colour, so a sector hidden
                // mid-transition fades from what is on screen.
                sector.TargetColor = ColorUtils.FadeOut(sector.CurrentColor);
                return true;
            });

            if (!updated)
            {
                return false;
            }

            // Hiding the tracked active sector leaves no active sector.
            if (_activeSectorIndex == index)
            {
                _activeSectorIndex = -1;
            }

            RequestAnimation();
            return true;
        }

        /// <summary>
        /// Subtracting 90 converts a clockwise-from-top angle into the stored tick-angle frame,
        /// matching SetCursor: AddSector(0) stores the same angle as tick 0. The sector starts at
        /// zero length and grows to the current sector length, using the current segment pattern
        /// and palette. Returns the new list index.
        /// </summary>
        public int AddSector(float centerDeg)
        {
            float length = Mathf.Clamp(ResolveSectorLength(), 0f, 360f);
            float offset = MathUtils.NormalizeAngle(centerDeg - 90f);

            float[] pattern = _segmentFractions;
            bool hasSegments = pattern.Length > 0;
            Color[] segmentColors = hasSegments
                ? BuildSegmentColorArray(pattern.Length, _segmentColors, _sectorColor)
                : Array.Empty<Color>();

            // Records whether sector-color supplied a palette rather than the fallback colour.
            // This decides whether UpdateColorPriorityCache registers the sector's segment
            // colours.
            bool hasCustomSegmentColors = _segmentColors.Length > 0;
            
            Color targetColor = ResolveColor(false, false, hasSegments);
            Color startColor = targetColor;
            // Starting at alpha 0 lets the colour fade in while the length grows. Until alpha
            // rises, the sweep only reserves its ticks.
            startColor.a = 0f;

            SectorState sector = new SectorState
            {
                Id = _nextSectorId++,
                CenterDeg = offset,
                LengthDeg = length,
                CurrentLength = 0f,
                TargetLength = length,
                CurrentColor = startColor,
                TargetColor = targetColor,
                Highlighted = false,
                Active = false,
                Hidden = false,
                Removing = false,
                IsRuntime = true,
                SegmentFractions = pattern,
                SegmentColors = segmentColors,
                HasCustomSegmentColors = hasCustomSegmentColors
            };

            _sectors.Add(sector);
            // Recorded so UndoLastAddedSector can find the newest sector.
            _runtimeSectorOrder.Add(sector.Id);

            RequestAnimation();
            return _sectors.Count - 1;
        }

        public bool RemoveSector(float angleDeg)
        {
            int index = FindSectorIndex(angleDeg);
            return RemoveSector(index);
        }

        /// <summary>
        /// A sector already removing reports success without restarting. A hidden sector is dropped
        /// at once because there is nothing left to animate. Any other sector collapses and fades,
        /// and StepAnimation removes it once both length and colour converge.
        /// </summary>
        public bool RemoveSector(int index)
        {
            if (index < 0 || index >= _sectors.Count)
            {
                return false;
            }

            SectorState sector = _sectors[index];
            if (sector.Removing)
            {
                return true;
            }

            if (sector.Hidden)
            {
                CompleteRemoval(index, sector);
                MarkDirtyRepaint();
                return true;
            }

            sector.Highlighted = false;
            sector.Active = false;
            sector.TargetLength = 0f;
            sector.Removing = true;
            sector.TargetColor = ColorUtils.FadeOut(sector.CurrentColor);
            // SectorState is a struct, so the modified copy must be written back into the list.
            _sectors[index] = sector;

            if (_activeSectorIndex == index)
            {
                _activeSectorIndex = -1;
            }

            // Runtime tracking is dropped now rather than when the animation ends, so
            // UndoLastAddedSector skips a sector already on its way out.
            if (sector.IsRuntime)
            {
                RemoveRuntimeTracking(sector.Id);
            }

            RequestAnimation();
            return true;
        }

        /// <summary>
        /// Walks the runtime order from newest to oldest, removing up to count sectors; a count
        /// below 1 means 1. Stale ids and sectors already removing are discarded without using a
        /// step. Returns whether any removal started.
        /// </summary>
        public bool UndoLastAddedSector(int count = 1)
        {
            int steps = Mathf.Max(1, count);
            bool any = false;

            while (steps > 0 && _runtimeSectorOrder.Count > 0)
            {
                int orderIndex = _runtimeSectorOrder.Count - 1;
                int sectorId = _runtimeSectorOrder[orderIndex];
                int sectorIndex = FindSectorIndexById(sectorId);

                if (sectorIndex < 0)
                {
                    _runtimeSectorOrder.RemoveAt(orderIndex);
                    continue;
                }

                if (_sectors[sectorIndex].Removing)
                {
                    _runtimeSectorOrder.RemoveAt(orderIndex);
                    continue;
                }

                if (RemoveSector(sectorIndex))
                {
                    any = true;
                    steps--;
                }
                else
                {
                    _runtimeSectorOrder.RemoveAt(orderIndex);
                }
            }

            return any;
        }

        /// <summary>
        /// A non-animated reset replaces all sectors with the initial ones at once. An animated
        /// reset collapses every sector, and StepAnimation rebuilds the initial sectors, growing
        /// from zero, once the list is empty. Repeated animated calls during that wait are ignored.
        /// </summary>
        public void Reset(bool animated = true)
        {
            if (!animated)
            {
                StopAnimationSchedule();
                _pendingAnimatedReset = false;
                RestoreFromInitialDefinitions(false);
                return;
            }

            if (_pendingAnimatedReset)
            {
                return;
            }

            _pendingAnimatedReset = true;
            _activeSectorIndex = -1;

            // Iterates backwards because CompleteRemoval removes by index and would otherwise
            // shift the sectors still to visit.
            for (int i = _sectors.Count - 1; i >= 0; i--)
            {
                SectorState sector = _sectors[i];
                // Sectors already removing keep their own animation and are removed by
                // StepAnimation as usual.
                if (sector.Removing)
                {
                    continue;
                }

                // Hidden or already collapsed sectors have nothing to animate and are removed
                // immediately.
                if (sector.Hidden || Mathf.Abs(sector.CurrentLength) <= LENGTH_EPSILON)
                {
                    CompleteRemoval(i, sector);
                    continue;
                }

                sector.Highlighted = false;
                sector.Active = false;
                sector.Hidden = false;
                sector.Removing = true;
                sector.TargetLength = 0f;
                sector.TargetColor = ColorUtils.FadeOut(sector.CurrentColor);
                _sectors[i] = sector;

                if (sector.IsRuntime)
                {
                    RemoveRuntimeTracking(sector.Id);
                }
            }

            // If nothing is left to animate, the rebuild happens now. StepAnimation returns at
            // once on an empty list and would never reach its reset branch.
            if (_sectors.Count == 0)
            {
                _pendingAnimatedReset = false;
                RestoreFromInitialDefinitions(true);
                return;
            }

            RequestAnimation();
        }

        // === Caches and sector helpers ==============================================

        private void InvalidateTickCache()
        {
            _dirCacheDirty = true;
            _pointsCacheDirty = true;
        }

        private void InvalidatePointsCache()
        {
            _pointsCacheDirty = true;
        }

        /// <summary>
        /// Rebuilds only when the step changed or the array sizes no longer match TickCount.
        /// Directions start at (0, -1) and are advanced by one fixed rotation matrix per tick
        /// instead of calling Cos and Sin for every index. Angles start at -90 and add the step, so
        /// with a 3° step tick 1 has angle -87 before normalising.
        /// </summary>
        private void EnsureDirCache()
        {
            int count = TickCount;
            if (!_dirCacheDirty && _dir.Length == count && _tickAngles.Length == count)
            {
                return;
            }

            ArrayUtils.EnsureSize(ref _dir, count);
            ArrayUtils.EnsureSize(ref _tickAngles, count);

            float startRad = -Mathf.PI * 0.5f;
            float angleDeg = -90f;
            float stepRad = Mathf.Deg2Rad * _stepDeg;
            float cos = Mathf.Cos(stepRad);
            float sin = Mathf.Sin(stepRad);
            Vector2 direction = new Vector2(Mathf.Cos(startRad), Mathf.Sin(startRad));

            for (int i = 0; i < count; i++)
            {
                _dir[i] = direction;
                _tickAngles[i] = MathUtils.NormalizeAngle(angleDeg);

                float x = direction.x * cos - direction.y * sin;
                float y = direction.x * sin + direction.y * cos;
                direction = new Vector2(x, y);
                angleDeg += _stepDeg;
            }

            _dirCacheDirty = false;
            // New directions make the cached points stale.
            _pointsCacheDirty = true;
        }

        /// <summary>
        /// Points are the directions scaled by the smaller and the larger radius, so a reversed
        /// pair still draws from inner to outer.
        /// </summary>
        private void EnsurePointsCache()
        {
            EnsureDirCache();

            int count = TickCount;
            if (!_pointsCacheDirty && _innerPts.Length == count && _outerPts.Length == count)
            {
                return;
            }

            ArrayUtils.EnsureSize(ref _innerPts, count);
            ArrayUtils.EnsureSize(ref _outerPts, count);

            float inner = Mathf.Min(_innerRadius, _outerRadius);
            float outer = Mathf.Max(_innerRadius, _outerRadius);
            for (int i = 0; i < count; i++)
            {
                Vector2 direction = _dir[i];
                _innerPts[i] = direction * inner;
                _outerPts[i] = direction * outer;
            }

            _pointsCacheDirty = false;
        }

        private bool TryGetSector(int index, out SectorState sector)
        {
            if (index < 0 || index >= _sectors.Count)
            {
                sector = default;
                return false;
            }

            sector = _sectors[index];
            return true;
        }

        /// <summary>
        /// Passes a copy of the sector to the updater by ref and stores it back only when the
        /// updater reports a change. An out-of-range index returns false without calling the
        /// updater.
        /// </summary>
        private bool TryUpdateSector(int index, SectorUpdater updater)
        {
            if (!TryGetSector(index, out SectorState sector))
            {
                return false;
            }

            if (!updater(ref sector))
            {
                return false;
            }

            _sectors[index] = sector;
            return true;
        }

        /// <summary>
        /// Clears the Active flag and recomputes the target colour. Returns false for an invalid
        /// index or a sector that was not active, and releases the tracked index only when it
        /// points here.
        /// </summary>
        private bool DeactivateSector(int index)
        {
            if (!TryUpdateSector(index, (ref SectorState sector) =>
                {
                    if (!sector.Active)
                    {
                        return false;
                    }

                    sector.Active = false;
                    sector.TargetColor = ResolveColor(sector);
                    return true;
                }))
            {
                return false;
            }

            if (_activeSectorIndex == index)
            {
                _activeSectorIndex = -1;
            }

            return true;
        }
        
        /// <summary>
        /// Reparses both patterns, then builds definitions from sector-angles. Two or more angles
        /// give one sector per angle, a single angle starts an evenly spaced ring there, and no
        /// angles give no sectors. Live sectors are then replaced without animation.
        /// </summary>
        private void RebuildFromAttributes()
        {
            ParseSectorLengthPattern();
            ParseSectorColorPattern();
            
            _initialDefinitions.Clear();

            List<float> offsets = StringUtils.ParseFloatList(_sectorAnglesRaw);
            float length = Mathf.Clamp(ResolveSectorLength(), 0f, 360f);

            switch (offsets.Count)
            {
                case > 1:
                {
                    for (int i = 0; i < offsets.Count; i++)
                    {
                        // With a zero length every listed angle is skipped.
                        if (length <= 0f)
                        {
                            continue;
                        }

                        float center = MathUtils.NormalizeAngle(offsets[i]);
                        AddInitialDefinition(center, length);
                    }
                    break;
                }
                case 1:
                {
                    float offset = offsets.Count == 1 ? MathUtils.NormalizeAngle(offsets[0]) : 0f;
                    GenerateSequentialDefinitions(offset, length);
                    break;
                }
            }

            StopAnimationSchedule();
            _pendingAnimatedReset = false;
            RestoreFromInitialDefinitions(false);
        }

        /// <summary>
        /// Clears ids and undo order, then recreates every definition with a positive length as a
        /// non-runtime sector, with ids from 1. An animated restore starts each sector at zero
        /// length and alpha so it grows in; otherwise sectors appear at full size.
        /// </summary>
        private void RestoreFromInitialDefinitions(bool animated)
        {
            _runtimeSectorOrder.Clear();
            _nextSectorId = 1;
            _sectors.Clear();

            foreach (SectorDefinition definition in _initialDefinitions)
            {
                float length = Mathf.Clamp(definition.LengthDeg, 0f, 360f);
                if (length <= 0f)
                {
                    continue;
                }

                float[] pattern = definition.SegmentFractions;
                Color[] segmentColors = definition.SegmentColors;
                bool hasSegments = pattern.Length > 0;
                Color targetColor = ResolveColor(false, false, hasSegments);
                Color currentColor = targetColor;

                if (animated)
                {
                    currentColor.a = 0f;
                }

                float currentLength = animated ? 0f : length;

                _sectors.Add(new SectorState
                {
                    Id = _nextSectorId++,
                    CenterDeg = MathUtils.NormalizeAngle(definition.CenterDeg),
                    LengthDeg = length,
                    CurrentLength = currentLength,
                    TargetLength = length,
                    CurrentColor = currentColor,
                    TargetColor = targetColor,
                    Highlighted = false,
                    Active = false,
                    Hidden = false,
                    Removing = false,
                    IsRuntime = false,
                    SegmentFractions = pattern,
                    SegmentColors = segmentColors,
                    HasCustomSegmentColors = definition.HasCustomSegmentColors
                });
            }

            // No restored sector is active.
            _activeSectorIndex = -1;

            // An animated restore that produced no sectors falls through to a plain repaint.
            if (animated && _sectors.Count > 0)
            {
                RequestAnimation();
                return;
            }

            MarkDirtyRepaint();
        }

        /// <summary>
        /// Returns the first sector in list order whose centre is within ANGLE_MATCH_EPSILON of the
        /// angle. Mathf.DeltaAngle handles the wrap, so 359.95 matches a centre of 0.
        /// </summary>
        private int FindSectorIndex(float angleDeg)
        {
            if (_sectors.Count == 0)
            {
                return -1;
            }

            float target = MathUtils.NormalizeAngle(angleDeg);
            for (int i = 0; i < _sectors.Count; i++)
            {
                float delta = Mathf.Abs(Mathf.DeltaAngle(_sectors[i].CenterDeg, target));
                if (delta <= ANGLE_MATCH_EPSILON)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Linear search by id; ids of zero or less never match.
        /// </summary>
        private int FindSectorIndexById(int sectorId)
        {
            if (sectorId <= 0)
            {
                return -1;
            }

            for (int i = 0; i < _sectors.Count; i++)
            {
                if (_sectors[i].Id == sectorId)
                {
                    return i;
                }
            }

            return -1;
        }
        
        // === Drawing logic ================================================

        private void OnGenerateVisualContent(MeshGenerationContext context)
        {
            // A non-positive outer radius draws nothing.
            if (_outerRadius <= 0f)
            {
                return;
            }

            EnsurePointsCache();

            // Ownership is rebuilt on every repaint. The first pass reserves ticks under
            // transparent parts, the second strokes visible parts by priority, base ticks fill
            // whatever nobody owns, and the cursor goes on top.
            ResetTickOwnership();

            Painter2D painter = context.painter2D;
            // Butt caps end each tick exactly at the two radii.
            painter.lineCap = LineCap.Butt;
            // Tick points are offsets from the content rectangle's centre, so radii are in the
            // element's local pixels.
            Vector2 center = contentRect.center;

            int sectorCount = _sectors.Count;
            if (sectorCount > 0)
            {
                for (int i = 0; i < sectorCount; i++)
                {
                    SectorState sector = _sectors[i];
                    if (sector.Hidden)
                    {
                        continue;
                    }

                    float sweep = Mathf.Clamp(sector.CurrentLength, 0f, 360f);
                    if (sweep <= LENGTH_EPSILON)
                    {
                        continue;
                    }

                    // Reserving first stops another sector with an ordinary colour from taking a
                    // transparent sector's ticks. Only highlight and active priorities exceed the
                    // reservation, and base ticks stay hidden under it.
                    ReserveTransparentSegments(painter, center, sector, sweep, i);
                }

                for (int i = 0; i < sectorCount; i++)
                {
                    SectorState sector = _sectors[i];
                    if (sector.Hidden)
                    {
                        continue;
                    }

                    float sweep = Mathf.Clamp(sector.CurrentLength, 0f, 360f);
                    if (sweep <= LENGTH_EPSILON)
                    {
                        continue;
                    }

                    // Segmented sectors paint segment by segment and then an overlay. Other
                    // sectors paint their whole sweep in the current colour, and a fully
                    // transparent colour turns the call into a claim-only pass.
                    if (HasSegmentPattern(sector))
                    {
                        DrawSegmentedSweep(painter, center, sector, sweep, i);
                        continue;
                    }

                    DrawTickRange(painter, center, sector.CenterDeg - sweep * 0.5f, sector.CenterDeg + sweep * 0.5f, sector.CurrentColor, i, true, sector.CurrentColor.a <= 0f);
                }
            }

            DrawBaseTicks(painter, center);

            DrawCursor(painter, center);
        }

        /// <summary>
        /// Collects every unowned tick into one path and strokes it once. A transparent base colour
        /// skips the work entirely.
        /// </summary>
        private void DrawBaseTicks(Painter2D painter, Vector2 center)
        {
            if (_baseTickColor.a <= 0f)
            {
                return;
            }

            int tickCount = TickCount;
            if (tickCount <= 0)
            {
                return;
            }

            // Width is kept above zero, as for all strokes here.
            float width = Mathf.Max(0.0001f, _tickWidth);
            bool triggered = false;

            for (int i = 0; i < tickCount; i++)
            {
                if (i < _tickOwners.Length && _tickOwners[i] >= 0)
                {
                    continue;
                }

                if (!triggered)
                {
                    painter.strokeColor = _baseTickColor;
                    painter.lineWidth = width;
                    painter.BeginPath();
                    triggered = true;
                }

                painter.MoveTo(center + _innerPts[i]);
                painter.LineTo(center + _outerPts[i]);
            }

            if (triggered)
            {
                painter.Stroke();
            }
        }

        /// <summary>
        /// Resizes the three per-tick arrays to TickCount and clears them to no owner, priority 0
        /// and no transparent claim.
        /// </summary>
        private void ResetTickOwnership()
        {
            int count = TickCount;
            if (count <= 0)
            {
                if (_tickOwners.Length != 0)
                {
                    _tickOwners = Array.Empty<int>();
                }

                if (_tickOwnerPriorities.Length != 0)
                {
                    _tickOwnerPriorities = Array.Empty<byte>();
                }

                if (_transparentTickClaims.Length != 0)
                {
                    _transparentTickClaims = Array.Empty<bool>();
                }

                return;
            }

            ArrayUtils.EnsureSize(ref _tickOwners, count);
            ArrayUtils.EnsureSize(ref _tickOwnerPriorities, count);
            ArrayUtils.EnsureSize(ref _transparentTickClaims, count);

            for (int i = 0; i < count; i++)
            {
                _tickOwners[i] = -1;
                _tickOwnerPriorities[i] = 0;
                _transparentTickClaims[i] = false;
            }
        }

        /// <summary>
        /// Reserves, without stroking, the ticks under any segment whose palette colour is
        /// transparent. For an unsegmented sector it reserves the whole sweep when the current
        /// colour is transparent, as when AddSector starts it at alpha 0. Segment boundaries are
        /// laid out as in DrawSegmentedSweep, so the reserved ticks match.
        /// </summary>
        private void ReserveTransparentSegments(Painter2D painter, Vector2 center, in SectorState sector, float sweep, int sectorIndex)
        {
            if (HasSegmentPattern(sector))
            {
                float[] fractions = sector.SegmentFractions;
                if (fractions == null || fractions.Length == 0)
                {
                    return;
                }

                float cursor = sector.CenterDeg - sweep * 0.5f;
                Color[] colors = sector.SegmentColors ?? Array.Empty<Color>();
                int colorCount = colors.Length;

                for (int segmentIndex = 0; segmentIndex < fractions.Length; segmentIndex++)
                {
                    float fraction = Mathf.Max(0f, fractions[segmentIndex]);
                    if (fraction <= 0f)
                    {
                        continue;
                    }

                    float segment = sweep * fraction;
                    if (segment <= LENGTH_EPSILON)
                    {
                        continue;
                    }

                    // Segments past the end of the palette reuse its last colour; with no palette,
                    // segments use the sector colour.
                    Color color = colorCount > 0 ? colors[Mathf.Min(segmentIndex, colorCount - 1)] : _sectorColor;
                    if (color.a <= 0f)
                    {
                        float start = cursor;
                        float end = start + segment;
                        DrawTickRange(painter, center, start, end, color, sectorIndex, false, true);
                    }

                    cursor += segment;
                }

                return;
            }

            if (sector.CurrentColor.a <= 0f)
            {
                DrawTickRange(painter, center, sector.CenterDeg - sweep * 0.5f, sector.CenterDeg + sweep * 0.5f, sector.CurrentColor, sectorIndex, true, true);
            }
        }

        /// <summary>
        /// Draws each visible segment without self override, so where segments of the same sector
        /// meet, the first keeps the shared tick. It then overlays the whole sweep in the sector's
        /// current colour with self override. Idle segmented sectors resolve to Color.clear, so
        /// only a highlight or active colour produces the overlay.
        /// </summary>
        private void DrawSegmentedSweep(Painter2D painter, Vector2 center, in SectorState sector, float sweep, int sectorIndex)
        {
            float[] fractions = sector.SegmentFractions;
            if (fractions == null || fractions.Length == 0)
            {
                // With no fractions, the sweep falls back to a single-colour draw.
                DrawTickRange(painter, center, sector.CenterDeg - sweep * 0.5f, sector.CenterDeg + sweep * 0.5f, sector.CurrentColor, sectorIndex, true, sector.CurrentColor.a <= 0f);
                return;
            }

            float segmentStart = sector.CenterDeg - sweep * 0.5f;
            float cursor = segmentStart;
            Color[] colors = sector.SegmentColors ?? Array.Empty<Color>();
            int colorCount = colors.Length;

            for (int segmentIndex = 0; segmentIndex < fractions.Length; segmentIndex++)
            {
                float fraction = Mathf.Max(0f, fractions[segmentIndex]);
                if (fraction <= 0f)
                {
                    continue;
                }

                // Segments scale with the current sweep, so they grow in proportion during
                // animation. Example: a 90° sweep centred on 0 with fractions 1/9, 2/9, 3/9, 2/9,
                // 1/9 gives the ranges -45..-35, -35..-15, -15..15, 15..35 and 35..45.
                float segment = sweep * fraction;
                if (segment <= LENGTH_EPSILON)
                {
                    continue;
                }

                float start = cursor;
                float end = start + segment;
                Color color = colorCount > 0 ? colors[Mathf.Min(segmentIndex, colorCount - 1)] : _sectorColor;

                // Transparent segments were reserved in the first pass, so only visible segments
                // are stroked here.
                if (color.a > 0f)
                {
                    DrawTickRange(painter, center, start, end, color, sectorIndex, false);
                }

                cursor += segment;
            }

            if (sector.CurrentColor.a > 0f)
            {
                // The overlay may repaint this sector's own segment ticks because self override is
                // allowed.
                DrawTickRange(painter, center, segmentStart, segmentStart + sweep, sector.CurrentColor, sectorIndex, true);
            }
        }

        /// <summary>
        /// The cursor is a single tick stroked in the cursor colour over whatever is there, except
        /// on a tick reserved by a transparent part. The painter's previous line width is restored
        /// afterwards.
        /// </summary>
        private void DrawCursor(Painter2D painter, Vector2 center)
        {
            if (!_showCursor || !_hasCursor)
            {
                return;
            }

            if (_cursorColor.a <= 0f)
            {
                return;
            }

            int tickCount = TickCount;
            if (tickCount <= 0)
            {
                return;
            }

            // Wrapping guards against an index set for a larger tick count before StepDeg changed.
            int index = WrapIndex(_cursorIndex);
            if (index < 0 || index >= tickCount)
            {
                return;
            }

            if (index < _transparentTickClaims.Length && _transparentTickClaims[index])
            {
                return;
            }

            float previousWidth = painter.lineWidth;
            painter.strokeColor = _cursorColor;
            painter.lineWidth = Mathf.Max(0.0001f, _tickWidth);
            painter.BeginPath();
            painter.MoveTo(center + _innerPts[index]);
            painter.LineTo(center + _outerPts[index]);
            painter.Stroke();
            painter.lineWidth = previousWidth;
        }

        /// <summary>
        /// Strokes the ticks in the range that this call may take and records this sector as their
        /// owner. A tick can be taken if it is unowned, if this sector already owns it and self
        /// override is allowed, or if this stroke's priority is strictly higher than the owner's.
        /// Claim-only or transparent calls never stroke; a claim-only call writes priority 240. All
        /// taken ticks go into one path, stroked once.
        /// </summary>
        private void DrawTickRange(Painter2D painter, Vector2 center, float startDeg, float endDeg, Color color, int sectorIndex, bool allowSelfOverride, bool claimOnly = false)
        {
            bool shouldStroke = !(claimOnly || color.a <= 0f);
            CollectTickIndices(startDeg, endDeg);
            if (_tickIndexBuffer.Count == 0)
            {
                return;
            }

            int tickCount = TickCount;

            float width = shouldStroke ? Mathf.Max(0.0001f, _tickWidth) : 0f;
            bool triggered = false;

            // Example: if two palette colours have priorities 1 and 2, a priority-2 stroke takes a
            // tick that another sector owns at priority 1, but not the reverse. A highlight stroke
            // at 250 takes both.
            byte priority = shouldStroke
                ? GetColorPriority(color)
                : (byte)(claimOnly ? TRANSPARENT_CLAIM_PRIORITY : 0);

            for (int i = 0; i < _tickIndexBuffer.Count; i++)
            {
                int tickIndex = _tickIndexBuffer[i];

                if (tickIndex < 0 || tickIndex >= tickCount)
                {
                    continue;
                }
                
                int owner = _tickOwners[tickIndex];
                byte ownerPriority = tickIndex < _tickOwnerPriorities.Length ? _tickOwnerPriorities[tickIndex] : (byte)0;
    
                // Transparent calls that are not claim-only carry priority 0, so they take only
                // unowned ticks or, with self override, their own.
                bool canPaint = owner < 0 ||
                                (allowSelfOverride && owner == sectorIndex) ||
                                (shouldStroke && priority > ownerPriority);
    
                if (!canPaint)
                {
                    continue;
                }

                if (shouldStroke)
                {
                    if (!triggered)
                    {
                        painter.strokeColor = color;
                        painter.lineWidth = width;
                        painter.BeginPath();
                        triggered = true;
                    }

                    painter.MoveTo(center + _innerPts[tickIndex]);
                    painter.LineTo(center + _outerPts[tickIndex]);
                }

                // Claim-only calls also record ownership, which is what keeps base ticks from
                // showing beneath transparent parts.
                _tickOwners[tickIndex] = sectorIndex;
                if (tickIndex < _tickOwnerPriorities.Length)
                {
                    _tickOwnerPriorities[tickIndex] = priority;
                }

                if (tickIndex < _transparentTickClaims.Length)
                {
                    // A stroke clears any earlier transparent reservation so the cursor can show
                    // there again; a claim-only call sets the reservation.
                    _transparentTickClaims[tickIndex] = claimOnly && !shouldStroke;
                }
            }

            if (triggered)
            {
                painter.Stroke();
            }
        }

        /// <summary>
        /// Fills _tickIndexBuffer with the ticks whose angle lies in the range, inclusive at both
        /// ends, so adjacent sectors share a boundary tick. Of the two, the sector drawn first
        /// keeps that tick unless the other has the higher priority. With a 3° step, the range
        /// 75..105 selects the 11 ticks at 75, 78 … 105.
        /// </summary>
        private void CollectTickIndices(float startDeg, float endDeg)
        {
            _tickIndexBuffer.Clear();
            int tickCount = TickCount;
            if (tickCount <= 0)
            {
                return;
            }

            // Mathf.Repeat maps a negative span into [0, 360). A full 360° span is kept whole
            // before wrapping, so a sector of exactly 360° selects every tick.
            float rawSpan = endDeg - startDeg;
            float span = rawSpan >= 359.99f ? 360f : Mathf.Clamp(Mathf.Repeat(rawSpan, 360f), 0f, 360f);
            if (span <= LENGTH_EPSILON)
            {
                return;
            }

            // A full turn selects every tick directly, since its start and end would normalise to
            // the same angle.
            if (span >= 359.99f)
            {
                for (int i = 0; i < tickCount; i++)
                {
                    _tickIndexBuffer.Add(i);
                }

                return;
            }

            float normalizedStart = MathUtils.NormalizeAngle(startDeg);
            float normalizedEnd = MathUtils.NormalizeAngle(startDeg + span);
            // When the normalised end is below the start, the range crosses 0°, so a tick matches
            // if it is at or past the start or at or before the end. With a 3° step, 350..380
            // normalises to 350..20 and selects the ticks at 351, 354, 357 and 0 through 18.
            bool wrapped = normalizedStart > normalizedEnd;

            for (int i = 0; i < tickCount; i++)
            {
                float center = _tickAngles[i];
                if (wrapped)
                {
                    if (center >= normalizedStart || center <= normalizedEnd)
                    {
                        _tickIndexBuffer.Add(i);
                    }
                }
                else if (center >= normalizedStart && center <= normalizedEnd)
                {
                    _tickIndexBuffer.Add(i);
                }
            }
        }

        /// <summary>
        /// A removing sector is finished only when both its current and target lengths are zero
        /// within LENGTH_EPSILON and its colour has reached the target.
        /// </summary>
        private bool IsRemovalComplete(in SectorState sector)
        {
            if (!sector.Removing)
            {
                return false;
            }

            bool lengthConverged = Mathf.Abs(sector.CurrentLength) <= LENGTH_EPSILON && Mathf.Abs(sector.TargetLength) <= LENGTH_EPSILON;
            bool colorConverged = ColorUtils.Difference(sector.CurrentColor, sector.TargetColor) <= 0.0025f;
            return lengthConverged && colorConverged;
        }

        /// <summary>
        /// Removes the sector and its undo entry, then adjusts the tracked active index. It is
        /// cleared if it pointed here and decremented if it pointed past here: active 3 with index
        /// 1 removed becomes active 2.
        /// </summary>
        private void CompleteRemoval(int index, in SectorState sector)
        {
            RemoveRuntimeTracking(sector.Id);
            _sectors.RemoveAt(index);

            if (_activeSectorIndex == index)
            {
                _activeSectorIndex = -1;
            }
            else if (_activeSectorIndex > index)
            {
                _activeSectorIndex--;
            }
        }

        private void RemoveRuntimeTracking(int sectorId)
        {
            if (sectorId <= 0)
            {
                return;
            }

            int pos = _runtimeSectorOrder.IndexOf(sectorId);
            if (pos >= 0)
            {
                _runtimeSectorOrder.RemoveAt(pos);
            }
        }

        private int AngleToIndex(float angleDeg)
        {
            if (TickCount <= 0)
            {
                return 0;
            }

            // Angles wrap into 0..360 before dividing by the step, so -3 with a 3° step maps to
            // 357 / 3 = 119.
            float normalized = Mathf.Repeat(angleDeg, 360f);
            float step = Mathf.Max(0.0001f, _stepDeg);
            int index = Mathf.RoundToInt(normalized / step);
            return WrapIndex(index);
        }

        /// <summary>
        /// A modulo that stays non-negative: with 120 ticks, -1 becomes 119 and 121 becomes 1.
        /// </summary>
        private int WrapIndex(int index)
        {
            int count = TickCount;
            if (count <= 0)
            {
                return 0;
            }

            int wrapped = index % count;
            if (wrapped < 0)
            {
                wrapped += count;
            }

            return wrapped;
        }


        /// <summary>
        /// Fills the circle with round(360 / length) sectors of the given length, at least one. A
        /// 30° length gives 12 sectors; 50° gives 7 and leaves a 10° gap; 100° gives 4, the last
        /// overlapping the first by 40°.
        /// </summary>
        private void GenerateSequentialDefinitions(float offset, float length)
        {
            float total = Mathf.Clamp(length, 0f, 360f);
            if (total <= 0f)
            {
                return;
            }

            int count = Mathf.Max(1, Mathf.RoundToInt(360f / Mathf.Max(0.0001f, total)));
            AppendEqualLengthSectors(offset, total, count);
        }

        /// <summary>
        /// Centres advance by the length, starting at the offset. With offset 0 and length 30 they
        /// sit at 0, 30 … 330 and their edges meet.
        /// </summary>
        private void AppendEqualLengthSectors(float offset, float length, int count)
        {
            if (count <= 0)
            {
                return;
            }

            float start = offset - length * 0.5f;
            for (int layer = 0; layer < count; layer++)
            {
                float center = MathUtils.NormalizeAngle(start + length * 0.5f);
                AddInitialDefinition(center, length);
                start += length;
            }
        }

        /// <summary>
        /// Each definition stores the current pattern array and an expanded palette, so later
        /// attribute changes reach it only through RefreshSegmentPalettes or a rebuild.
        /// </summary>
        private void AddInitialDefinition(float centerDeg, float lengthDeg)
        {
            float clamped = Mathf.Clamp(lengthDeg, 0f, 360f);
            if (clamped <= 0f)
            {
                return;
            }

            float[] pattern = _segmentFractions;
            Color[] segmentColors = pattern.Length > 0 ? BuildSegmentColorArray(pattern.Length, _segmentColors, _sectorColor) : Array.Empty<Color>();
            bool hasCustomSegmentColors = _segmentColors.Length > 0;

            _initialDefinitions.Add(new SectorDefinition(MathUtils.NormalizeAngle(centerDeg), clamped, pattern, segmentColors, hasCustomSegmentColors));
        }

        /// <summary>
        /// Mirrors the list around its last element, giving 2n - 1 entries: 10, 20, 30 becomes 10,
        /// 20, 30, 20, 10. Callers pass at least two values.
        /// </summary>
        private static List<float> BuildSymmetricList(IReadOnlyList<float> values)
        {
            List<float> list = new(values.Count * 2 - 1);

            for (int i = 0; i < values.Count - 1; i++)
            {
                list.Add(values[i]);
            }
            
            list.Add(values[^1]);

            for (int i = values.Count - 2; i >= 0; i--)
            {
                list.Add(values[i]);
            }

            return list;
        }

        /// <summary>
        /// Same mirroring for colours, so a palette a, b, c lines up with the five segments of a
        /// mirrored three-value length pattern as a, b, c, b, a.
        /// </summary>
        private static List<Color> BuildSymmetricColorList(IReadOnlyList<Color> values)
        {
            List<Color> list = new(values.Count * 2 - 1);

            for (int i = 0; i < values.Count - 1; i++)
            {
                list.Add(values[i]);
            }
            
            list.Add(values[^1]);

            for (int i = values.Count - 2; i >= 0; i--)
            {
                list.Add(values[i]);
            }

            return list;
        }

        /// <summary>
        /// Expands a palette to exactly segmentCount colours, repeating its last colour when it is
        /// short: r, g over five segments gives r, g, g, g, g. An empty or null palette fills every
        /// slot with the fallback.
        /// </summary>
        private Color[] BuildSegmentColorArray(int segmentCount, Color[] palette, Color fallback)
        {
            if (segmentCount <= 0)
            {
                return Array.Empty<Color>();
            }

            Color[] colors = new Color[segmentCount];
            if (palette is { Length: > 0 })
            {
                int maxIndex = palette.Length - 1;
                for (int i = 0; i < segmentCount; i++)
                {
                    colors[i] = palette[Mathf.Min(i, maxIndex)];
                }
            }
            else
            {
                for (int i = 0; i < segmentCount; i++)
                {
                    colors[i] = fallback;
                }
            }

            return colors;
        }

        /// <summary>
        /// Turns sector-length into either a single length or a mirrored segment pattern. No usable
        /// values keep the previous single length, and one value sets it. Two or more values are
        /// mirrored and turned into fractions of their sum, which becomes the sector length: 10,
        /// 20, 30 gives a 90° sector with fractions 1/9, 2/9, 1/3, 2/9, 1/9.
        /// </summary>
        private void ParseSectorLengthPattern()
        {
            List<float> values = StringUtils.ParseFloatList(_sectorLengthRaw);
            if (values.Count == 0)
            {
                _segmentFractions = Array.Empty<float>();
                // _sectorLength keeps its last value, which after a pattern is that pattern's
                // total.
                _segmentTotalLength = Mathf.Clamp(_sectorLength, 0f, 360f);
                _usingSymmetricPattern = false;
                return;
            }

            List<float> sanitized = new(values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                // Zero and negative entries are dropped before mirroring, so 0, 15 acts as the
                // single value 15.
                float clamped = Mathf.Max(0f, values[i]);
                if (clamped <= 0f)
                {
                    continue;
                }

                sanitized.Add(clamped);
            }

            if (sanitized.Count == 0)
            {
                _segmentFractions = Array.Empty<float>();
                _segmentTotalLength = Mathf.Clamp(_sectorLength, 0f, 360f);
                _usingSymmetricPattern = false;
                return;
            }

            if (sanitized.Count == 1)
            {
                _segmentFractions = Array.Empty<float>();
                _usingSymmetricPattern = false;
                _sectorLength = Mathf.Clamp(sanitized[0], 0f, 360f);
                _segmentTotalLength = _sectorLength;
                return;
            }

            List<float> filtered = BuildSymmetricList(sanitized);
            
            float total = 0f;
            for (int i = 0; i < filtered.Count; i++)
            {
                total += Mathf.Max(0f, filtered[i]);
            }

            if (total <= 0f)
            {
                _segmentFractions = Array.Empty<float>();
                _segmentTotalLength = Mathf.Clamp(_sectorLength, 0f, 360f);
                _usingSymmetricPattern = false;
                return;
            }

            float clampedTotal = Mathf.Max(total, 0.0001f);
            _segmentFractions = new float[filtered.Count];
            for (int i = 0; i < filtered.Count; i++)
            {
                _segmentFractions[i] = Mathf.Clamp01(Mathf.Max(0f, filtered[i]) / clampedTotal);
            }

            _usingSymmetricPattern = true;
            // A total above 360 is clamped as a length, while the fractions keep their
            // proportions.
            _segmentTotalLength = Mathf.Clamp(total, 0f, 360f);
            _sectorLength = _segmentTotalLength;
        }

        /// <summary>
        /// Without segments, only the first listed colour is used, as the sector colour. With
        /// segments, the first colour is also the sector colour, and the list, mirrored when the
        /// lengths were mirrored, is expanded to one colour per segment. An empty list keeps the
        /// sector colour and clears any segment palette. Returns whether the colour or palette
        /// changed, and refreshes priorities on every path.
        /// </summary>
        private bool ParseSectorColorPattern()
        {
            List<Color> colors = ColorUtils.ParseListFromStr(_sectorColorRaw);

            if (_segmentFractions.Length == 0)
            {
                if (_segmentColors.Length != 0)
                {
                    _segmentColors = Array.Empty<Color>();
                }

                bool colorChanged;
                if (colors.Count == 0)
                {
                    colorChanged = false;
                }
                else
                {
                    Color resolved = colors[0];
                    colorChanged = !_sectorColor.Equals(resolved);
                    _sectorColor = resolved;
                }

                UpdateColorPriorityCache(colors);
                return colorChanged;
            }

            if (colors.Count == 0)
            {
                bool clearedOverrides = _segmentColors.Length != 0;
                if (clearedOverrides)
                {
                    _segmentColors = Array.Empty<Color>();
                }
                
                UpdateColorPriorityCache(colors);
                return clearedOverrides;
            }

            _sectorColor = colors[0];

            Color[] segmentColors;
            if (_usingSymmetricPattern && colors.Count > 1)
            {
                List<Color> symmetric = BuildSymmetricColorList(colors);
                // Example: colours a, b with a five-segment pattern mirror to a, b, a and are
                // padded to a, b, a, a, a.
                segmentColors = BuildSegmentColorArray(_segmentFractions.Length, symmetric.ToArray(), _sectorColor);
            }
            else
            {
                segmentColors = BuildSegmentColorArray(_segmentFractions.Length, colors.ToArray(), _sectorColor);
            }

            bool paletteChanged = !ColorUtils.ArraysEqual(_segmentColors, segmentColors);
            if (paletteChanged)
            {
                _segmentColors = segmentColors;
            }

            UpdateColorPriorityCache(colors);
            return paletteChanged;
        }

        /// <summary>
        /// Copies one shared expanded palette into every definition and live sector that has a
        /// segment pattern, runtime sectors included. With no pattern it only refreshes priorities
        /// and repaints.
        /// </summary>
        private void RefreshSegmentPalettes()
        {
            if (_segmentFractions.Length == 0)
            {
                UpdateColorPriorityCache(null);
                MarkDirtyRepaint();
                return;
            }

            Color[] segmentColors = BuildSegmentColorArray(_segmentFractions.Length, _segmentColors, _sectorColor);
            bool hasCustomSegmentColors = _segmentColors.Length > 0;

            for (int i = 0; i < _initialDefinitions.Count; i++)
            {
                SectorDefinition definition = _initialDefinitions[i];
                if (definition.SegmentFractions is { Length: > 0 })
                {
                    definition.SegmentColors = segmentColors;
                    definition.HasCustomSegmentColors = hasCustomSegmentColors;
                    _initialDefinitions[i] = definition;
                }
            }

            for (int i = 0; i < _sectors.Count; i++)
            {
                SectorState sector = _sectors[i];
                if (sector.SegmentFractions is { Length: > 0 })
                {
                    sector.SegmentColors = segmentColors;
                    sector.HasCustomSegmentColors = hasCustomSegmentColors;
                    _sectors[i] = sector;
                }
            }

            UpdateColorPriorityCache(segmentColors);
            MarkDirtyRepaint();
        }

        /// <summary>
        /// Rebuilds colour priorities for the next repaint. Opaque colours get rising priorities
        /// from 1, capped at 240, in this order: the given palette, the element palette, per-sector
        /// custom palettes, each sector's current and target colours, then the sector colour.
        /// Highlight and active are then raised to 250 and 255. With only red and blue registered,
        /// red gets 1 and blue 2, so blue wins a shared tick.
        /// </summary>
        private void UpdateColorPriorityCache(IReadOnlyList<Color> palette)
        {
            _colorPriorityLookup.Clear();

            byte nextPriority = 1;

            void RegisterSequential(Color candidate)
            {
                // Transparent colours are never registered because they never stroke.
                if (candidate.a <= 0f)
                {
                    return;
                }

                uint key = PackColor32(candidate);
                if (_colorPriorityLookup.ContainsKey(key))
                {
                    return;
                }

                // Once the cap is reached, every further new colour shares priority 240.
                _colorPriorityLookup[key] = nextPriority;

                if (nextPriority < TRANSPARENT_CLAIM_PRIORITY)
                {
                    nextPriority++;
                }
            }

            if (palette != null)
            {
                for (int i = 0; i < palette.Count; i++)
                {
                    RegisterSequential(palette[i]);
                }
            }

            if (_segmentColors is { Length: > 0 })
            {
                for (int i = 0; i < _segmentColors.Length; i++)
                {
                    RegisterSequential(_segmentColors[i]);
                }
            }

            for (int i = 0; i < _sectors.Count; i++)
            {
                SectorState sector = _sectors[i];
                if (sector.SegmentColors is { Length: > 0 } && sector.HasCustomSegmentColors)
                {
                    for (int j = 0; j < sector.SegmentColors.Length; j++)
                    {
                        RegisterSequential(sector.SegmentColors[j]);
                    }
                }

                RegisterSequential(sector.CurrentColor);
                RegisterSequential(sector.TargetColor);
            }

            RegisterSequential(_sectorColor);

            RegisterOverridePriority(_highlightColor, 250);
            RegisterOverridePriority(_activeColor, 255);
        }

        /// <summary>
        /// Raises a colour to the given priority unless it already has one at least as high;
        /// transparent colours are ignored.
        /// </summary>
        private void RegisterOverridePriority(Color color, byte priority)
        {
            if (color.a <= 0f)
            {
                return;
            }

            uint key = PackColor32(color);
            if (_colorPriorityLookup.TryGetValue(key, out byte existing) && existing >= priority)
            {
                return;
            }

            _colorPriorityLookup[key] = priority;
        }

        /// <summary>
        /// Transparent colours get 0. A colour not yet seen is registered at 1, the lowest opaque
        /// priority, until the next cache rebuild.
        /// </summary>
        private byte GetColorPriority(Color color)
        {
            if (color.a <= 0f)
            {
                return 0;
            }

            uint key = PackColor32(color);
            if (_colorPriorityLookup.TryGetValue(key, out byte priority))
            {
                return priority;
            }

            _colorPriorityLookup[key] = 1;
            return 1;
        }

        /// <summary>
        /// Converts to 8-bit channels and packs them as ARGB, so colours that round to the same
        /// channels share a key and a priority.
        /// </summary>
        private static uint PackColor32(Color color)
        {
            Color32 c = color;
            return (uint)c.a << 24 | (uint)c.r << 16 | (uint)c.g << 8 | c.b;
        }

        /// <summary>
        /// The pattern total when a segment pattern exists, otherwise the single sector length,
        /// both clamped to 0..360.
        /// </summary>
        private float ResolveSectorLength()
        {
            return _segmentFractions.Length > 0 ? Mathf.Clamp(_segmentTotalLength, 0f, 360f) : Mathf.Clamp(_sectorLength, 0f, 360f);
        }

        /// <summary>
        /// Recomputes each visible sector's target colour from its flags. With snap, the current
        /// colour jumps there and the element repaints; without it, animation starts only if some
        /// target changed. Hidden sectors are skipped so their faded colour stays.
        /// </summary>
        private void RefreshAllColorTargets(bool snap)
        {
            bool changed = false;
            for (int i = 0; i < _sectors.Count; i++)
            {
                SectorState sector = _sectors[i];

                if (sector.Hidden)
                {
                    continue;
                }

                Color resolved = ResolveColor(sector);

                if (!ColorUtils.Approximately(sector.TargetColor, resolved))
                {
                    sector.TargetColor = resolved;
                    changed = true;
                }

                if (snap)
                {
                    sector.CurrentColor = resolved;
                }

                _sectors[i] = sector;
            }

            if (snap)
            {
                MarkDirtyRepaint();
            }
            else if (changed)
            {
                RequestAnimation();
            }
        }

        private static bool HasSegmentPattern(in SectorState sector)
        {
            return sector.SegmentFractions is { Length: > 0 };
        }

        /// <summary>
        /// Starts a repeating 16 ms step on the element's scheduler unless one is already running.
        /// The timestamp is reset so the first step does not count idle time.
        /// </summary>
        private void RequestAnimation()
        {
            if (_animationSchedule != null)
            {
                return;
            }

            _lastStepTime = Time.unscaledTime;
            _animationSchedule = schedule.Execute(AnimationTick).Every(16);
        }

        /// <summary>
        /// Pausing and dropping the handle lets the next RequestAnimation schedule a new step.
        /// </summary>
        private void StopAnimationSchedule()
        {
            if (_animationSchedule != null)
            {
                _animationSchedule.Pause();
                _animationSchedule = null;
            }
            
            _pendingRemoval.Clear();
        }

        private void AnimationTick()
        {
            if (!StepAnimation())
            {
                StopAnimationSchedule();
            }
        }

        /// <summary>
        /// Moves every sector one step toward its targets, removes sectors whose removal has
        /// converged, and runs a pending animated reset once the list is empty. Returns true while
        /// anything needs another step; false stops the schedule.
        /// </summary>
        private bool StepAnimation()
        {
            if (_sectors.Count == 0)
            {
                return false;
            }
            
            float now = Time.unscaledTime;
            // If the clock has not advanced since the last step, a 16 ms step is assumed so the
            // animation still progresses.
            if (now <= _lastStepTime)
            {
                now = _lastStepTime + 0.016f;
            }

            float deltaTime = now - _lastStepTime;
            _lastStepTime = now;

            float lengthT = Mathf.Clamp01(deltaTime / LENGTH_ANIM_DURATION);
            float colorT = Mathf.Clamp01(deltaTime / COLOR_ANIM_DURATION);

            bool continueAnimating = false;
            bool repaint = false;

            _pendingRemoval.Clear();

            for (int i = 0; i < _sectors.Count; i++)
            {
                SectorState sector = _sectors[i];
                bool modified = false;

                if (Mathf.Abs(sector.CurrentLength - sector.TargetLength) > LENGTH_EPSILON)
                {
                    // Lerping by a time-based fraction gives an ease-out. Growing from 0 to 30
                    // with 16 ms steps reaches about 3.69, then 6.93, and so on, snapping to the
                    // target once within LENGTH_EPSILON.
                    float newLength = Mathf.Lerp(sector.CurrentLength, sector.TargetLength, lengthT);
                    if (Mathf.Abs(newLength - sector.TargetLength) <= LENGTH_EPSILON)
                    {
                        newLength = sector.TargetLength;
                    }

                    sector.CurrentLength = newLength;
                    modified = true;

                    if (Mathf.Abs(sector.CurrentLength - sector.TargetLength) > LENGTH_EPSILON)
                    {
                        continueAnimating = true;
                    }
                }
                else if (!Mathf.Approximately(sector.CurrentLength, sector.TargetLength))
                {
                    // Gaps below LENGTH_EPSILON close in one step without keeping the animation
                    // alive.
                    sector.CurrentLength = sector.TargetLength;
                    modified = true;
                }

                if (ColorUtils.Difference(sector.CurrentColor, sector.TargetColor) > 0.0025f)
                {
                    Color newColor = Color.Lerp(sector.CurrentColor, sector.TargetColor, colorT);
                    // Colours use the same ease and snap, with 0.0025 from ColorUtils.Difference
                    // as the threshold.
                    if (ColorUtils.Difference(newColor, sector.TargetColor) <= 0.0025f)
                    {
                        newColor = sector.TargetColor;
                    }

                    sector.CurrentColor = newColor;
                    modified = true;

                    if (ColorUtils.Difference(sector.CurrentColor, sector.TargetColor) > 0.0025f)
                    {
                        continueAnimating = true;
                    }
                }
                else if (!ColorUtils.Approximately(sector.CurrentColor, sector.TargetColor))
                {
                    sector.CurrentColor = sector.TargetColor;
                    modified = true;
                }

                if (modified)
                {
                    repaint = true;
                }

                _sectors[i] = sector;

                // Indexes are collected during the loop and removed afterwards, so the loop's
                // indexes stay valid.
                if (IsRemovalComplete(sector))
                {
                    _pendingRemoval.Add(i);
                }
            }

            if (_pendingRemoval.Count > 0)
            {
                // Removing from the highest index down keeps the lower indexes valid, and
                // CompleteRemoval adjusts the active index each time.
                _pendingRemoval.Sort();
                for (int i = _pendingRemoval.Count - 1; i >= 0; i--)
                {
                    int removalIndex = _pendingRemoval[i];
                    if (removalIndex >= 0 && removalIndex < _sectors.Count)
                    {
                        SectorState sector = _sectors[removalIndex];
                        CompleteRemoval(removalIndex, sector);
                    }
                }

                _pendingRemoval.Clear();
                repaint = true;
            }

            // The reset restore happens in the same step that removed the last sector, and the new
            // sectors keep the schedule alive while they grow.
            if (_pendingAnimatedReset && _sectors.Count == 0)
            {
                _pendingAnimatedReset = false;
                RestoreFromInitialDefinitions(true);
                repaint = true;

                if (_sectors.Count > 0)
                {
                    continueAnimating = true;
                }
            }

            if (repaint)
            {
                MarkDirtyRepaint();
            }

            return continueAnimating;
        }

        /// <summary>
        /// Hidden and removing sectors ignore highlight changes.
        /// </summary>
        private static bool CanModify(in SectorState sector)
        {
            return !sector.Hidden && !sector.Removing;
        }

        private Color ResolveColor(in SectorState sector)
        {
            return ResolveColor(sector.Active, sector.Highlighted, HasSegmentPattern(sector));
        }

        /// <summary>
        /// Active wins over highlighted. Otherwise segmented sectors get Color.clear, so only their
        /// segment palette shows, and plain sectors get the sector colour.
        /// </summary>
        private Color ResolveColor(bool active, bool highlighted, bool usesSegments)
        {
            if (active)
            {
                return _activeColor;
            }

            if (highlighted)
            {
                return _highlightColor;
            }

            return usesSegments ? Color.clear : _sectorColor;
        }
        
        /// <summary>
        /// A sector as the attributes define it. RestoreFromInitialDefinitions turns each one into
        /// a SectorState.
        /// </summary>
        private struct SectorDefinition
        {
            public float CenterDeg;
            public float LengthDeg;
            public float[] SegmentFractions;
            public Color[] SegmentColors;
            public bool HasCustomSegmentColors;

            public SectorDefinition(float centerDeg, float lengthDeg, float[] segmentFractions, Color[] segmentColors, bool hasCustomSegmentColors)
            {
                CenterDeg = centerDeg;
                LengthDeg = lengthDeg;
                SegmentFractions = segmentFractions;
                SegmentColors = segmentColors;
                HasCustomSegmentColors = hasCustomSegmentColors;
            }
        }
        
        /// <summary>
        /// Public copy of a sector's logical state, stored in State.
        /// </summary>
        public struct SectorSnapshot
        {
            public int Id;
        		public float CenterDeg;
            public float LengthDeg;
            public bool Highlighted;
            public bool Active;
            public bool Hidden;
            public bool IsRuntime;
            public float[] SegmentFractions;
            public Color[] SegmentColors;
            public bool HasCustomSegmentColors;
        }

        /// <summary>
        /// A live sector: its logical length and flags, plus the current and target length and
        /// colour that StepAnimation moves between. Removing marks a sector animating out; Hidden
        /// marks one kept at zero length.
        /// </summary>
        private struct SectorState
        {
            public int Id;
            public float CenterDeg;
            public float LengthDeg;
            public float CurrentLength;
            public float TargetLength;
            public Color CurrentColor;
            public Color TargetColor;
            public bool Highlighted;
            public bool Active;
            public bool Hidden;
            public bool Removing;
            public bool IsRuntime;
            public float[] SegmentFractions;
            public Color[] SegmentColors;
            public bool HasCustomSegmentColors;
        }

        /// <summary>
        /// Edits a sector copy in place; returning true makes TryUpdateSector store it back.
        /// </summary>
        private delegate bool SectorUpdater(ref SectorState sector);

        /// <summary>
        /// Everything ApplyState needs to rebuild the element: the sectors, the undo order by id,
        /// the active index into Sectors, and the cursor tick.
        /// </summary>
        public struct State
        {
            public SectorSnapshot[] Sectors;
            public int[] RuntimeOrder;
            public int ActiveSectorIndex;
            public int CursorIndex;
            public bool HasCursor;
        }
    }
}
