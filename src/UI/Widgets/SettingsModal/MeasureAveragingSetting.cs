/*
 * Builds a settings row with a caption and a SwitchOptions control offering six labelled choices,
 * bound both ways to Settings.Instance.VibrationFilterLevel. The selection callback stores the
 * chosen value straight into the setting. A reaction tied to the settings lifetime writes the
 * setting back into the control's Value, so a change made elsewhere, such as by the Counter in
 * SettingsModal, shows up here.
 */
using Libraries;
using Models;
using UI.Elements;
using UniMob;
using UnityEngine.UIElements;

namespace UI.Widgets.SettingsModal
{
    [UxmlElement]
    public partial class MeasureAveragingSetting : CustomVisualElement
    {
        private const string StyleResource = "SettingsModal";

        private const string USSMeasureAveraging = "measure-averaging-setting";

        public MeasureAveragingSetting() : this(StyleResource) {}
        
        public MeasureAveragingSetting(string styleRes = StyleResource) : base(styleRes)
        {
            {
                AddToClassList("settings-modal-setting");
                AddToClassList(USSMeasureAveraging);
            
                var label = CreateElement<Label>(new Label("Значение усреднения"), "settings-modal-setting__caption");
                var averageSwitch = new SwitchOptions(new[] { "Авто", "1", "2", "3", "4", "5" }, measureAveraging =>
                {
                    Settings.Instance.VibrationFilterLevel = measureAveraging;
                }, Settings.Instance.VibrationFilterLevel, "SwitchOptions");
            
                Atom.Reaction(
                    Settings.Instance.Lifetime,
                    () => averageSwitch.Value = Settings.Instance.VibrationFilterLevel
                );
                
                Add(label);
                Add(averageSwitch);
            }
        }
    }
}
