/*
 * Queues files and, when DownloadPending is called, records each one in the workspace tree and the
 * changed tree without calling any base download method. DownloadFile only appends a
 * ConfigurationFileInfo. DownloadPending builds a standard node for each queued file and then
 * empties the queue. The base is built with null download actions.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.Client.Common.WkTree;
using Codice.CM.Common;

namespace Codice.Client.GameUI.Update
{
    public class DynamicUpdateDownloader : FileDownloader, IUpdateDownloader
    {
        public DynamicUpdateDownloader(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler wkTreeHandler
        ) : base(
            ClientConfig.Get().GetDownloadPoolSize(),
            false,
            true,
            null)
        {
            mWkInfo = wkInfo;
            mWkTreeHandler = wkTreeHandler;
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

            mFileInfos.Add(file);
        }

        void IUpdateDownloader.DownloadPending()
        {
            foreach (ConfigurationFileInfo file in mFileInfos)
            {
                // The timestamp is the current UTC time, and the size and hash come from the
                // revision data, not from reading the file here.
                FileLocalInfo localInfo = new FileLocalInfo(
                    DateTime.UtcNow,
                    file.Size,
                    file.HashInfo);

                mWkTreeHandler.UpdateNodeInWorkspaceTreeAndChangedTree(
                    mWkInfo,
                    WorkspaceNodeBuilder.CreateStandardNode(
                        file.RepSpec,
                        file.RevInfo,
                        localInfo,
                        file.outputfile,
                        file.ItemFSProtection));
            }

            // Because the queue is cleared, a second DownloadPending with no new DownloadFile
            // calls does nothing.
            mFileInfos.Clear();
        }

        List<ConfigurationFileInfo> mFileInfos = new List<ConfigurationFileInfo>();

        readonly IWorkspaceTreeHandler mWkTreeHandler;
        readonly WorkspaceInfo mWkInfo;
    }
}
