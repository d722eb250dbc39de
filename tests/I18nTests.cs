/*
 * Loads every language in turn and walks I18n.Current by reflection, collecting the path of each
 * text left empty. The test passes only when no language yields any path.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Libraries;
using Xunit;

namespace Tests
{
    /// <summary>Every screen reads its texts from I18n.Current, loaded from the language files.</summary>
    public class I18nTests
    {
        /// <summary>
        /// Paths look like "&lt;language&gt;.license.Error". A string is flagged when null or
        /// empty, and a list when empty or holding an empty string. Any other null field is
        /// flagged, other class fields are searched recursively, and value types are skipped.
        /// </summary>
        private static IEnumerable<string> EmptyTexts(object section, string path)
        {
            foreach (var field in section.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var value = field.GetValue(section);
                var at = path + "." + field.Name;
                if (field.FieldType == typeof(string))
                {
                    if (string.IsNullOrEmpty((string)value)) yield return at;
                }
                else if (value is IEnumerable list)
                {
                    var any = false;
                    foreach (var item in list) { any = true; if (item is string s && s.Length == 0) yield return at; }
                    if (!any) yield return at;
                }
                else if (value == null) yield return at;
                else if (field.FieldType.IsClass)
                {
                    foreach (var empty in EmptyTexts(value, at)) yield return empty;
                }
            }
        }

        [Fact]
        public void EachLanguageFillsEveryText()
        {
            I18n.Initialize();
            foreach (var language in I18n.LanguagesList)
            {
                // The switch runs through TestLoop.Run, and the language check after it makes sure
                // the switch took effect before the texts are read.
                TestLoop.Run(() => I18n.ChangeLanguage(language));
                Assert.Equal(language, I18n.Language.Get());
                Assert.Empty(EmptyTexts(I18n.Current, language.ToString()));
            }
        }
    }
}
