/*
 * Shows the smart control panel: a title, an on/off switch bound to a SmartControl model, a
 * colored tolerance scale and a sliding indicator with the current value in millimetres. The
 * switch writes the model's Enabled flag. The model's OnEnabled event drives UpdateEnabledState,
 * which keeps the switch in sync and fades the scale and indicator in or out. SetValue formats the
 * value, picks the tolerance zone to highlight and moves the indicator sideways in proportion to
 * the normalized value. Show and Hide slide and fade the whole panel.
 */
using System.Globalization;
using Libraries.TelmeZaAlgorithms;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Modules.SmartControl
{
    public class LiveSmartControl : VisualElement
    {
        private const string STYLE_RESOURCE = "LiveSmartControl";

        private const string USSSmartControl = "smart-control";
        private const string USSSmartControlEnabled = "smart-control--enabled";
        private const string USSTitle = "title";
        private const string USSIndicator = "indicator";
        private const string USSIndicatorValue = "indicator__value";
        private const string USSIndicatorUnit = "indicator__unit";
        private const string USSIndicatorStick = "indicator__stick";
        private const string USSTolerance = "tolerance";

        /// <summary>
        /// This is the track width the indicator travel is computed from. A width of 208 gives a
        /// half range of 104 − 208/30 ≈ 97.07, so a normalized value of ±1 moves the indicator
        /// about ±97 units.
        /// </summary>
        private const float TOLERANCE_FALLBACK_WIDTH = 208f;
        /// <summary>
        /// Hide moves the whole panel 248 units to the right while fading it out, and Show returns
        /// it to zero offset.
        /// </summary>
        private const float HiddenTranslateX = 248f;
        /// <remarks>
        /// Задержка перед скрытием отдельных элементов, что бы не смазалась анимация сворачивания
        /// </remarks>
        private const int DisplayAnimationDelayMs = 300;
        /// <summary>
        /// Enabling first sets display to Flex with zero opacity and raises the opacity only after
        /// this delay, so the two style changes land in separate updates.
        /// </summary>
        private const int DisplayShowDelayMs = 15;

        private readonly Models.SmartControl _smartControl;

        private VisualElement _indicator;
        private float _indicatorHalfRange = CalculateIndicatorHalfRange(TOLERANCE_FALLBACK_WIDTH);
        private Label _indicatorValue;
        private float _normalizedValue;
        /// <summary>
        /// The counter goes up on every enabled-state change. Each scheduled callback captures its
        /// own version and does nothing if a newer change has happened since. For example, turning
        /// the control off and back on within 300 ms makes the pending hide stale, so it won't set
        /// display to None on elements that are visible again.
        /// </summary>
        private int _enabledStateVersion;
        private Switch _switchControl;
        private ToleranceRange _toleranceRange;

        /// <summary>
        /// Binds to the SmartControl of the shared Models.MeasurementSetup.Instance.
        /// </summary>
        public LiveSmartControl() : this(Models.MeasurementSetup.Instance.SmartControl)
        {
        }

        public LiveSmartControl(Models.SmartControl smartControl)
        {
            // Hints that this element's transform changes often, since Show and Hide animate its
            // translate.
            usageHints = UsageHints.DynamicTransform;
            _smartControl = smartControl;
            styleSheets.Add(Resources.Load<StyleSheet>(STYLE_RESOURCE));
            AddToClassList(USSSmartControl);

            var title = VisualElementTools.CreateElement(new Label(Libraries.I18n.Current.coupling.Gap), USSTitle);
            _switchControl = new Switch(_smartControl.Enabled, OnSwitchChanged, null, Switch.Size.ExtraSmall);
            _indicator = VisualElementTools.CreateElement(USSIndicator);
            _indicatorValue = VisualElementTools.CreateElement(new Label("-"), USSIndicatorValue);
            var indicatorUnit = VisualElementTools.CreateElement(new Label("mm"), USSIndicatorUnit);
            var indicatorStick = VisualElementTools.CreateElement(new IndicatorStick(), USSIndicatorStick);

            _indicator.Add(indicatorStick);
            _indicator.Add(_indicatorValue);
            _indicator.Add(indicatorUnit);

            _toleranceRange = VisualElementTools.CreateElement(new ToleranceRange(), USSTolerance);

            // The indicator is added last so it is drawn over the tolerance scale.
            Add(title);
            Add(_switchControl);
            Add(_toleranceRange);
            Add(_indicator);

            _smartControl.OnEnabled += UpdateEnabledState;
            // The model keeps a reference to this handler, so the handler is removed when the
            // panel is detached.
            RegisterCallback<DetachFromPanelEvent>(_ => _smartControl.OnEnabled -= UpdateEnabledState);

            // The initial state is applied without animation, so a disabled panel starts with the
            // scale and indicator already hidden.
            UpdateEnabledState(_smartControl.Enabled, false);
        }

        public void Show()
        {
            style.opacity = 1f;
            style.translate = new Translate(0f, 0f);
        }

        public void Hide()
        {
            style.opacity = 0f;
            style.translate = new Translate(HiddenTranslateX, 0f);
        }

        public void SetValue(float value, float normalizeValue)
        {
            // Shows up to two decimals with a dot separator in every culture: 3 shows as "3" and
            // 1.456 as "1.46".
            _indicatorValue.text = value.ToString("0.##", CultureInfo.InvariantCulture);
            // Out-of-range inputs pin the indicator to the ends of the track; for example, 1.4
            // becomes 1.
            _normalizedValue = Mathf.Clamp(normalizeValue, -1f, 1f);
            _toleranceRange.ActiveZone = GetZone(_normalizedValue);

            UpdateIndicatorPosition();
        }

        /// <summary>
        /// Only the model is written here. The visible state follows through the OnEnabled
        /// subscription.
        /// </summary>
        private void OnSwitchChanged(bool enabled)
        {
            _smartControl.Enabled = enabled;
        }

        /// <summary>
        /// Handles OnEnabled by reading the model's current value and animating the change.
        /// </summary>
        private void UpdateEnabledState()
        {
            UpdateEnabledState(_smartControl.Enabled, true);
        }

        private void UpdateEnabledState(bool enabled, bool animate)
        {
            // The switch is set here as well, so changes made outside this panel also show on it.
            _switchControl.Value = enabled;
            var stateVersion = ++_enabledStateVersion;

            if (enabled)
            {
                AddToClassList(USSSmartControlEnabled);
                // The elements must be displayed before their opacity can be raised again.
                _indicator.style.display = DisplayStyle.Flex;
                _toleranceRange.style.display = DisplayStyle.Flex;

                if (!animate)
                {
                    _indicator.style.opacity = 1f;
                    _toleranceRange.style.opacity = 1f;
                    return;
                }

                _indicator.style.opacity = 0f;
                _toleranceRange.style.opacity = 0f;

                schedule.Execute(() =>
                {
                    if (stateVersion != _enabledStateVersion)
                    {
                        return;
                    }

                    _indicator.style.opacity = 1f;
                    _toleranceRange.style.opacity = 1f;
                }).StartingIn(DisplayShowDelayMs);
            }
            else
            {
                RemoveFromClassList(USSSmartControlEnabled);
                // Opacity drops at once, but display is turned off only after the delay.
                _indicator.style.opacity = 0f;
                _toleranceRange.style.opacity = 0f;

                if (!animate)
                {
                    _indicator.style.display = DisplayStyle.None;
                    _toleranceRange.style.display = DisplayStyle.None;
                    return;
                }

                schedule.Execute(() =>
                {
                    if (stateVersion != _enabledStateVersion)
                    {
                        return;
                    }

                    _indicator.style.display = DisplayStyle.None;
                    _toleranceRange.style.display = DisplayStyle.None;
                }).StartingIn(DisplayAnimationDelayMs);
            }
        }

        private void UpdateIndicatorPosition()
        {
            // For example, a normalized value of −0.5 with the fallback half range shifts the
            // indicator about 48.5 units to the left.
            _indicator.style.translate = new Translate(_normalizedValue * _indicatorHalfRange, 0f);
        }

        private static float CalculateIndicatorHalfRange(float trackWidth)
        {
            // The result is half the track minus one of its 30 equal intervals, and never
            // negative. That fraction, 0.5 − 1/30 of the width, matches
            // ToleranceRange.IndicatorProgressHalfRange.
            return Mathf.Max(0f, trackWidth * 0.5f - trackWidth / 30f);
        }

        /// <summary>
        /// Zone ends come from ToleranceRange's weights 1, 1, 2, 1, 1 out of 6, which give
        /// normalized boundaries of −2/3, −1/3, 1/3 and 2/3. Boundaries on the low side are
        /// inclusive and those on the high side exclusive, so exactly −1/3 is AcceptableLow and
        /// exactly 1/3 is AcceptableHigh. A value of 0.5 falls in AcceptableHigh and −0.9 in
        /// BadLow.
        /// </summary>
        private static ToleranceRangeZone GetZone(float normalizedValue)
        {
            var zoneEndRedLow   = ToleranceRange.ProgressToNormalized(ToleranceRange.GetZoneProgressEnd(0));
            var zoneEndOrangeLow = ToleranceRange.ProgressToNormalized(ToleranceRange.GetZoneProgressEnd(1));
            var zoneEndGreen    = ToleranceRange.ProgressToNormalized(ToleranceRange.GetZoneProgressEnd(2));
            var zoneEndOrangeHigh = ToleranceRange.ProgressToNormalized(ToleranceRange.GetZoneProgressEnd(3));

            if (normalizedValue <= zoneEndRedLow)
            {
                return ToleranceRangeZone.BadLow;
            }

            if (normalizedValue <= zoneEndOrangeLow)
            {
                return ToleranceRangeZone.AcceptableLow;
            }

            if (normalizedValue < zoneEndGreen)
            {
                return ToleranceRangeZone.Excellent;
            }

            if (normalizedValue < zoneEndOrangeHigh)
            {
                return ToleranceRangeZone.AcceptableHigh;
            }

            return ToleranceRangeZone.BadHigh;
        }
    }
}
