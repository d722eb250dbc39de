using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Libraries.TelmeZaAlgorithms.Geometry;
using Models;
using UniMob;
using UnityEngine;

namespace APP.Geometry.Models
{
    /// <summary>
    /// Fits the reference line (straightness) or plane through the measured points and keeps the
    /// residuals, the base points the reference passes through and the custom base point
    /// selection. Point indices are flat and row-major: v * HorizontalLength + h.
    /// </summary>
    public class ResultModel : UniMobModelMB
    {
        /// <summary>
        /// A support base may leave points this far (mm) on the wrong side, so coplanar points
        /// still count as resting on it.
        /// </summary>
        private const double SUPPORT_EPSILON = 1e-4;

        private enum BaseMode
        {
            Auto,
            Upper,
            Lower,
            Custom
        }

        public static ResultModel Instance { get; private set; }

        [Atom]
        public FlatnessResult Result { get; private set; }

        [Atom]
        public int[] BasePointIndices { get; private set; } = Array.Empty<int>();

        [Atom]
        public bool IsBasePointSelectionMode { get; private set; }

        [Atom]
        public BasePointSelectionStage CurrentBasePointSelectionStage { get; private set; }

        [Atom]
        public int[] SelectedBasePointCandidateIndices { get; private set; } = Array.Empty<int>();

        [Atom]
        public int[] SelectedBasePointIndicesToReplace { get; private set; } = Array.Empty<int>();

        public (bool isEnabled, BasePointSelectionStage stage, int[] candidateIndices, int[] indicesToReplace) BasePointSelection =>
            (IsBasePointSelectionMode, CurrentBasePointSelectionStage, SelectedBasePointCandidateIndices, SelectedBasePointIndicesToReplace);

        /// <summary>
        /// New picks can always be applied (a partial pick moves on to choosing the base points
        /// they replace); replacements only once they complete the base.
        /// </summary>
        public bool CanApplyBasePointSelection => CurrentBasePointSelectionStage switch
        {
            BasePointSelectionStage.SelectNewBasePoints => SelectedBasePointCandidateIndices.Length > 0,
            BasePointSelectionStage.SelectBasePointsToReplace => ComposeBase(SelectedBasePointIndicesToReplace).Length == RequiredBasePointCount,
            _ => false
        };

        /// <summary>
        /// Raised when a pick would leave the plane base on one line.
        /// </summary>
        public Action OnBasePointSelectionRejected;

        private BaseMode _baseMode = BaseMode.Auto;

        private static int RequiredBasePointCount => SetupModel.Instance.IsStraightnessMode ? 2 : 3;

        public override void Initialize()
        {
            Instance = this;
        }

        protected override void OnDestroy()
        {
            Instance = null;
            base.OnDestroy();
        }

        public bool IsBasePoint(int index) => Array.IndexOf(BasePointIndices, index) >= 0;

        public void Clear()
        {
            _baseMode = BaseMode.Auto;
            Result = null;
            BasePointIndices = Array.Empty<int>();
            SetBasePointSelectionMode(false);
        }

        public void InvalidateCalculatedResult()
        {
            Result = null;
        }

        /// <summary>
        /// Recalculates with the base mode last chosen (auto at first).
        /// </summary>
        public UniTask<bool> CalculateResultForCurrentMeasurements() => UniTask.FromResult(Calculate());

