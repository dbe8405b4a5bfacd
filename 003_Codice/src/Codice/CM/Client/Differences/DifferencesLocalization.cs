/*
 * Looks up localized messages for Name values through one translator built lazily from the
 * "differences" localization file for the current language, falling back to the enum member's name
 * when a translation is null or empty.
 */
using System;

using Codice.Utils;

namespace Codice.CM.Client.Differences {
    public static class DifferencesLocalization
    {
        public enum Name
        {
            Diff,
            BasePosition,
            CompPosition,
            OldData,
            NewData,
            Type,
            NullBaseFile,
            NullCompareFile,
            DiffNotSolutionFound,
            NotValidFileConflictType,
            NullFilePath,
            NullFileHash,
            InvalidDifferenceType,
            TooManyDifferences,
            NotDefinedFSProtection
        }

        /// <summary>
        /// Clearing the cached translator makes the next GetString rebuild it for the new language.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            mTranslator = null;
        }

        public static string GetString(Name name, params object[] args)
        {
            // The translation is used as a string.Format pattern, so its placeholders must match
            // the arguments given.
            return string.Format(GetString(name), args);
        }

        public static string GetString(Name name)
        {
            string tentativeTranslation = GetTranslator("differences", mLanguage).Translate(name);
            return string.IsNullOrEmpty(tentativeTranslation) ? name.ToString() : tentativeTranslation;
        }

        static LocalizationTranslator<Name> GetTranslator(string fileName, string culture)
        {
            if (mTranslator == null)
            {
                mTranslator = LocalizationTranslator<Name>.BuildFromLocalizationFile(fileName, culture);
            }

            return mTranslator;
        }

        static string mLanguage;
        static LocalizationTranslator<Name> mTranslator;
    }
}
