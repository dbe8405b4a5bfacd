/*
 * Decides dependencies between pending changes for undo, supplying the rules that
 * ChangesDependenciesFinder walks with. Private and ignored changes never take part. An add or
 * copy reaches changes inside it, a deletion reaches moves out of it, and a move reaches what sits
 * at its old path. Added changes are also walked for further dependencies.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class UndoChangesDependenciesChecker : IChangesDependenciesChecker
    {
        public bool IsDependency(ChangeInfo change, ChangeInfo candidate)
        {
            if (!AllowsDependencies(candidate))
            {
                return false;
            }

            // Any other allowed change at the same clean path is linked, whatever its types.
            if (Codice.Client.Common.PathHelper.IsSameCleanPath(change.Path, candidate.Path))
            {
                return true;
            }

            if (!ChangeTypesOperator.ContainsOther(candidate.ChangeTypes,
                    ChangeTypes.Changed | ChangeTypes.CheckedOut))
            {
                return false;
            }

            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.Added | ChangeTypes.Copied))
            {
                // Example: undoing the add of /src links a change to /src/a.cs, and also a move
                // whose old path is under /src.
                if (Codice.Client.Common.PathHelper.IsContainedOn(candidate.Path, change.Path))
                {
                    return true;
                }

                if (!ChangeTypesOperator.ContainsAny(
                        candidate.ChangeTypes, ChangeTypes.LocallyMoved | ChangeTypes.Moved))
                {
                    return false;
                }

                return Codice.Client.Common.PathHelper.IsContainedOn(candidate.OldPath, change.Path);
            }

            if (ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.Deleted | ChangeTypes.LocallyDeleted))
            {
                if (!ChangeTypesOperator.ContainsAny(
                    candidate.ChangeTypes, ChangeTypes.LocallyMoved | ChangeTypes.Moved))
                {
                    return false;
                }

                return Codice.Client.Common.PathHelper.IsContainedOn(candidate.OldPath, change.Path);
            }

            // From here on only moved changes can have dependencies; all other types end as no
            // dependency.
            if (!ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.LocallyMoved | ChangeTypes.Moved))
            {
                return false;
            }

            // A deleted candidate is linked when the change's old path lies on its path, for
            // example a move from /x/f when /x is deleted.
            if (ChangeTypesOperator.ContainsAny(
                    candidate.ChangeTypes, ChangeTypes.Deleted | ChangeTypes.LocallyDeleted))
            {
                return Codice.Client.Common.PathHelper.IsContainedOn(change.OldPath, candidate.Path);
            }

            return Codice.Client.Common.PathHelper.IsSameCleanPath(change.OldPath, candidate.Path);
        }

        public bool AllowsIndirectDependencies(ChangeInfo dependency)
        {
            // Unlike the checkin and apply rules, added changes are walked too, so candidates
            // found inside an added path are followed further.
            return ChangeTypesOperator.ContainsAny(dependency.ChangeTypes,
                ChangeTypes.Added | ChangeTypes.Deleted | ChangeTypes.LocallyDeleted | ChangeTypes.LocallyMoved
                | ChangeTypes.Moved);
        }

        public bool AllowsDependencies(ChangeInfo change)
        {
            return !ChangeTypesOperator.ContainsAny(change.ChangeTypes, NOT_ALLOWS_DEPENDENCIES);
        }

        const ChangeTypes ALLOWS_INDIRECT_DEPENDENCIES = ChangeTypes.Added | ChangeTypes.Deleted
                                                                           | ChangeTypes.LocallyDeleted
                                                                           | ChangeTypes.LocallyMoved
                                                                           | ChangeTypes.Moved;

        const ChangeTypes NOT_ALLOWS_DEPENDENCIES = ChangeTypes.Private | ChangeTypes.Ignored;
    }
}
