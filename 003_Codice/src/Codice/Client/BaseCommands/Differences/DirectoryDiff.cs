/*
 * Compares two directory listings and returns the changes to their children. Cases where either
 * listing is null or empty are answered directly. Otherwise both arrays are walked together in
 * item-id order, and each child is classified as added, removed, renamed, changed in permissions,
 * changed in revision, or changed in xlink target.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Differences
{
    public class DirectoryDiff
    {
        /// <summary>
        /// Returns null, not an empty list, when both listings are null or empty.
        /// </summary>
        public static List<ChildrenItemChange> CalculateDirectoryChanges(
            ChildItem[] baseDir, ChildItem[] dir)
        {
            if ((dir == null || dir.Length == 0) &&
                (baseDir == null || baseDir.Length == 0))
            {
                return null;
            }

            if (baseDir == null || baseDir.Length == 0)
            {
                return GenerateAllAdded(dir);
            }

            if (dir == null || dir.Length == 0)
            {
                return GenerateAllRemoved(baseDir);
            }

            return GenerateChanges(baseDir, dir);
        }

        static List<ChildrenItemChange> GenerateAllAdded(ChildItem[] dir)
        {
            List<ChildrenItemChange> result = new List<ChildrenItemChange>();

            for(int i = 0; i < dir.Length; i++)
            {
                result.Add(new ChildrenItemChange(
                    dir[i], ChildrenItemChangeType.Added));
            }

            return result;
        }

        static List<ChildrenItemChange> GenerateAllRemoved(ChildItem[] baseDir)
        {
            List<ChildrenItemChange> result = new List<ChildrenItemChange>();

            for(int i = 0; i < baseDir.Length; i++)
            {
                result.Add(new ChildrenItemChange(
                    baseDir[i], ChildrenItemChangeType.Removed));
            }

            return result;
        }

        /// <summary>
        /// Both arrays must be sorted ascending by the item-id comparer; otherwise matching items
        /// show up as removed and added pairs. The do-while is safe because both arrays are
        /// non-empty here. Example: base ids [1,3] and new ids [2,3] give Removed 1, then Added 2,
        /// then 3 matched and its names compared.
        /// </summary>
        static List<ChildrenItemChange> GenerateChanges(
            ChildItem[] baseDir, ChildItem[] dir)
        {
            List<ChildrenItemChange> result = new List<ChildrenItemChange>();

            ChildItemItemIdComparer comparer = new ChildItemItemIdComparer();

            int baseDirIdx = 0;
            int dirIdx = 0;

            do
            {
                ChildItem baseDirItem = baseDir[baseDirIdx];
                ChildItem dirItem = dir[dirIdx];

                // A negative result means the base item has the smaller id and no match in the new
                // listing, so it was removed.
                int nCompare = comparer.Compare(baseDirItem, dirItem);

                if (nCompare < 0)
                {
                    result.Add(new ChildrenItemChange(
                        baseDirItem, ChildrenItemChangeType.Removed));
                    baseDirIdx++;
                    continue;
                }

                if (nCompare > 0)
                {
                    result.Add(new ChildrenItemChange(
                        dirItem, ChildrenItemChangeType.Added));
                    dirIdx++;
                    continue;
                }

                // Both indexes move forward before the checks, so each continue goes to the next
                // pair.
                baseDirIdx++;
                dirIdx++;

                // A matched pair reports at most one change, checked in this order: rename,
                // permissions, then revision or xlink target. A child that was renamed and also
                // modified is reported only as Renamed.
                if (!baseDirItem.Name.Equals(dirItem.Name))
                {
                    result.Add(new ChildrenItemChange(
                        dirItem, ChildrenItemChangeType.Renamed));
                    continue;
                }

                if(baseDirItem.ItemFSProtection != dirItem.ItemFSProtection)
                {
                    result.Add(new ChildrenItemChange(
                        dirItem, ChildrenItemChangeType.ModifiedFilePerm));
                    continue;
                }

                // Xlink children are compared by their target instead of by file revision id.
                if(!ChildXlink.IsChildXlinkInfo(baseDirItem))
                {
                    if(baseDirItem.FileRevisionId != dirItem.FileRevisionId)
                    {
                        result.Add(new ChildrenItemChange(
                            dirItem, ChildrenItemChangeType.ModifiedRevisionId));
                        continue;
                    }
                }
                else
                {
                    if(XlinkChangedChecker.IsChanged(
                        ChildXlink.GetXlink(baseDirItem),
                        ChildXlink.GetXlink(dirItem)))
                    {
                        result.Add(new ChildrenItemChange(
                            dirItem, ChildrenItemChangeType.ModifiedXlinkTarget));
                        continue;
                    }
                }
            } while (baseDirIdx < baseDir.Length && dirIdx < dir.Length);

            // Once one listing runs out, the children left in the new listing are additions and
            // those left in the base listing are removals.
            for(; dirIdx < dir.Length; dirIdx++)
            {
                result.Add(new ChildrenItemChange(
                    dir[dirIdx], ChildrenItemChangeType.Added));
            }

            for(; baseDirIdx < baseDir.Length; baseDirIdx++)
            {
                result.Add(new ChildrenItemChange(
                    baseDir[baseDirIdx], ChildrenItemChangeType.Removed));
            }

            return result;
        }
    }
}
