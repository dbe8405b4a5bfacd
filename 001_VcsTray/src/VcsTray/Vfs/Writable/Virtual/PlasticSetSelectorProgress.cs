/*
 * Exposes a hidden, read-only, one-byte file that reports whether setting the selector has
 * finished. Callers flip mbFinished through ISetSelectorProgress, for example
 * PlasticSelector.ContentChanged calling SetInProgress. Each read rewrites the local file from the
 * flag under mSyncLock before opening it, so a reader sees byte 1 once finished and byte 0 while
 * in progress. Setup refuses write access, and the write and reset opens return null.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable.Virtual
{
    // This is the virtual file that tells whether setting the
    // selector has finished or is still in progress

    internal class PlasticSetSelectorProgress : IVirtualFile, ISetSelectorProgress
    {
        internal PlasticSetSelectorProgress(
            Node node,
            WorkspaceLocalFiles localFiles)
        {
            mNode = node;
            mLocalFiles = localFiles;
        }

        void ISetSelectorProgress.SetInProgress()
        {
            bool lockTaken = false;
            try
            {
                // Waits up to 60000 ms and throws if the lock cannot be taken, so the state change
                // is never silently lost.
                Monitor.TryEnter(mSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                    throw new Exception("plastic.setselectorprogress is locked");

                mbFinished = false;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mSyncLock);
            }
        }

        void ISetSelectorProgress.SetAsFinished()
        {
            bool lockTaken = false;

            try
            {
                Monitor.TryEnter(mSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                    throw new Exception("plastic.setselectorprogress is locked");

                mbFinished = true;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mSyncLock);
            }
        }

        bool IVirtualFile.ShouldGetListed()
        {
            // this file should not be seen to the user via their explorer
            return false;
        }

        bool IVirtualFile.TrySetup(FileSystemRights fsRights)
        {
            // Refusing write access here, together with null-returning write and reset opens,
            // keeps the file read-only.
            if (!GrantedAccess.IsReadAccess(fsRights))
                return false;

            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                    return false;

                // The content is always exactly one byte, so the size is set to 1 before any read.
                mNode.UpdateSize(1);
                return true;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mSyncLock);
            }
        }

        void IVirtualFile.ContentChanged()
        {
        }

        FileStream IVirtualFile.OpenForReading()
        {
            string localPath = mLocalFiles.GetPathForFile(mNode.GetNodeId());

            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mSyncLock, 60000, ref lockTaken);
                // Returning null on lock timeout denies the open.
                if (!lockTaken)
                    return null;

                // Regenerated on every read so the byte matches mbFinished at open time;
                // FileMode.Create truncates the previous byte.
                WriteContent(localPath, mbFinished);
                mNode.UpdateSize(1);

                return BuildFileStream.Build(
                    localPath, FileMode.Open, FileAccess.Read);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mSyncLock);
            }
        }

        FileStream IVirtualFile.OpenForWriting()
        {
            // deny, it's for reading only
            return null;
        }

        FileStream IVirtualFile.OpenForReset()
        {
            // deny, it's for reading only
            return null;
        }

        void IVirtualFile.CloseFile(FileStream fileStream)
        {
            fileStream.Close();
        }

        static void WriteContent(string path, bool value)
        {
            using (FileStream fs = new FileStream(
                path, FileMode.Create, FileAccess.Write))
            {
                // 1 means finished, 0 means in progress.
                fs.WriteByte(value ? (byte)1 : (byte)0);
            }
        }

        readonly object mSyncLock = new object();

        readonly Node mNode;
        readonly WorkspaceLocalFiles mLocalFiles;
        /// <summary>
        /// Starts false, so reads report 0 until SetAsFinished is called.
        /// </summary>
        bool mbFinished = false;
    }
}
