/*
 * Avoids downloading file content when matching data is already on disk. Each TryToPreserve method
 * checks one source against the revision hash of the update node: the file already at the target
 * path, an unloaded item in the same or hijacked parent directory that is moved into place, or the
 * previous workspace content. On a match, Preserve emits the XML notification, applies the
 * revision timestamp and protection to the file, records the new local info in the workspace tree
 * and clears the node's removed mark. A false result tells the caller to download instead.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Update
{
    internal class FilePreserver
    {
        internal FilePreserver(
            UpdateCommonData updateData)
        {
            mUpdateData = updateData;
        }

        /// <summary>
        /// Hashes the file currently at the node path with the revision's own hash algorithm, so
        /// the result can be compared with the revision hash. A mismatch leaves the file untouched
        /// and returns false.
        /// </summary>
        internal bool TryToPreservePrivateContent(UpdateNode node)
        {
            int startTime = Environment.TickCount;

            long newSize;
            HashInfo newHash;

            CalculateDataInfo(
                node.Path,
                node.TreeNode.RevInfo.Type,
                node.TreeNode.RevInfo.Hash.HashAlgorithm,
                out newSize, out newHash);

            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerPreservedCalcHash, startTime);

            if (!node.TreeNode.RevInfo.Hash.Equals(newHash))
                return false;

            Preserve(node, newSize, newHash);
            return true;
        }

        /// <summary>
        /// Returns false when no unloaded candidate is found, when the candidate changed since it
        /// was recorded, or when moving it fails. On success, the candidate's stored size and hash
        /// become the node's local info.
        /// </summary>
        internal bool TryToPreserveUnloadedContent(UpdateNode node)
        {
            int startTime = Environment.TickCount;

            FileLocalInfo newLocalInfo = RestoreUnloadedNodeForContent(node);

            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerPreservedCalcHash, startTime);

            if (newLocalInfo == null)
                return false;

            Preserve(node, newLocalInfo.Size, newLocalInfo.Hash);
            return true;
        }

        /// <summary>
        /// Expects node.WkNode to be set. A match on either the workspace revision hash or the
        /// recorded local hash is enough.
        /// </summary>
        internal bool TryToPreservePreviousContent(UpdateNode node)
        {
            if (!HasSameContent(node.WkNode, node.TreeNode.RevInfo.Hash))
                return false;

            Preserve(node, node.WkNode.LocalInfo.Size, node.WkNode.LocalInfo.Hash);
            return true;
        }

        internal void PreserveRecreatedSymlink(UpdateNode node)
        {
            Preserve(node, node.WkNode.LocalInfo.Size, node.WkNode.LocalInfo.Hash);
        }

        void Preserve(
            UpdateNode node,
            long size,
            HashInfo hash)
        {
            XmlNotifier.XmlNotifyCreatedAndChangedUpdatedItems(mUpdateData.MessageManager, node);

            int startTime = Environment.TickCount;

            DateTime timestamp = PreserveOnDisk(
                node.TreeNode,
                node.Path);

            mUpdateData.WkTree.UpdateWorkspaceNode(
                node,
                new FileLocalInfo(timestamp, size, hash));

            // WkNode is null for items new to the workspace. When it is set, it is flagged visited
            // and its removed mark is cleared, since the entry now describes the preserved file.
            if (node.WkNode != null)
            {
                node.WkNode.bVisited = true;
                node.WkNode.bMarkedAsRemoved = false;
            }

            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerPreservedFile, startTime);
        }

        FileLocalInfo RestoreUnloadedNodeForContent(UpdateNode node)
        {
            string targetDir = System.IO.Path.GetDirectoryName(node.Path);

            WorkspaceTreeNode candidate = GetUnloadedCandidate(
                targetDir,
                node.TreeNode.RevInfo.Hash);

            if (candidate == null)
                return null;

            string candidateFullPath = System.IO.Path.Combine(targetDir, candidate.Name);

            if (!BaseServices.FileExists(candidateFullPath))
                return null;

            // A candidate edited after it was recorded is not reused, because its stored LocalInfo
            // hash would no longer describe the bytes being moved.
            if (ChangedFileChecker.IsChanged(
                    candidate.LocalInfo,
                    candidateFullPath,
                    mUpdateData.WkInfo.IsDynamic,
                    true))
            {
                // no need to notify it because it'll be do when downloading and detected as modified
                return null;
            }

            try
            {
                // The move completes before LocalInfo is returned, so the recorded size and hash
                // belong to the file now at node.Path. Any exception is only logged, and null
                // sends the caller back to downloading.
                BaseServices.MoveOnDisk(candidateFullPath, node.Path);
                return candidate.LocalInfo;
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "The content of the file {0} cannot be preserved from its current location {1}" +
                    " because of the error: {2}",
                    node.Path, candidateFullPath, ex.Message);

                // no need to notify it because it'll be do when downloading and detected as modified
                return null;
            }
        }

        WorkspaceTreeNode GetUnloadedCandidate(string directory, HashInfo expectedHash)
        {
            // GetUnloaded returns a replacement directory when the parent was hijacked. In that
            // case every child there counts as unloaded; otherwise only children marked as removed
            // do.
            string hijackedParentDirectory = mUpdateData.GetUnloaded(directory);

            // if the parent directory has been hijacked, unloaded cs must be found next to the
            // hijacked directory
            bool bDirectoryRenamed = false;
            if (hijackedParentDirectory != null)
            {
                directory = hijackedParentDirectory;
                bDirectoryRenamed = true;
            }

            WorkspaceTreeNode parentNode = mUpdateData.WkTree.GetNodeForPath(directory);
            if (parentNode == null || !parentNode.HasChildren)
                return null;

            IList<WorkspaceTreeNode> children = new List<WorkspaceTreeNode>(parentNode.Children);

            foreach (WorkspaceTreeNode child in children)
            {
                if (!IsUnloaded(child, bDirectoryRenamed))
                    continue;

                // ensure that isn't an empty directory, in such a case, the item must be
                // preserved with its metadata and without data
                if (IsDirectory(child))
                    continue;

                // Reached only for nodes with a non-null RevInfo, because IsDirectory treats a
                // null RevInfo as a directory and the loop skips such nodes; HasSameContent
                // dereferences RevInfo. The first matching child in Children order is returned.
                if (!HasSameContent(child, expectedHash))
                    continue;

                return child;
            }

            return null;
        }

        bool IsUnloaded(WorkspaceTreeNode node, bool bDirectoryRenamed)
        {
            return bDirectoryRenamed || node.bMarkedAsRemoved;
        }

        bool IsDirectory(WorkspaceTreeNode node)
        {
            return node.RevInfo == null || node.RevInfo.Type == EnumRevisionType.enDirectory;
        }

        /// <summary>
        /// Either hash matching is enough. A null LocalInfo only rules out the second check.
        /// </summary>
        static bool HasSameContent(WorkspaceTreeNode node, HashInfo expectedHash)
        {
            if (node.RevInfo.Hash.Equals(expectedHash))
                return true;

            if (node.LocalInfo == null)
                return false;

            return node.LocalInfo.Hash.Equals(expectedHash);
        }

        DateTime PreserveOnDisk(
            TreeNode node,
            string path)
        {
            // The flag returned by KeepWritable is passed straight to AdjustFile together with the
            // revision's UTC timestamp and protection. The timestamp AdjustFile returns becomes
            // the recorded one.
            try
            {
                bool wasLocked = mUpdateData.ReadOnlySetter.KeepWritable(path);
                return BaseServices.AdjustFile(path,
                    node.RevInfo.UtcTimeStamp, true, node.ItemFSProtection, wasLocked);
            }
            catch (CmException ex)
            {
                // A CmException does not stop the preservation. It becomes a warning line in the
                // report, and the current UTC time is recorded as the file timestamp instead.
                mUpdateData.Report.AddErrorLine(BuildUpdateReport.Warning(ex.Message, path, true));
                return DateTime.UtcNow;
            }
        }

        void CalculateDataInfo(
            string path, EnumRevisionType type, HashAlgorithmType hashAlgorithmType,
            out long size, out HashInfo hash)
        {
            int startTime = Environment.TickCount;

            // Symlinks are hashed through the symlink helper rather than as regular file contents.
            // Both branches pass the dynamic-workspace flag.
            if (type == EnumRevisionType.enSymLink)
            {
                BaseServices.Symlink.CalcInfoForChangeDetection(
                    path, mUpdateData.WkInfo.IsDynamic, hashAlgorithmType, out size, out hash);
            }
            else
            {
                BaseServices.CalcFileInfo(
                    path, mUpdateData.WkInfo.IsDynamic, hashAlgorithmType, out size, out hash);
            }

            mLog.DebugFormat("Hashing {0} ms {1}", Environment.TickCount - startTime, path);
        }

        readonly UpdateCommonData mUpdateData;

        static readonly ILog mLog = LogManager.GetLogger("Update");
    }
}
