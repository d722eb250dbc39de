/*
 * Panel loaded from the Settings UXML that starts hidden. It shows or hides by toggling the
 * visible class, and delayed schedules change display before showing and after hiding.
 */
namespace APP.Calibration.UI.Elements {
    using UnityEngine;
    using UnityEngine.UIElements;

    [UxmlElement]
    public partial class Settings : VisualElement {
        private const string UxmlResource = "Settings";

        public const string USSVisible = "visible";

        private IVisualElementScheduledItem? _appearSchedule;

        public Settings()
        {
            Resources.Load<VisualTreeAsset>(UxmlResource).CloneTree(this);
            style.display = DisplayStyle.None;

            // Only clicks on the panel itself, not on its children, close it.
            RegisterCallback<ClickEvent>(evt => {
                if (evt.target == this) {
                    Hide();
                }
            });
        }

        public void Show()
        {
            style.display = DisplayStyle.Flex;
            _appearSchedule?.Pause();
            _appearSchedule = null;
            // The class is added 10 ms after display becomes Flex, so it applies to an element
            // that is already displayed.
            _appearSchedule = schedule.Execute(() => {
                AddToClassList(USSVisible);
            }).StartingIn(10);
        }

        public void Hide()
        {
            RemoveFromClassList(USSVisible);
            _appearSchedule?.Pause();
            _appearSchedule = null;
            // Display turns off 300 ms after the class is removed; a Show in between pauses this
            // step.
            _appearSchedule = schedule.Execute(() => {
                style.display = DisplayStyle.None;
            }).StartingIn(300);
        }
    }
}
