/*
 * Checks a replaced item of a partial checkin against head, and reports either a missing item or a
 * revision mismatch. GetConflictType needs only the head node: no node means MissingItem, and a
 * head revision that differs from the difference's base means FileConflict. For files with a
 * revision mismatch, GetConflict also returns a GluonFileConflict through its out parameter,
 * pairing the head revision with the base and the full path. In every other case that out value
 * stays null.
 */
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public static class ReplacedConflictChecker
    {
        enum ConflictType
        {
            None,
            MissingItem,
            FileConflict,
        }

        /// <summary>
        /// Looks up the head node itself, then reuses the classifier; any type other than None
        /// counts, and there is no warning level.
        /// </summary>
        public static bool HasConflicts(Difference changed, IHeadNodeFinder headFinder)
        {
            TreeNode head = headFinder.GetItemNode(changed.ItemId, changed.Path);

            ConflictType conflict = GetConflictType(head, changed);

            return conflict != ConflictType.None;
        }

        public static CheckinConflict GetConflict(
            MountPointWithPath mount, Difference changed, IHeadNodeFinder headFinder, out GluonFileConflict fileConflict)
        {
            TreeNode head = headFinder.GetItemNode(changed.ItemId, changed.Path);

            ConflictType conflict = GetConflictType(head, changed);
            
            // Cleared before the switch so the out parameter is assigned on every path, including
            // None and MissingItem.
            fileConflict = null;

            switch (conflict)
            {
                case ConflictType.MissingItem:
                    return BuildMissingConflict(mount, changed);
                case ConflictType.FileConflict:
                    // Directories get only the CheckinConflict; the file-level conflict object is
                    // built for files alone.
                    if (!changed.IsDirectory)
                    {
                        fileConflict = new GluonFileConflict(mount, head.RevInfo, changed.Base, mount.GetFullCmPath(changed.Path));
                    }
                    return BuildIsChangedConflict(mount, changed);
            }

            return null;
        }

        static ConflictType GetConflictType(TreeNode head, Difference changed)
        {
            if (head == null)
                return ConflictType.MissingItem;

            // IsChanged returns false for a null base or a directory revision, so those count as
            // no conflict here.
            if (!RevisionChecker.IsChanged(head.RevInfo, changed.Base))
                return ConflictType.None;

            return ConflictType.FileConflict;
        }

        static CheckinConflict BuildMissingConflict(MountPointWithPath mount, Difference changed)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, changed.ItemId);

            result.Severity = ConflictSeverity.UnsolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinReplacedMissingConflictDescription),
                    mount.GetFullCmPath(changed.Path));
            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinReplacedMissingConflictAction);

            return result;
        }

        static CheckinConflict BuildIsChangedConflict(MountPointWithPath mount, Difference changed)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, changed.ItemId);

            // Both the missing-item and the changed replacements are unsolvable.
            result.Severity = ConflictSeverity.UnsolvableConflict;

            if (changed.IsDirectory)
            {
                result.Description = string.Format(
                    CommonLocalization.GetString(
                        CommonLocalization.Name.GameuiCheckinDirReplacedChangedConflictDescription),
                        mount.GetFullCmPath(changed.Path));

                result.ActionMessage = CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinReplacedChangedConflictAction);

                return result;
            }

            result.Description = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinFileReplacedChangedConflictDescription),
                    mount.GetFullCmPath(changed.Path));
            // Files get an empty action message, unlike directories; GetConflict pairs the file
            // case with a GluonFileConflict.
            result.ActionMessage = string.Empty;

            return result;
        }
    }
}
