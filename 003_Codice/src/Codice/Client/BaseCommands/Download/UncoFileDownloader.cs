/*
 * Downloads files for the Unco operation and updates the workspace tree for each of them.
 * BuildUncoFileDownloader chooses the implementation. Dynamic workspaces get one that writes no
 * file data and only records requests, and others get a FileDownloader subclass that fetches the
 * data. In both, Download hands a request over and DownloadPending finishes the batch, updating
 * each node and removing any incoming-changes file conflict flagged for the file.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Download
{
    internal static class BuildUncoFileDownloader
    {
        /// <summary>
        /// One conflict handler instance is shared by whichever downloader is returned.
        /// readOnlySetter is used only by the non-dynamic one.
        /// </summary>
        internal static IUncoFileDownloader ForWorkspace(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler wkTreeHandler,
            ReadOnlySetter readOnlySetter)
        {
            IAfterUndoIncomingChangesFileConflict incomingPendingConflictsManager =
                new AfterUncoUncoIncomingChangesFileConflict();

            if (wkInfo.IsDynamic)
            {
                return new DynamicUncoFileDownloader(
                    wkTreeHandler, wkInfo, incomingPendingConflictsManager);
            }

            return new UncoFileDownloader(
                wkTreeHandler, wkInfo, readOnlySetter, incomingPendingConflictsManager);
        }
    }

    internal class UncoFileDownloader : FileDownloader, IUncoFileDownloader
    {
        internal UncoFileDownloader(
            IWorkspaceTreeHandler wkTree,
            WorkspaceInfo wkInfo,
            ReadOnlySetter readOnlySetter,
            IAfterUndoIncomingChangesFileConflict incomingChangesFileConflict)
            : base(ClientConfig.Get().GetDownloadPoolSize(),
                  true,
                  true,
                  new UncoDownloadActions(readOnlySetter))
        {
            mWkTree = wkTree;
            mWkInfo = wkInfo;
            mIncomingChangesFileConflict = incomingChangesFileConflict;
        }

        /// <summary>
        /// The server and repository id for the download come from repSpec and revInfo.
        /// </summary>
        void IUncoFileDownloader.Download(
            IItemHandler itemHandler,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            MountPointId mountId,
            int itemFsProtection,
            string outputfile,
            bool bFileExists,
            bool bIsIncomingChangesFileConflict)
        {
            UncoDownloadFileInfo info = new UncoDownloadFileInfo(repSpec, revInfo, outputfile,
                bFileExists, mountId, itemFsProtection, bIsIncomingChangesFileConflict);

            Download(repSpec.Server, revInfo.RepId, info, itemHandler);
        }

        /// <summary>
        /// DownloadAll runs before the downloaded infos are read. Each info is cast to
        /// UncoDownloadFileInfo, and its node is rebuilt from the calculated local info. A conflict
        /// is removed only for files flagged as incoming-changes conflicts.
        /// </summary>
        void IUncoFileDownloader.DownloadPending()
        {
            DownloadAll();

            foreach (UncoDownloadFileInfo fileInfo in GetAndClearDownloadedFileInfos())
            {
                mWkTree.UpdateNode(mWkInfo, WorkspaceNodeBuilder.CreateNode(fileInfo.RepSpec,
                    fileInfo.RevInfo, fileInfo.GetCalculatedLocalFileInfo(), fileInfo.outputfile,
                    fileInfo.FsProtection));

                if (!fileInfo.IsIncomingChangesFileConflict)
                {
                    continue;
                }

                mIncomingChangesFileConflict.RemoveFileConflict(
                    mWkInfo, fileInfo.MountId, fileInfo.RevInfo.ItemId);
            }
        }

        readonly IWorkspaceTreeHandler mWkTree;
        readonly WorkspaceInfo mWkInfo;
        readonly IAfterUndoIncomingChangesFileConflict mIncomingChangesFileConflict;
    }

    /// <summary>
    /// Writes no file data. Requests wait in mFileInfos until DownloadPending, which is where the
    /// nodes are updated.
    /// </summary>
    internal class DynamicUncoFileDownloader : IUncoFileDownloader
    {
        internal DynamicUncoFileDownloader(
            IWorkspaceTreeHandler wkTree,
            WorkspaceInfo wkInfo,
            IAfterUndoIncomingChangesFileConflict incomingChangesFileConflict)
        {
            mWkTree = wkTree;
            mWkInfo = wkInfo;
            mIncomingChangesFileConflict = incomingChangesFileConflict;
        }

        void IUncoFileDownloader.Download(
            IItemHandler itemHandler,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            MountPointId mountId,
            int itemFsProtection,
            string outputfile,
            bool bFileExists,
            bool bIsIncomingChangesFileConflict)
        {
            UncoDownloadFileInfo fileInfo = new UncoDownloadFileInfo(repSpec,
                revInfo, outputfile, bFileExists, mountId, itemFsProtection,
                bIsIncomingChangesFileConflict);

            mFileInfos.Add(fileInfo);
        }

        void IUncoFileDownloader.DownloadPending()
        {
            foreach (UncoDownloadFileInfo fileInfo in mFileInfos)
            {
                // No file was written, so the local info uses the current UTC time together with
                // the revision's own size and hash.
                FileLocalInfo localInfo = new FileLocalInfo(System.DateTime.UtcNow, fileInfo.Size, fileInfo.HashInfo);

                mWkTree.UpdateNode(mWkInfo, WorkspaceNodeBuilder.CreateNode(fileInfo.RepSpec,
                    fileInfo.RevInfo, localInfo, fileInfo.outputfile, fileInfo.FsProtection));

                if (!fileInfo.IsIncomingChangesFileConflict)
                {
                    continue;
                }

                mIncomingChangesFileConflict.RemoveFileConflict(
                    mWkInfo, fileInfo.MountId, fileInfo.RevInfo.ItemId);
            }

            // Clearing keeps a later DownloadPending from updating the same nodes and removing the
            // same conflicts again.
            mFileInfos.Clear();
        }

        readonly IWorkspaceTreeHandler mWkTree;
        readonly WorkspaceInfo mWkInfo;
        readonly IAfterUndoIncomingChangesFileConflict mIncomingChangesFileConflict;
        readonly List<UncoDownloadFileInfo> mFileInfos = new List<UncoDownloadFileInfo>();
    }

    /// <summary>
    /// Download request for one Unco file. It keeps the repository spec, revision, mount point and
    /// protection needed to rebuild the tree node after the download.
    /// </summary>
    public class UncoDownloadFileInfo : DownloadFileInfo
    {
        internal UncoDownloadFileInfo(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string outputfile,
            bool bFileExist,
            MountPointId mountId,
            int itemFsProtection,
            bool bIsIncomingChangesFileConflict)
            : base(repSpec.Server,
                revInfo.RepId,
                revInfo.Id,
                revInfo.Size,
                revInfo.Hash,
                revInfo.Type,
                true,
                outputfile,
                bFileExist)
        {
            RepSpec = repSpec;
            RevInfo = revInfo;
            FsProtection = itemFsProtection;
            MountId = mountId;
            IsIncomingChangesFileConflict = bIsIncomingChangesFileConflict;
        }

        internal readonly int FsProtection;
        internal readonly MountPointId MountId;
        internal readonly RepositorySpec RepSpec;
        internal readonly RevisionInfo RevInfo;
        internal readonly bool IsIncomingChangesFileConflict;
    }
}
