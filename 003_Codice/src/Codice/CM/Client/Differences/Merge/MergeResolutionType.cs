/*
 * Lists the ways a merge may be resolved, from one side only to tried or forced.
 */
namespace Codice.CM.Client.Differences.Merge
{
    public enum MergeResolutionType
    {
        OnlyOne,
        OnlySrc,
        OnlyDst,
        Try,
        Forced
    }
}
