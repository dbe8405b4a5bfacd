/*
 * Classifies a changed-protection difference against the head tree, and turns only the
 * missing-item case into a CheckinConflict. GetConflictType looks the item up through the head
 * finder by id and path. It then compares the head's file-system protection with the protection
 * values the difference holds as base and as new. GetConflict maps that classification to a
 * conflict object.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public class ChangedFsProtectionConflictChecker
    {
        /// <summary>
        /// Being public, the finer classification is visible to callers of GetConflictType, while
        /// GetConflict reports only MissingItem.
        /// </summary>
        public enum ConflictType
        {
            None,
            MissingItem,
            FsProtectionConflict,
            AlreadyChanged
        }

        public static CheckinConflict GetConflict(
            MountPointWithPath mount, Difference changed, IHeadNodeFinder headFinder)
        {
            ConflictType conflict = GetConflictType(changed, headFinder);

            // FsProtectionConflict, AlreadyChanged and None all fall through to null here, so a
            // CheckinConflict is built only when the head item is missing.
            if (conflict == ConflictType.MissingItem)
                return BuildMissingConflict(mount, changed);

            return null;
        }

        public static ConflictType GetConflictType(Difference changed, IHeadNodeFinder headFinder)
        {
            TreeNode item = headFinder.GetItemNode(changed.ItemId, changed.Path);

            if (item == null)
                return ConflictType.MissingItem;

            // Head still holds the base protection, so the change applies on top of it. This test
            // comes before the comparison with the new value, so when base and new protection are
            // equal the result is None, not AlreadyChanged.
            if (item.ItemFSProtection == changed.BaseItemFSProtection)
                return ConflictType.None;

            if (item.ItemFSProtection == changed.ItemFSProtection)
                return ConflictType.AlreadyChanged;

            return ConflictType.FsProtectionConflict;
        }

        static CheckinConflict BuildMissingConflict(MountPointWithPath mount, Difference changed)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, changed.ItemId);

            // Marked solvable; the description names the item by its full path within the mount.
            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinFsProtectionMissingConflictDescription),
                mount.GetFullCmPath(changed.Path));
            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinFsProtectionMissingConflictAction);

            return result;
        }
    }
}
