/*
 * Three stages numbered 0 to 2, each with a Description matching its name.
 */
using System.ComponentModel;

namespace Models
{
    public enum MeasurementStage
    {
        [Description("PreStart")]
        PreStart,
        [Description("Measuring")]
        Measuring,
        [Description("Finished")]
        Finished
    }
}
