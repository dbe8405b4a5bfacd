/*
 * Keeps a two-way mapping between local branch names and remote reference names, with SyncStorage
 * holding the changeset last synchronized for each branch. The constructor maps the main branch
 * first. InitializeMappings then loads the stored mappings for all branches and pairs every branch
 * with its reference, adding unmatched references at the end. Other lookups derive names on
 * demand, create branches through IPlasticOperations and record each new pairing; a stored
 * changeset of -1 marks a tag branch.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Foreign;
using System;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitBranchReferenceMapper
        : GitPlasticBranchNameResolver.IBranchFinder
    {
        /// <summary>
        /// Local repository branch operations that the mapper needs, supplied by the caller.
        /// </summary>
        public interface IPlasticOperations
        {
            BranchInfo GetBranch(string brName);
            BranchInfo GetMainBranch();
            BranchInfo CreateBranch(string brName, long parentBranchId, long csetId);
            List<BranchInfo> GetAllBranches();
        }

        public GitBranchReferenceMapper(
            SyncStorage syncStorage,
            string mainBranchName,
            IPlasticOperations plasticOperations)
        {
            mSyncStorage = syncStorage;
            mPlasticOperations = plasticOperations;

            MapMainBranches(mainBranchName);
        }

        /// <summary>
        /// Stored mappings are loaded before pairing, so a branch keeps its saved reference name
        /// rather than a freshly derived one.
        /// </summary>
        public IList<BranchReferenceMap> InitializeMappings(
            IList<ForeignReference> references, string gitMainBranchName)
        {
            List<BranchInfo> brInfos = InitializeBranches();

            return BuildMappings(references, brInfos, gitMainBranchName);
        }

        public BranchInfo GetBranchReference(ForeignReference reference, long csetId)
        {
            return GetBranchReference(reference.Name, csetId);
        }

        /// <summary>
        /// Returns the branch already paired with refName. Otherwise it resolves a valid branch
        /// name, reuses an existing branch of that name or creates one at csetId, and saves the
        /// pairing with csetId as the stored changeset.
        /// </summary>
        internal BranchInfo GetBranchReference(string refName, long csetId)
        {
            BranchInfo brInfo;
            if (mReferenceBranchMap.TryGetValue(refName, out brInfo))
                return brInfo;

            GitPlasticBranchNameResolver.NameInfo brNameInfo =
                GitPlasticBranchNameResolver.GetValidBranchName(
                    refName, mReferenceBranchMap, this);

            brInfo = mPlasticOperations.GetBranch(brNameInfo.GetFullName());

            bool needsToCreateNewBranch = brInfo == null;
            if (brInfo == null)
                brInfo = mPlasticOperations.CreateBranch(
                    brNameInfo.ShortName, brNameInfo.ParentBranchId, csetId);

            // A newly created branch whose name starts with "/tag-" is saved with -1, which
            // IsTagBranch later reports.
            if (needsToCreateNewBranch && IsTagBranchName(brInfo.Name))
                csetId = -1;

            MapReferenceBranch(refName, brInfo);
            SaveForeignReferenceInBranch(brInfo.Id, refName, csetId);

            return brInfo;
        }

        /// <summary>
        /// Uses the same name resolution as GetBranchReference but only returns the name, without
        /// creating or saving anything.
        /// </summary>
        internal string GetBranchNameFromReference(string refName)
        {
            BranchInfo brInfo;
            if (mReferenceBranchMap.TryGetValue(refName, out brInfo))
                return brInfo.BranchName;

            GitPlasticBranchNameResolver.NameInfo brNameInfo =
                GitPlasticBranchNameResolver.GetValidBranchName(
                    refName, mReferenceBranchMap, this);

            return brNameInfo.GetFullName();
        }

        /// <summary>
        /// Derives a reference name from a branch name unless one is already mapped. For
        /// "/main/fix/ui" with gitMainBranchName "master", the path becomes "/master/fix/ui" and
        /// then "master-fix-ui", which is then escaped and made unique. A name without any slash
        /// throws.
        /// </summary>
        internal string GetReferenceNameFromBranch(
            BranchInfo branch, string gitMainBranchName)
        {
            string refName;

            if (mBranchReferenceMap.TryGetValue(branch.BranchName, out refName))
                return refName;

            string refPath = branch.BranchName;
            int lastSlashIdx = refPath.LastIndexOf('/');

            if (lastSlashIdx == -1)
                throw new Exception(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.BisyncWrongBranchName));

            if (refPath.StartsWith("/main/"))
                refPath = "/" + gitMainBranchName + "/" + refPath.Substring(6);

            // Drops the leading slash and turns path separators into dashes.
            refName = refPath.Substring(1).Replace('/', '-');

            refName = ForeignBranchConstants.EscapeCharacters(refName);

            refName = GetNotExistingReferenceName(refName, mReferenceBranchMap);

            MapReferenceBranch(refName, branch);
            return refName;
        }

        /// <summary>
        /// Appends "-0", "-1" and so on until the name is unused; for example, if "master-fix" and
        /// "master-fix-0" are both taken, the result is "master-fix-1".
        /// </summary>
        static string GetNotExistingReferenceName(
            string referenceName,
            Dictionary<string, BranchInfo> referenceBranchMap)
        {
            if (!referenceBranchMap.ContainsKey(referenceName))
                return referenceName;

            int duplicateRefCounter = 0;
            string uniqueRefName;
            do
            {
                uniqueRefName = referenceName + "-" + (duplicateRefCounter++);
            } while (referenceBranchMap.ContainsKey(uniqueRefName));

            return uniqueRefName;
        }

        internal void SaveForeignReferenceInBranch(
            long brId, string reference, long csetId)
        {
            mSyncStorage.SaveBranchMapping(brId, reference, csetId);
        }

        /// <summary>
        /// Returns -1 when the branch has no stored mapping; a tag branch also stores -1.
        /// </summary>
        internal long LoadForeignReferenceFromBranch(long brId)
        {
            TranslatedForeignReference translation =
                mSyncStorage.GetBranchMapping(brId);

            if (translation == null)
                return -1;

            return translation.CsetId;
        }

        internal bool IsTagBranch(long brId)
        {
            TranslatedForeignReference translation =
                mSyncStorage.GetBranchMapping(brId);

            if (translation == null)
                return false;

            return translation.CsetId == -1;
        }

        /// <summary>
        /// False both for an unmapped branch and for a tag branch, since both load -1.
        /// </summary>
        public bool IsAlreadyMapped(long brId)
        {
            return LoadForeignReferenceFromBranch(brId) != -1;
        }

        /// <summary>
        /// Head changeset of the branch paired with refName, or -1 when none is paired.
        /// </summary>
        internal long GetOriginalBranchHead(string refName)
        {
            BranchInfo brInfo;
            if (mReferenceBranchMap.TryGetValue(refName, out brInfo))
                return brInfo.Changeset;

            return -1;
        }

        List<BranchInfo> InitializeBranches()
        {
            List<BranchInfo> brInfos = mPlasticOperations.GetAllBranches();

            for (int i = 0; i < brInfos.Count; i++)
            {
                TranslatedForeignReference translation =
                    mSyncStorage.GetBranchMapping(brInfos[i].Id);
                if (translation == null)
                    continue;

                MapReferenceBranch(translation.Reference, brInfos[i]);
            }

            return brInfos;
        }

        /// <summary>
        /// Each reference name may appear only once, since a duplicate makes Dictionary.Add throw.
        /// Every branch yields a map, with a null reference when its name has no remote match.
        /// Matched references are removed, so the leftovers become maps with a null branch.
        /// </summary>
        IList<BranchReferenceMap> BuildMappings(
            IList<ForeignReference> references,
            IList<BranchInfo> brInfos,
            string gitMainBranchName)
        {
            Dictionary<string, ForeignReference> tempMap =
                new Dictionary<string, ForeignReference>();

            foreach (ForeignReference reference in references)
                tempMap.Add(reference.Name, reference);

            IList<BranchReferenceMap> branchReferenceMaps =
                new List<BranchReferenceMap>();

            foreach (BranchInfo brInfo in brInfos)
            {
                string refName = GetReferenceNameFromBranch(brInfo, gitMainBranchName);
                ForeignReference foreignRef;

                if (!tempMap.TryGetValue(refName, out foreignRef))
                    foreignRef = null;
                else
                    tempMap.Remove(refName);

                branchReferenceMaps.Add(
                    new BranchReferenceMap(brInfo, foreignRef));
            }

            foreach (ForeignReference remainingRef in tempMap.Values)
            {
                branchReferenceMaps.Add(
                    new BranchReferenceMap(null, remainingRef));
            }

            return branchReferenceMaps;
        }

        void MapMainBranches(string mainBranchName)
        {
            BranchInfo mainBranch = mPlasticOperations.GetMainBranch();

            MapReferenceBranch(mainBranchName, mainBranch);
        }

        /// <summary>
        /// Keyed by branch name, so an already-mapped branch keeps its first reference. Adding a
        /// reference already paired with another branch makes Add throw.
        /// </summary>
        void MapReferenceBranch(string reference, BranchInfo branch)
        {
            if (mBranchReferenceMap.ContainsKey(branch.BranchName))
                return;

            mBranchReferenceMap.Add(branch.BranchName, reference);
            mReferenceBranchMap.Add(reference, branch);
        }

        static bool IsTagBranchName(string brName)
        {
            return brName.StartsWith("/tag-");
        }

        /// <summary>
        /// Explicit implementation the name resolver uses to look up a branch by full name.
        /// </summary>
        BranchInfo GitPlasticBranchNameResolver.IBranchFinder.GetBranchInfo(
            string brFullName)
        {
            return mPlasticOperations.GetBranch(brFullName);
        }

        SyncStorage mSyncStorage;
        IPlasticOperations mPlasticOperations;

        Dictionary<string, string> mBranchReferenceMap =
            new Dictionary<string, string>();
        Dictionary<string, BranchInfo> mReferenceBranchMap =
            new Dictionary<string, BranchInfo>();
    }
}
