/*
 * Draws a ring of radial tick marks, one every StepDeg degrees, and tracks which ticks are filled
 * so the element can show a sweep that follows a moving angle. Fill walks the shortest way around
 * from the last fill position to the target angle and marks every tick it passes. ResetFill clears
 * the filled ticks a few at a time on a timer, and ResetFillImmediate clears them at once.
 * CaptureState and ApplyState save and restore the fill. Tick geometry is cached as unit
 * directions and then as inner and outer points, and each cache is rebuilt only when a dirty flag
 * or a size mismatch with TickCount asks for it.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class RadialTickSweep : VisualElement
    {
        /// <summary>
        /// Only sets the tick that the fill position returns to after a clear, through StartIndex;
        /// it does not rotate the drawn ring, whose tick 0 always points up.
        /// </summary>
        private float _startAngleDeg;

        // --- Состояние заливки (без double) ---
        private int _fillIndex; // текущая крайняя заполненная позиция (вперёд)
        private int _cursorIndex; // индекс для «курсора»

        /// <summary>
        /// One bit per tick, with bit i matching _dir[i]; RebuildBitsetIfNeeded keeps its length
        /// equal to TickCount.
        /// </summary>
        private System.Collections.BitArray _filled;


        // --- Кэш геометрии ---
        private Vector2[] _dir;

        /// <summary>
        /// These are offsets from the element centre, not absolute positions; OnGenerate adds
        /// contentRect.center when it draws.
        /// </summary>
        private Vector2[] _innerPts;
        private Vector2[] _outerPts;
        /// <summary>
        /// Identifies the animated reset that currently owns the fill; ResetFill compares it by
        /// reference to tell whether its own run has been superseded.
        /// </summary>
        private CancellationTokenSource _resetCts;
        /// <summary>
        /// Set while ResetFill runs, so that Fill can cancel that reset before marking ticks.
        /// </summary>
        private bool _isResetting;


        #region UXML params

        [UxmlAttribute("step-deg")]
        [Min(0.0001f)]
        public float StepDeg
        {
            get => _stepDeg;
            set
            {
                float v = Mathf.Max(0.0001f, value);
                if (Mathf.Approximately(_stepDeg, v))
                {
                    return;
                }

                _stepDeg = v;
                _dirCacheDirty = true;
                // A new step changes TickCount, so the bitset is reallocated, the fill returns to
                // StartIndex and the directions are recomputed at the next repaint.
                RebuildBitsetIfNeeded(clear: true); // размер изменился — заливка сбрасывается
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute("inner-radius")]
        [Min(0f)]
        public float InnerRadius
        {
            get => _innerRadius;
            set
            {
                _innerRadius = Mathf.Max(0f, value);
                // Only the points are marked dirty, because the unit directions do not depend on
                // the radii.
                _pointsCacheDirty = true;
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute("outer-radius")]
        [Min(0f)]
        public float OuterRadius
        {
            get => _outerRadius;
            set
            {
                _outerRadius = Mathf.Max(0f, value);
                _pointsCacheDirty = true;
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute("tick-width")]
        [Min(0f)]
        public float TickWidth
        {
            get => _tickWidth;
            set
            {
                _tickWidth = Mathf.Max(0f, value);
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute("base-tick-color")]
        public Color BaseTickColor
        {
            get => _baseTickColor;
            set
            {
                _baseTickColor = value;
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute("filled-tick-color")]
        public Color FilledTickColor
        {
            get => _filledTickColor;
            set
            {
                _filledTickColor = value;
                MarkDirtyRepaint();
            }
        }

        // -------- Курсор ----------
        [UxmlAttribute("show-cursor")]
        public bool ShowCursor
        {
            get => _showCursor;
            set
            {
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
                _cursorColor = value;
                MarkDirtyRepaint();
            }
        }

        [UxmlAttribute("start-angle-deg")]
        public float StartAngleDeg
        {
            get => _startAngleDeg;
            set
            {
                // Changing the start angle leaves the current fill position where it is; the new
                // value is used only at the next clear.
                _startAngleDeg = value;
                MarkDirtyRepaint();
            }
        }

        #endregion

        private int StartIndex => AngleToIndex(_startAngleDeg);
        /// <summary>
        /// For example, a step of 3 gives 120 ticks, and a step of 7 gives ceil(51.43) = 52 ticks,
        /// so the last gap is only 3 degrees; any step above 360 still gives 1 tick.
        /// </summary>
        private int TickCount => Mathf.Max(1, Mathf.CeilToInt(360f / _stepDeg));

        private float _stepDeg = 3f;
        private float _innerRadius = 140.5f;
        private float _outerRadius = 191.5f;
        private float _tickWidth = 3.3f;
        private Color _baseTickColor = new Color(1, 1, 1, 0.2f);
        private Color _filledTickColor = new Color(1, 1, 1, 0.6f);

        private bool _showCursor = true;
        private Color _cursorColor = Color.white;

        private bool _dirCacheDirty = true;
        private bool _pointsCacheDirty = true;
        /// <summary>
        /// While this is true, the next Fill only places the fill position at its target and marks
        /// no tick, so a fresh sweep starts where the first angle lands instead of filling a run
        /// from StartIndex.
        /// </summary>
        private bool _needsAnchor = true;

        public RadialTickSweep()
        {
            generateVisualContent += OnGenerate;
            // Allocates the bitset for the default step and sets the fill position to StartIndex.
            RebuildBitsetIfNeeded(true);
            _needsAnchor = true;
        }

        public struct State
        {
            public bool[] Filled;
            public int FillIndex;
            public int CursorIndex;
            public bool NeedsAnchor;
        }

        public State CaptureState()
        {
            // Makes sure the bitset matches the current TickCount, so the copied array length
            // equals the number of ticks.
            RebuildBitsetIfNeeded();
            var arr = new bool[TickCount];
            if (_filled != null)
            {
                _filled.CopyTo(arr, 0);
            }

            return new State
            {
                Filled = arr,
                FillIndex = _fillIndex,
                CursorIndex = _cursorIndex,
                NeedsAnchor = _needsAnchor
            };
        }

        public void ApplyState(in State state)
        {
            // Cancels any animated reset and drops its token source before restoring, so that
            // reset stops clearing ticks and its cancellation path no longer treats itself as
            // current.
            _resetCts?.Cancel();
            _resetCts?.Dispose();
            _resetCts = null;
            _isResetting = false;

            RebuildBitsetIfNeeded(true); // размер равен TickCount, всё отчищено

            if (state.Filled != null)
            {
                var w = TickCount;
                if (_filled == null || _filled.Length != w)
                {
                    _filled = new System.Collections.BitArray(w, false);
                }

                // A saved array from a different tick count is cut or padded with false. For
                // example, 100 saved entries restored into 120 ticks leaves ticks 100 to 119
                // empty.
                int n = Mathf.Min(w, state.Filled.Length);
                for (int i = 0; i < n; i++)
                    _filled[i] = state.Filled[i];
                for (int i = n; i < w; i++)
                    _filled[i] = false;
            }

            // The saved indices are wrapped against the current TickCount, because the step may
            // have changed since the state was captured.
            _fillIndex = WrapIndex(state.FillIndex);
            _cursorIndex = WrapIndex(state.CursorIndex);
            _needsAnchor = state.NeedsAnchor;

            MarkDirtyRepaint();
        }

        /// <summary>Залить до целевого угла: обходим кратчайшей стороной, без перескоков.</summary>
        public void Fill(float targetAngleDeg)
        {
            if (_isResetting)
                _resetCts?.Cancel();
            RebuildBitsetIfNeeded();

            // The target is snapped to the nearest tick, so angles within half a step of each
            // other map to the same index.
            int target = WrapIndex(AngleToIndex(targetAngleDeg));

            if (_needsAnchor)
            {
                _fillIndex = target;
                _needsAnchor = false;

                MarkDirtyRepaint();
                return;
            }

            int cur = WrapIndex(_fillIndex);
            if (cur == target)
            {
                // When the target did not move, only that single tick is marked.
                _filled[cur] = true;
                _fillIndex = target;
                MarkDirtyRepaint();
                return;
            }

            // These are the distances going down and going up the index ring. With 120 ticks, cur
            // 10 and target 5 give 5 steps downward and 115 upward, so the fill goes down and
            // marks ticks 9, 8, 7, 6 and 5.
            int stepsCcw = (cur - target + TickCount) % TickCount;
            int stepsCw = (target - cur + TickCount) % TickCount;
            // On a tie, for example exactly half a ring apart, the fill goes up through increasing
            // indices.
            bool cw = stepsCw <= stepsCcw;
            int count = cw ? stepsCw : stepsCcw;

            int idx = cur;
            // The starting tick itself is not marked. Only the ticks moved onto are marked, up to
            // and including the target.
            for (int i = 0; i < count; i++)
            {
                idx = cw ? Next(idx) : Prev(idx);
                _filled[idx] = true;
            }

            _fillIndex = target;
            MarkDirtyRepaint();
        }

        public void SetCursor(float angleDeg)
        {
            // AngleToIndex already returns an index in range, but OnGenerate wraps it again
            // because TickCount may change after this call.
            _cursorIndex = AngleToIndex(angleDeg);
            MarkDirtyRepaint();
        }

        // ---------- Индексы/утилиты ----------
        private int Next(int i) => (i + 1) % TickCount;
        private int Prev(int i) => (i - 1 + TickCount) % TickCount;

        private int WrapIndex(int i)
        {
            int n = TickCount;
            // The C# % operator keeps the sign of the dividend, so a negative remainder is shifted
            // up. With 120 ticks, -1 becomes 119.
            int m = i % n;
            if (m < 0)
            {
                m += n;
            }

            return m;
        }

        private int AngleToIndex(float angleDeg)
        {
            // Repeat maps the angle into [0, 360) before rounding. With a step of 3, an angle of
            // 359 rounds to 120, and the modulo below turns it into tick 0.
            int i = Mathf.RoundToInt(Mathf.Repeat(angleDeg, 360f) / _stepDeg);
            i %= TickCount;
            if (i < 0)
            {
                i += TickCount;
            }

            return i;
        }

        private void RebuildBitsetIfNeeded(bool clear = false)
        {
            // A new BitArray starts all false, so a size change also loses the previous fill, even
            // when clear is false.
            if (_filled == null || _filled.Length != TickCount)
            {
                _filled = new System.Collections.BitArray(TickCount, false);
            }
            else if (clear)
            {
                _filled.SetAll(false);
            }

            // A clear returns the fill position to StartIndex; otherwise the old position is only
            // wrapped into the new tick range.
            _fillIndex = clear ? StartIndex : WrapIndex(_fillIndex);
        }

        // ---------- Кэш геометрии ----------
        private void EnsureDirCache()
        {
            if (!_dirCacheDirty && _dir != null && _dir.Length == TickCount)
            {
                return;
            }

            _dir = new Vector2[TickCount];
            // Starts at -90 degrees, which is (0, -1). With UI Toolkit's downward y axis this is
            // straight up, and each rotation by the step turns clockwise on screen.
            float a0 = -Mathf.PI / 2f;
            float dStep = _stepDeg * Mathf.Deg2Rad;
            // Each direction comes from the previous one through a 2D rotation matrix, so cos and
            // sin are computed once rather than once per tick.
            float cd = Mathf.Cos(dStep), sd = Mathf.Sin(dStep);
            var d = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
            for (int i = 0; i < TickCount; i++)
            {
                _dir[i] = d;
                var nx = d.x * cd - d.y * sd;
                var ny = d.x * sd + d.y * cd;
                d = new Vector2(nx, ny);
            }

            _dirCacheDirty = false;
            // New directions make the points stale as well.
            _pointsCacheDirty = true;
        }

        private void EnsurePointsCache()
        {
            // Refreshes the directions first, so that a changed step is picked up before the
            // length check below.
            EnsureDirCache();
            if (!_pointsCacheDirty && _innerPts != null && _innerPts.Length == TickCount)
            {
                return;
            }

            _innerPts = new Vector2[TickCount];
            _outerPts = new Vector2[TickCount];
            for (int i = 0; i < TickCount; i++)
            {
                var d = _dir[i];
                _innerPts[i] = d * _innerRadius;
                _outerPts[i] = d * _outerRadius;
            }

            _pointsCacheDirty = false;
        }

        public void ResetFillImmediate()
        {
            // Cancels a running animated reset. That reset's finally block sees the null field,
            // clears _isResetting and disposes its own source.
            _resetCts?.Cancel();
            _resetCts?.Dispose();
            _resetCts = null;

            RebuildBitsetIfNeeded(true);
            _needsAnchor = true;
            MarkDirtyRepaint();
        }

        public async UniTask ResetFill(float totalSeconds = 0.7f, int stepMs = 32)
        {
            if (TickCount <= 0)
            {
                ResetFillImmediate();
                return;
            }

            // A new call replaces any earlier run: the earlier run is cancelled, and this token
            // source becomes the current owner.
            _resetCts?.Cancel();
            _resetCts?.Dispose();
            var cts = new CancellationTokenSource();
            _resetCts = cts;
            var token = cts.Token;

            _isResetting = true;
            try
            {
                if (totalSeconds <= 0f)
                {
                    ResetFillImmediate();
                    return;
                }

                // Counts the filled ticks, because the pacing is based on how many ticks must be
                // cleared, not on the total tick count.
                int toClear = 0;
                if (_filled != null)
                {
                    for (int i = 0; i < _filled.Length; i++)
                    {
                        if (_filled[i])
                        {
                            toClear++;
                        }
                    }
                }

                if (toClear == 0)
                {
                    ResetFillImmediate();
                    return;
                }

                // With the defaults, 700 / 32 = 21.875 rounds to 22 steps. Clearing 60 filled
                // ticks then takes ceil(60 / 22) = 3 ticks per step, which is 20 steps of 32 ms.
                int stepsByTime = Mathf.Max(1, Mathf.RoundToInt((totalSeconds * 1000f) / stepMs));
                int perStep = Mathf.Max(1, Mathf.CeilToInt((float)toClear / stepsByTime));
                int idx = 0;
                int left = toClear;

                while (left > 0)
                {
                    int take = Mathf.Min(perStep, left);

                    for (int k = 0; k < take; k++)
                    {
                        // Scans forward from the last cleared index to the next filled tick,
                        // checking at most one full lap. This handles ticks that were cleared by
                        // other code while the reset was waiting.
                        int guard = 0;
                        while (guard < TickCount && (_filled == null || !_filled[idx]))
                        {
                            idx = Next(idx);
                            guard++;
                        }

                        if (guard >= TickCount)
                        {
                            break;
                        }

                        _filled[idx] = false;
                        left--;
                        idx = Next(idx);
                    }

                    MarkDirtyRepaint();
                    await UniTask.Delay(stepMs, cancellationToken: token);
                }

                // After the animation, the bitset is fully cleared and the anchor is re-armed, so
                // the next Fill starts a new sweep.
                RebuildBitsetIfNeeded(true);
                _needsAnchor = true;
                MarkDirtyRepaint();
            }
            catch (System.OperationCanceledException)
            {
                // Only a run that is still the current owner finishes the clear. A run superseded
                // by another ResetFill, ResetFillImmediate or ApplyState leaves the state to that
                // newer owner.
                if (_resetCts == cts)
                {
                    RebuildBitsetIfNeeded(true);
                    _needsAnchor = true;
                    MarkDirtyRepaint();
                }
            }
            finally
            {
                // The shared fields are released only when no newer run has taken ownership. The
                // local source is always disposed.
                if (_resetCts == null || _resetCts == cts)
                {
                    _isResetting = false;
                    _resetCts = null;
                }

                cts.Dispose();
            }
        }

        // ---------- Отрисовка ----------
        private void OnGenerate(MeshGenerationContext ctx)
        {
            if (StepDeg <= 0f)
            {
                return;
            }

            EnsurePointsCache();

            var p = ctx.painter2D;
            p.lineWidth = _tickWidth;
            p.lineCap = LineCap.Butt;
            var center = contentRect.center;

            // All ticks are first stroked in the base colour as a single path.
            p.strokeColor = _baseTickColor;
            p.BeginPath();
            for (int i = 0; i < TickCount; i++)
            {
                p.MoveTo(center + _innerPts[i]);
                p.LineTo(center + _outerPts[i]);
            }

            p.Stroke();

            // Filled ticks are stroked again on top in the filled colour, so they replace the base
            // colour in the drawing.
            p.strokeColor = _filledTickColor;
            p.BeginPath();
            for (int i = 0; i < TickCount; i++)
            {
                if (_filled != null && _filled[i])
                {
                    p.MoveTo(center + _innerPts[i]);
                    p.LineTo(center + _outerPts[i]);
                }
            }

            p.Stroke();

            if (_showCursor)
            {
                var prevW = p.lineWidth;
                p.strokeColor = _cursorColor;
                p.lineWidth = Mathf.Max(0.0001f, _tickWidth);
                // The cursor is drawn last, so it sits above both tick layers, and the line width
                // is restored afterwards for the painter.
                int ci = WrapIndex(_cursorIndex);
                p.BeginPath();
                p.MoveTo(center + _innerPts[ci]);
                p.LineTo(center + _outerPts[ci]);
                p.Stroke();
                p.lineWidth = prevW;
            }
        }
    }
}
