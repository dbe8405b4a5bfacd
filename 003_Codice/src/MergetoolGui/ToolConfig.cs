/*
 * Reads merge tool settings from mergetool.conf through ConfigurationManager, one accessor per
 * key.
 */
using Codice.Utils;

namespace MergetoolGui
{
    public static class ToolConfig
    {
        public static string GetLanguage()
        {
            // No default is passed here, unlike the boolean settings below.
            return ConfigurationManager.GetEntry(CONFIG_FILE, LANGUAGE);
        }

        /// <summary>
        /// Each boolean read passes its own default: false for FIPS compliance and stack trace
        /// dumping, true for syntax highlighting.
        /// </summary>
        public static bool IsFIPSCompliant()
        {
            return ConfigurationManager.GetBool(CONFIG_FILE, FIPS_COMPLIANT, DEFAULT_FIPS_COMPLIANT);
        }

        public static bool DumpStackTrace()
        {
            return ConfigurationManager.GetBool(CONFIG_FILE, STACKTRACE, DEFAULT_STACKTRACE);
        }

        public static bool IsSyntaxHighlightEnabled()
        {
            return ConfigurationManager.GetBool(
                CONFIG_FILE, IS_SYNTAXHIGHLIGHT_ENABLED, DEFAULT_SYNTAXHIGHLIGHT_ENABLED);
        }

        const string CONFIG_FILE = "mergetool.conf";

        const string LANGUAGE = "language";

        const string FIPS_COMPLIANT = "fipscompliant";
        const bool DEFAULT_FIPS_COMPLIANT = false;

        const string STACKTRACE = "stacktrace";
        const bool DEFAULT_STACKTRACE = false;

        /// <summary>
        /// This key is mixed case while the other keys are lowercase, and it is passed exactly as
        /// written.
        /// </summary>
        const string IS_SYNTAXHIGHLIGHT_ENABLED = "IsSyntaxHighlightEnabled";
        const bool DEFAULT_SYNTAXHIGHLIGHT_ENABLED = true;
    }
}
