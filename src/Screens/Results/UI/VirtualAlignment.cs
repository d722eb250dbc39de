/*
 * Overlay of editable number labels, one placed over each unlocked CorrectionField it is given,
 * sharing a single DigitalPad. Tapping a label makes it the active field and opens the pad
 * preloaded with its text. Committing on the pad reports (index, isVertical, value) through
 * onFieldChanged, writes the rounded value into the label and closes the pad. Tapping the active
 * label again, or clicking the bare overlay, closes the pad without a change. _activeField records
 * which label is open, with index -1 meaning none.
 */
using System;
using System.Globalization;
using Libraries;
using Libraries.UIToolkit;
using Models;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;

namespace Screens.Results.UI
{
    public class VirtualAlignment : VisualElement
    {
        private const string StyleResource = "VirtualAlignment";

        private const string USSVirtualAlignment = "virtual-alignment";

        private const string USSField = "virtual-alignment__field";
        private readonly bool _isTurnedAround;
        /// <summary>
        /// Sized to the input arrays, so label indices match correction field indices; slots for
        /// null or locked fields stay null.
        /// </summary>
        private (Label[] Vertical, Label[] Horizontal) _fields;
        private DigitalPad _digitalPad;
        /// <summary>
        /// Index -1 means no field is active; the isVertical part is then only a placeholder.
        /// </summary>
        private (int index, bool isVertical) _activeField = (-1, true);
        public VirtualAlignment((CorrectionField[] Vertical, CorrectionField[] Horizontal) correctionsFields, Action<(int index, bool isVertical, double value)> onFieldChanged,
            bool isTurnedAround = false)
        {
            // Position picking lets clicks on the overlay's own area reach the click handler
            // below.
            pickingMode = PickingMode.Position;
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USSVirtualAlignment);
            _isTurnedAround = isTurnedAround;
            _fields = (
                new Label[correctionsFields.Vertical.Length],
                new Label[correctionsFields.Horizontal.Length]);

            for (var i = 0; i < correctionsFields.Vertical.Length; i++)
            {
                var field = correctionsFields.Vertical[i];
                if (field == null || field.IsLocked)
                    continue;

                var fieldElement = CreateField(field, i);
                Add(fieldElement);
            }

            for (var i = 0; i < correctionsFields.Horizontal.Length; i++)
            {
                var field = correctionsFields.Horizontal[i];
                if (field == null || field.IsLocked)
                    continue;
                var fieldElement = CreateField(field, i, false);
                Add(fieldElement);
            }

            // The visible-fields class is added 100 ms after construction rather than at once;
            // Hide removes it again.
            schedule.Execute(() =>
            {
                AddToClassList("visible-fields");
            }).StartingIn(100);

            _digitalPad = new DigitalPad((value) =>
            {
                onFieldChanged?.Invoke((_activeField.index, _activeField.isVertical, value));
                Label field = GetField(_activeField.index, _activeField.isVertical);
                // Rounds to four decimals with midpoints away from zero and drops trailing zeros
                // in invariant culture, so 1.23456 shows as "1.2346", 2.50 as "2.5" and 3 as "3".
                field.text = Math.Round(value, 4, MidpointRounding.AwayFromZero).ToString("0.####", CultureInfo.InvariantCulture);
                _digitalPad.RemoveFromClassList("active");
                field.RemoveFromClassList("active");
                _activeField = (-1, true);
            }, "uss/NumPadStyle");
            Add(_digitalPad);
            
            RegisterCallback<ClickEvent>((evt) =>
            {
                // Only clicks whose target is the overlay itself close the pad; label clicks stop
                // propagation, and clicks on the pad have a different target.
                if (evt.target != this || !_digitalPad.ClassListContains("active"))
                    return;
                
                _digitalPad.RemoveFromClassList("active");
                var field = GetField(_activeField.index, _activeField.isVertical);
                field.RemoveFromClassList("active");
                _activeField = (-1, true);
            });
        }
        
        private Label CreateField(CorrectionField correctionField, int index, bool isVertical = true)
        {
            Label field = VisualElementTools.CreateElement(new Label(), new[] { "virtual-alignment__field", "results-correction-field" });
            // Each label starts at "0", whatever value the correction field holds.
            field.text = "0";
            // The position is copied once from the correction field's world bounds and converted
            // to local space, so later layout changes to that field do not move the label.
            Vector2 screenPosition = correctionField.worldBound.position;
            Vector2 localPosition = this.WorldToLocal(screenPosition);
            field.style.left = new StyleLength(localPosition.x);
            field.style.top = new StyleLength(localPosition.y);

            field.RegisterCallback<ClickEvent>((evt) =>
            {
                evt.StopPropagation();
                // Tapping the already active label toggles it and the pad closed.
                if (_activeField.index == index && _activeField.isVertical == isVertical)
                {
                    _activeField = (-1, true);
                    field.RemoveFromClassList("active");
                    _digitalPad.RemoveFromClassList("active");
                    return;
                }

                // Switching labels clears the highlight from the previously active one.
                if (_activeField.index != -1)
                {
                    GetField(_activeField.index, _activeField.isVertical).RemoveFromClassList("active");
                }
                    
                field.AddToClassList("active");

                _activeField = (index, isVertical);
                _digitalPad.AddToClassList("active");

                // The pad gets the "left" class for indices at or past LengthS when not turned
                // around, or below LengthS when turned around; for example, with LengthS 2, index
                // 3 unturned is left, and index 1 turned is left.
                _digitalPad.EnableInClassList("left", index >= MeasurementSetup.Instance.Dimensions.LengthS && !_isTurnedAround || index < MeasurementSetup.Instance.Dimensions.LengthS && _isTurnedAround);
                    _digitalPad.SetValue(field.text);

            });
            var fieldList = isVertical
                ? _fields.Vertical
                : _fields.Horizontal;
            // Stored at its original index so GetField can find it from _activeField.
            fieldList[index] = field;
            return field;
        }

        private Label GetField(int index, bool isVertical) => isVertical
            ? _fields.Vertical[index]
            : _fields.Horizontal[index];

        /// <summary>
        /// Closes the pad and removes visible-fields, which was added after construction.
        /// </summary>
        public void Hide()
        {
            _digitalPad.RemoveFromClassList("active");
            RemoveFromClassList("visible-fields");
        }
    }
}
