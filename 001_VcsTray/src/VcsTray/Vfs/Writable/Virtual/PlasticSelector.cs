/*
 * Keeps the selector text in memory and mirrors it to a local file that clients can read and
 * write. TrySetup writes the in-memory selector to the node's local file once. It refuses write
 * access while the workspace has a changes tree, unless a "plastic.setselectordontupdate" child
 * exists under the dot-plastic node. When a stream is closed, a node last-write time later than
 * the recorded one makes TryReloadFile read the file back, replace the selector and, without the
 * don't-update flag, notify the registered INotifySelectorChanged. mSyncLock guards mSelector,
 * mbInitialized and mSelectorWriteTimeUtc.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

using Codice.LogWrapper;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable.Virtual
{
    // This is the virtual file for plastic.selector in a plastic directory

    internal class PlasticSelector : IVirtualFile
    {
        internal PlasticSelector(
            Node node,
            Node dotPlasticNode,
            string selector,
            WorkspaceContent wkContent,
            WorkspaceLocalFiles localFiles,
            ISetSelectorProgress setSelectorProgress,
            IShowNotification showNotification)
        {
            mNode = node;
            mDotPlasticNode = dotPlasticNode;
            mSelector = selector;
            mWkContent = wkContent;
            mLocalFiles = localFiles;
            mSetSelectorProgress = setSelectorProgress;
            mShowNotification = showNotification;

            // TrySetup passes this value to the node as its write time, so a close with no write
            // in between compares equal and skips the reload; backdating by one second keeps a
            // later client write strictly newer.
            mSelectorWriteTimeUtc = DateTime.UtcNow.AddSeconds(-1);
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return true;
        }

        internal string GetSelectorText()
        {
            bool lockTaken = false;
            try
            {
                // Waits up to 60000 ms (one minute) and throws on timeout instead of returning
                // without the lock.
                Monitor.TryEnter(mSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                    throw new Exception("plastic.selector is locked");

                return mSelector;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mSyncLock);
            }
        }

        internal void AddNotifyOnSelectorChanged(INotifySelectorChanged notify)
        {
            // Only one listener is kept; a second call replaces the first.
            mNotifyOnSelectorChanged = notify;
        }

        bool IVirtualFile.TrySetup(FileSystemRights fsRights)
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                    return false;

                // Read access always passes this check; any other access needs CanWriteSelector,
                // and the check runs on every setup, even after initialization.
                if (!GrantedAccess.IsReadAccess(fsRights) && !CanWriteSelector(
                    mDotPlasticNode, mWkContent))
                {
                    mShowNotification.ShowError(
                        Localization.Get().GetString(Localization.Name.CantChangeSelectorNotificationTitle),
                        Localization.Get().GetString(Localization.Name.CantChangeSelectorPendingChangesErrorMessage));
                    return false;
                }

                // The local file is written only on the first successful setup, so later setups
                // keep whatever a client wrote there.
                if (mbInitialized)
                    return true;

                string localPath = mLocalFiles.GetPathForFile(mNode.GetNodeId());

                long length = WriteSelectorContent(localPath, mSelector);
                // Stores the backdated time and the written byte length on the node; CloseFile
                // compares against that time.
                mNode.UpdateWriteLocalInfo(mSelectorWriteTimeUtc, length);

                mbInitialized = true;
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
            mSetSelectorProgress.SetInProgress();
        }

        FileStream IVirtualFile.OpenForReading()
        {
            return OpenFile(mNode, mLocalFiles);
        }

        FileStream IVirtualFile.OpenForWriting()
        {
            return OpenFile(mNode, mLocalFiles);
        }

        FileStream IVirtualFile.OpenForReset()
        {
            return OpenFile(mNode, mLocalFiles);
        }

        void IVirtualFile.CloseFile(FileStream fileStream)
        {
            // The stream is closed before the lock is taken, so the file is complete when
            // TryReloadFile reads it.
            fileStream.Close();

            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                    throw new Exception("plastic.selector is locked");

                DateTime fileTime = mNode.GetUtcLastWriteTime();

                // An equal or older time means nothing was written since the last setup or reload;
                // if the reload below fails, the recorded time stays old and the next close tries
                // again.
                if (fileTime <= mSelectorWriteTimeUtc)
                    return;

                // reload the selector
                if (TryReloadFile())
                    mSelectorWriteTimeUtc = fileTime;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mSyncLock);
            }
        }

        bool TryReloadFile()
        {
            string localPath = mLocalFiles.GetPathForFile(mNode.GetNodeId());
            string newSelector;
            long length;

            using (FileStream fs = new FileStream(
                localPath, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader reader = new StreamReader(fs))
                {
                    newSelector = reader.ReadToEnd();
                    length = fs.Length;
                }
            }

            // An empty file is ignored: the old selector stays, no listener is notified, and the
            // write time is not advanced.
            if (string.IsNullOrEmpty(newSelector))
            {
                return false;
            }

            mLog.DebugFormat("New selector is [{0}]", newSelector);
            mSelector = newSelector;

            // With the don't-update flag present, the selector changes in memory but the listener
            // is not told.
            if (!IsDontUpdateFlagSet(mDotPlasticNode))
                mNotifyOnSelectorChanged.NotifySelectorChanged(mSelector);

            // The size comes from the stream length in bytes, not from the string length.
            mNode.UpdateSize(length);

            return true;
        }

        /// <summary>
        /// Writing is allowed when the don't-update flag is set or when the workspace has no
        /// changes tree.
        /// </summary>
        static bool CanWriteSelector(Node dotPlasticNode, WorkspaceContent wkContent)
        {
            if (IsDontUpdateFlagSet(dotPlasticNode))
                return true;

            return !wkContent.HasChangesTree();
        }

        static bool IsDontUpdateFlagSet(Node dotPlasticNode)
        {
            Node node = dotPlasticNode.GetChildByName(
                "plastic.setselectordontupdate");
            return node != null;
        }

        static long WriteSelectorContent(string path, string selectorText)
        {
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter writer = new StreamWriter(fs))
                {
                    writer.Write(selectorText);
                    writer.Flush();
                    // Flushing first makes Length include the text still buffered in the writer.
                    return fs.Length;
                }
            }
        }

        static FileStream OpenFile(Node node, WorkspaceLocalFiles localFiles)
        {
            return BuildFileStream.Build(
                localFiles.GetPathForFile(node.GetNodeId()),
                FileMode.Open, FileAccess.ReadWrite);
        }

        internal interface INotifySelectorChanged
        {
            void NotifySelectorChanged(string newSelector);
        }

        static readonly ILog mLog = LogManager.GetLogger("plastic.selector");

        readonly object mSyncLock = new object();

        INotifySelectorChanged mNotifyOnSelectorChanged;
        /// <summary>
        /// Set once by the first successful TrySetup and never cleared.
        /// </summary>
        bool mbInitialized = false;
        readonly Node mNode;
        readonly Node mDotPlasticNode;
        readonly WorkspaceContent mWkContent;

        readonly WorkspaceLocalFiles mLocalFiles;
        readonly ISetSelectorProgress mSetSelectorProgress;
        readonly IShowNotification mShowNotification;

        DateTime mSelectorWriteTimeUtc = DateTime.MinValue;
        string mSelector;
    }
}
