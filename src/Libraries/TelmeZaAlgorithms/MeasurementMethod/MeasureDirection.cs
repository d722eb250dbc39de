/*
 * Four directions. None is 0, so an unset field reads as None.
 */
namespace Libraries.TelmeZaAlgorithms.MeasurementMethod
{
    public enum MeasureDirection
    {
        None,
        Clockwise,
        Counterclockwise,
        Any
    }
}
