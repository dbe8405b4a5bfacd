/*
 * Records a new working expansion rule for an xlink in the workspace tree, first turning the
 * xlink's repository path into a workspace-relative path. It wraps the change in its own workspace
 * transaction only when none is already open for the workspace.
 */
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree;

namespace Codice.CM.WorkspaceServer.BranchExpansion
{
    internal class WorkspaceExpansionRulesUpdater : XlinkBranchExpander.IExpansionRulesUpdater
    {
        internal WorkspaceExpansionRulesUpdater(WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
        }

        public void UpdateExpansionRule(string xlinkCmPath, ExpansionRule newRule)
        {
            // When a transaction already exists it belongs to the caller, so this method neither
            // commits nor rolls it back, and any failure is simply rethrown.
            bool bExistsWorkspaceTransaction = TransactionManager.Get().ExistsAnyWorkspaceTransaction(mWkInfo);

            if (!bExistsWorkspaceTransaction)
                TransactionManager.Get().CreateWorkspaceTransaction(mWkInfo, LockingOperationType.WorkspaceTree);

            try {
                string wkRelativeSrcPath = WorkspacePath.GetWorkspacePathFromCmPath(
                    mWkInfo.ClientPath, xlinkCmPath,
                    WorkspacePath.GetDirectorySeparator(mWkInfo.ClientPath));

                GetWorkspaceTreeOperations().SetXlinkWorkingExpansionRule(
                    wkRelativeSrcPath, newRule);

                if (!bExistsWorkspaceTransaction)
                    TransactionManager.Get().CommitWorkspaceTransaction(mWkInfo);
            }
            catch {
                if (!bExistsWorkspaceTransaction)
                    TransactionManager.Get().RollbackWorkspaceTransaction(mWkInfo);

                throw;
            }
        }

        /// <summary>
        /// Created on first use and reused for later updates through the same instance.
        /// </summary>
        WorkspaceTreeOperations GetWorkspaceTreeOperations()
        {
            if (mWkTreeOperations == null)
                mWkTreeOperations = new WorkspaceTreeOperations(mWkInfo);
            return mWkTreeOperations;
        }

        WorkspaceInfo mWkInfo;
        WorkspaceTreeOperations mWkTreeOperations = null;
    }
}
