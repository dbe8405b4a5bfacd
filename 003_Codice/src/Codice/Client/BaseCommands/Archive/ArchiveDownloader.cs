/*
 * Downloads revision data and writes it into external storage files, instead of a workspace. Each
 * file is named from the repository, requested revision, segment and a base file name. The
 * IDownloader members are entry points for a download queue that can call them concurrently: whole
 * files segment by segment, single segments of big files, and batches of small files in one
 * packet. Each written record adds to a byte total and to a segment list guarded by a lock. After
 * an encryption error, the call is retried if TryHandle succeeds; otherwise the shared cancel
 * token is cancelled, so later calls stop early.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils;
using Codice.Utils.Buffers;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Archive
{
    public class ArchiveDownloader : IDownloader
    {
        internal ArchiveDownloader(
            string server,
            RepId repId,
            Guid volume,
            string baseFileName,
            StandardDataPacketDownloader packetDownloader)
        {
            mServer = server;
            mRepId = repId;
            mVolume = volume;
            mBaseFileName = baseFileName;
            mPacketDownloader = packetDownloader;
        }

        internal List<DownloadedSegment> GetDownloadedSegments()
        {
            // This locks mDownloadSegmentsLock, the same lock AddDownloadedSegment takes.
            // So the copy and the adds exclude each other.
            lock (mDownloadSegmentsLock)
            {
                // Returns a copy, so callers can enumerate it while other threads keep adding
                // segments.
                return new List<DownloadedSegment>(mDownloadedSegments);
            }
        }

        /// <summary>
        /// Interlocked.Read gives an atomic 64-bit read to match the Interlocked.Add in
        /// ProcessFileInfo.
        /// </summary>
        internal long DownloadedBytes { get { return Interlocked.Read(ref mTotalBytesDownloaded); } }

        //(from IDownloader)
        DownloadedFiles IDownloader.DownloadedFiles { get { return mDownloaded; } }

        //(from IDownloader)
        bool IDownloader.IsStopOnExceptionEnabled { get { return true; } }

        //(from IDownloader)
        void IDownloader.EnableStopOnException()
        {
            // Do nothing
        }

        //(from IDownloader)
        void IDownloader.DisableStopOnException()
        {
            // Do nothing
        }

        //(from IDownloader)
        void IDownloader.AddMissingFilesWithoutAvailableData(List<DownloadFileInfo> infos)
        {
            // These files go through the same AddDownloadRange call that completed small-file
            // batches use.
            mDownloaded.AddDownloadRange(infos);
        }

        //(from IDownloader)
        void IDownloader.AddMissingFilesToDownload(List<DownloadMissingFilesDataSource> missingFilesToDownload)
        {
        }

        //(from IDownloader)
        void IDownloader.DownloadRawFile(DownloadSegmentInfo info)
        {
            // When already cancelled, the file is recorded through AddDownloaded without fetching
            // data or setting bWritten.
            if (mCancelToken.IsCancelled())
            {
                mDownloaded.AddDownloaded(info.File);
                return;
            }

            try
            {
                // Segments are fetched in order from 0 until one is flagged last or the file stops
                // being IsCorrect. Example: a three-segment file fetches 0, 1 and 2, and 2 reports
                // last.
                ulong segment = 0;
                DownloadAndWriteSegmentResult result;
                do
                {
                    // A cancellation between segments returns without recording the file at all.
                    if (mCancelToken.IsCancelled())
                        return;

                    result = DownloadAndWriteSegment(info.File, segment++);

                    // One missing segment marks the whole file missing; segments written before it
                    // are not removed here.
                    if (result.IsMissing)
                    {
                        mDownloaded.AddMissing(info.File);
                        return;
                    }
                }
                while (info.File.IsCorrect && !result.IsLastSegment);

                info.File.bWritten = true;
                mDownloaded.AddDownloaded(info.File);
            }
            catch (Exception ex)
            {
                if (!HandleEncryptionException.IsEncryptionException(ex))
                    throw;

                // On success the whole file is retried from segment 0 by a recursive call.
                // Otherwise the token is cancelled for this instance and the exception is
                // rethrown.
                if (HandleEncryptionException.TryHandle(mServer, mCancelToken, mPacketDownloader))
                {
                    ((IDownloader)this).DownloadRawFile(info);
                    return;
                }

                mCancelToken.Cancel();

                throw;
            }
        }

        //(from IDownloader)
        void IDownloader.DownloadBigFileSegment(DownloadSegmentInfo info)
        {
            try
            {
                // Once any segment of this file is missing, its remaining segments are skipped.
                if (info.SegmentCounter.HasMissing())
                    return;

                // The counter is incremented only when cancelled. If that brings the count to the
                // file's total with none missing, the file is reported downloaded without fetching
                // this segment.
                if (mCancelToken.IsCancelled()
                    && info.SegmentCounter.IncrementDownloaded() == info.File.GetTotalSegments()
                    && !info.SegmentCounter.HasMissing())
                {
                    mDownloaded.AddDownloaded(info.File);
                    return;
                }

                // Only the caller whose IncrementMissing returns 1 reports the file missing, so
                // later missing segments of the same file do not report it again.
                if (DownloadAndWriteSegment(info.File, info.Segment).IsMissing
                    && info.SegmentCounter.IncrementMissing() == 1)
                {
                    mDownloaded.AddMissing(info.File);
                    return;
                }

                int totalDownloadedSegments = info.SegmentCounter.IncrementDownloaded();

                // Only the call that completes the last segment, with none missing, marks the file
                // written and reports it. Example: with 4 segments, the calls seeing counts 1 to 3
                // return here and the one seeing 4 reports the file.
                if (totalDownloadedSegments < info.File.GetTotalSegments() || info.SegmentCounter.HasMissing())
                {
                    return;
                }

                info.File.bWritten = true;
                mDownloaded.AddDownloaded(info.File);
            }
            catch (Exception ex)
            {
                if (!HandleEncryptionException.IsEncryptionException(ex))
                    throw;

                if (HandleEncryptionException.TryHandle(mServer, mCancelToken, mPacketDownloader))
                {
                    ((IDownloader)this).DownloadBigFileSegment(info);
                    return;
                }

                mCancelToken.Cancel();

                throw;
            }
        }

        //(from IDownloader)
        void IDownloader.DownloadToSmallFiles(DownloadFileInfo[] smallFiles)
        {
            if (mCancelToken.IsCancelled())
            {
                mDownloaded.AddDownloadRange(smallFiles);
                return;
            }

            try
            {
                //first, the single request
                DataPacket packet = DownloadSmallFiles.Download(
                    mServer, mRepId, smallFiles, mPacketDownloader);
                try
                {
                    Dictionary<DownloadFileInfo, object> downloadedSmallFiles =
                        UncompressAndWriteSmallFiles(smallFiles, packet);

                    // When every requested file was written, the batch is added whole. Otherwise
                    // unmatched files go to missing and written ones to downloaded. Example: 5
                    // files with 3 written gives 2 missing and 3 downloaded.
                    if (downloadedSmallFiles.Count == smallFiles.Length)
                    {
                        mDownloaded.AddDownloadRange(smallFiles);
                        return;
                    }

                    //register who haven't been downloaded as missing...
                    List<DownloadFileInfo> missingFiles = new List<DownloadFileInfo>();
                    foreach (DownloadFileInfo sf in smallFiles)
                    {
                        if (!downloadedSmallFiles.ContainsKey(sf))
                            missingFiles.Add(sf);
                    }

                    mDownloaded.AddMissingRange(missingFiles);
                    mDownloaded.AddDownloadRange(new List<DownloadFileInfo>(downloadedSmallFiles.Keys));
                }
                finally
                {
                    // The packet is released whether or not writing succeeded. A null packet
                    // yields no written files, so the whole batch ends up missing.
                    if (packet != null)
                        packet.ReleaseBuffer();
                }
            }
            catch (Exception ex)
            {
                if (!HandleEncryptionException.IsEncryptionException(ex))
                    throw;

                if (HandleEncryptionException.TryHandle(mServer, mCancelToken, mPacketDownloader))
                {
                    ((IDownloader)this).DownloadToSmallFiles(smallFiles);
                    return;
                }

                mCancelToken.Cancel();

                throw;
            }
        }

        /// <summary>
        /// Returns the infos whose data arrived in the packet and was written; infos that never
        /// appear are left out, and the caller treats them as missing.
        /// </summary>
        Dictionary<DownloadFileInfo, object> UncompressAndWriteSmallFiles(
            DownloadFileInfo[] infos, DataPacket packet)
        {
            Dictionary<DownloadFileInfo, object> downloadedFiles =
                new Dictionary<DownloadFileInfo, object>(infos.Length);

            if (packet == null)
                return downloadedFiles;

            int startTime = Environment.TickCount;

            PacketFileReader dataReader = packet.GetReader();
            try
            {
                PacketFileReader.FileData data = new PacketFileReader.FileData();
                // One pooled buffer is reused for every record and returned in the finally block.
                data.Data = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(4194304);
                try
                {
                    // The finder maps an object id to a single info or, when several requested
                    // files share that id, to all of them.
                    DownloadFileInfoFinder fileInfoFinder = DownloadFileInfoFinder.Build(infos);

                    while (!dataReader.Eof())
                    {
                        int length = dataReader.ReadFileData(ref data);

                        DownloadFileInfo info;
                        if (fileInfoFinder.TryGetUniqueFileInfo(data.objId, out info))
                        {
                            ProcessFileInfo(info, length, ref data);
                            info.bWritten = true;

                            downloadedFiles.Add(info, null);
                            continue;
                        }

                        List<DownloadFileInfo> duplicatedInfos;
                        if (!fileInfoFinder.TryGetDuplicatedFileInfos(data.objId, out duplicatedInfos))
                        {
                            // A record whose id matches no requested file is skipped.
                            continue;
                        }

                        foreach (DownloadFileInfo duplicatedInfo in duplicatedInfos)
                        {
                            // Shared data is written once for each duplicate info, through that
                            // info's own requested revision.
                            ProcessFileInfo(duplicatedInfo, length, ref data);
                            duplicatedInfo.bWritten = true;

                            downloadedFiles.Add(duplicatedInfo, null);
                        }
                    }
                }
                finally
                {
                    FlexibleBufferPool.Shared.ReturnBuffer(data.Data);
                }
            }
            finally
            {
                dataReader.CloseRead();
            }

            // The timer is updated only on normal completion; an exception skips it.
            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerWriteSmall, startTime);

            return downloadedFiles;
        }

        /// <summary>
        /// Requests one segment of RevIdToDownload and writes at most the first record of the
        /// returned packet.
        /// </summary>
        DownloadAndWriteSegmentResult DownloadAndWriteSegment(DownloadFileInfo info, ulong segment)
        {
            DataPacket dataPacket = RevisionDataHandler.GetRevisionData(
                mServer, mRepId, info.RevIdToDownload, segment, mPacketDownloader);
            try
            {
                if (dataPacket == null)
                    return DownloadAndWriteSegmentResult.BuildMissing();

                int startTime = Environment.TickCount;

                PacketFileReader dataReader = dataPacket.GetReader();
                try
                {
                    PacketFileReader.FileData data = new PacketFileReader.FileData();
                    data.Data = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(4194304);
                    try
                    {
                        while (!dataReader.Eof())
                        {
                            int length = dataReader.ReadFileData(ref data);
                            // Only the first record is examined. If its id differs from the
                            // requested revision, or the packet is empty, the result is missing.
                            if (data.objId != info.RevIdToDownload)
                                break;

                            ProcessFileInfo(info, length, ref data);

                            // The last-segment flag comes from the record itself, and it ends the
                            // loop in DownloadRawFile.
                            return DownloadAndWriteSegmentResult.BuildWritten(data.bLastSegment);
                        }
                    }
                    finally
                    {
                        FlexibleBufferPool.Shared.ReturnBuffer(data.Data);
                    }

                    return DownloadAndWriteSegmentResult.BuildMissing();
                }
                finally
                {
                    dataReader.CloseRead();
                    // The write timer is updated in the finally block, so failed attempts are
                    // timed too.
                    StatTimer.UpdateTimer(StatTimer.KnownTimers.timerWriteBig, startTime);
                }
            }
            finally
            {
                if (dataPacket != null)
                    dataPacket.ReleaseBuffer();
            }
        }

        void ProcessFileInfo(
            DownloadFileInfo info, int size, ref PacketFileReader.FileData data)
        {
            // Already archived data cannot be archived again, so this throws before anything is
            // counted or written.
            if (data.IsArchivedData())
            {
                throw new CmClientException(
                    "CANT_ARCHIVE_AN_ALREADY_ARCHIVED_REVISION", info.outputfile);
            }

            // Interlocked keeps the total correct under concurrent segments. The size is added
            // before the write, so a failed write still counts.
            Interlocked.Add(ref mTotalBytesDownloaded, size);
            StatTimer.AddAmount(StatTimer.KnownAmounts.DownloadedDataSize, size);

            CmAssert.AssertTrue(info != null);

            // Segments are recorded and named by RequestedRevId, while DownloadAndWriteSegment
            // fetched RevIdToDownload.
            AddDownloadedSegment(
                info.RequestedRevId, data.segment, data.bLastSegment);

            WriteFile(mRepId, info, ref data, size, mBaseFileName, mVolume);
        }

        static void WriteFile(RepId repId, DownloadFileInfo info, ref PacketFileReader.FileData data, int dataLen,
            string baseFileName, Guid volume)
        {
            // Each segment gets its own file, and the writer is closed even if writing throws.
            ExternalStorageDataWriter writer = new ExternalStorageDataWriter(
                ExternalDataInfo.NewFileName(repId, info.RequestedRevId, data.segment, baseFileName));

            try
            {
                writer.WriteData(volume, dataLen, data);
            }
            finally
            {
                writer.Close();
            }
        }

        void AddDownloadedSegment(long revId, ulong segment, bool bLast)
        {
            DownloadedSegment segmentInfo = new DownloadedSegment();
            segmentInfo.RepId = mRepId;
            segmentInfo.RevId = revId;
            segmentInfo.Segment = segment;
            segmentInfo.Last = bLast;

            lock (mDownloadSegmentsLock)
            {
                mDownloadedSegments.Add(segmentInfo);
            }
        }

        /// <summary>
        /// The result of one segment fetch: missing, or written with whether it was the last
        /// segment. A missing result never claims to be last.
        /// </summary>
        struct DownloadAndWriteSegmentResult
        {
            internal readonly bool IsMissing;
            internal readonly bool IsLastSegment;

            internal static DownloadAndWriteSegmentResult BuildMissing()
            {
                return new DownloadAndWriteSegmentResult(true, false);
            }

            internal static DownloadAndWriteSegmentResult BuildWritten(bool bIsLastSegment)
            {
                return new DownloadAndWriteSegmentResult(false, bIsLastSegment);
            }

            DownloadAndWriteSegmentResult(bool bIsMissing, bool bIsLastSegment)
            {
                IsMissing = bIsMissing;
                IsLastSegment = bIsLastSegment;
            }
        }

        readonly string mServer;
        readonly RepId mRepId;
        readonly string mBaseFileName;
        readonly Guid mVolume;
        readonly StandardDataPacketDownloader mPacketDownloader;
        readonly DownloadedFiles mDownloaded = new DownloadedFiles();
        readonly List<DownloadedSegment> mDownloadedSegments = new List<DownloadedSegment>();
        readonly object mDownloadSegmentsLock = new object();
        /// <summary>
        /// A single token per instance. Once cancelled after an unhandled encryption error, later
        /// calls on this instance skip or stop early.
        /// </summary>
        readonly CancelToken mCancelToken = new CancelToken();
        /// <summary>
        /// Total bytes of all processed records; it is changed only through Interlocked.
        /// </summary>
        long mTotalBytesDownloaded = 0L;
    }
}
