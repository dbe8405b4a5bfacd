/*
 * Routes each requested file to a DownloadQueue for its server and repository, creating queues
 * lazily and caching them, failures included. DownloadAll drives two passes. First every queue is
 * flushed and asked for other sources of files it could not find, and those files are downloaded
 * again from those sources. Then every queue is flushed again, and anything still missing becomes
 * a per-file error or an exception. The result accessors gather across all cached queues.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Download
{
    public class FileDownloader
    {
        protected readonly IDownloadActions mDownloadActions;
        /// <summary>
        /// Serialises queue creation so that only one queue is built per server and repository.
        /// </summary>
        protected readonly object mCreationQueuesLock = new object();

        /// <summary>
        /// Read in this class only when a queue is built, where it is passed to the Downloader.
        /// </summary>
        protected volatile bool mbStopOnException;

        protected readonly DownloadQueuesCache mQueues = new DownloadQueuesCache();
        readonly short mDownloadThreadsCountPerRepository;
        readonly bool mbWriteSymlinks;
        /// <summary>
        /// One instance is shared by every queue built here. A request not to ask again, or a
        /// volume marked not found, therefore applies across all repositories of this downloader.
        /// </summary>
        readonly ExternalData.RequestExternalDataPath mRequestExternalDataPath =
            new ExternalData.RequestExternalDataPath();

        public FileDownloader(
            short downloadThreadsCountPerRepository,
            bool bStopOnException,
            bool bWriteSymlinks,
            IDownloadActions downloadActions)
        {
            mbStopOnException = bStopOnException;
            mDownloadThreadsCountPerRepository = downloadThreadsCountPerRepository;
            mbWriteSymlinks = bWriteSymlinks;
            mDownloadActions = downloadActions;
        }

        public void Download(
            string server, RepId repId,
            long revId, long size, HashInfo hashInfo,
            EnumRevisionType dataType,
            string outputfile,
            IItemHandler itemHandler)
        {
            Download(
                server, repId, revId, size, hashInfo, dataType,
                outputfile, itemHandler, null);
        }

        public void Download(
            string server, RepId repId,
            long revId, long size, HashInfo hashInfo,
            EnumRevisionType dataType,
            string outputfile,
            IItemHandler itemHandler,
            IDataDecryptor decryptor)
        {
            // The existence of outputfile is checked now and passed into the file info.
            DownloadFileInfo fileInfo = new DownloadFileInfo(
                server, repId,
                revId, size, hashInfo,
                dataType, false, outputfile,
                BaseServices.FileExists(outputfile));

            Download(server, repId, fileInfo, itemHandler, decryptor);
        }

        public void Download(
            string server, RepId repId, DownloadFileInfo fileInfo,
            IItemHandler itemHandler)
        {
            Download(server, repId, fileInfo, itemHandler, null);
        }

        public void Download(
            string server, RepId repId, DownloadFileInfo fileInfo,
            IItemHandler itemHandler, IDataDecryptor decryptor)
        {
            // Throws the stored exception if building a queue for this server and repository
            // failed earlier.
            DownloadQueue queue = GetQueue(server, repId, itemHandler, decryptor);

            queue.DownloadFile(fileInfo);
        }

        /// <summary>
        /// Pass one allows missing files and collects other sources; if none turn up, the queues
        /// stay flushed and nothing more is done. Otherwise the missing files are queued again
        /// against their sources, and a second flush marks anything still missing as an error.
        /// </summary>
        public void DownloadAll()
        {
            List<DownloadMissingFilesDataSource> missingSources =
                FlushAllQueuesAllowingMissingFiles();

            if (missingSources.Count == 0)
                return;

            DownloadMissingFiles(missingSources);

            // The snapshot here is taken after DownloadMissingFiles, so queues created for the
            // other sources are flushed too.
            FlushAllQueuesDisallowingMissingFiles();
        }

        public List<string> GetDownloadedFiles()
        {
            List<string> downloadedFiles = new List<string>();

            foreach (DownloadQueue queue in mQueues.GetAvailableQueuesCopy())
                downloadedFiles.AddRange(queue.GetDownloadedFiles());

            return downloadedFiles;
        }

        public List<DownloadFileInfo> GetDownloadedFileInfos()
        {
            List<DownloadFileInfo> downloadedFileInfo = new List<DownloadFileInfo>();

            foreach (DownloadQueue queue in mQueues.GetAvailableQueuesCopy())
                downloadedFileInfo.AddRange(queue.GetDownloadedFileInfos());

            return downloadedFileInfo;
        }

        public List<DownloadFileInfo> GetAndClearDownloadedFileInfos()
        {
            List<DownloadFileInfo> downloadedFileInfo = new List<DownloadFileInfo>();

            foreach (DownloadQueue queue in mQueues.GetAvailableQueuesCopy())
            {
                downloadedFileInfo.AddRange(
                    queue.GetAndClearDownloadedFileInfos());
            }

            return downloadedFileInfo;
        }

        List<DownloadMissingFilesDataSource> FlushAllQueuesAllowingMissingFiles()
        {
            List<DownloadMissingFilesDataSource> allMissingSources =
                new List<DownloadMissingFilesDataSource>();

            foreach (DownloadQueue queue in mQueues.GetAvailableQueuesCopy())
            {
                // Each queue is flushed, dispatching its last batch and waiting on its pool,
                // before it is asked for missing files.
                queue.Flush();

                List<DownloadMissingFilesDataSource> missingSources =
                    queue.GetMissingFileSources();

                // GetMissingFileSources returns null when nothing was missing.
                if (missingSources == null ||
                    missingSources.Count == 0)
                    continue;

                allMissingSources.AddRange(missingSources);
            }

            return allMissingSources;
        }

        void DownloadMissingFiles(
            List<DownloadMissingFilesDataSource> missingSources)
        {
            foreach (DownloadMissingFilesDataSource missingSource in missingSources)
            {
                // Each source server gets its own item handler, and Download may create a new
                // queue for that server and repository.
                IItemHandler itemHandler = CmConnection.Get()
                    .GetItemHandler(missingSource.Server);

                foreach (DownloadFileInfo missingFile in missingSource.Files)
                {
                    Download(
                        missingSource.Server,
                        missingSource.RepId,
                        missingFile,
                        itemHandler);
                }
            }
        }

        void FlushAllQueuesDisallowingMissingFiles()
        {
            foreach (DownloadQueue queue in mQueues.GetAvailableQueuesCopy())
            {
                queue.Flush();

                queue.SetMissingFilesAsErrors();
            }
        }

        /// <summary>
        /// Double-checked creation: a lookup without the lock first, then a second lookup under
        /// mCreationQueuesLock, so two threads cannot both build a queue for the same key.
        /// </summary>
        DownloadQueue GetQueue(
            string server,
            RepId repId,
            IItemHandler itemHandler,
            IDataDecryptor decryptor)
        {
            if (mQueues.TryGetQueue(server, repId, out DownloadQueue queue))
                return queue;

            lock (mCreationQueuesLock)
            {
                if (mQueues.TryGetQueue(server, repId, out queue))
                    return queue;

                // A failure to build the queue is cached before it is rethrown, so later calls for
                // that key throw the same exception without retrying.
                try
                {
                    queue = DownloadQueueBuilder.BuildDownloadQueue(
                        server, repId, itemHandler,
                        mDownloadActions,
                        mbWriteSymlinks, mbStopOnException,
                        mDownloadThreadsCountPerRepository,
                        decryptor,
                        mRequestExternalDataPath);

                    mQueues.TryAddQueue(server, repId, queue);

                    return queue;
                }
                catch (Exception ex)
                {
                    mQueues.TryAddNotAvailableQueue(server, repId, ex);
                    throw;
                }
            }
        }
    }
}
