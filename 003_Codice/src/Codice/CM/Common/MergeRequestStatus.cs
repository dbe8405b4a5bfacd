/*
 * Merge request states, with implicit byte values from None at 0 to Merged at 4.
 */
namespace Codice.CM.Common
{
    public enum MergeRequestStatus : byte
    {
        None,
        Draft,
        Closed,
        Open,
        Merged
    }
}
