/*
 * Merge contributor choice stored as short; values run from 0 to 3 in declared order, so
 * default(MergeContributorType) is KeepSource, not None.
 */
namespace Codice.Client.Commands
{
    public enum MergeContributorType : short
    {
        KeepSource,
        KeepDestination,
        MergeContributors,
        None
    }
}
