/*
 * A generic caption-plus-switch row. The getter seeds the switch and is also the value the
 * reaction observes, so whenever it changes within lifetimeModel the switch is updated. The setter
 * is called each time the user flips the switch, and SettingsModal uses this row for the dev log
 * option.
 */
using System;
using UI.Elements;
using UniMob;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Widgets.SettingsModal
{
    public sealed class ToggleSetting : VisualElement
    {
        private const string USSToggleSetting = "toggle-setting";

        public ToggleSetting(string name, UniMob.Lifetime lifetimeModel, Func<bool> getter, Action<bool> setter)
        {
            {
                AddToClassList(USSToggleSetting);
                Label label = new Label(name);
                label.AddToClassList("settings-modal-setting__caption");
                Switch toggle = new Switch(getter.Invoke(), value =>
                {
                    setter.Invoke(value);
                }, size: UI.Elements.Switch.Size.Small);
                Atom.Reaction(lifetimeModel, getter, value =>
                {
                    toggle.Value = value;
                });
                Add(label);
                Add(toggle);
            }
        }
    }
}
