/*
 * Builds the result diff for a writable xlink conflict. It first merges the conflict's expansion
 * rules across the parent and xlink repositories. It then chooses a template xlink: the
 * destination xlink when there is a destination, the source xlink when the source has no base
 * xlink, and the source's base xlink otherwise. The chosen xlink is cloned and given the merged
 * rules, and the diff carries the path, parent item and protection of the side it came from.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Merge.MergeTo
{
    internal static class MergeToXlinkResultBuilder
    {
        internal static DiffXlinkChanged BuildResultXlinkDiff(
            RepositorySpec parentRepSpec,
            RepositorySpec xlinkRepSpec,
            string xlinkPath,
            BranchInfo parentBrInfo,
            WritableXlinkConflict conflict)
        {
            IList<ExpansionRule> expansionRules =
                Codice.CM.Common.Merge.ExpansionRulesMergeResolver.
                    MergeExpansionRulesFromWritableXlinkConflict(
                        parentRepSpec,
                        xlinkRepSpec,
                        xlinkPath,
                        conflict,
                        parentBrInfo);

            // When a destination exists it takes precedence, and the result is a Changed diff from
            // the destination xlink with the destination's protections.
            if (conflict.Dst != null)
            {
                return new DiffXlinkChanged(
                    BuildXlinkResult(
                        conflict.Dst.Xlink,
                        expansionRules),
                    conflict.Dst.ItemFSProtection,
                    conflict.Dst.Path,
                    conflict.Dst.ParentItemId,
                    Difference.DiffNodeStatus.Changed,
                    conflict.Dst.Xlink,
                    conflict.Dst.BaseItemFSProtection);
            }

            // A source without a base xlink is an addition, so the result is an Added diff without
            // a previous xlink.
            if (conflict.Src.BaseXlink == null)
            {
                return new DiffXlinkChanged(
                    BuildXlinkZeroResult(
                        conflict.Src.Xlink,
                        expansionRules),
                    conflict.Src.ItemFSProtection,
                    conflict.Src.Path,
                    conflict.Src.ParentItemId,
                    Difference.DiffNodeStatus.Added);
            }

            // Otherwise the source's base xlink is used as the template, and the current source
            // xlink is passed as the previous value of a Changed diff.
            return new DiffXlinkChanged(
                BuildXlinkResult(
                    conflict.Src.BaseXlink,
                    expansionRules),
                conflict.Src.ItemFSProtection,
                conflict.Src.Path,
                conflict.Src.ParentItemId,
                Difference.DiffNodeStatus.Changed,
                conflict.Src.Xlink,
                conflict.Src.BaseItemFSProtection);
        }

        /// <summary>
        /// The xlink is cloned so that assigning the merged expansion rules leaves the conflict's
        /// own xlink unchanged.
        /// </summary>
        static Xlink BuildXlinkResult(
            Xlink parentXlink,
            IList<ExpansionRule> expansionRules)
        {
            Xlink result = parentXlink.CloneXlink();
            result.ExpansionRules = expansionRules;
            return result;
        }

        /// <summary>
        /// Works like BuildXlinkResult, but the cloned xlink's changeset GUID is also cleared.
        /// </summary>
        static Xlink BuildXlinkZeroResult(
            Xlink srcXlink,
            IList<ExpansionRule> expansionRules)
        {
            Xlink result = srcXlink.CloneXlink();
            result.ExpansionRules = expansionRules;
            // We force zero so the added dir will be downloaded
            result.ChangesetGuid = System.Guid.Empty;
            return result;
        }
    }
}
