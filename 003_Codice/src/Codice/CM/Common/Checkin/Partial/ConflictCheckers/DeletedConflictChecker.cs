/*
 * Checks whether deleting an item in a partial checkin still matches the head tree, and describes
 * any mismatch as a conflict or a warning. GetConflicts returns AlreadyDeleted alone when the item
 * is gone from head. Otherwise it sets ChangedDeletedWarning when head holds another revision, and
 * MovedDeletedWarning when the item no longer sits at the same parent and name. HasConflicts and
 * GetConflict both rebuild these flags. AlreadyDeleted produces an already-applied result, while
 * the two warnings are merged into one CheckinConflict of warning severity.
 */
using System;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public static class DeletedConflictChecker
    {
        /// <summary>
        /// Bit flags, so that both warnings can be set together; AlreadyDeleted is never combined
        /// with them because GetConflicts returns early.
        /// </summary>
        [Flags]
        enum Conflicts
        {
            None = 0,
            AlreadyDeleted = 1 << 0,
            ChangedDeletedWarning = 1 << 1,
            MovedDeletedWarning = 1 << 2,
        }

        public static bool HasConflicts(
            Difference deleted, bool bSkipWarnings, IHeadNodeFinder headFinder, StringComparison nameComparison)
        {
            Conflicts conflicts = GetConflicts(deleted, headFinder, nameComparison);

            // With warnings skipped, only an item already missing from head counts; a changed or
            // moved head item passes.
            if (bSkipWarnings)
                return IsAlreadyDeletedConflict(conflicts);

            return (conflicts != Conflicts.None);
        }

        public static CheckinConflict GetConflict(
            MountPointWithPath mount, Difference deleted, IHeadNodeFinder headFinder, StringComparison nameComparison)
        {
            Conflicts conflicts = GetConflicts(deleted, headFinder, nameComparison);

            if (conflicts == Conflicts.None)
                return null;

            if (IsAlreadyDeletedConflict(conflicts))
                return BuildAlreadyDeletedConflict(mount, deleted);

            return BuildWarnings(mount, deleted, conflicts);
        }

        static Conflicts GetConflicts(Difference deleted, IHeadNodeFinder headFinder, StringComparison nameComparison)
        {
            TreeNode headItem = headFinder.GetItemNode(deleted.ItemId, deleted.Path);

            // Returning here skips the revision and location checks, which both need the head
            // node.
            if (headItem == null)
                return Conflicts.AlreadyDeleted;

            Conflicts conflicts = Conflicts.None;

            // A null revision on the difference or a directory revision never counts as changed
            // (see RevisionChecker).
            if (RevisionChecker.IsChanged(headItem.RevInfo, deleted.RevInfo))
                conflicts |= Conflicts.ChangedDeletedWarning;

            // IsSameLocation also returns false when the parent or the named child is missing in
            // head, so those cases are flagged as moved too.
            if (!PathChecker.IsSameLocation(deleted.ItemId, deleted.ParentItemId, deleted.Path,
                headFinder, nameComparison))
            {
                conflicts |= Conflicts.MovedDeletedWarning;
            }

            return conflicts;
        }

        static CheckinConflict BuildAlreadyDeletedConflict(MountPointWithPath mount, Difference deleted)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, deleted.ItemId);

            // AlreadyApplied: head already lacks the item, so the deletion already holds there.
            result.Severity = ConflictSeverity.AlreadyApplied;  
            result.Description = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinDeletedAlreadyDeletedConflictDescription),
                mount.GetFullCmPath(deleted.Path));
            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinDeletedAlreadyDeletedConflictAction);
            return result;
        }

        static CheckinConflict BuildWarnings(MountPointWithPath mount, Difference deleted, Conflicts warnings)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, deleted.ItemId);

            result.Severity = ConflictSeverity.Warning;

            string fullCmPath = mount.GetFullCmPath(deleted.Path);

            // Description starts null; when only the changed flag is set, += on a null string
            // yields just the changed text. Example: flags Changed and Moved together give the
            // moved text directly followed by the changed text.
            if (IsMovedWarning(warnings))
            {
                result.Description = string.Format(
                    CommonLocalization.GetString(
                        CommonLocalization.Name.GameuiCheckinDeletedMovedWarningDescription),
                    fullCmPath);
            }

            if (IsChangedWarning(warnings))
            {
                result.Description += string.Format(
                    CommonLocalization.GetString(
                        CommonLocalization.Name.GameuiCheckinDeletedChangedWarningDescription),
                    fullCmPath);
            }

            // The action message is the same whichever warnings are set.
            result.ActionMessage = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinDeletedWarningAction),
                fullCmPath);

            return result;
        }

        static bool IsChangedWarning(Conflicts warnings)
        {
            return IsConflict(warnings, Conflicts.ChangedDeletedWarning);
        }

        static bool IsMovedWarning(Conflicts warnings)
        {
            return IsConflict(warnings, Conflicts.MovedDeletedWarning);
        }

        static bool IsAlreadyDeletedConflict(Conflicts conflicts)
        {
            return IsConflict(conflicts, Conflicts.AlreadyDeleted);
        }

        static bool IsConflict(Conflicts conflicts, Conflicts conflict)
        {
            // True only when every bit of conflict is also set in conflicts; each caller passes a
            // single flag, so this tests that one bit.
            return ((conflicts & conflict) == conflict);
        }
    }
}
