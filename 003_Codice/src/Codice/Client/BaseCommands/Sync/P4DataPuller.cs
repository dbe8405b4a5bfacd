/*
 * Pulls file contents for p4 sources through a p4 workspace rooted at the p4 temp folder.
 * Initialize sets up the client and an initial sync to just before the first changeset to pull.
 * Each PullFileChanges call then syncs the workspace to its changeset and reads the files of its
 * ModifiedContent changes straight from disk, timing the step. Dispose deletes the whole temp
 * folder.
 */
using System.Collections.Generic;
using System.IO;

using static Codice.Client.BaseCommands.Import.Commit;
using Codice.Foreign;
using Codice.Foreign.P4.Tasks.CommandLine;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    internal class P4DataPuller : IDataPuller
    {
        internal P4DataPuller(SyncSettings settings)
        {
            mSettings = settings;
            mLog.Info("Using P4 cli to pull data");
        }

        /// <summary>
        /// The list must not be empty, because its first entry is read. For example, a first
        /// revision of 120 gives an initial sync to 119, and a revision of 0 stays at 0.
        /// </summary>
        void IDataPuller.Initialize(List<ForeignChangeset> foreignCsetsToPull)
        {
            string rootFolder = mSettings.RootPath;

            int firstRevisionNumber = foreignCsetsToPull[0].Revision > 0 ?
                foreignCsetsToPull[0].Revision - 1 : 0;

            P4Connection p4Connection = new P4Connection(
                mSettings.User, mSettings.Password, mSettings.Url, mSettings.P4Threads);

            P4SetupClient.Execute(rootFolder, p4Connection);

            P4InitSync.Execute(p4Connection, firstRevisionNumber);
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
            BaseServices.DeleteDirectory(P4Constants.TEMP_FOLDER);
        }

        List<PulledBlob> DownloadAllData(
            ForeignChangeset changeset,
            List<Change> changes)
        {
            P4Connection p4Connection = new P4Connection(
                mSettings.User, mSettings.Password, mSettings.Url, mSettings.P4Threads);

            // Each call syncs the workspace to this changeset's revision before any file is read,
            // so the files read are the ones at that revision.
            P4SyncToChange.Execute(p4Connection, changeset.Revision);

            List <PulledBlob> result = new List<PulledBlob>();

            foreach (Change change in changes)
            {
                ModifiedContent modified = change as ModifiedContent;

                if (modified == null)
                    continue;

                PulledBlob pulledBlob = GetForeignFileData(modified);

                if (pulledBlob == null)
                    continue;

                result.Add(pulledBlob);
            }

            return result;
        }

        PulledBlob GetForeignFileData(ModifiedContent modified)
        {
            // The change path is appended directly to the temp folder and then normalised. The
            // file must exist, because its size is read from disk.
            string diskPath = Path.GetFullPath(
                P4Constants.TEMP_FOLDER + modified.Path);

            PulledBlob blob = new PulledBlob();
            blob.Path = modified.Path;
            blob.DiskPath = diskPath;
            blob.Size = new FileInfo(diskPath).Length;
            blob.Change = modified;
            return blob;
        }

        SyncSettings mSettings;
        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
