/*
 * Switch target for a branch. A null or empty branch name throws a CmException with the
 * invalid-rule key.
 */
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class SwitchToBranchSelectorEntry : SwitchToSelectorEntry
    {
        public string branch;

        public SwitchToBranchSelectorEntry(RepositoryInfo repInfo, string branchName)
                : base(repInfo)
        {
            if (string.IsNullOrEmpty(branchName))
                throw new CmException("SWITCH_SELECTOR_ERROR_INVALID_RULE");

            branch = branchName;
        }

        /// <summary>
        /// Example: branch /main gives the rule smartbranch "/main".
        /// </summary>
        public override string GetSwitchRule()
        {
            return string.Format("smartbranch {0}",
                Quote(branch));
        }
    }
}
