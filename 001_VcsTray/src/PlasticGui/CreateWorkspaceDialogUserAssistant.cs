using System;
using System.IO;

namespace PlasticGui
{
    /// <summary>
    /// Helps the user pick a workspace folder.
    /// </summary>
    public static class CreateWorkspaceDialogUserAssistant
    {
        /// <summary>
        /// The folder a browse dialog opens on: the nearest existing folder of the typed path,
        /// or the user's home folder when the path is empty or none of it exists.
        /// </summary>
        public static string GetDefaultPath(string typedPath)
        {
            string path = string.IsNullOrWhiteSpace(typedPath) ? null : typedPath.Trim();

            while (!string.IsNullOrEmpty(path))
            {
                if (Directory.Exists(path))
                    return path;

                path = Path.GetDirectoryName(path);
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
    }
}
