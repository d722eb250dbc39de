/*
 * Builds a round button from code. The root element holds an inner Button, an optional icon and
 * child element inside that Button, and an optional label placed after it. The Color and Size enum
 * values are turned into modifier class names on the root. The icon can be swapped later, and it
 * can be spun through a scheduled callback whose interval comes from the icon's resolved
 * transition duration. The spin runs either until Rotation is set to false or once, as with
 * RotateIcon.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class RoundButton : VisualElement
    {
        /// <summary>
        /// The enum names become part of CSS class names through ToString, so renaming a value also
        /// changes the class it matches.
        /// </summary>
        public enum Color
        {
            [Description("Green")] Green,
            [Description("Blue")] Blue,
            [Description("Orange")] Orange,
            [Description("Red")] Red,
            [Description("Transparent")] Transparent,
            [Description("Gray")] Gray
        }

        public enum Size
        {
            [Description("S")] S,
            [Description("M")] M,
            [Description("L")] L,
            /// <summary>
            /// This produces the class round-button--size-_102.
            /// </summary>
            [Description("_102")] _102,
        }

        public const string StyleResource = "RoundButton";

        private const string USSRoundButton = "round-button";
        private const string USSButton = "round-button__button";
        private const string USSButtonIcon = "round-button__button-icon";
        private const string USSButtonLabel = "round-button__label";
        private const string USSColor = "round-button--color-";
        private const string USSSize = "round-button--size-";
        private const string USSButtonIconRotation = "round-button__button-icon--rotation";

        private Button _button;
        private VisualElement _icon;
        private bool _enabled;
        /// <summary>
        /// Handle of the repeating rotation callback. It is non-null only while rotating, which is
        /// how StartRotation refuses to start a second schedule.
        /// </summary>
        private IVisualElementScheduledItem _rotation;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                _button.SetEnabled(value);
            }
        }

        public bool Rotation
        {
            // Write-only property: setting it to true starts continuous rotation, and setting it
            // to false stops it. It needs an icon.
            set => ToggleRotation(value);
        }

        //! Atention: do not use as uxml component
        public RoundButton() : this(() => { Debug.Log("clicked"); })
        {
        }

        public RoundButton(
            System.Action onClick,
            string text = null,
            string className = null,
            Color color = Color.Red,
            Size size = Size.M,
            bool enabled = true,
            string iconPath = null,
            VisualElement childButton = null
        )
        {
            AddToClassList(USSRoundButton);

            if (className != null)
            {
                AddToClassList(className);
            }

            // The click handler is attached to the inner Button, not to the root element.
            _button = VisualElementTools.CreateElement(new Button(onClick), USSButton);

            if (iconPath != null)
            {
                _icon = VisualElementTools.CreateElement(new VisualElement(), USSButtonIcon);
                _icon.style.backgroundImage = new StyleBackground(Resources.Load<Texture2D>(iconPath));
                _button.Add(_icon);
            }

            Add(_button);

            if (childButton != null)
            {
                _button.Add(childButton);
            }

            if (text != null)
            {
                var label = VisualElementTools.CreateElement(new Label(text), USSButtonLabel);
                Add(label);
            }

            // These build class names such as round-button--color-Red and round-button--size-M.
            AddToClassList(USSColor + color);
            AddToClassList(USSSize + size);

            Enabled = enabled;
        }

        // ------------------- Public methods ---------------------------

        public void ChangeIcon(string iconPath)
        {
            if (_icon == null)
            {
                Debug.LogWarning("Icon is not set to change");
                return;
            }

            // This has an effect only when an iconPath was passed to the constructor, because only
            // then does the icon element exist.
            _icon.style.backgroundImage = new StyleBackground(Resources.Load<Texture2D>(iconPath));
        }

        private void ToggleRotation(bool shouldRotate)
        {
            if (_icon == null)
            {
                Debug.LogWarning("Icon is not set to make rotation");
                return;
            }

            if (shouldRotate)
            {
                StartRotation();
            }
            else
            {
                StopRotation();
            }
        }

        private async void StartRotation(bool once = false, float angle = -360, float scaleMultiplier = 1.06f)
        {
            if (_rotation != null)
            {
                return;
            }

            // Only the first transition duration is used, converted to milliseconds. For example,
            // 0.5 s gives 500.
            var timing = _icon.resolvedStyle.transitionDuration.FirstOrDefault();
            int duration;
            if (timing.unit == TimeUnit.Second)
            {
                duration = (int)(timing.value * 1000);
            }
            else
            {
                duration = (int)(timing.value);
            }

            _rotation = _icon.schedule.Execute(() =>
            {
                // The callback reads the inline rotate value and adds the angle to it, so with
                // -360 the rotation grows to -360, then -720, and so on. The scale switches
                // between scaleMultiplier and 0.85 on alternate ticks, depending on whether the
                // current x scale is below 1.
                _icon.style.rotate = new StyleRotate(new Rotate(_icon.style.rotate.value.angle.value + angle));
                if (scaleMultiplier != 0)
                {
                    _icon.style.scale = new StyleScale(new Scale(_icon.style.scale.value.value.x < 1
                        ? new Vector2(scaleMultiplier, scaleMultiplier)
                        : new Vector2(.85f, .85f)));
                }
            }).Every(duration - 100);

            _icon.AddToClassList(USSButtonIconRotation);
            if (once)
            {
                // In one-shot mode, the rotation is stopped 150 ms before one transition length
                // has passed.
                await Task.Delay(Mathf.Max(0, duration - 150));
                StopRotation();
            }
        }

        private void StopRotation()
        {
            if (_rotation == null)
            {
                return;
            }

            // Stopping resets the scale to 1 but leaves the accumulated rotation angle. Clearing
            // the handle allows StartRotation to run again.
            _icon.style.scale = new StyleScale(new Scale(new Vector2(1, 1)));
            _rotation.Pause();
            _rotation = null;
            _icon.RemoveFromClassList(USSButtonIconRotation);
        }

        public void RotateIcon()
        {
            // Does one turn with no pulsing, because a scaleMultiplier of 0 skips the scale
            // branch. It does nothing while a continuous rotation is already running.
            StartRotation(true, angle: -360, scaleMultiplier: 0);
        }

        public void SetChildButton(VisualElement childButton)
        {
            // The child is added inside the inner Button, after any icon or earlier children.
            _button.Add(childButton);
        }
    }
}
