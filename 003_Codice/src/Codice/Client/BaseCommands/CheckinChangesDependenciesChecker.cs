/*
 * Decides dependencies between pending changes at checkin, supplying the rules that
 * ChangesDependenciesFinder walks with. Only ignored changes are excluded, so private items can be
 * dependencies. Changes at the same path are linked, deletions reach moves into or out of the
 * deleted path, and moves are matched through both old and new paths.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class CheckinChangesDependenciesChecker : IChangesDependenciesChecker
    {
        public bool IsDependency(ChangeInfo change, ChangeInfo candidate)
        {
            if (!AllowsDependencies(candidate))
            {
                return false;
            }

            if (Codice.Client.Common.PathHelper.IsSameCleanPath(change.Path, candidate.Path))
            {
                // A Deleted change and a Private candidate at the same path are kept apart; any
                // other pair at the same path is linked.
                if (IsDeletedAdded(change, candidate))
                    return false;

                return true;
            }

            if (!ChangeTypesOperator.ContainsOther(
                candidate.ChangeTypes, ChangeTypes.Changed | ChangeTypes.CheckedOut))
            {
                return false;
            }

            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.Deleted | ChangeTypes.LocallyDeleted))
            {
                if (!ChangeTypesOperator.ContainsAny(candidate.ChangeTypes,
                    ChangeTypes.LocallyMoved | ChangeTypes.Moved))
                {
                    return false;
                }

                // A move from inside the deleted path counts only if its target lies outside it:
                // deleting /a links a move from /a/b to /c, but not a move from /a/b to /a/d.
                if (Codice.Client.Common.PathHelper.IsContainedOn(candidate.OldPath, change.Path))
                {
                    return !Codice.Client.Common.PathHelper.IsContainedOn(candidate.Path, change.Path);
                }

                // Moves from elsewhere are linked only to local deletions, and only when they are
                // moved into the deleted path.
                if (!ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.LocallyDeleted))
                {
                    return false;
                }

                return Codice.Client.Common.PathHelper.IsContainedOn(candidate.Path, change.Path);
            }

            if (ChangeTypesOperator.ContainsAny(candidate.ChangeTypes,
                ChangeTypes.LocallyMoved | ChangeTypes.Moved))
            {
                return IsMovedDependency(change, candidate);
            }

            return Codice.Client.Common.PathHelper.IsContainedOn(change.Path, candidate.Path);
        }

        bool IsMovedDependency(ChangeInfo change, ChangeInfo candidate)
        {
            // The tests run in order: moved from the change's exact path, the change's old path on
            // the candidate path, a local move whose old path is the candidate path, then
            // containment of the change path.
            if (Codice.Client.Common.PathHelper.IsSameCleanPath(change.Path, candidate.OldPath))
                return true;

            if (change.OldPath != null &&
                Codice.Client.Common.PathHelper.IsContainedOn(change.OldPath, candidate.Path))
            {
                return true;
            }

            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.LocallyMoved) &&
                Codice.Client.Common.PathHelper.IsSameCleanPath(change.OldPath, candidate.Path))
            {
                return true;
            }

            return Codice.Client.Common.PathHelper.IsContainedOn(change.Path, candidate.Path);
        }

        bool IsDeletedAdded(ChangeInfo change, ChangeInfo candidate)
        {
            return ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.Deleted)
                && ChangeTypesOperator.ContainsAny(candidate.ChangeTypes, ChangeTypes.Private);
        }

        public bool AllowsIndirectDependencies(ChangeInfo dependency)
        {
            return ChangeTypesOperator.ContainsAny(dependency.ChangeTypes,
                ChangeTypes.Deleted | ChangeTypes.LocallyDeleted | ChangeTypes.LocallyMoved | ChangeTypes.Moved);
        }

        public bool AllowsDependencies(ChangeInfo change)
        {
            // Only Ignored blocks dependencies here, unlike the undo rules, which also block
            // Private.
            return !ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.Ignored);
        }

        const ChangeTypes ALLOWS_INDIRECT_DEPENDENCIES = ChangeTypes.Deleted | ChangeTypes.LocallyDeleted
                                                                             | ChangeTypes.LocallyMoved
                                                                             | ChangeTypes.Moved;
    }
}
