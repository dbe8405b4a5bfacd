/*
 * FileDownloader for merges whose pool size comes from the client config and whose callbacks are
 * MergeDownloadActions. Download wraps each node in a MergeDownloadFileInfo and hands it to the
 * base downloader for the node's server and repository, and DownloadPending runs DownloadAll.
 * Failures are read back per server and repository afterwards. The stop-on-exception switch
 * changes its flag and every existing queue together.
 */
using Codice.Client.BaseCommands.Download;

using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.Threading;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Merge
{
    internal class MergeDownloader : FileDownloader, IMergeDownloader
    {
        internal MergeDownloader(
            ReadOnlySetter readOnlySetter,
            UpdateProgress progress) :
            base(ClientConfig.Get().GetDownloadPoolSize(),
                true,
                true,
                new MergeDownloadActions(readOnlySetter, progress))
        {
        }

        void IMergeDownloader.Download(
            IItemHandler itemHandler, WorkspaceTreeNode wkNode, bool bFileExists)
        {
            MergeDownloadFileInfo fileInfo = new MergeDownloadFileInfo(
                wkNode, bFileExists);

            base.Download(wkNode.RepSpec.Server, wkNode.RevInfo.RepId, fileInfo, itemHandler);
        }

        void IMergeDownloader.DownloadPending()
        {
            DownloadAll();
        }

        System.Collections.Generic.List<MergeDownloadFileInfo> IMergeDownloader.GetFailedDownloadedFileInfo(
            string server, RepId repId)
        {
            System.Collections.Generic.List<MergeDownloadFileInfo> result =
                new System.Collections.Generic.List<MergeDownloadFileInfo>();

            DownloadQueue queue;

            // A server and repository pair with no queue yields an empty list rather than an
            // error.
            if (!mQueues.TryGetQueue(server, repId, out queue))
                return result;

            foreach (DownloadFileInfo down in queue.GetDownloadedFileInfos())
            {
                if (down.IsCorrect)
                    continue;

                // Only entries whose IsCorrect is false are returned; the cast holds for infos
                // added by this class's Download.
                result.Add((MergeDownloadFileInfo)down);
            }

            return result;
        }

        void IMergeDownloader.EnableStopOnException()
        {
            // The flag change and the queue updates share mCreationQueuesLock. A repeated enable
            // returns early without touching the queues, and DisableStopOnException mirrors this.
            lock (mCreationQueuesLock)
            {
                if (mbStopOnException)
                    return;

                mbStopOnException = true;

                foreach (DownloadQueue downloadQueue in
                    mQueues.GetAvailableQueuesCopy())
                {
                    downloadQueue.EnableStopOnException();
                }
            }
        }

        void IMergeDownloader.DisableStopOnException()
        {
            lock (mCreationQueuesLock)
            {
                if (!mbStopOnException)
                    return;

                mbStopOnException = false;

                foreach (DownloadQueue downloadQueue in
                    mQueues.GetAvailableQueuesCopy())
                {
                    downloadQueue.DisableStopOnException();
                }
            }
        }
    }
}
