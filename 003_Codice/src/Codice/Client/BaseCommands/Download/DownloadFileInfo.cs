/*
 * Holds one file revision to fetch from a server, plus the state a download fills in as it runs.
 * The readonly fields describe the request. RevIdToDownload starts equal to RequestedRevId and may
 * later point at a revision in another repository, which IsRestoringMissingData detects. Workers
 * record failure in error and purge status in bIsPurged; both are volatile so other threads see
 * the writes. The local timestamp, size and hash setters feed GetCalculatedLocalFileInfo.
 */
using System;

using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Download
{
    public class DownloadFileInfo
    {
        public bool IsCorrect { get { return error == string.Empty; } }
        /// <summary>
        /// A Size of -1 marks raw mode, which has no known length and no segment count.
        /// </summary>
        public bool IsRawMode { get { return Size == -1; } }
        public bool IsBigFile { get { return Size >= BaseServices.MAX_FRAGMET_SIZE; } }

        public readonly string Server;
        public readonly RepId RepId;
        public readonly long RequestedRevId;
        public readonly long Size;
        public readonly HashInfo HashInfo;
        public readonly EnumRevisionType DataType;
        public readonly bool bFileExist = false;
        public readonly bool bCalculateFileInfo;
        public readonly string outputfile;

        public bool bWriteEmptyData = true;
        public volatile string error = string.Empty;
        public volatile bool bIsPurged = false;
        public bool bWriteSymlinkContentToFile;
        public bool bWritten = false;
        public long RevIdToDownload = -1;

        public DownloadFileInfo(
            string server,
            RepId repId,
            long requestedRevId,
            long size,
            HashInfo hashInfo,
            EnumRevisionType dataType,
            bool bCalculateFileInfo,
            string outputfile,
            bool bFileExist)
        {
            Server = server;
            RepId = repId;
            RequestedRevId = requestedRevId;
            Size = size;
            HashInfo = hashInfo;
            DataType = dataType;
            this.outputfile = outputfile;
            this.bFileExist = bFileExist;
            this.bCalculateFileInfo = bCalculateFileInfo;
            // Starting equal to the requested id keeps IsRestoringMissingData false until a caller
            // points the download at another revision.
            RevIdToDownload = RequestedRevId;
        }

        public void SetLocalFileTimestamp(DateTime timestamp)
        {
            mFileLocalTimestamp = timestamp;
        }

        public void SetLocalFileSize(long size)
        {
            mFileLocalSize = size;
        }

        public void SetLocalFileHash(HashInfo hash)
        {
            mFileLocalHash = hash;
        }

        public FileLocalInfo GetCalculatedLocalFileInfo()
        {
            // Returns null unless the caller asked for local info, so unset local fields are never
            // reported.
            if (!bCalculateFileInfo)
                return null;

            return new FileLocalInfo(mFileLocalTimestamp, mFileLocalSize, mFileLocalHash);
        }

        public bool IsRestoringMissingData()
        {
            return RequestedRevId != RevIdToDownload;
        }

        internal int GetTotalSegments()
        {
            if (Size == -1)
                return -1;

            // Rounds up. A Size of exactly one fragment gives 1 segment, one byte more gives 2,
            // and a Size of 0 gives 0.
            return (int)((Size + BaseServices.MAX_FRAGMET_SIZE - 1)
                / BaseServices.MAX_FRAGMET_SIZE);
        }

        private DateTime mFileLocalTimestamp;
        private long mFileLocalSize;
        private HashInfo mFileLocalHash;
    }
}
