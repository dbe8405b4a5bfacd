/*
 * Finds a workspace mount's working branch by forwarding the workspace info and mount unchanged to
 * the shared connection's workspace tree handler.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class ExpansionRulesMergeProvider : FastUpdateCmdImpl.IWorkingBranchProvider
    {
        BranchInfo FastUpdateCmdImpl.IWorkingBranchProvider.TryGetWorkingBranch(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount)
        {
            return CmConnection.Get().GetWorkspaceTreeHandler().TryGetWorkingBranch(
                wkInfo, mount);
        }
    }
}
