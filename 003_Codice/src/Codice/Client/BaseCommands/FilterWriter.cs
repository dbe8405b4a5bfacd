/*
 * Edits the pattern files of the cloaked, ignore and hidden changes filters, either in a workspace
 * root or in the user configuration folder. Adding a pattern first deletes its opposite (the same
 * text with a leading '!' added or removed) from the file, then appends the pattern unless an
 * equal line is already there. RemovePatterns builds on that: a pattern whose opposite is found in
 * the file is only cancelled out, while any other pattern goes through AddPatterns. Removals
 * rewrite the file truncated; additions append.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public static class FilterWriter
    {
        public static void AddPatterns(
            string[] patterns, FilterTypes filterType, FilterMode mode, WorkspaceInfo wkInfo)
        {
            // Example: adding "*.log" deletes any "!*.log" line, then appends "*.log" if no line
            // equals it.
            string configFile = GetConfigFile(filterType, mode, wkInfo);
            string[] oppositePatterns = GenerateOppositePatterns(patterns);

            RemovePatterns(configFile, oppositePatterns);
            AddPatterns(configFile, patterns);
        }

        public static void RemovePatterns(
            string[] patterns, FilterTypes filterType, FilterMode mode, WorkspaceInfo wkInfo)
        {
            string configFile = GetConfigFile(filterType, mode, wkInfo);
            List<string> removedPatterns = RemovePatterns(
                configFile, GenerateOppositePatterns(patterns));

            // Example with patterns ["!*.log"]: if the file holds "*.log", that line is deleted
            // and nothing is appended; if not, "!*.log" is appended through AddPatterns.
            List<string> newPatterns = new List<string>(patterns);
            foreach (string removedPattern in GenerateOppositePatterns(removedPatterns.ToArray()))
            {
                newPatterns.Remove(removedPattern);
            }

            AddPatterns(newPatterns.ToArray(), filterType, mode, wkInfo);
        }

        /// <summary>
        /// Returns null for any other filter type; GetConfigFile asserts on that.
        /// </summary>
        public static string GetConfigFileName(FilterTypes filterType)
        {
            if (filterType == FilterTypes.Cloaked)
                return "cloaked.conf";
            if (filterType == FilterTypes.Ignore)
                return "ignore.conf";
            if (filterType == FilterTypes.HiddenChanges)
            {
                return HiddenChangesFilesFilter.PATTERNS_FILE_NAME;
            }
            return null;
        }

        static void AddPatterns(string configFile, string[] patterns)
        {
            // Nothing to do for an empty list or when no config file is known.
            if (patterns == null || patterns.Length == 0 || configFile == null)
                return;

            List<string> configFileLines = FilterReader.ReadAllLines(configFile);

            // buscamos los existentes
            HashSet<string> existentPatterns = new HashSet<string>(
                from line in configFileLines
                where !FilterReader.IsWhitespaceOrComment(line)
                select line);

            StreamWriter sw = null;
            FileStream fs = null;

            try
            {
                // FileMode.Append creates the file when missing and writes at its end.
                fs = new FileStream(configFile, FileMode.Append, FileAccess.Write, FileShare.Read);
                sw = new StreamWriter(fs);

                // Comment and blank lines are always appended; other patterns only once, since
                // each written pattern joins existentPatterns, so repeats inside the input are
                // written once too.
                foreach (string pattern in patterns)
                {
                    string trimmed = pattern.Trim();
                    if (FilterReader.IsWhitespaceOrComment(trimmed))
                    {
                        sw.WriteLine(trimmed);
                        continue;
                    }

                    if (!existentPatterns.Contains(trimmed))
                    {
                        sw.WriteLine(trimmed);
                        existentPatterns.Add(trimmed);
                    }
                }
            }
            finally
            {
                if (sw != null)
                {
                    sw.Flush();
                    sw.Close();
                }

                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        static List<string> RemovePatterns(string configFile, string[] patterns)
        {
            List<string> removedPatterns = new List<string>();

            // Returns an empty list when nothing was asked or the file does not exist.
            if (patterns == null || patterns.Length == 0 || configFile == null)
                return removedPatterns;

            if (!File.Exists(configFile))
                return removedPatterns;

            List<string> allPatterns = FilterReader.ReadAllLines(configFile);
            // Comment and blank lines in the request are left out, so such lines in the file
            // always survive the rewrite.
            HashSet<string> patternsSet = new HashSet<string>(from line in patterns
                                                              where !FilterReader.IsWhitespaceOrComment(line)
                                                              select line);
            StreamWriter sw = null;
            FileStream fs = null;

            try
            {
                // The file is truncated only after all its lines were read into allPatterns; every
                // line not in patternsSet is then written back in order.
                fs = new FileStream(configFile, FileMode.Truncate, FileAccess.Write, FileShare.Read);
                sw = new StreamWriter(fs);

                foreach (string pattern in allPatterns)
                {
                    // Exact, case-sensitive comparison; each matching line is reported in
                    // removedPatterns, repeats included.
                    if (patternsSet.Contains(pattern))
                    {
                        removedPatterns.Add(pattern);
                    }
                    else
                        sw.WriteLine(pattern);
                }
            }
            finally
            {
                if (sw != null)
                {
                    sw.Flush();
                    sw.Close();
                }

                if (fs != null)
                {
                    fs.Close();
                }
            }
            return removedPatterns;
        }

        static string[] GenerateOppositePatterns(string[] patterns)
        {
            List<string> oppositePatterns = new List<string>();

            foreach (string pattern in patterns)
            {
                // Blank and comment lines have no opposite and are dropped.
                if (FilterReader.IsWhitespaceOrComment(pattern))
                    continue;

                oppositePatterns.Add(GenerateOppositePattern(pattern));
            }

            return oppositePatterns.ToArray();
        }

        static string GenerateOppositePattern(string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
                return pattern;

            // Example: "!*.log" becomes "*.log" and "*.log" becomes "!*.log".
            if (pattern[0] == '!')
                return pattern.Remove(0, 1);

            return "!" + pattern;
        }

        static string GetFolderForFilterMode(FilterMode mode, WorkspaceInfo wkInfo)
        {
            // Workspace mode needs wkInfo; AllWorkspaces uses the user configuration folder; other
            // modes give null.
            if (mode == FilterMode.Workspace)
            {
                CmAssert.AssertIsNotNull(wkInfo);
                return wkInfo.ClientPath;
            }

            if (mode == FilterMode.AllWorkspaces)
            {
                return UserConfigFolder.GetFolder();
            }

            return null;
        }

        static string GetConfigFile(FilterTypes filterType, FilterMode mode, WorkspaceInfo wkInfo)
        {
            string folder = GetFolderForFilterMode(mode, wkInfo);
            string fileName = GetConfigFileName(filterType);

            CodiceAssert.IsNotNull(folder, "Config folder for filter cannot be null");
            CodiceAssert.IsNotNull(fileName, "Config file for filter cannot be null");

            // Example: Ignore in Workspace mode gives the workspace ClientPath combined with
            // ignore.conf.
            return Path.Combine(folder, fileName);
        }
    }
}
