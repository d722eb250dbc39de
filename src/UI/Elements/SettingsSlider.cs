/*
 * Builds a horizontal settings slider: a UI Toolkit Slider stacked over a track and a fill bar,
 * with min, value and max labels underneath. The current value lives in _value. Every path that
 * changes it runs it through NormalizeValue, which clamps it to the range and snaps it to the
 * step. Those paths are the Value setter, the range and step setters, and drags on the inner
 * slider. After each change UpdateVisualState resizes the fill and moves or rewrites the value
 * label. The value-changed event is raised only when the normalized value actually differs from
 * the stored one.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class SettingsSlider : VisualElement
    {
        private const string StyleResource     = "SettingsSlider";
        private const string USSRoot           = "settings-slider";
        private const string USSControlArea    = "settings-slider__control-area";
        private const string USSTrack          = "settings-slider__track";
        private const string USSFill           = "settings-slider__fill";
        private const string USSControl        = "settings-slider__control";
        private const string USSLabels         = "settings-slider__labels";
        private const string USSLabel          = "settings-slider__label";
        private const string USSLabelMin       = "settings-slider__label--min";
        private const string USSLabelValue     = "settings-slider__label--value";
        private const string USSLabelMax       = "settings-slider__label--max";

        private Slider        _slider;
        private VisualElement _fill;
        private Label         _minLabel;
        private Label         _valueLabel;
        private Label         _maxLabel;

        /// <summary>
        /// Range bounds. NormalizeRange keeps _lowValue &lt;= _highValue, so setting LowValue above
        /// HighValue swaps them, and the LowValue getter then returns the former high value.
        /// </summary>
        private float _lowValue;
        private float _highValue = 1f;
        /// <summary>
        /// Snap increment. 0 means no snapping.
        /// </summary>
        private float _step;
        private float _value;

        /// <summary>
        /// When false, the value label shows _staticValueLabelText centered instead of the
        /// formatted value at the thumb position.
        /// </summary>
        private bool                _isValueLabelDynamic = true;
        private string              _staticValueLabelText = string.Empty;
        private Func<float, string> _valueFormatter = DefaultValueFormatter;

        /// <summary>
        /// Starts with an empty handler so it can be invoked without a null check.
        /// </summary>
        private event Action<float> _onValueChanged = _ => { };

        [UxmlAttribute("low-value")]
        public float LowValue
        {
            get => _lowValue;
            set
            {
                if (Mathf.Approximately(_lowValue, value))
                {
                    return;
                }

                _lowValue = value;
                NormalizeRange();
                ApplyRange();
                // Reassigning the stored value re-clamps it into the new range and syncs the inner
                // slider. The event fires only if clamping moved the value.
                Value = _value;
            }
        }

        [UxmlAttribute("high-value")]
        public float HighValue
        {
            get => _highValue;
            set
            {
                if (Mathf.Approximately(_highValue, value))
                {
                    return;
                }

                _highValue = value;
                NormalizeRange();
                ApplyRange();
                // Example: with low 0, high 10 and value 8, setting HighValue to 5 clamps the
                // value to 5 and raises the event with 5.
                Value = _value;
            }
        }

        [UxmlAttribute("step")]
        public float Step
        {
            get => _step;
            set
            {
                if (Mathf.Approximately(_step, value))
                {
                    return;
                }

                // Negative steps are stored as 0, which disables snapping. Reassigning Value then
                // snaps the current value to the new step.
                _step = Mathf.Max(0f, value);
                Value = _value;
            }
        }

        [UxmlAttribute("value")]
        public float Value
        {
            get => _value;
            set
            {
                var normalizedValue = NormalizeValue(value);
                // Even when the value is unchanged, the visuals are refreshed, but no event is
                // raised.
                if (Mathf.Approximately(_value, normalizedValue))
                {
                    UpdateVisualState();
                    return;
                }

                _value = normalizedValue;
                // Writing without notify keeps the inner slider from raising its own change event,
                // which would re-enter OnSliderChanged.
                _slider?.SetValueWithoutNotify(_value);
                UpdateVisualState();
                _onValueChanged(_value);
            }
        }

        [UxmlAttribute("min-label")]
        public string MinLabelText
        {
            get => _minLabel?.text ?? string.Empty;
            set
            {
                if (_minLabel == null)
                {
                    return;
                }

                // Null is stored as an empty string.
                _minLabel.text = value ?? string.Empty;
            }
        }

        [UxmlAttribute("max-label")]
        public string MaxLabelText
        {
            get => _maxLabel?.text ?? string.Empty;
            set
            {
                if (_maxLabel == null)
                {
                    return;
                }

                _maxLabel.text = value ?? string.Empty;
            }
        }

        public event Action<float> OnValueChanged
        {
            add => _onValueChanged += value;
            remove => _onValueChanged -= value;
        }

        public SettingsSlider() : this(0f, 1f, 0.5f)
        {
        }

        public SettingsSlider(
            float           lowValue,
            float           highValue,
            float           value,
            float           step           = 0f,
            Action<float>   onValueChanged = null,
            string          styleRes       = StyleResource)
        {
            styleSheets.Add(Resources.Load<StyleSheet>(styleRes));
            AddToClassList(USSRoot);

            // Fields are written directly instead of through the properties because the child
            // elements don't exist yet. NormalizeRange still swaps an inverted range.
            _lowValue  = lowValue;
            _highValue = highValue;
            _step      = Mathf.Max(0f, step);
            NormalizeRange();
            // Starting at the normalized low value means the later Value assignment raises the
            // event, including onValueChanged, whenever value differs from lowValue. For example,
            // (0, 1, 0.5) starts at 0 and then notifies with 0.5.
            _value = NormalizeValue(lowValue);

            // Build must run after the range and starting value are set, since it creates the
            // inner slider from them.
            Build();

            if (onValueChanged != null)
            {
                _onValueChanged += onValueChanged;
            }

            Value = value;
        }

        public void SetValueFormatter(Func<float, string> valueFormatter)
        {
            // Null restores the default formatter, which prints at most two decimals: 0.5 becomes
            // "0.5", 2.333 becomes "2.33" and 3 becomes "3".
            _valueFormatter = valueFormatter ?? DefaultValueFormatter;
            UpdateVisualState();
        }

        public void SetStaticValueLabel(string text)
        {
            _isValueLabelDynamic = false;
            _staticValueLabelText = text ?? string.Empty;
            UpdateVisualState();
        }

        public void SetDynamicValueLabel()
        {
            _isValueLabelDynamic = true;
            UpdateVisualState();
        }

        private void Build()
        {
            // Control area ─────────────────────────────────────────────────────────
            var controlArea = VisualElementTools.CreateElement(new VisualElement(), USSControlArea);

            var track = VisualElementTools.CreateElement(new VisualElement(), USSTrack);
            controlArea.Add(track);

            // The fill also carries the track class, and it is added after the track so it draws
            // on top of it. Its width is set as a percentage in UpdateVisualState.
            _fill = VisualElementTools.CreateElement(new VisualElement(), USSTrack, USSFill);
            controlArea.Add(_fill);

            // The inner slider is added after the track and fill so it draws above both.
            _slider = VisualElementTools.CreateElement(new Slider(_lowValue, _highValue, SliderDirection.Horizontal, 0f), USSControl);
            _slider.direction = SliderDirection.Horizontal;
            _slider.RegisterValueChangedCallback(OnSliderChanged);
            ApplyRange();
            // Sync the starting value without notify so OnSliderChanged isn't triggered during
            // construction.
            _slider.SetValueWithoutNotify(_value);
            controlArea.Add(_slider);

            Add(controlArea);

            // Labels ───────────────────────────────────────────────────────────────
            var labelsContainer = VisualElementTools.CreateElement(new VisualElement(), USSLabels);

            _minLabel  = VisualElementTools.CreateElement(new Label(), USSLabel, USSLabelMin);
            _valueLabel = VisualElementTools.CreateElement(new Label(), USSLabel, USSLabelValue);
            _maxLabel  = VisualElementTools.CreateElement(new Label(), USSLabel, USSLabelMax);

            labelsContainer.Add(_minLabel);
            labelsContainer.Add(_valueLabel);
            labelsContainer.Add(_maxLabel);

            Add(labelsContainer);
        }

        private void UpdateVisualState()
        {
            // Does nothing until Build has created the fill and value label.
            if (_fill == null || _valueLabel == null)
            {
                return;
            }

            var range         = _highValue - _lowValue;
            // Position as a fraction of the range; an empty range gives 0. Example: low 0, high 10
            // and value 2.5 give 25, so the fill is 25% wide and the dynamic label's left edge
            // sits at 25%.
            var normalizedPct = range <= 0f ? 0f : Mathf.Clamp01((_value - _lowValue) / range);
            var offset        = normalizedPct * 100f;

            _fill.style.width = new Length(offset, LengthUnit.Percent);

            if (_isValueLabelDynamic)
            {
                _valueLabel.style.left = new Length(offset, LengthUnit.Percent);
                _valueLabel.text       = _valueFormatter(_value);
            }
            else
            {
                // Static text is placed at the horizontal middle regardless of the value.
                _valueLabel.style.left = new Length(50, LengthUnit.Percent);
                _valueLabel.text       = _staticValueLabelText;
            }
        }

        private void OnSliderChanged(ChangeEvent<float> evt)
        {
            // Drags can land between steps. The raw value is snapped and, if that moved it,
            // written back without notify so the thumb shows the snapped position.
            var normalizedValue = NormalizeValue(evt.newValue);

            if (!Mathf.Approximately(normalizedValue, evt.newValue))
            {
                _slider.SetValueWithoutNotify(normalizedValue);
            }

            // Only a change of the snapped value raises the event. With step 1, moving from 3.2 to
            // 3.4 keeps 3 and only refreshes the visuals.
            if (Mathf.Approximately(_value, normalizedValue))
            {
                UpdateVisualState();
                return;
            }

            _value = normalizedValue;
            UpdateVisualState();
            _onValueChanged(_value);
        }

        private void NormalizeRange()
        {
            // Swaps an inverted range so clamping and the fill ratio see low <= high.
            if (_lowValue <= _highValue)
            {
                return;
            }

            var tmp = _highValue;
            _highValue = _lowValue;
            _lowValue  = tmp;
        }

        private void ApplyRange()
        {
            if (_slider == null)
            {
                return;
            }

            _slider.lowValue  = _lowValue;
            _slider.highValue = _highValue;
        }

        private float NormalizeValue(float value)
        {
            var min = Mathf.Min(_lowValue, _highValue);
            var max = Mathf.Max(_lowValue, _highValue);
            var clampedValue = Mathf.Clamp(value, min, max);

            if (_step <= 0f)
            {
                return clampedValue;
            }

            // Steps are counted from the low value, not from zero. Example: low 0, high 10, step 3
            // and value 8 give round(2.67) = 3 and a result of 9. Value 10 gives round(3.33) = 3
            // and also 9.
            var steps = Mathf.Round((clampedValue - _lowValue) / _step);
            // The final clamp catches rounding past the range. Example: low 0, high 10, step 6 and
            // value 10 round to 2 steps, which is 12, clamped back to 10.
            return Mathf.Clamp(_lowValue + (steps * _step), min, max);
        }

        private static string DefaultValueFormatter(float value) => value.ToString("0.##");
    }
}
