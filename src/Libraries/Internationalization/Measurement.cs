/*
 * Serializable string containers in which Measurement holds flat string entries and four nested
 * groups: methods, sideBarMeasurement, measurementsTable and methodSettings. Each group is
 * constructed inline, so the whole tree exists as soon as a Measurement is created. Every string
 * starts empty, and the classes store values only, with no methods.
 */
using System;

namespace Libraries.Internationalization
{

    [Serializable]
    public class Measurement
    {
        public string StartBtn = "";
        public string MeasureBtn = "";
        public string ShaftRunoutEmptyHint = "";
        public string NewMeasureBtn = "";
        public string ShaftRunoutMeasurementStartedNotification = "";
        public string ShaftRunoutMeasurementCompletedNotification = "";
        public string LiveAlignmentAccumulationTimeChangedNotification = "";
        public string FinishBtn = "";
        public string StepBackBtn = "";
        public string SelectMethodBtn = "";
        public string ClearMeasureModalMsg = "";
        public string StepBackModalMsg = "";
        public string VibrationLevelLbl = "";
        public string ExpertViewLbl = "";
        public string Points = "";
        /// <summary>
        /// Four of the five entries in Methods share their names with entries in
        /// AdditionalFeatures; Clock appears only here.
        /// </summary>
        public Methods methods = new();
        public SideBarMeasurement sideBarMeasurement = new();
        public MeasurementsTable measurementsTable = new();
        public MeasurementMethodSettings methodSettings = new();
    }

    /// <summary>
    /// This and the other SideBar classes in the namespace are separate types, one per area, each
    /// with its own entries.
    /// </summary>
    [Serializable]
    public class SideBarMeasurement
    {
        public string ResultBtn = "";
        public string TableBtn = "";
    }

    [Serializable]
    public class MeasurementsTable
    {
        public string QualityLbl = "";
        public string DeleteMeasureModalMsg = "";
        public string OutdatedDataLbl = "";
        public string OutdatedPrimaryDataInControlPhaseLbl = "";
        public string PrimaryMeasureLbl = "";
        public string ControlMeasureLbl = "";
    }

    [Serializable]
    public class Methods
    {
        public string Clock = "";
        public string SmartAngle = "";
        public string SmartPoints = "";
        public string SmartSpin = "";
        public string SmartSector = "";
    }

    /// <summary>
    /// Largest group here: paired Title and Description entries for four presets (Realtime,
    /// Standard, Expert, Custom), a Recommended entry, Polling entries with Off, One and Half
    /// variants plus labels and a unit, and two more titles.
    /// </summary>
    [Serializable]
    public class MeasurementMethodSettings
    {
        public string PresetRealtimeTitle = "";
        public string PresetRealtimeDescription = "";
        public string PresetStandardTitle = "";
        public string PresetStandardDescription = "";
        public string PresetExpertTitle = "";
        public string PresetExpertDescription = "";
        public string PresetCustomTitle = "";
        public string PresetCustomDescription = "";
        public string PresetRecommended = "";
        public string PollingTitle = "";
        public string PollingDescription = "";
        public string PollingDescriptionOff = "";
        public string PollingDescriptionOne = "";
        public string PollingDescriptionHalf = "";
        public string PollingOffLabel = "";
        public string PollingCenterLabel = "";
        public string PollingMaxLabel = "";
        public string PollingUnit = "";
        public string DataFilterTitle = "";
        public string DistanceMeterTitle = "";
    }
}
