/*
 * Writes selected diff entries to an output directory as a file tree. Each ClientDiff whose status
 * is enabled in DiffSelectedUserChanges is mapped from its repository path to a path under the
 * output directory. A directory entry is created at once, while a file entry gets its parent
 * directory created and is queued on a shared FileDownloader. DownloadDifferences then runs every
 * queued download and throws on the first file that reported an error. Item handlers are cached
 * per mount point, so each mount asks the connection for one only once.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Interfaces;

using Codice.Client.Commands;
using Mount = Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Differences
{
    public class DiffDownloader
    {
        /// <summary>
        /// Holds one item handler per mount point id and requests a new one from the connection the
        /// first time a mount is seen.
        /// </summary>
        class ItemHandlerCache
        {
            internal IItemHandler Get(
                Mount.MountPointWithPath mountPoint)
            {
                IItemHandler result;

                if (!mItemHandlers.TryGetValue(mountPoint.Id, out result))
                {
                    result = CmConnection.Get().GetItemHandler(
                        mountPoint.RepSpec.Server);
                    mItemHandlers[mountPoint.Id] = result;
                }

                return result;
            }

            Dictionary<Mount.MountPointId, IItemHandler> mItemHandlers =
                new Dictionary<Mount.MountPointId, IItemHandler>();
        }

        public DiffDownloader(
            string outputDir,
            DiffSelectedUserChanges selectedChanges)
        {
            mOuptutDir = outputDir;
            mSelectedChanges = selectedChanges;
            mItemHandlerCache = new ItemHandlerCache();
        }

        /// <summary>
        /// Every file is queued before DownloadAll runs, and errors are checked only after
        /// DownloadAll returns.
        /// </summary>
        public void DownloadDifferences(List<ClientDiff> diffs)
        {
            foreach (ClientDiff diff in diffs)
                DownloadDifference(diff);

            mDownloader.DownloadAll();

            CheckErrors();
        }

        /// <summary>
        /// Throws an exception carrying the error text of the first downloaded file whose error is
        /// not empty.
        /// </summary>
        void CheckErrors()
        {
            foreach (DownloadFileInfo downloadedFile in mDownloader.GetDownloadedFileInfos())
            {
                if (string.IsNullOrEmpty(downloadedFile.error))
                    continue;

                throw new Exception(downloadedFile.error);
            }
        }

        /// <summary>
        /// Entries without a mount or diff data are skipped, and so are entries whose status is not
        /// selected. Directories are created directly rather than downloaded.
        /// </summary>
        void DownloadDifference(ClientDiff diff)
        {
            if (diff == null || diff.Mount == null || diff.Diff == null)
                return;

            if (!IsNeeded(diff.Diff.Status))
                return;

            string path = GetPath(diff.Diff.Path);

            if (diff.Diff.IsDirectory)
            {
                DownloadDirectory(path);
                return;
            }

            DownloadDirectory(Path.GetDirectoryName(path));

            mDownloader.Download(
                diff.Mount.RepSpec.Server,
                diff.Diff.RevInfo.RepId,
                diff.Diff.RevInfo.Id,
                diff.Diff.RevInfo.Size,
                diff.Diff.RevInfo.Hash,
                diff.Diff.RevInfo.Type,
                path,
                mItemHandlerCache.Get(diff.Mount));
        }

        /// <summary>
        /// Any status other than Added, Changed or Moved is never downloaded.
        /// </summary>
        bool IsNeeded(Difference.DiffNodeStatus diffNodeStatus)
        {
            switch (diffNodeStatus)
            {
                case Difference.DiffNodeStatus.Added:
                    return mSelectedChanges.bAdded;
                case Difference.DiffNodeStatus.Changed:
                    return mSelectedChanges.bChanged;
                case Difference.DiffNodeStatus.Moved:
                    return mSelectedChanges.bMoved;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Creates each directory at most once. The dictionary uses the platform path comparer, so
        /// paths that comparer treats as equal are created only once.
        /// </summary>
        void DownloadDirectory(string path)
        {
            if (mDownloadedDirectories.ContainsKey(path))
                return;

            BaseServices.CreateDirectory(path);

            mDownloadedDirectories[path] = null;
        }

        /// <summary>
        /// Maps a repository path onto the output directory, using the local directory separator.
        /// </summary>
        string GetPath(string cmPath)
        {
            return WorkspacePath.GetWorkspacePathFromCmPath(
                mOuptutDir, cmPath, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// A single downloader is shared by all queued files, with its pool size taken from the
        /// client configuration.
        /// </summary>
        FileDownloader mDownloader = new FileDownloader(
            ClientConfig.Get().GetDownloadPoolSize(),
            false, true, null);

        Dictionary<string, object> mDownloadedDirectories =
            new Dictionary<string, object>(PathHelper.GetPathComparer());

        ItemHandlerCache mItemHandlerCache;
        string mOuptutDir;
        DiffSelectedUserChanges mSelectedChanges;
    }
}
