/*
 * Decides whether a copied item can be added to the head tree of a partial checkin, and builds a
 * localized CheckinConflict when it cannot. One classifier runs three checks in a fixed order and
 * returns the first that matches: the item is already present, the destination parent is missing,
 * or the name is already taken under that parent. HasConflicts reduces the result to a bool, while
 * GetConflict maps it to the matching builder. Both public methods re-run the classifier, so each
 * call performs its own head-tree lookups.
 */
using System;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public static class CopiedConflictChecker
    {
        enum ConflictType
        {
            None,
            AlreadyLoaded,
            MissingParent,
            PathInUse,
        }

        /// <summary>
        /// True for any of the three conflict kinds; copies have no warning level, so there is no
        /// skip flag here.
        /// </summary>
        public static bool HasConflicts(
            Difference copied, IHeadNodeFinder headFinder, StringComparison nameComparison)
        {
            ConflictType conflict = GetConflictType(copied, headFinder, nameComparison);
            return (conflict != ConflictType.None);
        }

        public static CheckinConflict GetConflict(
            MountPointWithPath mount, Difference copied, IHeadNodeFinder headFinder, StringComparison nameComparison)
        {
            ConflictType conflict = GetConflictType(copied, headFinder, nameComparison);

            switch (conflict)
            {
                case ConflictType.MissingParent:
                    return BuildMissingParentConflict(mount, copied);
                case ConflictType.PathInUse:
                    return BuildPathInUseConflict(mount, copied);
                case ConflictType.AlreadyLoaded:
                    return BuildAlreadyLoadedConflict(mount, copied);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Order matters: the parent must be found before IsNameInUse, which reads children of
        /// headParent. Example: a copy whose item id already sits at its path in head reports
        /// AlreadyLoaded, even if its parent is missing too.
        /// </summary>
        static ConflictType GetConflictType(
            Difference copied, IHeadNodeFinder headFinder, StringComparison nameComparison)
        {
            if (headFinder.ContainsItem(copied.ItemId, copied.Path))
                return ConflictType.AlreadyLoaded;

            TreeNode headParent;
            if (!PathChecker.TryGetParent(copied.ParentItemId, copied.Path, headFinder, out headParent))
                return ConflictType.MissingParent;

            // Any head child whose name matches the copy's last path segment under nameComparison
            // counts, whatever its item id.
            if (PathChecker.IsNameInUse(headParent, copied.Path, nameComparison))
                return ConflictType.PathInUse;

            return ConflictType.None;
        }

        static CheckinConflict BuildAlreadyLoadedConflict(MountPointWithPath mount, Difference copied)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, copied.ItemId);

            // The only unsolvable case for copies; the missing-parent and path-in-use builders
            // mark their conflicts solvable.
            result.Severity = ConflictSeverity.UnsolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinCopiedLoadedConflictDescription),
                mount.GetFullCmPath(copied.Path));
            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinCopiedLoadedConflictAction);
            return result;
        }

        static CheckinConflict BuildMissingParentConflict(MountPointWithPath mount, Difference copied)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, copied.ItemId);

            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinCopiedMissingParentConflictDescription),
                mount.GetFullCmPath(copied.Path));
            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinCopiedMissingParentConflictAction);
            return result;
        }

        static CheckinConflict BuildPathInUseConflict(MountPointWithPath mount, Difference copied)
        {
            CheckinConflict result = new CheckinConflict(mount.Mount, copied.ItemId);

            result.Severity = ConflictSeverity.SolvableConflict;
            result.Description = string.Format(
                CommonLocalization.GetString(
                    CommonLocalization.Name.GameuiCheckinCopiedPathInUseConflictDescription),
                mount.GetFullCmPath(copied.Path));
            result.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinCopiedPathInUseConflictAction);
            return result;
        }
    }
}
