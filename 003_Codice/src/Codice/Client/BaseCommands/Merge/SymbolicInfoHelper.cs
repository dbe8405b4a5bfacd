/*
 * Builds the labels shown for a three-way file merge: a symbolic name for the base, source and
 * destination, conflict-marker labels using the repository path, and an extra-info text with each
 * contributor's changeset, owner, date and comment. Contributor changesets come from
 * ContributorsMapping, and revision details come from each RevisionInfo. Revisions whose id is
 * below -1 are virtual and are shown with a sequential "vcs:" number. That number must first be
 * registered by ProcessVirtualChangeset for each intermediate conflict, because looking up an
 * unregistered id throws KeyNotFoundException. Changeset info is cached per changeset id, and
 * branch names come from one static resolver.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Interfaces;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge
{
    internal class SymbolicInfoHelper
    {
        public SymbolicInfoHelper(
            RepositorySpec repSpec,
            IItemHandler itemHandler,
            WorkspaceInfo wkInfo)
        {
            mRepSpec = repSpec;
            mItemHandler = itemHandler;
            mWorkspaceInfo = wkInfo;
        }

        /// <summary>
        /// Contributors are chosen per conflict by the mapping. The base comes from
        /// fileConflict.Base, the source and destination from the RevInfo of Src and Dst.
        /// Intermediate conflicts also get a recursive-merge section in the extra info.
        /// </summary>
        public SymbolicInfo ObtainSymbolicInfo(
            FileConflict fileConflict,
            string filePath,
            ContributorsMapping contributorsMapping)
        {
            SymbolicInfo result = new SymbolicInfo();

            Contributors contributors = contributorsMapping.GetContributors(fileConflict);

            SymbolicContributorInfo baseInfo = GetSymbolicInfo(
                mRepSpec, filePath, contributors.BaseCsetId, fileConflict.Base);

            SymbolicContributorInfo srcInfo = GetSymbolicInfo(
                mRepSpec, filePath, contributors.SrcCsetId, fileConflict.Src.RevInfo);

            SymbolicContributorInfo dstInfo = GetSymbolicInfo(
                mRepSpec, filePath, contributors.DstCsetId, fileConflict.Dst.RevInfo);

            result.BaseSymbolicName = GetSymbolicName(baseInfo);
            result.SourceSymbolicName = GetSymbolicName(srcInfo);
            result.DestinationSymbolicName = GetSymbolicName(dstInfo);

            SetConflictMarkersLabels(result, filePath, baseInfo, srcInfo, dstInfo);

            result.ExtraInfo = GetExtraInfo(fileConflict, baseInfo, srcInfo, dstInfo);

            return result;
        }

        /// <summary>
        /// Takes the revisions directly and uses the mapping's normal contributors, so no
        /// recursive-merge section is added.
        /// </summary>
        public SymbolicInfo ObtainSymbolicInfoForNonRecursiveMerge(
            RevisionInfo baseRevInfo, RevisionInfo srcRevInfo, RevisionInfo dstRevInfo,
            string filePath, ContributorsMapping contributorsMapping)
        {
            SymbolicInfo result = new SymbolicInfo();

            Contributors contributors = contributorsMapping.GetNormalContributors();

            SymbolicContributorInfo baseInfo = GetSymbolicInfo(
                mRepSpec, filePath, contributors.BaseCsetId, baseRevInfo);

            SymbolicContributorInfo srcInfo = GetSymbolicInfo(
                mRepSpec, filePath, contributors.SrcCsetId, srcRevInfo);

            SymbolicContributorInfo dstInfo = GetSymbolicInfo(
                mRepSpec, filePath, contributors.DstCsetId, dstRevInfo);

            result.BaseSymbolicName = GetSymbolicName(baseInfo);
            result.SourceSymbolicName = GetSymbolicName(srcInfo);
            result.DestinationSymbolicName = GetSymbolicName(dstInfo);

            SetConflictMarkersLabels(result, filePath, baseInfo, srcInfo, dstInfo);

            result.ExtraInfo = GetExtraInfoForNonRecursiveMerge(baseInfo, srcInfo, dstInfo);
            return result;
        }

        public static bool IsRecursiveMerge(FileConflict conflict)
        {
            return conflict is IntermediateFileConflict;
        }

        /// <summary>
        /// Recursive merge involves the creation of an intermediate commit tree.
        /// Sometimes, the intermediate commit tree reuses a exist commit.
        /// Actually, in other GUI tools, there is no benefit of knowing which exist commit
        /// has been reused (AND certainly, not all IntermediateFileConflicts return back ResultRevision).
        /// So we see more intuitive for us a virtual commit number for the recursive merge generated commit.
        /// </summary>
        internal void ProcessVirtualChangeset(FileConflict conflict)
        {
            // Other conflicts are ignored and do not advance the counter.
            if (!IsRecursiveMerge(conflict))
                return;

            IntermediateFileConflict intermConflict = conflict as IntermediateFileConflict;

            // The first registered conflict maps its result revision id to 0, the next to 1, and
            // so on. Registering the same id twice throws ArgumentException from Dictionary.Add.
            mVirtualChangesets.Add(intermConflict.ResultRevision.Id, mVirtualChangesetId);

            mVirtualChangesetId++;
        }

        string GetExtraInfo(
            FileConflict conflict,
            SymbolicContributorInfo baseSymbolicInfo,
            SymbolicContributorInfo srcSymbolicInfo,
            SymbolicContributorInfo dstSymbolicInfo)
        {
            string extraInfo = string.Empty;
            // The recursive-merge section comes before the three contributor blocks, and its
            // virtual number must already be registered.
            if (IsRecursiveMerge(conflict))
            {
                IntermediateFileConflict intermConflict = conflict as IntermediateFileConflict;
                extraInfo += ExtraInfoBuilder.BuildRecursiveMergeInfo(
                    srcSymbolicInfo, dstSymbolicInfo,
                    GetVirtualChangeset(intermConflict.ResultRevision));
            }

            extraInfo += GetExtraInfoForNonRecursiveMerge(
                baseSymbolicInfo, srcSymbolicInfo, dstSymbolicInfo);

            return extraInfo;
        }

        string GetExtraInfoForNonRecursiveMerge(
            SymbolicContributorInfo baseSymbolicInfo,
            SymbolicContributorInfo srcSymbolicInfo,
            SymbolicContributorInfo dstSymbolicInfo)
        {
            string sourceExtraInfoHeader = BuildHeader(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeExtraInfoSource),
                srcSymbolicInfo);

            string baseExtraInfoHeader = BuildHeader(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeExtraInfoBase),
                baseSymbolicInfo);

            string destinationExtraInfoHeader = BuildHeader(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeExtraInfoDestination),
                dstSymbolicInfo);

            // Blocks are joined in source, base, destination order, unlike the base, source,
            // destination order used for the names.
            return
                ExtraInfoBuilder.BuildExtraInfo(sourceExtraInfoHeader, srcSymbolicInfo) +
                ExtraInfoBuilder.BuildExtraInfo(baseExtraInfoHeader, baseSymbolicInfo) +
                ExtraInfoBuilder.BuildExtraInfo(destinationExtraInfoHeader, dstSymbolicInfo);
        }

        string BuildHeader(
            string title,
            SymbolicContributorInfo contributorInfo)
        {
            // A contributor changeset of -1 gives a bare title; otherwise, for example, changeset
            // 42 gives "title (cs:42)". This uses the contributor's changeset, not the revision's.
            if (contributorInfo.Changeset == -1)
                return title;

            return string.Format("{0} ({1})",
                title,
                contributorInfo.GetChangesetSpec());
        }

        SymbolicContributorInfo GetSymbolicInfo(
            RepositorySpec repSpec,
            string path,
            long changesetId,
            RevisionInfo revInfo)
        {
            // A virtual contributor gets its virtual number, the current user, the current time
            // and a fixed localized comment, and it returns before any branch or changeset lookup.
            bool bIsVirtualContributor = IsVirtualContributor(revInfo);

            long changesetOfRevision = bIsVirtualContributor ?
                GetVirtualChangeset(revInfo) : revInfo.Changeset;

            string owner = bIsVirtualContributor ?
                UserInfo.Get().GetCurrentUserName() :
                UserInfo.Get().GetNameFromSeidOnDefaultServer(revInfo.Owner);

            DateTime timestamp = bIsVirtualContributor ?
                DateTime.Now : revInfo.LocalTimeStamp;

            SymbolicContributorInfo result = new SymbolicContributorInfo();
            result.Path = GetRelativePath(path);
            result.IsVirtualRevisionChangeset = bIsVirtualContributor;
            // Changeset is the contributor changeset from the mapping; RevisionChangeset is the
            // changeset where the revision itself was made, or its virtual number.
            result.Changeset = changesetId;
            result.RevisionChangeset = changesetOfRevision;
            result.Owner = owner;
            result.TimeStamp = timestamp;

            if (bIsVirtualContributor)
            {
                result.Comment = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.MergeVirtualChangesetComment);
                return result;
            }

            // A branch id of -1 leaves Branch null, so the symbolic name gets no branch suffix.
            if (revInfo.BranchId != -1)
                result.Branch = GetBrName(repSpec, revInfo.BranchId);

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
            // Without repository info the result keeps no comment, while path, owner, date and
            // branch stay filled.
            if (repInfo == null)
                return result;

            // The comment is read from the revision's changeset, not from the contributor
            // changeset.
            ChangesetInfo changesetInfo = GetChangesetInfo(
                repInfo.Id, result.RevisionChangeset);

            if (changesetInfo == null)
                return result;

            result.Comment = changesetInfo.Comment;
            return result;
        }

        int GetVirtualChangeset(RevisionInfo revInfo)
        {
            return mVirtualChangesets[revInfo.Id];
        }

        void SetConflictMarkersLabels(
            SymbolicInfo result,
            string filePath,
            SymbolicContributorInfo baseInfo,
            SymbolicContributorInfo srcInfo,
            SymbolicContributorInfo dstInfo)
        {
            // Marker labels use the repository form of the path; symbolic names use the
            // workspace-relative form kept in Path.
            string cmPath = GetCmPath(filePath);

            result.BaseConflictMarkersLabel = GetSymbolicName(cmPath, baseInfo);
            result.SourceConflictMarkersLabel = GetSymbolicName(cmPath, srcInfo);
            result.DestinationConflictMarkersLabel = GetSymbolicName(cmPath, dstInfo);
        }

        string GetSymbolicName(SymbolicContributorInfo symbolicInfo)
        {
            return GetSymbolicName(symbolicInfo.Path, symbolicInfo);
        }

        string GetSymbolicName(
            string path,
            SymbolicContributorInfo symbolicInfo)
        {
            // Examples: path "/src/a.c", revision changeset 12 and branch "main" give
            // "/src/a.c@cs:12@main", while virtual number 3 with no branch gives "/src/a.c@vcs:3".
            string brSpec = string.Empty;
            if (!string.IsNullOrEmpty(symbolicInfo.Branch))
            {
                brSpec = "@" + symbolicInfo.Branch;
            }
            return string.Format("{0}@{1}{2}",
                path,
                symbolicInfo.GetRevisionChangesetSpec(),
                brSpec);
        }

        bool IsVirtualContributor(RevisionInfo revInfo)
        {
            // Only ids strictly below -1 count as virtual; -1 itself goes through the normal
            // lookups.
            return revInfo.Id < -1;
        }

        string GetRelativePath(string path)
        {
            // Without a workspace, or for a path outside the workspace root, the path is returned
            // unchanged.
            if (mWorkspaceInfo == null)
                return path;

            if (PathHelper.IsParentOf(mWorkspaceInfo.ClientPath, path))
                return WorkspacePath.GetWorkspaceRelativePath(mWorkspaceInfo.ClientPath, path);

            return path;
        }

        string GetCmPath(string path)
        {
            if (mWorkspaceInfo == null)
                return path;

            if (PathHelper.IsParentOf(mWorkspaceInfo.ClientPath, path))
                return WorkspacePath.ClientToCM(path, mWorkspaceInfo.ClientPath);

            return path;
        }

        string GetBrName(RepositorySpec repSpec, long brId)
        {
            BranchInfo brInfo = mBranchResolver.GetBranchInfoWithPermissionProtection(
                repSpec, brId);

            // A null branch info gives an empty name, which drops the branch suffix.
            if (brInfo == null)
                return string.Empty;

            return brInfo.Name;
        }

        ChangesetInfo GetChangesetInfo(
            RepId repId,
            long changesetId)
        {
            // Null results are cached too, so a changeset that could not be resolved is not
            // requested again by this instance.
            if (mResolvedChangesets.ContainsKey(changesetId))
                return mResolvedChangesets[changesetId];

            ChangesetInfo changesetInfo =
                mItemHandler.GetChangesetInfo(repId, changesetId);

            mResolvedChangesets[changesetId] = changesetInfo;
            return changesetInfo;
        }

        IItemHandler mItemHandler;
        RepositorySpec mRepSpec;
        WorkspaceInfo mWorkspaceInfo;

        /// <summary>
        /// Per-instance counter for virtual numbers, which increases once for each intermediate
        /// conflict registered.
        /// </summary>
        int mVirtualChangesetId = 0;
        Dictionary<long, int> mVirtualChangesets = new Dictionary<long, int>();

        Dictionary<long, ChangesetInfo> mResolvedChangesets =
            new Dictionary<long, ChangesetInfo>();

        /// <summary>
        /// Static, so one resolver is shared by all helper instances.
        /// </summary>
        static BranchResolver mBranchResolver = new BranchResolver();
    }

    internal class SymbolicInfo
    {
        public string SourceSymbolicName;
        public string BaseSymbolicName;
        public string DestinationSymbolicName;

        public string SourceConflictMarkersLabel;
        public string BaseConflictMarkersLabel;
        public string DestinationConflictMarkersLabel;

        public string ExtraInfo;
    }

    internal class SymbolicContributorInfo
    {
        public string Path;
        public bool IsVirtualRevisionChangeset;
        public long Changeset;
        public long RevisionChangeset; // virtual for new files
        public string Branch;
        public DateTime TimeStamp;
        public string Owner;
        public string Comment;

        internal string GetChangesetSpec()
        {
            // The contributor changeset is always shown as a plain changeset, never as a virtual
            // one.
            return GetChangesetSpec(Changeset, false);
        }

        internal string GetRevisionChangesetSpec()
        {
            return GetChangesetSpec(RevisionChangeset, IsVirtualRevisionChangeset);
        }

        private string GetChangesetSpec(long changesetId, bool isVirtualChangset)
        {
            // Builds "vcs:N" for virtual numbers and "cs:N" otherwise.
            string changesetSpecType = isVirtualChangset ? "vcs:" : "cs:";
            return changesetSpecType + changesetId.ToString();
        }
    }
}
