/*
 * Builds the dimensions screen view: a vertical list of flange circle buttons, hidden at first,
 * followed by the DigitalPad, which gets the constructor's callback. ShowFlangeFields rebuilds one
 * button per circle, labelled from SetupModel's diameters, and HideFlangeFields hides and empties
 * the list. SetActiveFlangeField marks the selected button through a USS class.
 */
#region

using System;
using APP.Geometry.Models;
using Libraries;
using UnityEngine.UIElements;

#endregion

namespace APP.Geometry.Screens.Dimensions
{
    public class DimensionsUI : ScreenManager<ScreenType>.ScreenUI
    {
        private readonly ScrollView _flangeFields;
        /// <summary>
        /// Buttons in circle-index order; empty while hidden, so SetFlangeFieldValue ignores every
        /// index then.
        /// </summary>
        private Button[] _flangeFieldButtons = Array.Empty<Button>();
        public DigitalPad DigitalPad { get; }

        public DimensionsUI(Action<float> onValueDimensionChanged = null)
        {
            AddToClassList(USSClasses.ROOT);

            _flangeFields = new ScrollView(ScrollViewMode.Vertical)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Auto
            };

            _flangeFields.AddToClassList(USSClasses.FLANGE_FIELDS);
            _flangeFields.style.display = DisplayStyle.None;

            DigitalPad = new DigitalPad(onValueDimensionChanged, "uss/NumPadStyle");

            Add(_flangeFields);
            Add(DigitalPad);
        }

        public void ShowFlangeFields(int count, Action<int> onSelected)
        {
            _flangeFields.Clear();
            _flangeFieldButtons = new Button[count];

            for (var i = 0; i < count; i++)
            {
                // Local copy of i, so each button's closure captures its own circle index.
                var circleIndex = i;
                var button = new Button(() => onSelected?.Invoke(circleIndex));
                button.AddToClassList(USSClasses.FLANGE_FIELD);
                _flangeFieldButtons[i] = button;
                _flangeFields.Add(button);
                // Needs MeasurementCircleDiameters to hold at least count entries.
                SetFlangeFieldValue(i, SetupModel.Instance.MeasurementCircleDiameters[i]);
            }

            _flangeFields.style.display = DisplayStyle.Flex;
        }

        public void HideFlangeFields()
        {
            _flangeFields.style.display = DisplayStyle.None;
            _flangeFields.Clear();
            _flangeFieldButtons = Array.Empty<Button>();
        }

        public void SetActiveFlangeField(int circleIndex)
        {
            for (var i = 0; i < _flangeFieldButtons.Length; i++)
            {
                // Only the button at circleIndex gets the active class; an out-of-range index
                // clears it from all.
                _flangeFieldButtons[i].EnableInClassList(USSClasses.FLANGE_FIELD_ACTIVE, i == circleIndex);
            }
        }

        public void SetFlangeFieldValue(int circleIndex, float value)
        {
            if (circleIndex < 0 || circleIndex >= _flangeFieldButtons.Length) return;

            // The label is the first character of the point name at (0, circleIndex), then the
            // diameter with at most three decimals: 12.5 shows "12.5" and 3.14159 shows "3.142".
            var radiusName = FlatnessView.Point.GetPointName((0, circleIndex)).Substring(0, 1);
            _flangeFieldButtons[circleIndex].text = $"{radiusName}    Ø {value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}";
        }


        /// <summary>
        /// Class names extend ROOT with "__" for elements and "--" for the active state.
        /// </summary>
        private static class USSClasses
        {
            public const string ROOT = "dimensions";
            public const string FLANGE_FIELDS = ROOT + "__flange-fields";
            public const string FLANGE_FIELD = ROOT + "__flange-field";
            public const string FLANGE_FIELD_ACTIVE = ROOT + "__flange-field--active";
        }
    }
}
