/*
 * Four conflict severities with explicit values 0 through 3, from already applied up to
 * unsolvable.
 */
namespace Codice.CM.Common.Checkin.Partial
{
    public enum ConflictSeverity
    {
        AlreadyApplied = 0,
        Warning = 1,
        SolvableConflict = 2,
        UnsolvableConflict = 3
    }
}
