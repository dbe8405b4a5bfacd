/*
 * Turns the specs given for a merge into a MergeSource of changeset ids, a branch id, repository
 * info and option flags. BuildMergeSource resolves the repository from the source spec, then the
 * ancestor, then fills in the source and destination. The ancestor must be set first because
 * branch cherry-picking computes one only when it is still -1. Each spec type is resolved through
 * a SpecResolver, and a missing object raises a CmException keyed by the spec's number or name.
 */
using Codice.CM.Common;

using Codice.Client.Commands;
using Codice.Client.Common;
using ChangesetInfo = Codice.CM.Common.ChangesetInfo;
using MergeSource = Codice.CM.Common.MergeSource;

namespace Codice.Client.BaseCommands.Merge
{
    public static class MergeSourceBuilder
    {
        public static MergeSource BuildMergeSource(
            RepositoryInfo defaultRepInfo,
            ChangesetSpec ancestorSpec,
            RepObjectSpec sourceSpec,
            RepObjectSpec destinationSpec,
            MergeParameters mergeParameters)
        {
            SpecResolver resolver = new SpecResolver(defaultRepInfo);

            MergeSource result = new MergeSource();
            result.mergeOptions = GetMergeOptions(mergeParameters);
            // Resolved with the default-repository resolver. When no default was given, the
            // resolver is rebuilt on the source repository so the ancestor and destination specs
            // resolve against it.
            result.repInfo = resolver.GetRepInfo(sourceSpec.repSpec);
            if (defaultRepInfo == null)
                resolver = new SpecResolver(result.repInfo);

            // -1 means no ancestor; FillSource checks for this value.
            result.ancestorCsetId = ancestorSpec == null ? -1 :
                GetChangesetInfo(ancestorSpec, resolver).ChangesetId;

            FillSource(sourceSpec, mergeParameters.CherryPicking, resolver, result);

            FillDestination(destinationSpec, resolver, result);

            return result;
        }

        static void FillSource(
            RepObjectSpec sourceSpec,
            bool cherryPicking,
            SpecResolver resolver,
            MergeSource result)
        {
            // Changeset, label and shelve specs each yield their changeset id and leave the
            // ancestor and flags untouched.
            if (sourceSpec is ChangesetSpec)
            {
                result.srcCsetId = GetChangesetInfo((ChangesetSpec)sourceSpec, resolver).ChangesetId;
                return;
            }

            if (sourceSpec is MarkerSpec)
            {
                result.srcCsetId = GetMarkerInfo((MarkerSpec)sourceSpec, resolver).Changeset;
                return;
            }

            if (sourceSpec is ShelveSpec)
            {
                result.srcCsetId = GetShelveInfo((ShelveSpec)sourceSpec, resolver).ChangesetId;
                return;
            }

            // If we are here we supose we have a branchSpec
            BranchInfo srcBranch = GetBranchInfo((BranchSpec)sourceSpec, resolver);
            // A branch source merges from the branch's head changeset.
            result.srcCsetId = srcBranch.Changeset;

            // Only a cherry-picked branch becomes a range merge, adding Interval on top of the
            // flags from GetMergeOptions.
            if (!cherryPicking)
                return;

            result.mergeOptions |= MergeOptions.Interval;

            if (result.ancestorCsetId != -1)
                return;

            // Calculate ancestor changeset for ranged merges when the user does not pass it
            ChangesetInfo ancestorAux = CmConnection.Get().GetItemHandler(result.repInfo.Server).
                GetParentChangesetForBranch(result.repInfo.Id, srcBranch.Id);

            // When the branch has no parent changeset, the first changeset on the branch serves as
            // the ancestor instead.
            if (ancestorAux == null)
            {
                ancestorAux = CmConnection.Get().GetItemHandler(result.repInfo.Server).
                    GetFirstChangesetOnBranch(result.repInfo.Id, srcBranch.Id);
            }

            // Used only when the caller passed no ancestor.
            result.ancestorCsetId = ancestorAux.ChangesetId;
        }

