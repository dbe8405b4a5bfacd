/*
 * Reads and writes the submodule list kept in a Git-style .gitmodules file. GetSubmodules opens or
 * creates the file and walks it line by line, opening a Submodule at each submodule section header
 * and filling its Path and Url from the key lines that follow. Other sections and their keys are
 * skipped. WriteSubmodules rewrites the whole file with one section per entry, so reading a
 * written file gives back the same Path and Url values.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Foreign.Git.Submodules
{
    public class Submodule
    {
        public string Path;
        public string Url;
    }

    public static class SubmoduleParser
    {
        public const string SUBMODULES_FILE_NAME = ".gitmodules";

        public static IList<Submodule> GetSubmodules(string filePath)
        {
            // OpenOrCreate creates the file when it is missing, so a missing file yields an empty
            // list rather than an exception.
            using (FileStream fileStream = new FileStream(filePath, FileMode.OpenOrCreate))
            {
                return GetSubmodules(fileStream);
            }
        }

        public static void WriteSubmodules(string submodulesFile, IList<Submodule> submodules)
        {
            // The writer is created before the null check, so a null list still leaves the file
            // created or emptied.
            using (StreamWriter writer = new StreamWriter(submodulesFile))
            {
                if (submodules == null)
                    return;

                foreach (Submodule submodule in submodules)
                    WriteSubmodule(submodule, writer);
            }
        }

        internal static IList<Submodule> GetSubmodules(Stream content)
        {
            IList<Submodule> submodules = new List<Submodule>();

            using (StreamReader reader = new StreamReader(content))
            {
                Submodule currentSubmodule = null;

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();

                    if (line == String.Empty)
                        continue;

                    // New section
                    if (IsSectionHeader(line))
                    {
                        // Each header closes the current submodule, so keys after a non-submodule
                        // header are not attached to the previous entry.
                        if (currentSubmodule != null)
                        {
                            submodules.Add(currentSubmodule);
                            currentSubmodule = null;
                        }

                        // We don't care about other sections
                        if (IsSubmoduleSection(line))
                            currentSubmodule = new Submodule();
                        continue;
                    }

                    // Keep adding fields to the submodule
                    if (currentSubmodule == null)
                        continue;

                    // If a key repeats within one section, the later value replaces the earlier
                    // one.
                    if (IsPathField(line))
                    {
                        currentSubmodule.Path = GetFieldValue(line);
                        continue;
                    }

                    if (IsUrlField(line))
                    {
                        currentSubmodule.Url = GetFieldValue(line);
                        continue;
                    }
                }

                // The last section has no following header to close it, so it is added here at end
                // of input.
                if (currentSubmodule != null)
                    submodules.Add(currentSubmodule);
            }

            return submodules;
        }

        static void WriteSubmodule(Submodule submodule, StreamWriter writer)
        {
            // The section name is taken from Path. The quoted name in a header that was read is
            // never stored.
            writer.WriteLine(
                SUBMODULE_SECTION_WRITABLE_FORMAT, submodule.Path);

            writer.WriteLine(
                FIELD_WRITABLE_FORMAT, PATH_FIELD_KEY, submodule.Path);

            writer.WriteLine(
                FIELD_WRITABLE_FORMAT, URL_FIELD_KEY, submodule.Url);
        }

        static bool IsSubmoduleSection(string line)
        {
            // Dropping the '[' and leading spaces lets both "[submodule \"a\"]" and "[ submodule
            // \"a\"]" match.
            string withoutPrefix = line.Substring(1).TrimStart();
            return withoutPrefix.StartsWith(SUBMODULE_SECTION_PREFIX);
        }

        static bool IsPathField(string line)
        {
            return line.StartsWith(PATH_FIELD_KEY);
        }

        static bool IsUrlField(string line)
        {
            return line.StartsWith(URL_FIELD_KEY);
        }

        static string GetFieldValue(string line)
        {
            // The value starts after the first '=' and stops at the first ';' or '#' after it. For
            // example, "path = lib/a ; note" gives "lib/a", and a line with no '=' gives an empty
            // string.
            int index = line.IndexOf(FIELD_SEPARATOR);
            if (index < 0)
                return string.Empty;

            index += 1;

            int commentIndex = line.IndexOfAny(
                new char[] {COMMENT_PREFIX_I, COMMENT_PREFIX_II},
                index);

            if (commentIndex < 0)
                return line.Substring(index).Trim();

            return line.Substring(index, commentIndex - index).Trim();
        }

        static bool IsSectionHeader(string line)
        {
            // Indexing [0] relies on the caller having already skipped empty lines.
            return line[0] == SECTION_BEGIN_TOKEN;
        }

        const char SECTION_BEGIN_TOKEN = '[';
        const string SUBMODULE_SECTION_PREFIX = "submodule";

        const string PATH_FIELD_KEY = "path";
        const string URL_FIELD_KEY = "url";
        const char FIELD_SEPARATOR = '=';

        const char COMMENT_PREFIX_I = ';';
        const char COMMENT_PREFIX_II = '#';

        const string SUBMODULE_SECTION_WRITABLE_FORMAT = "[submodule \"{0}\"]";
        const string FIELD_WRITABLE_FORMAT = "\t{0} = {1}";
    }
}
