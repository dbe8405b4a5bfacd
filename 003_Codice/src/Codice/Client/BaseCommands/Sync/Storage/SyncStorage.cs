/*
 * Gives one repository's sync data on disk a single entry point. The folder is resolved from sync
 * type, organization and repository GUID. Changeset-to-foreign-revision mappings go to
 * ChangesetStorage, branch and tag references to ReferenceStorage, and settings to the static
 * SettingsStorage. Full instances come only from BuildSyncStorage, which initialises both stores
 * before any lookup. The static helpers read settings or changeset mappings without building the
 * reference store. Every changeset save method flushes right after writing, and Close only
 * flushes.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class SyncStorage
    {
        /// <summary>
        /// Private, so BuildSyncStorage is the only way to get an instance, and it always runs
        /// LoadMappings after construction.
        /// </summary>
        SyncStorage(
            string type,
            string organization,
            Guid repGuid,
            int csetsWriteBlock)
        {
            mType = type;

            // Resolving the folder also creates it on disk when it is missing.
            mRepStorageFolder = SyncStorageFolder.GetRepositoryStorageFolder(
                type, organization, repGuid);

            // The write block size is handed to ChangesetStorage unchanged, and the short
            // BuildSyncStorage overload passes 0.
            mChangesetStorage = new ChangesetStorage(
                mRepStorageFolder, csetsWriteBlock);

            mReferenceStorage = new ReferenceStorage(
                mRepStorageFolder);
        }

        /// <summary>
        /// Reads repository settings from the same folder layout without loading any mappings.
        /// </summary>
        public static SyncSettings LoadRepositorySettings(
            string type, string organization, Guid repGuid)
        {
            string repStorageFolder = SyncStorageFolder.GetRepositoryStorageFolder(
                type, organization, repGuid);

            return SettingsStorage.GetRepositorySettings(repStorageFolder, type);
        }

        /// <summary>
        /// Only the changeset store is built, with write block 0, and it is initialised before
        /// being returned behind the read-only interface.
        /// </summary>
        public static IReadonlyChangesetStorage GetReadonlyChangesetStorage(
            string type, string organization, Guid repGuid)
        {
            string repStorageFolder = SyncStorageFolder.GetRepositoryStorageFolder(
                type, organization, repGuid);

            ChangesetStorage storage = new ChangesetStorage(repStorageFolder, 0);
            storage.Initialize();

            return storage;
        }

        public static SyncStorage BuildSyncStorage(string type, string organization, Guid repGuid)
        {
            return BuildSyncStorage(type, organization, repGuid, 0);
        }

        /// <summary>
        /// LoadMappings must run before callers use the lookups, which is why construction and
        /// loading are tied together here.
        /// </summary>
        public static SyncStorage BuildSyncStorage(
            string type, string organization, Guid repGuid, int csetsWriteBlock)
        {
            SyncStorage result = new SyncStorage(type, organization, repGuid, csetsWriteBlock);
            result.LoadMappings();
            return result;
        }

        public void SaveRepositorySettings(SyncSettings settings)
        {
            SettingsStorage.SaveRepositorySettings(mRepStorageFolder, settings);
        }

        public void SaveBranchSettings(long branchId, SyncSettings settings)
        {
            SettingsStorage.SaveBranchSettings(mRepStorageFolder, branchId, settings);
        }

        public void SaveP4MultibranchSettings(string url, string mainFolder, string branchesFolder)
        {
            SettingsStorage.SaveP4MultibranchSettings(mRepStorageFolder, url, mainFolder, branchesFolder);
        }

        public void SaveP4MultibranchLastSynchronizedChangelistId(int changelistId)
        {
            SettingsStorage.SaveP4MultibranchLastPulledChangelist(mRepStorageFolder, changelistId);
        }

        public SyncSettings LoadRepositorySettings()
        {
            return SettingsStorage.GetRepositorySettings(mRepStorageFolder, mType);
        }

        public SyncSettings LoadP4MultibranchSettings()
        {
            return SettingsStorage.GetP4MultibranchSettings(mRepStorageFolder);
        }

        public int LoadP4MultibranchLastSynchronizedChangelistId()
        {
            return SettingsStorage.GetP4MultibranchLastPulledChangelist(mRepStorageFolder);
        }

        /// <summary>
        /// Reads the same data as LoadP4MultibranchSettings.
        /// </summary>
        public SyncSettings LoadP4MultibranchLastSynchronizedSettings()
        {
            return SettingsStorage.GetP4MultibranchSettings(mRepStorageFolder);
        }

        /// <summary>
        /// mType is passed so the branch settings are read for this instance's sync type.
        /// </summary>
        public SyncSettings LoadBranchSettings(long branchId)
        {
            return SettingsStorage.GetBranchSettings(mRepStorageFolder, branchId, mType);
        }

        /// <summary>
        /// Tags and branches go to the same ReferenceStorage map, keyed only by object id.
        /// </summary>
        public TranslatedForeignReference GetTagMapping(long markerId)
        {
            return mReferenceStorage.GetMapping(markerId);
        }

        public TranslatedForeignReference GetBranchMapping(long brId)
        {
            return mReferenceStorage.GetMapping(brId);
        }

        public bool TryGetBranchMapping(long brId, out TranslatedForeignReference reference)
        {
            return mReferenceStorage.TryGetMapping(brId, out reference);
        }

        public IList<long> GetRelevantReferenceChangesets()
        {
            return mReferenceStorage.GetAllReferencedChangesets();
        }

        public void SaveBranchMapping(long brId, string reference, long csetId)
        {
            mReferenceStorage.SaveMapping(brId, reference, csetId);
        }

        public void SaveTagMapping(long markerId, string reference, long csetId)
        {
            mReferenceStorage.SaveMapping(markerId, reference, csetId);
        }

        /// <summary>
        /// Reverse lookup from a foreign revision string to a changeset id.
        /// </summary>
        public long GetChangesetMapping(string commit)
        {
            return mChangesetStorage.GetChangesetId(commit);
        }

        public string GetChangesetMapping(long csetId)
        {
            return mChangesetStorage.GetForeignRevision(csetId);
        }

        public bool TryGetChangesetMapping(long csetId, out string foreingRevision)
        {
            return mChangesetStorage.TryGetForeignRevision(csetId, out foreingRevision);
        }

        public bool HasChangesetMapping(long csetId)
        {
            return mChangesetStorage.HasChangesetMapping(csetId);
        }

        /// <summary>
        /// The numeric commit is stored as its decimal string, and the changeset id is narrowed to
        /// int.
        /// </summary>
        public void SaveChangesetMapping(long csetId, int commit)
        {
            mChangesetStorage.SaveChangesetMapping((int)csetId, commit.ToString());
            mChangesetStorage.FlushCaches();
        }

        /// <summary>
        /// Each of these saves flushes right away, so the mapping reaches disk before the next one
        /// is written.
        /// </summary>
        public void SaveGitPushedChangesetMapping(long csetId, string commit)
        {
            mChangesetStorage.SaveGitPushedChangesetMapping(csetId, commit);
            mChangesetStorage.FlushCaches();
        }

        public void SaveGitPulledChangesetMapping(long csetId, GitCommit commit)
        {
            mChangesetStorage.SaveGitPulledChangesetMapping(csetId, commit);
            mChangesetStorage.FlushCaches();
        }

        /// <summary>
        /// Fills the passed GitCommit with the extended data stored for the changeset.
        /// </summary>
        public void ReadExtendedGitCommitInfo(long csetId, GitCommit result)
        {
            mChangesetStorage.ReadExtendedGitCommitInfo(csetId, result);
        }

        public List<string> GetAllSortedChangesetMappings()
        {
            return mChangesetStorage.GetAllSortedChangesetMappings();
        }

        public List<long> GetAllChangesetIdsMapped()
        {
            return mChangesetStorage.GetAllChangesetIdsMapped();
        }

        /// <summary>
        /// Returns the list held by ChangesetStorage itself.
        /// </summary>
        public List<MappingWarning> GetMappingWarnings()
        {
            return mChangesetStorage.MappingWarnings;
        }

        /// <summary>
        /// Performs the same flush as Flush. StorageUpgrader calls it in a finally block after
        /// migrating.
        /// </summary>
        public void Close()
        {
            Flush();
        }

        /// <summary>
        /// Only the changeset store is flushed, and the reference store is not touched here.
        /// </summary>
        public void Flush()
        {
            mChangesetStorage.FlushCaches();
        }

        public ChangesetStorage GetChangesetStorage()
        {
            return mChangesetStorage;
        }

        public string GetObjectsFolder()
        {
            // The "objects" subfolder is created on first request.
            string path = Path.Combine(mRepStorageFolder, "objects");

            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            return path;
        }

        internal ReferenceStorage GetReferenceStorage()
        {
            return mReferenceStorage;
        }

        public string GetStorageFolder()
        {
            return mRepStorageFolder;
        }

        void LoadMappings()
        {
            mChangesetStorage.Initialize();
            mReferenceStorage.Initialize();
        }

        string mType;

        string mRepStorageFolder;

        ChangesetStorage mChangesetStorage;
        ReferenceStorage mReferenceStorage;

        /// <summary>
        /// Not assigned by this class, so callers set it after building the storage.
        /// </summary>
        public IRevisionTranslator RevisionResolver;
    }
}
