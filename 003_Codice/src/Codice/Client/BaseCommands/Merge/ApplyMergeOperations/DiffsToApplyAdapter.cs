/*
 * Turns a list of merge differences into workspace tree nodes ready to be copied, one node per
 * difference and in the same order. Each difference's path is resolved through a MergePathResolver
 * backed by a GroupNodeFinder. Every item handled is registered in that finder, so later
 * differences in the same list resolve against earlier ones. Added items whose workspace path is
 * already taken get a free name from ConflictPath. Each rename is collected as a PathsInUse.Path
 * for the caller to merge into its own PathsInUse. Both group helpers are invalidated at the start
 * and end of Adapt, so no state carries from one call to the next.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

using Codice.Client.Commands.WkTree;
using Codice.Client.Common.WkTree;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    internal class DiffsToApplyAdapter
    {
        /// <summary>
        /// The resolver and the applier path both work through mGroupFinder, so item paths added to
        /// it during Adapt take part in later path resolution.
        /// </summary>
        internal DiffsToApplyAdapter(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            WorkspaceNodeFinder finder,
            ConflictPath.ICheckPathInUse pathInUseChecker)
        {
            mMount = mount;
            mGroupFinder = new GroupNodeFinder(finder);
            mPathResolver = MergePathResolverBuilder.BuildPathResolver(
                mount,
                mGroupFinder);
            mAppPath = new OperationsApplierPath(
                wkInfo, mPathResolver);
            mGroupPathInUseChecker = new GroupUsedPathChecker(
                pathInUseChecker);
        }

        /// <summary>
        /// Read WkNodes and PathsInUse only after calling this; both are replaced on each call.
        /// When bUpdateDifferencePath is true, each difference's own path is overwritten with its
        /// resolved working path.
        /// </summary>
        internal void Adapt(List<Difference> diffs, bool bUpdateDifferencePath)
        {
            mWkNodes = new List<WorkspaceTreeNode>(diffs.Count);

            mGroupFinder.Invalidate();
            mGroupPathInUseChecker.Invalidate();

            List<PathsInUse.Path> paths =
                new List<PathsInUse.Path>();

            foreach (Difference diff in diffs)
            {
                string workingPath = mPathResolver.GetDifferencePath(diff);
                string wkPath = mAppPath.GetWorkspacePath(workingPath);

                if (diff.Status == Difference.DiffNodeStatus.Added)
                {
                    // Only added items can collide with existing paths. Registering the chosen
                    // path in the group checker makes a later add in the same list that targets
                    // the same name get a different free name.
                    wkPath = TryFixUsedPath(wkPath, diff.ItemId, paths);
                    mGroupPathInUseChecker.AddUsedPath(wkPath);
                }

                mWkNodes.Add(WorkspaceNodeBuilder.CreateStandardNode(
                    mMount.RepSpec, diff.RevInfo,
                    null, wkPath, diff.ItemFSProtection));

                // The resolved working path is recorded here, not the renamed workspace path.
                mGroupFinder.AddItemPath(diff.ItemId, workingPath);

                if (!bUpdateDifferencePath)
                    continue;

                diff.SetPath(workingPath);
            }

            mPathsInUse = paths;

            mGroupFinder.Invalidate();
            mGroupPathInUseChecker.Invalidate();
        }

        internal List<WorkspaceTreeNode> WkNodes { get { return mWkNodes; } }
        internal List<PathsInUse.Path> PathsInUse { get { return mPathsInUse; } }

        /// <summary>
        /// Records the original and new path only when a rename happened. An unchanged path adds
        /// nothing to the list.
        /// </summary>
        string TryFixUsedPath(
            string path,
            object itemId,
            IList<PathsInUse.Path> pathsInUse)
        {
            string result = ConflictPath.GetNotUsedPath(
                path, mGroupPathInUseChecker);

            if (result != path)
            {
                pathsInUse.Add(new PathsInUse.Path(itemId, path, result));
            }

            return result;
        }

        MountPointWithPath mMount;
        MergePathResolver mPathResolver;
        OperationsApplierPath mAppPath;

        GroupNodeFinder mGroupFinder;
        GroupUsedPathChecker mGroupPathInUseChecker;

        List<WorkspaceTreeNode> mWkNodes;
        List<PathsInUse.Path> mPathsInUse;
    }
}
