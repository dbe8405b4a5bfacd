/*
 * Detects conflicts between incoming changed files and the workspace, merges them, and checks out
 * the files involved. CalculateAndFilterFileConflicts removes the conflicting diffs from the given
 * list and returns them as GluonFileConflict entries, along with the paths to check out.
 * CheckOutFileConflicts checks out a list of paths in one operation. ResolveFileConflicts merges
 * each conflict into its workspace file without rebasing the workspace revision.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree.Partial;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using WorkspacePath = Codice.Client.Common.WorkspacePath;

namespace Codice.Client.GameUI.Shelve
{
    internal static class ShelveFileConflicts
    {
        /// <summary>
        /// Walks diffs backwards so RemoveAt(i) leaves the unvisited entries in place. Only Changed
        /// file diffs whose change goes beyond file-system protection are considered; all other
        /// diffs stay in the list.
        /// </summary>
        internal static List<GluonFileConflict> CalculateAndFilterFileConflicts(MountPointWithPath mount,
            WorkspaceInfo wkInfo,
            List<Difference> diffs,
            ChangedCache<TreeChangedNode> treeChangedNodeCache,
            IWorkspaceTreeHandler wkTreeHandler,
            out List<string> pathsToCheckout)
        {
            List<GluonFileConflict> result = new List<GluonFileConflict>();
            pathsToCheckout = new List<string>();

            for (int i = diffs.Count - 1; i >= 0; i--)
            {
                Difference diff = diffs[i];
                if (diff.Status != Difference.DiffNodeStatus.Changed)
                    continue;

                if (diff.IsDirectory)
                    continue;

                if (diff.OnlyChangedItemFsProtection)
                    continue;

                TreeChangedNode changedNode = treeChangedNodeCache.GetChangedNode(
                                                                      mount.Mount.Id,
                                                                      diff.RevInfo.ItemId);

                // A pending local change that is Normal, Copied or Moved makes a conflict at the
                // changed node's workspace location, converted to cm format.
                if (changedNode != null
                    && (changedNode.Normal
                        || changedNode.Copied
                        || changedNode.Moved))
                {
                    string relativeWkPath
                        = treeChangedNodeCache.GetRelativeWkPath(changedNode);

                    GluonFileConflict newConflict = new GluonFileConflict(
                        mount,
                        diff.RevInfo,
                        diff.Base,
                        WorkspacePath.ToCMFormat(relativeWkPath));

                    // Only files not yet checked out are queued, with an absolute path built from
                    // the client path and the relative path.
                    if (!changedNode.CheckedOut)
                        pathsToCheckout.Add(
                            Path.Combine(wkInfo.ClientPath, relativeWkPath));

                    result.Add(newConflict);
                    diffs.RemoveAt(i);
                    continue;
                }

                WorkspaceTreeNode node = wkTreeHandler.GetWorkspaceContentForItem(
                    wkInfo, mount, diff.ItemId);

                // An item that is not loaded, or has no revision, leaves the diff in place with no
                // conflict.
                if (node == null || node.RevInfo == null)
                    continue;

                // A workspace file on the diff's base revision that is not detected as changed on
                // disk is no conflict. A different revision or a dirty file is one.
                if (node.RevInfo.Id == diff.Base.Id
                    && !FileConflictChangeDetector.IsFileConflictOnChanged(node, node.Name, wkInfo.IsDynamic))
                {
                    continue;
                }

                string nodeCmPath = WorkspacePath.ClientToCM(node.Name, wkInfo.ClientPath);

                GluonFileConflict conflictOnDirtyFile = new GluonFileConflict(
                    mount,
                    diff.RevInfo,
                    diff.Base,
                    nodeCmPath);

                result.Add(conflictOnDirtyFile);
                diffs.RemoveAt(i);
                // node.Name holds the client path, the same value converted to a cm path above, so
                // it is queued for checkout as is.
                pathsToCheckout.Add(node.Name);
            }

            return result;
        }

        /// <summary>
        /// Conflicts are merged one after another in list order, each at the workspace path derived
        /// from its cm path.
        /// </summary>
        internal static void ResolveFileConflicts(WorkspaceInfo wkInfo,
            List<GluonFileConflict> conflicts,
            FileTypeChecker fileTypeChecker,
            IToolLauncher xMergeLauncher,
            MergeResolutionOptions mergeOptions)
        {
            foreach (GluonFileConflict fileConflict in conflicts)
            {
                string itemClientPath = WorkspacePath.GetWorkspacePathFromCmPath(
                    wkInfo.ClientPath, fileConflict.CmPath, Path.DirectorySeparatorChar);

                Codice.Client.GameUI.Checkin.MergeGluonFileConflict.MergeWithoutRebasingWkRev(
                    wkInfo, fileConflict, itemClientPath, fileTypeChecker, xMergeLauncher, mergeOptions);
            }
        }

        /// <summary>
        /// All paths are checked out in one call that ignores failed items. A trigger failure
        /// rethrows its stored exception; otherwise the errors for skipped items are returned.
        /// </summary>
        internal static List<ItemError> CheckOutFileConflicts(WorkspaceInfo wkInfo,
            List<string> paths,
            IOperationsHandler opHandler)
        {
            WkCheckoutResult result = opHandler.OpCheckout(wkInfo,
                paths.ToArray(),
                OpCheckoutOptions.IgnoreFailed);

            if (result.HasTriggerFailed)
                throw result.AfterTriggerException;

            return result.SkippedErrors;
        }
    }
}
