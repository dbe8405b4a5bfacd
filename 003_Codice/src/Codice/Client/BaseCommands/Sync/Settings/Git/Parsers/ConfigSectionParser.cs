/*
 * Recognises "[name]" section header lines and maps the name to ConfigSections. Only "submodules"
 * and "email-mapping" are accepted, ignoring case. Any other name, or a header without a closing
 * bracket, throws.
 */
using System;

namespace Codice.Client.BaseCommands.Sync.Settings.Git.Parsers
{
    internal static class ConfigSectionParser
    {
        /// <summary>
        /// Expects a non-empty, trimmed line, because line[0] throws on an empty string.
        /// GitConfigReader filters out empty lines before calling. A line that starts with '[' but
        /// is not closed still counts as a header here, and ReadSection then rejects it.
        /// </summary>
        internal static bool IsSectionLine(string line)
        {
            return line[0] == SECTION_BEGIN_TOKEN;
        }

        internal static ConfigSections ReadSection(string line)
        {
            if (line[0] != SECTION_BEGIN_TOKEN || line[line.Length - 1] != SECTION_END_TOKEN)
                throw new Exception(
                    string.Format("The section is not well defined. Line: {0}", line));

            // Strips the brackets without trimming inside them. For example, "[Submodules]" gives
            // "Submodules", which maps to Submodules, while "[ submodules ]" throws as unknown.
            string section = line.Substring(1, line.Length - 2);
            return GetConfigSection(section);
        }

        static ConfigSections GetConfigSection(string section)
        {
            if (section.Equals(SECTION_SUBMODULES, StringComparison.InvariantCultureIgnoreCase))
                return ConfigSections.Submodules;

            if (section.Equals(SECTION_EMAIL_MAPPING, StringComparison.InvariantCultureIgnoreCase))
                return ConfigSections.EmailMapping;

            throw new Exception(string.Format("Unknow section {0}.", section));
        }

        const char SECTION_BEGIN_TOKEN = '[';
        const char SECTION_END_TOKEN = ']';

        const string SECTION_EMAIL_MAPPING = "email-mapping";
        const string SECTION_SUBMODULES = "submodules";
    }
}
