/*
 * Binds one workspace to an IOperationsHandler, so merge code can call checkout, copy, lock,
 * unlock, FS protection and xlink operations without passing the WorkspaceInfo each time. Every
 * method is a direct one-call forward with the stored workspace added as the first argument; no
 * state changes between calls.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    internal class MergeWorkspaceOperations
    {
        /// <summary>
        /// Both references are fixed at construction, so every call made through this instance
        /// targets the same workspace and handler.
        /// </summary>
        internal MergeWorkspaceOperations(
            WorkspaceInfo wkInfo, IOperationsHandler operationsHandler)
        {
            mWkInfo = wkInfo;
            mOperationsHandler = operationsHandler;
        }

        /// <summary>
        /// Forwards the xlink path and its expansion rules to the handler for the bound workspace.
        /// </summary>
        internal void UpdateXlinkExpansionRules(string xlinkPath, IList<ExpansionRule> rules)
        {
            mOperationsHandler.UpdateXlinkExpansionRules(mWkInfo, xlinkPath, rules);
        }

        /// <summary>
        /// paths and fsProtections are handed over as two separate lists. Callers pair them by
        /// index.
        /// </summary>
        internal void OpSetItemFsProtection(IList<string> paths, IList<int> fsProtections)
        {
            mOperationsHandler.OpSetItemFsProtection(mWkInfo, paths, fsProtections);
        }

        internal void OpCheckout(string[] paths, OpCheckoutOptions options)
        {
            mOperationsHandler.OpCheckout(mWkInfo, paths, options);
        }

        internal void EditXlinks(
            List<string> paths, List<ClientXlink> xlinks)
        {
            mOperationsHandler.EditXlinks(mWkInfo, paths, xlinks);
        }

        internal void CreateXlink(
            string path, ClientXlink xlink, int itemFsProtection)
        {
            mOperationsHandler.CreateXlink(mWkInfo, path, xlink, itemFsProtection);
        }

        internal void LockCopiedItems(
            IList<string> paths, IList<RevisionInfo> revInfos)
        {
            mOperationsHandler.LockCopiedItems(mWkInfo, paths, revInfos);
        }

        /// <summary>
        /// The caller's errors list and the out parameter are passed straight through to the
        /// handler.
        /// </summary>
        internal void TryLockCopiedItems(
            List<WorkspaceTreeNode> wkNodes,
            List<ItemError> errors,
            out List<WorkspaceTreeNode> failedNodes)
        {
            mOperationsHandler.TryLockCopiedItems(
                mWkInfo, wkNodes, errors, out failedNodes);
        }

        internal void UnLockItems(
            IList<string> paths, IList<RevisionInfo> revInfos)
        {
            mOperationsHandler.UnLockItems(mWkInfo, paths, revInfos);
        }

        /// <summary>
        /// The copied nodes are passed unchanged, in the caller's order.
        /// </summary>
        internal void OpCopy(IList<WorkspaceTreeNode> copiedWkNodes)
        {
            mOperationsHandler.OpCopy(mWkInfo, copiedWkNodes);
        }

        readonly WorkspaceInfo mWkInfo;
        readonly IOperationsHandler mOperationsHandler;
    }
}
