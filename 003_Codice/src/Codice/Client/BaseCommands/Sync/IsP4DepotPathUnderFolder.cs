using System;

namespace Codice.Client.BaseCommands.Sync
{
    // Determines if a path is under a parent folder.
    // e.g. //depot/folder/file under //depot/folder = true
    // e.g. //depot/folder_b/file under //depot/folder = false (false friend, ends with folder name)
    // e.g. //depot/folder/folder2 under //depot/folder = true (nested subdir is a child)
    // - since we know input are depot paths, directory separator is always '/'
    internal static class IsP4DepotPathUnderFolder
    {
        /// <summary>
        /// Requires a strictly longer path. For example, //depot/a/b under //depot/a: length 11
        /// &gt; 9, the prefix matches and index 9 is '/'. An equal path is not under itself. A
        /// folder given with a trailing '/' never matches, because the next character would have to
        /// be a second '/'.
        /// </summary>
        internal static bool IsUnder(
            string depotPath,
            string depotFolderPath,
            StringComparison pathComparison)
        {
            if (depotPath.Length <= depotFolderPath.Length) {
                return false;
            }
            return (depotPath.StartsWith (depotFolderPath, pathComparison) && depotPath[depotFolderPath.Length] == '/');
        }
    }
}
