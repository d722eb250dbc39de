using System;
using System.Collections.Generic;
using System.Linq;

namespace Libraries.TelmeZaAlgorithms
{
    public static partial class TelmeZaAlgorithms
    {
        /// <summary>
        /// Turns a stream of unit readings into one reading. Convergence 1 means the filtered
        /// reading is final.
        /// </summary>
        public interface ICustomFilter
        {
            void Clear();

            (double convergence, VLOption<UnitMeasurement> filtered) AddNewPoint(UnitMeasurement measurement);
        }

        /// <summary>
        /// Averages the last 3·level readings: the laser value as a mean without the lowest and
        /// highest value (from four readings on), the angle as the mean of the raw axes.
        /// Convergence is the share of the window filled.
        /// </summary>
        public class FastFilter : ICustomFilter
        {
            private readonly int _windowSize;
            private readonly List<UnitMeasurement> _window;

            public FastFilter(int level)
            {
                _windowSize = Math.Max(1, 3 * level);
                _window = new List<UnitMeasurement>(_windowSize);
            }

            public void Clear()
            {
                _window.Clear();
            }

            public (double convergence, VLOption<UnitMeasurement> filtered) AddNewPoint(UnitMeasurement measurement)
            {
                _window.Add(measurement);
                if (_window.Count > _windowSize)
                    _window.RemoveAt(0);

                List<double> laser = _window.Select(point => point.LaserValue).OrderBy(value => value).ToList();
                if (laser.Count >= 4)
                    laser = laser.GetRange(1, laser.Count - 2);

                var filtered = new UnitMeasurement
                {
                    Cos = (int)Math.Round(_window.Average(point => (double)point.Cos)),
                    Sin = (int)Math.Round(_window.Average(point => (double)point.Sin)),
                    LaserValue = laser.Average()
                };

                return ((double)_window.Count / _windowSize, filtered);
            }
        }

        /// <summary>
        /// Exponential smoothing of the raw angle vector against vibration: each new reading
        /// moves the output by 1/(level + 1) of the way, so level 0 passes readings through.
        /// </summary>
        public class AngleVibrationFilterSinCos
        {
            private double _cos;
            private double _sin;
            private bool _hasValue;

            public uint FilterLevel { get; private set; }

            public void ClearWith(short cos, short sin)
            {
                _cos = cos;
                _sin = sin;
                _hasValue = true;
            }

            public (short, short) AddAndFilter(short cos, short sin)
            {
                if (!_hasValue)
                {
                    ClearWith(cos, sin);
                }
                else
                {
                    double weight = 1.0 / (FilterLevel + 1.0);
                    _cos += (cos - _cos) * weight;
                    _sin += (sin - _sin) * weight;
                }

                return ((short)Math.Round(_cos), (short)Math.Round(_sin));
            }

            public void ChangeFilterLevel(uint level, short cos, short sin)
            {
                FilterLevel = level;
                ClearWith(cos, sin);
            }
        }
    }
}
