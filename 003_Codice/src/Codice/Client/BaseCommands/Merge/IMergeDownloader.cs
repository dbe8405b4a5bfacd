/*
 * Contract for fetching file content during a merge, one workspace node at a time. It also fetches
 * the pending downloads and lists the failed files per server and repository.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.BaseCommands.Merge
{
    public interface IMergeDownloader
    {
        void Download(IItemHandler itemHandler, WorkspaceTreeNode wkNode, bool bFileExists);

        void DownloadPending();

        List<MergeDownloadFileInfo> GetFailedDownloadedFileInfo(
            string server,
            RepId repId);

        void EnableStopOnException();

        void DisableStopOnException();
    }
}
