/*
 * Reads the config file line by line, tracking the current section, and dispatches each content
 * line to the email or submodule parser. Both parsers write into one shared GitConfig. Blank lines
 * and lines starting with "#" or "//" are skipped. A content line before any header throws, and
 * all parser exceptions propagate to GitConfigManager.
 */
using System;
using System.IO;

using Codice.Client.BaseCommands.Sync.Settings.Git;

namespace Codice.Client.BaseCommands.Sync.Settings.Git.Parsers
{
    public static class GitConfigReader
    {
        public static GitConfig Read(string configFilePath, string defaultServer)
        {
            // The using block disposes the reader even when a parser throws partway through.
            using (StreamReader reader = new StreamReader(configFilePath))
            {
                return Read(reader, defaultServer);
            }
        }

        static GitConfig Read(StreamReader reader, string defaultServer)
        {
            GitConfig result = new GitConfig();

            // Stays Unknown until the first header, which makes any earlier content line an error.
            ConfigSections configSection = ConfigSections.Unknown;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Trimming first lets indented comments and headers be recognised, and turns
                // whitespace-only lines into empty ones so they are skipped.
                line = line.Trim();
                if (!IsLineNeeded(line))
                    continue;

                // A header only changes the current section; every following line belongs to it
                // until the next header.
                if (ConfigSectionParser.IsSectionLine(line))
                {
                    configSection = ConfigSectionParser.ReadSection(line);
                    continue;
                }

                switch (configSection)
                {
                    case ConfigSections.EmailMapping:
                        EmailMappingParser.ReadUserEmail(line, result);
                        break;

                    case ConfigSections.Submodules:
                        SubmoduleParser.ReadSubmodule(line, result, defaultServer);
                        break;

                    case ConfigSections.Unknown:
                        throw new Exception("No section has been defined.");

                    // ReadSection only produces EmailMapping or Submodules, so this branch covers
                    // any other enum value.
                    default:
                        throw new NotSupportedException(
                            string.Format("Not supported section {0}", configSection));
                }
            }

            return result;
        }

        /// <summary>
        /// Example: "   # note" is trimmed to "# note" and skipped, and "// x" is skipped too. A
        /// "#" after other text on the line is not treated as a comment.
        /// </summary>
        static bool IsLineNeeded(string line)
        {
            if (line == string.Empty)
                return false;

            if (line.StartsWith(COMMENT_LINE_PREFIX_1))
                return false;

            return !(line.StartsWith(COMMENT_LINE_PREFIX_2));
        }

        const string COMMENT_LINE_PREFIX_1 = "#";
        const string COMMENT_LINE_PREFIX_2 = "//";
    }
}
