/*
 * Hands each file straight to the base FileDownloader and completes the batch in DownloadPending
 * through DownloadAll. Progress reporting, file attributes and workspace-tree updates happen in
 * the UpdateDownloaderActions passed to the base, which receives a read-only setter built for this
 * workspace.
 */
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Update;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.Client.Common.WkTree;
using Codice.CM.Common;

namespace Codice.Client.GameUI.Update
{
    public class UpdateDownloader : FileDownloader, IUpdateDownloader
    {
        public UpdateDownloader(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler wkTreeHandler,
            UpdateProgress progress
        ) : base(
            ClientConfig.Get().GetDownloadPoolSize(),
            false,
            true,
            new UpdateDownloaderActions(
                wkInfo,
                wkTreeHandler,
                progress,
                BaseCommands.ReadOnlySetter.CreateForWorkspace(wkInfo)))
        {
        }

        void IUpdateDownloader.DownloadFile(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string path,
            int itemFsProtection,
            bool bFileExist
        )
        {
            ConfigurationFileInfo file = new ConfigurationFileInfo(
                repSpec,
                revInfo,
                path,
                itemFsProtection,
                bFileExist);

            // The item handler is looked up by server in mItemHandlerCache, which lives as long as
            // this downloader.
            Download(repSpec.Server, revInfo.RepId, file, mItemHandlerCache.Get(repSpec.Server));
        }

        void IUpdateDownloader.DownloadPending()
        {
            DownloadAll();
        }

        ItemHandlerCache mItemHandlerCache = new ItemHandlerCache();
    }
}
