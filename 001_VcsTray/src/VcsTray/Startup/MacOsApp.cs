/*
 * Finds the macOS .app bundle that contains the running program by walking up its parent
 * directories. It can also strip the ".app" suffix from a bundle path to get the bundle's name.
 */
using System.IO;

using Codice.Utils;

namespace VcsTray.Startup
{
    internal static class MacOsApp
    {
        internal static string GetFolderPath()
        {
            string appPath = ApplicationLocation.GetAppPath();

            do
            {
                appPath = Path.GetDirectoryName(appPath);

                if (appPath == null)
                    continue;

                if (appPath.EndsWith(APP_DIRECTORY_SUFFIX))
                    return appPath;
            }
            while (appPath != null);

            return null;
        }

        internal static string GetName(string appPath)
        {
            string result = Path.GetFileName(appPath);

            // Assumes the suffix is present: "/Applications/Tray.app" yields "Tray".
            return result.Substring(
                0, result.Length - APP_DIRECTORY_SUFFIX.Length);
        }

        const string APP_DIRECTORY_SUFFIX = ".app";
    }
}
