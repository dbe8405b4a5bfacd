using System;
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.CheckIn.Progress
{
    /// <summary>
    /// Builds the texts that show a check-in upload's progress, from the localized messages it is
    /// given once.
    /// </summary>
    public class CheckinUploadProgressRender
    {
        public CheckinUploadProgressRender(
            string parallelMsg,
            string parallelUploadNumThreadsMsg,
            string uploadingFilesMsg,
            string uploadingFileDataMsg,
            string ofMsg,
            string remainingMsg)
        {
            mParallelMsg = parallelMsg;
            mParallelUploadNumThreadsMsg = parallelUploadNumThreadsMsg;
            mUploadingFilesMsg = uploadingFilesMsg;
            mUploadingFileDataMsg = uploadingFileDataMsg;
            mOfMsg = ofMsg;
            mRemainingMsg = remainingMsg;
        }

        /// <summary>
        /// "uploaded of total", followed by the speed and remaining time once the transfer has
        /// run long enough to estimate them.
        /// </summary>
        public string GetUploadSize(
            long uploadedSize,
            long totalSize,
            BuildProgressSpeedAndRemainingTime.ProgressData progressData)
        {
            string result = GetTransferText(uploadedSize, totalSize);

            if (progressData == null)
                return result;

            return result + BuildProgressSpeedAndRemainingTime.ForTransfer(
                progressData, DateTime.Now, totalSize, uploadedSize,
                SPEED_SMOOTHING_FACTOR, mRemainingMsg);
        }

        /// <summary>
        /// What is being uploaded now, its texts' placeholders filled: the thread count of a
        /// parallel upload, the number of files of a block, or the workspace-relative path and the
        /// size of a single file. Empty when nothing is being uploaded.
        /// </summary>
        public string GetCurrentFileInfo(CurrentUploadBlock block, string wkPath)
        {
            if (block.IsMultiThreadUpload())
                return mParallelMsg + ": " + string.Format(
                    mParallelUploadNumThreadsMsg, block.GetMultiThreadUploadThreads());

            if (block.FileCount > 1)
                return string.Format(mUploadingFilesMsg, block.FileCount);

            if (string.IsNullOrEmpty(block.Path))
                return string.Empty;

            return string.Format(mUploadingFileDataMsg, GetRelativePath(block.Path, wkPath),
                SizeConverter.ConvertToSizeString(block.FileSize));
        }

        /// <summary>
        /// The current block gets its own progress only while a single file is being uploaded
        /// in blocks and the whole upload is not finished.
        /// </summary>
        public bool NeedShowCurrentBlockForUploadProgress(
            long uploadedSize,
            long totalSize,
            CurrentUploadBlock block,
            int currentTime)
        {
            if (uploadedSize >= totalSize)
                return false;

            if (block.IsMultiThreadUpload() || block.FileCount != 1)
                return false;

            return block.BlockSize > 0 && block.FileSize > block.BlockSize;
        }

        public string GetCurrentBlockUploadSize(CurrentUploadBlock block, int currentTime)
        {
            return GetTransferText(block.UploadedSize, block.BlockSize);
        }

        string GetTransferText(long transferredSize, long totalSize)
        {
            string transferred;
            string total;
            GetFormattedSizes.ForTransfer(
                transferredSize, totalSize, out transferred, out total);

            return transferred + " " + mOfMsg + " " + total;
        }

        static string GetRelativePath(string path, string wkPath)
        {
            if (string.IsNullOrEmpty(wkPath) ||
                !path.StartsWith(wkPath, StringComparison.OrdinalIgnoreCase))
                return path;

            return path.Substring(wkPath.Length).TrimStart(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        readonly string mParallelMsg;
        readonly string mParallelUploadNumThreadsMsg;
        readonly string mUploadingFilesMsg;
        readonly string mUploadingFileDataMsg;
        readonly string mOfMsg;
        readonly string mRemainingMsg;

        const double SPEED_SMOOTHING_FACTOR = 0.3;
    }
}
