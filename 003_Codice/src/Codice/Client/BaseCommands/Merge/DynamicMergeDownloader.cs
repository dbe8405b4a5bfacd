/*
 * Merge downloader for dynamic workspaces that forwards every IMergeDownloader call to an inner
 * MergeDownloader built from the same read-only setter and progress. The exception is Download,
 * which only fetches nodes whose revision has a negative branch id.
 */
using Codice.Client.Commands;

using Codice.Client.Commands.WkTree;
using Codice.Client.Common.Threading;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Merge
{
    internal class DynamicMergeDownloader : IMergeDownloader
    {
        internal DynamicMergeDownloader(
            ReadOnlySetter readOnlySetter,
            UpdateProgress progress)
        {
            mMergeDownloader = new MergeDownloader(readOnlySetter, progress);
        }

        void IMergeDownloader.Download(
            IItemHandler itemHandler, WorkspaceTreeNode wkNode, bool bFileExists)
        {
            // A negative branch id goes through a real download on the inner downloader. Any other
            // node only gets local info set to the current UTC time plus the revision's own size
            // and hash. Nothing is handed to the inner downloader for that node, so
            // DownloadPending has nothing to fetch for it.
            if (wkNode.RevInfo.BranchId < 0)
            {
                mMergeDownloader.Download(
                    itemHandler, wkNode, bFileExists);
            }
            else
            {
                FileLocalInfo localinfo = new FileLocalInfo(
                    System.DateTime.UtcNow, wkNode.RevInfo.Size, wkNode.RevInfo.Hash);

                WorkspaceTreeNode.Raw.SetLocalInfo(wkNode, localinfo);
            }
        }

        void IMergeDownloader.DownloadPending()
        {
            mMergeDownloader.DownloadPending();
        }

        System.Collections.Generic.List<MergeDownloadFileInfo> IMergeDownloader.GetFailedDownloadedFileInfo(
            string server, RepId repId)
        {
            return mMergeDownloader.GetFailedDownloadedFileInfo(server, repId);
        }

        void IMergeDownloader.EnableStopOnException()
        {
            mMergeDownloader.EnableStopOnException();
        }

        void IMergeDownloader.DisableStopOnException()
        {
            mMergeDownloader.DisableStopOnException();
        }

        readonly IMergeDownloader mMergeDownloader;
    }
}
