/*
 * Green medium round button labelled with the live screen's next text. Show and Hide only toggle
 * its --active style class, and clicks run the caller's action.
 */
using Libraries;
using UI.Elements;

namespace APP.BasicAlignment.Screens.Live
{
	public class StartLiveButton : UI.Elements.RoundButton
	{
		private const string USSStartLiveButton = "start-live-button";
		private const string USSActive = "start-live-button--active";

		public StartLiveButton(System.Action onClick)
			: base(onClick, I18n.Current.live.NextBtn, USSStartLiveButton, RoundButton.Color.Green, RoundButton.Size.M, true, "start-icon-btn")
		{
		}

		public void Show()
		{
			this.AddToClassList(USSActive);
		}

		public void Hide()
		{
			this.RemoveFromClassList(USSActive);
		}
	}
}
