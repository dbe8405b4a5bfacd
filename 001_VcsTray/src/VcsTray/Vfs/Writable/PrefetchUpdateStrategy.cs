/*
 * Prefetches revision contents into the local revision cache for controlled files under one path
 * of the in-memory tree that match a set of filter rules. Run finds that subtree and collects the
 * matching nodes. It skips uncontrolled, checked-out and already-cached ones. For each remaining
 * revision it works out the destination file under the repository's cache folder, creates the
 * revision folder when needed and hands it to the downloader, then calls DownloadAll once after
 * the loop. A per-repository set of existing folder names, built lazily from one directory
 * listing, saves a filesystem check for each revision, and any exception is logged and swallowed,
 * so callers get no failure signal.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.LogWrapper;
using VcsTray.Vfs.Writable.Tree;
using static VcsTray.Vfs.Writable.Tree.WalkTree;

namespace VcsTray.Vfs.Writable
{
    class PrefetchUpdateStrategy
    {
        internal static void Run(
            Node rootNode,
            string prefetchBasePath,
            string[] prefetchRequests,
            IUpdateFileCache cache,
            IUpdateFileDownloader fileDownloader)
        {
            // Tick count in milliseconds, taken before any work, so the elapsed time logged after
            // DownloadAll covers the whole run.
            int start = Environment.TickCount;

            int totalToDownload = 0;
            int totalToSkip = 0;
            long totalSizeToDownload = 0;

            try
            {
                // A base path missing from the tree ends the run with a warning and nothing handed
                // to the downloader.
                Node branchNode = Find(rootNode, prefetchBasePath);
                if (branchNode == null)
                {
                    mLog.WarnFormat("Was asked to prefetch revisions from a path " +
                                    "that doesn't exist: '{0}'", prefetchBasePath);
                    return;
                }

                if (mLog.IsDebugEnabled())
                {
                    mLog.DebugFormat("Start processing for basepath '{0}' with requests '{1}'",
                        prefetchBasePath, string.Join(", ", prefetchRequests));
                }

                // Each request string becomes one filter rule; the comparer, comparison and case
                // flag come from PathHelper, so matching follows the file system's case rules.
                var filter = new Filter(
                    PathHelper.GetPathComparer(),
                    PathHelper.GetPathComparison(),
                    PathHelper.IsCaseInsensitiveFs());

                foreach (var prefetchRequest in prefetchRequests)
                    filter.AddRule(prefetchRequest);

                var nodesToProcess = FindControlledFilesMatches(branchNode, filter);

                var fsReader = new FsReader();

                // One folder-name set per repository, keyed with the comparer below, so specs with
                // the same name and servers differing only in case share one entry.
                var repositoryDirsCaches =
                    new Dictionary<RepositorySpec, HashSet<string>>(
                        new RepositorySpecEqualityComparer());

                foreach (var node in nodesToProcess)
                {
                    var nodeControlledInfo = node.ControlledInfo;

                    // Nodes without controlled info are passed over without being counted in
                    // either total.
                    if (nodeControlledInfo == null)
                        continue;

                    // Checked-out files are counted as skipped and never reach the downloader.
                    if (nodeControlledInfo.IsCheckedOut)
                    {
                        totalToSkip++;
                        continue;
                    }

                    var revInfo = nodeControlledInfo.RevInfo;
                    var repSpec = nodeControlledInfo.RepSpec;

                    // A revision already held by the cache for this server and repository id is
                    // counted as skipped.
                    if (cache.ContainsRevision(repSpec.Server, revInfo.RepId, revInfo.Id))
                    {
                        totalToSkip++;
                        continue;
                    }

                    string repositoryPath = cache.GetRepositoryPath(
                        repSpec.Server, revInfo.RepId);

                    // The first revision seen for a repository lists its folder once; later
                    // revisions of the same repository reuse that set.
                    if (!repositoryDirsCaches.TryGetValue(repSpec, out var dirChecker))
                    {
                        dirChecker = InitRepositoryDirsCache(repositoryPath, fsReader);
                        repositoryDirsCaches.Add(repSpec, dirChecker);
                    }

                    string revFileName = cache.GetRevisionFileNameAndFolderName(
                        revInfo.Id, out string revDirName);

                    // Example: two revisions map to the same folder name; the first creates the
                    // folder and records it, and the second finds it in the set and skips the
                    // create. The set ignores case, so names differing only by case count as
                    // present.
                    if (!dirChecker.Contains(revDirName))
                    {
                        Directory.CreateDirectory(Path.Combine(repositoryPath, revDirName));
                        dirChecker.Add(revDirName);
                    }

                    string destinationPath = Path.Combine(repositoryPath, revDirName, revFileName);

                    // Totals cover only revisions handed to the downloader; the size comes from
                    // revision metadata, not from the file system.
                    totalToDownload++;
                    totalSizeToDownload += revInfo.Size;

                    var fileInfo = new DownloadFileInfo(
                        repSpec.Server,
                        revInfo.RepId,
                        revInfo.Id,
                        revInfo.Size,
                        revInfo.Hash,
                        revInfo.Type,
                        false,
                        destinationPath,
                        false);

                    // Revisions are handed over one at a time; DownloadAll after the loop is
                    // called once for the whole batch.
                    fileDownloader.Download(fileInfo);
                }

                mLog.DebugFormat(
                    "Downloading {0} revisions (skipped {1}) for a total size of {2}",
                    totalToDownload,
                    totalToSkip,
                    SizeConverter.ConvertToSizeString(totalSizeToDownload));

                fileDownloader.DownloadAll();

                mLog.DebugFormat(
                    "Downloaded {0} in {1}.",
                    SizeConverter.ConvertToSizeString(totalSizeToDownload),
                    TimeSpan.FromMilliseconds(Environment.TickCount - start));
            }
            catch (Exception e)
            {
                // An exception at any step, including folder creation, ends the loop early; the
                // message is logged as an error and the stack trace only at debug level.
                mLog.ErrorFormat("There was an error prefetching files: {0}", e.Message);

                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// Builds a case-insensitive set of the entry names found directly under the repository
        /// cache folder. A null listing yields an empty set, so Run creates each revision folder
        /// the first time it needs it.
        /// </summary>
        static HashSet<string> InitRepositoryDirsCache(string repositoryPath, FsReader fsReader)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var children = fsReader.GetNodes(repositoryPath);

            if (children == null)
                return result;

            foreach (var childNode in children)
            {
                result.Add(childNode.Name);
            }

            return result;
        }

        /// <summary>
        /// Two specs are equal when they are the same reference, or when their names match
        /// ordinally and case-sensitively and their servers match ignoring case.
        /// </summary>
        class RepositorySpecEqualityComparer : IEqualityComparer<RepositorySpec>
        {
            bool IEqualityComparer<RepositorySpec>.Equals(RepositorySpec x, RepositorySpec y)
            {
                if (ReferenceEquals(x, y))
                    return true;

                if (!x.Name.Equals(y.Name))
                    return false;

                return x.Server.Equals(y.Server, StringComparison.OrdinalIgnoreCase);
            }

            int IEqualityComparer<RepositorySpec>.GetHashCode(RepositorySpec obj)
            {
                // Hashing only the name keeps specs whose servers differ just in case in the same
                // bucket, which matches Equals.
                return obj.Name.GetHashCode();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("PrefetchUpdateStrategy");
    }
}
