/*
 * Picks how files are brought into the workspace during an update and implements both ways behind
 * IUpdateFileDownloader. For regular workspaces, UpdateFileDownloader hands each file to the
 * pooled FileDownloader with UpdateDownloadActions as callbacks and adds its size to the progress
 * status, and DownloadPending runs DownloadAll. For dynamic workspaces, Download only queues the
 * file, and DownloadPending writes a workspace tree node for each queued file, then empties the
 * queue.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Update
{
    internal static class BuildUpdateFileDownloader
    {
        internal static IUpdateFileDownloader ForWorkspace(WorkspaceInfo wkInfo, UpdateCommonData updateData)
        {
            if (wkInfo.IsDynamic)
                return new DynamicUpdateFileDownloader(updateData);

            return new UpdateFileDownloader(updateData);
        }
    }

    internal class UpdateFileDownloader : FileDownloader, IUpdateFileDownloader
    {
        void IUpdateFileDownloader.Download(
            IItemHandler itemHandler,
            UpdateNode node,
            bool bFileExists)
        {
            var fileInfo = new UpdateDownloadFileInfo(node, bFileExists);

            // The size is counted before the download starts, so the progress totals grow as files
            // are queued.
            mUpdateData.MessageManager.AddSizeToDownload(fileInfo.Size);

            Download(
                fileInfo.Server,
                fileInfo.RepId,
                fileInfo,
                itemHandler);
        }

        void IUpdateFileDownloader.DownloadPending()
        {
            DownloadAll();
        }

        /// <summary>
        /// The pool size comes from client config. The silent and machine-readable flags are read
        /// from the update flags by masking, and the actions share the update's message manager,
        /// report and tree handler.
        /// </summary>
        internal UpdateFileDownloader(UpdateCommonData updateData)
            : base(
                ClientConfig.Get().GetDownloadPoolSize(),
                false,
                true,
                new UpdateDownloadActions(
                    (updateData.Flags & UpdateFlags.Silent) == UpdateFlags.Silent,
                    (updateData.Flags & UpdateFlags.MachineReadable) == UpdateFlags.MachineReadable,
                    updateData.WkInfo,
                    updateData.TreeHandler,
                    updateData.MessageManager,
                    updateData.Report,
                    updateData.ReadOnlySetter))
        {
            mUpdateData = updateData;
        }

        readonly UpdateCommonData mUpdateData;
    }

    internal class DynamicUpdateFileDownloader : IUpdateFileDownloader
    {
        void IUpdateFileDownloader.Download(
            IItemHandler itemHandler,
            UpdateNode node,
            bool bFileExists)
        {
            UpdateDownloadFileInfo fileInfo = new UpdateDownloadFileInfo(node, bFileExists);
            mFileInfos.Add(fileInfo);
        }

        void IUpdateFileDownloader.DownloadPending()
        {
            foreach (UpdateDownloadFileInfo fileInfo in mFileInfos)
            {
                // No content is fetched here. The local info uses the current UTC time together
                // with the revision's size and hash.
                FileLocalInfo fileCalculated = new FileLocalInfo(
                    DateTime.UtcNow, fileInfo.Size, fileInfo.HashInfo);

                mUpdateData.TreeHandler.UpdateNode(
                    mUpdateData.WkInfo,
                    UpdateWorkspaceTree.BuildNode(
                        fileInfo.Node.Mount.RepSpec, fileInfo.Node.TreeNode,
                        fileCalculated, fileInfo.outputfile));
            }

            // Clearing the queue means a later DownloadPending handles only the files queued after
            // this call.
            mFileInfos.Clear();
        }

        internal DynamicUpdateFileDownloader(UpdateCommonData updateData)
        {
            mUpdateData = updateData;
        }

        readonly UpdateCommonData mUpdateData;
        List<UpdateDownloadFileInfo> mFileInfos = new List<UpdateDownloadFileInfo>();
    }
}
