/*
 * Turns user-supplied paths into full paths, resolving relative ones against the workspace path.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.Api
{
    internal static class InputPathsNormalizer
    {
        internal static List<string> BuildSelectedPathsList(string wkPath, string[] paths)
        {
            // With no paths at all, the workspace root is the single selection.
            if (paths == null || paths.Length == 0)
                return new List<string>(new string[] { wkPath });

            List<string> result = new List<string>();

            foreach (string path in paths)
                result.Add(BuildSelectedPath(wkPath, path));

            return result;
        }

        internal static string BuildSelectedPath(string wkPath, string path)
        {
            // Null or empty entries select the workspace root as given. For example, with wkPath
            // /wk, "src/a.cs" becomes /wk/src/a.cs and "../x" becomes /x. Rooted paths are only
            // normalized.
            if (string.IsNullOrEmpty(path))
                return wkPath;

            if (Path.IsPathRooted(path))
                return Path.GetFullPath(path);

            return Path.GetFullPath(Path.Combine(wkPath, path));
        }
    }
}
