/*
 * Recursively deletes a temporary folder, clearing file attributes first so that read-only files
 * can be removed.
 */
using System.IO;

namespace Codice.Foreign
{
    public class TmpFolder
    {
        public static void DeleteFolder(string tmpFolderPath)
        {
            // Any exception stops the deletion where it happened and is swallowed, leaving the
            // remaining items in place.
            try
            {
                if (!Directory.Exists(tmpFolderPath)) return;

                string[] files = Directory.GetFiles(tmpFolderPath);

                // Remove files
                foreach (string file in files)
                {
                    // GetFiles returns paths that already include the folder, so Path.Combine
                    // returns them unchanged when the folder path is rooted.
                    string path = Path.Combine(tmpFolderPath, file);
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }

                // Remove folders
                files = Directory.GetDirectories(tmpFolderPath);

                foreach (string folder in files)
                {
                    string path = Path.Combine(tmpFolderPath, folder);
                    DeleteFolder(path);
                }

                // Remove folder
                Directory.Delete(tmpFolderPath);
            }
            catch
            {
                // Workaround to avoid locked files.
            }
        }
    }
}
