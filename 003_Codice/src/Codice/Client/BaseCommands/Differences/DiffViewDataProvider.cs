/*
 * Caches, per server and repository, the local temp files and child listings that a diff view
 * needs for repository revisions. DownloadFile either writes a metadata file at once for binary
 * types the diff cannot show, or queues the content on a shared FileDownloader. DownloadAll then
 * runs the queue and records each result (path, error message or purged flag) in the
 * RepDownloadedInfo of that server and repository, from which GetDownloadedFile returns a path or
 * throws. Every temp path is recorded in a shared list, and Clear resets the caches while holding
 * those files back for deletion on the next Clear.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands.Download;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Differences
{
    public class DiffViewDataProvider : IDiffViewDataProvider
    {
        /// <summary>
        /// Returns without work when rev is null or a path is already stored for its revision id;
        /// otherwise the content is either written now as metadata or only queued, becoming
        /// readable after DownloadAll.
        /// </summary>
        public void DownloadFile(
            IPreviewGeneratorFactory previewGeneratorFactory,
            RepositorySpec repSpec,
            RevisionInfo rev,
            EnumRevisionType dataType,
            string ext)
        {
            if (rev == null)
                return;

            RepDownloadedInfo repDownloadedInfo = GetRepDownloadedInfo(
                repSpec.Server, rev.RepId, mDownloadedInfoByRep);

            // Only a stored path counts here, so a revision whose earlier download failed or was
            // reported purged is queued again.
            if (repDownloadedInfo.IsFileContentAvailable(rev.Id))
                return;

            // The file registered for this revision holds changeset, size, owner name and
            // timestamp instead of content, so it is available immediately without DownloadAll;
            // AddFileContent also drops any earlier error for the revision.
            if (IsDiffUnsuportedBinType.Check(previewGeneratorFactory, dataType, ext))
            {
                string result = GetTmpFile(ext, mTmpFiles);
                WriteBinaryProperties(repSpec.Server, rev, result);
                repDownloadedInfo.AddFileContent(rev.Id, result);
                return;
            }

            DownloadFileContent(repSpec.Server, rev, ext);
        }

        /// <summary>
        /// The order matters: ProcessDownloads can only move results that the downloader has
        /// finished, and until it runs GetDownloadedFile throws the not-downloaded message for
        /// queued revisions.
        /// </summary>
        public void DownloadAll()
        {
            mDownloader.DownloadAll();
            ProcessDownloads(mDownloader, mDownloadedInfoByRep);
        }

        /// <summary>
        /// The temp list is copied and emptied under its own lock so that new files created
        /// concurrently go into the fresh list. Item handlers and the empty-file path survive a
        /// Clear.
        /// </summary>
        public void Clear()
        {
            List<string> tmpFilesToDelete;

            lock (mTmpFiles)
            {
                tmpFilesToDelete = new List<string>(mTmpFiles);
                mTmpFiles.Clear();
            }

            lock (mDownloadedInfoByRep)
            {
                mDownloadedInfoByRep.Clear();
            }

            lock (mXlinkDataFileByData)
            {
                mXlinkDataFileByData.Clear();
            }

            // Deletion lags one call: files created before this Clear are parked, and the files
            // parked by the previous Clear are deleted now, outside all locks. For example, file A
            // created, Clear #1 parks A, Clear #2 deletes A.
            List<string> currentDelayedDeleted;

            lock (mDeletionLock)
            {
                currentDelayedDeleted = mDelayedFilesToDelete;
                mDelayedFilesToDelete = tmpFilesToDelete;
            }

            BaseServices.DeleteTmpFiles(currentDelayedDeleted);
        }

        /// <summary>
        /// A null revision maps to one shared zero-length temp file, so an absent side still has a
        /// readable path; otherwise RepDownloadedInfo.GetFile returns the path or throws.
        /// </summary>
        public string GetDownloadedFile(RepositorySpec repSpec, RevisionInfo rev)
        {
            if (rev == null)
                return GetEmptyFile();

            RepDownloadedInfo repDownloadedInfo = GetRepDownloadedInfo(
                repSpec.Server, rev.RepId, mDownloadedInfoByRep);

            return repDownloadedInfo.GetFile(rev.Id);
        }

        /// <summary>
        /// Lists the local file-system entries under path, copying name, protection and the
        /// directory flag, with -1 in the two numeric slots. Results are not cached, and any
        /// exception yields the shared empty array.
        /// </summary>
        internal ChildItem[] GetLocalChildren(string path)
        {
            try
            {
                FsReader reader = new FsReader();
                var fsNodes = reader.GetNodes(path);

                ChildItem[] items = new ChildItem[fsNodes.Count];

                for (int i = 0; i < fsNodes.Count; i++)
                {
                    var fsNode = fsNodes[i];
                    items[i] = new
                        ChildItem(
                            fsNode.Name,
                            -1,
                            -1,
                            fsNode.Protection);

                    items[i].IsDirectory = fsNode.IsDir;
                }

                return items;
            }
            catch
            {
                return mEmptyChildrenItems;
            }
        }

        /// <summary>
        /// Children are fetched from the server's item handler on the first request for a revision
        /// id and cached in RepDownloadedInfo until Clear; later calls return the cached array.
        /// </summary>
        internal ChildItem[] GetChildren(RepositorySpec repSpec, RevisionInfo rev)
        {
            if (rev == null)
                return mEmptyChildrenItems;

            RepDownloadedInfo repDownloadedInfo = GetRepDownloadedInfo(
                repSpec.Server, rev.RepId, mDownloadedInfoByRep);

            ChildItem[] childItems;
            if (repDownloadedInfo.TryGetChildren(rev.Id, out childItems))
                return childItems;

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
            IItemHandler iItemHandler = CmConnection.Get().GetItemHandler(repSpec.Server);

            childItems = iItemHandler.GetRevisionChildren(repInfo.Id, rev.Id);
            repDownloadedInfo.SetChildren(rev.Id, childItems);

            return childItems;
        }

        /// <summary>
        /// Writes the xlink text to a UTF-16 temp file with the .xlink extension and caches the
        /// path by the text, so identical data reuses one file. The lock is not held while writing,
        /// so two callers with the same text may each create a file; the later assignment is the
        /// one cached, and both files are tracked for deletion.
        /// </summary>
        internal string GetXlinkData(string xlinkData)
        {
            string xlinkFile;
            lock (mXlinkDataFileByData)
            {
                if (mXlinkDataFileByData.TryGetValue(xlinkData, out xlinkFile))
                    return xlinkFile;
            }

            xlinkFile = GetTmpFile(".xlink", mTmpFiles);
            using (StreamWriter sw = new StreamWriter(
                xlinkFile, false, Encoding.Unicode))
            {
                sw.Write(xlinkData);
            }

            lock (mXlinkDataFileByData)
            {
                mXlinkDataFileByData[xlinkData] = xlinkFile;
            }

            return xlinkFile;
        }

        /// <summary>
        /// Targets a new temp file with the caller's extension; the request is only queued on the
        /// downloader with the per-server item handler, and its result is picked up by
        /// ProcessDownloads.
        /// </summary>
        internal void DownloadFileContent(string server, RevisionInfo rev, string extension)
        {
            DownloadFileInfo fileInfo = new DownloadFileInfo(
                server,
                rev.RepId,
                rev.Id,
                rev.Size,
                rev.Hash,
                rev.Type,
                false,
                GetTmpFile(extension, mTmpFiles),
                false);

            fileInfo.bWriteSymlinkContentToFile = true;

            mDownloader.Download(server, rev.RepId, fileInfo, GetItemHandler(server));
        }

        /// <summary>
        /// True only after DownloadAll has processed a download that came back purged; a null
        /// revision gives false.
        /// </summary>
        internal bool IsPurgedFile(RepositorySpec repSpec, RevisionInfo revision)
        {
            if (revision == null)
                return false;

            RepDownloadedInfo repDownloadedInfo = GetRepDownloadedInfo(
                repSpec.Server, revision.RepId, mDownloadedInfoByRep);

            return repDownloadedInfo.IsPurgedFileContent(revision.Id);
        }

        /// <summary>
        /// One handler per server name, with keys compared case-insensitively; the lock is held
        /// during creation so a name is added only once.
        /// </summary>
        IItemHandler GetItemHandler(string server)
        {
            lock (mItemHandlers)
            {
                IItemHandler serverItemHandler;
                if (mItemHandlers.TryGetValue(server, out serverItemHandler))
                    return serverItemHandler;

                serverItemHandler = CmConnection.Get().GetItemHandler(server);
                mItemHandlers.Add(server, serverItemHandler);

                return serverItemHandler;
            }
        }

        /// <summary>
        /// Created lazily on first use and never added to mTmpFiles, so Clear does not delete it
        /// and later calls reuse the same path.
        /// </summary>
        string GetEmptyFile()
        {
            if (mEmptyFilePath != null)
                return mEmptyFilePath;

            mEmptyFilePath = BaseServices.GetTmpFilePath();

            using (File.Create(mEmptyFilePath))
            {
            }

            return mEmptyFilePath;
        }

        /// <summary>
        /// GetAndClearDownloadedFileInfos drains the downloader, so each result is routed once to
        /// the RepDownloadedInfo for its server and repository.
        /// </summary>
        static void ProcessDownloads(
            FileDownloader downloader,
            ConcurrentDictionary<RepositoryKey, RepDownloadedInfo> downloadedInfoByRep)
        {
            List<DownloadFileInfo> downloadedFileInfos =
                downloader.GetAndClearDownloadedFileInfos();

            foreach (DownloadFileInfo info in downloadedFileInfos)
            {
                RepDownloadedInfo repDownloadedInfo = GetRepDownloadedInfo(
                    info.Server, info.RepId, downloadedInfoByRep);

                repDownloadedInfo.AddDownloadedFile(info);
            }
        }

        static void WriteBinaryProperties(
            string server,
            RevisionInfo rev,
            string result)
        {
            DiffViewLocalBinaryMetadataProvider.WriteBinaryProperties(
                rev.Changeset.ToString(),
                rev.Size,
                UserInfo.Get().GetNameFromSeidOnServer(server, rev.Owner),
                rev.LocalTimeStamp,
                result);
        }

        /// <summary>
        /// The path is recorded before any file exists at it, so every temp file a caller writes
        /// there is covered by Clear.
        /// </summary>
        static string GetTmpFile(string extension, List<string> tmpFiles)
        {
            string file = BaseServices.GetTmpFilePathWithExtension(extension);

            lock (tmpFiles)
            {
                tmpFiles.Add(file);
            }

            return file;
        }

        /// <summary>
        /// GetOrAdd creates the per-repository state on first access, with keys matched by
        /// RepositoryKeyComparer.
        /// </summary>
        static RepDownloadedInfo GetRepDownloadedInfo(
            string server,
            RepId repId,
            ConcurrentDictionary<RepositoryKey, RepDownloadedInfo> downloadedInfoByRep)
        {
            return downloadedInfoByRep.GetOrAdd(
                new RepositoryKey(server, repId),
                key => new RepDownloadedInfo());
        }

        /// <summary>
        /// Per-repository state keyed by revision id: stored paths, error messages, child listings
        /// and purged ids, all guarded by mSyncLock.
        /// </summary>
        class RepDownloadedInfo
        {
            internal bool IsFileContentAvailable(long revId)
            {
                lock (mSyncLock)
                {
                    return mFilePathsByRevId.ContainsKey(revId);
                }
            }

            internal bool IsPurgedFileContent(long revId)
            {
                lock (mSyncLock)
                {
                    return mPurgedFiles.Contains(revId);
                }
            }

            internal void AddFileContent(long revId, string file)
            {
                lock (mSyncLock)
                {
                    mFilePathsByRevId[revId] = file;
                    mDownloadedFileErrorByRevId.Remove(revId);
                }
            }

            /// <summary>
            /// Three outcomes: success stores the path and drops any error; purged records the id
            /// and stores no error; otherwise the error message is stored and then logged outside
            /// the lock. Entries are keyed by RequestedRevId, while the message quotes
            /// RevIdToDownload.
            /// </summary>
            internal void AddDownloadedFile(DownloadFileInfo fileInfo)
            {
                string errorMessage;

                lock (mSyncLock)
                {
                    if (fileInfo.IsCorrect)
                    {
                        mFilePathsByRevId[fileInfo.RequestedRevId] = fileInfo.outputfile;
                        mDownloadedFileErrorByRevId.Remove(fileInfo.RequestedRevId);
                        return;
                    }

                    if (fileInfo.bIsPurged) {
                        mPurgedFiles.Add(fileInfo.RequestedRevId);
                        return;
                    }

                    errorMessage = BuildErrorMessage(fileInfo);
                    mDownloadedFileErrorByRevId[fileInfo.RequestedRevId] = errorMessage;
                }

                mLog.ErrorFormat(errorMessage);
            }

            internal bool TryGetChildren(long revId, out ChildItem[] children)
            {
                lock (mSyncLock)
                {
                    return mChildrenByRevId.TryGetValue(revId, out children);
                }
            }

            internal void SetChildren(long revId, ChildItem[] children)
            {
                lock (mSyncLock)
                {
                    mChildrenByRevId[revId] = children;
                }
            }

            /// <summary>
            /// A stored path wins over an older error. A revision with an error throws that
            /// message; a revision never downloaded, or only reported purged, throws the localized
            /// not-downloaded message formatted with revId.
            /// </summary>
            internal string GetFile(long revId)
            {
                lock (mSyncLock)
                {
                    string file;
                    if (mFilePathsByRevId.TryGetValue(revId, out file))
                        return file;

                    string errorMessage;
                    if (mDownloadedFileErrorByRevId.TryGetValue(revId, out errorMessage))
                        throw new Exception(errorMessage);
                }

                throw new Exception(string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.DiffNotDownloadedRevision),
                    revId));
            }

            static string BuildErrorMessage(
                DownloadFileInfo fileInfo)
            {
                return string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CannotDownloadRevision),
                    fileInfo.RevIdToDownload,
                    fileInfo.error);
            }

            readonly Dictionary<long, string> mFilePathsByRevId =
                new Dictionary<long, string>();

            readonly Dictionary<long, string> mDownloadedFileErrorByRevId =
                new Dictionary<long, string>();

            readonly Dictionary<long, ChildItem[]> mChildrenByRevId =
                new Dictionary<long, ChildItem[]>();

            /// <summary>
            /// A list, so an id reported purged twice appears twice; Contains is unaffected.
            /// </summary>
            readonly List<long> mPurgedFiles =
                new List<long>();

            readonly object mSyncLock = new object();
        }

        /// <summary>
        /// Every path returned by GetTmpFile since the last Clear; the list is also its own lock
        /// object.
        /// </summary>
        readonly List<string> mTmpFiles = new List<string>();

        readonly object mDeletionLock = new object();

        /// <summary>
        /// Files parked by the last Clear, waiting for the next one; swapped only under
        /// mDeletionLock.
        /// </summary>
        List<string> mDelayedFilesToDelete = new List<string>();

        readonly Dictionary<string, IItemHandler> mItemHandlers =
            new Dictionary<string, IItemHandler>(StringComparer.OrdinalIgnoreCase);

        readonly ConcurrentDictionary<RepositoryKey, RepDownloadedInfo> mDownloadedInfoByRep =
            new ConcurrentDictionary<RepositoryKey, RepDownloadedInfo>(
                RepositoryKeyComparer.Default);

        readonly Dictionary<string, string> mXlinkDataFileByData = new Dictionary<string, string>();
        string mEmptyFilePath = null;
        /// <summary>
        /// The pool size comes from the client configuration; downloads queued here run on
        /// DownloadAll.
        /// </summary>
        readonly FileDownloader mDownloader = new FileDownloader(
            ClientConfig.Get().GetDownloadPoolSize(), false, true, null);

        /// <summary>
        /// Shared and returned to callers, so it is the same instance for every empty result.
        /// </summary>
        static ChildItem[] mEmptyChildrenItems = new ChildItem[0];
        static ILog mLog = LogManager.GetLogger("DiffViewDataProvider");
    }
}
