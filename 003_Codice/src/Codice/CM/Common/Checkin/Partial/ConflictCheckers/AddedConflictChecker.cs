/*
 * Decides whether a difference that adds an item can be placed into the head tree during a partial
 * checkin, and builds the user-facing conflict when it cannot. GetConflictType looks up the added
 * item's parent in head through PathChecker and reports either a missing parent or a name that is
 * already taken. GetConflict maps that result onto one of two builders, which both produce a
 * solvable conflict whose description embeds the full repository path of the added item.
 */
namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public class AddedConflictChecker
    {
        public enum ConflictType
        {
            None,
            MissingParent,
            PathInUse
        }

        /// <summary>
        /// Returns null when GetConflictType reports None, so callers must read null as "nothing
        /// blocks this add".
        /// </summary>
        public static CheckinConflict GetConflict(Mount.MountPointWithPath mount, Merge.Difference added, IHeadNodeFinder headFinder, System.StringComparison nameComparison)
        {
            ConflictType addedConflict = GetConflictType(added, headFinder, nameComparison);
            switch (addedConflict)
            {
                case ConflictType.MissingParent:
                    return BuildMissingParentConflict(mount, added);
                case ConflictType.PathInUse:
                    return BuildPathInUseConflict(mount, added);
            }

            return null;
        }

        public static ConflictType GetConflictType(Merge.Difference added, IHeadNodeFinder headFinder, System.StringComparison nameComparison)
        {
            // The parent lookup comes first: when no parent is found, the name check below never
            // runs and the result is MissingParent.
            if (!PathChecker.TryGetParent(added.ParentItemId, added.Path, headFinder, out Tree.TreeNode parent))
                return ConflictType.MissingParent;

            // The name clash check below is skipped for a parent that is itself an added changed
            // node.
            if(parent is Tree.ChangedNode && ((Tree.ChangedNode)parent).Added)
            {
                // The added node belongs to a node added in the changeset
                return ConflictType.None;
            }

            if(PathChecker.IsNameInUse(parent, added.Path, nameComparison))
                return ConflictType.PathInUse;

            return ConflictType.None;
        }

        static CheckinConflict BuildMissingParentConflict(Mount.MountPointWithPath mount, Merge.Difference added)
        {
            CheckinConflict conflict = new CheckinConflict(mount.Mount, added.ItemId);

            // Both builders set SolvableConflict and fill in both a formatted description and an
            // action message.
            conflict.Severity = ConflictSeverity.SolvableConflict;
            conflict.Description = string.Format(CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinAddedMissingParentConflictDescription), mount.GetFullCmPath(added.Path));
            conflict.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinAddedMissingParentConflictAction);
            return conflict;
        }

        static CheckinConflict BuildPathInUseConflict(Mount.MountPointWithPath mount, Merge.Difference added)
        {
            CheckinConflict conflict = new CheckinConflict(mount.Mount, added.ItemId);

            conflict.Severity = ConflictSeverity.SolvableConflict;
            conflict.Description = string.Format(CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinAddedPathInUseConflictDescription), mount.GetFullCmPath(added.Path));
            conflict.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinAddedPathInUseConflictAction);
            return conflict;
        }
    }
}
