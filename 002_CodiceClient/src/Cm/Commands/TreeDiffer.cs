/*
 * Computes the differences between two changesets of one repository for diff-style commands. With
 * one spec, a branch spec is tried first. A branch is diffed from its base changeset to its head;
 * with --integration, the base is the common ancestor with the parent branch when one can be
 * found. Otherwise the spec is resolved as a changeset, label or shelve and diffed against its
 * parent changeset. With two specs, both are resolved to changesets and must belong to the same
 * repository. Diff runs DiffChangesetCmdImpl and, only for branch diffs, can remove merge-related
 * differences when --clean is given.
 */
using System.Collections.Generic;

using Codice.CM.Client.Differences;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Differences;
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class TreeDiffer
    {
        /// <summary>
        /// Carries the source and destination changeset ids that were actually diffed, the
        /// differences found, and the repository they belong to.
        /// </summary>
        internal class Result
        {
            internal readonly long SrcCsetId;
            internal readonly long DstCsetId;
            internal readonly List<ClientDiff> Diffs;
            internal readonly RepositoryInfo RepInfo;

            internal Result(long srcCsetId, long dstCsetId, List<ClientDiff> diffs, RepositoryInfo repInfo)
            {
                SrcCsetId = srcCsetId;
                DstCsetId = dstCsetId;
                Diffs = diffs;
                RepInfo = repInfo;
            }
        }

        /// <summary>
        /// Diff options read once from the command line. The parameterless constructor leaves every
        /// flag false and every string null, but SelectedChanges still gets an instance because it
        /// is initialized inline.
        /// </summary>
        internal class Flags
        {
            internal readonly bool ForApplying = false;
            internal readonly bool HasToPrintRepositoryPaths;
            internal readonly bool HideDifferenceChar;
            internal readonly bool IsFormatSpecified;
            internal readonly bool HasToCleanDifferences;
            internal readonly bool ShowPendingChangesToIntegrate;
            internal readonly bool HasToPrintAbsolutePaths;
            internal readonly DiffSelectedUserChanges SelectedChanges = new DiffSelectedUserChanges();

            internal readonly string DownloadDir;
            internal readonly string DateFormat;
            internal readonly string Format;

            internal Flags()
            {
            }

            internal Flags(CommandLineArguments cla)
            {
                DownloadDir = cla["--download"];

                DateFormat = cla["--dateformat"];

                // A missing or empty --dateformat falls back to the configured client output date
                // format.
                if (string.IsNullOrEmpty(DateFormat))
                    DateFormat = ClientConfig.Get().GetClientConfigData().OutputDateFormat;

                HasToPrintRepositoryPaths = cla["--repositorypaths"] != null;

                HasToCleanDifferences = cla["--clean"] != null;

                // --integration is tested with ContainsOption rather than the indexer used for the
                // other options.
                ShowPendingChangesToIntegrate = cla.ContainsOption("--integration");

                // Any of the three aliases turns absolute path output on.
                HasToPrintAbsolutePaths =
                    cla["--fullpaths"] != null ||
                    cla["--fullpath"] != null ||
                    cla["--fp"] != null;

                IsFormatSpecified = cla["--format"] != null;
                if (IsFormatSpecified)
                    Format = cla["--format"];

                ForApplying = cla["--forapplying"] != null;

                SelectedChanges.bChanged = cla["--changed"] != null;

                SelectedChanges.bAdded = cla["--added"] != null;

                SelectedChanges.bDeleted = cla["--deleted"] != null;

                SelectedChanges.bMoved = cla["--moved"] != null;

                // Counts how many of the four change-type filters were requested. Examples: only
                // --added gives 1, so HideDifferenceChar is true. --added with --deleted gives 2,
                // so it is false. No filter gives 0, so all four types are switched on below and
                // the flag stays false.
                int numSelChanges = 0;

                if (SelectedChanges.bAdded)
                    numSelChanges++;
                if (SelectedChanges.bChanged)
                    numSelChanges++;
                if (SelectedChanges.bDeleted)
                    numSelChanges++;
                if (SelectedChanges.bMoved)
                    numSelChanges++;

                HideDifferenceChar = numSelChanges == 1;

                if (numSelChanges > 0)
                    return;

                SelectedChanges.bChanged = true;

                SelectedChanges.bAdded = true;

                SelectedChanges.bDeleted = true;

                SelectedChanges.bMoved = true;
            }
        }

        internal TreeDiffer(
            RepositoryInfo defaultRepInfo,
            WorkspaceInfo wkInfo,
            Flags flags,
            ICmdNotifier notifier)
        {
            mWkInfo = wkInfo;
            mFlags = flags;
            mNotifier = notifier;

            // Both spec helpers are built from defaultRepInfo and are reused by every lookup this
            // instance makes.
            mSpg = new SpecGenerator(defaultRepInfo);
            mSpr = new SpecResolver(defaultRepInfo);
        }

        /// <summary>
        /// Returns null when the spec is neither a branch nor a changeset, label or shelve. It
        /// throws when a parsed object is not found or has no parent changeset.
        /// </summary>
        internal Result DiffOneSpec(
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            BranchDiffInfo branchDiffInfo = BuildBranchDiff(
                mSpg, mSpr, spec, mFlags.ShowPendingChangesToIntegrate, unityOrgResolver);

            if (branchDiffInfo != null)
            {
                // A branch diff passes the branch itself, so --clean can apply; the destination is
                // the branch's head changeset.
                return Diff(
                    branchDiffInfo.BaseChangesetId,
                    branchDiffInfo.Branch.Changeset,
                    branchDiffInfo.Branch,
                    branchDiffInfo.RepInfo);
            }

            RepositoryInfo repInfo;
            ChangesetInfo cset = GetChangesetSpec(spec, unityOrgResolver, out repInfo);

            if (cset == null)
                return null;

            // The parent changeset is read from the server of the repository the spec resolved to,
            // not from the default repository.
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            ChangesetInfo parent = itemHandler.GetChangesetInfo(repInfo.Id, cset.ParentId);

            if (parent == null)
                throw new CmClientException("CANT_DIFF_CSET_NO_PARENT", spec);

            return Diff(
                parent.ChangesetId,
                cset.ChangesetId,
                null, repInfo);
        }

        /// <summary>
        /// Diffs cset1 to cset2 in that order. No branch is passed, so --clean has no effect on
        /// this path. If either spec does not parse as a changeset, label or shelve, the result is
        /// null.
        /// </summary>
        internal Result DiffTwoSpecs(
            string spec1,
            string spec2,
            IUnityOrgResolver unityOrgResolver)
        {
            // An empty second spec is sent straight to ExceptIncorrectSpec.
            if (string.IsNullOrEmpty(spec2))
                mSpg.ExceptIncorrectSpec(spec2);

            RepositoryInfo repInfo;
            ChangesetInfo cset1 = GetChangesetSpec(spec1, unityOrgResolver, out repInfo);

            if (cset1 == null)
                return null;

            RepositoryInfo repInfo2;
            ChangesetInfo cset2 = GetChangesetSpec(spec2, unityOrgResolver, out repInfo2);

            if (cset2 == null)
                return null;

            // The two specs may name repositories explicitly; a diff is only computed when both
            // resolve to equal repository infos.
            if (!AreEqualRepositoryInfos(repInfo, repInfo2))
                throw new CmClientException("MUST_BE_ON_SAME_REP", spec1, spec2);

            return Diff(
                cset1.ChangesetId,
                cset2.ChangesetId,
                null,
                repInfo);
        }

        /// <summary>
        /// A null result means the string is not a branch spec, so the caller goes on to the
        /// changeset path. A parsed branch that cannot be found throws BR_NOT_FOUND.
        /// </summary>
        static BranchDiffInfo BuildBranchDiff(
            SpecGenerator specGenerator,
            SpecResolver specResolver,
            string specString,
            bool bShowPendingChangesToIntegrate,
            IUnityOrgResolver unityOrgResolver)
        {
            BranchSpec branchSpec = specGenerator.GenBranchSpec(true, specString, unityOrgResolver);

            if (branchSpec == null)
                return null;

            RepositoryInfo repInfo = specResolver.GetRepInfo(branchSpec.repSpec);

            BranchInfo branch = specResolver.GetObjectInfoFromSpec(branchSpec) as BranchInfo;

            if (branch == null)
                throw new CmException("BR_NOT_FOUND", specString);

            long commonAncestor;
            // When --integration is set but no common ancestor is found, the code falls through to
            // the branch's own parent changeset.
            if (bShowPendingChangesToIntegrate &&
                GetParentBranchCommonAncestor.TryGet(
                    repInfo,
                    branch,
                    CmConnection.Get().GetItemHandler(repInfo.Server),
                    CmConnection.Get().GetBranchHandler(repInfo.Server),
                    out commonAncestor))
            {
                return new BranchDiffInfo(branch, commonAncestor, repInfo);
            }

            ChangesetInfo parent = CmConnection.Get().GetItemHandler(
                repInfo.Server).GetParentChangesetForBranch(repInfo.Id, branch.Id);

            if (parent == null)
                throw new CmClientException("CANT_DIFF_BRANCH_NO_PARENT", specString);

            return new BranchDiffInfo(branch, parent.ChangesetId, repInfo);
        }

        /// <summary>
        /// --forapplying selects the ReturnForApplying modifier. Merge differences are cleaned only
        /// when a branch is given and --clean was set.
        /// </summary>
        Result Diff(
            long srcCsetId,
            long dstCsetId,
            BranchInfo brInfo,
            RepositoryInfo defaultRepInfo)
        {
            DiffChangesetCmdImpl diffChangeset = new DiffChangesetCmdImpl(mNotifier);

            List<ClientDiff> diffs = diffChangeset.Diff(
                defaultRepInfo, srcCsetId, dstCsetId,
                mFlags.ForApplying ?
                    DiffModifiers.ReturnForApplying :
                    DiffModifiers.None);

            if (brInfo != null && mFlags.HasToCleanDifferences)
            {
                diffs = diffChangeset.GetBranchWithoutMergeDifferences(
                    defaultRepInfo,
                    brInfo,
                    diffs,
                    new ProgressStatus());
            }

            // The ids are reported exactly as diffed; for a branch, srcCsetId is the base or
            // common ancestor and dstCsetId is the head.
            return new Result(
                srcCsetId, dstCsetId, diffs, defaultRepInfo);
        }

        /// <summary>
        /// Tries a changeset spec, then a label spec, then a shelve spec, and the first non-null
        /// result wins. Each step can throw when its spec parses but names a missing object. Null
        /// comes back only when no form parses.
        /// </summary>
        ChangesetInfo GetChangesetSpec(
            string objSpec,
            IUnityOrgResolver unityOrgResolver,
            out RepositoryInfo repInfo)
        {
            ChangesetInfo changesetInfo = GetChangesetInfoFromChangesetSpec(
                objSpec, unityOrgResolver, out repInfo);

            if (changesetInfo != null)
                return changesetInfo;

            changesetInfo = GetChangesetInfoFromMarkerSpec(
                objSpec, unityOrgResolver, out repInfo);

            if (changesetInfo != null)
                return changesetInfo;

            return GetChangesetInfoFromShelveSpec(
                objSpec,
                mSpg,
                mSpr,
                unityOrgResolver, out repInfo);
        }

        ChangesetInfo GetChangesetInfoFromMarkerSpec(
            string objectSpec,
            IUnityOrgResolver unityOrgResolver,
            out RepositoryInfo repInfo)
        {
            repInfo = null;

            MarkerSpec markerSpec = mSpg.GenMarkerSpec(true, objectSpec, unityOrgResolver);

            if (markerSpec == null)
                return null;

            MarkerInfo markerInfo = mSpr.GetObjectInfoFromSpec(markerSpec) as MarkerInfo;

            if (markerInfo == null)
                throw new CmException("LABEL_DOESNTEXIST", objectSpec);

            // The label is turned into a changeset spec and resolved through the changeset path,
            // which also sets repInfo. For a label on changeset 42, the spec is "cs:42@" followed
            // by the repository's display string.
            string csetSpec = string.Format("cs:{0}@{1}",
                markerInfo.Changeset, markerSpec.repSpec.ToDisplayString());

            return GetChangesetInfoFromChangesetSpec(
                csetSpec, unityOrgResolver, out repInfo);
        }

        ChangesetInfo GetChangesetInfoFromChangesetSpec(
            string objectSpec,
            IUnityOrgResolver unityOrgResolver,
            out RepositoryInfo repInfo)
        {
            repInfo = null;

            ChangesetSpec changesetSpec = mSpg.GenChangesetSpec(
                false, objectSpec, unityOrgResolver);

            // A spec without a repository part is treated as "not a changeset spec", which lets
            // the caller try the other forms.
            if (changesetSpec == null || changesetSpec.repSpec == null)
                return null;

            repInfo = mSpr.GetRepInfo(changesetSpec.repSpec);

            ChangesetInfo changesetInfo = mSpr.GetObjectInfoFromSpec(changesetSpec) as ChangesetInfo;

            if (changesetInfo == null)
                throw new CmException("CS_NOT_FOUND", objectSpec);

            return changesetInfo;
        }

        static ChangesetInfo GetChangesetInfoFromShelveSpec(
            string objectSpec,
            SpecGenerator specGenerator,
            SpecResolver specResolver,
            IUnityOrgResolver unityOrgResolver,
            out RepositoryInfo repInfo)
        {
            repInfo = null;

            ShelveSpec shelveSpec = specGenerator.GenShelveSpec(
                false, objectSpec, unityOrgResolver);

            if (shelveSpec == null || shelveSpec.repSpec == null)
                return null;

            repInfo = specResolver.GetRepInfo(shelveSpec.repSpec);

            // A shelve resolves directly to a ChangesetInfo, so a shelve is diffed against that
            // changeset's parent like any changeset.
            ChangesetInfo changesetInfo = specResolver.ResolveShelveSpec(shelveSpec);

            if (changesetInfo == null)
                throw new CmException("SHELVE_DOESNTEXIST", objectSpec);

            return changesetInfo;
        }

        /// <summary>
        /// Null-aware equality: two nulls are equal, one null is not, and otherwise
        /// RepositoryInfo.Equals decides.
        /// </summary>
        static bool AreEqualRepositoryInfos(RepositoryInfo x, RepositoryInfo y)
        {
            if (x == null)
                return y == null;

            if (y == null)
                return false;

            return x.Equals(y);
        }

        /// <summary>
        /// The branch to diff, the changeset the diff starts from, and the repository holding both.
        /// </summary>
        class BranchDiffInfo
        {
            internal readonly BranchInfo Branch;
            internal readonly long BaseChangesetId;
            internal readonly RepositoryInfo RepInfo;

            internal BranchDiffInfo(BranchInfo branch, long baseCsetId, RepositoryInfo repInfo)
            {
                Branch = branch;
                BaseChangesetId = baseCsetId;
                RepInfo = repInfo;
            }
        }

        SpecGenerator mSpg;
        SpecResolver mSpr;
        WorkspaceInfo mWkInfo;
        Flags mFlags;
        ICmdNotifier mNotifier;
    }
}
