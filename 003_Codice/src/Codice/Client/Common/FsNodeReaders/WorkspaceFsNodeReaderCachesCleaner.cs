/*
 * Static entry points that forward to the shared WorkspaceWatcherFsNodeReadersCache, either to
 * close one workspace's watcher reader or to shut all of them down.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.FsNodeReaders
{
    public static class WorkspaceFsNodeReaderCachesCleaner
    {
        public static void CleanWorkspaceFsNodeReader(WorkspaceInfo wkInfo)
        {
            WorkspaceWatcherFsNodeReadersCache.Get().CleanWorkspaceFsNodeReader(
                wkInfo);
        }

        public static void Shutdown()
        {
            WorkspaceWatcherFsNodeReadersCache.Get().Shutdown();
        }
    }
}
