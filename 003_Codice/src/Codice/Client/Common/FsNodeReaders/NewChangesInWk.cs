/*
 * Builds a change detector for a workspace by pairing its cached file-system watcher reader with
 * stamps of the workspace's metadata files. Returns null when no watcher reader is available for
 * the workspace, so callers must handle having no detector.
 */
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.Common.FsNodeReaders
{
    public static class NewChangesInWk
    {
        public static INewChangesInWk Build(
            WorkspaceInfo wkInfo,
            IBuildIsRelevantNewChange buildIsRelevantNewChange)
        {
            IWatcherFsReader watcherReader = WorkspaceWatcherFsNodeReadersCache.Get().
                GetWorkspaceWatcherFsReader(wkInfo, buildIsRelevantNewChange);

            if (watcherReader == null)
            {
                mLog.Debug("No watcher found to build a valid NewChangesInWk object.");
                return null;
            }

            return WatcherNewChangesInWk.Build(
                watcherReader,
                NewChangesInWkMetadata.Build(wkInfo));
        }

        static readonly ILog mLog = LogManager.GetLogger("NewChangesInWk");
    }
}
