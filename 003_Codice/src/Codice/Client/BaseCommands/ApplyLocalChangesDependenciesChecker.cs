/*
 * Decides dependencies between pending changes when local changes are applied, supplying the rules
 * that ChangesDependenciesFinder walks with. AllowsDependencies filters both the change and each
 * candidate, IsDependency matches a pair by change types and paths, and AllowsIndirectDependencies
 * says whether a matched candidate is walked in turn. Deletions reach candidates moved out of the
 * deleted path, and moves are matched through old and new paths.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class ApplyLocalChangesDependenciesChecker : IChangesDependenciesChecker
    {
        public bool IsDependency(ChangeInfo change, ChangeInfo candidate)
        {
            // The candidate must itself pass AllowsDependencies, so types outside that method's
            // list never make a dependency.
            if (!AllowsDependencies(candidate))
            {
                return false;
            }

            if (!ChangeTypesOperator.ContainsOther(
                candidate.ChangeTypes, ChangeTypes.Changed | ChangeTypes.CheckedOut))
            {
                return false;
            }

            // A deleted change only reaches moved candidates whose old path is contained on the
            // deleted path; for example, deleting /a reaches a move from /a/b to /c.
            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes,
                ChangeTypes.Deleted | ChangeTypes.LocallyDeleted))
            {
                if (!ChangeTypesOperator.ContainsAny(candidate.ChangeTypes,
                    ChangeTypes.LocallyMoved | ChangeTypes.Moved))
                {
                    return false;
                }

                return Codice.Client.Common.PathHelper.IsContainedOn(candidate.OldPath, change.Path);
            }

            if (ChangeTypesOperator.ContainsAny(candidate.ChangeTypes,
                ChangeTypes.LocallyMoved | ChangeTypes.Moved))
            {
                return IsMoveDependency(change, candidate);
            }

            return Codice.Client.Common.PathHelper.IsContainedOn(change.Path, candidate.Path);
        }

        /// <summary>
        /// A move is linked when the candidate was moved from the change's exact path, or when the
        /// change's own old path lies on the candidate's path, or otherwise by plain containment of
        /// the change path. Null old paths are skipped.
        /// </summary>
        bool IsMoveDependency(ChangeInfo change, ChangeInfo candidate)
        {
            if (candidate.OldPath != null &&
                Codice.Client.Common.PathHelper.IsSameCleanPath(candidate.OldPath, change.Path))
            {
                return true;
            }

            if (change.OldPath != null &&
                Codice.Client.Common.PathHelper.IsContainedOn(change.OldPath, candidate.Path))
            {
                return true;
            }

            return Codice.Client.Common.PathHelper.IsContainedOn(change.Path, candidate.Path);
        }

        public bool AllowsIndirectDependencies(ChangeInfo dependency)
        {
            return ChangeTypesOperator.ContainsAny(dependency.ChangeTypes,
                ChangeTypes.Deleted | ChangeTypes.LocallyDeleted | ChangeTypes.LocallyMoved | ChangeTypes.Moved);
        }

        public bool AllowsDependencies(ChangeInfo change)
        {
            if (!ChangeTypesOperator.ContainsAny(change.ChangeTypes,
                ChangeTypes.Private | ChangeTypes.LocallyDeleted | ChangeTypes.Changed | ChangeTypes.LocallyMoved
                | ChangeTypes.Ignored))
            {
                return false;
            }

            return !ChangeTypesOperator.AreAllSet(change.ChangeTypes, ChangeTypes.Ignored);
        }

        const ChangeTypes ALLOWS_INDIRECT_DEPENDENCIES = ChangeTypes.Deleted | ChangeTypes.LocallyDeleted
                                                                             | ChangeTypes.LocallyMoved
                                                                             | ChangeTypes.Moved;
    }
}
