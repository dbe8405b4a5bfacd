/*
 * Blocks incoming changes when a changed or checked-out workspace item falls under cloaked rules.
 * The one-argument Check builds the workspace's cloaked filter from the global config and
 * delegates to the other. That overload does nothing when no rules apply to the workspace root
 * path. Otherwise it reads the internal changes tree under the tree handler's reader lock, walks
 * it breadth first and throws on the first cloaked pending change.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.BaseCommands.Config;

namespace Codice.Client.BaseCommands.Merge.IncomingChanges
{
    public static class CheckCloakedChanges
    {
        public static void Check(WorkspaceInfo wkInfo)
        {
            WkCloakedFilesFilter filter = WkCloakedFilesFilter.CreateForWorkspace(GlobalConfig.Instance, wkInfo, true);

            Check(wkInfo, filter);
        }

        public static void Check(WorkspaceInfo wkInfo, ICloakedFilter filter)
        {
            if (!filter.AreRulesDefinedForPath(wkInfo.ClientPath))
                return;

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            // Released in the finally block, so the lock is freed on the early return for a null
            // tree and when the check throws.
            wkTreeHandler.AcquireReaderLock(wkInfo);

            try
            {
                TreeChangedNode rootChangedTree = wkTreeHandler.UnsafeGetInternalChangesTree(wkInfo);

                if (rootChangedTree == null)
                    return;

                Queue<TreeChangedNode> queue = new Queue<TreeChangedNode>();

                queue.Enqueue(rootChangedTree);

                while (queue.Count > 0)
                {
                    TreeChangedNode node = queue.Dequeue();

                    if (!node.Normal || node.CheckedOut)
                    {
                        if (filter.IsCloaked(node.GetClientPath(wkInfo.ClientPath)))
                            throw new CmClientException("INCOMING_CHANGES_CLOAKED_CHECKOUTS_NOT_SUPPORTED");
                    }

                    if (!node.HasChildren)
                        continue;

                    foreach (TreeChangedNode child in node.Children)
                        queue.Enqueue(child);
                }
            }
            finally
            {
                wkTreeHandler.ReleaseReaderLock(wkInfo);
            }
        }
    }
}
