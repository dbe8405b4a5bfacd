/*
 * Builds a patch file between two changesets using an external diff tool. The full trees of both
 * changesets are loaded and then pruned down to the items named in the given differences: the
 * source side skips added items, and the destination side skips deleted ones. Both pruned trees
 * are downloaded into a temporary directory, under the "a" and "b" subdirectories. The diff tool
 * then runs inside that directory, and its raw standard output is streamed into the output file.
 * The temporary directory is removed in a finally block, so it is deleted even when the download
 * or the diff fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class CreatePatchCmdImpl : CmdImpl
    {
        /// <summary>
        /// Only the relative directory names are passed, and the process runs inside the temporary
        /// directory, so the paths in the patch start with the left and right directory names. The
        /// -N flag makes diff treat a file missing on one side as empty, which is how additions and
        /// deletions show up.
        /// </summary>
        const string DIFF_ARGUMENTS = "-rauN --binary {0} {1}";

        public CreatePatchCmdImpl(ICmdNotifier notifier) : base(notifier) { }

        /// <summary>
        /// Pruning happens before any download, so only revisions that take part in the diffs are
        /// fetched. The source tree is keyed by source revisions and the destination tree by
        /// destination revisions.
        /// </summary>
        public void CreatePatch(
            string diffExec, long srcCsetId, long dstCsetId, RepositoryInfo repInfo, List<ClientDiff> diffs, string outputFile)
        {
            TreeNode fromTree = GetTree(
                repInfo, srcCsetId, RevIdsByMountId.BuildFromSource(diffs));

            TreeNode toTree = GetTree(
                repInfo, dstCsetId, RevIdsByMountId.BuildFromDestination(diffs));

            string output = BuildTempDiffWk();

            try
            {
                PatchGeneratorDiffDownloader.DownloadContentsForPatch(
                    fromTree, toTree, repInfo.GetRepSpec(), output);

                ExecuteDiffCommand(output, outputFile, diffExec);
            }
            finally
            {
                Directory.Delete(output, true);
            }
        }

        /// <summary>
        /// Loads the complete tree for csetId from the repository root mount point, then prunes it
        /// in place, so the returned node is the same object with fewer children.
        /// </summary>
        static TreeNode GetTree(
            RepositoryInfo repInfo,
            long csetId,
            RevIdsByMountId revIdsByMountId)
        {
            MountPointWithPath mount = MountPointWithPath.BuildNotLoadedRootMountPoint(repInfo);
            TreeContent content = SelectorSolver.GetSelectorContent(
                mount, repInfo, csetId, mount.MountPath, true, null);
            PruneTree(content.Tree, mount.Id, revIdsByMountId);

            return content.Tree;
        }

        /// <summary>
        /// A child whose revision or xlink is in the index is kept whole, with its entire subtree.
        /// Files not in the index are removed. Directories not in the index are pruned recursively
        /// and removed only if that leaves them empty. For example, with src holding a.cs at
        /// revision 10 and b.cs at revision 11, and only revision 11 indexed, a.cs is removed and
        /// src stays. Removals are collected and applied after the loop so Children is not changed
        /// while it is being enumerated. The node passed in is never removed, even if it ends up
        /// empty.
        /// </summary>
        static void PruneTree(
            TreeNode tree,
            MountPointId mountId,
            RevIdsByMountId revIdsByMountId)
        {
            if (!tree.IsDirectory() || !tree.HasChildren)
                return;

            List<TreeNode> pruneChildren = new List<TreeNode>();
            foreach (TreeNode child in tree.Children)
            {
                if (ContainsNode(mountId, child, revIdsByMountId))
                    continue;

                if (!child.IsDirectory())
                {
                    pruneChildren.Add(child);
                    continue;
                }

                PruneTree(
                    child,
                    GetChildMountPoint(child, mountId),
                    revIdsByMountId);

                if (!child.HasChildren)
                    pruneChildren.Add(child);
            }

            foreach (TreeNode prune in pruneChildren)
                tree.RemoveChild(prune);
        }

        /// <summary>
        /// Xlink nodes are matched by the xlink GUID under the current mount; every other node is
        /// matched by its revision id.
        /// </summary>
        static bool ContainsNode(
            MountPointId mountId,
            TreeNode node,
            RevIdsByMountId revIdsByMountId)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                Xlink xlink = XlinkTreeNode.GetXlink(node);
                return revIdsByMountId.ContainsXlink(mountId, xlink.GUID);
            }

            return revIdsByMountId.Contains(mountId, node.RevInfo.Id);
        }

        static string BuildTempDiffWk()
        {
            string output = BaseServices.GetTmpDirectoryPath();
            BaseServices.CreateDirectory(Path.Combine(output, PatchGeneratorDiffDownloader.LEFT_OUTPUT_DIR));
            BaseServices.CreateDirectory(Path.Combine(output, PatchGeneratorDiffDownloader.RIGHT_OUTPUT_DIR));
            return output;
        }

        /// <summary>
        /// Descending through an xlink switches to a mount id built from the xlink GUID and the
        /// parent mount, so nodes inside the linked tree are looked up under the same mount ids the
        /// diffs use.
        /// </summary>
        static MountPointId GetChildMountPoint(TreeNode child, MountPointId currentMountId)
        {
            if (!XlinkTreeNode.IsXlinkNode(child))
                return currentMountId;

            return MountPointId.BuildForXlink(XlinkTreeNode.GetXlink(child).GUID, currentMountId);
        }

        /// <summary>
        /// Standard output is drained before WaitForExit so the tool cannot block on a full pipe.
        /// Exit codes 0 and 1 are accepted, because diff returns 0 for no differences and 1 for
        /// differences found. Any other code throws with the tool's standard error text.
        /// </summary>
        static void ExecuteDiffCommand(string baseDir, string outputFile, string diffName)
        {
            string arguments = string.Format(DIFF_ARGUMENTS,
                PatchGeneratorDiffDownloader.LEFT_OUTPUT_DIR,
                PatchGeneratorDiffDownloader.RIGHT_OUTPUT_DIR);

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = diffName;
            info.Arguments = arguments;
            info.WorkingDirectory = baseDir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.CreateNoWindow = true;

            using (Process process = Process.Start(info))
            {
                SaveProcessBinaryOutputToEnd(process, outputFile);

                process.WaitForExit();

                if (process.ExitCode != 0 && process.ExitCode != 1)
                    throw new Exception(process.StandardError.ReadToEnd());
            }
        }

        static void SaveProcessBinaryOutputToEnd(Process process, string outputFileName)
        {
            // The raw BaseStream is read instead of the text reader so the binary diff output
            // reaches the file byte for byte, with no character decoding.
            Stream processOutputStream = process.StandardOutput.BaseStream;
            using (FileStream outputFile = new FileStream(outputFileName, FileMode.Create))
            {
                byte[] buffer = new byte[81920];
                // Starting at -1 makes the loop run at least once; it stops after a Read returns
                // 0, whose zero-byte Write does nothing.
                int readBytes = -1;
                try
                {
                    while (readBytes != 0)
                    {
                        readBytes = processOutputStream.Read(buffer, 0, buffer.Length);
                        outputFile.Write(buffer, 0, readBytes);
                    }
                }
                catch (EndOfStreamException eosEx)
                {
                    // The process output may end unexpectedly: log it and ignore it.
                    mLog.WarnFormat("Process output was unexpectedly interrupted: {0}", eosEx.Message);
                    // Bytes written before the interruption stay in the output file, and the
                    // caller continues as if the output were complete.
                    mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, eosEx.StackTrace);
                    // We need to return to avoid throwing this exception in the caller
                    return;
                }
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("patch");

        /// <summary>
        /// Index of the revision ids and xlink GUIDs that take part in the diffs, grouped by mount
        /// point, which PruneTree uses to decide which tree nodes to keep. HashSets make repeated
        /// ids harmless.
        /// </summary>
        class RevIdsByMountId
        {
            /// <summary>
            /// Added items have no source revision, so they are skipped. Xlink changes are recorded
            /// by GUID, and all other diffs by the revision they had before the change.
            /// </summary>
            internal static RevIdsByMountId BuildFromSource(List<ClientDiff> diffs)
            {
                RevIdsByMountId revIdsByMountId = new RevIdsByMountId();
                foreach (ClientDiff diff in diffs)
                {
                    if (diff.Diff.Status == Difference.DiffNodeStatus.Added)
                        continue;

                    if (diff.Diff is DiffXlinkChanged) {
                        revIdsByMountId.AddXlink(diff);
                        continue;
                    }

                    revIdsByMountId.AddRevision(diff.Mount.Id, GetSourceRevisionId(diff.Diff));
                }

                return revIdsByMountId;
            }

            /// <summary>
            /// Deleted items have no destination revision, so they are skipped. The destination
            /// revision is the diff's own RevInfo.
            /// </summary>
            internal static RevIdsByMountId BuildFromDestination(List<ClientDiff> diffs)
            {
                RevIdsByMountId revIdsByMountId = new RevIdsByMountId();
                foreach (ClientDiff diff in diffs)
                {
                    if (diff.Diff.Status == Difference.DiffNodeStatus.Deleted)
                        continue;

                    if (diff.Diff is DiffXlinkChanged) {
                        revIdsByMountId.AddXlink(diff);
                        continue;
                    }

                    revIdsByMountId.AddRevision(diff.Mount.Id, diff.Diff.RevInfo.Id);
                }

                return revIdsByMountId;
            }

            /// <summary>
            /// A Changed item with content changes uses its base revision, the one before the edit.
            /// A Changed item without content changes (for example, only metadata changed) uses its
            /// current revision. Deleted items use RevInfo, moved items use the move's source
            /// revision, and any other status yields -1.
            /// </summary>
            static long GetSourceRevisionId(Difference diff)
            {
                switch (diff.Status)
                {
                    case Difference.DiffNodeStatus.Changed:
                        if (!diff.IsContentChanged)
                            return diff.RevInfo.Id;

                        return diff.Base.Id;

                    case Difference.DiffNodeStatus.Deleted:
                        return diff.RevInfo.Id;
                    case Difference.DiffNodeStatus.Moved:
                        return ((DiffMoved) diff).SrcRevInfo.Id;
                }

                return -1;
            }

            /// <summary>
            /// An unknown mount point means nothing was indexed there, so the result is false
            /// rather than an exception.
            /// </summary>
            internal bool Contains(MountPointId mountId, long revId)
            {
                HashSet<long> revids;
                if (!mIndexedRevIds.TryGetValue(mountId, out revids))
                    return false;

                return revids.Contains(revId);
            }

            internal bool ContainsXlink(MountPointId mountId, Guid xlinkGuid)
            {
                HashSet<Guid> xlinkGuids;
                if (!mIndexedXlinks.TryGetValue(mountId, out xlinkGuids))
                    return false;

                return xlinkGuids.Contains(xlinkGuid);
            }

            /// <summary>
            /// The set for a mount point is created on its first revision.
            /// </summary>
            void AddRevision(MountPointId mountId, long revId)
            {
                HashSet<long> revids;
                if (!mIndexedRevIds.TryGetValue(mountId, out revids))
                {
                    revids = new HashSet<long>();
                    mIndexedRevIds.Add(mountId, revids);
                }

                revids.Add(revId);
            }

            void AddXlink(ClientDiff diff)
            {
                DiffXlinkChanged xlinkDiff = (DiffXlinkChanged)diff.Diff;

                HashSet<Guid> xlinkGuids;
                if (!mIndexedXlinks.TryGetValue(diff.Mount.Id, out xlinkGuids))
                {
                    xlinkGuids = new HashSet<Guid>();
                    mIndexedXlinks.Add(diff.Mount.Id, xlinkGuids);
                }

                xlinkGuids.Add(xlinkDiff.Xlink.GUID);
            }

            Dictionary<MountPointId, HashSet<long>> mIndexedRevIds = new Dictionary<MountPointId, HashSet<long>>();
            Dictionary<MountPointId, HashSet<Guid>> mIndexedXlinks = new Dictionary<MountPointId, HashSet<Guid>>();
        }
    }

    /// <summary>
    /// Downloads two trees side by side into the left and right subdirectories. Their names are
    /// shared with CreatePatchCmdImpl, which creates those directories and passes the same names to
    /// diff.
    /// </summary>
    internal static class PatchGeneratorDiffDownloader
    {
        internal const string LEFT_OUTPUT_DIR = "a";
        internal const string RIGHT_OUTPUT_DIR = "b";

        /// <summary>
        /// Both trees are only queued first. DownloadAll then fetches everything in one pass using
        /// the configured pool size, and only after that are the per-file errors checked.
        /// </summary>
        internal static void DownloadContentsForPatch(
            TreeNode srcTree,
            TreeNode dstTree,
            RepositorySpec repSpec,
            string output)
        {
            Download.FileDownloader downloader = new Download.FileDownloader(
                ClientConfig.Get().GetDownloadPoolSize(),
                false,
                true,
                null);

            // One cache serves both trees, so each server gets a single item handler.
            ItemHandlerCache itemHandlers = new ItemHandlerCache();

            string srcTreeDir = Path.Combine(output, LEFT_OUTPUT_DIR);
            string dstTreeDir = Path.Combine(output, RIGHT_OUTPUT_DIR);

            DownloadTree(srcTree, repSpec, srcTreeDir, itemHandlers, downloader);
            DownloadTree(dstTree, repSpec, dstTreeDir, itemHandlers, downloader);

            downloader.DownloadAll();

            CheckErrors(downloader);
        }

        /// <summary>
        /// The node's own name is appended to baseDir, so the root node's name also becomes a
        /// directory level, on both sides. A regular file is queued for download to that path. A
        /// directory or xlink without children creates nothing, so no empty directories appear in
        /// the diff input.
        /// </summary>
        static void DownloadTree(
            TreeNode tree,
            RepositorySpec repSpec,
            string baseDir,
            ItemHandlerCache itemHandlers,
            Download.FileDownloader downloader)
        {
            string treeDir = Path.Combine(baseDir, tree.Name);

            if (!tree.IsDirectory() && !XlinkTreeNode.IsXlinkNode(tree))
            {
                downloader.Download(
                    repSpec.Server, tree.RevInfo.RepId, tree.RevInfo.Id,
                    tree.RevInfo.Size, tree.RevInfo.Hash, tree.RevInfo.Type,
                    treeDir, itemHandlers.Get(repSpec));

                return;
            }

            if (!tree.HasChildren)
                return;

            BaseServices.CreateDirectory(treeDir);

            foreach (TreeNode child in tree.Children)
            {
                // Children that are xlinks switch to the xlink's repository spec, so their
                // contents are fetched from the linked repository and its server.
                RepositorySpec repSpecToUse = XlinkTreeNode.IsXlinkNode(child) ?
                    XlinkTreeNode.GetXlink(child).RepSpec :
                    repSpec;

                DownloadTree(child, repSpecToUse, treeDir, itemHandlers, downloader);
            }
        }

        /// <summary>
        /// Throws on the first downloaded file that has a non-empty error, so later errors are not
        /// reported.
        /// </summary>
        static void CheckErrors(Download.FileDownloader downloader)
        {
            foreach (Download.DownloadFileInfo downloadedFileInfo
                     in downloader.GetDownloadedFileInfos())
            {
                if (string.IsNullOrEmpty(downloadedFileInfo.error))
                    continue;

                throw new Exception(downloadedFileInfo.error);
            }
        }

        /// <summary>
        /// Caches one item handler per server name, so repeated requests reuse the connection
        /// handler.
        /// </summary>
        internal class ItemHandlerCache
        {
            internal Codice.CM.Interfaces.IItemHandler Get(RepositorySpec repSpec)
            {
                Codice.CM.Interfaces.IItemHandler result;
                if (!mItemHandlers.TryGetValue(repSpec.Server, out result))
                {
                    result = CmConnection.Get().GetItemHandler(repSpec.Server);
                    mItemHandlers.Add(repSpec.Server, result);
                }

                return result;
            }

            Dictionary<string, Codice.CM.Interfaces.IItemHandler> mItemHandlers =
                new Dictionary<string, Codice.CM.Interfaces.IItemHandler>();
        }
    }
}
