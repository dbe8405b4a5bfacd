/*
 * Converts between local workspace paths and repository-style paths, which always use '/' and
 * start at "/". Repository paths are derived from the workspace root by cutting off the root's
 * length and normalizing separators. Mount paths are composed and split around the prefix of a
 * mounted repository. For local paths, the directory separator is guessed from the text: any '/'
 * means '/', otherwise '\'. That guess decides which roots are kept and where trailing separators
 * are trimmed. Containment and same-path checks are delegated to PathHelper.
 */
using System;
using System.Buffers;
using System.IO;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class WorkspacePath
    {
        internal const string PATH_SEPARATOR = "/";

        /// <summary>
        /// Turns every backslash into '/' and makes sure the result starts with '/'. Example: "a\b"
        /// becomes "/a/b", and an empty string becomes "/".
        /// </summary>
        public static string ToCMFormat(string path)
        {
            string result = path.Replace('\\', '/');

            if (result.Length > 0)
            {
                if (result[0] != '/')
                {
                    result = PATH_SEPARATOR + result;
                }
            }
            else
            {
                result = PATH_SEPARATOR;
            }

            return result;
        }

        /// <summary>
        /// Example: workspace "c:\wk" and path "c:\wk\src\a.txt" give index 5, where path holds
        /// '\', so the ten characters "/src/a.txt" are written. With workspace "c:\wk\" the
        /// character at index 6 is 's', so one extra slot is used for a leading '/'. A path equal
        /// in length to the workspace becomes "/". A path outside the workspace throws
        /// ITEMPATH_NOT_IN_WK.
        /// </summary>
        public static string ClientToCM(string path, string wksPath)
        {
            if (!PathHelper.IsContainedOn(path, wksPath))
                throw new CmException("ITEMPATH_NOT_IN_WK", new object[] { path });

            int index = wksPath.Length;

            if (index == path.Length)
                return PATH_SEPARATOR;

            bool missingFirstSlash = path[index] != '\\' && path[index] != '/';

            int newlenght = path.Length - index + (missingFirstSlash ? 1 : 0);

            // string.Create writes into a buffer of exactly the computed length; the first-slash
            // check inside must match missingFirstSlash, or the buffer would be one character
            // short or long.
            return string.Create(newlenght, (path, index), (chars, state) =>
            {
                int widx = 0;
                if (state.path[state.index] != '\\' && state.path[state.index] != '/')
                {
                    chars[widx++] = '/';
                }

                for (int i = state.index; i < state.path.Length; i++)
                    chars[widx++] = state.path[i] == '\\' ? '/' : state.path[i];
            });
        }

        /// <summary>
        /// A null, empty or "/" mount returns cmPath unchanged. Otherwise, for mount "/sub" and
        /// path "/sub/x", the mount prefix is cut to give "/x", and the path "/sub" itself becomes
        /// "/" through ToCMFormat. Paths that InCmPath reports as outside the mount are returned
        /// unchanged.
        /// </summary>
        public static string ExtractRepositoryMountPath(string cmMountPath, string cmPath)
        {
            if (string.IsNullOrEmpty(cmMountPath) || cmMountPath == PATH_SEPARATOR)
            {
                return cmPath;
            }

            return InCmPath(cmPath, cmMountPath) ?
                    ToCMFormat(cmPath.Substring(cmMountPath.Length)) : cmPath;
        }

        /// <summary>
        /// Example: "/sub" plus "/x" gives "/sub/x". Collapsing "//" covers a mount that ends in
        /// '/', so "/sub/" plus "/x" also gives "/sub/x". A sub path of "/" returns the mount
        /// itself.
        /// </summary>
        public static string ComposeMountPath(string cmMountPath, string cmSubPath)
        {
            if (string.IsNullOrEmpty(cmMountPath) || cmMountPath == PATH_SEPARATOR)
            {
                return cmSubPath;
            }

            if (cmSubPath == PATH_SEPARATOR)
                return cmMountPath;

            return (cmMountPath + cmSubPath).Replace("//", PATH_SEPARATOR);
        }

        /// <summary>
        /// A base of "/" contains every path; other bases are tested with PathHelper.IsContainedOn.
        /// </summary>
        public static bool InCmPath(string cmpath, string cmbasePath)
        {
            if (cmbasePath == PATH_SEPARATOR.ToString())
                return true;

            return PathHelper.IsContainedOn(cmpath, cmbasePath);
        }

        /// <summary>
        /// Returns the last segment and ignores one trailing '/': "/a/b/" and "/a/b" both give "b".
        /// A string with no '/' is returned whole.
        /// </summary>
        public static string GetDirectoryName(string cmPath)
        {
            if (cmPath == string.Empty)
                return cmPath;

            if (cmPath == PATH_SEPARATOR)
                return cmPath;

            string temp = cmPath;

            char lastChar = cmPath[cmPath.Length - 1];
            if (lastChar == '/')
            {
                temp = cmPath.Substring(0, cmPath.Length - 1);
            }

            int index = temp.LastIndexOf('/');

            return temp.Substring(index + 1, temp.Length - index -1);
        }

        public static string GetParentDirectory(string cmPath)
        {
            return GetParentDirectory(cmPath, '/');
        }

        public static string GetParentDirectory(string path, char directorySeparator)
        {
            return WorkspaceRevisionPath.GetParentDirectory(path, directorySeparator);
        }

        public static string GetName(string cmBasePath, string cmPath)
        {
            return GetName(cmBasePath, cmPath, '/');
        }

        /// <summary>
        /// Unlike GetDirectoryName, this does not trim a trailing '/': "/a/" gives an empty string,
        /// and so does a path with no '/' at all.
        /// </summary>
        public static string GetItemName(string cmPath)
        {
            int index = cmPath.LastIndexOf('/');

            if (index == -1 || index + 1 == cmPath.Length)
                return string.Empty;

            return cmPath.Substring(index + 1);
        }

        public static string GetName(string parentPath, string fullPath, char directorySeparator)
        {
            return WorkspaceRevisionPath.GetName(parentPath, fullPath, directorySeparator);
        }

        public static string GetCleanWorkspacePath(string path)
        {
            string separator = GetDirectorySeparator(path).ToString();

            return GetCleanWorkspacePath(path, separator);
        }

        /// <summary>
        /// One trailing separator is removed except from a root. On Windows, only paths longer than
        /// three characters are trimmed, so "c:\" stays but "c:\wk\" becomes "c:\wk". With '/',
        /// only the path "/" itself is kept.
        /// </summary>
        public static string GetCleanWorkspacePath(string path, string separator)
        {
            bool bIsWindows = (separator == "\\");
            bool bIsWindowsRootPath = bIsWindows && path.Length > 3;
            bool bIsNotW9xRoot = !bIsWindows && path != separator;

            if ((bIsNotW9xRoot || bIsWindowsRootPath) && PathHelper.EndsWithSeparator(path, separator[0]))
            {
                return path.Substring(0, path.Length - 1);
            }

            return path;
        }

        public static string GetWorkspaceItemDirectory(string itemPath, string workspaceClientPath)
        {
            string itemName;
            return GetWorkspaceItemDirectory(itemPath, workspaceClientPath, out itemName);
        }

        /// <summary>
        /// The item path is cleaned first, so a trailing separator does not produce an empty item
        /// name. A path equal to the workspace gives an empty name and the path itself. An empty
        /// path, or a path with no separator, gives null for both outputs.
        /// </summary>
        public static string GetWorkspaceItemDirectory(
            string itemPath, string workspaceClientPath, out string itemName)
        {
            itemPath = GetCleanWorkspacePath(itemPath);

            if (PathHelper.IsSamePath(itemPath, workspaceClientPath))
            {
                itemName = string.Empty;
                return itemPath;
            }

            if (itemPath.Length == 0)
            {
                itemName = null;
                return null;
            }

            char separator = GetDirectorySeparator(itemPath);
            int index = itemPath.LastIndexOf(separator);

            if (index < 0)
            {
                itemName = null;
                return null;
            }

            bool bIsWindows = (separator == '\\');
            // A separator at index 2 or lower on Windows is the drive root, so it is kept:
            // "c:\a.txt" gives "c:\" while "c:\wk\a.txt" gives "c:\wk". With '/', index 0 keeps
            // "/" ("/a.txt" gives "/"), and "/wk/a" gives "/wk".
            bool bIsW9xRoot = bIsWindows && index > 2;
            bool bIsServerRoot = !bIsWindows && index != 0;
            int lenght = bIsServerRoot || bIsW9xRoot ? index : index + 1;

            string result = itemPath.Substring(0, lenght);
            itemName = itemPath.Substring(index + 1);

            return result;
        }

        public static string CmPathFromWorkspacePath(string localWkPath, string workspacePath)
        {
            return ClientToCM(localWkPath, workspacePath);
        }

        /// <summary>
        /// Prevents a double slash at the root: "/" with "a" gives "/a", and "/x" with "a" gives
        /// "/x/a".
        /// </summary>
        public static string CombineCmPath(string path1, string path2)
        {
            if (path1 != PATH_SEPARATOR)
                return path1 + PATH_SEPARATOR + path2;

            return path1 + path2;
        }

        /// <summary>
        /// Any '/' anywhere in the path selects '/', so a mixed path counts as a server path.
        /// </summary>
        public static char GetDirectorySeparator(string path)
        {
            if (path.IndexOf('/') > -1)
                return '/';

            return '\\';
        }

        public static bool IsServerPath(string path)
        {
            return GetDirectorySeparator(path) == '/';
        }

        public static string ConcatWorkspacePath(string dir, string name)
        {
            char dirSep = GetDirectorySeparator(dir);
            return ConcatWorkspacePath(dir, name, dirSep);
        }

        /// <summary>
        /// dir must not be empty, because its last character is read. A separator is added only
        /// when dir does not already end with one.
        /// </summary>
        public static string ConcatWorkspacePath(string dir, string name, char dirSep)
        {
            if (dir[dir.Length - 1] == dirSep)
                return dir + name;

            return dir + dirSep + name;
        }

        /// <summary>
        /// Example: "/a/b" with '\' gives "a\b". The root "/" gives ".", and null or empty gives
        /// null.
        /// </summary>
        public static string GetWorkspaceRelativePathFromCmPath(
            string cmpath, char dirSep)
        {
            if (string.IsNullOrEmpty(cmpath))
                return null;

            if (cmpath == PATH_SEPARATOR)
                return ".";

            string processedPath;

            if (dirSep == '/')
                processedPath = cmpath;
            else
                processedPath = cmpath.Replace('/', dirSep);

            if (processedPath[0] == dirSep)
                processedPath = processedPath.Substring(1);

            return processedPath;
        }

        public static string GetWorkspacePathFromCmPath(
            string wkpath, string cmpath, char dirSep)
        {
            if (string.IsNullOrEmpty(wkpath))
                return null;

            string localPath = GetWorkspaceRelativePathFromCmPath(cmpath, dirSep);

            if (localPath == null)
                return null;

            // "." is what the helper returns for the repository root, which maps to the workspace
            // path itself.
            if (localPath == ".")
                return wkpath;

            return ConcatWorkspacePath(wkpath, localPath, dirSep);
        }

        public static string GetWorkspaceRelativePathFromCurrentLocation(string path)
        {
            string curDir = CurrentDirectory.Get();
            return RelativePathMaker.MakeRelative(curDir, path, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Moves an item path from one workspace root to another. Example: roots "/old" and "/new"
        /// with "/old/a/f.txt" give directory "/old/a"; cutting four characters leaves "/a", then
        /// "a", then "/new/a", then "/new/a/f.txt". The directory must begin with srcWkPath,
        /// because its length is cut off with no check.
        /// </summary>
        public static string MoveWorkspacePath(string srcWkPath,
                                               string dstWkPath,
                                               string wkRevPath)
        {
            if (string.IsNullOrEmpty(dstWkPath))
                return wkRevPath;

            char srcDirSep = GetDirectorySeparator(srcWkPath);
            char dstDirSep = GetDirectorySeparator(dstWkPath);

            // Path.GetDirectoryName and Path.GetFileName split by the running platform's rules,
            // not by the separator guessed from the path.
            string wkDir = Path.GetDirectoryName(wkRevPath);
            string wkName = Path.GetFileName(wkRevPath);

            if (srcDirSep != dstDirSep)
            {
                // Separators are swapped before the source root is cut off, and the cut only
                // counts characters, so both roots must use separators the same way.
                wkDir = wkDir.Replace(srcDirSep, dstDirSep);
            }

            wkDir = wkDir.Substring(srcWkPath.Length);

            if (wkDir.Length > 0 && wkDir[0] == dstDirSep)
                wkDir = wkDir.Substring(1);

            wkDir = ConcatWorkspacePath(dstWkPath, wkDir, dstDirSep);

            return ConcatWorkspacePath(wkDir, wkName);
        }

        /// <summary>
        /// The separator is taken from path, not from wkPath, and is added to wkPath so that a
        /// sibling folder that only shares the root's prefix is not treated as inside it. Example:
        /// "c:\wk" and "c:\wk\a\b" give "a\b".
        /// </summary>
        public static string GetWorkspaceRelativePath(string wkPath, string path)
        {
            if (PathHelper.IsSamePath(wkPath, path))
                return ".";

            char separator = GetDirectorySeparator(path);

            if (wkPath[wkPath.Length - 1] != separator)
            {
                wkPath += separator;
            }

            if (!PathHelper.IsContainedOn(path, wkPath))
            {
                throw new CmException("ITEMPATH_NOT_IN_WK", new object[] { path });
            }

            return path.Substring(wkPath.Length);
        }
    }
}
