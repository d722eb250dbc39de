using Libraries.TelmeZaAlgorithms.MeasurementMethod;
using Models;
using System;
using System.Collections.Generic;

namespace APP.BasicAlignment.Views.MeasuringInformation.Methods
{
    /// <summary>
    /// View-side state for the sector picker: which sectors are measured, which one the heads are
    /// over, and which one is suggested next.
    /// </summary>
    public class SmartSectorMethodViewData : MeasurementMethodViewData
    {
        /// <summary>
        /// Eight sectors of 45 degrees cover the full circle.
        /// </summary>
        public const int MaxSectorsCount = 8;

        /// <summary>
        /// Sector enum values are treated as angles in degrees, so value / 45 gives a 0..7 index.
        /// </summary>
        public const int SectorAngleStep = 45;

        public override MeasurementMethodType Type { get; } = MeasurementMethodType.SmartSector;

        /// <summary>
        /// Capacity only; the list itself does not stop duplicates or limit its length, the view
        /// checks Contains before adding.
        /// </summary>
        public List<SectorsPositions> MeasuredSectors = new List<SectorsPositions>(MaxSectorsCount);
        /// <summary>Сектор, над которым находится головка в данный момент.</summary>
        public SectorsPositions? CurrentSector;
        /// <summary>Подсвеченный сектор, над которым находится головка и в котором можно измерять значение.</summary>
        public SectorsPositions? HoveredSector;
        /// <summary>Рекомендуемый сектор.</summary>
        public SectorsPositions? RecommendedSector;
        /// <summary>Рекомендуемый сектор, который был актуален до обновления.</summary>
        public SectorsPositions? PrevRecommendedSector;
        /// <summary>Сектора для выбора второй точки по 1 измеренной</summary>
        public (int? First, int? Second) SecondPointVariants = new (null, null);

        public SmartSectorMethodViewData(int pointsCount = 0)
        {
            PointsCount = pointsCount;
            Direction = MeasureDirection.None;
        }

        public override void Clear()
        {
            base.Clear();
            CurrentSector = null;
            HoveredSector = null;
            RecommendedSector = null;
            PrevRecommendedSector = null;
            // A new list is created rather than cleared, so any reference kept to the old list
            // keeps its contents.
            MeasuredSectors = new(MaxSectorsCount);
            SecondPointVariants = new(null, null);
        }

        /// <summary>
        /// Методом обновляются данные, связанные с выбором секторов для измерения.
        /// </summary>
        public static void FillWithCurrentData(SmartSectorMethodViewData data, MeasurementMethod method, float? angle, double phase, int pointsCount)
        {
            // While removing a measure, CurrentSector stays on the sector being removed so
            // UpdateProgress can drop that one.
            if (!data.RemoveMeasure)
            {
                data.CurrentSector = SmartSectorMethod.AngleToSector(angle);
            }
            // Saved before recalculating so the view can clear the highlight of a suggestion that
            // has changed.
            data.PrevRecommendedSector = data.RecommendedSector;
            // With fewer than three points the recommendation is left untouched; the view picks
            // neighbours itself for the second and third points.
            if (pointsCount >= 3)
            {
                data.RecommendedSector = method.CalculateRecommendedSector(phase);
            }
        }
    }
}
