/*
 * Serializable holder of six string entries, all defaulting to empty strings, with no logic.
 */
using System;

namespace Libraries.Internationalization
{
    [Serializable]
    public class Coupling
    {
        public string Gap = "";
        public string Diameter = "";
        public string MetricFissureStandart = "";
        public string MetricFissureCustom = "";
        public string ImperialFissureStandart = "";
        public string ImperialFissureCustom = "";
    }
}
