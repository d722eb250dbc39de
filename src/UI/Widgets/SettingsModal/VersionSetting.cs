/*
 * Shows one label joining the localized software version caption and the given version string, the
 * latter in white rich text; SettingsModal passes Application.version, or an empty string if that
 * is null.
 */
using Libraries;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Widgets.SettingsModal
{
    public sealed class VersionSetting : VisualElement
    {
        private const string USSVersionSetting = "version-setting";

        public VersionSetting( ) : this("1.*.0-beta")
        {
        }
        
        public VersionSetting(string version)
        {
            AddToClassList(USSVersionSetting);
            
            Label label = new Label(I18n.Current.settings.SoftwareVersionLbl + " <color=#FFFFFF>" + version + "</color>");
            Add(label);
        }
    }
}
