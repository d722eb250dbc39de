/*
 * Holds one step's rotation angles and laser values for both heads as tuples and turns them into a
 * pair of UnitMeasurement values through UnitMeasurement.FromDegrees, using the current VLM and
 * VLS devices from Devices.Instance.
 */
using Libraries;
using Libraries.TelmeZaAlgorithms;

namespace Models
{
    public struct MeasurementStep
    {
        public (double mdeg, double sdeg) Rotations;
        public (double m, double s) LaserValues;

        public MeasurementStep((double mdeg, double sdeg) rotations, (double m, double s) laserValues)
        {
            Rotations = rotations;
            LaserValues = laserValues;
        }

        internal (UnitMeasurement mum, UnitMeasurement sum) SeparateUnits()
        {
            return (
                UnitMeasurement.FromDegrees(Devices.Instance.VLM.ToVLDevice(), Rotations.sdeg, LaserValues.s),
                UnitMeasurement.FromDegrees(Devices.Instance.VLS.ToVLDevice(), Rotations.mdeg, LaserValues.m)
            );
        }
    }
}
