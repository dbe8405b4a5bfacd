/*
 * Localized strings for the Name enum are served through one static translator that is built
 * lazily for the current language and cached. SetLanguage records the language and drops the
 * cache, so the next lookup rebuilds it. The build starts from compiled-in tables and then applies
 * translation files from the localization directory when that directory exists.
 */
using System;
using System.IO;

using Codice.Utils;

namespace Codice.CM.Common
{
    public partial class CommonTypesLocalization
    {
        public static void SetLanguage(string language)
        {
            // Clearing the cache matters; without it lookups would keep using the translator built
            // for the previous language.
            mLanguage = language;
            mTranslator = null;
        }

        public static string GetString(Name name, params object[] args)
        {
            return String.Format(GetString(name), args);
        }

        public static string GetString(Name name)
        {
            string value = GetTranslation(name);

            // A null or empty translation falls back to the enum member's name, so callers always
            // get some text.
            return string.IsNullOrEmpty(value) ? name.ToString() : value;
        }

        public static Name ConvertLegacyResxKeyToName(string oldKey)
        {
            System.Globalization.CultureInfo culture =
                System.Globalization.CultureInfo.InvariantCulture;

            // The key is lowercased, title-cased with the invariant culture, and stripped of
            // underscores before matching.
            var oldKeyWithoutUnderscore = culture.TextInfo.ToTitleCase(
                oldKey.ToLower(culture)).Replace("_", string.Empty);

            // Matching is case-sensitive, and Enum.Parse throws if no member of Name has the
            // resulting text.
            return (Name)Enum.Parse(typeof(Name), oldKeyWithoutUnderscore, false);
        }

        static string GetTranslation(Name name)
        {
            return GetTranslator("commontypes", mLanguage).Translate(name);
        }

        static LocalizationTranslator<Name> GetTranslator(string fileName, string culture)
        {
            // The translator is built only once per language and reused until SetLanguage resets
            // it.
            if (mTranslator == null)
            {
                mTranslator = BuildTranslator(culture);
            }

            return mTranslator;
        }

        static LocalizationTranslator<Name> BuildTranslator(string language)
        {
            LocalizationTranslator<Name> result = BuildFromMemmory(language);

            string languageDirectory = LocalizationDirectory.Get();

            if (!Directory.Exists(languageDirectory))
                return result;

            LocalizationTranslator<Name> onDiskTranslations = LocalizationTranslator<Name>
                .BuildFromLocalizationFileOnDir(languageDirectory, "commontypes", language);

            // Translations found on disk are applied over the built-in set.
            result.Update(onDiskTranslations);

            return result;
        }

        static LocalizationTranslator<Name> BuildFromMemmory(string language)
        {
            // Only "es", in any letter case, selects the Spanish tables, with the English set
            // passed as the second table; any other value, including null, uses English only.
            if (!String.IsNullOrEmpty(language)
                && language.Equals("es", StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationTranslator<Name>.BuildFromInMemoryTranslations(GetSpanishTranslations(), GetEnglishTranslations());
            }

            return LocalizationTranslator<Name>.BuildFromInMemoryTranslations(GetEnglishTranslations(), null);
        }

        static string mLanguage;
        static LocalizationTranslator<Name> mTranslator;
    }
}
