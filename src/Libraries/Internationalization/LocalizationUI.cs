/*
 * Applies the current language to a UI Toolkit document and to scene TextMeshPro labels. Awake
 * reads the language, loads a matching style sheet from Resources and tags the root element with
 * it; Start then fills each configured label with its translation.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Libraries.Internationalization {
    [RequireComponent(typeof(UIDocument))]
    public class LocalizationUI : MonoBehaviour {
        [System.Serializable]
        public struct LocalizedSceneText {
            public TMPro.TextMeshPro text;
            public string key;
            /// <summary>
            /// Text shown instead of the translation when the label's font lacks the translation's
            /// first character.
            /// </summary>
            public string fallbackMissingFont;
        }

        [SerializeField]
        private LocalizedSceneText[] localizedSceneText;

        private VisualElement _root;

        void Awake() {
            _root = GetComponent<UIDocument>().rootVisualElement;

            ChangeLanguage(I18n.Language.Get());
        }

        private void ChangeLanguage(I18n.Languages newLanguage) {

            // The resource path is "uss/" followed by the enum member's name; a missing sheet is
            // skipped silently.
            var styleSheet = Resources.Load<StyleSheet>($"uss/{newLanguage}");
            if (styleSheet != null) {
                _root.styleSheets.Add(styleSheet);
            }

            // The class is added even without a sheet, so any USS selector can key on the language
            // name.
            _root.AddToClassList(newLanguage.ToString());
        }

        void Start() {
            foreach (var sceneText in localizedSceneText) {
                var localizedText = I18n.Current.Get(sceneText.key);

                // Entries with no label assigned are skipped after their lookup.
                if (sceneText.text == null) {
                    continue;
                }

                // Only the first character of the translation is tested against the font, so a
                // text whose later glyphs are missing still shows the translation. An empty
                // translation is assigned as is.
                if (localizedText.Length > 0 && !sceneText.text.font.HasCharacter(localizedText[0]))
                {
                    sceneText.text.text = sceneText.fallbackMissingFont;
                }
                else
                {
                    sceneText.text.text = localizedText;
                }
            }
        }
    }
    
}
