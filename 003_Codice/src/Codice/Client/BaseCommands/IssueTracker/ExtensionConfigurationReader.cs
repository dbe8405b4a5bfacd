/*
 * Builds the list of issue-tracker extensions the client can load. It starts from built-in name
 * and DLL-path pairs, then appends any name=path lines from an optional config file next to the
 * application. Each pair becomes a loader, and the loaders come back sorted by name. A loader
 * turns its stored relative path into a full DLL path under the application directory, using the
 * platform's separator.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Utils;

namespace Codice.Client.BaseCommands.IssueTracker
{
    /// <summary>
    /// Reads the configuration for the custom extensions from the customextensions.conf file from this folder.
    /// </summary>
    /// <remarks>
    /// It doesn't need to exist (it is done that way so it doesn't break if not found).
    /// </remarks>
    public static class ExtensionConfigurationReader
    {
        public const string JIRA_FULL_NAME = "Atlassian JIRA";
        public const string ONTIME_FULL_NAME = "Axosoft OnTime";

        const string CONFIG_FILE = "customextensions.conf";

        /// <summary>
        /// The file entries are appended after the built-in ones, and nothing removes duplicates: a
        /// file entry reusing a built-in name gives two loaders with that name.
        /// </summary>
        public static ExtensionConfigurationLoader[] ReadExistingExtensions()
        {
            string fullFilePath = Path.Combine(GetExecutingAssemblyDirectory(), CONFIG_FILE);

            List<ExtensionConfigurationParams> result = GetHardCodedExtensionList();

            List<ExtensionConfigurationParams> entriesFromFile = LoadEntriesFromFile(fullFilePath);
            if (entriesFromFile != null)
                result.AddRange(entriesFromFile);

            ExtensionConfigurationLoader[] loaders = new ExtensionConfigurationLoader[result.Count];
            for (int i = 0; i < loaders.Length; i++)
                loaders[i] = new ExtensionConfigurationLoader(result[i]);

            // The sort uses string.CompareTo, which is culture-sensitive, so the order is
            // alphabetical by display name rather than by list position.
            Array.Sort(loaders, delegate(ExtensionConfigurationLoader x, ExtensionConfigurationLoader y)
            {
                return x.GetName().CompareTo(y.GetName());
            });

            return loaders;
        }

        static List<ExtensionConfigurationParams> GetHardCodedExtensionList()
        {
            List<ExtensionConfigurationParams> result = new List<ExtensionConfigurationParams>();

            result.Add(new ExtensionConfigurationParams(
                JIRA_FULL_NAME, "extensions/jira/jiraextension.dll"));
            result.Add(new ExtensionConfigurationParams(
                "Mantis", "extensions/mantis/mantisextension.dll"));
            result.Add(new ExtensionConfigurationParams(
                ONTIME_FULL_NAME, "extensions/ontime/ontimeextension.dll"));
            result.Add(new ExtensionConfigurationParams(
                "Polarion", "extensions/polarion/polarionextension.dll"));

            return result;
        }

        /// <summary>
        /// Returns null, not an empty list, when the file is absent; the caller checks for null
        /// before appending.
        /// </summary>
        static List<ExtensionConfigurationParams> LoadEntriesFromFile(string fullFileName)
        {
            if (!File.Exists(fullFileName))
                return null;

            List<ExtensionConfigurationParams> result = new List<ExtensionConfigurationParams>();
            using (System.IO.StreamReader reader = new System.IO.StreamReader(fullFileName))
            {
                string line = reader.ReadLine();
                while (line != null)
                {
                    // Comment lines starting with '#', blank lines and lines without '=' are
                    // skipped without error.
                    if (!line.StartsWith("#") &&
                        line != String.Empty &&
                        line.IndexOf("=") != -1)
                    {
                        // Only the first two pieces are used, so a value that itself contains '='
                        // is cut at it; for example "My Tracker = ext/my.dll" gives name "My
                        // Tracker" and path "ext/my.dll".
                        string[] nameValue = line.Split("=".ToCharArray());
                        result.Add(new ExtensionConfigurationParams(
                            nameValue[0].Trim(), nameValue[1].Trim()));
                    }

                    line = reader.ReadLine();
                }
            }

            return result;
        }

        static string GetExecutingAssemblyDirectory()
        {
            return ApplicationLocation.GetAppPath();
        }
    }

    public class ExtensionConfigurationParams
    {
        public string ExtensionName;
        public string DllRelativePath;

        public ExtensionConfigurationParams(
            string extensionName, string dllRelativePath)
        {
            ExtensionName = extensionName;
            DllRelativePath = dllRelativePath;
        }
    }

    /// <summary>
    /// Holds one extension's name and relative DLL path; the constructor asserts that the
    /// parameters and both fields are non-null.
    /// </summary>
    public class ExtensionConfigurationLoader
    {
        public ExtensionConfigurationLoader(
            ExtensionConfigurationParams configurationParams)
        {
            CodiceAssert.IsNotNull(configurationParams,
                "Can't load a Unity VCS extension without configuration parameters");
            CodiceAssert.IsNotNull(configurationParams.ExtensionName,
                "Can't load a Unity VCS extension without a name");
            CodiceAssert.IsNotNull(configurationParams.DllRelativePath,
                "Can't load a Unity VCS extension without its dll relative path");

            mExtensionName = configurationParams.ExtensionName;
            mDllRelativePath = configurationParams.DllRelativePath;
        }

        public string GetName()
        {
            return mExtensionName;
        }

        /// <summary>
        /// For example "/extensions/foo/foo.dll" becomes "extensions\foo\foo.dll" on Windows and is
        /// then combined with the application directory.
        /// </summary>
        public string GetExtensionDllFullPath()
        {
            // The leading separator is dropped because Path.Combine returns the second path alone
            // when that path is rooted, which would discard the application directory.
            string localDllPath = RemoveFirstSeparator(mDllRelativePath);

            localDllPath = AdjustSlashes(localDllPath);
            return Path.Combine(GetExecutingAssemblyDirectory(), localDllPath);
        }

        public override string ToString()
        {
            return mExtensionName;
        }

        string GetExecutingAssemblyDirectory()
        {
            return ApplicationLocation.GetAppPath();
        }

        string RemoveFirstSeparator(string relativePath)
        {
            if (relativePath == null)
                return null;

            if (relativePath.Length == 0)
                return String.Empty;

            if (mDllRelativePath.StartsWith("\\") || mDllRelativePath.StartsWith("/"))
            {
                return relativePath.Substring(1);
            }

            return relativePath;
        }

        string AdjustSlashes(string dllRelativePath)
        {
            if (dllRelativePath == null)
                return null;

            // Both slash kinds are replaced, so paths written with either separator resolve on any
            // platform.
            string separator = Path.DirectorySeparatorChar.ToString();
            string relativePath = dllRelativePath.Replace("\\", separator);
            relativePath = relativePath.Replace("/", separator);
            return relativePath;
        }

        string mExtensionName;
        string mDllRelativePath;
    }
}
