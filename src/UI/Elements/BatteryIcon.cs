/*
 * Draws a battery from a body element, which holds a width-scaled filler and an optional
 * percentage label, plus a separate head element. Charge is a 0–1 fraction: each change rebuilds
 * the root's classes to pick a medium or low modifier and resizes the filler. Enabled and
 * SetVisibleValue only change how the stored charge is shown.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class BatteryIcon : VisualElement
    {
        public const string StyleResource = "BatteryIcon";
        private const string USSBatteryIcon = "battery-icon";
        private const string USSBody = "battery-icon__body";
        private const string USSHead = "battery-icon__head";
        private const string USSFiller = "battery-icon__filler";
        private const string USSBatteryIconMedium = "battery-icon--medium";
        private const string USSBatteryIconLow = "battery-icon--low";

        private VisualElement _body;
        private VisualElement _filler;
        private Label _value;

        private bool _visibleValue;
        private float _chargeRate;
        private bool _enabled;

        public float ChargeRate
        {
            get => _chargeRate;
            set
            {
                // Skipping an equal value avoids rebuilding the class list and restyling the
                // filler.
                if (value == _chargeRate) return;
                
                _chargeRate = value;
                UpdateChargeRate(_chargeRate);
            }
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                // Disabling only empties the filler; ChargeRate keeps its stored value, and enabling
                // shows it again.
                UpdateFillers(_enabled ? _chargeRate : 0);
            }
        }

        /// <summary>
        /// Starts full: a charge of 1 gives a 100% wide filler and no medium or low class.
        /// </summary>
        public BatteryIcon(): this(1f) {}

        public BatteryIcon(float chargeRate)
        {
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USSBatteryIcon);

            // The children must exist before UpdateChargeRate runs, because it writes to the
            // filler and the label.
            SetupCorpus();
            _chargeRate = chargeRate;
            UpdateChargeRate(_chargeRate);
        }

        private void SetupCorpus()
        {
            _body = VisualElementTools.CreateElement<VisualElement>(new VisualElement(), new[]{USSBody});
            _filler = VisualElementTools.CreateElement<VisualElement>(new VisualElement(), new[]{USSFiller});
            _value = VisualElementTools.CreateElement<Label>(new Label(string.Empty), new[]{string.Empty});
            // The percentage label starts hidden until SetVisibleValue(true) is called.
            _value.style.display = DisplayStyle.None;
            
            _body.Add(_filler);
            _body.Add(_value);
            
            var head = VisualElementTools.CreateElement<VisualElement>(new VisualElement(), new[]{USSHead});
            
            Add(_body);
            Add(head);
        }

        private void UpdateChargeRate(float chargeRate)
        {
            // Clearing removes every class on the root, including any added from outside, so
            // afterwards only the base class and at most one modifier remain.
            ClearClassList();
            AddToClassList(USSBatteryIcon);
            
            // While the label is hidden its text is left stale, and SetVisibleValue refreshes it
            // when shown. Example: 0.456 becomes "46".
            if (_visibleValue) _value.text = (chargeRate * 100).ToString("0");
            // Below 0.2 is low, 0.2 up to but not including 0.35 is medium, and 0.35 and above
            // gets no modifier, so 0.3 gets the medium class.
            if (chargeRate < 0.35f && chargeRate >= 0.2f)
            {
                AddToClassList(USSBatteryIconMedium);
            }
            else if (chargeRate < 0.2f)
            {
                AddToClassList(USSBatteryIconLow);
            }
            
            UpdateFillers(chargeRate);
        }
        
        private void UpdateFillers(float chargeRate)
        {
            // The width is a percentage of the body, so 0.3 gives 30%. Values outside 0–1 are not
            // clamped here.
            _filler.style.width = Length.Percent(chargeRate * 100);
        }

        public void SetVisibleValue(bool visible)
        {
            // Repeated calls with the same value do nothing.
            if (_visibleValue == visible) return;
            
            _visibleValue = visible;
            if (visible) _value.text = (_chargeRate * 100).ToString("0");
            _value.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
