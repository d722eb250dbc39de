/*
 * Shows the smart-sector measurement on a RadialSector element and keeps it in step with a
 * SmartSectorMethodViewData, which this view also updates. The code treats each SectorsPositions
 * value's integer as its angle in degrees, with neighbors 45° apart. UpdateProgress records or
 * removes the measured sector, hides measured sectors, clears stale highlights and then highlights
 * what to measure next: the recommended sector, the two neighbors of a single measured sector, or
 * a third point derived from two. OnHeadsRotation marks the sector under the head as active,
 * skipping measured or unmeasurable positions.
 */
using System;
using System.Collections.Generic;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;
using Models;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Views.MeasuringInformation.Methods
{
    internal class SmartSectorMethodView : IMeasurementMethodView
    {
        /// <summary>
        /// Found by the name "SmartSector"; it is null when root is null or has no such element.
        /// </summary>
        private RadialSector _radial;

        public MeasurementMethodType MethodType => MeasurementMethodType.SmartSector;
        public VisualElement RootElement => _radial;

        public void Initialize(VisualElement root)
        {
            _radial = root?.Q<RadialSector>("SmartSector");
        }

        public void Show(MeasurementMethodViewData data)
        {
        }

        public void Hide()
        {
            _radial?.Reset();
        }

        public void UpdateProgress(MeasurementMethodViewData data, MeasurementStage stage, int duration)
        {
            if (data is not SmartSectorMethodViewData smartViewData)
            {
                return;
            }

            // No points yet, so later steps rebuild the radial from scratch.
            bool isPointZero = smartViewData.PointsCount == 0;

            if (smartViewData.CurrentSector is SectorsPositions currentSector)
            {
                if (smartViewData.RemoveMeasure)
                {
                    // Удаляемый сектор убираем из измеренных.
                    if (!smartViewData.MeasuredSectors.Remove(currentSector) && smartViewData.MeasuredSectors.Count > 0)
                    {
                        // If the current sector wasn't in the list, the last measured entry is
                        // dropped instead.
                        smartViewData.MeasuredSectors.RemoveAt(smartViewData.MeasuredSectors.Count - 1);
                    }
                    _radial.SetActive(SectorToAngle(currentSector), false);
                    smartViewData.HoveredSector = null;
                    // Treating a removal as the zero-point case resets the radial and redraws it
                    // below from the remaining measured sectors.
                    isPointZero = true;
                }
                else if (!smartViewData.MeasuredSectors.Contains(currentSector))
                {
                    // The Contains check keeps each sector in the list only once.
                    smartViewData.MeasuredSectors.Add(currentSector);

                    _radial.SetActive(SectorToAngle(currentSector), false);
                    smartViewData.HoveredSector = null;

                    if (!isPointZero)
                    {
                        // In the zero-point case this sector is hidden later, together with every
                        // other measured one.
                        _radial.HideSector(SectorToAngle(currentSector));
                    }
                }
            }

            // Когда измеряется вторая точка, то убираем варианты выбора для второй точки
            var (firstVariant, secondVariant) = smartViewData.SecondPointVariants;
            // Variants highlighted on an earlier call are cleared unless exactly one sector is
            // measured, in which case they are recomputed below.
            if (firstVariant.HasValue || secondVariant.HasValue)
            {
                if (smartViewData.MeasuredSectors.Count != 1)
                {
                    RemoveSecondPointHighlights(_radial, smartViewData);
                }
            }

            // This step is skipped in the zero-point case, where the reset below clears every
            // highlight anyway.
            if (!isPointZero && smartViewData.PrevRecommendedSector.HasValue
                && (smartViewData.RecommendedSector == null || smartViewData.RecommendedSector.Value != smartViewData.PrevRecommendedSector.Value))
            {
                // Снимаем подсветку с устаревшей рекомендации.
                _radial.SetHighlight(SectorToAngle(smartViewData.PrevRecommendedSector.Value), false);
            }

            if (isPointZero)
            {
                smartViewData.HoveredSector = null;
                _radial.Reset();
                _radial.RemoveHighlights();
                _radial.RemoveActive();

                // Measured sectors stay hidden after the reset.
                foreach (var sector in smartViewData.MeasuredSectors)
                {
                    _radial.HideSector(SectorToAngle(sector));
                }
            }

            // Сбрасываем варианты для второй точки
            smartViewData.SecondPointVariants = (null, null);

            // Подсвечиваем рек. секторы
            if (smartViewData.MeasuredSectors.Count > 0 && smartViewData.RecommendedSector.HasValue
                && !smartViewData.MeasuredSectors.Contains(smartViewData.RecommendedSector.Value))
            {
                // The recommendation takes priority when it exists, at least one sector is
                // measured and the recommended sector isn't measured yet.
                _radial.SetHighlight(SectorToAngle(smartViewData.RecommendedSector.Value), true);
            }
            else if (smartViewData.MeasuredSectors.Count == 1)
            {
                // Otherwise, with one sector measured, both of its neighbors are offered. For a
                // sector at 0° they are 315° and 45°, stored as indices 7 and 1.
                var measuredSector = smartViewData.MeasuredSectors[0];
                var leftVariant = OffsetSector(measuredSector, -1);
                var rightVariant = OffsetSector(measuredSector, 1);
                _radial.SetHighlight(SectorToAngle(leftVariant), true);
                _radial.SetHighlight(SectorToAngle(rightVariant), true);

                smartViewData.SecondPointVariants = (SectorToIndex(leftVariant), SectorToIndex(rightVariant));
            }
            else if (smartViewData.MeasuredSectors.Count == 2)
            {
                // With two sectors measured and no usable recommendation, one third point is
                // derived and highlighted unless it is already measured.
                var nextSector = ResolveNextAfterTwo(smartViewData.MeasuredSectors[0], smartViewData.MeasuredSectors[1]);
                if (!smartViewData.MeasuredSectors.Contains(nextSector))
                {
                    _radial.SetHighlight(SectorToAngle(nextSector), true);
                }
            }

            // Kept so the next call can compare against it and remove the highlight from an
            // outdated recommendation.
            smartViewData.PrevRecommendedSector = smartViewData.RecommendedSector;
        }

        public void OnHeadsRotation(MeasurementMethodViewData data, float angle)
        {
            if (data is not SmartSectorMethodViewData smartViewData)
            {
                return;
            }

            var currentSector = SmartSectorMethod.AngleToSector(angle);
            // A null sector means the angle lies outside every sector, so any hovered marker is
            // cleared.
            if (currentSector == null)
            {
                if (smartViewData.HoveredSector.HasValue)
                {
                    _radial.SetActive(SectorToAngle(smartViewData.HoveredSector.Value), false);
                    smartViewData.HoveredSector = null;
                }

                return;
            }

            // When the head moves from one sector to another, the old sector is turned off first.
            if (smartViewData.HoveredSector.HasValue && smartViewData.HoveredSector.Value != currentSector.Value)
            {
                _radial.SetActive(SectorToAngle(smartViewData.HoveredSector.Value), false);
            }

            // Сектор, который был измерен НЕЛЬЗЯ подсвечивать при наведении
            if (!smartViewData.IsPositionMeasureble || smartViewData.MeasuredSectors.Contains(currentSector.Value))
            {
                if (smartViewData.HoveredSector.HasValue)
                {
                    _radial.SetActive(SectorToAngle(smartViewData.HoveredSector.Value), false);
                    smartViewData.HoveredSector = null;
                }

                // When the position can't be measured, every active marker is cleared, not just
                // the hovered one.
                if (!smartViewData.IsPositionMeasureble)
                {
                    _radial.RemoveActive();
                }

                return;
            }

            // Remembered so the marker can be turned off when the head moves on.
            smartViewData.HoveredSector = currentSector;
            _radial.SetActive(SectorToAngle(currentSector.Value), true);
        }

        public void Refresh()
        {
        }

        /// <summary>
        /// Returns null when there is no radial element.
        /// </summary>
        public IMeasurementMethodViewState CaptureState()
        {
            return _radial != null
                ? new ViewState { RadialState = _radial.CaptureState() }
                : null;
        }

        public void ApplyState(IMeasurementMethodViewState state)
        {
            // States from other views are ignored, because each view has its own private state
            // type.
            if (state is not ViewState viewState)
            {
                return;
            }

            _radial?.ApplyState(viewState.RadialState);
        }

        private sealed class ViewState : IMeasurementMethodViewState
        {
            public RadialSector.State RadialState;
        }

        private static float SectorToAngle(SectorsPositions sector) => (int)sector;

        /// <summary>
        /// Converts degrees to a step index; for example, 90 gives 2.
        /// </summary>
        private static int SectorToIndex(SectorsPositions sector) => (int)sector / SmartSectorMethodViewData.SectorAngleStep;

        /// <summary>
        /// Сместить сектор по окружности: offset=-1 - влево, offset=+1 - вправо, есть обёртка вокруг 0°.
        /// </summary>
        private static SectorsPositions OffsetSector(SectorsPositions sector, int offset)
        {
            int raw = (int)sector + offset * SmartSectorMethodViewData.SectorAngleStep;
            int count = 360;
            raw %= count;

            // C#'s % keeps the sign of the dividend, so 0° stepped back gives −45, which this
            // check turns into 315.
            if (raw < 0)
            {
                raw += count;
            }

            return (SectorsPositions)raw;
        }

        /// <summary>
        /// Сбрасывает подсветку ранее показанных вариантов для второй точки.
        /// </summary>
        private static void RemoveSecondPointHighlights(RadialSector radial, SmartSectorMethodViewData data)
        {
            if (data.SecondPointVariants.First.HasValue)
            {
                radial.SetHighlight(IndexToAngle(data.SecondPointVariants.First.Value), false);
            }
            if (data.SecondPointVariants.Second.HasValue)
            {
                radial.SetHighlight(IndexToAngle(data.SecondPointVariants.Second.Value), false);
            }

            data.SecondPointVariants = (null, null);
        }

        /// <summary>
        /// The inverse of SectorToIndex; for example, index 7 gives 315.
        /// </summary>
        private static float IndexToAngle(int index) => index * SmartSectorMethodViewData.SectorAngleStep;

        /// <summary>
        /// Выбирает дальнейшую точку для увеличения шага относительно уже введенных.
        /// </summary>
        /// <remarks>
        /// Нужно для определения третьей точки по двум измеренным.
        /// Дальнейшие точки определяются алгоритмом.
        /// </remarks>
        private static SectorsPositions ResolveNextAfterTwo(SectorsPositions first, SectorsPositions second)
        {
            // With N as the first point, the next point steps 45° past NE when the second point is
            // NE, and otherwise steps 45° back from the second point.
            if (first == SectorsPositions.N)
            {
                return second == SectorsPositions.NE
                    ? OffsetSector(second, 1)
                    : OffsetSector(second, -1);
            }

            // When the second point came before the first in enum order, the next point is taken
            // one step further back, wrapping from N to NW.
            if (first > second)
            {
                return second <= SectorsPositions.N
                    ? SectorsPositions.NW
                    : OffsetSector(second, -1);
            }

            // When the first point doesn't come after the second in enum order, the next point is
            // one step past the second. A second point at NW or later wraps to N.
            return second >= SectorsPositions.NW
                ? SectorsPositions.N
                : OffsetSector(second, 1);
        }
    }
}
