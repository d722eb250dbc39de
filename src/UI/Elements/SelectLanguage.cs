/*
 * Builds a language picker: a button showing the current language and a hidden list with one item
 * per entry in I18n.LanguagesList. The button shows or hides the list by toggling a visible class.
 * Clicking an item starts a language change without awaiting it and then hides the list.
 */
using Cysharp.Threading.Tasks;
using Libraries;
using UnityEngine.UIElements;

namespace UI.Elements
{
    public class SelectLanguage : VisualElement
    {
        private const string USSSelectLanguage     = "select-language";
        private const string USSListLanguage       = "list-language";
        private const string USSListLanguageVisible = "list-language--visible";
        private const string USSLanguageItem       = "list-language__item";
        private const string USSLanguageItemSelected= "list-language__item--selected";
        
        private FlatButton _button;
        private VisualElement _listLanguage;

        public SelectLanguage()
        {
            AddToClassList(USSSelectLanguage);   
            // The button has to exist before CreateListLanguage runs, because marking the current
            // language as selected there writes to the button's label.
            _button = new FlatButton(new Label(I18n.PrintCurrentLanguage()), ToggleListLanguage);
            _listLanguage = CreateListLanguage();
            
            Add(_button);
            Add(_listLanguage);
        }
        
        private void ToggleListLanguage()
        {
            _listLanguage.ToggleInClassList(USSListLanguageVisible);
        }
        
        private void HideListLanguage()
        {
            _listLanguage.RemoveFromClassList(USSListLanguageVisible);
        }

        private VisualElement CreateListLanguage()
        {
            // Assigned to the field here, not only returned, because SelectLanguageItem searches
            // _listLanguage during this same loop.
            _listLanguage = new VisualElement();
            _listLanguage.AddToClassList(USSListLanguage);
            
            // Create language items from enum.
            for (var i = 0; i < I18n.LanguagesList.Length; i++)
            {
                var language = I18n.LanguagesList[i];
                // Items carry no text; the language name is added as a class instead, so what an
                // item shows comes from style rules for that class.
                VisualElement languageElement = new Label("");
                languageElement.AddToClassList(USSLanguageItem);
                languageElement.AddToClassList(language.ToString());
                languageElement.RegisterCallback<ClickEvent>((_) =>
                    {
                        I18n.ChangeLanguage(language).Forget();
                        HideListLanguage();
                    }
                );
                
                _listLanguage.Add(languageElement);

                if (language == I18n.Language.Get())
                { 
                    SelectLanguageItem(language, languageElement);
                }
            }
            
            return _listLanguage;
        }

        private void SelectLanguageItem(I18n.Languages language, VisualElement item)
        {
            _button.Text.text = I18n.PrintLanguage(language);
            // Q with a null name returns the first descendant that has the selected class, which
            // clears the previously selected item before the new one is marked.
            _listLanguage.Q(null, USSLanguageItemSelected)?.RemoveFromClassList(USSLanguageItemSelected);
            item.AddToClassList(USSLanguageItemSelected);
        }
    }
}
