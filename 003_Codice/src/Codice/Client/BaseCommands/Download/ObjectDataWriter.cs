/*
 * Writes downloaded file data to disk with optional end-of-line conversion and records the
 * resulting local size and hash. Build creates one writer per file. The call order is Open, then
 * any number of Append or WritePartialOnOffset calls, then Close or CloseBigFile, then
 * ReleaseLock. Open keeps a write stream on the file as a lock, while each write opens its own
 * stream with ReadWrite sharing. Appended chunks are converted on the fly, whereas offset writes
 * are raw, and big files are converted as a whole when closed.
 */
using System;
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.Client.BaseCommands.Download
{
    public class ObjectDataWriter
    {
        ObjectDataWriter(
            DownloadFileInfo info,
            EolDataConverter eolDataConverter)
        {
            mFileInfo = info;
            mEolDataConverter = eolDataConverter;
        }

        /// <summary>
        /// The converter is null unless conversion applies, and a null converter means bytes are
        /// written exactly as received.
        /// </summary>
        public static ObjectDataWriter Build(
            DownloadFileInfo info,
            EolConversionFilter eolFilter)
        {
            return new ObjectDataWriter(info,
                GetEolDataConverter(info.outputfile,
                    info.Size, info.DataType, info.HashInfo.HashAlgorithm,
                    eolFilter));
        }

        /// <summary>
        /// Returns false when the writer is already open or a lock stream from an earlier open has
        /// not been released yet. An existing file is made writable and truncated, and a missing
        /// one is created.
        /// </summary>
        public bool Open()
        {
            lock (mSyncLock)
            {
                if (mbIsOpen || mLockStream != null)
                    return false;

                if (mFileInfo.bFileExist)
                    BaseServices.SetNonReadOnlyAttributes(mFileInfo.outputfile);

                mLockStream = OpenFileStream(mFileInfo.outputfile,
                    mFileInfo.bFileExist ? FileMode.Truncate : FileMode.Create);
                mbIsOpen = true;
                return true;
            }
        }

        /// <summary>
        /// Succeeds only after Close or CloseBigFile has cleared the open flag while the lock
        /// stream is still held. Calling it while the writer is open returns false and keeps the
        /// lock.
        /// </summary>
        public bool ReleaseLock()
        {
            lock (mSyncLock)
            {
                 if (mLockStream == null || mbIsOpen)
                    return false;

                 int time = Environment.TickCount;

                 mLockStream.Close();
                 mLockStream = null;

                 StatTimer.UpdateTimer(StatTimer.KnownTimers.timerWrite, time);
                 return true;
            }
        }

        public bool Close()
        {
            lock (mSyncLock)
            {
                if(!mbIsOpen)
                    return false;

                mbIsOpen = false;

                // The size comes from the lock stream, which stays open until ReleaseLock.
                FillLocalInfo(mFileInfo, mEolDataConverter, mLockStream.Length);
                return true;
            }
        }

        /// <summary>
        /// Used for files written in segments. With bLeaveAsMissing and data on disk, the file is
        /// emptied only when bWriteEmptyData allows it, but the size used below is 0 either way.
        /// Whole-file conversion runs only for a correct download that has a converter and some
        /// data.
        /// </summary>
        public bool CloseBigFile(bool bLeaveAsMissing)
        {
            lock (mSyncLock)
            {
                if (!mbIsOpen)
                    return false;

                mbIsOpen = false;

                long fileLength = mLockStream.Length;

                if (bLeaveAsMissing && fileLength > 0)
                {
                    WriteEmptyFile(mFileInfo.outputfile, mFileInfo.bWriteEmptyData);
                    fileLength = 0;
                }

                if (mFileInfo.IsCorrect && mEolDataConverter != null && fileLength > 0)
                    DoFullFileEolConversion(mFileInfo.outputfile, mEolDataConverter);

                FillLocalInfo(mFileInfo, mEolDataConverter, fileLength);
                return true;
            }
        }

        /// <summary>
        /// Does nothing once the download is marked incorrect. A null or empty chunk writes no data
        /// and instead truncates the file when bWriteEmptyData is set. When bLast is true, the
        /// converter's Flush output is written after this chunk.
        /// </summary>
        public bool Append(byte[] data, int dataLen, bool bLast)
        {
            if(!mFileInfo.IsCorrect)
                return false;

            if (data == null || data.Length == 0)
                return WriteEmptyFile(mFileInfo.outputfile, mFileInfo.bWriteEmptyData);

            int time = StatTimer.GetTime();

            using (FileStream writer = OpenFileStream(
                mFileInfo.outputfile, FileMode.Append))
            {
                DoWriteToStream(writer, data, dataLen, mEolDataConverter, bLast);
            }

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerWrite, time);
            return true;
        }

        /// <summary>
        /// Segment bytes go raw to their offset with no EOL conversion, and CloseBigFile converts
        /// the finished file afterwards.
        /// </summary>
        public bool WritePartialOnOffset(long offset, byte[] data, int dataLen)
        {
            if (!mFileInfo.IsCorrect)
                return false;

            if (data == null || data.Length == 0)
                return WriteEmptyFile(mFileInfo.outputfile, mFileInfo.bWriteEmptyData);

            int time = StatTimer.GetTime();

            using (FileStream writer = OpenFileStream(
                mFileInfo.outputfile, FileMode.Open))
            {
                writer.Seek(offset, SeekOrigin.Begin);
                writer.Write(data, 0, dataLen);
            }

            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerWrite, time);
            return true;
        }

        /// <summary>
        /// Returns false without touching the file when empty data must not be written; otherwise
        /// it truncates the file to zero bytes.
        /// </summary>
        static bool WriteEmptyFile(string filePath, bool bWriteEmptyData)
        {
            if (!bWriteEmptyData)
                return false;

            using (OpenFileStream(filePath, FileMode.Truncate))
            {
                return true;
            }
        }

        /// <summary>
        /// Skipped unless the info asks for local data. A converter supplies the converted hash and
        /// size. Without one, the revision's hash and size are used unless the file on disk
        /// differs. For a revision size of 100, a 0-byte file keeps 100, while an 80-byte file logs
        /// a warning and records 80.
        /// </summary>
        static void FillLocalInfo(
            DownloadFileInfo fileInfo,
            EolDataConverter eolDataConverter,
            long fileSize)
        {
            if (!fileInfo.bCalculateFileInfo)
                return;

            if (eolDataConverter != null)
            {
                fileInfo.SetLocalFileHash(eolDataConverter.GetNewHash());
                fileInfo.SetLocalFileSize(eolDataConverter.GetNewSize());
                return;
            }

            fileInfo.SetLocalFileHash(fileInfo.HashInfo);
            fileInfo.SetLocalFileSize(fileInfo.Size);

            if (fileInfo.Size == fileSize)
                return;

            if (fileSize == 0)
            {
                /*
                 * if fileSize==0 the file in the server can be empty
                 * so this is ok.
                 */
                return;
            }

            mLog.WarnFormat(
                "The revision {0} size {1} doesn't match with the data size {2}",
                fileInfo.RequestedRevId,
                fileInfo.Size,
                fileSize);

            fileInfo.SetLocalFileSize(fileSize);
        }

        /// <summary>
        /// Copies the file to a random name in the same folder, then streams the copy back through
        /// the converter into the truncated original and flushes the converter at the end. The copy
        /// is deleted and the pooled buffer returned even when conversion fails.
        /// </summary>
        static void DoFullFileEolConversion(
            string filePath,
            EolDataConverter eolDataConverter)
        {
            string renamedPathToConvert = Path.Combine(Path.GetDirectoryName(filePath), Path.GetRandomFileName());
            File.Copy(filePath, renamedPathToConvert);

            try
            {
                using (FileStream sourceStream = new FileStream(
                    renamedPathToConvert, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream destinationStream = OpenFileStream(
                    filePath, FileMode.Truncate))
                {
                    int copyChunkSize = (int)BaseServices.MAX_FRAGMET_SIZE;
                    byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(copyChunkSize * 2);
                    try
                    {
                        while (true)
                        {
                            int numBytesRead = sourceStream.Read(buffer, 0, copyChunkSize);

                            // No bytes read?
                            if (numBytesRead <= 0)
                            {
                                // yes! We are done!
                                break;
                            }

                            DoWriteToStream(destinationStream, buffer, numBytesRead,
                                eolDataConverter, false);
                        }

                        eolDataConverter.Flush(destinationStream);
                    }
                    finally
                    {
                        FlexibleBufferPool.Shared.ReturnBuffer(buffer);
                    }
                }
            }
            finally
            {
                File.Delete(renamedPathToConvert);
            }
        }

        /// <summary>
        /// With a converter, output goes through a pooled buffer twice the input length, so 4096
        /// input bytes take an 8192-byte buffer. The buffer is returned even if conversion or
        /// writing throws.
        /// </summary>
        static void DoWriteToStream(
            FileStream writer,
            byte[] data,
            int dataLen,
            EolDataConverter eolDataConverter,
            bool bFlushEol)
        {
            if (eolDataConverter == null)
            {
                writer.Write(data, 0, dataLen);
                return;
            }

            byte[] inputBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(dataLen * 2);
            try
            {
                int written;
                eolDataConverter.Convert(data, dataLen, inputBuffer, out written);
                writer.Write(inputBuffer, 0, written);

                if (bFlushEol)
                    eolDataConverter.Flush(writer);
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(inputBuffer);
            }
        }

        static EolDataConverter GetEolDataConverter(
            string filePath,
            long size,
            EnumRevisionType dataType,
            HashAlgorithmType hashAlgorithmType,
            EolConversionFilter eolConversionFilter)
        {
            EolConversion eolConversion = GetEolConversionMode(
                filePath, size, dataType, eolConversionFilter);

            return eolConversion == EolConversion.None
                ? null : new EolDataConverter(eolConversion, hashAlgorithmType);
        }

        /// <summary>
        /// No conversion applies without a filter, for size 0 or less, or for anything that is not
        /// a text file. Otherwise the filter decides from the file path.
        /// </summary>
        static EolConversion GetEolConversionMode(
            string filePath,
            long size,
            EnumRevisionType dataType,
            EolConversionFilter eolConversionFilter)
        {
            if (eolConversionFilter == null)
                return EolConversion.None;

            if (size <= 0)
                return EolConversion.None;

            if (dataType != EnumRevisionType.enTextFile)
                return EolConversion.None;

            return eolConversionFilter.GetEolConversionForExtension(filePath);
        }

        /// <summary>
        /// Makes up to five attempts with 10 ms pauses between them, and the fifth failure rethrows
        /// its exception. The recorded time includes the retries.
        /// </summary>
        static FileStream OpenFileStream(string filePath, FileMode openFileMode)
        {
            int nTries = 0;
            int time = StatTimer.GetTime();

            FileStream result = null;
            do
            {
                try
                {
                    nTries++;
                    result = new FileStream(
                        filePath, openFileMode, FileAccess.Write, FileShare.ReadWrite);
                }
                catch
                {
                    if (nTries == 5)
                        throw;
                    System.Threading.Thread.Sleep(10);
                }
            }
            while (result == null && nTries < 5);

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerCreateWriteFileStream, time);

            return result;
        }

        readonly DownloadFileInfo mFileInfo;
        readonly object mSyncLock = new object();
        readonly EolDataConverter mEolDataConverter = null;

        /// <summary>
        /// Held open from Open until ReleaseLock. This stream and the open flag are changed only
        /// under mSyncLock, which Append and WritePartialOnOffset do not take.
        /// </summary>
        FileStream mLockStream = null;
        bool mbIsOpen = false;

        static readonly ILog mLog = LogManager.GetLogger("FileDownloader");
    }
}
