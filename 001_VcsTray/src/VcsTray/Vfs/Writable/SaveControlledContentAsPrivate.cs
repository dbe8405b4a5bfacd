/*
 * Copies the cached content of a controlled file's revision into the workspace's local file for
 * that node, so the content survives as a private file. The content path comes from the shared
 * FileCache, which receives the downloader, access recorder and notifier held here. The copy
 * overwrites any existing local file, and failures are logged and swallowed.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;
using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    internal class SaveControlledContentAsPrivate : ISaveControlledContentAsPrivate
    {
        internal SaveControlledContentAsPrivate(
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            mFileCache = fileCache;
            mFileDownloader = fileDownloader;
            mLocalFiles = localFiles;
            mRecordItemAccess = recordItemAccess;
            mShowNotification = showNotification;
        }

        void ISaveControlledContentAsPrivate.Save(
            Node node,
            string path)
        {
            try
            {
                var controlledInfo = node.ControlledInfo;

                // Nodes without controlled info have nothing to save.
                if (controlledInfo == null)
                    return;

                string localFilePath = mLocalFiles.GetPathForFile(node.GetNodeId());

                // A checked-out node that already has a local file keeps it; copying the revision
                // over it would replace local edits.
                if (controlledInfo.IsCheckedOut &&
                    File.Exists(localFilePath))
                    return;

                string fileFromCache = mFileCache.GetFile(
                    controlledInfo.RepSpec.Server,
                    controlledInfo.RevInfo.RepId,
                    controlledInfo.RevInfo.Id,
                    controlledInfo.RevInfo.Size,
                    controlledInfo.RevInfo.Hash,
                    controlledInfo.RevInfo.Type,
                    controlledInfo.RevInfo.ItemId,
                    path,
                    mFileDownloader,
                    mRecordItemAccess,
                    mShowNotification);

                // Overwrite is on, so any older local copy is replaced.
                File.Copy(fileFromCache, localFilePath, true);
            }
            catch (Exception ex)
            {
                // Errors from the cache or the copy are logged and never thrown; the stack trace
                // is logged only when debug logging is on.
                mLog.ErrorFormat(
                    "Could copy local content for item '{0}': {1}",
                    path,
                    ex.Message);

                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat("StackTrace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");

        readonly FileCache mFileCache;
        readonly FileCache.IFileDownloader mFileDownloader;
        readonly WorkspaceLocalFiles mLocalFiles;
        readonly IShowNotification mShowNotification;
        readonly RecordItemAccess mRecordItemAccess;
    }
}
