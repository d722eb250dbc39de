/*
 * Shows one laser reading as a number next to an aim marker whose horizontal line moves vertically
 * in proportion to the value. Value, Quality and SetType all end in UpdateValue, which writes
 * two-decimal text and maps the value from the measurement range onto the aim range, flipping the
 * direction for Vls. An Unreliable quality replaces the text with "?" and leaves the line where it
 * was. The quality is also mirrored as a modifier USS class.
 */
using APP.BasicAlignment.Views.MeasuringInformation;
using Libraries.TelmeZaAlgorithms;
using Models;
using UnityEngine;
using UnityEngine.UIElements;
using Measurement = Models.Measurement;

namespace UI.Elements
{
    [UxmlElement]
    public partial class LaserPosition : VisualElement
    {
        public const string StyleResource = "LaserPosition";

        private const string USSLaserPosition = "laser-position";

        private const string USSAim = "laser-position-aim";
        private const string USSAimLineVertical = "laser-position-aim__line-vertical";
        private const string USSAimLineVerticalUnreliable = "laser-position-aim__line-vertical--unreliable";
        private const string USSAimLineHorizontal = "laser-position-aim__line-horizontal";

        private const string USSValueLabel = "laser-position__value";

        /// <summary>
        /// Completed with the MeasurementQuality enum name, e.g.
        /// laser-position--quality-Unreliable.
        /// </summary>
        private const string USSQuality = "laser-position--quality-";

        /// <summary>
        /// Offset range of the horizontal aim line; mapped values are clamped into it.
        /// </summary>
        private static readonly (float, float) VerticalBoundaryAim = (-21f, 21f);

        private VisualElement _lineVertical;
        private VisualElement _lineHorizontal;
        private Label _valueLabel;
        private VlDeviceType _type;
        private float _value;

        private MeasurementQuality _quality;

        public float Value
        {
            get => _value;
            set
            {
                if (_value == value)
                    return;

                _value = value;
                UpdateValue(value);
            }
        }

        public MeasurementQuality Quality
        {
            get => _quality;
            set
            {
                if (_quality == value)
                    return;

                // Must run before _quality is overwritten, because UpdateQuality removes the class
                // named by the old _quality. The value is then redrawn, since the text depends on
                // whether the new quality is Unreliable.
                UpdateQuality(value);
                _quality = value;
                UpdateValue(_value);
            }
        }

        public LaserPosition() : this(0, VlDeviceType.Vlm)
        {
        }

        public LaserPosition(float value, VlDeviceType type, string className = null, bool preloadStyles = false)
        {
            if (preloadStyles)
            {
                styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            }

            AddToClassList(USSLaserPosition);

            if (!string.IsNullOrEmpty(className))
            {
                AddToClassList(className);
            }

            if (type == VlDeviceType.Vls)
            {
                style.borderLeftWidth = 1;
                style.borderBottomRightRadius = 20;
            }
            else
            {
                style.borderBottomLeftRadius = 20;
            }

            var label = DeviceMeasurementDataUI.CreateDeviceLabel(type);

            var aim = new VisualElement();
            aim.AddToClassList(USSAim);

            _lineVertical = new VisualElement();
            _lineVertical.AddToClassList(USSAimLineVertical);

            _lineHorizontal = new VisualElement();
            _lineHorizontal.AddToClassList(USSAimLineHorizontal);
            // Hint for an element whose transform changes often, as UpdateValue moves this line
            // with translate.
            _lineHorizontal.usageHints = UsageHints.DynamicTransform;

            var verticalAimUnreliable = new VisualElement();
            verticalAimUnreliable.AddToClassList(USSAimLineVerticalUnreliable);

            aim.Add(_lineVertical);
            aim.Add(_lineHorizontal);
            aim.Add(verticalAimUnreliable);

            _valueLabel = new Label();
            _valueLabel.AddToClassList(USSValueLabel);

            Value = value;
            _type = type;

            Add(aim);
            Add(label);
            Add(_valueLabel);

            // _quality still holds its default here, so this removes and re-adds the same class,
            // only applying the initial quality class.
            UpdateQuality(_quality);
            // Called directly because the Value setter skips the update when the value equals the
            // initial 0.
            UpdateValue(value);
        }

        public void SetType(VlDeviceType type)
        {
            _type = type;
            UpdateValue(_value);
        }

        private void UpdateValue(float value)
        {
            if (_quality == MeasurementQuality.Unreliable)
            {
                _valueLabel.text = "?";

                return;
            }

            _valueLabel.text = value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            // The mapped offset is multiplied by -1 for Vls, so its line moves opposite to other
            // device types.
            _lineHorizontal.style.translate = new Vector2(0, (_type == VlDeviceType.Vls ? -1 : 1) *
                                                             ConvertWithinRange(value, Measurement.LASER_VALUE_BOUNDARY, VerticalBoundaryAim));
        }

        private void UpdateQuality(MeasurementQuality quality)
        {
            RemoveFromClassList(USSQuality + _quality);
            AddToClassList(USSQuality + quality);
        }

        /// <summary>
        /// Linear map from fromRange to toRange, clamped to toRange. With fromRange (-10, 10) and
        /// toRange (-21, 21), value 5 gives diff 42 / 20 = 2.1 and -21 + 15 * 2.1 = 10.5; value 20
        /// gives 63, clamped to 21.
        /// </summary>
        private static float ConvertWithinRange(float value, (float, float) fromRange, (float, float) toRange)
        {
            var diff = (toRange.Item2 - toRange.Item1) / (fromRange.Item2 - fromRange.Item1);

            return System.Math.Clamp(toRange.Item1 + (value - fromRange.Item1) * diff, toRange.Item1, toRange.Item2);
        }
    }
}
