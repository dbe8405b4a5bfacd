/*
 * Carries out the downloads requested through IDownloader for one server and repository, in three
 * shapes. Small files are fetched together in one packet. Raw files are fetched segment by segment
 * in a loop. Big files are fetched one segment per call, with a shared counter deciding which call
 * finishes the file. Each shape fetches data through mPacketDownloader, writes it with
 * DownloadDiskWriter, reports to the optional IDownloadActions and records each file as downloaded
 * or missing in mDownloaded. An encryption failure that HandleEncryptionException resolves reruns
 * the whole call; one it cannot resolve cancels mCancelToken and turns on stop-on-exception.
 */
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Download
{
    internal sealed class Downloader : IDownloader
    {
        internal Downloader(
            string server,
            RepId repId,
            StandardDataPacketDownloader packetDownloader,
            IDownloadActions actions,
            EolConversionFilter eolConversionFilter,
            ExternalData.RequestExternalDataPath requestExternalDataPath,
            bool bWriteSymlinks,
            bool bStopOnException)
        {
            mServer = server;
            mRepId = repId;
            mPacketDownloader = packetDownloader;
            mActions = actions;
            mbWriteSymlinks = bWriteSymlinks;
            mEolConversionFilter = eolConversionFilter;
            mRequestExternalDataPath = requestExternalDataPath;
            mStopOnException = bStopOnException;
        }

        DownloadedFiles IDownloader.DownloadedFiles
        {
            get { return mDownloaded; }
        }

        bool IDownloader.IsStopOnExceptionEnabled { get { return mStopOnException; } }

        void IDownloader.EnableStopOnException() { mStopOnException = true; }

        void IDownloader.DisableStopOnException() { mStopOnException = false; }

        /// <summary>
        /// Handles one segment of a big file. Segments of a file share segmentInfo.SegmentCounter
        /// and Writer. Whichever call counts the final segment closes the file, adjusts attributes,
        /// raises AfterFilesDownloaded and releases the lock, then records the file as downloaded
        /// unless some segment was missing. Example: with 4 segments, the call whose
        /// IncrementDownloaded returns 4 does this, in whatever order the segments finish.
        /// </summary>
        void IDownloader.DownloadBigFileSegment(DownloadSegmentInfo segmentInfo)
        {
            int totalSegments = segmentInfo.File.GetTotalSegments();
            bool bIsLastSegment = false;

            try
            {
                try
                {
                    try
                    {
                        // Open once per download
                        bool isOpened = segmentInfo.Writer.Open();

                        if (isOpened)
                            BeforeFilesDownloaded(new DownloadFileInfo[] { segmentInfo.File });

                        // A canceled segment still counts as downloaded so the counter can reach
                        // the total and the finally blocks can close the file.
                        if (IsCanceled())
                        {
                            bIsLastSegment =
                                (segmentInfo.SegmentCounter.IncrementDownloaded() == totalSegments);
                            return;
                        }

                        var result = DownloadAndWriteSegment(
                            segmentInfo.File, segmentInfo.Writer, segmentInfo.Segment);

                        bIsLastSegment =
                            (segmentInfo.SegmentCounter.IncrementDownloaded() == totalSegments);

                        // Only the first missing segment adds the file to the missing list, so a
                        // file with several missing segments is listed once. HasMissing later
                        // keeps it out of the downloaded list.
                        if (result.IsMissing &&
                            segmentInfo.SegmentCounter.IncrementMissing() == 1)
                        {
                            mDownloaded.AddMissing(segmentInfo.File);
                            return;
                        }

                        BeforeBigFileSegmentDownloaded(segmentInfo);
                    }
                    catch (System.Exception ex)
                    {
                        // The retried call does its own counting. Returning here before
                        // IncrementDownloaded keeps this segment from being counted twice.
                        if (HandleEncryptionException.IsEncryptionException(ex) &&
                            HandleEncryptionException.TryHandle(mServer, mCancelToken, mPacketDownloader))
                        {
                            ((IDownloader)this).DownloadBigFileSegment(segmentInfo);
                            return;
                        }

                        // An unresolved encryption failure cancels every later call through
                        // mCancelToken and forces this and later errors to be thrown.
                        if (HandleEncryptionException.IsEncryptionException(ex))
                        {
                            mCancelToken.Cancel();
                            mStopOnException = true;
                        }

                        // The failed segment is still counted so the file can be closed once all
                        // its segments have been seen.
                        bIsLastSegment =
                            (segmentInfo.SegmentCounter.IncrementDownloaded() == totalSegments);

                        if (mStopOnException)
                            throw;

                        segmentInfo.File.error = DownloadErrorMessage.GetFromException(ex);
                    }
                }
                finally
                {
                    if (bIsLastSegment)
                    {
                        segmentInfo.Writer.CloseBigFile(
                            segmentInfo.SegmentCounter.HasMissing());

                        if (mActions != null)
                            mActions.AdjustFileAttributes(segmentInfo.File);

                        AfterFilesDownloaded(new DownloadFileInfo[]{ segmentInfo.File });
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (mStopOnException)
                    throw;

                segmentInfo.File.error = DownloadErrorMessage.GetFromException(ex);
            }
            finally
            {
                if (bIsLastSegment)
                {
                    segmentInfo.Writer.ReleaseLock();

                    if (!segmentInfo.SegmentCounter.HasMissing())
                        mDownloaded.AddDownloaded(segmentInfo.File);
                }
            }
        }

        /// <summary>
        /// Downloads a whole raw file in this call, requesting segments 0, 1, 2 and so on until one
        /// reports it is the last. A cancel before starting records the file as downloaded without
        /// writing it; a cancel mid-loop skips AfterFilesDownloaded. Any return from inside the
        /// loop also skips AdjustFileAttributes, which runs only after the loop ends normally or
        /// after an error is recorded without rethrowing.
        /// </summary>
        void IDownloader.DownloadRawFile(DownloadSegmentInfo info)
        {
            if (IsCanceled())
            {
                mDownloaded.AddDownloaded(info.File);
                return;
            }

            bool bIsCanceled = false;

            bool bIsMissing = false;

            bool bRetried = false;

            try
            {
                try
                {
                    BeforeFilesDownloaded(new DownloadFileInfo[]{ info.File });

                    try
                    {
                        ulong ulNumSegment = 0;
                        mLog.DebugFormat("DownloadToFile. Going to download 1 raw file. [{0}]",
                            info.File.outputfile);

                        info.Writer.Open();

                        long totalWritten = 0;

                        DownloadDiskWriter.UncompressAndWriteSegmentResult previousResult;
                        do
                        {
                            if (IsCanceled())
                            {
                                bIsCanceled = true;
                                return;
                            }

                            previousResult = DownloadAndWriteSegment(
                                info.File, info.Writer, ulNumSegment++);

                            // Stops without reporting the file missing once IsCorrect is false;
                            // the outer finally still records it as downloaded.
                            if (info.File.IsCorrect == false)
                                return;

                            if (previousResult.IsMissing)
                            {
                                bIsMissing = true;
                                mDownloaded.AddMissing(info.File);
                                return;
                            }

                            totalWritten += previousResult.WrittenBytes;

                        } while (!previousResult.IsLastSegment);

                        mLog.DebugFormat("DownloadToFile. Downloaded 1 raw file. [{0}] {1:f3} mb",
                            info.File.outputfile, GetMegaBytes.FromBytes(totalWritten));
                    }
                    catch (System.Exception ex)
                    {
                        if (HandleEncryptionException.IsEncryptionException(ex) &&
                            HandleEncryptionException.TryHandle(mServer, mCancelToken, mPacketDownloader))
                        {
                            // bRetried makes the finally blocks skip Close, AfterFilesDownloaded,
                            // the downloaded record and ReleaseLock, since the retried call
                            // performs them itself.
                            bRetried = true;
                            ((IDownloader)this).DownloadRawFile(info);
                            return;
                        }

                        if (HandleEncryptionException.IsEncryptionException(ex))
                        {
                            mCancelToken.Cancel();
                            mStopOnException = true;
                        }

                        if (mStopOnException)
                            throw;
                        info.File.error = DownloadErrorMessage.GetFromException(ex);
                    }
                }
                finally
                {
                    if (!bRetried)
                        info.Writer.Close();

                    if (!bIsCanceled && !bRetried)
                        AfterFilesDownloaded(new DownloadFileInfo[]{ info.File });
                }

                if (mActions != null)
                    mActions.AdjustFileAttributes(info.File);
            }
            catch (System.Exception ex)
            {
                if (mStopOnException)
                    throw;
                info.File.error = DownloadErrorMessage.GetFromException(ex);
            }
            finally
            {
                if (!bRetried)
                {
                    // bIsMissing keeps a file already in the missing list out of the downloaded
                    // list.
                    if (!bIsMissing)
                        mDownloaded.AddDownloaded(info.File);
                    info.Writer.ReleaseLock();
                }
            }
        }

        /// <summary>
        /// Fetches a batch of small files in one packet and writes them. On cancel the call returns
        /// before any notification, recording every file as downloaded. On an error that is not
        /// thrown, every file gets the error message and is recorded as downloaded.
        /// AfterFilesDownloaded is raised at the end unless the error was thrown or the call was
        /// retried.
        /// </summary>
        void IDownloader.DownloadToSmallFiles(DownloadFileInfo[] smallFiles)
        {
            if (IsCanceled())
            {
                mDownloaded.AddDownloadRange(smallFiles);
                return;
            }

            BeforeFilesDownloaded(smallFiles);

            try
            {
                DataPacket packet = DownloadSmallFiles.Download(
                    mServer, mRepId, smallFiles, mPacketDownloader);

                try
                {
                    DownloadDiskWriter.UncompressAndWriteSmallFilesResult result =
                        DownloadDiskWriter.UncompressAndWriteSmallFiles(
                            smallFiles, packet, mEolConversionFilter,
                            StatTimer.KnownTimers.timerUncompressSmall,
                            StatTimer.KnownTimers.timerWriteSmall,
                            mbWriteSymlinks,
                            mActions,
                            mRequestExternalDataPath,
                            mStopOnException);

                    UpdateDownloadedProgress(result.WrittenBytes);

                    mDownloaded.AddMissingRange(result.MissingFiles);
                    mDownloaded.AddDownloadRange(result.DownloadedFiles);
                }
                finally
                {
                    // The packet buffer is released whether writing succeeded or threw.
                    if (packet != null)
                        packet.ReleaseBuffer();
                }
            }
            catch (System.Exception ex)
            {
                if (HandleEncryptionException.IsEncryptionException(ex) &&
                    HandleEncryptionException.TryHandle(mServer, mCancelToken, mPacketDownloader))
                {
                    ((IDownloader)this).DownloadToSmallFiles(smallFiles);
                    return;
                }

                if (HandleEncryptionException.IsEncryptionException(ex))
                {
                    mCancelToken.Cancel();
                    mStopOnException = true;
                }

                if (mStopOnException)
                    throw;

                SetErrorsMessages(smallFiles, ex);
                mDownloaded.AddDownloadRange(smallFiles);
            }

            AfterFilesDownloaded(smallFiles);
        }

        /// <summary>
        /// Files with no data to fetch are recorded as downloaded and announced as finished without
        /// any write.
        /// </summary>
        void IDownloader.AddMissingFilesWithoutAvailableData(System.Collections.Generic.List<DownloadFileInfo> infos)
        {
            mDownloaded.AddDownloadRange(infos);
            AfterFilesDownloaded(infos);
        }

        /// <summary>
        /// Tells the actions how many files each data source adds; a null Files list counts as 0,
        /// and nothing happens without actions or sources.
        /// </summary>
        void IDownloader.AddMissingFilesToDownload(System.Collections.Generic.List<DownloadMissingFilesDataSource> missingFilesToDownload)
        {
            if (mActions == null || missingFilesToDownload == null)
                return;

            foreach (DownloadMissingFilesDataSource cleanMissingFilesDataSource
                in missingFilesToDownload)
            {
                mActions.AddMissingFilesToDownload(
                    cleanMissingFilesDataSource.Files == null ? 0 :
                        cleanMissingFilesDataSource.Files.Count);
            }
        }

        /// <summary>
        /// Fetches the packet for one segment of info.RevIdToDownload, writes it and reports the
        /// result's WrittenBytes as progress. The packet buffer is released even if writing throws.
        /// </summary>
        DownloadDiskWriter.UncompressAndWriteSegmentResult DownloadAndWriteSegment(
            DownloadFileInfo info, ObjectDataWriter writer, ulong segment)
        {
            DataPacket packet = RevisionDataHandler.GetRevisionData(
                mServer, mRepId, info.RevIdToDownload, segment, mPacketDownloader);

            try
            {
                DownloadDiskWriter.UncompressAndWriteSegmentResult result =
                    DownloadDiskWriter.UncompressAndWriteSegment(
                        info, writer, packet,
                        StatTimer.KnownTimers.timerUncompressBig,
                        StatTimer.KnownTimers.timerWriteBig,
                        mbWriteSymlinks,
                        mActions,
                        mRequestExternalDataPath,
                        mStopOnException);

                UpdateDownloadedProgress(result.WrittenBytes);

                return result;
            }
            finally
            {
                if(packet != null)
                    packet.ReleaseBuffer();
            }
        }

        void BeforeBigFileSegmentDownloaded(DownloadSegmentInfo info)
        {
            if (mActions == null)
                return;

            mActions.BeforeBigFileSegmentDownloaded(info.File);
        }

        void UpdateDownloadedProgress(int writtenBytes)
        {
            if (mActions == null)
                return;

            mActions.UpdateDownloadedProgress(writtenBytes);
        }

        void BeforeFilesDownloaded(DownloadFileInfo[] infoArray)
        {
            if (mActions == null)
                return;

            mActions.BeforeFilesDownloaded(infoArray);
        }

        void AfterFilesDownloaded(System.Collections.Generic.IList<DownloadFileInfo> infoArray)
        {
            if (mActions == null)
                return;

            mActions.AfterFilesDownloaded(infoArray);
        }

        static void SetErrorsMessages(DownloadFileInfo[] infos, System.Exception e)
        {
            string msg = DownloadErrorMessage.GetFromException(e);
            foreach (var file in infos)
                file.error = msg;
        }

        /// <summary>
        /// A call counts as canceled either through this downloader's own token, which unresolved
        /// encryption failures set, or through the actions' IsCanceled.
        /// </summary>
        bool IsCanceled()
        {
            if (mCancelToken.IsCancelled())
                return true;

            if (mActions == null)
                return false;

            return mActions.IsCanceled();
        }

        readonly string mServer;
        readonly RepId mRepId;
        readonly StandardDataPacketDownloader mPacketDownloader;
        readonly IDownloadActions mActions;
        readonly EolConversionFilter mEolConversionFilter;
        readonly ExternalData.RequestExternalDataPath mRequestExternalDataPath;
        readonly bool mbWriteSymlinks = true;
        readonly DownloadedFiles mDownloaded = new DownloadedFiles();

        Codice.Utils.CancelToken mCancelToken = new Codice.Utils.CancelToken();

        /// <summary>
        /// volatile because EnableStopOnException, DisableStopOnException and the error paths
        /// change it while other calls may be reading it.
        /// </summary>
        volatile bool mStopOnException = false;
        static readonly ILog mLog = LogManager.GetLogger("FileDownloader");
    }
}
