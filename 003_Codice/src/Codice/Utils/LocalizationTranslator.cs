/*
 * Loads enum-keyed message text for a culture and looks it up with English as the fallback. The
 * builders read files named fileName.culture.txt, parse them with FromTxt and keep two
 * dictionaries: the requested culture and English. TryTranslate checks the culture first, then
 * English, and Translate turns a miss into an empty string. Update merges another translator's
 * entries into this one, overwriting keys that are already present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.LogWrapper;

namespace Codice.Utils
{
    public class LocalizationTranslator<T> where T : Enum
    {
        public static LocalizationTranslator<T> BuildFromLocalizationFile(
            string fileName,
            string culture)
        {
            return BuildFromLocalizationFileOnDir(
                LocalizationDirectory.Get(), fileName, culture);
        }

        public static LocalizationTranslator<T> BuildFromLocalizationFileOnDir(
            string localizationDirPath,
            string fileName,
            string culture)
        {
            // Only "en" loads a single file. Errors while parsing keys are logged only for "en"
            // and "es".
            bool bGetDefaultEnTranslations = culture == DEFAULT_EN_CULTURE_NAME;
            bool bLogExceptions = culture == DEFAULT_EN_CULTURE_NAME
                || culture == DEFAULT_ESP_CULTURE_NAME;

            string message = GetLocalizationFileOnDir(
                localizationDirPath, fileName, culture);

            // A missing culture file falls back to English alone, while a missing "en" file gives
            // an empty translator with nothing further tried. For example, culture "fr" with no
            // commands.fr.txt loads commands.en.txt as the only dictionary.
            if (!File.Exists(message))
            {
                mLog.DebugFormat("Unable to find localization file: '{0}'", message);

                if (bGetDefaultEnTranslations)
                    return new LocalizationTranslator<T>(
                        new Dictionary<T, string>(DICT_INIT_CAPACITY), null);

                message = GetLocalizationFileOnDir(
                    localizationDirPath, fileName, DEFAULT_EN_CULTURE_NAME);
                bGetDefaultEnTranslations = true;
            }

            Dictionary<T, string> translations =
                FromTxt.GetTranslationsFromFile(message, bLogExceptions);

            if (bGetDefaultEnTranslations)
                return new LocalizationTranslator<T>(translations, null);

            // Both files are loaded here: the culture's as primary and English as fallback. A
            // missing English file simply yields an empty dictionary from FromTxt.
            message = GetLocalizationFileOnDir(
                localizationDirPath, fileName, DEFAULT_EN_CULTURE_NAME);

            Dictionary<T, string> enTranslations =
                FromTxt.GetTranslationsFromFile(message, bLogExceptions);

            return new LocalizationTranslator<T>(translations, enTranslations);
        }

        public static LocalizationTranslator<T> BuildFromInMemoryTranslations(
            Dictionary<T, string> currentCultureTranslations,
            Dictionary<T, string> defaultEnCultureTranslations)
        {
            // The same reference for both, including both null, keeps a single dictionary, and a
            // null culture dictionary promotes English to primary. The dictionaries are stored as
            // given, so Update writes into the caller's instances.
            if (currentCultureTranslations == defaultEnCultureTranslations)
                return new LocalizationTranslator<T>(currentCultureTranslations, null);

            if (currentCultureTranslations == null)
                return new LocalizationTranslator<T>(defaultEnCultureTranslations, null);

            return new LocalizationTranslator<T>(
                currentCultureTranslations,
                defaultEnCultureTranslations);
        }

        LocalizationTranslator(
            Dictionary<T, string> translations,
            Dictionary<T, string> enTranslations)
        {
            // Null arguments become empty dictionaries, so TryTranslate and Update never
            // dereference null.
            mTranslations = translations ?? new Dictionary<T, string>(DICT_INIT_CAPACITY);
            mEnTranslations = enTranslations ?? new Dictionary<T, string>(DICT_INIT_CAPACITY);
        }

        public bool IsEmpty
        {
            get { return mTranslations.Count == 0 && mEnTranslations.Count == 0; }
        }

        public string Translate(T name)
        {
            string result;
            return TryTranslate(name, out result)
                ? result
                : string.Empty;
        }

        public bool TryTranslate(T name, out string message)
        {
            if (mTranslations.TryGetValue(name, out message))
                return true;

            return mEnTranslations.TryGetValue(name, out message);
        }

        public static string GetLocalizationFile(string fileName, string culture)
        {
            return GetLocalizationFileOnDir(LocalizationDirectory.Get(), fileName, culture);
        }

        /// <summary>
        /// Adds or overwrites entries in this translator's two dictionaries from the other
        /// translator's matching ones; the other translator is only read.
        /// </summary>
        internal void Update(LocalizationTranslator<T> translator)
        {
            UpdateTranslations(translator.mTranslations, mTranslations);
            UpdateTranslations(translator.mEnTranslations, mEnTranslations);
        }

        static void UpdateTranslations(Dictionary<T, string> source, Dictionary<T, string> destination)
        {
            foreach (KeyValuePair<T, string> item in source)
                destination[item.Key] = item.Value;
        }

        /// <summary>
        /// For example, directory D, fileName "commands" and culture "fr" give D/commands.fr.txt.
        /// </summary>
        static string GetLocalizationFileOnDir(
            string localizationDirPath, string fileName, string culture)
        {
            return Path.Combine(
                localizationDirPath,
                fileName + LOCALIZATION_FILE_SEPARATOR + culture + ".txt");
        }

        readonly Dictionary<T, string> mTranslations;
        readonly Dictionary<T, string> mEnTranslations;

        const string DEFAULT_EN_CULTURE_NAME = "en";
        const string DEFAULT_ESP_CULTURE_NAME = "es";

        const string LOCALIZATION_FILE_SEPARATOR = ".";

        const int DICT_INIT_CAPACITY = 0;

        static readonly ILog mLog = LogManager.GetLogger("LocalizationTranslator");

        public static class FromTxt
        {
            /// <summary>
            /// Parses a file in which a line starting with "== ", after leading whitespace, names
            /// an enum member. The lines after it, up to the next such line, are that member's
            /// text. Text before the first key line is dropped, because currentKey is still empty
            /// when the first key arrives. A missing file yields an empty dictionary.
            /// </summary>
            public static Dictionary<T, string> GetTranslationsFromFile(string file, bool bLogExceptions)
            {
                Dictionary<T, string> resultTranslations =
                    new Dictionary<T, string>();

                if (!File.Exists(file))
                    return resultTranslations;

                FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
                const string LINE_KEY_PREFIX = "== ";
                try
                {
                    string currentKey = string.Empty;
                    StringBuilder sb = new StringBuilder();
                    using (StreamReader streamReader = new StreamReader(fs))
                    {
                        string line;

                        while ((line = streamReader.ReadLine()) != null)
                        {
                            if (!line.TrimStart().StartsWith(LINE_KEY_PREFIX))
                            {
                                sb.AppendLine(line);
                                continue;
                            }

                            if (!string.IsNullOrEmpty(currentKey))
                            {
                                AddKey(
                                    resultTranslations,
                                    currentKey,
                                    sb,
                                    bLogExceptions);
                            }

                            sb.Length = 0;
                            currentKey = GetKey(line);
                        }

                        // Flushes the last entry. A file with no key line passes an empty key
                        // here, which Enum.Parse rejects and AddKey catches.
                        AddKey(
                            resultTranslations,
                            currentKey,
                            sb,
                            bLogExceptions);
                    }
                }
                finally
                {
                    fs.Close();
                }

                return resultTranslations;
            }

            /// <summary>
            /// Enum.Parse is case-sensitive and also accepts numeric strings. A name that is not a
            /// member, or a key already added, throws and that entry is skipped, so the first
            /// occurrence of a key wins. The error is logged only when bLogExceptions is set.
            /// Trailing CR and LF are trimmed, removing the final AppendLine break and any blank
            /// lines before the next key.
            /// </summary>
            static void AddKey(
                Dictionary<T, string> translations,
                string key,
                StringBuilder currentText,
                bool bLogExceptions)
            {
                try
                {
                    translations.Add(
                        (T)Enum.Parse(typeof(T), key),
                        currentText.ToString().TrimEnd(
                            NEW_LINE_CHARACTER,
                            CARRIAGE_RETURN_CHARACTER));
                }
                catch (Exception e)
                {
                    if (!bLogExceptions)
                        return;

                    mLog.ErrorFormat("Unable to add localization key: '{0}': {1}", key, e.Message);
                    mLog.DebugFormat("StackTrace: {0}", e.StackTrace);
                }
            }

            /// <summary>
            /// Cuts three characters off each end of the raw, untrimmed line. For example, "== Save
            /// ==" (10 characters) gives Substring(3, 4) = "Save". Lines under 7 characters give an
            /// empty key.
            /// </summary>
            static string GetKey(string line)
            {
                return line.Length < MIN_SIZE_FOR_KEY
                    ? string.Empty
                    : line.Substring(KEY_START_POSITION, line.Length - (KEY_SIZE_REMOVED));
            }

            const char NEW_LINE_CHARACTER = '\n';
            const char CARRIAGE_RETURN_CHARACTER = '\r';

            const int MIN_SIZE_FOR_KEY = 7;
            const int KEY_START_POSITION = 3;
            const int KEY_SIZE_REMOVED = 6;
        }
    }
}
