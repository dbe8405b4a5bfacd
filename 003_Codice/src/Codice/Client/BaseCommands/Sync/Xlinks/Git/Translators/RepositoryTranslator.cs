/*
 * Translates between changeset GUIDs of one xlinked repository and the Git commit SHAs mapped to
 * them. Build resolves the repository's operations and info, then opens a read-only changeset
 * storage by that repository's GUID. Each direction first checks two dictionaries filled together
 * by AddTranslation, so a pair found either way answers both later lookups. Misses go to the
 * operations object for GUID and id conversion and to the storage for the id-to-SHA mapping.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Settings.Git;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators
{
    public class RepositoryTranslator : IRepositoryTranslator
    {
        public GitRepositoryMapping Mapping { get { return mMapping; } }

        public string GetChangesetCommit(Guid csetGuid, string rootRepName, long rootCset)
        {
            string commit;
            // A cached translation skips both the changeset query and the storage lookup.
            if (mCommitByCset.TryGetValue(csetGuid, out commit))
                return commit;

            ChangesetInfo cset = GetChangesetInfo(csetGuid, rootRepName, rootCset);

            // Id 0 is the placeholder GetChangesetInfo returns when unresolved xlinks are skipped;
            // it yields null and is not cached, so the next call retries.
            if (cset.ChangesetId == 0)
                return null;

            commit = mReadonlyChangesetStorage.GetForeignRevision(cset.ChangesetId);

            // A changeset that exists but has no usable SHA in storage throws regardless of the
            // skip flag.
            if (ForeignRevision.IsNullOrEmpty(commit))
            {
                mLog.WarnFormat(
                    "The sha of the cs:{0}@{1} cannot be calculated because the mapping of the cs:{2} of the xlinked repository '{3}' was not calculated yet.",
                    rootCset, rootRepName, cset.ChangesetId, mMapping.PlasticRepository);

                throw new CmClientException(
                    "BISYNC_MISSING_XLINKED_CSET",
                    csetGuid,
                    mMapping.PlasticRepository.ToDisplayString());
            }

            // Cache both directions so GetCommitChangeset for this commit is answered without
            // storage.
            AddTranslation(csetGuid, commit);

            return commit;
        }

        public Guid GetCommitChangeset(string commit)
        {
            Guid cset;
            if (mCsetByCommit.TryGetValue(commit, out cset))
                return cset;

            long csetId = mReadonlyChangesetStorage.GetChangesetId(commit);

            // A negative id means the storage has no changeset for this commit.
            if (csetId < 0)
                throw new CmClientException("BISYNC_MISSING_SUBMODULE_TARGET", commit, mMapping.GitRepository.Url);

            cset = GetChangesetGuid(csetId);

            AddTranslation(cset, commit);

            return cset;
        }

        internal static RepositoryTranslator Build(
            GitRepositoryMapping mapping,
            IPlasticOperationsBuilder operationsBuilder)
        {
            RepositoryInfo mappedRepInfo;

            IPlasticOperationsForRepo plasticOperations = operationsBuilder.Build(
                mapping.PlasticRepository, out mappedRepInfo);

            // Storage is looked up by the mapped repository's GUID, so the operations builder must
            // fill RepositoryInfo.
            IReadonlyChangesetStorage changesetStorage = SyncStorage.GetReadonlyChangesetStorage(
                "git",
                null,
                mappedRepInfo.GUID);

            return new RepositoryTranslator(
                mapping,
                plasticOperations,
                changesetStorage);
        }

        void AddTranslation(Guid csetGuid, string commit)
        {
            mCommitByCset[csetGuid] = commit;
            mCsetByCommit[commit] = csetGuid;
        }

        ChangesetInfo GetChangesetInfo(
            Guid csetGuid,
            string rootRepName,
            long rootCset)
        {
            ChangesetInfo result = mPlasticOperationsForRepo.GetChangesetFromGuid(csetGuid);

            if (result != null)
                return result;

            // The warning is logged before deciding, so it appears whether the entry is skipped or
            // the call throws.
            mLog.WarnFormat(
                "The sha of the cs:{0}@{1} cannot be calculated because the cs:{2} of the xlinked repository '{3}' was not replicated yet.",
                rootCset, rootRepName, csetGuid, mMapping.PlasticRepository);

            // Only a missing changeset can be skipped; with the flag off this throws
            // CHANGESET_DOESNTEXIST.
            if (mMapping.bSkipUnresolvedXlinks)
            {
                mLog.WarnFormat(
                    "The xlink entry will be ignored because the skip xlink flag was enabled.");

                result = new ChangesetInfo();
                result.ChangesetId = 0;

                return result;
            }

            throw new CmException(
                "CHANGESET_DOESNTEXIST",
                string.Format("{0}@{1}", csetGuid, mMapping.PlasticRepository.ToDisplayString()));
        }

        Guid GetChangesetGuid(long csetId)
        {
            ChangesetInfo result = mPlasticOperationsForRepo.GetChangesetFromCsetId(csetId);

            // A null result and an empty GUID are both reported as a missing spec.
            if (result == null || result.GUID == Guid.Empty)
                throw new CmException(
                    "SOT_SPEC_DOES_NOT_EXIST",
                    string.Format("cs:{0}@{1}", csetId, mMapping.PlasticRepository.ToDisplayString()));

            return result.GUID;
        }

        RepositoryTranslator(
            GitRepositoryMapping mapping,
            IPlasticOperationsForRepo plasticOperations,
            IReadonlyChangesetStorage changesetStorage)
        {
            mMapping = mapping;
            mPlasticOperationsForRepo = plasticOperations;
            mReadonlyChangesetStorage = changesetStorage;
        }

        readonly GitRepositoryMapping mMapping;

        readonly IPlasticOperationsForRepo mPlasticOperationsForRepo;
        readonly IReadonlyChangesetStorage mReadonlyChangesetStorage;

        /// <summary>
        /// Caches in both directions; they live as long as this translator and are never cleared.
        /// </summary>
        readonly Dictionary<Guid, string> mCommitByCset = new Dictionary<Guid, string>();
        readonly Dictionary<string, Guid> mCsetByCommit = new Dictionary<string, Guid>();

        static ILog mLog = LogManager.GetLogger("Git");

        public interface IPlasticOperationsBuilder
        {
            IPlasticOperationsForRepo Build(
                RepositorySpec repSpec,
                out RepositoryInfo repInfo);
        }

        public interface IPlasticOperationsForRepo
        {
            ChangesetInfo GetChangesetFromCsetId(long csetId);
            ChangesetInfo GetChangesetFromGuid(Guid cseGuid);
        }
    }
}
