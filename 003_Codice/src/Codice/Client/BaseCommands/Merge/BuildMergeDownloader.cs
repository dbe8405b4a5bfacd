/*
 * Picks the merge downloader for a workspace. Dynamic workspaces get DynamicMergeDownloader, which
 * wraps a MergeDownloader; every other workspace gets a MergeDownloader directly.
 */
using Codice.CM.Common;

using Codice.Client.Common.Threading;

namespace Codice.Client.BaseCommands.Merge
{
    internal static class BuildMergeDownloader
    {
        internal static IMergeDownloader ForWorkspace(
            WorkspaceInfo wkInfo,
            ReadOnlySetter readOnlySetter,
            UpdateProgress progress)
        {
            if (wkInfo.IsDynamic)
                return new DynamicMergeDownloader(readOnlySetter, progress);

            return new MergeDownloader(readOnlySetter, progress);
        }
    }
}
