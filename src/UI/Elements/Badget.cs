/*
 * Attaches a small counter label to a host element, or to an anchor element chosen inside it. As
 * the count changes, USS classes drive whether it is shown and a short blink animation.
 */
using System;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    public class Badget<T> : CustomVisualElement where T:VisualElement 
    {
        private const string StyleResource      = "Badget";
        
        private const string USSBadget          = "badget";
        
        private const string USSBadgetActive    = USSBadget+"--active";
        private const string USSBadgetBlink     = USSBadget+"--blink";

        private T _parent;
        private Label _numberLabel;
        private int _number;
        private bool _disableZero;

        public T Parent => _parent;
        
        /// <summary>
        /// Setting the same value returns at once, so nothing is restyled or relabelled. With zero
        /// disabled, a change to zero hides the badge; a change while hidden shows it; a change
        /// while already shown toggles the blink class every 200 ms for 1200 ms.
        /// </summary>
        public int Number
        {
            get => _number;
            set
            {
                if(_number == value) return;
                _number = value;
                if (_disableZero && _number == 0 )
                {                
                    RemoveFromClassList(USSBadgetActive);
                }
                else if(!ClassListContains(USSBadgetActive))
                {
                    AddToClassList(USSBadgetActive);
                }
                else
                {
                    var interval = 200;
                    schedule.Execute(() =>
                    {
                        if(ClassListContains(USSBadgetBlink))
                            RemoveFromClassList(USSBadgetBlink);
                        else
                            AddToClassList(USSBadgetBlink);
                    }).Every(interval).ForDuration(interval*6);
                }
                _numberLabel.text = _number.ToString();
            }
        }

        public Badget() : this(new VisualElement() as T) { }
        
        public Badget(T parent, Func<T,VisualElement> getAnchor = null,int number = 0, bool disableZero = true, string style = StyleResource) : base(style)
        {
            AddToClassList(USSBadget);
            _parent = parent;
            _disableZero = disableZero;
            
            _numberLabel = new Label();
            Add(_numberLabel);
            
            // When no anchor selector is given, or it returns null, the badge is added straight to
            // the host.
            var anchor = getAnchor?.Invoke(_parent);
            if(anchor == null)
                anchor = _parent;
            
            anchor.Add(this);
            // Because _number starts at 0, a starting number of 0 hits the early return in the
            // setter, which leaves the label text unset and the active class off.
            Number = number;
        }
    }
}
