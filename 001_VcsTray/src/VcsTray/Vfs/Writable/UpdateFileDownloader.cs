/*
 * Downloads revisions into the shared FileCache through the base FileDownloader, and the
 * IUpdateFileDownloader members forward to it. In the nested actions class, most hooks do nothing.
 * After each batch it marks every correctly downloaded revision as used in the cache. It also
 * reports cancellation from a flag set by Cancel or by the cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Update;

using VcsTray.Vfs.Writable.SharedCache;

namespace VcsTray.Vfs.Writable
{
    internal class UpdateFileDownloader : FileDownloader, IUpdateFileDownloader
    {
        /// <summary>
        /// A failing file does not stop the whole download, and symlinks are written.
        /// </summary>
        internal UpdateFileDownloader(
            FileCache fileCache,
            short downloaderThreadsCount,
            CancellationToken token)
            : base(
                downloaderThreadsCount,
                bStopOnException: false,
                bWriteSymlinks: true,
                downloadActions: new UpdateFileDownloaderActions(fileCache))
        {
            // Cancelling the token only sets the flag. The cast expects the base's actions to be
            // the instance passed to the base constructor above.
            token.Register(((UpdateFileDownloaderActions)mDownloadActions).Cancel);
        }

        void IUpdateFileDownloader.Download(
            string server,
            RepId repId,
            long revId,
            long size,
            HashInfo hashInfo,
            EnumRevisionType dataType,
            string outputFile)
        {
            // The item handler for each server comes from mItemHandlerCache, keyed by server name.
            base.Download(server, repId, revId,
                size, hashInfo, dataType, outputFile,
                mItemHandlerCache.Get(server));
        }

        void IUpdateFileDownloader.Download(DownloadFileInfo fileInfo)
        {
            base.Download(
                fileInfo.Server,
                fileInfo.RepId,
                fileInfo,
                mItemHandlerCache.Get(fileInfo.Server));
        }

        void IUpdateFileDownloader.DownloadAll()
        {
            base.DownloadAll();
        }

        void IUpdateFileDownloader.CancelDownload()
        {
            ((UpdateFileDownloaderActions)mDownloadActions).Cancel();
        }

        class UpdateFileDownloaderActions : IDownloadActions
        {
            internal UpdateFileDownloaderActions(FileCache fileCache)
            {
                mFileCache = fileCache;
            }

            void IDownloadActions.AddMissingFilesToDownload(
                int missingFilesToDownloadCount)
            {
            }

            void IDownloadActions.AdjustFileAttributes(
                DownloadFileInfo info)
            {
            }

            void IDownloadActions.AfterFilesDownloaded(IList<DownloadFileInfo> data)
            {
                DateTime now = DateTime.UtcNow;

                foreach (DownloadFileInfo item in data)
                {
                    // Files with IsCorrect false are skipped, so failed downloads are never marked
                    // as used.
                    if (!item.IsCorrect)
                        continue;

                    // revision tmp entry used to indicate that the file is in use
                    // sometimes a previous call to MarkRevisionAsUsed can be pending to run
                    // then reverse order can happen at Virtualizer switch time, because we'll
                    // call the non virtual appplication BNC - causing id collision or file not found
                    // the solution is to timestamp all the calls in the same routine.
                    mFileCache.MarkRevisionAsUsed(item.Server, item.RepId, item.RequestedRevId, item.Size, now);
                }
            }

            void IDownloadActions.BeforeBigFileSegmentDownloaded(
                DownloadFileInfo fileInfo)
            {
            }

            void IDownloadActions.BeforeFilesDownloaded(
                DownloadFileInfo[] data)
            {
            }

            void IDownloadActions.UpdateDownloadedProgress(
                int size)
            {
            }

            /// <summary>
            /// The flag is only ever set, never cleared, so once cancelled this downloader stays
            /// cancelled.
            /// </summary>
            public void Cancel()
            {
                mbIsCanceled = true;
            }

            bool IDownloadActions.IsCanceled()
            {
                return mbIsCanceled;
            }

            FileCache mFileCache;

            volatile bool mbIsCanceled = false;
        };

        ItemHandlerCache mItemHandlerCache = new ItemHandlerCache();
    }
}
