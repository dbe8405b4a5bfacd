/*
 * Switch target for a changeset on a branch. Both the branch name and the changeset number text
 * must be non-empty, or a CmException is thrown.
 */
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class SwitchToChangesetSelectorEntry : SwitchToSelectorEntry
    {
        public string branch;
        public string changeset;

        public SwitchToChangesetSelectorEntry(RepositoryInfo repInfo, string branchName, string changesetNumber)
                : base(repInfo)
        {
            if (string.IsNullOrEmpty(branchName) || string.IsNullOrEmpty(changesetNumber))
                throw new CmException("SWITCH_SELECTOR_ERROR_INVALID_RULE");

            branch = branchName;
            changeset = changesetNumber;
        }
        /// <summary>
        /// Example: branch /main and changeset 42 give smartbranch "/main" changeset "42". The
        /// changeset stays text and is quoted like the branch.
        /// </summary>
        public override string GetSwitchRule()
        {
            return string.Format("smartbranch {0} changeset {1}",
                Quote(branch), Quote(changeset));
        }
    }
}
