namespace APP.Calibration.Localization {
    using UnityEngine.Localization;
    using UnityEngine.Localization.Settings;
    using UnityEngine.UIElements;

    /// <summary>
    /// Централизованный доступ к локализации Calibration.
    /// </summary>
    public static class CalibrationLocalization {
        public const string TableName = "Calibration";
        public const string EnglishLocaleCode = "en";
        public const string ChineseLocaleCode = "zh-Hans";

        /// <summary>
        /// Язык, распознанный по текущему рантайм-выбору локали. Дефолт —
        /// <see cref="CalibrationLanguage.English"/>, когда система локализации не
        /// инициализирована. Любой код, начинающийся с `zh`, считается китайским.
        /// </summary>
        public static CalibrationLanguage CurrentLanguage {
            get {
                // Returns English without touching the selected locale when no localization
                // settings exist.
                if (!LocalizationSettings.HasSettings) {
                    return CalibrationLanguage.English;
                }

                return GetLanguage(LocalizationSettings.SelectedLocale);
            }
        }

        /// <summary>
        /// Возвращает переведённую строку для <paramref name="key"/> в текущем языке
        /// выбранной рантайм-локали. Параметры передаются в string-формат (placeholder-ы вида
        /// `{0}`).
        /// </summary>
        public static string Get(string key, params object[] arguments)
        {
            // A blank key returns an empty string instead of querying the table.
            if (string.IsNullOrWhiteSpace(key)) {
                return string.Empty;
            }

            // A null locale means the currently selected runtime locale is used, with fallback as
            // set in the project settings.
            return LocalizationSettings.StringDatabase.GetLocalizedString(
                TableName, key, null, FallbackBehavior.UseProjectSettings, arguments);
        }

        /// <summary>
        /// Версия <see cref="Get(string, object[])"/> с явной локалью.
        /// </summary>
        public static string Get(string key, Locale locale, params object[] arguments)
        {
            if (string.IsNullOrWhiteSpace(key)) {
                return string.Empty;
            }

            return LocalizationSettings.StringDatabase.GetLocalizedString(
                TableName, key, locale, FallbackBehavior.UseProjectSettings, arguments);
        }

        /// <summary>
        /// Перегруз, который берёт локаль по <see cref="CalibrationLanguage"/>.
        /// </summary>
        public static string Get(string key, CalibrationLanguage language, params object[] arguments)
        {
            // If the locale is not found, null is passed on, so the string comes from the selected
            // locale instead.
            return Get(key, GetLocale(language), arguments);
        }

        /// <summary>
        /// Привязанная локализованная строка. Использовать в <c>element.SetBinding</c> для
        /// любого UI-текста, чтобы при смене языка в рантайме строка обновлялась без
        /// перестроения UI.
        /// </summary>
        public static LocalizedString Localized(string key)
        {
            return new LocalizedString(TableName, key);
        }

        /// <summary>
        /// Привязывает локализованную строку к свойству <see cref="VisualElement"/>. При
        /// пустом элементе, имени свойства или ключе ничего не делает.
        /// </summary>
        public static void Bind(VisualElement element, string propertyName, string key)
        {
            if (element == null || string.IsNullOrWhiteSpace(propertyName) || string.IsNullOrWhiteSpace(key)) {
                return;
            }

            element.SetBinding(propertyName, Localized(key));
        }

        /// <summary>
        /// Переключает рантайм-язык для всех привязанных UI-элементов. Возвращает <c>false</c>,
        /// если нужная локаль не найдена.
        /// </summary>
        public static bool TrySelectLanguage(CalibrationLanguage language)
        {
            Locale locale = GetLocale(language);
            if (locale == null) {
                return false;
            }

            // Setting the selected locale is what refreshes every string bound through Bind.
            LocalizationSettings.SelectedLocale = locale;
            return true;
        }

        /// <summary>
        /// Возвращает <see cref="Locale"/> для запрошенного языка из
        /// <see cref="LocalizationSettings.AvailableLocales"/>: для китайского по
        /// <see cref="ChineseLocaleCode"/>, иначе по <see cref="EnglishLocaleCode"/>.
        /// Если локаль не найдена, возвращает <c>null</c>.
        /// </summary>
        public static Locale? GetLocale(CalibrationLanguage language)
        {
            // Every language other than Chinese maps to the English code.
            string code = language == CalibrationLanguage.Chinese ? ChineseLocaleCode : EnglishLocaleCode;
            return LocalizationSettings.AvailableLocales?.GetLocale(code);
        }

        /// <summary>
        /// Распознаёт код выбранной локали как один из поддерживаемых языков. Всё, что
        /// начинается с `zh` (case-insensitive), считается китайским, остальное — английским;
        /// пустая локаль возвращает английский.
        /// </summary>
        public static CalibrationLanguage GetLanguage(Locale? locale)
        {
            string? code = locale?.Identifier.Code;
            if (string.IsNullOrWhiteSpace(code)) {
                return CalibrationLanguage.English;
            }

            // Example: "zh-Hant" and "ZH" count as Chinese, while "en-US" and "fr" count as
            // English.
            return code.StartsWith("zh", System.StringComparison.OrdinalIgnoreCase)
                ? CalibrationLanguage.Chinese
                : CalibrationLanguage.English;
        }
    }
}
