/*
 * Loads named help text from a per-culture file "cm-help.<culture>.txt" in the localization
 * directory, falling back to the "en" file and, if that is absent too, returning an error message
 * as the text. SetLanguage stores the culture in a static field that every later lookup reads.
 */
using System;
using System.IO;

using Codice.Utils;

namespace Codice.CM.Common 
{
    public class CmHelpLocalization
    {
        public static void SetLanguage(string language)
        {
            mLanguage = language;
        }

        /// <summary>
        /// Formats after the lookup, so placeholders such as {0} in the loaded text take their
        /// values from args.
        /// </summary>
        public static string GetString(
            string name, params object[] args)
        {
            return string.Format(GetString(name), args);
        }

        public static string GetString(string name)
        {
            return CmHelpLocalization.HelpFromTxt.Load(
                name, mLanguage);
        }

        static class HelpFromTxt
        {
            internal static string Load(
                string name, string culture)
            {
                string cmHelpFilePath = GetLocalizationFile(name, culture);

                if (!File.Exists(cmHelpFilePath))
                {
                    cmHelpFilePath = GetLocalizationFile(name, "en");

                    if (!File.Exists(cmHelpFilePath))
                    {
                        return string.Format(
                            "Can't find the expected localization file {0} " +
                            "to load [{1}]" + Environment.NewLine,
                            cmHelpFilePath, name);
                    }
                }

                return HelpKeyLoader.LoadKey(cmHelpFilePath, name);
            }

            static string GetLocalizationFile(string name, string culture)
            {
                return Path.Combine(
                    LocalizationDirectory.Get(),
                    "cm-help." + culture + ".txt");
            }
        }

        /// <summary>
        /// Null until SetLanguage runs; concatenating null yields an empty culture and the path
        /// "cm-help..txt", which falls back to "en" when that file is absent.
        /// </summary>
        static string mLanguage;
    }
}
