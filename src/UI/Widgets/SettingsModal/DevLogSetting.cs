/*
 * Builds a settings row with a caption and a small switch bound both ways to
 * Settings.Instance.UseDevLog: flipping the switch writes the setting, and a reaction tied to the
 * settings lifetime copies any later change of the setting back onto the switch.
 */
using UniMob;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Widgets.SettingsModal
{
    public sealed class DevLogSetting : VisualElement
    {
        private const string USSDevLogSetting = "devlog-setting";

        public DevLogSetting()
        {
            {
                AddToClassList(USSDevLogSetting);
                Label label = new Label(Libraries.I18n.Current.settings.DevLogSwitchLbl);
                label.AddToClassList("settings-modal-setting__caption");
                Elements.Switch toggle = new Elements.Switch(Models.Settings.Instance.UseDevLog, value =>
                {
                    Models.Settings.Instance.UseDevLog = value;
                }, size: Elements.Switch.Size.Small);
                Atom.Reaction(Models.Settings.Instance.Lifetime, () =>
                {
                    toggle.Value = Models.Settings.Instance.UseDevLog;
                });
                Add(label);
                Add(toggle);
            }
        }
    }
}
