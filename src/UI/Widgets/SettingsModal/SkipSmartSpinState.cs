/*
 * Builds a row holding only a caption label, with the shared settings row class and the
 * devlog-setting class; no control or setting is attached.
 */
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Widgets.SettingsModal
{
    public sealed class SkipSmartSpinState : VisualElement
    {
        private const string USSDevLogSetting = "devlog-setting";

        public SkipSmartSpinState()
        {
            AddToClassList("settings-modal-setting");
            AddToClassList(USSDevLogSetting);
            Label label = new Label("Skip SmartSpin Angle");
            label.AddToClassList("settings-modal-setting__caption");
            Add(label);
        }
    }
}
