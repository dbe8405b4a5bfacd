/*
 * Builds the changeset text shown in branch history lines: the changeset id followed by a
 * parenthesised label list. It can also include the changeset's branch name, looked up through
 * BranchResolver in the given repository.
 */
using System.Collections.Generic;
using System.Text;
using Codice.CM.Common;
using Codice.Client.Common;
namespace Codice.Client.Cm.Commands
{
    class BranchHistoryNameProvider
    {
        public BranchHistoryNameProvider(RepositorySpec repSpec)
        {
            mBranchResolver = new BranchResolver();
            mRepSpec = repSpec;
        }

        /// <summary>
        /// Changeset 12 with labels BL1 and BL2 gives "12 (BL1, BL2)"; with no labels it gives "12
        /// " with a trailing space.
        /// </summary>
        public string GetLabeledChangesetName(ChangesetInfo cset, IList<MarkerInfo> labels)
        {
            return string.Format("{0} {1}",
                cset.ChangesetId,
                GetLabelList(labels));
        }

        /// <summary>
        /// If the branch is not found the name is empty, so changeset 12 with label BL1 gives "12@
        /// (BL1)".
        /// </summary>
        public string GetLabeledChangesetNameWithBranch(ChangesetInfo cset, IList<MarkerInfo> labels)
        {
            BranchInfo mergedCsetBranch = mBranchResolver.GetBranchInfo(mRepSpec, cset.BranchId);
            string csetBranchName = mergedCsetBranch == null ? string.Empty : mergedCsetBranch.Name;
            return string.Format("{0}@{1} {2}",
                cset.ChangesetId,
                csetBranchName,
                GetLabelList(labels));
        }

        /// <summary>
        /// Returns an empty string for a null or empty list. The counter puts ", " after every name
        /// except the last.
        /// </summary>
        public static string GetLabelList(IList<MarkerInfo> labels)
        {
            if (labels == null || labels.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder result = new StringBuilder();
            result.Append("(");

            int i = 0;
            foreach (MarkerInfo label in labels)
            {
                result.Append(label.Name);

                if (i < labels.Count - 1)
                    result.Append(", ");

                i++;
            }

            result.Append(")");
            return result.ToString();
        }

        BranchResolver mBranchResolver;
        RepositorySpec mRepSpec;
    }
}
