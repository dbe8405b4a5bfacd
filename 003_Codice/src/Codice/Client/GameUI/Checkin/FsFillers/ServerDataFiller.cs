/*
 * Prepares checkin data for a tree of changed nodes and uploads the file contents that still need
 * it. LocalFsFiller walks the change tree breadth-first alongside directory listings read from
 * disk. It attaches to each node a GameUICheckinItemData holding type, protection, size, timestamp
 * and hash, and prunes nodes whose disk data cannot be read when errors are ignored.
 * ServerDataFiller walks the tree again and copies the checkin data held by a changes finder onto
 * each node. It then collects the checked-out, non-xlinked files without a new id, gets that many
 * ids from the server and uploads them, with LocalPathResolver mapping nodes to workspace paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.CheckIn;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.Client.Common.GameUI.Checkin;
using Codice.Client.Common.Tree;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Checkin.Partial.SameData;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

using Codice.Utils;

namespace Codice.Client.GameUI.Checkin.FsFillers
{
    public static class LocalFsFiller
    {
        /// <summary>
        /// The root always gets directory data. When bIgnoreErrors is false, any listing, hashing
        /// or access error propagates to the caller; when it is true, the error is added to
        /// ignoredErrors and the affected node or subtree is removed from chgTree.
        /// </summary>
        public static void FillFsInfo(
            WorkspaceInfo wkInfo,
            TreeChangedNode chgTree,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors)
        {
            FsReader fsReader = new FsReader();

            FillCheckinDataForRoot(chgTree);

            if (!chgTree.HasChildren)
                return;

            // Each queue entry pairs a node with its absolute disk path, so a child's path is its
            // parent's path combined with the child name, starting from the workspace client path.
            Queue<NodeWithPath> toProcess = new Queue<NodeWithPath>();
            toProcess.Enqueue(new NodeWithPath(wkInfo.ClientPath, chgTree));

            while (toProcess.Count > 0)
            {
                NodeWithPath nodeWithPath = toProcess.Dequeue();

                Dictionary<string, FsNode> fsChildren;
                if (!TryGetFsNodesHashed(nodeWithPath.Path,
                    bIgnoreErrors, ignoredErrors, fsReader, out fsChildren))
                {
                    // If a directory cannot be listed, all of its change children are dropped,
                    // because none of them can be filled from disk.
                    nodeWithPath.ChgNode.ClearChildren();
                    continue;
                }

                // Walking backwards lets RemoveChildAt(i) drop a child without shifting the
                // indexes that are still to be visited.
                for (int i = nodeWithPath.ChgNode.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeChangedNode childChgNode = nodeWithPath.ChgNode.GetChildAt(i);

                    // Deleted and move-source children stay in the tree, but they get no checkin
                    // data and are not descended into.
                    if (childChgNode.Deleted || childChgNode.MovedSrc)
                        continue;

                    string fullPath = Path.Combine(nodeWithPath.Path, childChgNode.Name);

                    FsNode fsNode = FsReader.FindFsNode(fsChildren, childChgNode.Name);
                    // A child that fails here, including one whose disk entry is marked missing,
                    // is removed from its parent when errors are ignored.
                    if (!TryFillCheckinData(
                            fullPath, fsNode, childChgNode, wkInfo.IsDynamic, bIgnoreErrors, ignoredErrors))
                    {
                        nodeWithPath.ChgNode.RemoveChildAt(i);
                        continue;
                    }

                    // Only nodes that have children are queued, so directories without changed
                    // children are never listed.
                    if (!childChgNode.HasChildren)
                        continue;

                    toProcess.Enqueue(new NodeWithPath(fullPath, childChgNode));
                }
            }
        }

        static bool TryGetFsNodesHashed(
            string path, bool bIgnoreErrors, List<ItemError> ignoredErrors, FsReader fsReader,
            out Dictionary<string, FsNode> fsChildren)
        {
            try
            {
                fsChildren = fsReader.GetNodesHashed(path);
                return true;
            }
            catch(Exception ex)
            {
                if (!bIgnoreErrors)
                    throw;

                ignoredErrors.Add(new ItemError(Path.Combine(path, "*"), ex));
                fsChildren = null;
                return false;
            }
        }

        static void FillCheckinDataForRoot(TreeChangedNode chgNode)
        {
            chgNode.CheckinData = new GameUICheckinItemData();
            chgNode.CheckinData.Type = EnumRevisionType.enDirectory;
            // The -1 protection matches the value that GetItemFsProtection treats as "no
            // protection read from disk".
            chgNode.CheckinData.ItemFSProtection = -1;
        }

        static bool TryFillCheckinData(
            string path, FsNode fsNode, TreeChangedNode chgNode,
            bool bIsVfs,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors)
        {
            try
            {
                // A changed item that is not on disk is treated as an error, which the catch below
                // either rethrows or records.
                if (fsNode.IsMissing)
                    throw new NotSupportedException(string.Format(
                        "The changed {0} is not on disk", path));

                GameUICheckinItemData checkinData = new GameUICheckinItemData();
                chgNode.CheckinData = checkinData;

                // Nodes without revision info keep an empty checkin data object, with no type,
                // size or hash.
                if (chgNode.RevInfo == null)
                    return true;

                checkinData.Type = chgNode.RevInfo.Type;
                if (chgNode.RevInfo.Type == EnumRevisionType.enDirectory)
                {
                    checkinData.ItemFSProtection = GetItemFsProtection(
                        chgNode, fsNode);
                    return true;
                }

                // Items that are not checked out need data only when copied, and then hash, size
                // and protection come from the revision and node rather than from disk.
                if (!chgNode.CheckedOut)
                {
                    if (!chgNode.Copied)
                        return true;

                    checkinData.Hash = chgNode.RevInfo.Hash;
                    checkinData.Size = chgNode.RevInfo.Size;
                    checkinData.ItemFSProtection = chgNode.ItemFSProtection;
                    return true;
                }

                checkinData.ItemFSProtection = GetItemFsProtection(chgNode, fsNode);
                checkinData.LocalTimeUtc = fsNode.LastModifiedUtc;

                // For symlinks, an added one only needs its size, while an existing one gets size
                // and hash from the symlink helper using its revision's hash algorithm.
                if (fsNode.IsSymlink)
                {
                    if (chgNode.Added)
                    {
                        checkinData.Size = BaseCommands.BaseServices.CalcFileSize(path, true);
                        return true;
                    }

                    BaseCommands.BaseServices.Symlink.CalcInfoForUpload(
                        path,
                        bIsVfs,
                        chgNode.RevInfo.Hash.HashAlgorithm,
                        out checkinData.Size,
                        out checkinData.Hash);
                    return true;
                }

                checkinData.Size = fsNode.Size;

                // Added files are not hashed here. When errors are ignored, a non-empty file is
                // opened and one byte is read, so an unreadable file throws now and is recorded
                // and pruned.
                if (chgNode.Added)
                {
                    if (bIgnoreErrors && fsNode.Size > 0)
                        CheckFileAccess(path);

                    return true;
                }

                // Modified files are hashed with the same algorithm as their current revision's
                // hash.
                checkinData.Hash = BaseCommands.BaseServices.CalcFileHashInfo(
                    path,
                    bIsVfs,
                    chgNode.RevInfo.Hash.HashAlgorithm);
                return true;
            }
            catch (Exception ex)
            {
                if (!bIgnoreErrors)
                    throw;

                ignoredErrors.Add(new ItemError(path, ex));
                return false;
            }
        }

        /// <summary>
        /// FileShare.ReadWrite lets the read succeed even when another process holds the file open
        /// for writing; any other failure propagates to the caller's catch.
        /// </summary>
        static void CheckFileAccess(string path)
        {
            using (FileStream sourceStream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                sourceStream.ReadByte();
            }
        }

        /// <summary>
        /// When the disk reports -1, the node's existing protection is kept; otherwise the disk
        /// value is converted through the Unix services.
        /// </summary>
        static int GetItemFsProtection(TreeChangedNode chgNode, FsNode fsNode)
        {
            if (fsNode.Protection == -1)
                return chgNode.ItemFSProtection;

            return BaseCommands.Unix.UnixBaseServices.GetItemFSProtection(fsNode.Protection);
        }

        class NodeWithPath
        {
            internal string Path;
            internal TreeChangedNode ChgNode;

            internal NodeWithPath(string path, TreeChangedNode chgNode)
            {
                Path = path;
                ChgNode = chgNode;
            }
        }
    }

    /// <summary>
    /// Maps a change to its workspace path through the local changes finder, keyed by mount and
    /// item id. A null or empty path throws instead of returning nothing.
    /// </summary>
    internal class LocalPathResolver : ICheckinChangedPathResolver
    {
        internal LocalPathResolver(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            CheckinChangesFinder<TreeChangedNode> localChgFinder)
        {
            mWkInfo = wkInfo;
            mMountId = mountId;
            mLocalChgFinder = localChgFinder;
        }

        public string GetClientPath(TreeChangedNode chg)
        {
            string clientPath = mLocalChgFinder.GetChangePath(
                mWkInfo.ClientPath,
                Path.DirectorySeparatorChar,
                mMountId,
                chg.ItemId); 

            if (string.IsNullOrEmpty(clientPath))
                throw new NotSupportedException(
                    string.Format("The local path cannot be found for {0} ({1})",
                        chg.GetCmPath(), chg.ItemId));

            return clientPath;
        }

        WorkspaceInfo mWkInfo;
        MountPointId mMountId;
        CheckinChangesFinder<TreeChangedNode> mLocalChgFinder;
    }

    public class ServerDataFiller
    {
        public ServerDataFiller(
            WorkspaceInfo wkInfo,
            CheckinChangesFinder<TreeChangedNode> localChgFinder,
            CheckinProgress progress)
        {
            mWkInfo = wkInfo;
            mLocalChgFinder = localChgFinder;
            mProgress = progress;
        }

        /// <summary>
        /// The order is required: ids are assigned before the upload, the total size is added to
        /// progress before uploading, and it is marked complete afterwards. When no file needs
        /// uploading, progress is left untouched.
        /// </summary>
        public void FillServerData(CheckinTree ciTree)
        {
            List<TreeChangedNode> filesToUpload = new List<TreeChangedNode>();
            long totalSize = FillServerData(ciTree, filesToUpload);
            if (filesToUpload.Count == 0)
                return;

            SetNewIds(ciTree, filesToUpload);

            mProgress.UploadInfo.AddTotalSize(totalSize);
            UploadData(ciTree, filesToUpload);
            mProgress.UploadInfo.CompleteRepositoryUploaded(totalSize);
        }

        internal void UpdateCurrentUploadBlock()
        {
            mProgress.CurrentCheckinBlock = mProgress.UploadInfo.GetCurrentUploadBlock();
        }

        long FillServerData(
            CheckinTree ciTree,
            IList<TreeChangedNode> filesToUpload)
        {
            // Breadth-first walk from the head change tree. The result is the sum of the sizes of
            // the queued files; for example, files of 10 and 30 bytes give 40.
            long totalSize = 0;
            Queue<TreeChangedNode> toProcess = new Queue<TreeChangedNode>();
            toProcess.Enqueue(ciTree.HeadChgTree);

            while (toProcess.Count > 0)
            {
                TreeChangedNode nextToProcess = toProcess.Dequeue();
                totalSize += UpdateCiData(ciTree.Mount.Id, nextToProcess, filesToUpload);

                if (!nextToProcess.HasChildren)
                    continue;

                foreach (TreeChangedNode child in nextToProcess.Children)
                    toProcess.Enqueue(child);
            }

            return totalSize;
        }

        long UpdateCiData(
            MountPointId mountId, TreeChangedNode chgNode,
            IList<TreeChangedNode> filesToUpload)
        {
            // Returns the node's size only when the node is added to filesToUpload, and 0
            // otherwise. A node the finder has no data for keeps its current CheckinData.
            if (chgNode.MovedSrc || chgNode.Deleted)
                return 0;

            CheckinItemData ciData = mLocalChgFinder.GetCiData(mountId, chgNode.ItemId);
            if (ciData == null)
                return 0;

            chgNode.CheckinData = ciData;

            // A positive NewId means an id was already assigned, so the item is not uploaded
            // again.
            if (ciData.NewId > 0)
            {
                return 0;
            }

            if (!chgNode.CheckedOut)
                return 0;

            if (chgNode.Xlinked)
                return 0;

            if (chgNode.IsDirectory())
                return 0;

            filesToUpload.Add(chgNode);
            return ciData.Size;
        }

        static void SetNewIds(
            CheckinTree ciTree,
            List<TreeChangedNode> filesToUpload)
        {
            if (filesToUpload == null || filesToUpload.Count == 0)
                return;

            // One id is requested per file and matched by position, so ids[i] goes to the i-th
            // file; three files, for example, get ids[0], ids[1] and ids[2] in list order.
            IList ids = CmConnection.Get().GetItemHandler(
                ciTree.RepInfo.Server).GetNewRepositoryIds(
                        ciTree.RepInfo.Id, filesToUpload.Count);

            int i = 0;
            foreach (TreeChangedNode chgNode in filesToUpload)
                chgNode.CheckinData.NewId = (long)ids[i++];
        }

        static HashAlgorithmType GetRepositoryHashingAlgorithm(string server, RepId repId)
        {
            return GetRepositoryHashingAlgorithmWithFallback.Get(
                CmConnection.Get().GetRepositoryHandler(server), repId);
        }

        void UploadData(
            CheckinTree ciTree,
            List<TreeChangedNode> filesToUpload)
        {
            ICheckinChangedPathResolver localChgPathResolver = new LocalPathResolver(
                mWkInfo, ciTree.Mount.Id, mLocalChgFinder);

            // The compression filter and the hash algorithm filter are both built from the
            // workspace path, and the hash filter starts from the repository's algorithm.
            CheckInFileUploader.UploadData(
                ciTree.RepInfo,
                CompressionFilter.BuildFromWorkspace(mWkInfo.ClientPath),
                BuildHashAlgorithmFilter.Build(
                    GetRepositoryHashingAlgorithm(ciTree.RepInfo.Server, ciTree.RepInfo.Id),
                    mWkInfo.ClientPath),
                localChgPathResolver,
                filesToUpload,
                mProgress.UploadInfo,
                null);
        }

        readonly WorkspaceInfo mWkInfo;
        readonly CheckinChangesFinder<TreeChangedNode> mLocalChgFinder;
        readonly CheckinProgress mProgress;
    }
}
