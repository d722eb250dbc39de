/*
 * Builds a settings row with a caption and a two-choice radio group for measurement units, bound
 * both ways to Settings.Instance.UnitType. The group's value is the chosen index and is cast
 * straight to and from Units, so the Units values must match the choice order: index 0 is mm and 1
 * is inch. A reaction tied to the settings lifetime copies later setting changes back into the
 * group.
 */
using System.Collections.Generic;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Models;
using UI.Elements;
using UniMob;
using UnityEngine.UIElements;

namespace UI.Widgets.SettingsModal
{
    [UxmlElement]
    public partial class UnitSetting : CustomVisualElement
    {
        private const string StyleResource = "SettingsModal";
        
        private const string USSUnitSetting = "unit-setting";
        
        public UnitSetting() : this(StyleResource) {}
        
        public UnitSetting(string styleRes = StyleResource) : base(styleRes)
        {
            {
                AddToClassList("settings-modal-setting");
                AddToClassList(USSUnitSetting);
            
                var label = CreateElement<Label>(new Label("Единицы измерения"), "settings-modal-setting__caption");
                var radioButtonGroup = new RadioButtonGroup("", new List<string>() { "mm", "inch" });
                Add(label);
                Add(radioButtonGroup);
                
                radioButtonGroup.RegisterValueChangedCallback(evt =>
                {
                    Settings.Instance.UnitType = (Units)evt.newValue;
                });
                
                Atom.Reaction(
                    Settings.Instance.Lifetime,
                    () => radioButtonGroup.value = (int)Settings.Instance.UnitType
                );
            }
        }
    }
}
