using System;
using API.SaveSystem;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Libraries
{
    /// <summary>
    /// The app's texts in the chosen language. Each language's data is the JSON text asset
    /// Resources/I18N/&lt;language&gt; (e.g. I18N/EN), keyed by the field names of
    /// <see cref="Localization"/>. The choice is saved, so the next start uses it.
    /// </summary>
    public static class I18n
    {
        public enum Languages
        {
            EN,
            ES
        }

        public static readonly Languages[] LanguagesList = { Languages.EN, Languages.ES };

        private const string DATA_FOLDER = "I18N/";
        private const string SAVE_NAME = "language";

        private static Languages _language = Languages.EN;

        private static Localization _current;

        /// <summary>
        /// Loads the saved language on its first read, so elements built before
        /// <see cref="Initialize"/> runs get their texts too.
        /// </summary>
        public static Localization Current
        {
            get
            {
                if (_current == null) Initialize();
                return _current;
            }
            private set => _current = value;
        }

        /// <summary>
        /// The language of <see cref="Current"/>.
        /// </summary>
        public static class Language
        {
            public static Languages Get() => _language;
        }

        /// <summary>
        /// Loads the saved language, English when none was saved.
        /// </summary>
        public static void Initialize()
        {
            SaveSystem.Initialize();

            var saved = SaveSystem.Load<LanguageDto>(SAVE_NAME).Match(dto => dto.language, _ => "");
            Load(Enum.TryParse(saved, out Languages language) ? language : Languages.EN);
        }

        /// <summary>
        /// Switches <see cref="Current"/> at once, saves the choice, then loads the active scene
        /// again so every screen is built in the new language.
        /// </summary>
        public static async UniTask ChangeLanguage(Languages language)
        {
            Load(language);
            await SaveSystem.SaveAsync(new LanguageDto { language = language.ToString() }, SAVE_NAME);
            SceneManager.LoadScene(SceneManager.GetActiveScene().name);
        }

        /// <summary>
        /// The language's name in that language.
        /// </summary>
        public static string PrintLanguage(Languages language)
        {
            return language switch
            {
                Languages.EN => "English",
                Languages.ES => "Español",
                _ => language.ToString()
            };
        }

        public static string PrintCurrentLanguage() => PrintLanguage(_language);

        private static void Load(Languages language)
        {
            var asset = Resources.Load<TextAsset>(DATA_FOLDER + language);
            Current = JsonConvert.DeserializeObject<Localization>(asset.text);
            _language = language;
        }

        [Serializable]
        private class LanguageDto
        {
            public string language = "";
        }
    }
}
