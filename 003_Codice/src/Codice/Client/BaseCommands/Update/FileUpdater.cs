/*
 * Decides, for each file in an update, whether to keep what is on disk, reuse matching content, or
 * download the revision. Update wraps ProcessFileOnDisk so that a failure is reported for that
 * path instead of propagating. ProcessFileOnDisk branches on several conditions: whether the
 * workspace already tracked the file, whether it exists on disk, the Forced and Override flags,
 * local modifications, and whether the repository matches. Before downloading, it asks
 * FilePreserver for cheaper alternatives. DoUpdateFile registers the node in the update tree and
 * then hands it to the downloader with a per-server item handler. RecreateSymlinksIfNeeded runs
 * separately over symlink nodes.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Update
{
    internal class FileUpdater
    {
        internal IUpdateFileDownloader Downloader
        {
            get { return mFileDownloader; }
        }

        internal FileUpdater(UpdateCommonData updateData)
        {
            mUpdateData = updateData;
            mItemHandlerCache = new ItemHandlerCache();
            mFilePreserver = new FilePreserver(mUpdateData);
            mFileDownloader = BuildUpdateFileDownloader.ForWorkspace(
                mUpdateData.WkInfo, mUpdateData);
        }

        internal void Update(UpdateNode node)
        {
            int updateFileStartTime = StatTimer.GetTime();

            try
            {
                CmAssert.CheckCmNull(node.TreeNode.RevInfo, "GET_REVINFO", node.Path);
                ProcessFileOnDisk(node);

                // The workspace entry is marked visited only after processing succeeds. When an
                // exception is thrown, it is left as it was.
                if (node.WkNode != null)
                    node.WkNode.bVisited = true;
            }
            catch (Exception e)
            {
                mUpdateData.MessageManager.NotifyRawException(e, node.Path);
                mUpdateData.Report.AddErrorLine(
                    BuildUpdateReport.ExceptionError(e, node.Path, true));
            }

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerUpdateFile, updateFileStartTime);
        }

        /// <summary>
        /// Acts only on Windows with symlink support enabled in the client configuration. The link
        /// is recreated only for a symlink node whose path is not already a directory and whose
        /// resolved target is an existing directory. Its previous local info is then kept through
        /// PreserveRecreatedSymlink. Nodes whose target cannot be resolved are skipped.
        /// </summary>
        internal void RecreateSymlinksIfNeeded(List<UpdateNode> updSymlinks)
        {
            if (!PlatformIdentifier.IsWindows())
                return;

            if (!ClientConfig.Get().IsSymlinkSupportEnabledOnWindows())
                return;

            foreach (UpdateNode updSymlink in updSymlinks)
            {
                if (Directory.Exists(updSymlink.Path))
                    continue;

                // it may throw! the file is missing in the workspace but the symlink doesn't point to a valid file
                if (!Platform.TryGetSymlinkTargetAndResolveFinalPath(
                    updSymlink.Path,
                    out string symlinkTarget,
                    out string targetResolvedPath))
                {
                    continue;
                }

                if (!Directory.Exists(targetResolvedPath))
                {
                    continue;
                }

                WindowsPlatform.CreateOrUpdateSymlink(
                    updSymlink.Path, symlinkTarget, true);

                mFilePreserver.PreserveRecreatedSymlink(updSymlink);
            }
        }

        void ProcessFileOnDisk(UpdateNode node)
        {
            // Symlinks are checked on disk directly; other files rely on the FsNode missing flag.
            bool bExists = ExistFileOnDisk(node);

            if (node.WkNode == null)
            {
                // File is added
                ProcessNewFile(node, bExists);
                return;
            }

            // File existed before
            if (!bExists)
            {
                // deleted but not renamed -> treat as not exists!
                DoUpdateFile(node, bExists);
                return;
            }

            // Try matching file name case. Only perform on case sensitive file system
            BaseServices.CorrectPathCase(node.Path, node.TreeNode.Name, node.FsNode.Name);

            // Forced skips the modification check, so local changes are overwritten.
            if ((mUpdateData.Flags & UpdateFlags.Forced) == UpdateFlags.Forced)
            {
                // Forced update in all cases
                DoUpdateFile(node, bExists);
                return;
            }

            bool bIsSameRep = node.WkNode.RepSpec.Equals(node.Mount.RepSpec);
            // bNotifyChanged is true only for a same-repository file without Override. With the
            // same repository and no Override, a local edit is reported and kept. With the same
            // repository and Override, the file is overwritten. With another repository, it goes
            // to UpdateLocalChangedFromOtherRep.
            bool bNotifyChanged = bIsSameRep && !((mUpdateData.Flags & UpdateFlags.Override) == UpdateFlags.Override);

            if (HasBeenModifiedOnDisk(node.Path, node.WkNode.LocalInfo, node.FsNode, mUpdateData.WkInfo.IsDynamic, mUpdateData.MessageManager,
                mUpdateData.Report, bNotifyChanged))
            {
                ProcessModifiedOnDisk(node, bExists, bIsSameRep, bNotifyChanged);
                return;
            }

            // Unchanged
            // unchanged files should be equals but some merges could overwrite filedata.id with
            // different ids on different platform, so we have to retrieve it from the
            // WorkspaceTreeNode if isn't retrieved for the given platform
            if (node.WkNode.RevInfo.Id == node.TreeNode.RevInfo.Id & bIsSameRep)
            {
                // Same revision id in the same repository: nothing is downloaded; only metadata
                // and protection are reconciled.
                ProcessSameVersion(node);
                return;
            }

            XmlNotifyCreatedAndChangedUpdatedItems(bIsSameRep, node);

            // Check if the file content is the same as the content we are updating to
            // if so, we don't need to download, create a restore task, or update the
            // properties in the workspace tree
            if (mFilePreserver.TryToPreservePreviousContent(node))
                return;

            DoUpdateFile(node, bExists);
        }

        /// <summary>
        /// When the repository or item id differs, both the workspace revision and the incoming
        /// revision are reported. Otherwise a differing revision id is reported as Changed whether
        /// or not the hashes match, and an identical id reports nothing.
        /// </summary>
        void XmlNotifyCreatedAndChangedUpdatedItems(bool isSameRep, UpdateNode node)
        {
            // We don't know the revision/items in the tree to be notified, so the initial version
            // is recognized as an Added item
            if (node.WkNode == null)
            {
                mUpdateData.MessageManager.NotifyXmlUpdatedItemIfNecessary(
                    node.Path, node.WkNode.RevInfo, UpdatedItem.Type.Added);
                return;
            }

            if (!isSameRep || !(node.WkNode.RevInfo.ItemId == node.TreeNode.RevInfo.ItemId))
            {
                mUpdateData.MessageManager.NotifyXmlUpdatedItemIfNecessary(
                    node.Path, node.WkNode.RevInfo, UpdatedItem.Type.Added);
                mUpdateData.MessageManager.NotifyXmlUpdatedItemIfNecessary(
                    node.Path, node.TreeNode.RevInfo, UpdatedItem.Type.Deleted);

                return;
            }

            // This comparison orders from more to less atomic revision changes of a versioned object:
            if (isSameRep && node.WkNode.RevInfo.Id != node.TreeNode.RevInfo.Id &&
                node.WkNode.RevInfo.Hash.Equals(node.TreeNode.RevInfo.Hash))
            {
                mUpdateData.MessageManager.NotifyXmlUpdatedItemIfNecessary(
                    node.Path, node.TreeNode.RevInfo, UpdatedItem.Type.Changed);

                return;
            }

            if (node.WkNode.RevInfo.Id != node.TreeNode.RevInfo.Id &&
                !node.WkNode.RevInfo.Hash.Equals(node.TreeNode.RevInfo.Hash))
            {
                mUpdateData.MessageManager.NotifyXmlUpdatedItemIfNecessary(
                    node.Path, node.TreeNode.RevInfo, UpdatedItem.Type.Changed);

                return;
            }
        }

        /// <summary>
        /// The file is new to the workspace tree. If it is absent on disk, a non-dynamic workspace
        /// first tries to reuse an unloaded copy. If it is present, the workspace tries to keep it
        /// when its hash already matches. A present file that doesn't match goes through
        /// MarkAsPrivate and is then downloaded with bExists false.
        /// </summary>
        void ProcessNewFile(UpdateNode node, bool bExists)
        {
            if (!bExists)
            {
                // if the file doesn't exists and the repository is dynamic we can assume that it
                // has been garbaged
                if (!mUpdateData.WkInfo.IsDynamic &&
                    mFilePreserver.TryToPreserveUnloadedContent(node))
                {
                    return;
                }

                DoUpdateFile(node, false);
                return;
            }

            if (!mUpdateData.WkInfo.IsDynamic &&
                mFilePreserver.TryToPreservePrivateContent(node))
                return;

            BaseServices.MarkAsPrivate(node.Path);
            DoUpdateFile(node, false);
        }

        /// <summary>
        /// Called only after a local modification was detected. When bNotifyChanged is true, the
        /// change was already reported in HasBeenModifiedOnDisk and the local file is kept. With
        /// Override in the same repository, the file is downloaded over it. From another
        /// repository, the change is reported and only the workspace entry is refreshed with the
        /// current local info.
        /// </summary>
        void ProcessModifiedOnDisk(UpdateNode node, bool bExists, bool bIsSameRep, bool bNotifyChanged)
        {
            if (bNotifyChanged) ///only message Changed status, this is independent of bIsSameRep
                return;

            if (bIsSameRep)
            {
                DoUpdateFile(node, bExists);
            }
            else UpdateLocalChangedFromOtherRep(node);
        }

        /// <summary>
        /// The revisions match, so the workspace entry is rewritten only when the xlink/normal type
        /// or the protection differs, and on-disk protection is then reapplied. Verbose mode also
        /// adds a warning line to the report.
        /// </summary>
        void ProcessSameVersion(UpdateNode node)
        {
            if (UpdateNodesChecker.AreDifferentFileNode(node.WkNode, node.TreeNode) ||
                node.WkNode.ItemFsProtection != node.TreeNode.ItemFSProtection)  // WkNode anterior, TreeNode el que llega, si hay diferencias actualizo la entrada en la BBDD del map wk
            {
                mUpdateData.WkTree.UpdateWorkspaceNode(node, node.WkNode.LocalInfo);
            }

            ItemFsProtectionSetter.SetItemFSProtectionIfNeeded(node, mUpdateData, false);

            if (!CheckUpdateFlags.IsVerbose(mUpdateData.Flags))
                return;

            mUpdateData.MessageManager.NotifySameRevisionFile(node.Path);
            mUpdateData.Report.AddErrorLine(BuildUpdateReport.Warning(
                string.Format(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CmdMsgFileDateNotChangedInWk),
                    node.Path), node.Path, true));
        }

        void UpdateLocalChangedFromOtherRep(UpdateNode node)
        {
            NotifyModifiedOnDisk(node.Path, mUpdateData.MessageManager, mUpdateData.Report);
            mUpdateData.WkTree.UpdateWorkspaceNode(node, node.WkNode.LocalInfo);
        }

        /// <summary>
        /// Returns true when ChangedFileChecker finds a difference between the recorded local info
        /// and the FsNode. It notifies only when bNotifyChanged is set, leaving the other paths to
        /// report the change themselves.
        /// </summary>
        static bool HasBeenModifiedOnDisk(string fileFullPath, FileLocalInfo wkLocalInfo,
            FsNode fsNode, bool bIsVfs, MessageManager messageManager, UpdateReport report, bool bNotifyChanged)
        {
            if (!ChangedFileChecker.IsChangedFsNode(wkLocalInfo, fileFullPath, fsNode, bIsVfs, true))
                return false;

            if (bNotifyChanged)
                NotifyModifiedOnDisk(fileFullPath, messageManager, report);
            return true;
        }

        /// <summary>
        /// Reports the path as modified to the message manager, adds an "M" updated-item entry, and
        /// appends a localized warning line to the report.
        /// </summary>
        internal static void NotifyModifiedOnDisk(string fileFullPath, MessageManager messageManager, UpdateReport report)
        {
            messageManager.NotifyItemModifiedOnDisk(fileFullPath);
            messageManager.ReportUpdatedItem("M", fileFullPath, report);
            report.AddErrorLine(BuildUpdateReport.Warning(
                                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ReportCmdMsgFileChangedInWk), fileFullPath, true));
        }

        /// <summary>
        /// Records the node in the update tree before the download. An existing entry keeps its
        /// local info; a new one gets a placeholder with the current UTC time, size 0 and an empty
        /// hash. The item handler comes from the cache keyed by the mount's server, so files from
        /// one server share a handler.
        /// </summary>
        void DoUpdateFile(UpdateNode node, bool bExists)
        {
            XmlNotifier.XmlNotifyCreatedAndChangedUpdatedItems(mUpdateData.MessageManager, node);

            node.WkNode = mUpdateData.WkTree.UpdateWorkspaceNodeInUpdateTreeOnly(
                node,
                node.WkNode != null ?
                    node.WkNode.LocalInfo : new FileLocalInfo(DateTime.UtcNow, 0, HashInfo.Empty));

            mFileDownloader.Download(
                mItemHandlerCache.Get(node.Mount.RepSpec.Server),
                node,
                bExists);
        }

        bool ExistFileOnDisk(UpdateNode node)
        {
            if (node.FsNode.IsSymlink)
                return BaseServices.Symlink.IsSymlinkOnDisk(node.Path);

            return !node.FsNode.IsMissing;
        }

        readonly UpdateCommonData mUpdateData;
        FilePreserver mFilePreserver;

        readonly ItemHandlerCache mItemHandlerCache;
        readonly IUpdateFileDownloader mFileDownloader;
    }
}
