/*
 * Provides path operations on plain strings: equality, ancestry and containment tests, parent and
 * relative paths, common roots, extensions and volume ids. Most methods detect the separator from
 * the string itself and take the case rule from one process-wide flag. That flag is decided lazily
 * from the platform and client config, or forced by SetCaseInsensitive, and it picks the comparer
 * or StringComparison behind every name and prefix check. Only the on-disk root lookup touches the
 * filesystem.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class PathHelper
    {
        public const string CURRENT_DIR = ".";
        public const string PARENT_DIR = "..";
        public const string META_EXTENSION = ".meta";

        /// <summary>
        /// Forces the case rule for the whole process until ResetCaseInsensitive is called; every
        /// comparer and comparison below follows it.
        /// </summary>
        public static void SetCaseInsensitive(bool caseInsensitive)
        {
            mIsCaseInsensitiveFsInitialized = true;
            mIsCaseInsensitiveFs = caseInsensitive;
        }

        /// <summary>
        /// Only clears the initialized flag, so the next IsCaseInsensitiveFs call detects the rule
        /// again.
        /// </summary>
        public static void ResetCaseInsensitive()
        {
            mIsCaseInsensitiveFsInitialized = false;
        }

        public static bool IsCaseInsensitiveFs()
        {
            if (!mIsCaseInsensitiveFsInitialized)
            {
                // Windows is treated as case-insensitive. A Mac is case-insensitive too, unless
                // client config marks its filesystem case-sensitive. Every other platform is
                // case-sensitive. The result is cached.
                mIsCaseInsensitiveFs =
                    PlatformIdentifier.IsWindows() ||
                    (PlatformIdentifier.IsMac() && !IsMacCaseSensitiveFs());

                mIsCaseInsensitiveFsInitialized = true;
            }

            return mIsCaseInsensitiveFs;
        }

        public static bool IsCaseInsensitiveFsSameName(string oldPath, string newPath)
        {
            return IsCaseInsensitiveFs() &&
                string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips one trailing separator but keeps a lone separator and three-character drive
        /// roots: "/a/" gives "/a", while "/" and "C:\" stay as they are.
        /// </summary>
        public static string RemoveLastSlash(string path, char separator)
        {
            if (!EndsWithSeparator(path, separator) ||
                (path.Length <= 1) ||
                (path.Length == 3 && path[1] == ':'))
            {
                return path;
            }

            return path.Substring(0, path.Length - 1);
        }

        public static bool EndsWithSeparator(string path, char separator)
        {
            if (path == null || path.Length == 0)
                return false;

            return path[path.Length - 1] == separator;
        }

        public static bool IsSamePath(string path1, string path2)
        {
            return IsSamePath(
                path1, path2, GetDirectorySeparatorChar(path1));
        }

        public static bool IsSamePath(string path1, string path2, char separator)
        {
            if (string.IsNullOrEmpty(path1))
                return string.IsNullOrEmpty(path2);

            if (string.IsNullOrEmpty(path2))
                return false;

            // Both sides ignore one trailing separator. For "/a/b/" and "/a/b" the clean lengths
            // are both 4 and the raw lengths differ; since path1 carries the slash, the shorter
            // path2 must be its prefix, which holds. The equal-clean-length test is what stops
            // "/a/bc" from matching "/a/b/".
            int path1CleanLength = GetPathCleanLength(path1, separator);
            int path2CleanLength = GetPathCleanLength(path2, separator);

            if (path1CleanLength != path2CleanLength)
                return false;

            if (path1.Length == path2.Length)
                return GetPathComparer().Equals(path1, path2);

            if (path1.Length == path1CleanLength)
                return path2.StartsWith(path1, GetPathComparison());

            return path1.StartsWith(path2, GetPathComparison());
        }

        public static bool IsSameName(string name1, string name2)
        {
            return IsSameCleanPath(name1, name2);
        }

        public static bool IsSameName(ReadOnlySpan<char> name1, ReadOnlySpan<char> name2)
        {
            return IsSameCleanPath(name1, name2);
        }

        public static bool IsSameCleanPath(string path1WithoutSlash, string path2WithoutSlash)
        {
            return GetPathComparer().Equals(path1WithoutSlash, path2WithoutSlash);
        }

        public static bool IsSameCleanPath(ReadOnlySpan<char> path1WithoutSlash, ReadOnlySpan<char> path2WithoutSlash)
        {
            return path1WithoutSlash.Equals(path2WithoutSlash, GetPathComparison());
        }

        /// <summary>
        /// The separator is detected from the path being looked up and is used for every candidate.
        /// </summary>
        public static bool Contains(IList<string> paths, string path)
        {
            char separator = GetDirectorySeparatorChar(path);

            foreach (string candidate in paths)
            {
                if (IsSamePath(path, candidate, separator))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each added path lands in paths at once, so a path repeated within newPaths is still
        /// added only once.
        /// </summary>
        public static void AddNewPaths(IList<string> newPaths, IList<string> paths)
        {
            foreach (string path in newPaths)
            {
                if (Contains(paths, path))
                    continue;

                paths.Add(path);
            }
        }

        public static string GetParentPath(string path)
        {
            return GetParentPath(path, GetDirectorySeparatorChar(path));
        }

        public static string GetParentPath(string path, char separator)
        {
            // A trailing separator is removed first, so "/a/b/" and "/a/b" both give "/a". Further
            // examples: "/a" gives "/"; "/", "C:\" and a name with no separator give an empty
            // string; "C:\x" gives "C:\" with its separator kept.
            path = RemoveLastSlash(path, separator);

            int index = path.LastIndexOf(separator);

            if (index == -1)
                return string.Empty;

            if (index == 0)
            {
                return path.Length == 1 ? string.Empty : separator.ToString();
            }

            if (index == 2 && path[1] == ':' && separator == '\\')
            {
                if (path.Length == 3)
                    return string.Empty;

                return path.Substring(0, index + 1);
            }

            return path.Substring(0, index);
        }

        /// <summary>
        /// Also returns the last segment through item, but does not strip a trailing separator:
        /// "/a/b" gives "/a" with item "b", while "/a/" gives "/a" with an empty item. Where no
        /// parent exists, item receives the whole path.
        /// </summary>
        public static string GetParentPath(string path, char separator, ref string item)
        {
            int index = path.LastIndexOf(separator);

            if (index == -1)
            {
                item = path;
                return string.Empty;
            }

            if (index == 2 && path[1] == ':' && separator == '\\')
            {
                if (path.Length == 3)
                {
                    item = path;
                    return string.Empty;
                }

                item = path.Substring(index + 1);
                return path.Substring(0, index + 1);
            }

            if (index == 0)
            {
                if (path.Length == 1)
                {
                    item = path;
                    return string.Empty;
                }

                item = path.Substring(index + 1);
                return separator.ToString();
            }

            item = path.Substring(index + 1);
            return path.Substring(0, index);
        }

        public static string GetRootFolderFromFileListOnDisk(IList fileNames)
        {
            if (fileNames == null || fileNames.Count == 0)
                return null;

            return GetRootFolderFromFileListOnDisk(
                fileNames, GetDirectorySeparatorChar(fileNames[0] as string));
        }

        /// <summary>
        /// An empty result, or one with no separator, is rejected. If the common prefix names no
        /// existing file or folder, its parent is used instead. On non-Windows platforms a leading
        /// separator is then ensured.
        /// </summary>
        public static string GetRootFolderFromFileListOnDisk(IList fileNames, char separator)
        {
            string rootFolder = GetRootFolderFromFileList(fileNames, separator);

            if (rootFolder == null || rootFolder.Equals(string.Empty) ||
                rootFolder.IndexOf(separator) < 0)
            {
                return null;
            }

            if (!File.Exists(rootFolder) &&
                !Directory.Exists(rootFolder))
            {
                rootFolder = GetParentPath(rootFolder);
            }

            if (!PlatformIdentifier.IsWindows() &&
                !rootFolder.StartsWith(separator.ToString()))
            {
                rootFolder = string.Concat(separator.ToString(), rootFolder);
            }

            return rootFolder;
        }

        public static string GetRootFolderFromFileList(IList fileNames)
        {
            if (fileNames == null || fileNames.Count == 0)
                return null;

            return GetRootFolderFromFileList(
                fileNames, GetDirectorySeparatorChar(fileNames[0] as string));
        }

        public static string GetRootFolderFromFileList(IList fileNames, char separator)
        {
            if (fileNames == null || fileNames.Count == 0)
                return null;

            if (fileNames.Count == 1)
            {
                // A single entry is returned as it stands, without going through
                // FixWindowsRootVolumePath.
                return fileNames[0] as string;
            }

            int maxLevel = 0;
            int level = 0;

            List<string[]> pathsList = GetListFromPaths(
                fileNames, separator, out maxLevel);

            string result = string.Empty;
            // Each level compares every adjacent pair of split paths, which is enough for all of
            // them to agree. The loop stops at the first mismatch or the first path that runs out
            // of segments. For "/a/b/c" and "/a/b/d", levels 0 to 2 build "/", "/a" and "/a/b",
            // and level 3 differs, so the result is "/a/b", spelled as in the first path.
            while (level < maxLevel)
            {
                for (int i = 0; i < pathsList.Count - 1; i++)
                {
                    string[] first = pathsList[i];
                    string[] second = pathsList[i + 1];

                    if ((level >= first.Length) || (level >= second.Length))
                        return FixWindowsRootVolumePath.Fix(result);

                    if (!IsSameCleanPath(first[level], second[level]))
                        return FixWindowsRootVolumePath.Fix(result);
                }

                if (result != string.Empty && result[result.Length - 1] != separator)
                {
                    result += separator.ToString();
                }

                result += pathsList[0][level];

                level++;
            }

            return FixWindowsRootVolumePath.Fix(result);
        }

        static List<string[]> GetListFromPaths(
            IList paths,
            char dirSepChar,
            out int maxLevel)
        {
            maxLevel = 0;

            List<string[]> result = new List<string[]>();

            foreach (string path in paths)
            {
                // With '/', element zero is always replaced by "/", so a rooted path's empty
                // leading element becomes a root segment of its own. maxLevel ends as the largest
                // segment count of any path.
                string pathWithSep = path;
                if (dirSepChar == '/')
                    pathWithSep = "INITIAL" + path;

                string[] splittedPath = pathWithSep.Split(dirSepChar);
                if (dirSepChar == '/')
                    splittedPath[0] = "/";

                if (splittedPath.Length > maxLevel)
                    maxLevel = splittedPath.Length;

                result.Add(splittedPath);
            }

            return result;
        }

        public static bool IsParentOf(string parent, string path)
        {
            // Tests strict ancestry: an empty parent is an ancestor of any non-empty path, and a
            // path is never its own parent. "/a" is a parent of "/a/b" but not of "/ab" or "/a/".
            // A parent that ends in the separator only needs to be a prefix.
            if (string.IsNullOrEmpty(parent))
                return !string.IsNullOrEmpty(path);

            if (string.IsNullOrEmpty(path) || path.Length <= parent.Length)
                return false;

            char dirSeparator = PathHelper.GetDirectorySeparatorChar(path);

            if (parent[parent.Length - 1] == dirSeparator)
                return path.StartsWith(parent, GetPathComparison());

            if (parent.Length + 1 >= path.Length)
                return false;

            if (path[parent.Length] != dirSeparator)
                return false;

            return path.StartsWith(parent, GetPathComparison());
        }

        public static bool IsContainedOn(string path, string basePath)
        {
            // Unlike IsParentOf, the path itself counts: the result is true when path equals
            // basePath or lies below it. An empty basePath contains every path. The separator is
            // detected from path.
            if (string.IsNullOrEmpty(path))
                return string.IsNullOrEmpty(basePath);

            if (string.IsNullOrEmpty(basePath))
                return true;

            char dirSeparator = PathHelper.GetDirectorySeparatorChar(path);

            return IsContainedOnInternal(path, basePath, dirSeparator);
        }

        public static bool IsContainedOnWithDirSeparator(
            string path, string basePath, char dirSeparator)
        {
            if (string.IsNullOrEmpty(path))
                return string.IsNullOrEmpty(basePath);

            if (string.IsNullOrEmpty(basePath))
                return true;

            return IsContainedOnInternal(path, basePath, dirSeparator);
        }

        public static string GetPathWithSlash(string path)
        {
            char separator = GetDirectorySeparatorChar(path);

            return GetPathWithSlash(path, separator);
        }

        /// <summary>
        /// A null path gives the separator alone, because EndsWithSeparator rejects null and
        /// concatenating null with a char yields a one-character string.
        /// </summary>
        public static string GetPathWithSlash(string path, char separator)
        {
            string result = path;
            if (!EndsWithSeparator(path, separator))
            {
                result += separator;
            }

            return result;
        }

        public static char GetDirectorySeparatorChar(string path)
        {
            // A backslash anywhere wins over a forward slash, so "a\b/c" gives '\'. Null, or a
            // bare name, gives the platform separator.
            if (path == null)
                return Path.DirectorySeparatorChar;

            if (path.IndexOf('\\') >= 0)
                return '\\';

            if (path.IndexOf('/') >= 0)
                return '/';

            return Path.DirectorySeparatorChar;
        }

        public static Dictionary<WorkspaceInfo, List<string>> GroupByWorkspaceInfo(
            IList paths,
            WorkspaceInfo[] wkInfos)
        {
            Dictionary<WorkspaceInfo, List<string>> result =
                    new Dictionary<WorkspaceInfo, List<string>>();

            // Each path is added under every workspace whose client path contains it, so nested
            // workspaces can share a path. Null workspaces and null or empty paths are skipped.
            // Workspaces that match no path get no entry.
            if (paths == null || wkInfos == null)
                return result;

            foreach (WorkspaceInfo wkInfo in wkInfos)
            {
                if (wkInfo == null)
                    continue;
                foreach (string path in paths)
                {
                    if (path == null || path == string.Empty)
                        continue;
                    if (!IsContainedOn(path, wkInfo.ClientPath))
                        continue;

                    List<string> wkPaths;
                    if (!result.TryGetValue(wkInfo, out wkPaths))
                    {
                        wkPaths = new List<string>();
                        result.Add(wkInfo, wkPaths);
                    }

                    wkPaths.Add(path);
                }
            }

            return result;
        }

        public static IEqualityComparer<string> GetPathComparer()
        {
            // Windows uses ordinal ignore-case; other case-insensitive platforms use
            // FastPathComparer.FastIgnoreCase; case-sensitive platforms use FastPathComparer.Fast.
            if (IsCaseInsensitiveFs())
            {
                if (PlatformIdentifier.IsWindows())
                    return StringComparer.OrdinalIgnoreCase;
                return FastPathComparer.FastIgnoreCase;
            }

            return FastPathComparer.Fast;
        }

        public static IComparer<string> GetPathMatchSorter()
        {
            // Outside Windows this sorter orders by culture-aware comparison, unlike the equality
            // comparer above.
            if (IsCaseInsensitiveFs())
            {
                if (PlatformIdentifier.IsWindows())
                    return StringComparer.OrdinalIgnoreCase;
                return StringComparer.InvariantCultureIgnoreCase;
            }

            return StringComparer.InvariantCulture;
        }

        public static StringComparer GetPathSorter()
        {
            // Always culture-aware, even on Windows, so its order can differ from
            // GetPathMatchSorter.
            if (IsCaseInsensitiveFs())
                return StringComparer.InvariantCultureIgnoreCase;
            return StringComparer.InvariantCulture;
        }

        public static StringComparison GetPathComparison()
        {
            // Drives the prefix checks in this class. For case-sensitive platforms it is the
            // culture-aware InvariantCulture, not ordinal.
            if (IsCaseInsensitiveFs())
            {
                if (PlatformIdentifier.IsWindows())
                    return StringComparison.OrdinalIgnoreCase;
                return StringComparison.InvariantCultureIgnoreCase;
            }

            return StringComparison.InvariantCulture;
        }

        public static bool IsWindowsRootVolume(string path)
        {
            // Accepts two or three characters that start with a letter and a colon, such as "C:"
            // or "C:\".
            return (path.Length < 4 &&
                path.Length > 1 &&
                path[1] == ':' &&
                char.IsLetter(path, 0));
        }

        public static string GetVolumeId(string path)
        {
            // "C" gives "C:", and "C:\x" gives "C:". A path that does not start with a letter, or
            // has no colon after it, gives an empty string.
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            if (!char.IsLetter(path[0]))
                return string.Empty;

            if (path.Length == 1)
                return path + ":";

            if (path.Length >= 2 && path[1] == ':')
                return path.Substring(0, 2);

            return string.Empty;
        }

        public static string GetExtensionCmPath(string path)
        {
            // Only the last '/' segment is searched, so "/a.b/c" has no extension instead of
            // ".b/c".
            int startIndex = path.LastIndexOf("/") + 1;
            string itemName = path.Substring(startIndex);
            return GetExtension(itemName);
        }

        public static string GetExtension(string path)
        {
            // The result starts at the last dot and keeps it: "x.tar.gz" gives ".gz", and "name."
            // gives ".".
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            int startIndex = path.LastIndexOf(".");
            if (startIndex == -1)
                return string.Empty;

            return path.Substring(startIndex);
        }

        public static string[] FilterPathsForRecursiveOperation(string[] paths)
        {
            // Keeps only the paths with no ancestor in the list, checking every pair: ["/a",
            // "/a/b", "/c"] gives "/a" and "/c". Duplicates survive because ancestry is strict. An
            // empty entry is a parent of every non-empty path, so it leaves only empty entries.
            List<string> result = new List<string>();

            foreach (string path in paths)
            {
                bool bParentFound = false;
                foreach (string candidate in paths)
                {
                    if (!IsParentOf(candidate, path))
                        continue;

                    bParentFound = true;
                    break;
                }

                if (!bParentFound)
                    result.Add(path);
            }

            return result.ToArray();
        }

        public static string GetRelativePath(string root, string fullPath)
        {
            return GetRelativePath(root, fullPath, "/");
        }

        public static string GetRelativePath(string root, string fullPath, string dirSeparator)
        {
            // Equal paths give the separator itself, and a path outside root gives an empty
            // string. Otherwise the part after root is returned, and it starts with a separator
            // when root does not end with one: root "/a" and "/a/b/c" give "/b/c". dirSeparator is
            // used only in the equal-path case.
            if (PathHelper.IsSamePath(root, fullPath)) return dirSeparator;

            if (!PathHelper.IsParentOf(root, fullPath)) return string.Empty;

            return fullPath.Substring(root.Length);
        }

        public static bool DoPathTailsMatch(
            string candidate,
            string path)
        {
            // Each side is split on its own detected separator with empty segments dropped, so
            // repeated or trailing separators are ignored. The path's segments must match the
            // candidate's last segments: "/x/a/b" ends with "a/b". A path with no segments never
            // matches.
            string[] candidateParts = candidate.Split(
                new char[] { GetDirectorySeparatorChar(candidate) },
                StringSplitOptions.RemoveEmptyEntries);

            string[] pathParts = path.Split(
                new char[] { GetDirectorySeparatorChar(path) },
                StringSplitOptions.RemoveEmptyEntries);

            if (pathParts.Length < 1)
                return false;

            if (candidateParts.Length < pathParts.Length)
                return false;

            IEqualityComparer<string> pathComparer = PathHelper.GetPathComparer();

            for (int i = 0; i < pathParts.Length; ++i)
            {
                if (!pathComparer.Equals(
                        candidateParts[candidateParts.Length - i - 1],
                        pathParts[pathParts.Length - i - 1]))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool DoPathsMatch(
            string pathA,
            string pathB)
        {
            // Splits like DoPathTailsMatch but requires equal segment counts, so "/a//b/" matches
            // "\a\b".
            string[] candidateParts = pathA.Split(
                new char[] { GetDirectorySeparatorChar(pathA) },
                StringSplitOptions.RemoveEmptyEntries);

            string[] pathParts = pathB.Split(
                new char[] { GetDirectorySeparatorChar(pathB) },
                StringSplitOptions.RemoveEmptyEntries);

            if (candidateParts.Length != pathParts.Length)
                return false;

            IEqualityComparer<string> pathComparer = PathHelper.GetPathComparer();

            for (int i = 0; i < pathParts.Length; ++i)
            {
                if (!pathComparer.Equals(candidateParts[i], pathParts[i]))
                {
                    return false;
                }
            }

            return true;
        }

        static bool IsContainedOnInternal(
            string path, string basePath, char dirSeparator)
        {
            StringComparison comparison = PathHelper.GetPathComparison();

            // A basePath ending in the separator contains its own form without the slash, so "/a"
            // is in "/a/"; otherwise it needs a plain prefix. Without a trailing separator, the
            // prefix must end at a separator or at the end of the path, so "/ab" is not in "/a".
            // basePath must be non-empty, and both callers check that.
            if (basePath[basePath.Length - 1] == dirSeparator)
            {
                if (path.Length + 1 == basePath.Length)
                    return basePath.StartsWith(path, comparison);

                if (path.Length < basePath.Length)
                    return false;

                return path.StartsWith(basePath, comparison);
            }

            if (path.Length < basePath.Length)
                return false;

            if (!path.StartsWith(basePath, comparison))
                return false;

            if (path.Length == basePath.Length)
                return true;

            return path[basePath.Length] == dirSeparator;
        }

        static bool IsMacCaseSensitiveFs()
        {
            // Before client config is loaded, the Mac is treated as case-insensitive.
            if (!ClientConfig.IsConfigured())
                return false;

            return ClientConfig.Get().GetCaseSensitiveFsOnMac();
        }

        static int GetPathCleanLength(string path, char separator)
        {
            return path[path.Length - 1] == separator ? path.Length - 1 : path.Length;
        }

        static bool mIsCaseInsensitiveFs = true;
        static bool mIsCaseInsensitiveFsInitialized = false;
    }
}
