/*
 * Builds a FileInfo record for each requested workspace path from tree data, pending-change
 * status, xlink details, changelist, lock and head-changeset data. The per-path pass queues each
 * revision in the lock resolver when locking is requested. Locks are then filled in a second pass,
 * so item ids can be resolved in one batch. The resolvers are created lazily on first need and
 * shared by all paths of one GetFileInfos call. A finally block drops them, which also releases
 * the status resolver's workspace read lock. The flags given to the constructor decide which
 * optional data is gathered.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.CM.Client.Differences;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Fileinfo
{
    public class FileInfoCmdImpl : CmdImpl
    {
        public FileInfoCmdImpl(
            WorkspaceInfo wkInfo,
            FileInfoFlags flags,
            ICmdNotifier notifier) : base(notifier)
        {
            mWkInfo = wkInfo;
            mItemTypeResolver = new ItemTypeResolver(
                GlobalConfig.Instance, mWkInfo, true);
            mCalculationFlags = flags;
        }

        /// <summary>
        /// The lock pass must follow the whole first loop, because GetLockInfo turns item ids into
        /// GUIDs only on its first call, so every revision has to be queued before that. Private or
        /// deleted paths have a null WkTreeNode and get no lock data. If any path throws, no list
        /// is returned, but the resolvers are still cleared.
        /// </summary>
        public IList<FileInfo> GetFileInfos(IList<string> paths)
        {
            List<FileInfo> result = new List<FileInfo>();
            try
            {
                foreach (string path in paths)
                {
                    FileInfo info = CalculateFileInfo(path);
                    result.Add(info);
                }

                foreach (FileInfo fileinfo in result)
                    FillLockInfo(fileinfo.WkTreeNode, fileinfo);
            }
            finally
            {
                ClearResolvers();
            }

            return result;
        }

        /// <summary>
        /// ServerPath starts out equal to the workspace-relative path and is replaced only when the
        /// item sits under an xlink. A path with no tree node is treated as private or deleted and
        /// skips every later step.
        /// </summary>
        FileInfo CalculateFileInfo(string path)
        {
            FileInfo result = new FileInfo();

            result.ClientPath = path;
            result.RelativePath = WorkspacePath.CmPathFromWorkspacePath(
                path, mWkInfo.ClientPath);
            result.ServerPath = result.RelativePath;

            WorkspaceTreeNode wkTreeNode = GetWorkspaceTreeNode(mWkInfo, path);
            if (wkTreeNode == null)
            {
                FillInfoForPrivateOrDelete(result);
                return result;
            }

            result.WkTreeNode = wkTreeNode;
            result.RepSpec = wkTreeNode.RepSpec;

            // Queued here during the per-path pass, so the later FillLockInfo pass finds the item
            // among the ids resolved in one batch.
            AddRevisionToCheckLocking(wkTreeNode);
            FillRevisionInfo(wkTreeNode.RevInfo, result);
            FillStatusInfo(result);

            MountPointWithPath mountPoint =
                mTreeHandler.GetMountPointFromPath(mWkInfo, path);

            FillXlinkInfo(wkTreeNode, result);

            FillUnderXlinkInfo(mWkInfo, mountPoint, result);

            FillChangelistInfo(mountPoint, wkTreeNode.RevInfo, result);

            FillRevisionHeadInfo(mountPoint, wkTreeNode.RevInfo, result);
            return result;
        }

        void FillStatusInfo(FileInfo result)
        {
            if (mStatusResolver == null)
                mStatusResolver = new StatusResolver(mWkInfo);

            result.Status = mStatusResolver.GetStatusForControlledItem(
                result.RelativePath);
        }

        /// <summary>
        /// A null revision means no controlled revision is known for the item (private, or deleted
        /// with no revision found), so its type and size are read from disk instead.
        /// </summary>
        void FillRevisionInfo(RevisionInfo revInfo, FileInfo fileInfo)
        {
            if (revInfo == null)
            {
                fileInfo.Type = mItemTypeResolver.GetTypeFromPrivateItem(fileInfo.ClientPath);
                fileInfo.Size = BaseServices.CalcFileSize(fileInfo.ClientPath, true);
                return;
            }

            fileInfo.Owner = UserInfo.Get().GetNameFromSeidOnDefaultServer(revInfo.Owner);
            fileInfo.Size = revInfo.Size;
            fileInfo.Hash = revInfo.Hash;
            fileInfo.Type = mItemTypeResolver.GetTypeFromRevisionType(revInfo.Type);
            fileInfo.RevisionChangeset = revInfo.Changeset;
        }

        void FillXlinkInfo(WorkspaceTreeNode wkTreeNode, FileInfo result)
        {
            if (!XlinkWorkspaceTreeNode.IsXlinkWkNode(wkTreeNode))
            {
                result.IsXlink = false;
                return;
            }

            result.IsXlink = true;

            ClientXlink xlink = XlinkWorkspaceTreeNode.GetXlink(wkTreeNode);
            if (xlink == null)
                return;

            result.XlinkName = xlink.Name;
            result.XlinkTarget = GetTargetSpecFromXlink(xlink, wkTreeNode.RepSpec);
            result.XlinkRelative = xlink.RelativeServer || xlink.RelativeRepository;
            result.XlinkWritable = xlink.Writable;
        }

        /// <summary>
        /// Items in the workspace root mount are not under an xlink. An xlink's own path can
        /// resolve to a non-root mount, so for an xlink the parent directory is checked as well; if
        /// that parent is in the root mount, the xlink sits directly in the main tree and is not
        /// counted as under an xlink. Otherwise ServerPath becomes relative to the mount, and the
        /// xlink that owns the mount is found by turning the mount path back into a workspace path.
        /// </summary>
        void FillUnderXlinkInfo(
            WorkspaceInfo wkInfo, MountPointWithPath mountPoint, FileInfo result)
        {
            if (mountPoint.IsWorkspaceRoot)
            {
                result.IsUnderXlink = false;
                return;
            }

            if (result.IsXlink)
            {
                MountPointWithPath parentMount =
                    mTreeHandler.GetMountPointFromPath(wkInfo,
                        Path.GetDirectoryName(result.ClientPath));

                if (parentMount.IsWorkspaceRoot)
                {
                    result.IsUnderXlink = false;
                    return;
                }
            }

            result.ServerPath = mountPoint.GetRelativeCmPath(result.RelativePath);
            result.IsUnderXlink = true;
            result.UnderXlinkPath = mountPoint.MountPath;

            string xlinkTargetWorkspacePath =
                WorkspacePath.GetWorkspacePathFromCmPath(
                    wkInfo.ClientPath,
                    mountPoint.MountPath,
                    Path.DirectorySeparatorChar);

            ClientXlink clientXlink = mTreeHandler.GetXlinkFromPath(
                wkInfo, xlinkTargetWorkspacePath);

            if (clientXlink == null)
                return;

            result.UnderXlinkTarget = GetTargetSpecFromXlink(
                clientXlink, mountPoint.RepSpec);
            result.UnderXlinkRelative = clientXlink.RelativeServer
                || clientXlink.RelativeRepository;
            result.UnderXlinkWritable = clientXlink.Writable;
        }

        void FillChangelistInfo(
            MountPointWithPath mountPoint, RevisionInfo revInfo, FileInfo result)
        {
            if (mChangelistResolver == null)
                mChangelistResolver = new ChangelistResolver(mWkInfo);

            ChangeListInfo clInfo = mChangelistResolver.GetChangelist(mountPoint, revInfo);

            if (clInfo == null)
                return;

            result.Changelist = clInfo.Name;
        }

        /// <summary>
        /// Returns early when locking was not requested or the path had no tree node; IsLocked is
        /// then left untouched. The owner's name goes to LockedBy for an active lock and to
        /// RetainedBy for any other status.
        /// </summary>
        void FillLockInfo(WorkspaceTreeNode wkTreeNode, FileInfo result)
        {
            if (!FileInfoFlagsOperator.IsLockInfoEnabled(mCalculationFlags))
                return;

            if (wkTreeNode == null)
                return;

            LockInfo lockInfo = mLockInfoResolver.GetLockInfo(
                wkTreeNode.RepSpec, wkTreeNode.RevInfo);

            result.IsLocked = lockInfo != null;

            if (lockInfo == null)
                return;

            result.LockStatus = lockInfo.Status.ToString();
            result.LockedWhere = lockInfo.WkName;

            SEID seid = new SEID(lockInfo.SEIDData, false);
            string nameLockOwner = UserInfo.Get().GetNameFromSeidOnDefaultServer(seid);

            if (lockInfo.Status == LockInfo.LockStatus.Locked)
                result.LockedBy = nameLockOwner;
            else
                result.RetainedBy = nameLockOwner;
        }

        /// <summary>
        /// The resolvers hand back the given revision when they know no other, so
        /// RevisionHeadChangeset then equals the item's own changeset; a null revision leaves it
        /// unset.
        /// </summary>
        void FillRevisionHeadInfo(
           MountPointWithPath mountPoint,
           RevisionInfo revInfo,
           FileInfo result)
        {
            if (!FileInfoFlagsOperator.IsHeadRevisionInfoEnabled(mCalculationFlags))
                return;

            if (mRevisionHeadResolver == null)
                mRevisionHeadResolver = GetRevisionHeadResolver();

            RevisionInfo headRevision = mRevisionHeadResolver.GetHeadRevision(
                mountPoint, revInfo);

            if (headRevision == null)
                return;

            result.RevisionHeadChangeset = headRevision.Changeset;
        }

        /// <summary>
        /// Game UI workspaces take the head from the head tree. Other workspaces diff the loaded
        /// changeset against the selector's target changeset.
        /// </summary>
        IRevisionHeadResolver GetRevisionHeadResolver()
        {
            if (CmConnection.Get().GetWorkspaceTreeHandler().IsGameUIWorkspace(mWkInfo))
                return new PartialWorkspaceRevisionHeadResolver(mWkInfo);

            return new FullWorkspaceRevisionHeadResolver(mWkInfo);
        }

        void AddRevisionToCheckLocking(WorkspaceTreeNode wkTreeNode)
        {
            if (!FileInfoFlagsOperator.IsLockInfoEnabled(mCalculationFlags))
                return;

            if (mLockInfoResolver == null)
                mLockInfoResolver = new LockInfoResolver();

            mLockInfoResolver.AddRevisionToCheck(wkTreeNode.RepSpec, wkTreeNode.RevInfo);
        }

        /// <summary>
        /// Produces "&lt;changeset&gt;@&lt;repository display string&gt;", using the changeset GUID
        /// when the xlink is unresolved and its numeric id otherwise; changeset 42 gives "42@"
        /// followed by the repository's display string.
        /// </summary>
        private string GetTargetSpecFromXlink(ClientXlink xlink, RepositorySpec repSpec)
        {
            string changesetId = xlink.IsUnresolved ?
                xlink.ChangesetGuid.ToString() : xlink.ChangesetId.ToString();

            return string.Format("{0}@{1}",
                changesetId, repSpec.ToDisplayString());
        }

        /// <summary>
        /// The deleted check also hands back the deleted revision when the path itself was deleted.
        /// For private items revInfo stays null, so FillRevisionInfo falls back to disk data.
        /// </summary>
        void FillInfoForPrivateOrDelete(FileInfo result)
        {
            if (mStatusResolver == null)
                mStatusResolver = new StatusResolver(mWkInfo);

            RevisionInfo revInfo;

            if (mStatusResolver.IsDeleted(result.RelativePath, out revInfo))
                result.Status = StatusResolver.DELETED;
            else
                result.Status = StatusResolver.PRIVATE;

            FillRevisionInfo(revInfo, result);
        }

        /// <summary>
        /// Closing the status resolver releases the workspace read lock it took on first use.
        /// Nulling the other resolvers makes the next GetFileInfos call rebuild their caches from
        /// scratch.
        /// </summary>
        private void ClearResolvers()
        {
            if (mStatusResolver != null)
                mStatusResolver.Close();

            mStatusResolver = null;
            mChangelistResolver = null;
            mLockInfoResolver = null;
            mRevisionHeadResolver = null;
        }

        /// <summary>
        /// A null workspace yields no node, which sends the path down the private-or-deleted
        /// branch.
        /// </summary>
        WorkspaceTreeNode GetWorkspaceTreeNode(
            WorkspaceInfo wkInfo,
            string path)
        {
            if (wkInfo == null)
                return null;

            return mTreeHandler.GetWorkspaceTree(wkInfo, path, false);
        }

        /// <summary>
        /// These resolvers exist only for the span of one GetFileInfos call.
        /// </summary>
        LockInfoResolver mLockInfoResolver;
        StatusResolver mStatusResolver;
        ChangelistResolver mChangelistResolver;
        IRevisionHeadResolver mRevisionHeadResolver;

        FileInfoFlags mCalculationFlags;

        WorkspaceInfo mWkInfo;
        ItemTypeResolver mItemTypeResolver;
        /// <summary>
        /// The tree handler is fetched once, when the command is constructed.
        /// </summary>
        IWorkspaceTreeHandler mTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
    }
}
