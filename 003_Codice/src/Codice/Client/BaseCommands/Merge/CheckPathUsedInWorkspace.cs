/*
 * Implements ICheckPathInUse by asking the workspace tree handler for a node at a path; any
 * non-null node means the path is in use.
 */
using System.IO;

using Codice.CM.Common;
using static Codice.CM.Common.Merge.ConflictPath;

using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Merge
{
    internal class CheckPathUsedInWorkspace : ICheckPathInUse
    {
        internal CheckPathUsedInWorkspace(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            mWkInfo = wkInfo;
            mWorkspaceTreeHandler = wkTreeHandler;
        }

        bool ICheckPathInUse.IsPathInUse(string path)
        {
            return mWorkspaceTreeHandler.WkGetWorkspaceTreeNode(mWkInfo, path) != null;
        }

        string ICheckPathInUse.GetPathSeparator()
        {
            return mPathSeparator;
        }

        readonly WorkspaceInfo mWkInfo;
        readonly IWorkspaceTreeHandler mWorkspaceTreeHandler;
        /// <summary>
        /// The platform's directory separator, computed once per instance, for example a backslash
        /// on Windows.
        /// </summary>
        readonly string mPathSeparator = Path.DirectorySeparatorChar.ToString();
    }
}
