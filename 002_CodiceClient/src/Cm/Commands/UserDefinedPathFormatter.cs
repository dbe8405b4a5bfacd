/*
 * Picks how a repository path is shown. It is returned unchanged when repository paths are
 * requested, when no workspace is known, or when the given repository differs by != from the
 * workspace root's. Otherwise it becomes an absolute path under the workspace root or a
 * workspace-relative path, using the platform separator.
 */
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;


namespace Codice.Client.Cm.Commands
{
    internal static class UserDefinedPathFormatter
    {
        internal static string GetPath(
            RepositoryInfo specifiedRepInfo,
            RepositoryInfo wkRootRepInfo,
            WorkspaceInfo wkInfo,
            string cmPath,
            bool bHasToPrintRepositoryPaths,
            bool bHasToPrintAbsolutePaths)
        {
            if (bHasToPrintRepositoryPaths)
                return cmPath;

            if (wkInfo == null)
                return cmPath;

            if (wkRootRepInfo != specifiedRepInfo)
                return cmPath;

            if (bHasToPrintAbsolutePaths)
                return WorkspacePath.GetWorkspacePathFromCmPath(
                    wkInfo.ClientPath,
                    cmPath,
                    Path.DirectorySeparatorChar);

            return WorkspacePath.GetWorkspaceRelativePathFromCmPath(
                cmPath, Path.DirectorySeparatorChar);
        }
    }
}
