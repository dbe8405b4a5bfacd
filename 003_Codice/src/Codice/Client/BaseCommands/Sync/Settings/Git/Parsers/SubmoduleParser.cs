/*
 * Handles lines in the submodules section. Lines with an arrow after their first character are
 * repository mappings, parsed and appended to the config's mapping list. Otherwise a "key = value"
 * line adds a submodule URL or xlinked repository name to skip. Any other line throws.
 */
using System;

namespace Codice.Client.BaseCommands.Sync.Settings.Git.Parsers
{
    internal class SubmoduleParser
    {
        internal static void ReadSubmodule(string line, GitConfig result, string defaultServer)
        {
            // The mapping check runs first, so a line containing both "->" and "=" is parsed as a
            // mapping.
            if (GitRepositoryMappingParser.IsRepositoryMapping(line))
            {
                // Appends to the live list inside the GitConfig. A repeated git URL on separate
                // lines is not rejected, because each call sees a one-element list.
                result.GetRepositoryMappings().AddRange(
                    GitRepositoryMappingParser.GetRepositoryMappings(
                        new System.Collections.Generic.List<string>() { line },
                        defaultServer));
                return;
            }

            int iEndIgnoreField = line.IndexOf(IGNORE_SEPARATOR);
            // Needs at least one character before '='. A line starting with '=' falls through to
            // the error.
            if (iEndIgnoreField > 0)
            {
                ParseIgnoreEntry(line, result);
                return;
            }

            throw new Exception(
                string.Format("Submodule configuration is not valid. Line:{0}", line));
        }

        static void ParseIgnoreEntry(string line, GitConfig result)
        {
            int iEndIgnoreField = line.IndexOf(IGNORE_SEPARATOR);
            // The key is trimmed and matched exactly, so "Ignore.submoduleUrl" is rejected as
            // invalid. Splitting at the first '=' keeps any later '=' inside the value.
            string ignoreType = line.Substring(0, iEndIgnoreField).Trim();
            string ignoreValue = line.Substring(iEndIgnoreField + 1);

            switch (ignoreType)
            {
                case IGNORE_SUBMODULE:
                    result.AddSubmoduleGitUrlToIgnore(ignoreValue.Trim());
                    break;

                case IGNORE_XLINK:
                    result.AddXlinkedRepositoryToIgnore(ignoreValue.Trim());
                    break;

                default:
                    throw new Exception(
                        string.Format("Submodule configuration is not valid. Line:{0}", line));
            }
        }

        const string IGNORE_SEPARATOR = "=";

        const string IGNORE_XLINK = "ignore.xlinkRepository";
        const string IGNORE_SUBMODULE = "ignore.submoduleUrl";
    }
}
