/*
 * Holds the per-mount results of a revert calculation. For each mount it keeps the tree nodes to
 * copy in, the xlinks to create or update (split by writability and by whether one was already
 * loaded), the paths to delete, and the filesystem protection changes. PendingDirInfo carries a
 * directory pair that is still waiting to be compared, together with the MountRevertInfo that
 * collects its results.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.BranchExplorer;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Revert
{
    public class MountRevertInfo
    {
        public readonly MountPointWithPath Mount;
        public readonly List<WorkspaceTreeNode> Copied =
            new List<WorkspaceTreeNode>();
        public readonly List<RevertXlinkInfo> EditWritableXlinks =
            new List<RevertXlinkInfo>();
        public readonly List<RevertXlinkInfo> NewWritableXlinks =
            new List<RevertXlinkInfo>();
        public readonly List<RevertXlinkInfo> EditReadonlyXlinks =
            new List<RevertXlinkInfo>();
        public readonly List<RevertXlinkInfo> NewReadonlyXlinks =
            new List<RevertXlinkInfo>();
        public readonly List<string> DeletedItemPaths =
            new List<string>();
        /// <summary>
        /// FsProtectionsPaths and FsProtections are parallel lists: the protection at index i
        /// belongs to the path at index i, so both must always be appended together.
        /// </summary>
        public readonly List<string> FsProtectionsPaths =
            new List<string>();
        public readonly List<int> FsProtections =
            new List<int>();

        internal MountRevertInfo(MountPointWithPath mount)
        {
            Mount = mount;
        }
    }

    public class RevertXlinkInfo
    {
        public readonly string Path;
        public readonly ClientXlink Xlink;
        public readonly int FsProtection;

        internal RevertXlinkInfo(string path, ClientXlink xlink, int fsProtection)
        {
            Path = path;
            Xlink = xlink;
            FsProtection = fsProtection;
        }
    }

    internal class PendingDirInfo
    {
        internal readonly string Path;
        /// <summary>
        /// May be null when nothing was loaded at Path, as for a new directory or a new xlink; the
        /// walk then treats every target child as new.
        /// </summary>
        internal readonly TreeNode LoadedNode;
        internal readonly TreeNode TargetNode;
        /// <summary>
        /// Results for this directory's children go here. Inside a writable xlink this is the
        /// xlink's own mount record, not the parent's.
        /// </summary>
        internal readonly MountRevertInfo RevertInfo;

        internal PendingDirInfo(
            string path,
            TreeNode loadedNode,
            TreeNode targetNode,
            MountRevertInfo copiedInfo)
        {
            Path = path;
            LoadedNode = loadedNode;
            TargetNode = targetNode;
            RevertInfo = copiedInfo;
        }
    }

    internal class LockCandidates
    {
        internal readonly List<string> Paths = new List<string>();
        internal readonly List<RevisionInfo> Revisions = new List<RevisionInfo>();
    }
}
