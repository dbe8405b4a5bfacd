/*
 * Prefetches file revisions from the server into a local cache. Run walks the tree breadth-first
 * to collect controlled, non-checked-out files and sorts them by ascending size. It then picks the
 * smallest ones until a byte budget is reached, grouped by repository. Each group is reordered
 * largest-first and passed to the downloader file by file, skipping revisions already in the cache
 * and stopping a group once the cache reaches its usage limit, before DownloadAll is called for
 * that repository. Sizes and timings are only logged, and errors are logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Client.BaseCommands;
using Codice.CM.Common;
using VcsTray.Vfs.Writable;
using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    internal static class InitialUpdateStrategy
    {
        /// <summary>
        /// Bundles the inputs of Run into one value so it can be boxed and passed as Run's single
        /// object argument.
        /// </summary>
        internal struct Info
        {
            internal readonly Tree.Node RootNode;
            internal readonly long SizeToPrefetch;
            internal readonly ulong CacheUsageLimit;
            internal readonly IUpdateFileCache Cache;
            internal readonly IUpdateFileDownloader FileDownloader;

            internal Info(
                Tree.Node node,
                long sizeToPrefetch,
                ulong cacheUsageLimit,
                IUpdateFileCache cache,
                IUpdateFileDownloader fileDownloader)
            {
                RootNode = node;
                SizeToPrefetch = sizeToPrefetch;
                CacheUsageLimit = cacheUsageLimit;
                Cache = cache;
                FileDownloader = fileDownloader;
            }
        }

        /// <summary>
        /// o must be a boxed Info. An exception thrown while collecting or downloading ends the
        /// whole prefetch and is logged, never rethrown, so the caller never sees a failure.
        /// </summary>
        internal static void Run(object o)
        {
            Info info = (Info)o;

            try
            {
                int t1 = Environment.TickCount;

                List<Tree.Node.Controlled> controlledFiles = new List<Node.Controlled>();
                FillFiles(info.RootNode, controlledFiles);

                // Nothing to prefetch: the root had no children, or every file was uncontrolled or
                // checked out.
                if (controlledFiles.Count == 0)
                    return;

                // Sorted by ascending size so the budget in GetFileRevisionToDownloadByRepSpec is
                // spent on as many small files as possible.
                controlledFiles.Sort(
                    new ControlledFileSizeComparer());

                Dictionary<RepositorySpec, List<RevisionInfo>> toDownloadDict =
                    GetFileRevisionToDownloadByRepSpec(
                        controlledFiles, info.SizeToPrefetch);

                long totalSizeToDownload = 0;
                long totalSizeDownloaded = 0;
                foreach (KeyValuePair<RepositorySpec, List<RevisionInfo>> kv in toDownloadDict)
                {
                    int tStep = Environment.TickCount;

                    long sizeToDownload = 0;
                    long sizeDownloaded = 0;

                    RepositorySpec repSpec = kv.Key;
                    List<RevisionInfo> revInfoList = kv.Value;

                    foreach (RevisionInfo revInfo in revInfoList)
                    {
                        string cacheFilePath = info.Cache.GetFilePath(
                            repSpec.Server, revInfo.RepId, revInfo.Id);

                        // A revision already in the cache counts toward the prefetch size but not
                        // toward the downloaded size, and it is not checked against the cache
                        // limit.
                        if (File.Exists(cacheFilePath))
                        {
                            sizeToDownload += revInfo.Size;
                            continue;
                        }

                        // Checked before each new download. The break only leaves the current
                        // repository's list, so the next repository's files still reach this
                        // check.
                        if (info.Cache.GetTotalSizeInBytes() >= info.CacheUsageLimit)
                            break;

                        sizeToDownload += revInfo.Size;
                        sizeDownloaded += revInfo.Size;

                        // The parent folder of the cache path must exist before the downloader
                        // writes to it.
                        string dir = GetParentWinFspPath.Get(
                            cacheFilePath.AsSpan()).ToString();

                        if (!Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        info.FileDownloader.Download(
                            repSpec.Server, revInfo.RepId, revInfo.Id, revInfo.Size,
                            revInfo.Hash, revInfo.Type, cacheFilePath);
                    }

                    mLog.DebugFormat(
                        "Downloading from {0} {1}.",
                        repSpec, SizeConverter.ConvertToSizeString(sizeDownloaded));

                    // Called once per repository, after every Download call for that repository
                    // has been made.
                    info.FileDownloader.DownloadAll();

                    mLog.DebugFormat(
                        "Prefetch size {0} in {1} ms. Downloaded from {2} {3}.",
                        SizeConverter.ConvertToSizeString(sizeToDownload),
                        Environment.TickCount - tStep,
                        repSpec,
                        SizeConverter.ConvertToSizeString(sizeDownloaded));

                    totalSizeToDownload += sizeToDownload;
                    totalSizeDownloaded += sizeDownloaded;
                }

                mLog.DebugFormat(
                    "Total prefetch size {0} in {1} ms. Actually downloaded from server {2}.",
                    SizeConverter.ConvertToSizeString(totalSizeToDownload),
                    Environment.TickCount - t1,
                    SizeConverter.ConvertToSizeString(totalSizeDownloaded));
            }
            catch (Exception ex)
            {
                mLog.Error("Error: " + ex.Message);
                mLog.Debug("StackTrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Breadth-first walk from rootNode that collects the Controlled info of files. Items with
        /// no ControlledInfo are skipped, and for directories this means their subtree is never
        /// visited. Checked-out files are left out, and directories with no children are not
        /// enqueued. The root itself is never added.
        /// </summary>
        private static void FillFiles(
            Tree.Node rootNode,
            List<Tree.Node.Controlled> controlledFiles)
        {
            if (rootNode.GetChildrenCount() == 0)
                return;

            Queue<Tree.Node> q = new Queue<Node>();
            q.Enqueue(rootNode);

            while (q.Count > 0)
            {
                Tree.Node node = q.Dequeue();
                List<Tree.Node> children = node.GetChildrenCopy();

                // A node may return no children list at all, and it is then treated like an empty
                // directory.
                if (children == null)
                    continue;

                foreach (Tree.Node child in children)
                {
                    Tree.Node.Controlled controlledInfo = child.ControlledInfo;

                    if (controlledInfo == null)
                        continue;

                    if (!child.IsDirectory())
                    {
                        if (controlledInfo.IsCheckedOut)
                            continue;

                        controlledFiles.Add(controlledInfo);
                        continue;
                    }

                    if (child.GetChildrenCount() == 0)
                        continue;

                    q.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Takes files in the given ascending-size order while the running total stays within
        /// maxSizeToDownload, and skips zero-length files. It stops at the first file that would
        /// exceed the budget. Example: sizes 10, 20, 30 and 40 with a budget of 65 take 10, 20 and
        /// 30 (total 60), because 60 + 40 = 100 &gt; 65. Each repository's list is then sorted by
        /// descending size, so that group becomes 30, 20, 10.
        /// </summary>
        private static Dictionary<RepositorySpec, List<RevisionInfo>>
            GetFileRevisionToDownloadByRepSpec(
                List<Tree.Node.Controlled> controlledFiles,
                long maxSizeToDownload)
        {
            Dictionary<RepositorySpec, List<RevisionInfo>> toDownloadDict =
                new Dictionary<RepositorySpec, List<RevisionInfo>>();

            long currentSize = 0;
            foreach (Tree.Node.Controlled controlledFile in controlledFiles)
            {
                long fileLength = controlledFile.RevInfo.Size;

                if (fileLength == 0)
                    continue;

                if (currentSize + fileLength > maxSizeToDownload)
                    break;

                if (!toDownloadDict.TryGetValue(
                    controlledFile.RepSpec, out List<RevisionInfo> revInfoList))
                {
                    revInfoList = new List<RevisionInfo>();
                    toDownloadDict.Add(controlledFile.RepSpec, revInfoList);
                }

                revInfoList.Add(controlledFile.RevInfo);
                currentSize += fileLength;
            }

            foreach (List<RevisionInfo> revInfoList in toDownloadDict.Values)
                revInfoList.Sort(
                    Comparer<RevisionInfo>.Create(
                        (a, b) => { return b.Size.CompareTo(a.Size); }));

            return toDownloadDict;
        }

        /// <summary>
        /// Orders by ascending revision size and places nulls after all non-null entries.
        /// </summary>
        private class ControlledFileSizeComparer
            : IComparer<Tree.Node.Controlled>
        {
            int IComparer<Tree.Node.Controlled>.Compare(
                Tree.Node.Controlled x, Tree.Node.Controlled y)
            {
                if (x == y) return 0;
                if (x == null) return 1;
                if (y == null) return -1;

                return x.RevInfo.Size.CompareTo(y.RevInfo.Size);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("InitialUpdateStrategy");
    }
}
