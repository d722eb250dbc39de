/*
 * Base overlay element with a content container, which subclasses fill through _content, and a
 * loading spinner. Show and Hide switch display and animate opacity and content scale through one
 * shared scheduled item. SetLoading starts or stops a looping rotation on the spinner.
 */
namespace APP.Calibration.UI.Elements {
    using System;
    using UnityEngine;
    using UnityEngine.UIElements;

    [UxmlElement]
    public partial class Modal : VisualElement {
        private const string StyleResource = "Modal";
        private const string USSModal = "modal";
        private const string USSContent = "modal__content";
        private const string USSLoading = "modal__loading";

        protected VisualElement _content;
        private VisualElement _loading;
        /// <summary>
        /// Holds whichever Show or Hide step is pending. Each call pauses it first, so a Hide's
        /// delayed display:None cannot hide a modal that was shown again within 400 ms.
        /// </summary>
        private IVisualElementScheduledItem? _appearSchedule;
        private Action? _stopLoading;

        public Modal()
        {
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USSModal);
            usageHints = UsageHints.DynamicColor;

            _content = VisualElementTools.CreateElement(new VisualElement(), USSContent);
            _loading = VisualElementTools.CreateElement(new VisualElement(), USSLoading);

            Add(_content);
            Add(_loading);
        }

        public void Show()
        {
            style.display = DisplayStyle.Flex;
            _appearSchedule?.Pause();
            _appearSchedule = null;
            // Opacity and scale are set 50 ms after display becomes Flex, so they change on an
            // element that is already displayed.
            _appearSchedule = schedule.Execute(() => {
                style.opacity = 1f;
                _content.style.scale = new StyleScale(new Vector2(1f, 1f));
            }).StartingIn(50);
        }

        public void Hide()
        {
            // A running spinner is stopped and faded out before hiding.
            if (_stopLoading != null) {
                SetLoading(false);
            }
            _appearSchedule?.Pause();
            _appearSchedule = null;
            style.opacity = 0f;
            _content.style.scale = new StyleScale(new Vector2(0, 0));
            // Display is switched off 400 ms after opacity and scale drop to zero.
            _appearSchedule = schedule.Execute(() => {
                style.display = DisplayStyle.None;
            }).StartingIn(400);
        }

        public void SetLoading(bool isLoading)
        {
            if (isLoading) {
                _loading.style.opacity = 1f;
                // Any earlier rotation is stopped first, so repeated SetLoading(true) calls leave
                // only one loop running.
                _stopLoading?.Invoke();
                _stopLoading = null;
                _stopLoading = VisualElementTools.SetLoopAnimationRotation(_loading, false);
            } else {
                _loading.style.opacity = 0f;
                _stopLoading?.Invoke();
                _stopLoading = null;
            }
        }
    }
}
