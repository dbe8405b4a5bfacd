/*
 * Trims the out-of-date items and file conflicts of a partial update down to what the user
 * selected. It returns whether anything was thrown away and records a message for moves that were
 * only half selected. Selection is looked up per mount as a set of item ids. Changes are matched
 * directly against that set. Deletes and adds may first have the set widened with the ids of diffs
 * that sit under selected directories. Which of the two gets widened depends on
 * bOneByOneSelection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;

namespace Codice.CM.Common.Update.Partial
{
    public static class PartialUpdateFilter
    {
        /// <summary>
        /// Removes, in place, each directory whose mount and item are not selected.
        /// </summary>
        public static void FilterFullyCheckedDirectories(
            List<FullyCheckedDirectory> fullyCheckedDirectories,
            SelectedItemsCache selectedItems)
        {
            // A null selection means no filtering, so every directory is kept.
            if (selectedItems == null)
                return;

            // Use a for loop instead of foreach because we need to modify the items 
            // of the collection that we are looping by removind the items that don't match
            // the selecteditems, that can not be done with a foreach loop.
            for (int i=fullyCheckedDirectories.Count - 1; i >= 0; --i)
            {
                FullyCheckedDirectory fullyCheckedDirectory = fullyCheckedDirectories[i];

                if (selectedItems.IsSelected(
                    fullyCheckedDirectory.MountId, fullyCheckedDirectory.ItemId))
                    continue;

                fullyCheckedDirectories.RemoveAt(i);
            }
        }

        /// <summary>
        /// Mutates outOfDateItems in place. It returns true if any conflict or difference was
        /// removed. Errors only receives messages for moves where exactly one side was selected.
        /// </summary>
        public static bool FilterSelectedOutOfDateItems(
            string workspacePath,
            OutOfDateItems outOfDateItems,
            SelectedItemsCache itemsCache,
            bool bOneByOneSelection,
            List<ErrorMessage> errors,
            StringComparer pathSorter)
        {
            bool bAnyDiscard = FilterFileConflicts(
                outOfDateItems.GetFileConflicts(), itemsCache);

            // GetOutOfDateItemsByMountList skips mounts with no changes. It yields existing mounts
            // in reverse path order, then added mounts in path order.
            foreach (OutOfDateItemsByMount diffs in outOfDateItems.GetOutOfDateItemsByMountList(pathSorter))
            {
                HashSet<object> selectedItems = itemsCache.GetSelectedItemsByMount(
                    diffs.Mount.Id);

                // Nothing is selected in this mount, so its changes are discarded.
                if (selectedItems == null)
                {
                    bAnyDiscard = true;

                    diffs.Added.Clear();
                    diffs.Changed.Clear();
                    diffs.Deleted.Clear();
                    diffs.Moved.Clear();
                    continue;
                }

                // The |= keeps true once any mount has discarded something.
                bAnyDiscard |= FilterOutOfDateItems(
                    workspacePath, diffs, selectedItems, bOneByOneSelection, errors);
            }

            return bAnyDiscard;
        }

        /// <summary>
        /// Keeps a conflict only when its mount has a selection and that selection contains the
        /// conflicting item id.
        /// </summary>
        static bool FilterFileConflicts(
            List<GluonFileConflict> fileConflicts,
            SelectedItemsCache itemsCache)
        {
            bool bAnyDiscard = false;

            for (int i = fileConflicts.Count - 1; i >= 0; --i)
            {
                GluonFileConflict fileConflict = fileConflicts[i];

                HashSet<object> selectedItems = itemsCache.GetSelectedItemsByMount(
                  fileConflict.Mount.Id);

                if (selectedItems != null && selectedItems.Contains(fileConflict.ItemId))
                    continue;

                fileConflicts.RemoveAt(i);
                bAnyDiscard = true;
            }

            return bAnyDiscard;
        }

        static bool FilterOutOfDateItems(
            string workspacePath,
            OutOfDateItemsByMount diffs,
            HashSet<object> selectedItems,
            bool bOneByOneSelection,
            List<ErrorMessage> errors)
        {
            // Changes are kept only if their own item is selected.
            bool bAnyDiscard = FilterDifferences(diffs.Changed, selectedItems);

            // In one-by-one mode, a delete is also kept when one of its ancestors among the
            // deletes is selected. In the other mode only a direct selection counts.
            bAnyDiscard |= FilterDifferences(diffs.Deleted,
                GetSelectedForDeleted(diffs.Deleted, selectedItems, bOneByOneSelection));

            // The widened set is computed once and reused for the moves below. This lets a move
            // into a newly added, selected directory survive.
            HashSet<object> selectedForNewPaths = GetSelectedForNewPaths(
                diffs.Added, selectedItems, bOneByOneSelection);

            bAnyDiscard |= FilterDifferences(diffs.Added, selectedForNewPaths);

            bAnyDiscard |= FilterMoveDifferences(
                workspacePath,
                diffs.Mount,
                diffs.Moved,
                selectedItems,
                selectedForNewPaths,
                bOneByOneSelection,
                errors);

            return bAnyDiscard;
        }

        /// <summary>
        /// Removes, in place, every diff whose ItemId is not in selectedItems. It returns true if
        /// at least one was removed.
        /// </summary>
        static bool FilterDifferences(List<DiffChanged> diffs, HashSet<object> selectedItems)
        {
            bool bAnyDiscard = false;

            // Loop the list from the last item to the first one because we are
            // removing items from the list and the other way it won't possible
            for (int i = diffs.Count - 1; i >= 0; --i)
            {
                if (selectedItems.Contains(diffs[i].ItemId))
                    continue;

                diffs.RemoveAt(i);
                bAnyDiscard = true;
            }

            return bAnyDiscard;
        }

        static bool FilterMoveDifferences(
            string workspacePath,
            MountPointWithPath mount,
            List<DiffMoved> diffs,
            HashSet<object> selectedItems,
            HashSet<object> selectedForNewPaths,
            bool bOneByOneSelection,
            List<ErrorMessage> errors)
        {
            bool bAnyDiscard = false;

            // Loop the list from the last item to the first one because we are
            // removing items from the list and the other way it won't possible
            for (int i = diffs.Count - 1; i >= 0; --i)
            {
                DiffMoved diff = diffs[i];

                bool bIsMovedItemSelected = selectedItems.Contains(diff.ItemId);

                // In one-by-one mode the destination counts as selected exactly when the moved
                // item is. So only the item decides, and no error can be produced.
                bool bIsDestinationPathSelected = bOneByOneSelection ? 
                    bIsMovedItemSelected :
                    selectedForNewPaths.Contains(diff.DstParentItemId);

                if (bIsMovedItemSelected && bIsDestinationPathSelected)
                    continue;

                diffs.RemoveAt(i);
                bAnyDiscard = true;

                // Reached only when one side is selected and the other is not. A move with neither
                // side selected is dropped silently.
                if (bIsMovedItemSelected || bIsDestinationPathSelected)
                {
                    // One of the both conditions have to be false, if we are adding an error is
                    // because the client tried to update a file that wasn't selected

                    string workspaceOrigPath = GetWorkspacePath(workspacePath, diff.SrcPath);

                    // The message shows the directory the item would have moved into, not the
                    // item's new full path.
                    string workspaceDestPath = GetWorkspacePath(workspacePath,
                        CmPath.GetParentStr(diff.DstPath));

                    if (bIsMovedItemSelected)
                    {
                        errors.Add(new ErrorMessage(
                            workspaceOrigPath,
                            CommonLocalization.GetString(
                                CommonLocalization.Name.MoveIgnoredDestinationWasntSelected,
                                workspaceOrigPath,
                                workspaceDestPath)));
                    }
                    else
                    {
                        errors.Add(new ErrorMessage(
                            workspaceOrigPath,
                            CommonLocalization.GetString(
                                CommonLocalization.Name.MoveIgnoredSourceWasntSelected,
                                workspaceOrigPath,
                                workspaceDestPath)));
                    }
                }
            }

            return bAnyDiscard;
        }

        static HashSet<object> GetSelectedForDeleted(
            List<DiffChanged> deleted,
            HashSet<object> selectedItems,
            bool bOneByOneSelection)
        {
            return bOneByOneSelection ? 
                IncludeDiffItemIdsUnderSelected(deleted, selectedItems) : 
                selectedItems;
        }

        static HashSet<object> GetSelectedForNewPaths(
            List<DiffChanged> added,
            HashSet<object> selectedItems,
            bool bOneByOneSelection)
        {
            return bOneByOneSelection ? 
                selectedItems : 
                IncludeDiffItemIdsUnderSelected(added, selectedItems);
        }

        /// <summary>
        /// Returns a copy of selectedItems, extended with the ids of diffs whose parent is selected
        /// or becomes selected. Counter i counts consecutive diffs re-queued without progress. Once
        /// it reaches the queue length, a full pass found nothing new and the loop ends. Example:
        /// queue [B under A, A under S], with S selected. B is re-queued and i becomes 1. A is
        /// accepted and i resets to 0. B is then accepted, and the empty queue ends the loop.
        /// </summary>
        static HashSet<object> IncludeDiffItemIdsUnderSelected(
            List<DiffChanged> diffs, HashSet<object> selectedItems)
        {
            HashSet<object> selectedCollection = new HashSet<object>(selectedItems);

            Queue<Difference> diffsCollection = new Queue<Difference>();
            foreach (DiffChanged diff in diffs)
                diffsCollection.Enqueue(diff);

            int i = 0;
            while (i < diffsCollection.Count)
            {
                Difference diff = diffsCollection.Dequeue();

                if (!selectedCollection.Contains(diff.ParentItemId))
                {
                    i++;
                    diffsCollection.Enqueue(diff);
                    continue;
                }

                selectedCollection.Add(diff.ItemId);

                // A file or xlink can't become the parent of a waiting diff, so accepting one does
                // not require another pass.
                if (!diff.IsDirectory || diff is DiffXlinkChanged)
                    continue;

                // A newly selected directory may be the parent of diffs already passed over, so
                // the no-progress count starts again.
                i = 0;
            }

            return selectedCollection;
        }

        /// <summary>
        /// An empty or null cm path is passed through as is, without being resolved against the
        /// workspace.
        /// </summary>
        static string GetWorkspacePath(string workspacePath, string cmPath)
        {
            if (string.IsNullOrEmpty(cmPath))
                return cmPath;

            return GetClientFullPath.Get(workspacePath, cmPath);
        }
    }
}
