/*
 * Exposes a read-only virtual file containing the workspace name, id and type. The file is
 * generated into a local backing file on the first read-access setup. TrySetup writes it once
 * under mSyncLock, and later calls return true without rewriting it. Opening for writing or reset
 * returns null, and ContentChanged does nothing.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

using Codice.CM.Common;
using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable.Virtual
{
    internal class PlasticWorkspace : IVirtualFile
    {
        internal PlasticWorkspace(
            Node node, Guid wkId, string wkName, WorkspaceLocalFiles localFiles)
        {
            mWorkspaceId = wkId;
            mWorkspaceName = wkName;
            mNode = node;
            mLocalFiles = localFiles;
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return true;
        }

        /// <summary>
        /// Any request without read access is refused with false before the lock is taken, so setup
        /// for writing always fails.
        /// </summary>
        bool IVirtualFile.TrySetup(FileSystemRights fsRights)
        {
            if (!GrantedAccess.IsReadAccess(fsRights))
                return false;

            bool bLocked = false;

            try
            {
                Monitor.TryEnter(mSyncLock, LOCK_TIMEOUT, ref bLocked);
                if (!bLocked)
                    return false;

                if (mbInitialized)
                    return true;

                string plasticWorkspacePath = mLocalFiles.GetPathForFile(mNode.GetNodeId());

                long fileSize = WriteWorkspaceContent(
                    plasticWorkspacePath, mWorkspaceName, mWorkspaceId);

                mNode.UpdateWriteLocalInfo(DateTime.UtcNow, fileSize);

                mbInitialized = true;
                return true;
            }
            finally
            {
                if (bLocked)
                    Monitor.Exit(mSyncLock);
            }
        }

        void IVirtualFile.ContentChanged()
        {
        }

        FileStream IVirtualFile.OpenForReading()
        {
            return BuildFileStream.Build(
                mLocalFiles.GetPathForFile(mNode.GetNodeId()),
                FileMode.Open,
                FileAccess.Read);
        }

        FileStream IVirtualFile.OpenForWriting()
        {
            return null;
        }

        FileStream IVirtualFile.OpenForReset()
        {
            return null;
        }

        void IVirtualFile.CloseFile(FileStream fileStream)
        {
            fileStream.Close();
        }

        /// <summary>
        /// Writes three lines: the name, the Guid in its default hyphenated form, and the text
        /// "Dynamic". Flush runs before reading fs.Length so the buffered text is counted. The
        /// length includes the newline characters.
        /// </summary>
        static long WriteWorkspaceContent(
            string path, string wkName, Guid wkId)
        {
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (TextWriter writer = new StreamWriter(fs))
            {
                writer.WriteLine(wkName);
                writer.WriteLine(wkId);
                writer.WriteLine(WorkspaceInfo.WorkspaceType.Dynamic);
                writer.Flush();
                return fs.Length;
            }
        }

        readonly Guid mWorkspaceId;
        readonly string mWorkspaceName;
        readonly Node mNode;
        readonly WorkspaceLocalFiles mLocalFiles;
        readonly object mSyncLock = new object();

        /// <summary>
        /// Guarded by mSyncLock. Once true, it stays true for the life of the instance.
        /// </summary>
        bool mbInitialized = false;

        const int LOCK_TIMEOUT = 60000;
    }
}
