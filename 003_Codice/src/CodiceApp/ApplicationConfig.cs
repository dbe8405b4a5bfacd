/*
 * Resolves where configuration files live, preferring a subdirectory under the given event storage
 * path and otherwise using the user configuration folder. One method returns a single file path,
 * the other lists the files that match a search pattern.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Utils;

namespace CodiceApp
{
    public static class ApplicationConfig
    {
        internal static string GetConfigFileName(
            string eventStoragePath, string directoryName, string configfile)
        {
            string directory = Path.Combine(eventStoragePath, directoryName);

            // Only the directory's existence is checked, not the file's, so an existing directory
            // wins even when the file inside it is absent.
            if (Directory.Exists(directory))
                return Path.Combine(directory, configfile);

            return UserConfigFolder.GetSubFolderFile(directoryName, configfile);
        }

        internal static List<string> GetConfigFileNameList(
            string eventStoragePath, string directoryName, string searchPattern)
        {
            List<string> fileList = new List<string>();

            string directory = Path.Combine(eventStoragePath, directoryName);

            if (Directory.Exists(directory))
            {
                fileList.AddRange(Directory.GetFiles(directory, searchPattern));
                return fileList;
            }

            // Reached only when the first directory is missing; if neither directory exists, the
            // list comes back empty rather than null.
            directory = Path.Combine(UserConfigFolder.GetFolder(), directoryName);

            if (Directory.Exists(directory))
            {
                fileList.AddRange(Directory.GetFiles(directory, searchPattern));
            }
            return fileList;
        }
    }
}
