/*
 * Four presets numbered 0 to 3. RealTime is the default value.
 */
namespace Libraries.TelmeZaAlgorithms.MeasurementMethod
{
    public enum MethodSettingsPresetType
    {
        RealTime,
        Standard,
        Expert,
        Custom
    }
}
