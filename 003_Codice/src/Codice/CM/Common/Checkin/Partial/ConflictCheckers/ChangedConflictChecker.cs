/*
 * Detects conflicts for a difference that changes an existing item by comparing it with the node
 * that IHeadNodeFinder returns for the same item id and path. A missing head node is reported as
 * MissingItem. For an ordinary item, a conflict exists when RevisionChecker.IsChanged reports a
 * difference between the head revision and the difference's revision. For an xlink, a conflict
 * exists only when the xlink target differs on every pair of base, head and incoming. HasConflicts
 * gives only a yes or no answer. GetConflict builds the CheckinConflict and, for file conflicts,
 * also returns a GluonFileConflict through its out parameter.
 */
using Codice.CM.Common.Partial;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    public static class ChangedConflictChecker
    {
        enum ConflictType
        {
            None,
            MissingItem,
            FileConflict,
            XlinkConflict
        }

        public static bool HasConflicts(Merge.Difference changed, IHeadNodeFinder headFinder)
        {
            // Uses the same head lookup as GetConflict, so both methods always classify a
            // difference the same way.
            ConflictType conflict = GetConflictType(
                headFinder.GetItemNode(changed.ItemId, changed.Path), changed);

            return conflict != ConflictType.None;
        }

        public static CheckinConflict GetConflict(
            Mount.MountPointWithPath mount, Merge.Difference changed, IHeadNodeFinder headFinder, out GluonFileConflict fileConflict)
        {
            Tree.TreeNode head = headFinder.GetItemNode(changed.ItemId, changed.Path);

            ConflictType changedConflict = GetConflictType(head, changed);

            // Cleared before the switch, so fileConflict stays null on every path except
            // FileConflict.
            fileConflict = null;
            switch (changedConflict)
            {
                case ConflictType.MissingItem:
                    return BuildMissingConflict(mount, changed);

                case ConflictType.XlinkConflict:
                    // The cast holds because GetConflictType only returns XlinkConflict after
                    // checking that changed is a DiffXlinkChanged.
                    return BuildXlinkConflict(mount, (Merge.DiffXlinkChanged)changed);

                case ConflictType.FileConflict:
                    // The file conflict pairs the head revision with the incoming revision under
                    // the item's full repository path.
                    fileConflict = new GluonFileConflict(mount, head.RevInfo, changed.RevInfo, mount.GetFullCmPath(changed.Path));
                    return BuildIsChangedConflict(mount, changed);
            }

            return null;
        }

        static ConflictType GetConflictType(Tree.TreeNode head, Merge.Difference changed)
        {
            if (head == null)
                return ConflictType.MissingItem;

            // Items that are not xlinks are compared by revision only.
            if(!(changed is Merge.DiffXlinkChanged))
            {
                if (!RevisionChecker.IsChanged(head.RevInfo, changed.RevInfo))
                    return ConflictType.None;

                return ConflictType.FileConflict;
            }

            // Each of the three checks must report a target change for a conflict to exist. For
            // example, base A, head B and incoming B stops at the third check as None. Base A,
            // head A and incoming C stops at the first check. Only base A, head B and incoming C
            // gives XlinkConflict.
            Tree.Xlink headXlink = Tree.XlinkTreeNode.GetXlink(head);
            Merge.DiffXlinkChanged changedXlink = (Merge.DiffXlinkChanged)changed;

            if(!Tree.XlinkChangedChecker.IsTargetChanged(changedXlink.BaseXlink, headXlink))
                return ConflictType.None;

            if (!Tree.XlinkChangedChecker.IsTargetChanged(changedXlink.BaseXlink, changedXlink.Xlink))
                return ConflictType.None;

            if (!Tree.XlinkChangedChecker.IsTargetChanged(changedXlink.Xlink, headXlink))
                return ConflictType.None;

            return ConflictType.XlinkConflict;
        }

        static CheckinConflict BuildMissingConflict(Mount.MountPointWithPath mount, Merge.Difference changed)
        {
            CheckinConflict conflict = new CheckinConflict(mount.Mount, changed.ItemId);

            conflict.Severity = ConflictSeverity.SolvableConflict;
            conflict.Description = string.Format(CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinChangedMissingConflictDescription), mount.GetFullCmPath(changed.Path));
            conflict.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinChangedMissingConflictAction);
            return conflict;
        }

        static CheckinConflict BuildIsChangedConflict(Mount.MountPointWithPath mount, Merge.Difference changed)
        {
            CheckinConflict conflict = new CheckinConflict(mount.Mount, changed.ItemId);

            // File conflicts are marked unsolvable and carry an empty action message, whereas
            // missing-item conflicts are solvable.
            conflict.Severity = ConflictSeverity.UnsolvableConflict;
            conflict.Description = string.Format(CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinChangedFileConflictDescription), mount.GetFullCmPath(changed.Path));
            conflict.ActionMessage = string.Empty;
            return conflict;
        }

        static CheckinConflict BuildXlinkConflict(Mount.MountPointWithPath mount, Merge.DiffXlinkChanged changed)
        {
            CheckinConflict conflict = new CheckinConflict(mount.Mount, changed.ItemId);

            // Xlink conflicts are also unsolvable, but they still get a localized action message.
            conflict.Severity = ConflictSeverity.UnsolvableConflict;
            conflict.Description = string.Format(CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinChangedXlinkConflictDescription), mount.GetFullCmPath(changed.Path));
            conflict.ActionMessage = CommonLocalization.GetString(
                CommonLocalization.Name.GameuiCheckinChangedXlinkConflictAction);
            return conflict;
        }
    }
}
