/*
 * Records the latest pair of synchronized local and foreign changesets for one branch.
 * SaveLastSync resolves the local changeset id to its GUID and writes both markers into the
 * branch's sync settings. It then persists those settings through the sync storage under the local
 * branch id and logs the result.
 */
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils;

using Codice.Client.BaseCommands.Sync.Storage;

namespace Codice.Client.BaseCommands.Sync
{
    internal class LastSyncUpdater
    {
        internal LastSyncUpdater(
            RepositoryInfo repInfoParam,
            BranchInfo branchInfoParam,
            SyncSettings settingsParam,
            SyncStorage syncStorageParam)
        {
            mRepInfo = repInfoParam;
            mLocalBranchInfo = branchInfoParam;
            mSettings = settingsParam;
            mSyncStorage = syncStorageParam;
        }

        internal void SaveLastSync(ForeignCsetEquivalence lastCset)
        {
            // With no equivalence, nothing is loaded, changed or saved.
            if (lastCset == null)
                return;

            // The local changeset id is resolved to a ChangesetInfo because the settings keep the
            // synced changeset by its GUID, not by id.
            ChangesetInfo lastSyncedCsetInfo = PlasticOperations.LoadChangesetInfoFromCsetId(
                mRepInfo, lastCset.LocalCset);
                
            // The settings object given to the constructor is changed in place before it is saved,
            // so anything else holding the same instance sees the new values.
            mSettings.LastForeignCset = lastCset.ForeignCset;
            mSettings.LastSyncedCset = lastSyncedCsetInfo.GUID;

            mSyncStorage.SaveBranchSettings(mLocalBranchInfo.Id, mSettings);

            mLog.InfoFormat(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BisyncSyncStatusSaved),
                lastCset.LocalCset, mSettings.Type, lastCset.ForeignCset);
        }

        readonly RepositoryInfo mRepInfo;
        readonly BranchInfo mLocalBranchInfo;
        readonly SyncSettings mSettings;
        readonly SyncStorage mSyncStorage;

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("sync");
    }
}
