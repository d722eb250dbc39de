/*
 * Builds the measurement overlay: a laser position readout, the measure button and a vibration
 * filter counter tied to Settings. MeasurementScreen drives it through SetDevice, SetLaserState
 * and SetMeasureButtonState.
 */
using Libraries;
using Models;
using UnityEngine;
using UnityEngine.UIElements;
using UI.Elements;
using API.UnitCommands;
using Libraries.TelmeZaAlgorithms;

namespace APP.Geometry.Screens.Measurement
{
    public class MeasurementUI : ScreenManager<ScreenType>.ScreenUI
    {
        /// <summary>
        /// Starts as a VLM readout until SetDevice switches its type.
        /// </summary>
        private LaserPosition _laser;

        /// <summary>
        /// Exposed so the screen can register pointer callbacks on it for hold-to-measure-all.
        /// </summary>
        public ActionButton MeasureBtn { get; private set; }
        
        public MeasurementUI(System.Action onMeasure)
        {
            var localization = I18n.Current.measurement;

            AddToClassList(USSClasses.ROOT);

            _laser = new LaserPosition(2.13f, VlDeviceType.Vlm, "laser", true);
            _laser.styleSheets.Add(Resources.Load<StyleSheet>("DeviceMeasurementDataUI"));
            _laser.usageHints = UsageHints.DynamicTransform;
            
            MeasureBtn = new ActionButton(onMeasure, localization.MeasureBtn,
                ActionButton.Color.Green, true, USSClasses.MEASURE, "measure-geometry", "buttons/", null, true);
            MeasureBtn.usageHints = UsageHints.DynamicTransform;

            // The counter runs from 1 to 10 in steps of 1, starting at the saved level. Values
            // below 1 are ignored, so the stored level never becomes 0.
            var vibrationLevel = new Counter(
                level =>
                {
                    if (level < 1)
                        return;
                    Settings.Instance.VibrationFilterLevel = (uint)level;
                },
                (int)Settings.Instance.VibrationFilterLevel,
                1, 10, 1,
                "vibration-level",
                I18n.Current.measurement.VibrationLevelLbl, "wave-icon");
            vibrationLevel.usageHints = UsageHints.DynamicTransform;

            Add(_laser);
            Add(MeasureBtn);
            Add(vibrationLevel);
        }

        /// <summary>
        /// True gives the "new measure" text in blue; false gives the normal measure text in green.
        /// </summary>
        public void SetMeasureButtonState(bool hasMeasuredValueAtCurrentPoint)
        {
            var localization = I18n.Current.measurement;
            MeasureBtn.Text = hasMeasuredValueAtCurrentPoint ? localization.NewMeasureBtn : localization.MeasureBtn ;
            MeasureBtn.ButtonColor = hasMeasuredValueAtCurrentPoint ? ActionButton.Color.Blue : ActionButton.Color.Green;
        }
        public void SetDevice(Device device)
        {
            // A null device keeps the readout's current type.
            if (device == null)
                return;
            _laser.SetType(device.Type);
        }

        public void SetLaserState(float laserValue, MeasurementQuality quality)
        {
            _laser.Quality = quality;
            _laser.Value = laserValue;
        }
        
        /// <summary>
        /// Only ROOT and MEASURE are applied in this class.
        /// </summary>
        private static class USSClasses
        {
            public const string ROOT = "measurement";
            public const string MEASURE = "measure-button";
            public const string MEASURE_PROGRESS = "measure-button__progress";
            public const string VIBRATION_LEVEL = "vibration-level";
            public const string LASER = "laser";
        }
    }
}
