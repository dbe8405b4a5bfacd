/*
 * Builds a merge source that applies a shelve's changeset to a repository as a forced cherry-pick.
 * The two options are OR-ed onto whatever options a new MergeSource starts with.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public static class GetMergeSourceFromShelve
    {
        public static MergeSource Get(RepositoryInfo repInfo, ChangesetInfo shelveInfo)
        {
            MergeSource mergeSource = new MergeSource();

            mergeSource.repInfo = repInfo;
            mergeSource.srcCsetId = shelveInfo.ChangesetId;

            mergeSource.mergeOptions |= MergeOptions.Cherrypick;
            mergeSource.mergeOptions |= MergeOptions.Forced;

            return mergeSource;
        }
    }
}
