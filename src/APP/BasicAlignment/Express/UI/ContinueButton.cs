/*
 * Builds a green continue button that loads its own style sheet and animates in and out through an
 * active CSS class. Show adds that class 50 ms after the call. Hide removes the class and then
 * waits 500 ms, so a caller that awaits Hide can remove the button once the hide animation is
 * over.
 */
using Cysharp.Threading.Tasks;
using Libraries;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Express.UI
{
    public class ContinueButton : ActionButton
    {
        private const string StyleResource = "ContinueButton";

        private const string USSContinueButton = "continue-button";
        private const string USSActive = "continue-button--active";

        public ContinueButton(System.Action onClick) : base(
            onClick,
            I18n.Current.common.ContinueBtn,
            Color.Green,
            true,
            USSContinueButton,
            "start-icon-btn",
            "",
            null,
            false
        )
        {
            styleSheets.Add(UnityEngine.Resources.Load<StyleSheet>(StyleResource));
        }

        public void Show()
        {
            schedule.Execute(() => { AddToClassList(USSActive); }).StartingIn(50);
        }

        public async UniTask Hide()
        {
            RemoveFromClassList(USSActive);
            await UniTask.Delay(500);
        }
    }
}
