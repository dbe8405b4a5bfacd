/*
 * Static helpers that split a path into its parent directory and entry name for a given separator.
 * A lone separator and a drive root such as "C:" followed by the separator both count as roots.
 */
using System;

namespace Codice.CM.Common
{
    public class WorkspaceRevisionPath
    {
        public static string GetParentDirectory(string path, char directorySeparator)
        {
            if (path == string.Empty)
                return path;

            if (path == directorySeparator.ToString())
                return path;

            // Traced: "/a/b" gives "/a", "/a" finds the separator at 0 and gives "/", and "a" with
            // no separator gives an empty string.
            int sep = path.LastIndexOf(directorySeparator);
            if (sep == -1)
            {
                return string.Empty;
            }

            if (sep == 0)
            {
                return directorySeparator.ToString();
            }

            string parentPath = path.Substring(0, sep);

            // Keeps drive roots whole: "C:\a" with '\' cuts to "C:" and gets the separator back,
            // giving "C:\".
            if (parentPath.Length == 2 && parentPath[1] == ':')
                parentPath += directorySeparator;

            return parentPath;
        }

        public static string GetName(string parentPath, string fullPath, char directorySeparator)
        {
            // Expects fullPath to start with parentPath plus one separator. A root such as "C:\"
            // is trimmed to "C:" first, so parent "C:\" with "C:\a" yields "a".
            if (parentPath.Length == 3 && parentPath[2] == directorySeparator)
                parentPath = parentPath.Substring(0, parentPath.Length - 1);

            if (parentPath == directorySeparator.ToString())
                return fullPath.Substring(1, fullPath.Length - 1);

            return fullPath.Substring(parentPath.Length + 1,
                fullPath.Length - parentPath.Length - 1);
        }
    }  // WorkspaceRevisionPath

}  // Codice.CM.Common
