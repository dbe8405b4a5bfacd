/*
 * Set operations on WorkspaceLockTypes treated as bit flags. Example with types A|B and matchTo
 * B|C: ContainsAll is false, ContainsAny is true, GetMissingTypes(A|B, B|C) gives C and
 * RemoveTypes(A|B, B|C) gives A.
 */
namespace Codice.CM.WorkspaceServer.WorkspaceLocks
{
    internal static class WorkspaceLockTypesOperator
    {
        internal static bool ContainsAll(WorkspaceLockTypes types, WorkspaceLockTypes matchTo)
        {
            // An empty matchTo is always contained.
            return (types & matchTo) == matchTo;
        }

        internal static bool ContainsAny(WorkspaceLockTypes types, WorkspaceLockTypes matchTo)
        {
            return (types & matchTo) != 0;
        }

        internal static WorkspaceLockTypes GetMissingTypes(
            WorkspaceLockTypes types, WorkspaceLockTypes newTypes)
        {
            // Argument order matters: the result is what newTypes adds beyond types.
            return newTypes & ~types;
        }

        internal static WorkspaceLockTypes RemoveTypes(
            WorkspaceLockTypes types, WorkspaceLockTypes typesToRemove)
        {
            return types & ~typesToRemove;
        }

        internal static WorkspaceLockTypes AddTypes(
            WorkspaceLockTypes types, WorkspaceLockTypes typesToAdd)
        {
            return types | typesToAdd;
        }

        internal static bool IsEmpty(WorkspaceLockTypes types)
        {
            return types == WorkspaceLockTypes.None;
        }
    }
}
