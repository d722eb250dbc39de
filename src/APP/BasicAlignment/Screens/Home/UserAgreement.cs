/*
 * Shows a full-screen user agreement overlay whose accept button unlocks only once the reader
 * nears the end of the text, or right away when the text nearly fits. Accepting records it through
 * Licenses and sets the overlay's opacity to zero. After 500 ms it removes the overlay from the
 * hierarchy and unloads unused assets.
 */
using System.Threading;
using API;
using Cysharp.Threading.Tasks;
using Libraries;
using Models;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens.Home
{
    public class UserAgreement : VisualElement
    {
        private new const string StyleResource = "UserAgreement";

        private const string USSContainer = "user-agreement-container";
        private const string USSUserAgreement = "user-agreement";
        private const string USSTitle = "user-agreement__title";
        private const string USSScrollText = "user-agreement__scroll-text";
        private const string USSGradientFadeOut = "user-agreement__gradient-fade-out";

        private VisualElement _content;
        private FlatButton _acceptButton;
        private ScrollView _scrollText;

        public UserAgreement()
        {
            Libraries.Internationalization.Home i18n = I18n.Current.home;
            styleSheets.Add(Resources.Load<StyleSheet>("FlatButton"));
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USSContainer);

            _content = new VisualElement();
            _content.AddToClassList(USSUserAgreement);

            Label title = new Label("<font-weight=\"700\">" + i18n.UserAgreement + "</font-weight>");
            title.AddToClassList(USSTitle);
            _content.Add(title);

            _scrollText = new ScrollView(ScrollViewMode.Vertical);
            _scrollText.AddToClassList(USSScrollText);

            VisualElement topTextContainer = new VisualElement();
            topTextContainer.style.marginBottom = 20;
            topTextContainer.style.paddingBottom = 20;
            topTextContainer.style.borderBottomColor = new Color(0.298f, 0.298f, 0.298f, 1f);
            topTextContainer.style.borderBottomWidth = 1;
            topTextContainer.style.flexDirection = FlexDirection.Row;
            topTextContainer.style.justifyContent = Justify.SpaceBetween;
            Label thanksText = new Label("<color=white><align=\"left\">" + i18n.Thanks + "</align></color>");
            // The last-updated string from Licenses is shown without its first three characters,
            // so it must be at least three characters long.
            Label UpDateText = new Label("<align=\"right\">" + i18n.LastUpdated + " <color=white>"
               + Licenses.Instance.LoadUserAgreementLastUpdated().Substring(3) + "</color></align>");
            thanksText.style.fontSize = 16;
            thanksText.style.flexShrink = 0f;
            thanksText.style.flexGrow = 1f;
            UpDateText.style.fontSize = 16;
            topTextContainer.Add(thanksText);
            topTextContainer.Add(UpDateText);
            _scrollText.Add(topTextContainer);
            _scrollText.Add(new Label(Licenses.Instance.LoadUserAgreement()));
            _content.Add(_scrollText);

            // The unlock is checked when the scroller value changes. If the text fits without
            // scrolling, the layout check below enables the button instead.
            _scrollText.verticalScroller.valueChanged += HandleEnableUserAgreement;
            // Geometry callbacks fire after layout, so _acceptButton, assigned further down,
            // exists by then. Example: content 530 px tall in a 500 px viewport passes (530 <=
            // 550) and unlocks at once. This handler stays registered and can only enable the
            // button, never disable it.
            _scrollText.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                if (_scrollText.contentContainer.layout.height <= _scrollText.contentViewport.layout.height + 50)
                    _acceptButton.SetEnabled(true);
            });

            // Picking is ignored so pointer events pass through the fade overlay to the text
            // beneath it.
            VisualElement gradientFadeOut = new() { pickingMode = PickingMode.Ignore };
            gradientFadeOut.AddToClassList(USSGradientFadeOut);
            _content.Add(gradientFadeOut);

            // Created disabled. One of the two unlock paths above enables it.
            _acceptButton = new FlatButton(new Label(i18n.AcceptUserAgreement), AcceptUserAgreement, false);
            _content.Add(_acceptButton);

            Add(_content);
        }

        /// <summary>
        /// Unlocks within 50 units of the scroller's high value; with highValue 800, any value of
        /// 750 or more unlocks. It then detaches itself so it runs no further.
        /// </summary>
        private void HandleEnableUserAgreement(float value)
        {
            if (_scrollText.verticalScroller.value >= _scrollText.verticalScroller.highValue - 50)
            {
                _acceptButton.SetEnabled(true);
                _scrollText.verticalScroller.valueChanged -= HandleEnableUserAgreement;
            }
        }

        /// <summary>
        /// The delay uses CancellationToken.None, so removal and asset unloading always follow 500
        /// ms later, running on the Update timing of the player loop.
        /// </summary>
        public void AcceptUserAgreement()
        {
            Licenses.Instance.AcceptUserAgreement();
            _content.style.scale = StyleKeyword.Undefined;
            style.opacity = 0f;

            UniTask.Delay(500, false, PlayerLoopTiming.Update, CancellationToken.None).ContinueWith(() =>
            {
                RemoveFromHierarchy();
                Resources.UnloadUnusedAssets();
            });
        }
    }
}
