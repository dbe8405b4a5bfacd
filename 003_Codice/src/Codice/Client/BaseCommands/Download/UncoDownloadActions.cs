/*
 * Callback set used by UncoFileDownloader. It only fixes the timestamp, protections and writable
 * state of each written file and records the resulting timestamp. Its progress, cancellation and
 * batch hooks do nothing.
 */
using System;
using System.Collections.Generic;

using Codice.Utils;
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Common.WkTree;

namespace Codice.Client.BaseCommands.Download
{
    internal class UncoDownloadActions : IDownloadActions
    {
        public UncoDownloadActions(ReadOnlySetter readOnlySetter)
        {
            mReadOnlySetter = readOnlySetter;
        }

        /// <summary>
        /// The cast requires every info passed here to be an UncoDownloadFileInfo. Files that were
        /// not written are skipped.
        /// </summary>
        public void AdjustFileAttributes(DownloadFileInfo info)
        {
            if (!info.bWritten)
                return;

            UncoDownloadFileInfo updateInfo = (UncoDownloadFileInfo)info;

            DateTime localFileTimestamp = BaseServices.AdjustFile(
                info.outputfile, updateInfo.RevInfo.UtcTimeStamp, true,
                updateInfo.FsProtection, mReadOnlySetter.KeepWritable(updateInfo.outputfile));

            info.SetLocalFileTimestamp(localFileTimestamp);
        }

        public void BeforeBigFileSegmentDownloaded(DownloadFileInfo fileInfo) { }

        public void UpdateDownloadedProgress(int size) { }

        public void AfterFilesDownloaded(IList<DownloadFileInfo> data) { }

        public void BeforeFilesDownloaded(DownloadFileInfo[] files)
        {
        }

        /// <summary>
        /// Downloads run through these actions are never reported as cancelled.
        /// </summary>
        public bool IsCanceled()
        {
            return false;
        }

        public void AddMissingFilesToDownload(int missingFilesToDownloadCount)
        {
        }

        readonly ReadOnlySetter mReadOnlySetter;
    }
}
