/*
 * Serializable containers in which BasicFeatures is a string array and AdditionalFeatures holds
 * one string per named feature, created inline with the object.
 */
using System;

namespace Libraries.Internationalization
{
    [Serializable]
    public class Features
    {
        /// <summary>
        /// Starts as a zero-length array rather than null, so iterating it before anything assigns
        /// it runs no iterations.
        /// </summary>
        public string[] BasicFeatures = {};
        public AdditionalFeatures AdditionalFeatures = new();
    }

    [Serializable]
    public class AdditionalFeatures
    {
        public string SmartAngle = "";
        public string LiveMoveMode = "";
        public string SoftFootCheck = "";
        public string SpacerShaft = "";
        public string SmartPoints = "";
        public string SmartSpin = "";
        public string ThermalGrowth = "";
        public string BoltOrBaseBound = "";
        public string ShimsCalculator = "";
        public string SmartSector = "";
        public string VirtualAlignment = "";
    }
}
