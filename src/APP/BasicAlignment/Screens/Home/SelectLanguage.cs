/*
 * Shows a language picker: a button labeled with the current language that toggles a list of every
 * entry in I18n.LanguagesList. Only the visible modifier class controls whether the list shows.
 * Clicking an item starts the language change without awaiting it and hides the list.
 */
using Cysharp.Threading.Tasks;
using Libraries;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens.Home
{
    public class SelectLanguage : VisualElement
    {
        private const string USSSelectLanguage = "select-language";

        private const string USSListLanguage = "list-language";
        private const string USSListLanguageVisible = "list-language--visible";
        private const string USSLanguageItem = "list-language__item";
        private const string USSLanguageItemSelected = "list-language__item--selected";

        private UI.Elements.FlatButton _button;
        private VisualElement _listLanguage;

        public SelectLanguage()
        {
            AddToClassList(USSSelectLanguage);

            // The button must exist before CreateListLanguage runs, because marking the current
            // language writes the button's label.
            _button = new UI.Elements.FlatButton(
                new Label(I18n.PrintCurrentLanguage()), ToggleListLanguage, true);

            _listLanguage = CreateListLanguage();

            Add(_button);
            Add(_listLanguage);
        }

        private void ToggleListLanguage()
        {
            _listLanguage.ToggleInClassList(USSListLanguageVisible);
        }

        private void ShowListLanguage()
        {
            _listLanguage.AddToClassList(USSListLanguageVisible);
        }

        private void HideListLanguage()
        {
            _listLanguage.RemoveFromClassList(USSListLanguageVisible);
        }

        private VisualElement CreateListLanguage()
        {
            // Assigned to the field before the loop so SelectLanguageItem can search and mark
            // items while the list is still being filled.
            _listLanguage = new VisualElement();
            _listLanguage.AddToClassList(USSListLanguage);

            for (int i = 0; i < I18n.LanguagesList.Length; i++)
            {
                var language = I18n.LanguagesList[i];
                var item = new Label("");
                item.AddToClassList(USSLanguageItem);
                // Items carry no text. The only per-language marker on an item is a class named
                // after its language value.
                item.AddToClassList(language.ToString());

                item.RegisterCallback<ClickEvent>(evt =>
                {
                    // Forget fires the change without waiting, so the list hides immediately
                    // rather than after the change completes.
                    I18n.ChangeLanguage(language).Forget();
                    HideListLanguage();
                });

                _listLanguage.Add(item);

                if (language == I18n.Language.Get())
                {
                    SelectLanguageItem(language, item);
                }
            }

            return _listLanguage;
        }

        /// <summary>
        /// Moves the selected class to the given item. The first element that holds it loses it,
        /// the item gains it, and the button text becomes that language's printed name.
        /// </summary>
        private void SelectLanguageItem(I18n.Languages language, VisualElement item)
        {
            _button.Text.text = I18n.PrintLanguage(language);
            _listLanguage.Q<VisualElement>(null, USSLanguageItemSelected)?.RemoveFromClassList(USSLanguageItemSelected);
            item.AddToClassList(USSLanguageItemSelected);
        }
    }
}
