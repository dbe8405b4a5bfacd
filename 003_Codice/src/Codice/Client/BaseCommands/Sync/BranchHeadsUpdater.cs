/*
 * Moves local branch heads to follow the foreign references reported by a commit reference
 * resolver. UpdateBranchHeads builds an instance and runs UpdateHeads. For each reference whose
 * revision maps to a local changeset and whose branch exists locally, UpdateHeads saves the
 * reference on the branch. It then points the branch head at the mapped changeset or, when
 * NeedToRestoreTheBranchHead says so, puts back the branch's original head. All branch reads and
 * head changes go through the nested IPlasticOperations interface.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class BranchHeadsUpdater
    {
        /// <summary>
        /// Branch lookups and head updates needed here, supplied by the caller.
        /// </summary>
        public interface IPlasticOperations
        {
            BranchInfo GetBranch(string brName);
            void UpdateBranchHead(long branchId, long changesetId);
            List<ChangesetInfo> GetNotMergedHeadsOnBranch(long branchId);
        }

        SyncStorage mSyncStorage = null;
        ICommitReferenceResolver mBranchResolver = null;
        IPlasticOperations mPlasticOperations = null;
        GitBranchReferenceMapper mRefMapper = null;

        public static void UpdateBranchHeads(SyncStorage storage,
            ICommitReferenceResolver commitResolver,
            GitBranchReferenceMapper branchMapper,
            IPlasticOperations plasticOperations)
        {
            BranchHeadsUpdater instance = new BranchHeadsUpdater(
                storage, commitResolver, branchMapper, plasticOperations);
            instance.UpdateHeads();
        }

        BranchHeadsUpdater(SyncStorage storage,
            ICommitReferenceResolver branchResolver,
            GitBranchReferenceMapper refMapper,
            IPlasticOperations plasticOperations)
        {
            mSyncStorage = storage;
            mBranchResolver = branchResolver;
            mRefMapper = refMapper;
            mPlasticOperations = plasticOperations;
        }

        void UpdateHeads()
        {
            IList<ForeignReference> refsToUpdate = mBranchResolver.GetHeadsToUpdate();
            if (refsToUpdate.Count == 0)
                return;

            foreach (ForeignReference gitRef in refsToUpdate)
            {
                // A reference whose revision has no local changeset (-1) is skipped without saving
                // anything.
                long csetId = mSyncStorage.GetChangesetMapping(gitRef.Revision);
                if (csetId == -1)
                {
                    continue;
                }

                string branchName = mRefMapper.GetBranchNameFromReference(gitRef.Name);
                BranchInfo brInfo = mPlasticOperations.GetBranch(branchName);
                if (brInfo == null)
                {
                    continue;
                }

                // The reference is saved on the branch before the head decision, whether or not
                // the head is restored.
                mRefMapper.SaveForeignReferenceInBranch(
                    brInfo.Id, gitRef.Name, csetId);

                if (NeedToRestoreTheBranchHead(gitRef.Name, brInfo))
                {
                    RestorePreviousBranchHead(gitRef.Name, brInfo);
                    continue;
                }

                UpdateBranchHead(brInfo.Id, csetId);
            }
        }

        /// <summary>
        /// True only when the branch has more than one unmerged head, the reference has a recorded
        /// original head other than 0 or -1, and that original head has no foreign revision mapped
        /// to it.
        /// </summary>
        bool NeedToRestoreTheBranchHead(string refName, BranchInfo brInfo)
        {
            IList<ChangesetInfo> notMergedHeads =
                mPlasticOperations.GetNotMergedHeadsOnBranch(brInfo.Id);

            if (notMergedHeads == null)
                return false;

            if (notMergedHeads.Count <= 1)
                return false;

            long originalHead = mRefMapper.GetOriginalBranchHead(refName);
            if (originalHead == 0 || originalHead == -1)
                return false;

            string isMappingForTheOriginalHeadThere =
                mSyncStorage.GetChangesetMapping(originalHead);

            return ForeignRevision.IsNullOrEmpty(isMappingForTheOriginalHeadThere);
        }

        void RestorePreviousBranchHead(string refName, BranchInfo brInfo)
        {
            long originalHead = mRefMapper.GetOriginalBranchHead(refName);
            // An original head of -1 leaves the branch head as it is.
            if (originalHead == -1)
                return;

            UpdateBranchHead(brInfo.Id, originalHead);
        }

        void UpdateBranchHead(long brId, long csetId)
        {
            mPlasticOperations.UpdateBranchHead(brId, csetId);
        }
    }
}
