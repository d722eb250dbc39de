/*
 * Four quality levels, each with a Description attribute whose text matches the member name.
 */
using System.ComponentModel;

namespace Models
{
    public enum MeasurementQuality
    {
        [Description("Normal")]
        Normal,
        [Description("Caution")]
        Caution,
        [Description("Alert")]
        Alert,
        [Description("Unreliable")]
        Unreliable
    }
}