        static void FillDestination(
            RepObjectSpec destinationSpec,
            SpecResolver resolver,
            MergeSource result)
        {
            // With no destination spec, dstCsetId and dstBrId keep whatever values MergeSource
            // starts with.
            if (destinationSpec == null)
                return;

            if (destinationSpec is ChangesetSpec)
            {
                result.dstCsetId = GetChangesetInfo((ChangesetSpec)destinationSpec, resolver).ChangesetId;
                return;
            }

            // A branch destination also records the branch id, while a changeset destination sets
            // only the changeset.
            if (destinationSpec is BranchSpec)
            {
                BranchInfo dstBranch = GetBranchInfo((BranchSpec)destinationSpec, resolver);
                result.dstCsetId = dstBranch.Changeset;
                result.dstBrId = dstBranch.Id;
                return;
            }

            // Any other spec type, such as a label or a shelve, is rejected as a destination.
            throw new CmClientException("INVALID_MERGE_DST_SPEC");
        }

        static CM.Common.ChangesetInfo GetChangesetInfo(ChangesetSpec spec, SpecResolver resolver)
        {
            CM.Common.ChangesetInfo result = resolver.ResolveChangesetSpec(spec);
            if (result == null)
                throw new CmException("CS_NOT_FOUND", spec.csNumber);
            return result;
        }

        static CM.Common.ChangesetInfo GetShelveInfo(ShelveSpec spec, SpecResolver resolver)
        {
            CM.Common.ChangesetInfo result = resolver.ResolveShelveSpec(spec);
            if (result == null)
                throw new CmException("SHELVE_DOESNTEXIST", spec.shNumber);
            return result;
        }

        static MarkerInfo GetMarkerInfo(MarkerSpec spec, SpecResolver resolver)
        {
            // Uses a generic lookup, so a result of another type is treated as not found.
            MarkerInfo result = resolver.GetObjectInfoFromSpec(spec) as MarkerInfo;
            if (result == null)
                throw new CmException("LB_NOT_FOUND", spec.markerName);
            return result;
        }

        static BranchInfo GetBranchInfo(BranchSpec spec, SpecResolver resolver)
        {
            BranchInfo result = resolver.ResolveBranchSpec(spec);
            if (result == null)
                throw new CmException("BR_NOT_FOUND",
                    spec.GetPrintableName());
            return result;
        }

        /// <summary>
        /// Starts from the strategy flag and ORs in one flag for each parameter that is set. For
        /// example, the Weight strategy with Forced gives Weight | Forced | Merge, while
        /// CherryPicking alone gives Recursive | Cherrypick without Merge.
        /// </summary>
        static MergeOptions GetMergeOptions(MergeParameters mergeParameters)
        {
            MergeOptions result = GetStrategy(mergeParameters);

            if (mergeParameters.Interval)
                result |= MergeOptions.Interval;
            if (mergeParameters.CherryPicking)
                result |= MergeOptions.Cherrypick;
            if (mergeParameters.Forced)
                result |= MergeOptions.Forced;
            if (mergeParameters.Subtractive)
                result |= MergeOptions.Subtractive;
            if (IsRegularMerge(mergeParameters))
                result |= MergeOptions.Merge;
            if (mergeParameters.CreateShelve)
                result |= MergeOptions.CreateShelve;
            if (mergeParameters.EnsureNoDstChanges)
                result |= MergeOptions.EnsureNoDstChanges;

            return result;
        }

        /// <summary>
        /// Manual and Weight map directly; any other strategy falls back to Recursive.
        /// </summary>
        static MergeOptions GetStrategy(MergeParameters mergeParameters)
        {
            if (mergeParameters.Strategy == MergeStrategy.Manual)
                return MergeOptions.Manual;
            if (mergeParameters.Strategy == MergeStrategy.Weight)
                return MergeOptions.Weight;
            return MergeOptions.Recursive;
        }

        /// <summary>
        /// Forced, CreateShelve and EnsureNoDstChanges play no part in whether a merge counts as
        /// regular.
        /// </summary>
        static bool IsRegularMerge(MergeParameters mergeParameters)
        {
            return ! mergeParameters.CherryPicking
                && ! mergeParameters.Subtractive
                && ! mergeParameters.Interval;
        }
    }
}
