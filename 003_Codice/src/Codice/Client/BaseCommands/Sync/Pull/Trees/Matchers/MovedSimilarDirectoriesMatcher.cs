/*
 * Turns added directories into moved directories when SimilarDirectoryCandidateFinder, using the
 * given allowed changes per unit, returns a deleted directory for them. Non-empty added
 * directories are gathered breadth-first and handled deepest first. Each match then has its
 * contents cleaned and paired by name.
 */
using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MovedSimilarDirectoriesMatcher
    {
        internal static void MatchSimilarDirectories(
            TreeChangedNode chgTree,
            double allowedChangesPerUnit,
            PlasticNodeConverter nodeConverter)
        {
            System.Collections.Generic.Stack<TreeChangedNode> addedDirsLeafToRoot =
                GetAddedDirectoriesFromLeafToRoot(chgTree);

            while (addedDirsLeafToRoot.Count > 0)
            {
                TreeChangedNode added = addedDirsLeafToRoot.Pop();

                TreeChangedNode deleted = SimilarDirectoryCandidateFinder.FindDeletedFor(
                    added, allowedChangesPerUnit);

                // An added directory with no similar deleted one stays added.
                if (deleted == null)
                    continue;

                TreeChangedNode movedDir = nodeConverter.ConvertDeletedPlusAddedToMoved(deleted, added);

                UnneededMovedChildrenCleaner.CleanUnneedMovedUnderDirectory(movedDir, nodeConverter);
                MovedDirsPathMatcher.MatchMovedDirectoryContentByPath(movedDir, nodeConverter);
            }
        }

        static System.Collections.Generic.Stack<TreeChangedNode> GetAddedDirectoriesFromLeafToRoot(
            TreeChangedNode chgTree)
        {
            System.Collections.Generic.Stack<TreeChangedNode> result =
                new System.Collections.Generic.Stack<TreeChangedNode>();

            System.Collections.Generic.Queue<TreeChangedNode> nodesToProcess =
                new System.Collections.Generic.Queue<TreeChangedNode>();

            nodesToProcess.Enqueue(chgTree);

            while (nodesToProcess.Count > 0)
            {
                TreeChangedNode current = nodesToProcess.Dequeue();

                // Deleted subtrees are not searched.
                if (current.Deleted)
                    continue;

                // Only added directories with children are collected, and their children are still
                // queued so nested added directories are found; the stack then returns them
                // deepest first.
                if (current.Added && current.HasChildren)
                    result.Push(current);

                if (!current.HasChildren)
                    continue;

                foreach (TreeChangedNode child in current.Children)
                    nodesToProcess.Enqueue(child);
            }

            return result;
        }
    }
}
