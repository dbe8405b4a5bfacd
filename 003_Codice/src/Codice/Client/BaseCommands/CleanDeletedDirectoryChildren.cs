/*
 * Prunes a change list so that entries lying directly inside a locally deleted, non-empty
 * directory are dropped, leaving the directory's own change to stand for them. Clean first gathers
 * those directories, then CleanChildren removes each one's direct children that are deleted,
 * locally deleted or moved, and IsSrcInDeletedDir decides whether a move survives. The list is
 * edited in place.
 */
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// <see cref="CleanDeletedDirectoryChildren"/> class removes deleted, locally deleted and moved
    /// children from the locally deleted directories. Additionally, moves are only removed when its move
    /// src is also from a deleted dir.
    /// </summary>
    internal static class CleanDeletedDirectoryChildren
    {
        internal static void Clean(
            IList<ChangeInfo> changes, bool bNeedDeleted)
        {
            // The directory list is built before any removal, so a deleted directory nested in
            // another is still processed even after its own entry has left changes.
            var deletedDirectories = GetDeletedDirectoriesWithContent(changes);

            foreach (ChangeInfo deletedDir in deletedDirectories)
                CleanChildren(deletedDir, changes, bNeedDeleted, deletedDirectories);
        }

        static List<ChangeInfo> GetDeletedDirectoriesWithContent(IList<ChangeInfo> changes)
        {
            List<ChangeInfo> deletedDirectories = new List<ChangeInfo>();

            foreach (ChangeInfo change in changes)
            {
                if (!change.IsDirectory || change.bIsEmptyDir)
                    continue;

                if (!change.ChangeTypes.AreAllSet(ChangeTypes.LocallyDeleted))
                    continue;

                deletedDirectories.Add(change);
            }

            return deletedDirectories;
        }

        static void CleanChildren(
            ChangeInfo deletedDir,
            IList<ChangeInfo> changes,
            bool bNeedDeleted,
            List<ChangeInfo> deletedDirectories)
        {
            // Walks backwards so that RemoveAt never shifts an entry not yet visited.
            for (int i = changes.Count - 1; i >= 0; --i)
            {
                ChangeInfo change = changes[i];

                if (!change.ChangeTypes.ContainsAny(
                    ChangeTypes.Deleted | ChangeTypes.LocallyDeleted | ChangeTypes.Moved))
                    continue;

                // Only direct children match: an entry two levels below the directory has a
                // different parent path and stays.
                if (!PathHelper.IsSamePath(deletedDir.Path, Path.GetDirectoryName(change.Path)))
                    continue;

                // Moved can be removed when its src is also in deletedDirectories
                if (change.ChangeTypes.AreAllSet(ChangeTypes.Moved)
                    && bNeedDeleted && !IsSrcInDeletedDir(change, deletedDirectories))
                    continue;

                // A moved child is kept only when bNeedDeleted is set and its old path lies
                // outside every deleted directory; with bNeedDeleted false, every matching move is
                // removed.
                changes.RemoveAt(i);
            }
        }

        static bool IsSrcInDeletedDir(
            ChangeInfo moved,
            List<ChangeInfo> deletedDirectories)
        {
            if (deletedDirectories.Count == 0)
                return false;

            foreach (ChangeInfo deletedDirectory in deletedDirectories)
            {
                // OldPath is the move source, and the first deleted directory that contains it
                // settles the answer.
                if (PathHelper.IsContainedOn(moved.OldPath, deletedDirectory.Path))
                    return true;
            }

            return false;
        }

        const ChangeTypes VALID_CHANGES_INSIDE_REMOVED =
            ChangeTypes.Deleted | ChangeTypes.LocallyDeleted | ChangeTypes.Moved;
    }
}
