/*
 * Builds the one-line text shown for a pending merge link in workspace status. GetText uses an
 * interval form, "from base to source", when the link carries a base changeset, and a plain "from
 * source" form otherwise. Each form is indented four spaces and starts with a localized name for
 * the merge type. Each changeset is described by asking the repository resolver for repository
 * info, then asking that server's item and branch handlers for changeset and branch details. When
 * the repository or changeset lookup returns null, the text falls back to the bare number and the
 * repository spec.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    public static class PendingMergeLinkPrinter
    {
        public static string GetText(RepositorySpec repSpec, PendingMergeLink pendingMergeLink)
        {
            // A base changeset id of -1 marks a link that is not an interval. For example, base 5
            // and source 9 print as an interval from changeset 5 to changeset 9.
            if (IsInterval(pendingMergeLink))
            {
                return string.Format(
                    "    {0} {1} {2} {3} {4}",
                    GetMergeTypeString(pendingMergeLink.MergeType),
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.From),
                    GetChangesetMergeSource(repSpec, pendingMergeLink.BaseChangesetId),
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.To),
                    GetChangesetMergeSource(repSpec, pendingMergeLink.SourceChangesetId));
            }

            return string.Format(
                    "    {0} {1} {2}",
                    GetMergeTypeString(pendingMergeLink.MergeType),
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.From),
                    GetChangesetMergeSource(repSpec, pendingMergeLink.SourceChangesetId));
        }

        static string GetMergeTypeString(MergeType mergeType)
        {
            switch(mergeType)
            {
                case MergeType.Cherrypicking: return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CherryPick);
                case MergeType.IntervalCherrypick: return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.IntervalMerge);
                case MergeType.IntervalCherrypickSubtractive: return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.SubtractiveIntervalMerge);
                case MergeType.CherrypickSubtractive: return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.SubtractiveMerge);
                case MergeType.Merge: return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Merge);
            }

            // Merge types not listed above get a localized unsupported label instead of throwing.
            return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.UnsupportedMergeType);
        }

        static string GetChangesetMergeSource(RepositorySpec repSpec, long csId)
        {
            RepositoryInfo repInfo =
                RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            // Without repository info the source prints as, for example, 42@ followed by the
            // repository's display string.
            if (repInfo == null)
                return string.Format("{0}@{1}", csId, repSpec.ToDisplayString());

            ChangesetInfo csInfo =
                CmConnection.Get().GetItemHandler(repInfo.Server).
                    GetChangesetInfo(repInfo.Id, csId);

            if (csInfo == null)
                return string.Format("{0}@{1}", csId, repSpec.ToDisplayString());

            BranchInfo brInfo =
                CmConnection.Get().GetBranchHandler(repInfo.Server).
                    GetBranchInfo(repInfo.Id, csInfo.BranchId);
            // A missing branch gives an empty branch name instead of failing. The changeset id is
            // prefixed with cs: before it goes into the localized format.
            return string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeSourceFormat),
                "cs:" + csInfo.ChangesetId,
                brInfo != null ? brInfo.Name : string.Empty,
                repSpec.ToDisplayString());
        }

        static bool IsInterval(PendingMergeLink pendingMergeLink)
        {
            return pendingMergeLink.BaseChangesetId != -1;
        }
    }
}
