/*
 * Holds one device's measured points as parallel columns, so that index i in Statuses, Cos, Sin,
 * LaserValues and Distance describes the same point. Angles are not stored but derived per point
 * from the cosine and sine through the device's conversion. GetCorrectedLaserValue adjusts a laser
 * reading by that angle and a distance vector, and ToString lists each point's angle and laser
 * value.
 */
using System;
using Libraries.TelmeZaAlgorithms;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;
using Models;
using UniMob;

namespace Models
{
    public class UnitMeasurementsSoA
    {
        public TelmeZaDevice Device;

        public VLArray<API.UnitCommands.MeasureStatus> Statuses;

        public RMSEStatus[] RMSEStatuses;

        /// <summary>
        /// Косинусы
        /// </summary>
        public VLArray<double> Cos;

        /// <summary>
        /// Синусы
        /// </summary>
        public VLArray<double> Sin;

        /// <summary>
        /// Угол в радианах рассчитанный по абсолютным значениям
        /// </summary>
        public double AngleRad(int i) =>
            TelmeZaAlgorithms.ConvertDeviceInclinometerDataToRadians(Device, Cos[i], Sin[i]);

        /// <summary>
        /// Угол в градусах рассчитанный по абсолютным значениям
        /// </summary>
        public double Angle(int i) =>
            TelmeZaAlgorithms.ConvertDeviceInclinometerDataToDegrees(Device, Cos[i], Sin[i]);

        /// <summary>
        /// Лазерное значение
        /// </summary>
        public VLArray<double> LaserValues;

        /// <summary>
        /// Расстояние до объекта
        /// </summary>
        public VLArray<double> Distance;

        /// <summary>
        /// The vector's amplitude is first rescaled to amplitude / Shift / 2, or to 0 when Shift is
        /// 0. The reading is then scaled around shift by 1 - a * sin(angle - phase + π/2), and the
        /// point's own angle is used when angleRad is null. Example: amplitude 0.2 with Shift 10
        /// gives a = 0.01; at angle equal to phase the sine is 1, so reading 2 with shift 1 gives
        /// (2 - 1) * 0.99 + 1 = 1.99.
        /// </summary>
        public double GetCorrectedLaserValue(int i, double shift, MeasurementVector distanceVector, double? angleRad = null)
        {
            distanceVector.Amplitude = distanceVector.Shift != 0 ? distanceVector.Amplitude / distanceVector.Shift / 2 : 0;
            return ((LaserValues[i] - shift) *
               (1 - distanceVector.Amplitude *
               Math.Sin(TelmeZaAlgorithms.NormalizeRadians((angleRad ?? AngleRad(i)) - distanceVector.Phase + Math.PI / 2))) + shift);
        }

        /// <summary>
        /// The count comes from LaserValues alone, so the other columns are indexed on the
        /// assumption that they are at least as long.
        /// </summary>
        public int Count => LaserValues.Count;

        /// <summary>
        /// Returns null once idx reaches Count; the cosine and sine are truncated to int in the
        /// result.
        /// </summary>
        public UnitMeasurement? GetUnitMeasurement(int idx)
        {
            return idx < Count ? new UnitMeasurement
            {
                Cos = (int)Cos[idx],
                Sin = (int)Sin[idx],
                LaserValue = LaserValues[idx]
            } : null;
        }

        public double RMSESigma;

        /// <summary>
        /// Produces the device type followed by one "(A:angle,L:laser)" entry per point, with the
        /// angle to one decimal and the laser value to two, ending in a newline.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append(Device.Type);
            sb.Append(": ");

            for (var i = 0; i < Count; i++)
            {
                sb.Append("(A:");
                sb.Append(Angle(i).ToString("F1"));
                sb.Append(",");
                sb.Append("L:");
                sb.Append(LaserValues[i].ToString("F2"));
                sb.Append(")");
            }

            sb.Append("\n");

            return sb.ToString();
        }
    }
}
