/*
 * Locates the localization folder under the application path. It tries the exact lowercase name
 * first, then any subfolder whose name matches ignoring case. Otherwise it returns the lowercase
 * path even though that folder does not exist.
 */
using System.IO;

namespace Codice.Utils
{
    public static class LocalizationDirectory
    {
        public static string Get()
        {
            string appPath = ApplicationLocation.GetAppPath();
            string localizationPath = Path.Combine(appPath, LOCALIZATION_DIR_NAME);

            if (Directory.Exists(localizationPath))
                return localizationPath;

            // Localization dir contains capital letters in some days
            string localizationPathCapital = FindDirectoryIgnoreCase(
                appPath, LOCALIZATION_DIR_NAME);

            if (localizationPathCapital != null)
                return localizationPathCapital;

            // Callers still get a path when no folder exists, so a missing directory surfaces only
            // when they open files in it.
            return localizationPath;
        }

        static string FindDirectoryIgnoreCase(string parentDir, string dirName)
        {
            if (!Directory.Exists(parentDir))
                return null;

            // Returns the first case-insensitive match in GetDirectories order, and null when the
            // parent folder does not exist.
            foreach (string testDir in Directory.GetDirectories(parentDir))
            {
                if (string.Equals(Path.GetFileName(testDir), dirName, System.StringComparison.OrdinalIgnoreCase))
                    return testDir;
            }

            return null;
        }

        const string LOCALIZATION_DIR_NAME = "localization";
    }
}
