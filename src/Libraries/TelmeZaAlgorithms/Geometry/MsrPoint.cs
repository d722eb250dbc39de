/*
 * Mutable sample shared by the fit routines: Xpos and Ypos locate it, Value is the measurement,
 * BaseValue receives the fitted base, and IsBasePlate marks reference points.
 */
using System;

namespace Libraries.TelmeZaAlgorithms.Geometry
{
    public sealed class MsrPoint
    {
        public int Index { get; set; }
        public double Xpos { get; set; }
        public double Ypos { get; set; }
        public double Value { get; set; }
        public double BaseValue { get; set; }
        public bool IsBasePlate { get; set; }
    }
}
