/*
 * Builds a row holding only a caption label, using the same devlog-setting class as the dev log
 * row; no control or setting is attached.
 */
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Widgets.SettingsModal
{
    public sealed class ShowSineGraph : VisualElement
    {
        private const string USSDevLogSetting = "devlog-setting";

        public ShowSineGraph()
        {
            AddToClassList(USSDevLogSetting);
            Label label = new Label("Show sine graph");
            label.AddToClassList("settings-modal-setting__caption");
            Add(label);
        }
    }
}
