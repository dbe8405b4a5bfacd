/*
 * Validates a moved item of a partial checkin against the head tree, and turns the first problem
 * found into a localized CheckinConflict. GetConflictType runs its checks in order. The item must
 * exist at its source and the destination parent must exist. The destination name must be free or
 * already hold this item, and a directory must not be moved under itself. Finally the item must
 * still be at its source location. Only DivergentMoveWarning is a warning: HasConflicts lets
 * callers skip it, while GetConflict always builds it. Both public methods repeat the full
 * classification.
 */
using System;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public static class MovedConflictChecker
    {
        enum ConflictType
        {
            None,
            MissingItem,
            MissingDestinationParent,
            AlreadyMoved,
            DivergentMoveWarning,
            PathInUse,
            MovedInsideItself,
        }

        /// <summary>
        /// bSkipWarnings affects only DivergentMoveWarning; every other type except None is
        /// reported regardless of the flag.
        /// </summary>
        public static bool HasConflicts(
            DiffMoved moved, bool bSkipWarnings, IHeadNodeFinder headFinder, StringComparison nameComparison)
        {
            ConflictType conflict = GetConflictType(moved, headFinder, nameComparison);

            if (conflict == ConflictType.None)
                return false;

            if (conflict == ConflictType.DivergentMoveWarning)
                return !bSkipWarnings;

            return true;
        }

        public static CheckinConflict GetConflict(
            MountPointWithPath mount, DiffMoved moved, IHeadNodeFinder headFinder, StringComparison nameComparison)
        {
            ConflictType conflict = GetConflictType(moved, headFinder, nameComparison);

            switch (conflict)
            {
                case ConflictType.AlreadyMoved:
                    return BuildAlreadMovedConflict(mount, moved);
                case ConflictType.DivergentMoveWarning:
                    return BuildDivergentMoveWarning(mount, moved);
                case ConflictType.MissingDestinationParent:
                    return BuildMissingDestinationConflict(mount, moved);
                case ConflictType.MissingItem:
                    return BuildMissingItemConflict(mount, moved);
                case ConflictType.MovedInsideItself:
                    return BuildMovedInsideItselfConflict(mount, moved);
                case ConflictType.PathInUse:
                    return BuildPathInUseConflict(mount, moved);
                default:
                    return null;
            }
        }

        static ConflictType GetConflictType(
            DiffMoved moved, IHeadNodeFinder headFinder, StringComparison nameComparison)
        {
            // Checked first, so every later step can assume the moved item exists in head.
            if (!headFinder.ContainsItem(moved.ItemId, moved.SrcPath))
                return ConflictType.MissingItem;

            TreeNode headParent;
            // The parent is resolved by the destination parent id plus the parent part of DstPath;
            // without it, nothing else about the destination can be checked.
            if (!PathChecker.TryGetParent(moved.DstParentItemId, moved.DstPath, headFinder, out headParent))
            {
                return ConflictType.MissingDestinationParent;
            }

            // Finds any head item already using the destination's last segment under
            // nameComparison, which may ignore case.
            TreeNode headDestinationChild = PathChecker.GetChildByName(headParent, moved.DstPath, nameComparison);

            if (headDestinationChild != null)
            {
                // A different item at the destination name blocks the move.
                if (!headDestinationChild.ItemId.Equals(moved.ItemId))
                    return ConflictType.PathInUse;

                // The same item already holds the destination name. An exact ordinal match means
                // head already has this move. Names that differ only in case fall to None and
                // remain a case-only rename. Example: head child Foo.txt with a DstPath ending in
                // foo.txt gives None; ending in Foo.txt gives AlreadyMoved.
                if (PathChecker.IsCaseSensitiveSameName(headDestinationChild.Name, moved.DstPath))
                    return ConflictType.AlreadyMoved;

                return ConflictType.None;
            }

            // Only directories can contain themselves; this asks head whether the destination
            // parent lies under the moved item.
            if (moved.IsDirectory && headFinder.IsItemUnderFolder(moved.DstParentItemId, moved.ItemId))
            {
                    return ConflictType.MovedInsideItself;
            }

            // The item exists in head but not at its source parent and name. Because this check
            // follows the destination checks, any blocked destination outranks it, and it is
            // reported only with warning severity.
            if (!PathChecker.IsSameLocation(moved.ItemId, moved.SrcParentItemId, moved.SrcPath, headFinder, nameComparison))
            {
                return ConflictType.DivergentMoveWarning;
            }

            return ConflictType.None;
        }

        /// <summary>
        /// AlreadyApplied: head already reflects this move; the description lists source and
        /// destination.
        /// </summary>
        static CheckinConflict BuildAlreadMovedConflict(MountPointWithPath mount, DiffMoved moved)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, moved.ItemId);

            result.Severity = ConflictSeverity.AlreadyApplied;
            result.Description = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinMovedAlreadyMovedConflictDescription),
                mount.GetFullCmPath(moved.SrcPath),
                mount.GetFullCmPath(moved.DstPath));
            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinMovedAlreadyMovedConflictAction);
            return result;
        }

        static CheckinConflict BuildDivergentMoveWarning(MountPointWithPath mount, DiffMoved moved)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, moved.ItemId);

            result.Severity = ConflictSeverity.Warning;
            result.Description = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinMovedDivergentConflictDescription),
                mount.GetFullCmPath(moved.SrcPath));
            // The action text takes both full paths, source first, then destination.
            result.ActionMessage = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinMovedDivergentConflictAction),
                     mount.GetFullCmPath(moved.SrcPath), mount.GetFullCmPath(moved.DstPath));
            return result;
        }

        static CheckinConflict BuildMissingDestinationConflict(MountPointWithPath mount, DiffMoved moved)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, moved.ItemId);

            // Marked solvable, like the missing-item, inside-itself and path-in-use cases.
            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinMovedMissingDstConflictDescription),
                mount.GetFullCmPath(moved.SrcPath), mount.GetFullCmPath(moved.DstPath));
            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinMovedMissingDstConflictAction);
            return result;
        }

        static CheckinConflict BuildMissingItemConflict(MountPointWithPath mount, DiffMoved moved)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, moved.ItemId);

            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinMovedMissingItemConflictDescription),
                mount.GetFullCmPath(moved.SrcPath));
            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinMovedMissingItemConflictAction);
            return result;
        }

        static CheckinConflict BuildMovedInsideItselfConflict(MountPointWithPath mount, DiffMoved moved)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, moved.ItemId);

            result.Severity = ConflictSeverity.SolvableConflict;
            // The second path is the destination's parent folder, the folder that lies inside the
            // moved directory, rather than the destination itself.
            result.Description = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinMovedInsideItselfConflictDescription),
                mount.GetFullCmPath(moved.SrcPath),
                mount.GetFullCmPath(MergePathOperations.GetParent(moved.DstPath)));
            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinMovedInsideItselfConflictAction);
            return result;
        }

        static CheckinConflict BuildPathInUseConflict(MountPointWithPath mount, DiffMoved moved)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, moved.ItemId);

            // Another item holds the destination name; the description shows both the source and
            // the destination path.
            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinMovedDstInUseConflictDescription),
                mount.GetFullCmPath(moved.SrcPath), mount.GetFullCmPath(moved.DstPath));
            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinMovedDstInUseConflictAction);
            return result;
        }
    }
}
