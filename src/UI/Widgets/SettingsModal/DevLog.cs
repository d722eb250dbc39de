/*
 * Builds a diagnostic overlay that covers the screen height, lets pointer input pass through
 * itself and stacks white text labels in a padded column. The constructor writes a VLS heading
 * followed by one label per LogValues member, then a VLM heading and the same labels again. Each
 * call to Add returns an update action that rewrites that label's text and a remove action that
 * detaches it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Widgets.SettingsModal
{
    /// <summary>
    /// Диагностический экран
    /// </summary>
    public sealed class DevLog : VisualElement
    {
        private const string USSDevLog = "dev-log";

        private readonly VisualElement _content;
        public static DevLog Instance { get; private set; }
        public List<(Action<string> update, Action remove)> Handles { get; private set; }
        public DevLog()
        {
            // Must be set before the Instance.Add calls below, which go through this static
            // property.
            Instance = this;
            AddToClassList("screen-content");
            style.position = Position.Absolute;
            style.left = 0;
            style.top = 0;
            style.height = new Length(100, LengthUnit.Percent);
            
            _content = new VisualElement();
            _content.style.paddingLeft = 143;
            _content.style.paddingRight = 143;
            pickingMode = PickingMode.Ignore;
            Add(_content);
            var values = Enum.GetValues(typeof(LogValues));
            // Holds the handles of the value labels only, with the two headings left out. With N
            // LogValues members, indices 0..N-1 belong to VLS and N..2N-1 to VLM, so the list
            // grows past its initial capacity of N.
            Handles = new List<(Action<string> update, Action remove)>(values.Length);
            Instance.Add("VLS");
            foreach (LogValues value in values)
            {
                var name = value.ToString();
                Handles.Add(Instance.Add($"{name}", null));
            }
            Instance.Add("VLM");
            foreach (LogValues value in values)
            {
                var name = value.ToString();
                Handles.Add(Instance.Add($"{name}", null));
            }
        }

        public (Action<string>, Action) Add(string title, string text = null)
        {
            var label = new Label(CreateTextForLabel(title, text));
            
            label.style.whiteSpace = WhiteSpace.Normal;
            
            label.style.fontSize = 24;
            
            label.style.backgroundColor = new StyleColor(Color.white);
            label.style.width = new Length(100, LengthUnit.Percent);
            _content.Add(label);
            return (
                (string r) => label.text = CreateTextForLabel(title, r)
                , () => _content.Remove(label));
        }
        
        public string CreateTextForLabel(string title, string text)
        {
            return $"<b>{title}</b> {text}";
        }
    }
}
