/*
 * Pre-fetches into the local file cache the file revisions of a new tree that differ from an old
 * tree. Update works through mount pairs from a queue, starting with the root pair. For each pair,
 * UpdateMount walks the directories breadth-first, queues file downloads on the
 * IUpdateFileDownloader and adds changed xlinked mounts to the same queue. Update then runs
 * DownloadAll for that mount. A single DownloadSize collects the byte counts for the closing log
 * lines.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Update;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    internal static class SwitchUpdateStrategy
    {
        internal static void Update(
            Node oldTree,
            Node newTree,
            IUpdateFileCache cache,
            IUpdateFileDownloader fileDownloader)
        {
            Node.Controlled oldProps = oldTree.ControlledInfo;
            Node.Controlled newProps = newTree.ControlledInfo;

            // Both trees must have the same repository spec. Otherwise nothing is fetched, not
            // even xlinked mounts.
            if (!oldProps.RepSpec.Equals(newProps.RepSpec))
                return; // do not support downloading revisions coming from different servers

            if (oldProps.RevInfo.Id == newProps.RevInfo.Id)
            {
                // nothing to update
                return;
            }

            int t0 = Environment.TickCount;

            DownloadSize downloadSize = new DownloadSize();
            Queue<MountTrees> pendingMounts = new Queue<MountTrees>();
            pendingMounts.Enqueue(new MountTrees(oldTree, newTree));
            // DownloadAll runs once per mount, and only when UpdateMount queued at least one file.
            while(pendingMounts.Count > 0)
            {
                // This loop is required to update all the xlinked mounts after the current one
                // is succesfully updated. It will enqueue the metadata nodes and xlinked mounts
                // that have differences.

                MountTrees candidate = pendingMounts.Dequeue();

                if (!UpdateMount(
                    candidate,
                    cache,
                    fileDownloader,
                    pendingMounts,
                    downloadSize))
                    continue;

                fileDownloader.DownloadAll();
            }

            mLog.DebugFormat("Downloading from server {0}.",
                SizeConverter.ConvertToSizeString(downloadSize.FromServer));
            mLog.DebugFormat("Download completed. Total downloaded size {0} in {1} ms. Downloaded from server {2}.",
                SizeConverter.ConvertToSizeString(downloadSize.Total),
                Environment.TickCount - t0,
                SizeConverter.ConvertToSizeString(downloadSize.FromServer));
        }

        static bool UpdateMount(
            MountTrees trees,
            IUpdateFileCache cache,
            IUpdateFileDownloader fileDownloader,
            Queue<MountTrees> pendingMounts,
            DownloadSize downloadSize)
        {
            // The old tree is indexed by item id and by xlink GUID, so each node of the new tree
            // finds its old counterpart in one lookup, wherever it now sits.
            MountNodesIndexedByItemId.Index mountItems = MountNodesIndexedByItemId.Build(trees.Old);

            Queue<Node> pendingBranches = new Queue<Node>();
            pendingBranches.Enqueue(trees.New);

            bool hasDownloadItems = false;

            while (pendingBranches.Count > 0)
            {
                Node localBranchRoot = pendingBranches.Dequeue();
                List<Node> localChildren = localBranchRoot.GetChildrenCopy();

                if (localChildren == null)
                    continue;

                foreach (Node localChildNode in localChildren)
                {
                    Node.Controlled localChild = localChildNode.ControlledInfo;

                    if (localChild == null)
                        continue; // root has not controlled information

                    // An xlink is skipped when it has no old counterpart or its changeset GUID is
                    // unchanged. Otherwise the pair (old xlink node, new node) is queued as a
                    // separate mount, and its contents are not walked here.
                    if (localChild.Xlink != null)
                    {
                        // for xlinks we compare the meta-data

                        if (!mountItems.Xlinks.TryGetValue(localChild.Xlink.GUID, out Node serverBranchXlink))
                            continue;

                        if(serverBranchXlink.ControlledInfo.Xlink.ChangesetGuid == localChild.Xlink.ChangesetGuid)
                            continue;

                        pendingMounts.Enqueue(new MountTrees(
                           oldMountRoot: serverBranchXlink,
                           newMountRout: localChildNode));
                        continue;
                    }

                    // An item missing from the old tree has no old revision to compare, so only
                    // its children are searched, and only when it has any.
                    if (!mountItems.Items.TryGetValue(localChild.RevInfo.ItemId, out Node serverNode))
                    {
                        // The element does not exist anymore in current repository branch
                        // the node should be deleted, but client is going to be switched before we reach here. 
                        // For now we make sure we process its children
                        if(localChildNode.GetChildrenCount() == 0)
                            continue;

                        pendingBranches.Enqueue(localChildNode);
                        continue;
                    }

                    Node.Controlled serverChild = serverNode.ControlledInfo;

                    if (localChild.RevInfo.Id == serverChild.RevInfo.Id)
                    {
                        // There are no changes in target revision
                        continue;
                    }

                    // A changed node with children is walked later. A childless node is not
                    // downloaded when it is a directory, checked out or of size 0.
                    if (localChildNode.GetChildrenCount() > 0)
                    {
                        // revision changed and it is a branch, process it
                        pendingBranches.Enqueue(localChildNode);
                        continue;
                    }

                    if (localChildNode.IsDirectory())
                    {
                        // do not need to update folders
                        continue;
                    }

                    if (localChild.IsCheckedOut)
                    {
                        // we do not support automatic merges now
                        continue;
                    }

                    long bytesToDownload = localChild.RevInfo.Size;

                    if (bytesToDownload == 0)
                        continue;

                    // A file is fetched only when the cache already holds the file for its old
                    // revision.
                    string serverFilePath = cache.GetFilePath(
                        serverChild.RepSpec.Server,
                        serverChild.RevInfo.RepId,
                        serverChild.RevInfo.Id);

                    if (!System.IO.File.Exists(serverFilePath))
                        continue;

                    // Total counts every eligible file, even when its new revision is already
                    // cached, while FromServer counts only the queued ones. Example: two 10-byte
                    // files, one already cached, give Total 20 and FromServer 10.
                    downloadSize.Total += bytesToDownload;

                    string cachedFilePath = cache.GetFilePath(
                        localChild.RepSpec.Server,
                        localChild.RevInfo.RepId,
                        localChild.RevInfo.Id);

                    if (System.IO.File.Exists(cachedFilePath))
                        continue; // Already cached

                    downloadSize.FromServer += bytesToDownload;

                    string winFspFolder = GetParentWinFspPath.Get(cachedFilePath).ToString();

                    if (!System.IO.Directory.Exists(winFspFolder))
                        System.IO.Directory.CreateDirectory(winFspFolder);

                    fileDownloader.Download(
                        localChild.RepSpec.Server,
                        localChild.RevInfo.RepId,
                        localChild.RevInfo.Id,
                        localChild.RevInfo.Size,
                        localChild.RevInfo.Hash,
                        localChild.RevInfo.Type,
                        cachedFilePath);

                    // Tells Update whether to call DownloadAll for this mount.
                    hasDownloadItems = true;
                }
            }

            return hasDownloadItems;
        }

        static readonly ILog mLog = LogManager.GetLogger("SwitchUpdateStrategy");

        /// <summary>
        /// Pairs the old and new root nodes of one mount.
        /// </summary>
        struct MountTrees
        {
            internal readonly Node Old;
            internal readonly Node New;

            internal MountTrees(Node oldMountRoot, Node newMountRout)
            {
                Old = oldMountRoot;
                New = newMountRout;
            }
        }

        /// <summary>
        /// It is a class, not a struct, so the additions made in UpdateMount change the one
        /// instance that Update logs.
        /// </summary>
        class DownloadSize
        {
            internal long Total = 0;
            internal long FromServer = 0;
        }
    }
}
