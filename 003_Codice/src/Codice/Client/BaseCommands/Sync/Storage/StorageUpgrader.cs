/*
 * Moves sync data stored as repository attributes named "sync-<type>" and "sync-meta-<type>" into
 * the file-based SyncStorage, then deletes those attributes. Upgrade reads every realization of
 * the main attribute, indexed by the id of the object it is attached to. It then locks the storage
 * and writes settings and changeset mappings. For git it also writes branch, tag and revision
 * mappings. The storage is closed and the lock released in finally blocks. The attributes are
 * removed only after migration returns normally, so a failure leaves them in place and
 * IsUpgradeNeeded still reports true.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Settings.Git;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Sync.Storage
{
	internal static class StorageUpgrader
	{
        /// <summary>
        /// True while the "sync-&lt;type&gt;" attribute type exists for the repository on its
        /// server, regardless of whether any object carries a value.
        /// </summary>
        internal static bool IsUpgradeNeeded(RepositoryInfo repInfo, string type)
        {
            string attrName = GetAttributeName(type);

            IAttributeHandler attributeHandler = CmConnection.Get().GetAttributeHandler(repInfo.Server);
            return attributeHandler.GetAttributeInfoByName(repInfo.Id, attrName) != null;
        }

        /// <summary>
        /// Callers pass the sync type string. Only "git" triggers the branch, tag and revision
        /// migrations.
        /// </summary>
        internal static void Upgrade(RepositoryInfo repInfo, string type)
        {
            Dictionary<long, AttributeRealizationInfo> allMappings =
                GetIndexedAttributeRealizations(repInfo, GetAttributeName(type));

            // With no realizations nothing is locked, written or deleted. The attribute type
            // stays, so IsUpgradeNeeded keeps returning true.
            if (allMappings.Count == 0)
                return;

            //lock the repository, so no sync operation is allowed until the lock is released
            StorageLock storageLock = StorageLock.Get(type, null, repInfo.GUID);
            // The message passed to Lock names the repository.
            storageLock.Lock(string.Format("The repository {0} is being upgraded. Please try again later.", repInfo.Name));

            try
            {
                // BuildSyncStorage loads any mappings already on disk before the migration writes
                // new ones.
                SyncStorage syncStorage = SyncStorage.BuildSyncStorage(type, null, repInfo.GUID);

                try
                {
                    // Settings go first and changeset mappings next. Reference and revision
                    // mappings follow only for git.
                    MigrateSettings(repInfo, type, syncStorage, allMappings);

                    MigrateChangesetMappings(repInfo, type, syncStorage.GetChangesetStorage(), allMappings);

                    if (type == GIT_TYPE)
                    {
                        MigrateBranchMappings(repInfo, syncStorage, allMappings);

                        MigrateTagMappings(repInfo, syncStorage, allMappings);

                        // Revision mappings live in the same repository storage folder but use a
                        // separate store, which is flushed in its own finally.
                        GitRevisionStorage revisionStorage = GitRevisionStorage.Build(syncStorage.GetStorageFolder());
                        MigrateRevisionMappings(repInfo, revisionStorage, allMappings);
                    }
                }
                finally
                {
                    //ensure that file handlers are closed even when an exception is thrown
                    syncStorage.Close();
                }
            }
            finally
            {
                //ensure that the storage lock is released even when an exception is thrown
                storageLock.Release();
            }

            //remove old attributes in the backend
            RemoveOldAttributes(repInfo, type);
        }

        /// <summary>
        /// Git keeps one repository-level settings value on changeset 0, while other types keep
        /// settings per branch.
        /// </summary>
        static void MigrateSettings(RepositoryInfo repInfo, string type, SyncStorage storage,
            Dictionary<long, AttributeRealizationInfo> allMappings)
        {
            if (type == GIT_TYPE)
            {
                MigrateRepositorySettings(repInfo, type, storage, allMappings);
                return;
            }

            MigrateBranchSettings(repInfo, type, storage, allMappings);
        }

        static void MigrateRepositorySettings(RepositoryInfo repInfo, string type, SyncStorage storage,
            Dictionary<long, AttributeRealizationInfo> allMappings)
        {
            AttributeRealizationInfo attributeRealization;
            // allMappings is keyed by object id, not changeset number, so the object id of
            // changeset 0 is looked up first.
            if (!allMappings.TryGetValue(GetZeroCsetId(repInfo), out attributeRealization))
                return;

            // The value must start with "<type>|". For example, with type "git" and value "git|X",
            // RemoveTypeFromSettings keeps "X" and Type is set back explicitly.
            if (!IsSettingsValue(type, attributeRealization.Value))
                return;

            SyncSettings settings = new SyncSettings(RemoveTypeFromSettings(type, attributeRealization.Value));
            settings.Type = type;
            storage.SaveRepositorySettings(settings);
        }

        static void MigrateBranchSettings(RepositoryInfo repInfo, string type, SyncStorage storage,
            Dictionary<long, AttributeRealizationInfo> allMappings)
        {
            // Every branch of the repository is checked, and only those with a "<type>|" settings
            // value are migrated.
            IList<BranchInfo> branches = PlasticOperations.GetBranches(repInfo);
            foreach (BranchInfo branch in branches)
            {
                AttributeRealizationInfo attributeRealization = null;

                if (!allMappings.TryGetValue(branch.Id, out attributeRealization))
                    continue;

                if (!IsSettingsValue(type, attributeRealization.Value))
                {
                    continue;
                }

                string data = RemoveTypeFromSettings(type, attributeRealization.Value);

                SyncSettings settings = SettingsStorage.ParseBranchSettings(type, data);

                storage.SaveBranchSettings(branch.Id, settings);
            }
        }

        /// <summary>
        /// Changeset mappings are keyed by object id in the attributes but saved under the
        /// changeset number. The extended commit data from the meta attribute is saved only when
        /// the main mapping exists.
        /// </summary>
        static void MigrateChangesetMappings(RepositoryInfo repInfo, string type, ChangesetStorage storage,
            Dictionary<long, AttributeRealizationInfo> allMappings)
        {
            Dictionary<long, AttributeRealizationInfo> allMetaMappings =
                GetIndexedAttributeRealizations(repInfo, GetMetaAttributeName(type));

            IList<ChangesetInfo> changesets = PlasticOperations.GetChangesets(repInfo);
            foreach (ChangesetInfo changeset in changesets)
            {
                // Changeset 0 is skipped when its attribute value holds the repository
                // settings.
                if (changeset.ChangesetId == 0 && allMappings.ContainsKey(changeset.Id)
                    && IsSettingsValue(type, allMappings[changeset.Id].Value))
                    continue;

                // The variable is reused for the meta lookup below, so after that lookup it holds
                // the meta realization.
                AttributeRealizationInfo attributeRealization = null;

                if (!allMappings.TryGetValue(changeset.Id, out attributeRealization))
                    continue;

                // The changeset number is narrowed to int for the storage call.
                storage.SaveChangesetMapping((int)changeset.ChangesetId, attributeRealization.Value);

                if (!allMetaMappings.TryGetValue(changeset.Id, out attributeRealization))
                    continue;

                storage.SaveGitExtendedCommit(changeset.ChangesetId, attributeRealization.Value);
            }
        }

        static void MigrateBranchMappings(RepositoryInfo repInfo, SyncStorage storage,
            Dictionary<long, AttributeRealizationInfo> allMappings)
        {
            // Branch attribute values hold a reference name and a changeset id, which
            // TryParseReferenceMapping extracts. Values it cannot parse are skipped.
            IList<BranchInfo> branches = PlasticOperations.GetBranches(repInfo);
            foreach (BranchInfo branch in branches)
            {
                AttributeRealizationInfo attributeRealization = null;

                if (!allMappings.TryGetValue(branch.Id, out attributeRealization))
                    continue;

                string refName;
                int csetId;
                if (!TryParseReferenceMapping(attributeRealization.Value, out refName, out csetId))
                    continue;

                storage.SaveBranchMapping(branch.Id, refName, csetId);
            }
        }

        static void MigrateTagMappings(RepositoryInfo repInfo, SyncStorage storage,
            Dictionary<long, AttributeRealizationInfo> allMappings)
        {
            // Tags (markers) use the same value format as branches and go into the same reference
            // storage through SaveTagMapping.
            IList<MarkerInfo> markers = PlasticOperations.GetMarkers(repInfo);
            foreach (MarkerInfo marker in markers)
            {
                AttributeRealizationInfo attributeRealization = null;

                if (!allMappings.TryGetValue(marker.Id, out attributeRealization))
                    continue;

                string refName;
                int csetId;
                if (!TryParseReferenceMapping(attributeRealization.Value, out refName, out csetId))
                    continue;

                storage.SaveTagMapping(marker.Id, refName, csetId);
            }
        }

        static void MigrateRevisionMappings(RepositoryInfo repInfo, GitRevisionStorage revisionStorage,
            Dictionary<long, AttributeRealizationInfo> allMappings)
        {
            // Every revision is loaded and only those carrying a value are stored. The values are
            // copied as they are.
            IList<RevisionInfo> revisions = PlasticOperations.GetRevisions(repInfo);

            try
            {
                foreach (RevisionInfo revision in revisions)
                {
                    AttributeRealizationInfo attributeRealization = null;

                    if (!allMappings.TryGetValue(revision.Id, out attributeRealization))
                        continue;

                    revisionStorage.SaveRevisionMapping(revision.Id, attributeRealization.Value);
                }
            }
            finally
            {
                //flush all content in disk to ensure that all files handlers have been closed
                revisionStorage.FlushCaches();
            }
        }

        /// <summary>
        /// Parses from the end of the value. For example, "x:refs/main:42" takes "42" after the
        /// last ':' as csetId 42, then takes "refs/main" after the last ':' of "x:refs/main" as
        /// refName. "main:42" returns false because the second ':' is missing, and a reference name
        /// can never contain ':'. On false, the outputs are ignored by the callers.
        /// </summary>
        static bool TryParseReferenceMapping(string data, out string refName, out int csetId)
        {
            csetId = -1;
            refName = null;

            int iCsetSeparator = data.LastIndexOf(SEPARATOR);
            if (iCsetSeparator == -1)
                return false;

            if (!int.TryParse(data.Substring(iCsetSeparator + 1), out csetId))
                return false;

            data = data.Substring(0, iCsetSeparator);

            int iReferenceSeparator = data.LastIndexOf(SEPARATOR);
            if (iReferenceSeparator == -1)
                return false;

            refName = data.Substring(iReferenceSeparator + 1);
            return true;
        }

        static Dictionary<long, AttributeRealizationInfo> GetIndexedAttributeRealizations(
            RepositoryInfo repInfo, string attName)
        {
            // The attribute type name and repository spec are placed in a find query, and only the
            // first result list is read.
            string query = string.Format(
                "find attribute where type='{0}' on repository '{1}'", attName, repInfo.GetRepSpec());

            FindQueryCmdImpl findCmd = new FindQueryCmdImpl(null, null, null);
            QueryResult qResult = findCmd.FindQuery(repInfo, query, null);

            Dictionary<long, AttributeRealizationInfo> result =
                new Dictionary<long, AttributeRealizationInfo>();

            // Null entries and realizations without a source object are skipped. If two
            // realizations share an object id, the later one replaces the earlier.
            foreach (AttributeRealizationInfo attr in qResult.Result[0])
            {
                if (attr == null || attr.SourceObject == null)
                    continue;

                result[attr.SourceObject.Id] = attr;
            }

            return result;
        }

        /// <summary>
        /// The main attribute type is deleted first and the meta type second. If the main type is
        /// already gone, the meta type is left untouched.
        /// </summary>
        static void RemoveOldAttributes(RepositoryInfo repInfo, string type)
        {
            IAttributeHandler attributeHandler = CmConnection.Get().GetAttributeHandler(repInfo.Server);

            AttributeInfo attr = attributeHandler.GetAttributeInfoByName(
                repInfo.Id, GetAttributeName(type));

            if (attr == null)
                return;

            attributeHandler.DeleteAttribute(repInfo.Id, attr.Id);

            attr = attributeHandler.GetAttributeInfoByName(
                repInfo.Id, GetMetaAttributeName(type));

            if (attr == null)
                return;

            attributeHandler.DeleteAttribute(repInfo.Id, attr.Id);
        }

        /// <summary>
        /// Resolves changeset number 0 to its object id through the server's item handler.
        /// </summary>
        static long GetZeroCsetId(RepositoryInfo repInfo)
        {
            return CmConnection.Get().GetItemHandler(repInfo.Server).GetChangesetInfo(
                repInfo.Id, 0).Id;
        }

        /// <summary>
        /// For type "git" this gives "sync-git", and the meta variant gives "sync-meta-git".
        /// </summary>
        static string GetAttributeName(string type)
        {
            return SYNC_ATTR_PREFIX + ATTR_NAME_SEPARATOR + type;
        }

        static string GetMetaAttributeName(string type)
        {
            return SYNC_META_ATTR_PREFIX + ATTR_NAME_SEPARATOR + type;
        }

        /// <summary>
        /// Assumes IsSettingsValue already confirmed the "&lt;type&gt;|" prefix. Otherwise the cut
        /// could drop real data or throw on a short string.
        /// </summary>
        static string RemoveTypeFromSettings(string type, string data)
        {
            return data.Substring(type.Length + SETTINGS_SEPARATOR.Length);
        }

        static bool IsSettingsValue(string type, string data)
        {
            return data.StartsWith(type + SETTINGS_SEPARATOR);
        }

        const string SETTINGS_SEPARATOR = "|";
        const string SEPARATOR = ":";
        const string ATTR_NAME_SEPARATOR = "-";

        const string GIT_TYPE = "git";

        const string SYNC_ATTR_PREFIX = "sync";
        const string SYNC_META_ATTR_PREFIX = "sync-meta";
    }
}
