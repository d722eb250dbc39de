/*
 * Serializable string containers arranged as a tree: Report holds flat entries and three nested
 * objects (header, firstMeasurePage and paramsPage), and ParamsPage in turn nests a
 * GeometricParamsBlock. Every nested object is constructed inline, so walking from a new Report
 * down to geometricParamsBlock meets no null. All strings default to empty.
 */
using System;

namespace Libraries.Internationalization
{
    [Serializable]
    public class Report
    {
        public Header header = new();
        /// <summary>
        /// Report carries its own SaveBtn and BackBtn, separate from the entries of the same names
        /// in Common.
        /// </summary>
        public string ControlMeasureHeader = "";
        public string FirstMeasureHeader = "";
        public MeasurePage firstMeasurePage = new();
        public ParamsPage paramsPage = new();
        public string NoControlMeasureMsg = "";
        public string ShowBtn = "";
        public string HideBtn = "";
        public string SaveBtn = "";
        public string BackBtn = "";
        public string Sign = "";
        public string FormatFissure = "";
        public string FormatUnit = "";
        public string ThermalGrowthHeader = "";
        public string ShaftRunoutHeader = "";
    }

    [Serializable]
    public class Header
    {
        public string DateLbl = "";
        public string CompanyPlaceholder = "";
        public string OperatorPlaceholder = "";
        public string FileNameLbl = "";
        public string UnitsIDsLbl = "";
        public string ChangeLogoBtn = "";
    }

    /// <summary>
    /// The type is MeasurePage, though the Report field that holds it is named firstMeasurePage.
    /// </summary>
    [Serializable]
    public class MeasurePage
    {
        public string VerticalDataLbl = "";
        public string HorizontalDataLbl = "";
        public string OffsetLbl = "";
        public string FissureLbl = "";
        public string SpacerShaftLbl = "";
        public string FeetCorrectionsLbl = "";
        public string ResultQualityLbl = "";
        public string AverageValueLbl = "";
        public string A = "";
        public string B = "";
    }

    [Serializable]
    public class ParamsPage
    {
        public GeometricParamsBlock geometricParamsBlock = new();
        public string ToleranceHeader = "";
        public string ToleranceRange = "";
        public string Goal = "";
        public string Result = "";
        public string NoSelect = "";
        public string ToleranceRpmLbl = "";
        public string SoftFootHeader = "";
    }

    /// <summary>
    /// A Header entry plus seven entries whose names end in Speed, Diameter or Distance.
    /// </summary>
    [Serializable]
    public class GeometricParamsBlock
    {
        public string Header = "";
        public string RotationSpeed = "";
        public string CouplingDiameter = "";
        public string UnitsDistance = "";
        public string VlmCouplingDistance = "";
        public string CouplingFootDistance = "";
        public string FeetDistance = "";
        public string SpacerShaftDistance = "";
    }
}
