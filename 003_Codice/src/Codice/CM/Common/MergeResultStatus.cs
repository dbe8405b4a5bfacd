/*
 * Outcomes of a merge calculation, numbered explicitly 0 to 7, from a calculated or missing
 * ancestor through cases where no merge, or a merge into the result, is needed.
 */
namespace Codice.CM.Common
{
    public enum MergeResultStatus
    {
        AncestorCalculated = 0,
        AncestorNotFound = 1,
        MergeNotNeeded = 2,
        AlreadySubtracted = 3,
        MergeNotNeededAlreadyConnected = 4,
        NotConnected = 5,
        InvalidInterval = 6,
        MergeToResultMergeNeeded = 7
    }
}
