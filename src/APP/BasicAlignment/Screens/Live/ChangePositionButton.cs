/*
 * Gray flat button with a text label, an icon and the change-position-button style class, used by
 * LiveUI to toggle the alignment position.
 */
using UI.Elements;

namespace APP.BasicAlignment.Screens.Live
{
	public class ChangePositionButton : FlatButton
	{
		private const string USSChangePositionButton = "change-position-button";
		
		public ChangePositionButton(System.Action onClick, string text, string iconPath)
			: base(new UnityEngine.UIElements.Label(text), onClick, true, FlatButton.Color.Gray, USSChangePositionButton, iconPath)
		{
		}
	}
}
