/*
 * The kinds of operation applied to items; values are implicit, so reordering or inserting members
 * changes their numbers.
 */
namespace Codice.CM.Common.Checkin.Partial.DifferencesApplier
{
    public enum OperationType
    {
        Added,
        Changed,
        Copied,
        Deleted,
        Moved,
        Replaced,
        ChangedFsProtection
    }
}
