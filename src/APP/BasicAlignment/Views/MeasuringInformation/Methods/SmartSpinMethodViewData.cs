/*
 * View data for the smart-spin method; it adds nothing beyond its method type.
 */
using Models;

namespace APP.BasicAlignment.Views.MeasuringInformation.Methods
{
    public class SmartSpinMethodViewData : MeasurementMethodViewData
    {
        public override MeasurementMethodType Type { get; } = MeasurementMethodType.SmartSpin;

        public override void Clear() => base.Clear();
    }
}
