/*
 * Shows a signed correction value with its units in a label and draws two arrow sets, one pointing
 * up and one pointing down. A repeating timer blinks the arrow set that matches the value's sign.
 * The constructor builds the children, formats the value and starts the timer. After that,
 * SetValue changes the text and sign, while SetEnabled, SetLocked and SetAnimationActive decide
 * whether the timer runs. All three flags feed UpdateArrowFlashState, which resumes the blinking
 * only while the animation is active, the field is enabled and it is not locked.
 */
using System;
using System.Globalization;
using Models;
using UnityEngine;
using UnityEngine.UIElements;

namespace Screens.Results.UI
{
    /// <summary>
    /// Поле для корректировки значений смещения/прилегания на машина.
    /// 
    /// Обёртка Label поверх VisualElement с возможностью отображения 
    /// значения корректировки
    /// 
    /// ! Используйте Element.style.scale(new Scale(Vector2(-1, 1))), чтобы 
    /// инвертировать элемент 
    /// </summary>
    public class CorrectionField : Label
    {
        /// <summary>
        /// Starts true, so a field counts as enabled until SetEnabled(false) adds the disabled
        /// class.
        /// </summary>
        public bool Enabled { get; private set; } = true;

        private const string USSField = "results-correction-field";
        private const string USSFieldUnitText = "results-field__unit-text";
        private const string USSDirectionArrows = "direction-arrows";
        private const string USSDirectionArrowsFilled = "direction-arrows--filled";
        private const string USSDirectionArrowsDown = "direction-arrows--down";
        private const string USSDirectionArrow = "direction-arrows__arrow";
        private const string USSLocked = "locked";
        private const string USSDisabled = "disabled";

        /// <summary>
        /// Last string written by SetValue. It lets a repeated value skip the text update.
        /// </summary>
        private string _value;

        private VisualElement _directionArrowsUp;
        private VisualElement _directionArrowsDown;

        private IVisualElementScheduledItem _arrowFlashScheduler;

        /// <summary>
        /// True while the last value passed to SetValue was negative. The flash timer reads it on
        /// every tick to choose which arrow set to blink.
        /// </summary>
        private bool _isDown;

        public bool IsLocked { get; private set; }

        /// <summary>
        /// Third condition in UpdateArrowFlashState. It is true by default, so blinking can start
        /// without a call to SetAnimationActive.
        /// </summary>
        private bool _animationActive = true;


        public CorrectionField(float value, bool? locked = null)
        {
            AddToClassList(USSField);

            name = "CorrectionField";

            _directionArrowsUp = CreateDirectionArrows();
            _directionArrowsDown = CreateDirectionArrows(true);

            Add(_directionArrowsUp);
            Add(_directionArrowsDown);

            // Interim unsigned text. SetValue below replaces it with the signed form.
            text = value.ToString("F2", CultureInfo.InvariantCulture);

            VisualElement unitText = new Label(MeasurementSetup.Instance.FormatUnits());

            VisualElement leftCorner = new VisualElement();
            leftCorner.AddToClassList("results-field__unit-text-left-corner");
            VisualElement rightCorner = new VisualElement();
            rightCorner.AddToClassList("results-field__unit-text-right-corner");
            unitText.Add(leftCorner);
            unitText.Add(rightCorner);
            unitText.AddToClassList(USSFieldUnitText);

            // Must run before RunArrowFlashAnimation, because the timer copies _isDown when it is
            // created.
            SetValue(value);

            Add(unitText);

            RunArrowFlashAnimation();

            // A null argument skips SetLocked and leaves the field unlocked, which is the default
            // of IsLocked.
            if (locked != null)
                SetLocked((bool)locked);
        }


        /// <summary>
        /// Flips the sign when inverted is set, then prefixes an explicit sign and writes two
        /// decimals. For example, -0.5 becomes "-0.50" and 0 becomes "+0.00", since zero counts as
        /// up. _isDown is updated even when the text is unchanged.
        /// </summary>
        public void SetValue(double value, bool inverted = false)
        {
            if (inverted) value *= -1;

            _isDown = value < 0;
            var valueStr = (_isDown ? "-" : "+") + Math.Abs(value).ToString("F2", CultureInfo.InvariantCulture);

            // The same formatted string means nothing visible changes, so the text assignment is
            // skipped.
            if (_value == valueStr)
                return;

            text = valueStr;
            _value = valueStr;
        }


        /// <summary>
        /// Builds one arrow set holding two arrow children; the second one also carries the
        /// "second" class. The isDown flag adds the modifier class that marks the downward set.
        /// </summary>
        private VisualElement CreateDirectionArrows(bool isDown = false)
        {
            var directionArrows = new VisualElement();
            directionArrows.AddToClassList(USSDirectionArrows);

            if (isDown)
                directionArrows.AddToClassList(USSDirectionArrowsDown);

            var firstArrow = new VisualElement();
            firstArrow.AddToClassList(USSDirectionArrow);

            var secondArrow = new VisualElement();
            secondArrow.AddToClassList(USSDirectionArrow);
            secondArrow.AddToClassList("second");

            directionArrows.Add(firstArrow);
            directionArrows.Add(secondArrow);

            return directionArrows;
        }

        private void RunArrowFlashAnimation()
        {
            // Copies the direction at creation time. The lambda reads this copy but never
            // reassigns it.
            var _isLastDown = _isDown;

            _arrowFlashScheduler = schedule.Execute(() =>
            {
                // When the current direction differs from the copied one, the fill is removed from
                // the arrow set of the copied direction.
                if (_isLastDown != _isDown)
                {
                    (_isLastDown ? _directionArrowsDown : _directionArrowsUp)
                        .RemoveFromClassList(USSDirectionArrowsFilled);
                }

                // On each tick the arrow set for the current sign toggles its fill, so it blinks
                // on and off once a second, and the other set is cleared.
                if (_isDown)
                {
                    _directionArrowsUp.RemoveFromClassList(USSDirectionArrowsFilled);
                    _directionArrowsDown.ToggleInClassList(USSDirectionArrowsFilled);
                }
                else
                {
                    _directionArrowsUp.ToggleInClassList(USSDirectionArrowsFilled);
                    _directionArrowsDown.RemoveFromClassList(USSDirectionArrowsFilled);
                }
            }).StartingIn(1000).Every(1000);
        }


        public void SetEnabled(bool enabled)
        {
            // Setting the same state again returns early, so the class list and timer are left
            // alone.
            if (Enabled == enabled)
                return;

            Enabled = enabled;

            if (enabled)
                RemoveFromClassList(USSDisabled);
            else
                AddToClassList(USSDisabled);

            UpdateArrowFlashState();
        }


        public void SetLocked(bool locked)
        {
            if (IsLocked == locked)
                return;

            if (locked)
                AddToClassList(USSLocked);
            else
                RemoveFromClassList(USSLocked);

            IsLocked = locked;

            UpdateArrowFlashState();
        }

        public void SetAnimationActive(bool active)
        {
            _animationActive = active;
            UpdateArrowFlashState();
        }

        /// <summary>
        /// Pauses or resumes the same scheduled item rather than creating a new one. The null check
        /// covers calls made before RunArrowFlashAnimation has assigned it.
        /// </summary>
        private void UpdateArrowFlashState()
        {
            if (_animationActive && Enabled && !IsLocked)
                _arrowFlashScheduler?.Resume();
            else
                _arrowFlashScheduler?.Pause();
        }
    }
}
