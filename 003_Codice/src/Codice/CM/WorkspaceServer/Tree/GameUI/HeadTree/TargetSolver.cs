/*
 * Works out the repository, branch and changeset that a tree should be loaded from, either for an
 * xlink or for the workspace root. For an xlink, the repository comes from the xlink's RepSpec,
 * and an unresolved changeset id is filled in on the xlink itself. A writable xlink under a known
 * parent branch is then mapped to an expansion branch, whose head changeset wins. In every other
 * case the xlink's own changeset is used. For the root, the workspace selector gives the
 * repository and either a branch head or a fixed changeset.
 */
using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Selectors;

namespace Codice.CM.WorkspaceServer.Tree.GameUI.HeadTree
{
    /// <summary>
    /// Result holder. A null Branch means Changeset is a fixed changeset rather than a branch head.
    /// </summary>
    public class TargetInfo
    {
        internal RepositoryInfo Repository;
        public BranchInfo Branch;
        public long Changeset;
    }

    public static class TargetSolver
    {
        public static TargetInfo GetXlinkTargetInfo(
            ClientXlink xlink,
            BranchInfo rootBranch,
            BranchInfo parentBranch)
        {
            TargetInfo targetInfo = new TargetInfo();
            targetInfo.Repository =
                Codice.Client.Common.RepositorySpecResolverProvider.Get().
                    GetRepInfo(xlink.RepSpec);

            // This mutates the caller's ClientXlink, so the resolved changeset id stays on the
            // xlink object afterwards.
            if (xlink.IsUnresolved)
                xlink.ChangesetId = XlinkResolver.Get().
                    GetChangesetId(xlink, targetInfo.Repository);

            targetInfo.Branch = GetTargetBranch(
                xlink, rootBranch, parentBranch);

            if (targetInfo.Branch != null)
            {
                targetInfo.Changeset = targetInfo.Branch.Changeset;
                return targetInfo;
            }

            targetInfo.Changeset = xlink.ChangesetId;
            return targetInfo;
        }

        public static TargetInfo GetRootTargetInfo(WorkspaceInfo wkInfo)
        {
            ISelectorHandler selHandler =
                CmConnection.Get().GetSelectorHandler();

            TargetInfo targetInfo = new TargetInfo();

            WorkspaceSelector selector = selHandler.GetSelector(
                wkInfo, true);
            // A workspace without a selector cannot be resolved and raises a CmException naming
            // its client path.
            if (selector == null)
                throw new CmException(
                    "MSG_NO_SELECTOR", wkInfo.ClientPath);

            targetInfo.Repository = selHandler.GetTargetRepInfo(selector);

            targetInfo.Branch = selHandler.GetTargetBranchInfo(selector);

            // A selector that points to a branch yields that branch's head changeset. Otherwise
            // the selector's own changeset is used.
            targetInfo.Changeset = targetInfo.Branch != null
                ? targetInfo.Branch.Changeset
                : selHandler.GetTargetChangeset(selector);

            return targetInfo;
        }

        static BranchInfo GetTargetBranch(
            ClientXlink xlink,
            BranchInfo rootBranch,
            BranchInfo parentBranch)
        {
            // Read-only xlinks, and xlinks with no parent branch, get no branch, so the caller
            // falls back to the xlink's fixed changeset.
            if (parentBranch == null || !xlink.Writable)
                return null;

            return ClientXlinkBranchExpander.
                GetXlinkExpansionBranchInfo(
                null, xlink, rootBranch, parentBranch, false, null);
        }
    }
}
