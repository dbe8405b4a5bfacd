/*
 * Turns downloaded data packets into files on disk. Each packet entry is matched to a
 * DownloadFileInfo by its object id, archived entries are resolved through ExternalData, and the
 * bytes are uncompressed into a pooled buffer. The result is then written as a regular file, as a
 * segment of a big file at a fixed offset, or as a real symbolic link. Small files arrive in one
 * packet holding many entries, while a big or raw file is fed one segment per call. Unless
 * bStopOnException is set, failures are stored in info.error and the file is skipped, so one bad
 * entry does not stop the rest.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Client.Common;
using Codice.Utils;
using Codice.Utils.Buffers;
using static Codice.Client.BaseCommands.BaseServices;

namespace Codice.Client.BaseCommands.Download
{
    public class DownloadDiskWriter
    {
        /// <summary>
        /// Writes every file of a small-files batch from one packet and sorts the requested infos
        /// into downloaded and missing. Files found in the packet count as downloaded even when
        /// their write failed, since the failure is kept in info.error. Files absent from the
        /// packet are still created empty on disk, and only those with a nonzero Size are reported
        /// missing. Example: with three infos, a packet holding two of them and a third of Size 0,
        /// the result has three downloaded and none missing.
        /// </summary>
        internal static UncompressAndWriteSmallFilesResult UncompressAndWriteSmallFiles(
            IList<DownloadFileInfo> infos,
            DataPacket packet,
            EolConversionFilter eolConversionFilter,
            StatTimer.KnownTimers uncompressTimer,
            StatTimer.KnownTimers writeTimer,
            bool bWriteSymlinks,
            IDownloadActions adjuster,
            ExternalData.RequestExternalDataPath requestExternalDataPath,
            bool bStopOnException)
        {
            // Used as a set of the infos that matched some packet entry; its values are never
            // read.
            Dictionary<DownloadFileInfo, DownloadFileInfo> processed =
                new Dictionary<DownloadFileInfo, DownloadFileInfo>();

            int totalWritten = UncompressAndWriteSmallFilesPacket(infos, packet, eolConversionFilter,
                uncompressTimer, writeTimer, processed, bWriteSymlinks, adjuster, requestExternalDataPath, bStopOnException);

            UncompressAndWriteSmallFilesResult result = new UncompressAndWriteSmallFilesResult(
                totalWritten, new List<DownloadFileInfo>(processed.Keys));

            // Quick exit when every requested file appeared in the packet. A null packet matches
            // nothing, so then all infos go through the loop below.
            if (processed.Count == infos.Count)
                return result;

            foreach (DownloadFileInfo info in infos)
            {
                if (processed.ContainsKey(info))
                {
                    continue;
                }

                int time = StatTimer.GetTime();
                // Null data with length 0 still opens and writes the file, so it exists on disk
                // whatever the outcome; no unicode prefix is requested here.
                WriteFile(
                    ObjectDataWriter.Build(info, eolConversionFilter),
                    info, 0, false,
                    null, 0, false, adjuster, bStopOnException);
                StatTimer.UpdateTimer(writeTimer, time);

                // An empty file needs no data, so the empty write above is its complete content.
                if (info.Size == 0)
                {
                    result.DownloadedFiles.Add(info);
                    continue;
                }

                result.MissingFiles.Add(info);
            }

            return result;
        }

        /// <summary>
        /// Downloads one segment of a big or raw file. Only the first entry of the packet is looked
        /// at, and it must belong to info.RevIdToDownload. A null packet, an empty packet or an
        /// entry of another revision yields a result with IsMissing set. Otherwise the result
        /// carries the uncompressed byte count and whether the entry was marked as the last
        /// segment.
        /// </summary>
        internal static UncompressAndWriteSegmentResult UncompressAndWriteSegment(
            DownloadFileInfo info,
            ObjectDataWriter writer,
            DataPacket packet,
            StatTimer.KnownTimers uncompressTimer,
            StatTimer.KnownTimers writeTimer,
            bool bWriteSymlinks,
            IDownloadActions adjuster,
            ExternalData.RequestExternalDataPath requestExternalDataPath,
            bool bStopOnException)
        {
            if (packet == null)
                return UncompressAndWriteSegmentResult.BuildMissing();

            PacketFileReader reader = packet.GetReader();

            try
            {
                PacketFileReader.FileData data = new PacketFileReader.FileData();
                // Both buffers hold 4194304 bytes and come from the shared pool. They go back to
                // the pool in the finally below even if writing throws, and the reader is closed
                // after that.
                data.Data = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(4194304);
                byte[] outputBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(4194304);

                try
                {
                    // Never loops twice: the first entry either breaks out or returns.
                    while (!reader.Eof())
                    {
                        int dataSize = reader.ReadFileData(ref data);

                        if (data.objId != info.RevIdToDownload)
                        {
                            break;
                        }

                        int writtenBytes = UncompressAndWriteFile(
                            writer, info, dataSize, outputBuffer,
                            uncompressTimer, writeTimer, bWriteSymlinks,
                            adjuster, bStopOnException, ref data, requestExternalDataPath);

                        return UncompressAndWriteSegmentResult.BuildWritten(
                            writtenBytes, data.bLastSegment);
                    }

                    // With no matching data the writer still gets an empty write, so the file is
                    // created, by appending for raw files and at offset 0 otherwise, before the
                    // segment is reported missing.
                    if (info.IsRawMode)
                    {
                        writer.Append(null, 0, false);
                        return UncompressAndWriteSegmentResult.BuildMissing();
                    }

                    writer.WritePartialOnOffset(0, null, 0);
                    return UncompressAndWriteSegmentResult.BuildMissing();
                }
                finally
                {
                    FlexibleBufferPool.Shared.ReturnBuffer(outputBuffer);
                    FlexibleBufferPool.Shared.ReturnBuffer(data.Data);
                }
            }
            finally
            {
                reader.CloseRead();
            }
        }

        /// <summary>
        /// Walks every entry of a small-files packet and writes it to the file or files that
        /// requested its object id. Returns the sum of uncompressed bytes written. Each written
        /// info is recorded in processed so the caller can find the files the packet lacked. A null
        /// packet writes nothing and returns 0.
        /// </summary>
        static int UncompressAndWriteSmallFilesPacket(
            IList<DownloadFileInfo> infos,
            DataPacket packet,
            EolConversionFilter eolConversionFilter,
            StatTimer.KnownTimers uncompressTimer,
            StatTimer.KnownTimers writeTimer,
            Dictionary<DownloadFileInfo, DownloadFileInfo> processed,
            bool bWriteSymlinks,
            IDownloadActions adjuster,
            ExternalData.RequestExternalDataPath requestExternalDataPath,
            bool bStopOnException)
        {
            if (packet == null)
                return 0;

            int totalWritten = 0;

            PacketFileReader reader = packet.GetReader();

            try
            {
                PacketFileReader.FileData data = new PacketFileReader.FileData();
                data.Data = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(4194304);
                byte[] outputBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(4194304);

                try
                {
                    // The finder maps object ids to infos. An id requested by a single info is
                    // unique, while an id requested by several infos is duplicated.
                    DownloadFileInfoFinder infoFinder = DownloadFileInfoFinder.Build(infos);

                    while (!reader.Eof())
                    {
                        int dataSize = reader.ReadFileData(ref data);

                        DownloadFileInfo found;

                        if (infoFinder.TryGetUniqueFileInfo(data.objId, out found))
                        {
                            processed[found] = found;

                            totalWritten += UncompressAndWriteFile(
                                ObjectDataWriter.Build(found, eolConversionFilter),
                                found, dataSize, outputBuffer,
                                uncompressTimer, writeTimer, bWriteSymlinks,
                                adjuster, bStopOnException, ref data, requestExternalDataPath);

                            continue;
                        }

                        List<DownloadFileInfo> duplicated;

                        // Each entry must belong to some requested info; an id that is neither
                        // unique nor duplicated fails this assertion.
                        CmAssert.AssertTrue(infoFinder.TryGetDuplicatedFileInfos(data.objId, out duplicated));

                        // The entry held in data is written once for each info sharing its object
                        // id, each through its own writer, so totalWritten counts its bytes once
                        // per copy.
                        foreach (DownloadFileInfo dupInfo in duplicated)
                        {
                            processed[dupInfo] = dupInfo;

                            totalWritten += UncompressAndWriteFile(
                                ObjectDataWriter.Build(dupInfo, eolConversionFilter),
                                dupInfo, dataSize, outputBuffer,
                                uncompressTimer, writeTimer, bWriteSymlinks,
                                adjuster, bStopOnException, ref data, requestExternalDataPath);
                        }
                    }

                    return totalWritten;
                }
                finally
                {
                    FlexibleBufferPool.Shared.ReturnBuffer(outputBuffer);
                    FlexibleBufferPool.Shared.ReturnBuffer(data.Data);
                }
            }
            finally
            {
                reader.CloseRead();
            }
        }

        /// <summary>
        /// Turns one packet entry into bytes on disk and returns the uncompressed length written.
        /// It returns 0 when the entry was purged, or when any step failed with bStopOnException
        /// off, and the reason then goes to info.error. Archived entries only carry an
        /// ExternalDataInfo; when that data is not purged, ExternalData.ReadExternalData loads the
        /// real bytes into data and its returned size replaces dataSize before uncompressing.
        /// </summary>
        static int UncompressAndWriteFile(
            ObjectDataWriter writer,
            DownloadFileInfo info,
            int dataSize,
            byte[] outputBuffer,
            StatTimer.KnownTimers uncompressTimer,
            StatTimer.KnownTimers writeTimer,
            bool bWriteSymlinks,
            IDownloadActions adjuster,
            bool bStopOnException,
            ref PacketFileReader.FileData data,
            ExternalData.RequestExternalDataPath requestExternalDataPath)
        {
            try
            {
                if (data.IsArchivedData())
                {
                    ExternalDataInfo purgedDataInfo = ExternalDataInfo.FromByteArray(data.Data);

                    if (purgedDataInfo == null)
                        throw ExternalData.BuildUnableToRetrieveDataException(
                            data.segment, null, info.outputfile);

                    // Purged content cannot be fetched, so the file is flagged with bIsPurged and
                    // skipped. In stop mode the exception is thrown instead and rethrown by the
                    // catch below.
                    if (purgedDataInfo.IsPurgedData)
                    {
                        info.bIsPurged = true;
                        CmClientException purgedException =
                            ExternalData.BuildPurgedDataException(data.objId, info.outputfile);

                        if (bStopOnException)
                            throw purgedException;

                        info.error = purgedException.Message;
                        return 0;
                    }

                    dataSize = ExternalData.ReadExternalData(ref data, info.outputfile, requestExternalDataPath);
                }

                // dataSize is measured before uncompressing, so this amount tracks data received
                // while the return value tracks bytes written.
                StatTimer.AddAmount(StatTimer.KnownAmounts.DownloadedDataSize, dataSize);

                int outputBufferLen;

                // Only the first outputBufferLen bytes of the returned array are valid and passed
                // on to Write.
                byte[] uncompressData = Uncompressor.Uncompress(
                    (EnumCompressionType)data.compression,
                    data.Data,
                    dataSize,
                    outputBuffer,
                    uncompressTimer,
                    out outputBufferLen);

                Write(
                    writer, info, data.segment, data.bLastSegment,
                    uncompressData, outputBufferLen,
                    writeTimer, bWriteSymlinks, adjuster, bStopOnException);

                return outputBufferLen;
            }
            catch (Exception ex)
            {
                if (bStopOnException)
                    throw;

                info.error = DownloadErrorMessage.GetFromException(ex);
                return 0;
            }
        }

        /// <summary>
        /// Chooses between creating a real symbolic link and writing the content as a file, and
        /// times either path under writeTimer. A symlink revision becomes a link only when the
        /// caller allows links, SymlinkSupport reports support and the info does not ask for its
        /// content in a file. Otherwise, a symlink whose hash algorithm is not GitSha1Oid is
        /// written as a file with SymlinkUnicodeBom before its content.
        /// </summary>
        static void Write(
            ObjectDataWriter writer,
            DownloadFileInfo info,
            ulong numSegment,
            bool bLastSegment,
            byte[] data,
            int dataLen,
            StatTimer.KnownTimers writeTimer,
            bool bWriteSymlinks,
            IDownloadActions adjuster,
            bool bStopOnException)
        {
            int time = StatTimer.GetTime();

            bool bIsUnixSymlink = EnumRevisionType.enSymLink == info.DataType;

            bool bWriteSymlinkUnicodeBom = bIsUnixSymlink &&
                !(info.HashInfo.HashAlgorithm == HashAlgorithmType.GitSha1Oid);

            if (bWriteSymlinks && SymlinkSupport.IsUnixOrEnabled() &&
                bIsUnixSymlink && !info.bWriteSymlinkContentToFile)
            {
                WriteSymLink(info, data, dataLen, bStopOnException);
            }
            else
            {
                WriteFile(
                    writer,
                    info,
                    numSegment,
                    bLastSegment,
                    data,
                    dataLen,
                    bWriteSymlinkUnicodeBom,
                    adjuster,
                    bStopOnException);
            }

            StatTimer.UpdateTimer(writeTimer, time);
        }

        /// <summary>
        /// Opens the writer, writes the optional prefix and then the data, and closes it again.
        /// Close, attribute adjustment and ReleaseLock happen only when Open returned true. Big
        /// files are written at the segment's offset, so segments may be written in any order:
        /// segment 3 lands at byte 3 * BaseServices.MAX_FRAGMET_SIZE. Other files append, passing
        /// bLastSegment to the writer. Errors are stored in info.error unless bStopOnException is
        /// set.
        /// </summary>
        static void WriteFile(
            ObjectDataWriter writer,
            DownloadFileInfo info,
            ulong numSegment,
            bool bLastSegment,
            byte[] data,
            int dataLen,
            bool bWriteSymlinkUnicodeBom,
            IDownloadActions adjuster,
            bool bStopOnException)
        {
            // The prefix is skipped when the content already begins with it, so it is never
            // written twice.
            bWriteSymlinkUnicodeBom = bWriteSymlinkUnicodeBom &&
                !StartsWithSymlinkUnicodeBom(data, dataLen);

            bool bIsOpened = false;

            try
            {
                try
                {
                    bIsOpened = writer.Open();

                    if (bWriteSymlinkUnicodeBom)
                        writer.Append(SymlinkUnicodeBom, SymlinkUnicodeBom.Length, false);

                    info.bWritten = info.IsBigFile ?
                        writer.WritePartialOnOffset((long)numSegment * BaseServices.MAX_FRAGMET_SIZE, data, dataLen) :
                        writer.Append(data, dataLen, bLastSegment);
                }
                finally
                {
                    if (bIsOpened)
                        writer.Close();
                }

                // The prefix makes the file differ from the server content, so its hash is
                // recomputed from the file on disk and its size becomes prefix plus data, e.g. 2 +
                // 10 = 12 bytes for a 10-byte target.
                if (bWriteSymlinkUnicodeBom && info.bCalculateFileInfo)
                {
                    info.SetLocalFileHash(BaseServices.CalcHashInfo(
                        info.outputfile, false, info.HashInfo.HashAlgorithm));

                    info.SetLocalFileSize(SymlinkUnicodeBom.Length + dataLen);
                }

                if (bIsOpened && adjuster != null)
                    adjuster.AdjustFileAttributes(info);
            }
            catch (Exception ex)
            {
                if (bStopOnException)
                    throw;

                info.error = DownloadErrorMessage.GetFromException(ex);
            }
            finally
            {
                if (bIsOpened)
                    writer.ReleaseLock();
            }
        }

        /// <summary>
        /// Compares the first two bytes with SymlinkUnicodeBom. The length check runs first, so
        /// null data with dataLen 0, as passed for files missing from a packet, is never indexed.
        /// </summary>
        static bool StartsWithSymlinkUnicodeBom(byte[] data, int dataLen)
        {
            return dataLen >= SymlinkUnicodeBom.Length &&
                data[0] == SymlinkUnicodeBom[0] &&
                data[1] == SymlinkUnicodeBom[1];
        }

        /// <summary>
        /// Creates or updates a symbolic link at info.outputfile whose target is the decoded
        /// content: UTF-8 for GitSha1Oid hashes, Encoding.Unicode otherwise. On Windows the
        /// target's separators are converted first. When bCalculateFileInfo is set, the timestamp
        /// comes from the link and the size from info.Size. The hash is the server's unless running
        /// on Windows, where it is recomputed from the converted text re-encoded with the same
        /// encoding.
        /// </summary>
        static void WriteSymLink(DownloadFileInfo info, byte[] data, int dataLen, bool bStopOnException)
        {
            try
            {
                // Null data leaves no target to point to; this exception is handled by the catch
                // below like any other failure.
                if (data == null)
                    throw new CmException("CANNOT_CREATE_SYMLINK");

                string contents = info.HashInfo.HashAlgorithm == HashAlgorithmType.GitSha1Oid ?
                    System.Text.Encoding.UTF8.GetString(data, 0, dataLen) :
                    System.Text.Encoding.Unicode.GetString(data, 0, dataLen);

                bool bIsWindowsPlatform = false;

                if (PlatformIdentifier.IsWindows())
                {
                    contents = WindowsPlatform.ToNativeSymlinkSeparator(contents);
                    bIsWindowsPlatform = true;
                }

                bool bSuccess = Symlink.Update(info.outputfile, contents);

                if (!bSuccess)
                    throw new CmException(
                        "CANNOT_CREATE_WINDOWS_SYMLINK", info.outputfile, contents);

                info.bWritten = true;
                if (!info.bCalculateFileInfo)
                    return;

                info.SetLocalFileTimestamp(Symlink.GetSymlinkLastWriteTimeUtc(info.outputfile));
                info.SetLocalFileSize(info.Size);

                if (!bIsWindowsPlatform)
                {
                    info.SetLocalFileHash(info.HashInfo);
                    return;
                }

                System.Text.Encoding currentEncoding =
                    info.HashInfo.HashAlgorithm == HashAlgorithmType.GitSha1Oid ?
                        System.Text.Encoding.UTF8 :
                        System.Text.Encoding.Unicode;

                byte[] newData = currentEncoding.GetBytes(contents);

                info.SetLocalFileHash(new HashInfo(
                    info.HashInfo.HashAlgorithm, CryptoServices.ComputeHash(
                        info.HashInfo.HashAlgorithm, newData)));
            }
            catch (Exception ex)
            {
                if (bStopOnException)
                    throw;

                // Builds the same text as DownloadErrorMessage.GetFromException, with the stack
                // trace appended only when the client config asks for it.
                info.error = Localization.GetCorrectExceptionMessage(ex.Message);

                if (ClientConfig.Get().DumpStackTrace())
                    info.error = info.error + " " + ex.StackTrace;
            }
        }

        /// <summary>
        /// Outcome of a small-files batch. DownloadedFiles starts as the infos matched in the
        /// packet and MissingFiles starts empty. UncompressAndWriteSmallFiles appends to both after
        /// construction, which readonly allows because only the list references are fixed.
        /// </summary>
        internal struct UncompressAndWriteSmallFilesResult
        {
            internal readonly int WrittenBytes;
            internal readonly List<DownloadFileInfo> MissingFiles;
            internal readonly List<DownloadFileInfo> DownloadedFiles;

            internal UncompressAndWriteSmallFilesResult(
                int writtenBytes,
                List<DownloadFileInfo> downloadedFiles)
            {
                WrittenBytes = writtenBytes;
                DownloadedFiles = downloadedFiles;
                MissingFiles = new List<DownloadFileInfo>();
            }
        }

        /// <summary>
        /// Outcome of one segment. A WrittenBytes of -1 marks a missing segment, while 0 is a
        /// normal result, for example after a failure recorded in info.error.
        /// </summary>
        internal struct UncompressAndWriteSegmentResult
        {
            internal readonly int WrittenBytes;
            internal readonly bool IsLastSegment;

            internal bool IsMissing { get { return WrittenBytes == -1; } }

            internal static UncompressAndWriteSegmentResult BuildMissing()
            {
                return new UncompressAndWriteSegmentResult(-1, false);
            }

            internal static UncompressAndWriteSegmentResult BuildWritten(
                int writtenBytes,
                bool bIsLastSegment)
            {
                return new UncompressAndWriteSegmentResult(writtenBytes, bIsLastSegment);
            }

            private UncompressAndWriteSegmentResult(int writtenBytes, bool bIsLastSegment)
            {
                WrittenBytes = writtenBytes;
                IsLastSegment = bIsLastSegment;
            }
        }

        /// <summary>
        /// Prefix written before non-GitSha1Oid symlink content stored as a regular file, and
        /// looked for by StartsWithSymlinkUnicodeBom.
        /// </summary>
        static byte[] SymlinkUnicodeBom = new byte[] { 0xff, 0xfe };
    }
}
