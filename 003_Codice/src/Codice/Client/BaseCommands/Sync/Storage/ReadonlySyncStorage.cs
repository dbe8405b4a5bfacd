/*
 * Gives read access to one repository's sync storage folder. Build resolves the folder from type,
 * organization and repository guid. It creates a changeset store with a write block of 0 and a
 * reference store over that folder, then loads both before returning. Tag and branch lookups go to
 * the same reference store, keyed only by id. RevisionResolver is a public field that nothing here
 * assigns.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class ReadonlySyncStorage
    {
        public IRevisionTranslator RevisionResolver;

        /// <summary>
        /// The constructor is private, so Build is the way in, and it guarantees both stores are
        /// loaded before any lookup runs.
        /// </summary>
        public static ReadonlySyncStorage Build(
            string type, string organization, Guid repGuid)
        {
            ReadonlySyncStorage result = new ReadonlySyncStorage(type, organization, repGuid, 0);
            result.LoadMappings();
            return result;
        }

        /// <summary>
        /// Tags and branches share one reference store, so a marker id and a branch id with the
        /// same value resolve to the same entry; null when unmapped.
        /// </summary>
        public TranslatedForeignReference GetTagMapping(long markerId)
        {
            return mReferenceStorage.GetMapping(markerId);
        }

        public TranslatedForeignReference GetBranchMapping(long brId)
        {
            return mReferenceStorage.GetMapping(brId);
        }

        public long GetChangesetMapping(string commit)
        {
            return mChangesetStorage.GetChangesetId(commit);
        }

        public string GetChangesetMapping(long csetId)
        {
            return mChangesetStorage.GetForeignRevision(csetId);
        }

        public bool HasChangesetMapping(long csetId)
        {
            return mChangesetStorage.HasChangesetMapping(csetId);
        }

        public List<long> GetAllChangesetIdsMapped()
        {
            return mChangesetStorage.GetAllChangesetIdsMapped();
        }

        /// <summary>
        /// The "objects" subfolder is created on first request, so callers always get an existing
        /// directory.
        /// </summary>
        public string GetObjectsFolder()
        {
            string objectsFolder = Path.Combine(mRepStorageFolder, "objects");
            if (!Directory.Exists(objectsFolder))
                Directory.CreateDirectory(objectsFolder);

            return objectsFolder;
        }

        private void LoadMappings()
        {
            mChangesetStorage.Initialize();
            mReferenceStorage.Initialize();
        }

        /// <summary>
        /// csetsWriteBlock is passed through to ChangesetStorage; Build always supplies 0.
        /// </summary>
        private ReadonlySyncStorage(string type, string organization, Guid repGuid, int csetsWriteBlock)
        {
            mRepStorageFolder = SyncStorageFolder.GetRepositoryStorageFolder(type, organization, repGuid);

            mChangesetStorage = new ChangesetStorage(mRepStorageFolder, csetsWriteBlock);
            mReferenceStorage = new ReferenceStorage(mRepStorageFolder);
        }

        private string mRepStorageFolder;

        private ChangesetStorage mChangesetStorage;
        private ReferenceStorage mReferenceStorage;
    }
}
