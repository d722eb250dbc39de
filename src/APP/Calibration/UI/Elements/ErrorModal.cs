/*
 * Shows a single-button modal for a Failure and lets callers await its closing. Show fills the
 * title, the title's style class and the message from the failure. It then returns a UniTask that
 * completes when the modal is hidden, whether by the confirm button or by a direct Hide call.
 * Show, WaitUntilClosed and Hide all share the pending completion source.
 */
namespace APP.Calibration.UI.Elements {
    using APP.Calibration.Localization;
    using Cysharp.Threading.Tasks;
    using Libraries;
    using global::UI.Elements;
    using UnityEngine;
    using UnityEngine.UIElements;

    [UxmlElement]
    public partial class ErrorModal : Modal {
        private const string StyleResource = "ErrorModal";
        private const string USSContent = "error-modal__content";
        private const string USSTitle = "error-modal__title";
        private const string USSTitleError = "error-modal__title--error";
        private const string USSTitleWarning = "error-modal__title--warning";
        private const string USSMessage = "error-modal__message";
        private const string USSButtons = "error-modal__buttons";
        private const string USSButton = "error-modal__button";

        private readonly Label _title;
        private readonly Label _message;
        private readonly Label _confirmButtonLabel;
        /// <summary>
        /// Non-null only between a Show and the next Hide; WaitUntilClosed and any repeated Show
        /// calls return this same task.
        /// </summary>
        private UniTaskCompletionSource? _showCompletionSource;

        public ErrorModal()
        {
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            styleSheets.Add(Resources.Load<StyleSheet>("FlatButton"));

            _content.AddToClassList(USSContent);
            _title = new Label();
            _title.AddToClassList(USSTitle);
            _message = new Label();
            _message.AddToClassList(USSMessage);
            // The confirm text is read from the localization table here and again on each Show, so
            // a language change takes effect the next time the modal opens.
            _confirmButtonLabel = new Label(GetConfirmText());
            var confirmButton = new FlatButton(_confirmButtonLabel, ConfirmAndHide,
                true, FlatButton.Color.Gray, USSButton, "");
            var buttons = new VisualElement();
            buttons.AddToClassList(USSButtons);
            buttons.Add(confirmButton);

            _content.Add(_title);
            _content.Add(_message);
            _content.Add(buttons);
        }

        public UniTask Show(Failure failure)
        {
            ApplyFailure(failure);
            // A second Show before closing keeps the existing source, so both callers await the
            // same close.
            _showCompletionSource ??= new UniTaskCompletionSource();
            Show();
            return _showCompletionSource.Task;
        }

        /// <summary>
        /// When no modal is pending, this returns an already completed task.
        /// </summary>
        public UniTask WaitUntilClosed() => _showCompletionSource?.Task ?? UniTask.CompletedTask;

        /// <summary>
        /// Declared with new, so only calls through an ErrorModal reference complete the pending
        /// task. A call through a Modal reference runs the base Hide alone.
        /// </summary>
        public new void Hide()
        {
            // The base Hide runs before completion, so awaiting code resumes after the fade-out
            // has started.
            base.Hide();
            CompletePendingShow();
        }

        private void ApplyFailure(Failure failure)
        {
            // A null failure is replaced here so that the rest of the method can read its fields.
            failure ??= Failure.EmptyError();
            _confirmButtonLabel.text = GetConfirmText();
            // Both variants are removed first, so a warning after an error, or the reverse, leaves
            // only one title class.
            _title.RemoveFromClassList(USSTitleError);
            _title.RemoveFromClassList(USSTitleWarning);
            _title.AddToClassList(failure.Type == FailureType.Warning ? USSTitleWarning : USSTitleError);
            _title.text = ComposeTitle(failure);
            _message.text = string.IsNullOrWhiteSpace(failure.Message) ? "-" : failure.Message!;
        }

        private string ComposeTitle(Failure failure)
        {
            string prefix = failure.Type == FailureType.Warning
                ? CalibrationLocalization.Get("calibration.errorModal.warningTitle")
                : CalibrationLocalization.Get("calibration.errorModal.errorTitle");

            // With a name, the title is the localized prefix, a colon and the name; for example,
            // the name Timeout gives "<prefix>: Timeout". A blank name gives the prefix alone.
            return string.IsNullOrWhiteSpace(failure.Name)
                ? prefix
                : $"{prefix}: {failure.Name}";
        }

        private string GetConfirmText() => CalibrationLocalization.Get("calibration.errorModal.confirm");

        private void ConfirmAndHide()
        {
            Hide();
        }

        /// <summary>
        /// The source is cleared before completion so the next Show starts a fresh task.
        /// </summary>
        private void CompletePendingShow()
        {
            var source = _showCompletionSource;
            _showCompletionSource = null;
            source?.TrySetResult();
        }
    }
}
