/*
 * Builds a button from an optional icon, an optional label, a click action and a colour modifier
 * class formed from the chosen Color.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    public class FlatButton: Button
    {
        public enum Color { Blue, Green, Gray, Red }
        public Label Text { get; private set; }
        
        public const string StyleResource = "FlatButton";
        private const string USSButtonHome = "home-button";
        private const string USSIcon = "home-button__icon";
        private const string USSColor = "home-button--color-";

        public FlatButton(Label text, Action onClick, bool enabled = true, Color color = Color.Blue, 
            string className = "", string icon = "")
        {
            clicked += onClick;
            AddToClassList(USSButtonHome);
            if (!string.IsNullOrEmpty(icon))
            {
                var ic = new VisualElement();
                ic.AddToClassList(USSIcon);
                // The icon string is a Resources path loaded as a Sprite, and the sprite's texture
                // becomes the background image.
                ic.style.backgroundImage = Resources.Load<Sprite>(icon).texture;
                Add(ic);

                style.flexDirection = FlexDirection.Row;
                if (text == null)
                {
                    // Without a label, the icon's right margin is set to zero.
                    ic.style.marginRight = 0;
                }
            }
			
            if (text != null) Add(text);
            Text = text;

            // SetEnabled is called only for a false value.
            if (!enabled) SetEnabled(enabled);
            if (!string.IsNullOrEmpty(className)) AddToClassList(className);
            
            // The enum's name is appended, so Green gives "home-button--color-Green".
            AddToClassList(USSColor + color);
        }
    }
}
