/*
 * A numeric reading paired with a unit that, unlike in DialIndicatorMeasurement, is always
 * present.
 */
using Libraries.TelmeZaAlgorithms;

namespace API.AccessoryService.DialIndicators
{
    public readonly struct DialIndicatorValue
    {
        public double Value { get; }
        public Units Unit { get; }

        public DialIndicatorValue(double value, Units unit)
        {
            Value = value;
            Unit = unit;
        }
    }
}
