/*
 * Serializable string holders in which Geometry keeps its entries flat except measurementType, a
 * nested MeasurementType created with the object. Every string defaults to empty.
 */
using System;

namespace Libraries.Internationalization
{

    [Serializable]
    public class Geometry
    {
        public string Point = "";
        public MeasurementType measurementType = new();
        public string BaseModeAuto = "";
        public string BaseModePositive = "";
        public string BaseModeNegative = "";
        public string BaseModeCustom = "";
        public string SelectBasePoint = "";
        public string SelectBasePointReplace = "";
        public string CollinearBasePoints = "";
        public string InputTolerance = "";
    }

    /// <summary>
    /// Label, Plane and Flange entries, all empty until assigned.
    /// </summary>
    [Serializable]
    public class MeasurementType
    {
        public string Label = "";
        public string Plane = "";
        public string Flange = "";
    }
}
