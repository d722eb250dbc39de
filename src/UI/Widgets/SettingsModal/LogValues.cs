/*
 * Two values, 0 and 1. The trailing comma after MeasureParams is allowed.
 */
namespace UI.Widgets.SettingsModal
{
    public enum LogValues
    {
        Status,
        MeasureParams,
    }
}
