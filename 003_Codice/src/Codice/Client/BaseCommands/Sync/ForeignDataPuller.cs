/*
 * Pulls file contents for non-p4 sources through the foreign puller, one temporary file per
 * content change. Initialize does nothing. PullFileChanges downloads the ModifiedContent changes
 * of a changeset and records the time taken along with the blob count. Dispose deletes every
 * temporary file created before it.
 */
using System.Collections.Generic;

using static Codice.Client.BaseCommands.Import.Commit;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal class ForeignDataPuller : IDataPuller
    {
        internal ForeignDataPuller(IForeignPuller puller)
        {
            mForeignPuller = puller;
        }

        /// <summary>
        /// No preparation is needed, because each file is fetched on demand per changeset.
        /// </summary>
        void IDataPuller.Initialize(List<ForeignChangeset> foreignCsetsToPull)
        {

        }

        List<PulledBlob> IDataPuller.PullFileChanges(
            ForeignChangeset changeset,
            List<Change> changes)
        {
            int startTimer = System.Environment.TickCount;
            List<PulledBlob> pulledBlobs = DownloadAllData(changeset, changes);
            SyncTimer.Get().UpdateTimer(
                SyncTimer.SyncTimerTypes.GetExternalData, startTimer, pulledBlobs.Count);
            return pulledBlobs;
        }

        void IDataPuller.Dispose()
        {
            mTmpFiles.RemoveTmpFiles();
        }

        List<PulledBlob> DownloadAllData(
            ForeignChangeset changeset,
            List<Change> changes)
        {
            List<PulledBlob> result = new List<PulledBlob>();

            // Only ModifiedContent changes carry data; other change types need no download.
            foreach (Change change in changes)
            {
                ModifiedContent modified = change as ModifiedContent;

                if (modified == null)
                    continue;

                PulledBlob pulledBlob = DownloadForeignFile(changeset, modified);

                if (pulledBlob == null)
                    continue;

                result.Add(pulledBlob);
            }

            return result;
        }

        PulledBlob DownloadForeignFile(
            ForeignChangeset changeset,
            ModifiedContent modified)
        {
            // The temporary file keeps the change's extension and is tracked so that Dispose
            // removes it. The stored size is the one the foreign puller reports for the file it
            // wrote.
            string tmpFile = mTmpFiles.GetTmpFileWithExtension(modified.Path);

            PulledBlob result = new PulledBlob();
            result.Path = modified.Path;
            result.DiskPath = tmpFile;
            result.Size = mForeignPuller.GetFile(changeset,
                modified.Path, tmpFile);
            result.Change = modified;
            return result;
        }

        TmpFiles mTmpFiles = new TmpFiles();
        IForeignPuller mForeignPuller;
    }
}
