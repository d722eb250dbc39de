// Stand-in for Unity's Localization package (UnityEngine.Localization, .Settings): locales, a
// string database and LocalizedString bindings. A string table is the text asset
// Resources/Localization/<table>_<locale code> (lines "key=value", "\n" for a line break, "#" for
// comments); the locales available are those that have such a file, plus any added to
// LocalizationSettings.AvailableLocales.Locales. A key missing from the asked locale falls back to
// the first available locale, then to the key itself. Setting SelectedLocale raises
// SelectedLocaleChanged, and every bound LocalizedString writes its new text into its element.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Localization.Settings;
using UnityEngine.UIElements;

namespace UnityEngine.Localization
{
    public readonly struct LocaleIdentifier
    {
        public string Code { get; }

        public LocaleIdentifier(string code) => Code = code;

        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; private set; }

        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = new LocaleIdentifier(code);
            locale.name = code;
            return locale;
        }
    }

    /// <summary>A table entry that, once bound to an element's property, keeps it in the selected language.</summary>
    public class LocalizedString : Binding
    {
        public string TableReference { get; }
        public string TableEntryReference { get; }

        public LocalizedString(string tableReference, string tableEntryReference)
        {
            TableReference = tableReference;
            TableEntryReference = tableEntryReference;
        }

        public string GetLocalizedString(params object[] arguments)
            => LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, TableEntryReference, null, FallbackBehavior.UseProjectSettings, arguments);

        public override void OnActivated(VisualElement element, string bindingId)
        {
            var property = element.GetType().GetProperty(bindingId);
            if (property == null || !property.CanWrite) return;
            property.SetValue(element, GetLocalizedString());
            LocalizationSettings.SelectedLocaleChanged += _ => property.SetValue(element, GetLocalizedString());
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public enum FallbackBehavior
    {
        /// <summary>
        /// This stub's enum has only this member; Unity's FallbackBehavior also has DontUseFallback
        /// and UseFallback.
        /// </summary>
        UseProjectSettings
    }

    public class LocalesProvider
    {
        private List<Locale> _locales;

        /// <summary>Starts with a locale for every string table file found under Resources/Localization.</summary>
        public List<Locale> Locales => _locales ??= FindTableLocales();

        public Locale GetLocale(string code)
            => Locales.FirstOrDefault(locale => string.Equals(locale.Identifier.Code, code, StringComparison.OrdinalIgnoreCase));

        private static List<Locale> FindTableLocales()
        {
            var folder = Path.Combine(Resources.Folder, "Localization");
            if (!Directory.Exists(folder)) return new List<Locale>();
            return Directory.GetFiles(folder, "*_*.txt")
                .Select(file => Path.GetFileNameWithoutExtension(file))
                .Select(name => name.Substring(name.LastIndexOf('_') + 1))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(code => code, StringComparer.Ordinal)
                .Select(Locale.CreateLocale)
                .ToList();
        }
    }

    public class LocalizedStringDatabase
    {
        private readonly Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>();

        public string GetLocalizedString(string tableReference, string tableEntryReference, Locale locale = null,
            FallbackBehavior fallbackBehavior = FallbackBehavior.UseProjectSettings, params object[] arguments)
        {
            locale ??= LocalizationSettings.SelectedLocale;
            // The fallbackBehavior argument is ignored in this stub: a missing entry always falls
            // back to the first available locale. Unity instead follows the fallback locales set
            // up in the project, as the chosen behavior directs.
            var fallback = LocalizationSettings.AvailableLocales.Locales.FirstOrDefault();
            if (!TryGet(tableReference, locale, tableEntryReference, out var value) &&
                !TryGet(tableReference, fallback, tableEntryReference, out value))
            {
                return tableEntryReference;
            }
            return arguments != null && arguments.Length > 0 ? string.Format(value, arguments) : value;
        }

        private bool TryGet(string table, Locale locale, string key, out string value)
        {
            value = null;
            return locale != null && Table(table, locale.Identifier.Code).TryGetValue(key, out value);
        }

        private Dictionary<string, string> Table(string table, string code)
        {
            var path = $"Localization/{table}_{code}";
            if (_tables.TryGetValue(path, out var entries)) return entries;
            entries = new Dictionary<string, string>();
            var asset = Resources.Load<TextAsset>(path);
            if (asset != null)
            {
                foreach (var line in asset.text.Split('\n'))
                {
                    var equals = line.IndexOf('=');
                    if (line.TrimStart().StartsWith("#") || equals <= 0) continue;
                    entries[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).TrimEnd('\r').Trim().Replace("\\n", "\n");
                }
            }
            return _tables[path] = entries;
        }
    }

    public static class LocalizationSettings
    {
        private static Locale _selectedLocale;

        /// <summary>
        /// This stub always reports true; Unity reports whether a LocalizationSettings asset
        /// exists.
        /// </summary>
        public static bool HasSettings => true;
        public static LocalesProvider AvailableLocales { get; } = new LocalesProvider();
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        public static event Action<Locale> SelectedLocaleChanged;

        /// <summary>The first available locale until one is chosen.</summary>
        public static Locale SelectedLocale
        {
            get => _selectedLocale ??= AvailableLocales.Locales.FirstOrDefault();
            set
            {
                if (ReferenceEquals(_selectedLocale, value)) return;
                _selectedLocale = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }
    }
}
