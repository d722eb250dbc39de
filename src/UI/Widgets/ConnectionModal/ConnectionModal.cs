/*
 * Builds a connection modal with a stage-dependent message area, a retry button, and home and
 * report buttons, and shows or hides it by toggling the modal-confirm--active class. SetStage
 * shows a rotating restart icon while connecting and a warning icon on failure, and enables retry
 * only in the Failed stage. FadeIn attaches the modal to a root and activates it. FadeOut
 * deactivates it, waits 500 ms, then detaches it unless another FadeIn or FadeOut ran meanwhile.
 * The root is a static field shared by every instance, set by AddRoot or by the first FadeIn that
 * receives one.
 */
using System;
using Libraries;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;
using Models;
using Cysharp.Threading.Tasks;

namespace UI.Widgets.ConnectionModal
{
    [UxmlElement]
    public partial class ConnectionModal : CustomVisualElement
    {
        public enum Color
        {
            [System.ComponentModel.Description("Red")]
            Red,
            [System.ComponentModel.Description("Green")]
            Green,
            [System.ComponentModel.Description("Black")]
            Black
        }

        public struct ButtonData
        {
            public string Text;
            public Color Color;

            public ButtonData(string text, Color color = Color.Black)
            {
                Text = text;
                Color = color;
            }
        }

        public enum Stage
        {
            Connecting,
            Failed
        }

        private const string StyleResource = "ModalConfirm";
        private const string StyleResourceAdditional = "ConnectionModal";
        private const string USSModalConfirm = "modal-confirm";
        private const string USSConnectionModal = "connection-modal";
        private const string USSActive = "modal-confirm--active";
        private const string USSContent = "modal-confirm-content";
        private const string USSIcon = "message-container__icon";
        private const string USSIconRotate = "modal-confirm-content__icon-rotate";
        private const string USSMessage = "message-container__message";
        private const string USSMesssageContainer = "message-container";
        private const string USSContainerControl = "container-control";

        private static VisualElement _root;
        private bool _isVisible = false;
        /// <summary>
        /// Bumped by every FadeIn and FadeOut. After its delay, a pending FadeOut compares it to
        /// tell whether it is still the latest call.
        /// </summary>
        private int _visibilityRevision = 0;

        // Elements
        private VisualElement _messageContainer;
        private FlatButton _retryBtn;
        private FlatButton _reportBtn;

        private Stage _stage;

        public static void AddRoot(VisualElement root)
        {
            _root = root;
        }


        /// <summary>
        /// Parameterless constructor, needed for UXML instantiation, which wires retry and home to
        /// log output only.
        /// </summary>
        public ConnectionModal() : this(() => { Debug.Log("retry"); }, () => { Debug.Log("home"); }, StyleResource) { }

        public ConnectionModal(Action onRetry, Action onHome, string styleRes = StyleResource) : base(styleRes)
        {
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResourceAdditional));
            styleSheets.Add(Resources.Load<StyleSheet>("FlatButton"));
            InitializeUI(onRetry, onHome);
        }

        private void InitializeUI(Action onRetry, Action onHome)
        {
            AddToClassList(USSModalConfirm);
            AddToClassList(USSConnectionModal);

            var content = CreateElement(new VisualElement(), USSContent);
            _messageContainer = CreateElement(new VisualElement(), USSMesssageContainer);

            _retryBtn = new FlatButton(new Label(I18n.Current.home.messages.RetryConnection), onRetry, true, FlatButton.Color.Green, "", "");

            var containerControl = CreateElement(new VisualElement(), USSContainerControl);
            var btnHome = new FlatButton(new Label(I18n.Current.common.sideBarCommon.HomeBtn), onHome, true, FlatButton.Color.Blue, "", "buttons/Home");
            _reportBtn = new FlatButton(new Label(I18n.Current.common.sideBarCommon.SaveReportBtn), () => WebApp.Instance.ShowReport(), true, FlatButton.Color.Blue, "", "buttons/Report");
            _reportBtn.style.marginLeft = 20;
            _reportBtn.style.width = new StyleLength(new Length(65, LengthUnit.Percent));

            containerControl.Add(btnHome);
            containerControl.Add(_reportBtn);

            content.Add(_messageContainer);
            content.Add(_retryBtn);
            content.Add(containerControl);

            // force is needed because _stage still holds its default, Connecting. Without it the
            // equality check would return before the first message and the retry state are set up.
            SetStage(_stage, true);

            Add(content);
        }

        public void SetStage(Stage stage, bool force = false)
        {
            if (_stage == stage && force == false) return;

            _stage = stage;
            switch (stage)
            {
                case Stage.Connecting:
                    (VisualElement icon, VisualElement message) = CreateConnectingMessage();
                    _messageContainer.Clear();
                    _messageContainer.Add(message);
                    _messageContainer.Add(icon);
                    _retryBtn.SetEnabled(false);
                    break;
                case Stage.Failed:
                    (VisualElement iconFail, VisualElement messageFail) = CreateFailedMessage();
                    _messageContainer.Clear();
                    _messageContainer.Add(messageFail);
                    _messageContainer.Add(iconFail);
                    _retryBtn.SetEnabled(true);
                    break;
            }
        }

        public void FadeIn(VisualElement root)
        {
            // Trace: FadeOut A takes revision 1, FadeIn makes it 2, and FadeOut B makes it 3. When
            // A's delay ends the revision is 3, not 1, so A returns false and only B detaches the
            // modal.
            _visibilityRevision++;

            if (_isVisible) return;

            _isVisible = true;

            if (_root == null)
                _root = root;

            // The modal is added only when detached, so one still attached from an interrupted
            // FadeOut is reused in place.
            if (parent == null)
                root.Add(this);

            AddToClassList(USSActive);
            // Report stays disabled until an alignment date exists and at least one primary result
            // is recorded. This is re-evaluated on each showing.
            _reportBtn.SetEnabled(Settings.Instance.LastAlignmentDate.HasValue && ResultsMeasurement.Instance.PrimaryResults.Count > 0);
        }

        public void FadeIn()
        {
            // Does nothing until a root has been supplied through AddRoot or FadeIn(root).
            if (_root == null)
                return;

            FadeIn(_root);
        }

        public async UniTask<bool> FadeOut()
        {
            // Returns false when the modal is already hidden, or when it was shown or hidden again
            // during the 500 ms wait. It returns true only when it detached the modal.
            if (!_isVisible)
                return false;

            _isVisible = false;
            var visibilityRevision = ++_visibilityRevision;

            RemoveFromClassList(USSActive);
            await UniTask.Delay(500);

            if (_isVisible || visibilityRevision != _visibilityRevision)
                return false;

            RemoveFromHierarchy();
            return true;
        }

        private VisualElement CreateIcon(string iconPath, bool rotate = false)
        {
            var icon = CreateElement(new VisualElement(), USSIcon);
            icon.style.backgroundImage = new StyleBackground(Resources.Load<Texture2D>(iconPath));
            if (rotate) VisualElementTools.SetLoopAnimationRotation(icon, false);

            return icon;
        }

        private (VisualElement, VisualElement) CreateConnectingMessage()
        {
            var label = CreateElement(new Label(I18n.Current.home.messages.Connecting), USSMessage);
            var icon = CreateIcon("buttons/restart-icon-btn", true);

            return (label, icon);
        }

        private (VisualElement, VisualElement) CreateFailedMessage()
        {
            var label = CreateElement(new Label(I18n.Current.home.messages.Failed), USSMessage);
            var icon = CreateIcon("common/Warning", false);

            return (label, icon);
        }
    }
}
