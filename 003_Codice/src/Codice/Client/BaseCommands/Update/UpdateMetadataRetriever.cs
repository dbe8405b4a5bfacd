/*
 * Static helpers that fetch what an update compares: the workspace's current tree from the tree
 * handler, the changeset loaded at a mount, and the repository tree chosen by a selector. A
 * further pass reports the unresolved xlinks found in that tree. Fetch and check times are added
 * to StatTimer's known timers. GetSelectorContent converts the client path to a repository path
 * and rejects any result that lacks a root revision.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Filters;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Selectors;
using Codice.Client.Commands.WkTree;
using TreeNode = Codice.CM.Common.Tree.TreeNode;

namespace Codice.Client.BaseCommands.Update
{
    static class UpdateMetadataRetriever
    {
        internal static WorkspaceTreeNode GetWorkspaceTree(
            WorkspaceInfo wkInfo, string path, IWorkspaceTreeHandler wkTreeHandler)
        {
            int ini = StatTimer.GetTime();
            WorkspaceTreeNode result = wkTreeHandler.GetWorkspaceTree(wkInfo, path, true);
            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerGetWkContent, ini);
            return result;
        }

        internal static long GetLoadedChangesetId(
            WorkspaceInfo wkInfo, MountPointWithPath mount, IWorkspaceTreeHandler wkTreeHandler)
        {
            // The workspace root uses the handler overload without a mount; other mounts pass the
            // mount so their own loaded changeset is read.
            if (mount.IsWorkspaceRoot)
                return wkTreeHandler.GetLoadedChangeset(wkInfo);

            return wkTreeHandler.GetLoadedChangeset(wkInfo, mount);
        }

        internal static TreeContent GetSelectorContent(
            WorkspaceInfo wkInfo, string path,
            WorkspaceSelector selector, UpdateFlags updFlags, ISelectorHandler selectorHandler)
        {
            int ini = StatTimer.GetTime();

            TreeContent tree = GetSelectorTreeContent(
                wkInfo, path, selector, updFlags, selectorHandler);

            // A missing content, root node or root revision aborts with UPDATE_GET_REVINFO for the
            // path; the selector timer is updated only on success.
            if (tree == null ||
                tree.Tree == null ||
                tree.Tree.RevInfo == null)
            {
                throw new CmException("UPDATE_GET_REVINFO", path);
            }

            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerSolveSelector, ini);
            return tree;
        }

        internal static void CheckUnresolvedXlinks(TreeContent content,
            MessageManager messageManager, UpdateReport report)
        {
            int ini = StatTimer.GetTime();

            Dictionary<string, Exception> unresolved =
                content.GetUnresolvedXlinks();

            // With no unresolved xlinks there is nothing to report, but the timer is still
            // updated.
            if (unresolved == null || unresolved.Count == 0)
            {
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerSolveSelector, ini);
                return;
            }

            // Each unresolved xlink is notified with its own exception and path and added to the
            // report as an error line; nothing is thrown here.
            foreach (KeyValuePair<string, Exception> item in unresolved)
            {
                messageManager.NotifyRawException(item.Value, item.Key);
                report.AddErrorLine(BuildUpdateReport.UnresolvedXlinkError(item.Value, item.Key));
            }

            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerSolveSelector, ini);
        }

        static TreeContent GetSelectorTreeContent(
            WorkspaceInfo wkInfo, string path,
            WorkspaceSelector selector,
            UpdateFlags updFlags,
            ISelectorHandler selectorHandler)
        {
            string cmPath = GetCmPath(path, wkInfo.ClientPath);
            // When NeedUpdateCloaked holds for the flags, no cloaked rules loader is passed;
            // otherwise rules are loaded from the global config for this workspace.
            CloakedRulesLoader cloakedRulesLoader = CheckUpdateFlags.NeedUpdateCloaked(updFlags) ?
                null : new CloakedRulesLoader(Codice.Client.BaseCommands.Config.GlobalConfig.Instance,
                wkInfo, true);

            // A null selector uses the handler overload without a selector; otherwise the given
            // selector is resolved. Both calls ask for metadata.
            if (selector == null)
            {
                return selectorHandler.
                    GetWorkspaceSelectorCloakedContent(
                        wkInfo, cmPath, SelectorFlags.Metadata, cloakedRulesLoader);
            }

            return selectorHandler.
                GetWorkspaceSelectorCloakedContent(
                    wkInfo, selector, cmPath, SelectorFlags.Metadata, cloakedRulesLoader);
        }

        static string GetCmPath(string path, string wksPath)
        {
            return WorkspacePath.ClientToCM(path, wksPath);
        }
    }
}
