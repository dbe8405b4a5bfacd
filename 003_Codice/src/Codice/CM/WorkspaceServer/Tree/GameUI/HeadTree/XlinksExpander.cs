/*
 * Expands xlinks recursively through a generic INodeAdapter, so the same logic serves plain and
 * configuration trees. For each xlink node, it finds the target with TargetSolver and loads the
 * target tree through the adapter. It then expands the target's own xlinks under a derived mount
 * id and branch, and records the resolved changeset. Finally, it copies the target root's revision
 * onto the xlink node and grafts the target root's children beneath it. Every xlink visited adds
 * exactly one XlinkInfo to resolvedXlinks, and a failure in one xlink is recorded without stopping
 * its siblings.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.DataStore.Trees;

namespace Codice.CM.WorkspaceServer.Tree.GameUI.HeadTree
{
    static class XlinksExpander
    {
        internal static void ExpandXlinks<T>(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            IList<T> xlinkNodes,
            BranchInfo rootBranch,
            BranchInfo branch,
            INodeAdapter<T> adapter,
            IList<XlinkInfo> resolvedXlinks)
            where T : class
        {
            foreach(T xlinkNode in xlinkNodes)
            {
                XlinkInfo xlinkInfo = new XlinkInfo();

                xlinkInfo.Xlink = adapter.GetXlink(xlinkNode);
                // The mount id comes from the xlink GUID and the parent mount id, the same scheme
                // TreeNodeConverter uses.
                xlinkInfo.MountId = MountPointId.BuildForXlink(
                    xlinkInfo.Xlink.GUID, mountId);
                try
                {
                    ExpandXlink(wkInfo,
                             xlinkInfo.MountId,
                             xlinkNode,
                             rootBranch,
                             branch,
                             adapter,
                             resolvedXlinks);
                }
                catch(Exception e)
                {
                    // On failure, the xlink's changeset is marked -1 and the exception is kept.
                    // XlinkInfos already added by nested expansion before the failure stay in the
                    // list.
                    xlinkInfo.Xlink.ChangesetId = -1;
                    xlinkInfo.ResolutionError = e;
                }

                // The entry is added after recursion, so nested xlinks appear in resolvedXlinks
                // before the xlink that contains them.
                resolvedXlinks.Add(xlinkInfo);
            }
        }

        static void ExpandXlink<T>(
            WorkspaceInfo wkInfo,
            MountPointId xlinkMountId,
            T xlinkNode,
            BranchInfo rootBranch,
            BranchInfo parentBranch,
            INodeAdapter<T> adapter,
            IList<XlinkInfo> resolvedXlinks)
            where T : class
        {
            ClientXlink xlink = adapter.GetXlink(xlinkNode);

            TargetInfo targetInfo =
                TargetSolver.GetXlinkTargetInfo(
                    xlink,
                    rootBranch,
                    parentBranch);

            MountTreeContent<T> xlinkTreeContent = adapter.GetTargetContent(
                wkInfo,
                xlinkNode,
                xlinkMountId,
                targetInfo.Repository,
                targetInfo.Changeset,
                xlink.Root);

            if (xlinkTreeContent == null)
                throw new CmException(
                    "CHANGESET_DOESNTEXIST",
                        string.Format(
                            "{0}@{1}",
                            targetInfo.Changeset,
                            RepositorySpecExtensions.ToDisplayString(xlink.RepSpec)));

            // Nested xlinks use the target branch as their parent. When it is null, TargetSolver
            // gives them no branch either, so they resolve to their fixed changesets.
            ExpandXlinks(wkInfo,
                      xlinkMountId,
                      xlinkTreeContent.XlinkNodes,
                      rootBranch,
                      targetInfo.Branch,
                      adapter,
                      resolvedXlinks);

            XlinkChangesetUpdater.UpdateXlinkTargetCset(
                xlink, targetInfo.Changeset);

            // The xlink node takes the target root's revision before the target's children are
            // moved under it.
            adapter.UpdateXlinkRootRevision(
                xlinkNode, adapter.GetRevision(xlinkTreeContent.Tree));

            if (!adapter.HasChildren(xlinkTreeContent.Tree))
                return;

            foreach (T child in adapter.GetChildren(xlinkTreeContent.Tree))
                adapter.AddChild(xlinkNode, child);
        }
    }
}
