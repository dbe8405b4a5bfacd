/*
 * Resolves user paths to absolute, symlink-resolved paths and wraps platform-specific symlink,
 * home-directory and edition checks. The three public GetPath variants share one routine whose
 * flags choose whether the final element is itself resolved as a link and whether preserveName
 * reaches WindowsPlatform. Relative paths are anchored at the cached CurrentDirectory value. A
 * test hook overrides the home path until it is cleaned.
 */
using System;
using System.IO;
using Codice.CM.Common;
using Codice.CM.ConfigureHelper;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Common
{
    public class Platform
    {
        public static string GetPath(string path)
        {
            return GetPath(path, false, true);
        }

        public static string GetSymLinkPath(string path)
        {
            return GetPath(path, false, false);
        }

        public static string GetSymlinkPathAndPreserveName(string path)
        {
            return GetPath(path, true, false);
        }

        /// <summary>
        /// GetPath resolves every element including the last. GetSymLinkPath and
        /// GetSymlinkPathAndPreserveName leave a final link unresolved, and only the latter passes
        /// preserveName as true.
        /// </summary>
        static string GetPath(string path, bool preserveName, bool solveLastElement)
        {
            if (path == null)
                return null;

            // Path.GetFullPath issue that does not work well with root volume path
            // The former calls the Win api function GetFullPathName that ignores F: concept (no current path associated )
            // so it returns C:\Windows and this could lead to a wrong behaviour when working with paths out
            // of the Workspace dir (in the same virtual drive F:)
            if (IsWindowsVolumeSpecifier(path))
            {
                path = path + Path.DirectorySeparatorChar;
            }
            else
            {
                path = GetAbsolutePath(path);
                path = PathHelper.RemoveLastSlash(path, Path.DirectorySeparatorChar);
            }

            ISolveSymlinks platformSolveSymlinks = SolveSymlinks.BuildPlatformSolveSymlinks();

            // On non-Windows platforms, symlinks are always resolved and the resolved path is
            // returned. On Windows, resolution happens only when client config enables symlink
            // support, and the result always goes through GetRealPathOnDisk.
            if (!PlatformIdentifier.IsWindows())
                return SolveSymlinks.FullPath(platformSolveSymlinks, path, solveLastElement);

            if (ClientConfig.Get().IsSymlinkSupportEnabledOnWindows())
                path = SolveSymlinks.FullPath(platformSolveSymlinks, path, solveLastElement);

            return WindowsPlatform.GetRealPathOnDisk(path, preserveName);
        }

        /// <summary>
        /// Throws CmException with "INVALID_OS" when the current edition lacks the capability for
        /// this platform: the Windows capability on Windows, OtherOS elsewhere.
        /// </summary>
        public static void CheckOSIsAllowed()
        {
            bool bIsOtherOSallowed;

            if (PlatformIdentifier.IsWindows())
            {
                bIsOtherOSallowed = EditionManager.Get().CheckCapability(
                    EnumEditionCapabilities.Windows);
            }
            else
            {
                bIsOtherOSallowed = EditionManager.Get().CheckCapability(
                    EnumEditionCapabilities.OtherOS);
            }

            if (!bIsOtherOSallowed)
            {
                throw new CmException("INVALID_OS");
            }
        }

        public static string BuildFullPath(string itemPath, string itemName)
        {
            itemPath = PathHelper.RemoveLastSlash(itemPath, Path.DirectorySeparatorChar);

            if (itemName == string.Empty)
                return itemPath;

            // Fixing the bare volume first matters because Path.Combine("C:", "x") gives the
            // drive-relative "C:x", while "C:\" yields "C:\x". An empty name has already returned
            // the directory itself.
            itemPath = FixWindowsRootVolumePath.Fix(itemPath);

            return Path.Combine(itemPath, itemName);
        }

        public static bool IsUnixAndSymlink(string path)
        {
            return !PlatformIdentifier.IsWindows() && LinuxPlatform.IsSymlink(path);
        }

        public static bool IsSymlink(string path)
        {
            if (PlatformIdentifier.IsWindows())
                return WindowsPlatform.IsMountPointOrWindowsSymlink(path);

            return LinuxPlatform.IsSymlink(path);
        }

        public static string GetSymlinkTarget(string path)
        {
            if (PlatformIdentifier.IsWindows())
                return WindowsPlatform.GetSubstitutionName(path);

            return LinuxPlatform.GetUnixSymlinkTarget(path);
        }

        /// <summary>
        /// Returns false without touching path when SymlinkSupport reports neither Unix nor
        /// enabled. Otherwise, path is replaced by its final target only when it is a link.
        /// </summary>
        public static bool TryResolveSymlinkFinalPath(ref string path)
        {
            if (!SymlinkSupport.IsUnixOrEnabled())
                return false;

            ISolveSymlinks platformSolveSymlinks = SolveSymlinks.BuildPlatformSolveSymlinks();
            return SolveSymlinks.TrySolveFinalPath(platformSolveSymlinks, ref path);
        }

        public static bool TryGetSymlinkTargetAndResolveFinalPath(
            string path, out string target, out string finalPath)
        {
            ISolveSymlinks platformSolveSymlinks = SolveSymlinks.BuildPlatformSolveSymlinks();
            return SolveSymlinks.TryGetTargetAndSolveFinalPath(
                platformSolveSymlinks, path, out target, out finalPath);
        }

        public static string GetHomePath()
        {
            if (mTestHomePath != null)
                return mTestHomePath;

            // Windows joins HOMEDRIVE and HOMEPATH; elsewhere HOME is returned as it is, which is
            // null when unset.
            if (PlatformIdentifier.IsWindows())
                return Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");

            return Environment.GetEnvironmentVariable("HOME");
        }

        /// <summary>
        /// path keeps its last element unresolved, so a link is judged by where it sits, while
        /// basePath is fully resolved. Equal paths return false, so a directory never contains
        /// itself.
        /// </summary>
        public static bool PathIsContainedOnExcludingItself(string path, string basePath)
        {
            path = GetSymLinkPath(path);
            basePath = GetPath(basePath);

            if (PathHelper.IsSamePath(basePath, path))
                return false;

            return PathHelper.IsContainedOn(path, basePath);
        }

        public static bool IsWindowsVolumeSpecifier(string path)
        {
            return path.Length == 2 && path[1] == ':';
        }

        public static string GetAbsolutePath(string path)
        {
            // Paths that neither start with "/" nor have the form "X:..." longer than two chars
            // are joined to the cached current directory, with "." meaning that directory itself.
            // Path.GetFullPath then normalises segments such as "..".
            if (!path.StartsWith("/") && !IsWindowsFullPath(path))
            {
                path = path != "."
                    ? Path.Combine(CurrentDirectory.Get(), path)
                    : CurrentDirectory.Get();
            }

            return Path.GetFullPath(path);
        }

        public static void InitHomePathForTesting(string homePath)
        {
            mTestHomePath = homePath;
        }

        public static void CleanHomePathForTesting()
        {
            mTestHomePath = null;
        }

        static bool IsWindowsFullPath(string path)
        {
            return path.Length > 2 && path[1] == ':';
        }

        static string mTestHomePath = null;
    }
}
