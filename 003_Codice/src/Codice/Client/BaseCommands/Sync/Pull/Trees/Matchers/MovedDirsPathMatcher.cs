using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    // Used to create moved items for already identified by git similar files/directories added to moved
    // their own content. For example, dir1/file.txt is similar to dir2/file.txt (found previously via git).
    // This means that when we traverse the tree, we find dir1 as moved(deleted+added) but we still need
    // to convert file.txt as moved comparing the deleted/added paths instead of comparing the revisions.
    // For similar files we do so by logic internal to the matcher (does not go through this class).
    public static class MovedDirsPathMatcher
    {
        /// <summary>
        /// Works breadth-first through the moved directory and every directory that becomes moved
        /// under it. Cleanup then runs from the deepest directory back up to mvDir.
        /// </summary>
        public static void MatchMovedDirectoryContentByPath(
            TreeChangedNode mvDir,
            PlasticNodeConverter converter)
        {
            if (!mvDir.HasChildren)
                return;

            Queue<TreeChangedNode> dirsToProcess = new Queue<TreeChangedNode>();

            dirsToProcess.Enqueue(mvDir);

            Stack<TreeChangedNode> movedDirsLeafToRoot = new Stack<TreeChangedNode>();

            while (dirsToProcess.Count > 0)
            {
                TreeChangedNode current = dirsToProcess.Dequeue();
                // May enqueue child directories that have just become moved, which extends this
                // same loop.
                MatchDirectoryAddedChildrenByName(current, converter, dirsToProcess);
                movedDirsLeafToRoot.Push(current);
            }

            while(movedDirsLeafToRoot.Count > 0)
            {
                TreeChangedNode current = movedDirsLeafToRoot.Pop();
                UnneededMovedChildrenCleaner.CleanUnneedMovedUnderDirectory(current, converter);
            }
        }

        static void MatchDirectoryAddedChildrenByName(
            TreeChangedNode mvDir,
            PlasticNodeConverter converter,
            Queue<TreeChangedNode> pendingMovedDirs)
        {
            IList<Match> matches = CalculateMatches(mvDir);

            if (matches.Count == 0)
                return;

            ConvertToMoved(matches, converter, pendingMovedDirs);
        }

        static void ConvertToMoved(
            IList<Match> matches,
            PlasticNodeConverter converter,
            Queue<TreeChangedNode> pendingMovedDirs)
        {
            foreach (Match match in matches)
            {
                TreeChangedNode movedDir = converter.ConvertDeletedPlusAddedToMoved(
                    match.Deleted, match.Added);

                // Only a moved directory with children can hold further name matches.
                if (!movedDir.IsDirectory() || !movedDir.HasChildren)
                    continue;

                pendingMovedDirs.Enqueue(movedDir);
            }
        }

        static IList<Match> CalculateMatches(TreeChangedNode mvDir)
        {
            IList<Match> result = new List<Match>();

            Dictionary<string, TreeChangedNode> addedNodesByName = GetAddedChildrenByName(mvDir);

            if (addedNodesByName.Count == 0)
                return result;

            // A deleted child is matched only to an added sibling with the same name and a
            // compatible node type.
            foreach (TreeChangedNode deleted in mvDir.Children)
            {
                if (!deleted.Deleted || deleted.Xlinked)
                    continue;

                TreeChangedNode found;
                if (!addedNodesByName.TryGetValue(deleted.Name, out found))
                    continue;

                if (!GitNodeTypeComparer.AreCompatibleNodeTypes(found, deleted))
                    continue;

                result.Add(new Match(found, deleted));
            }

            return result;
        }

        /// <summary>
        /// Dictionary.Add throws if two added children share a name.
        /// </summary>
        static Dictionary<string, TreeChangedNode> GetAddedChildrenByName(TreeChangedNode mvDir)
        {
            Dictionary<string, TreeChangedNode> result = new Dictionary<string, TreeChangedNode>();

            foreach (TreeChangedNode chg in mvDir.Children)
            {
                if (!chg.Added)
                    continue;

                result.Add(chg.Name, chg);
            }

            return result;
        }

        class Match
        {
            internal readonly TreeChangedNode Added;
            internal readonly TreeChangedNode Deleted;

            internal Match(TreeChangedNode added, TreeChangedNode deleted)
            {
                Added = added;
                Deleted = deleted;
            }
        }
    }
}
