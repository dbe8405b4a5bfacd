/*
 * Downloads single revisions to workspace paths with a pool sized from client config. It uses
 * MissingDownloadActions, so each file is adjusted on disk and added to the workspace tree.
 */
using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Merge.Restorer.Download
{
    class MissingDownloader : FileDownloader
    {
        internal MissingDownloader(WorkspaceInfo wkInfo, IWorkspaceTreeHandler treeHandler) :
            base(ClientConfig.Get().GetDownloadPoolSize(), true, true,
                new MissingDownloadActions(wkInfo, ReadOnlySetter.CreateForWorkspace(wkInfo), treeHandler))
        {
        }

        internal void Download(
            IItemHandler itemHandler,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string outputFile,
            int itemFSProtection)
        {
            // The revision is wrapped in MissingDownloadFileInfo because MissingDownloadActions
            // casts every file info back to that type.
            var info = new MissingDownloadFileInfo(repSpec, revInfo, outputFile, itemFSProtection);
            Download(repSpec.Server, revInfo.RepId, info, itemHandler);
        }
    }
}