        public UniTask RecalculateWithAutoBaseAsync()
        {
            _baseMode = BaseMode.Auto;
            Calculate();
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Rests the reference on the measured points: on the lowest ones (every other point above
        /// it) or on the highest ones (every other point below it).
        /// </summary>
        public UniTask<bool> RecalculateWithSupportBaseAsync(bool isLower)
        {
            _baseMode = isLower ? BaseMode.Lower : BaseMode.Upper;
            return UniTask.FromResult(Calculate());
        }

        public void EnterBasePointSelectionMode()
        {
            IsBasePointSelectionMode = true;
            CurrentBasePointSelectionStage = BasePointSelectionStage.SelectNewBasePoints;
            SelectedBasePointCandidateIndices = Array.Empty<int>();
            SelectedBasePointIndicesToReplace = Array.Empty<int>();
        }

        public void SetBasePointSelectionMode(bool isEnabled)
        {
            if (isEnabled)
            {
                EnterBasePointSelectionMode();
                return;
            }

            IsBasePointSelectionMode = false;
            CurrentBasePointSelectionStage = BasePointSelectionStage.None;
            SelectedBasePointCandidateIndices = Array.Empty<int>();
            SelectedBasePointIndicesToReplace = Array.Empty<int>();
        }

        /// <summary>
        /// Toggles a measured point: as a new base point, or, in the replace stage, as a current
        /// base point to give up. A pick that completes a collinear plane base is refused.
        /// </summary>
        public void SelectBasePoint((int h, int v) point)
        {
            if (!IsBasePointSelectionMode || !MeasurementModel.Instance.MeasurementPoints[point.v][point.h].HasValue)
                return;

            int index = point.v * SetupModel.Instance.HorizontalLength + point.h;

            if (CurrentBasePointSelectionStage == BasePointSelectionStage.SelectNewBasePoints)
            {
                var candidates = new List<int>(SelectedBasePointCandidateIndices);
                if (!candidates.Remove(index))
                {
                    if (candidates.Count >= RequiredBasePointCount)
                        return;

                    candidates.Add(index);
                    if (candidates.Count == RequiredBasePointCount && AreCollinear(candidates))
                    {
                        OnBasePointSelectionRejected?.Invoke();
                        return;
                    }
                }

                SelectedBasePointCandidateIndices = candidates.ToArray();
                return;
            }

            if (CurrentBasePointSelectionStage != BasePointSelectionStage.SelectBasePointsToReplace
                || !IsBasePoint(index) || SelectedBasePointCandidateIndices.Contains(index))
                return;

            var toReplace = new List<int>(SelectedBasePointIndicesToReplace);
            if (!toReplace.Remove(index))
            {
                if (ComposeBase(toReplace).Length <= RequiredBasePointCount)
                    return;

                toReplace.Add(index);
                int[] composed = ComposeBase(toReplace);
                if (composed.Length == RequiredBasePointCount && AreCollinear(composed))
                {
                    OnBasePointSelectionRejected?.Invoke();
                    return;
                }
            }

            SelectedBasePointIndicesToReplace = toReplace.ToArray();
        }

        /// <summary>
        /// True when the picks became the new base and the result was recalculated; false when the
        /// base is not complete yet (a partial pick moves to the replace stage) or was refused.
        /// </summary>
        public UniTask<bool> ApplyBasePointSelection()
        {
            if (!IsBasePointSelectionMode)
                return UniTask.FromResult(false);

            if (CurrentBasePointSelectionStage == BasePointSelectionStage.SelectNewBasePoints)
            {
                if (SelectedBasePointCandidateIndices.Length == 0)
                    return UniTask.FromResult(false);

                if (SelectedBasePointCandidateIndices.Length != RequiredBasePointCount
                    && ComposeBase(Array.Empty<int>()).Length != RequiredBasePointCount)
                {
                    CurrentBasePointSelectionStage = BasePointSelectionStage.SelectBasePointsToReplace;
                    SelectedBasePointIndicesToReplace = Array.Empty<int>();
                    return UniTask.FromResult(false);
                }
            }

            int[] basePoints = SelectedBasePointCandidateIndices.Length == RequiredBasePointCount
                ? SelectedBasePointCandidateIndices
                : ComposeBase(SelectedBasePointIndicesToReplace);
            if (basePoints.Length != RequiredBasePointCount)
                return UniTask.FromResult(false);

            if (AreCollinear(basePoints))
            {
                OnBasePointSelectionRejected?.Invoke();
                return UniTask.FromResult(false);
            }

            _baseMode = BaseMode.Custom;
            BasePointIndices = basePoints;
            return UniTask.FromResult(Calculate());
        }

        /// <summary>
        /// The current base less the points to replace, plus the new picks.
        /// </summary>
        private int[] ComposeBase(IReadOnlyCollection<int> toReplace)
        {
            return BasePointIndices.Where(index => !toReplace.Contains(index))
                .Union(SelectedBasePointCandidateIndices)
                .ToArray();
        }

        /// <summary>
        /// Only a plane base can be collinear; two distinct points always give a line.
        /// </summary>
        private static bool AreCollinear(IReadOnlyList<int> indices)
        {
            if (indices.Count < 3)
                return false;

            Vector2 a = GetPosition(indices[0]);
            Vector2 b = GetPosition(indices[1]);
            Vector2 c = GetPosition(indices[2]);
            return BaseFitAlgorithms.ArePointsCollinear(a.x, a.y, b.x, b.y, c.x, c.y);
        }

        private static Vector2 GetPosition(int index)
        {
            SetupModel setup = SetupModel.Instance;
            return GeometryCoordinates.GetPhysicalPosition(setup, index % setup.HorizontalLength, index / setup.HorizontalLength);
        }

        private bool Calculate()
        {
            SetupModel setup = SetupModel.Instance;
            bool isLine = setup.IsStraightnessMode;
            // A line along a single column runs over the vertical positions.
            bool isVerticalLine = isLine && setup.HorizontalLength == SetupModel.MIN_LENGTH;
            List<MsrPoint> points = CreatePoints(setup, isVerticalLine);

            if (points.Count < RequiredBasePointCount)
            {
                Result = null;
                return false;
            }

            switch (_baseMode)
            {
                case BaseMode.Auto:
                    if (isLine) BaseFitAlgorithms.AutoSelectLineBasePoints(points);
                    else BaseFitAlgorithms.AutoSelectPlaneBasePoints(points);
                    break;
                case BaseMode.Upper:
                case BaseMode.Lower:
                    SelectSupportBasePoints(points, isLine, _baseMode == BaseMode.Lower);
                    break;
                case BaseMode.Custom:
                    // Picks that are no longer measured drop out; with too few left the fit
                    // chooses automatically.
                    foreach (MsrPoint point in points)
                        point.IsBasePlate = IsBasePoint(point.Index);
                    break;
            }

            PlaneFit plane;
            try
            {
                if (isLine)
                {
                    LineFit line = BaseFitAlgorithms.ChangeLineBase(points);
                    plane = isVerticalLine
                        ? new PlaneFit { B = line.A, C = line.C }
                        : new PlaneFit { A = line.A, C = line.C };
                }
                else
                {
                    plane = BaseFitAlgorithms.ChangePlaneBase(points);
                }
            }
            catch (InvalidOperationException exception)
            {
                // Measured points on one line give no plane.
                Debug.LogWarning(exception.Message);
                Result = null;
                return false;
            }

            var residuals = new float[setup.VerticalLength, setup.HorizontalLength];
            float min = float.MaxValue;
            float max = float.MinValue;
            float maxAbs = 0f;
            var basePoints = new List<int>();

            foreach (MsrPoint point in points)
            {
                float residual = (float)(point.Value - point.BaseValue);
                residuals[point.Index / setup.HorizontalLength, point.Index % setup.HorizontalLength] = residual;
                min = Mathf.Min(min, residual);
                max = Mathf.Max(max, residual);
                maxAbs = Mathf.Max(maxAbs, Mathf.Abs(residual));

                if (point.IsBasePlate)
                    basePoints.Add(point.Index);
            }

            BasePointIndices = basePoints.ToArray();
            Result = new FlatnessResult
            {
                PlaneA = (float)plane.A,
                PlaneB = (float)plane.B,
                PlaneC = (float)plane.C,
                Residuals = residuals,
                FlatnessT = max - min,
                Max = maxAbs
            };

            return true;
        }

        private static List<MsrPoint> CreatePoints(SetupModel setup, bool isVerticalLine)
        {
            float?[][] measurements = MeasurementModel.Instance.MeasurementPoints;
            var points = new List<MsrPoint>();

            for (int v = 0; v < setup.VerticalLength; v++)
            {
                for (int h = 0; h < setup.HorizontalLength; h++)
                {
                    float? value = measurements[v][h];
                    if (!value.HasValue)
                        continue;

                    Vector2 position = GeometryCoordinates.GetPhysicalPosition(setup, h, v);
                    points.Add(new MsrPoint
                    {
                        Index = v * setup.HorizontalLength + h,
                        Xpos = isVerticalLine ? position.y : position.x,
                        Ypos = position.y,
                        Value = value.Value
                    });
                }
            }

            return points;
        }

        /// <summary>
        /// Flags the pair (line) or triple (plane) whose reference leaves every point on one side,
        /// above it for the lower support and below it for the upper one; among several such bases
        /// the one with the least squared error wins, as in the automatic choice.
        /// </summary>
        private static void SelectSupportBasePoints(List<MsrPoint> points, bool isLine, bool isLower)
        {
            int count = points.Count;
            double bestSse = double.PositiveInfinity;
            int bestA = -1, bestB = -1, bestC = -1;

            for (int i = 0; i < count - 1; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    if (isLine)
                    {
                        if (points[i].Xpos == points[j].Xpos)
                            continue;

                        LineFit line = BaseFitAlgorithms.FitLineFromTwoPoints(points[i], points[j]);
                        Consider(new PlaneFit { A = line.A, C = line.C }, i, j, -1);
                        continue;
                    }

                    for (int k = j + 1; k < count; k++)
                    {
                        if (BaseFitAlgorithms.TryFitPlaneFromThreePoints(points[i], points[j], points[k], out PlaneFit plane))
                            Consider(plane, i, j, k);
                    }
                }
            }

            foreach (MsrPoint point in points)
                point.IsBasePlate = false;

            // Without any support base the flags stay clear and the fit chooses automatically.
            if (bestA < 0)
                return;

            points[bestA].IsBasePlate = true;
            points[bestB].IsBasePlate = true;
            if (bestC >= 0)
                points[bestC].IsBasePlate = true;

            void Consider(PlaneFit fit, int a, int b, int c)
            {
                double sse = 0;
                foreach (MsrPoint point in points)
                {
                    // A line fit has B = 0, so Ypos does not count for it.
                    double deviation = point.Value - (point.Xpos * fit.A + point.Ypos * fit.B + fit.C);
                    if (isLower ? deviation < -SUPPORT_EPSILON : deviation > SUPPORT_EPSILON)
                        return;

                    sse += deviation * deviation;
                }

                if (sse < bestSse)
                {
                    bestSse = sse;
                    bestA = a;
                    bestB = b;
                    bestC = c;
                }
            }
        }
    }
}
