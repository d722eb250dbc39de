/*
 * Builds a confirmation dialog as a full overlay element holding one content panel with a close
 * button, an optional icon, a message, and confirm and cancel buttons. Show and ShowWithModal wire
 * the two button callbacks to a UniTaskCompletionSource and attach the overlay to the root's first
 * child (or to the root itself). They return a task that resolves true on confirm and false on any
 * cancel path: the close button, the cancel button or a click on the backdrop. Fading works by
 * toggling USS classes: FadeIn adds the active class after a short delay, and every button click
 * ends in FadeOut, which removes the class and detaches the overlay 360 ms later. UpdateContent
 * cross-fades a new panel over the current one while keeping the original callbacks.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using OneOf;
using OneOf.Types;
using PrimeTween;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class ModalConfirm : VisualElement
    {
        #region USS

        /// <summary>
        /// Name of the Resources style sheet loaded when the constructor is given no other
        /// styleRes.
        /// </summary>
        private const string StyleResource = nameof(ModalConfirm);

        private const string USSModalConfirm = "modal-confirm";

        /// <summary>
        /// Modifier on the overlay itself; FadeOut checks for it to tell whether the modal is
        /// showing.
        /// </summary>
        private const string USSActive = USSModalConfirm + "--active";

        private const string USSContent = USSModalConfirm + "-content";

        /// <summary>
        /// The exit and enter modifiers are set on the outgoing and incoming panels during
        /// UpdateContent's cross-fade.
        /// </summary>
        private const string USSContentExit = USSContent + "--exit";

        private const string USSContentEnter = USSContent + "--enter";
        private const string USSContentContainer = USSModalConfirm + "-content-container";
        private const string USSIcon = USSContent + "__icon";
        private const string USSIconRotate = USSIcon + "-rotate";
        private const string USSMessage = USSContent + "__message";
        private const string USSClose = USSContent + "__close";
        private const string USSButtonsContainer = USSContent + "__button-container";
        private const string USSButton = USSContent + "__button";
        private const string USSButtonConfirm = USSButton + "--confirm";
        private const string USSButtonColor = USSButton + "--color-";

        #endregion

        public enum Color
        {
            [Description("Red")] Red,
            [Description("Green")] Green,
            [Description("Black")] Black
        }

        /// <summary>
        /// Icon given as a Resources texture path; Rotated adds the rotate class to the icon
        /// element and calls SetLoopAnimationRotation on it.
        /// </summary>
        public struct IconData
        {
            public string Path;
            public bool Rotated;

            public IconData(string path, bool rotated = false)
            {
                Path = path;
                Rotated = rotated;
            }
        }

        /// <summary>
        /// Describes one button; Disabled is passed to FlatButton negated, and the color defaults
        /// to gray.
        /// </summary>
        public struct ButtonData
        {
            public string Text;
            public FlatButton.Color Color;

            public bool Disabled;

            public ButtonData(string text, FlatButton.Color color = FlatButton.Color.Gray, bool disabled = false)
            {
                Text = text;
                Color = color;
                Disabled = disabled;
            }
        }

        /// <summary>
        /// The panel currently shown; UpdateContent swaps it for the new one once its cross-fade
        /// ends.
        /// </summary>
        private VisualElement _content;
        /// <summary>
        /// The callbacks are kept so UpdateContent can wire the same outcomes into the panels it
        /// builds.
        /// </summary>
        private Action _onConfirm;
        private Action _onCancel;

        public ModalConfirm(string message, ButtonData confirmData, Action onConfirm, ButtonData cancelData,
            Action onCancel, OneOf<string, IconData> icon = default, string styleRes = StyleResource)
        {
            // Both sheets come from Resources: the dialog's own (or the one named by styleRes) and
            // FlatButton's for the buttons.
            styleSheets.Add(Resources.Load<StyleSheet>(styleRes));
            styleSheets.Add(Resources.Load<StyleSheet>(nameof(FlatButton)));

            // The callbacks are stored after InitializeUI. This works because the panel reaches
            // _onCancel through OnCancel only when clicked, and by then the field is set.
            InitializeUI(message, confirmData, onConfirm, cancelData, onCancel, icon);

            _onConfirm = onConfirm;
            _onCancel = onCancel;
        }

        private void InitializeUI(string message, ButtonData confirmData, Action onConfirm, ButtonData cancelData,
            Action onCancel, OneOf<string, IconData> icon)
        {
            AddToClassList(USSModalConfirm);

            var contentContainer = new VisualElement();
            contentContainer.AddToClassList(USSContentContainer);

            // The cancel slot gets the OnCancel method rather than the raw callback, so close,
            // cancel and backdrop clicks all report cancel and fade out. The confirm button gets
            // the raw callback, since CreateButton adds the fade-out.
            _content = CreateContent(message, confirmData, onConfirm, cancelData, OnCancel, icon);

            Add(_content);

            // Only clicks whose target is the overlay itself count as backdrop clicks; clicks
            // inside the panel bubble up here with a child as target and are ignored.
            RegisterCallback<ClickEvent>(evt =>
            {
                if (evt.target != this)
                    return;
                OnCancel();
            });
        }

        private VisualElement CreateContent(string message, in ButtonData confirmData, Action onConfirm,
            in ButtonData cancelData, Action onCancel, OneOf<string, IconData> icon)
        {
            var content = new VisualElement
            {
                usageHints = UsageHints.GroupTransform
            };

            content.AddToClassList(USSContent);

            var close = new Button(onCancel);
            close.AddToClassList(USSClose);

            var messageElement = new Label(message);
            messageElement.AddToClassList(USSMessage);

            var buttonsContainer = new VisualElement();
            buttonsContainer.AddToClassList(USSButtonsContainer);

            var confirmButton = CreateButton(confirmData, onConfirm, USSButtonConfirm);
            // The cancel button runs OnCancel and then CreateButton's own FadeOut. That second
            // FadeOut returns at once, because OnCancel's call has already removed the active
            // class.
            var cancelButton = CreateButton(cancelData, onCancel);

            cancelButton.style.marginLeft = 20;

            buttonsContainer.Add(confirmButton);
            buttonsContainer.Add(cancelButton);

            content.Add(close);

            // Both OneOf cases yield a path, but only IconData can ask for rotation; a plain
            // string never does. A null or empty path adds no icon element.
            var iconPath = icon.Match(path => path, iconData => iconData.Path);
            var rotated = icon.Match(path => false, iconData => iconData.Rotated);

            if (!string.IsNullOrEmpty(iconPath))
            {
                var iconElement = new VisualElement();
                iconElement.AddToClassList(USSIcon);
                iconElement.style.backgroundImage = new StyleBackground(Resources.Load<Texture2D>(iconPath));

                if (rotated)
                {
                    iconElement.AddToClassList(USSIconRotate);
                    iconElement.SetLoopAnimationRotation();
                }

                // The order of the adds sets the layout: close button, then the icon if any, then
                // the message and the buttons.
                content.Add(iconElement);
            }

            content.Add(messageElement);
            content.Add(buttonsContainer);

            return content;
        }

        private Button CreateButton(in ButtonData data, Action onClick, string className = "")
        {
            // Each button runs its callback first and then fades the whole modal out, so the
            // caller's handler sees the click before the overlay starts leaving.
            return new FlatButton(new Label(data.Text), () =>
            {
                onClick();
                FadeOut().Forget();
            }, !data.Disabled, data.Color, className);
        }

        public static UniTask<bool> Show(VisualElement root, string message, ButtonData confirmData,
            ButtonData cancelData, OneOf<string, IconData> icon = default)
        {
            // TrySetResult lets only the first outcome settle the task. A later confirm or cancel,
            // such as a backdrop click during the 360 ms fade-out, is ignored instead of throwing.
            var completionSource = new UniTaskCompletionSource<bool>();

            var modal = new ModalConfirm(message, confirmData, () => { completionSource.TrySetResult(true); }, cancelData,
                () => { completionSource.TrySetResult(false); }, icon);

            // The modal goes into the root's first child when there is one; an empty root receives
            // the modal directly.
            var level = root.Children().FirstOrDefault() ?? root;

            modal.FadeIn(level);

            return completionSource.Task;
        }

        /// <summary>
        /// Same as Show, but also returns the modal so the caller can call UpdateContent on it
        /// while it is open.
        /// </summary>
        public static (UniTask<bool> task, ModalConfirm modal) ShowWithModal(VisualElement root, string message,
            ButtonData confirmData,
            ButtonData cancelData, OneOf<string, IconData> icon = default)
        {
            var completionSource = new UniTaskCompletionSource<bool>();

            var modal = new ModalConfirm(message, confirmData, () => { completionSource.TrySetResult(true); }, cancelData,
                () => { completionSource.TrySetResult(false); }, icon);

            var level = root.Children().FirstOrDefault() ?? root;

            modal.FadeIn(level);

            return (completionSource.Task, modal);
        }

        /// <summary>
        /// Cross-fades in timed steps. The new panel is added with the enter class, and a frame
        /// later the old panel gets the exit class. After 150 ms the new panel drops its enter
        /// class, and 360 ms after that the old panel is removed: about 510 ms plus a frame in all.
        /// </summary>
        public async UniTask UpdateContent(string message, ButtonData confirmData, ButtonData cancelData,
            OneOf<string, IconData> icon)
        {
            // The new panel reuses the stored confirm callback and OnCancel, so the task from Show
            // or ShowWithModal still settles from whichever panel the user answers.
            var newContent = CreateContent(message, confirmData, _onConfirm, cancelData, OnCancel, icon);
            newContent.AddToClassList(USSContentEnter);
            Add(newContent);

            // Waiting a frame lets the new panel be styled with the enter class before the later
            // class changes, so those changes have a starting style to animate from.
            await UniTask.NextFrame();

            _content.AddToClassList(USSContentExit);

            await UniTask.Delay(150);

            newContent.RemoveFromClassList(USSContentEnter);

            await UniTask.Delay(360);

            _content.RemoveFromHierarchy();
            _content = newContent;
        }

        /// <summary>
        /// Shared cancel path for the close button, the cancel button and backdrop clicks: it
        /// reports cancel, then fades out.
        /// </summary>
        private void OnCancel()
        {
            _onCancel();
            FadeOut().Forget();
        }

        /// <summary>
        /// This is async void, so Show does not wait for it. The overlay is added at once and the
        /// active class follows 50 ms later, so the overlay is first styled without the class and
        /// the change can animate.
        /// </summary>
        private async void FadeIn(VisualElement root)
        {
            root.Add(this);

            await Task.Delay(50);

            AddToClassList(USSActive);
        }

        private async UniTask FadeOut()
        {
            // Returning when the active class is absent makes repeated calls do nothing, since the
            // first call removes the class before its delay.
            if (!ClassListContains(USSActive))
                return;

            RemoveFromClassList(USSActive);

            // The overlay stays attached for 360 ms so the style change from losing the active
            // class can play before it is detached.
            await UniTask.Delay(360);

            parent.Remove(this);
        }
    }
}
