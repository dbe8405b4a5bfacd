/*
 * Turns each kind of notification request into a panel `Info` record and queues it for display.
 * Info, warning, error, workspace-lock and cache-cleanup requests all become generic panels with
 * an icon, title and message. Locked-item and out-of-space requests get their own panel types,
 * built from a workspace-relative path. Producers only enqueue. A consumer reads the head with
 * `TryPeek` and removes it with `DequeueAndDrop`, and every queue access is serialized by one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.Client.Common;
using Codice.CM.Common;

using VcsTray.Vfs.Gui;
using GenericNotificationPanel = VcsTray.Vfs.Gui.GenericNotificationPanel;
using LockedItemNotificationPanel = VcsTray.Vfs.Gui.LockedItemNotificationPanel;
using OutOfDiskSpaceNotificationPanel = VcsTray.Vfs.Gui.OutOfDiskSpaceNotificationPanel;


namespace VcsTray.Vfs
{
    internal class ShowNotification : IShowNotification
    {
        internal ShowNotification()
        {
            mNotificationQueue = new NotificationQueue();
        }

        /// <summary>
        /// The consumer side gets the queue here, since the `IShowNotification` members only ever
        /// add to it.
        /// </summary>
        internal NotificationQueue GetNotificationQueue()
        {
            return mNotificationQueue;
        }

        void IShowNotification.ShowInfo(string title, string message)
        {
            ShowGenericNotification(
                GenericNotificationPanel.Info.Icon.Information,
                title, message);
        }

        void IShowNotification.ShowWarning(string title, string message)
        {
            ShowGenericNotification(
                GenericNotificationPanel.Info.Icon.Warning,
                title, message);
        }

        void IShowNotification.ShowError(string title, string message)
        {
            ShowGenericNotification(
                GenericNotificationPanel.Info.Icon.Error,
                title, message);
        }

        void IShowNotification.ShowLockedItemNotification(WorkspaceInfo wkInfo, string cmPath, string lockHolder)
        {
            if (mNotificationQueue == null)
                return;

            LockedItemNotificationPanel.Info lockedNotificationInfo =
                BuildLockItemNotification(wkInfo, cmPath, lockHolder);
            mNotificationQueue.Enqueue(lockedNotificationInfo);
        }

        /// <summary>
        /// Maps a repository path onto the workspace folder. For example, `cmPath` "/src/a.txt"
        /// with `ClientPath` "C:\wk" becomes "src\a.txt" after the replace and `Substring(1)`, then
        /// "C:\wk\src\a.txt". Dropping the leading separator keeps `Path.Combine` from treating the
        /// second part as rooted. An empty `cmPath` makes `Substring(1)` throw.
        /// </summary>
        static LockedItemNotificationPanel.Info BuildLockItemNotification(
            WorkspaceInfo wkInfo, string cmPath, string owner)
        {
            var inWkPath = Path.Combine(
                wkInfo.ClientPath,
                cmPath
                    .Replace('/', Path.DirectorySeparatorChar)
                    .Substring(1));

            return new LockedItemNotificationPanel.Info(inWkPath, owner);
        }

        void IShowNotification.ShowOutOfSpaceNotification(WorkspaceInfo wkInfo, string cmPath)
        {
            if (mNotificationQueue == null)
                return;

            OutOfDiskSpaceNotificationPanel.Info outOfSpaceNotificationInfo =
                BuildOutOfSpaceNotification(wkInfo, cmPath);
            mNotificationQueue.Enqueue(outOfSpaceNotificationInfo);
        }

        /// <summary>
        /// Builds the same workspace path as `BuildLockItemNotification`, with the same non-empty
        /// precondition on `cmPath`.
        /// </summary>
        static OutOfDiskSpaceNotificationPanel.Info BuildOutOfSpaceNotification(
            WorkspaceInfo wkInfo, string cmPath)
        {
            var inWkPath = Path.Combine(
                wkInfo.ClientPath,
                cmPath
                    .Replace('/', Path.DirectorySeparatorChar)
                    .Substring(1));

            return new OutOfDiskSpaceNotificationPanel.Info(inWkPath);
        }

        /// <summary>
        /// The operation type is first turned into a localized operation name, which then fills the
        /// message template together with the workspace name.
        /// </summary>
        void IShowNotification.ShowWorkspaceLockedNotification(string wkName, LockingOperationType type)
        {
            string operationName = Localization.Get().GetString(WorkspaceLock.GetLocalizationName(type));

            string msg = Localization.Get().GetString(
                Localization.Name.WorkspaceLockedByAnOngoingOperationMessage,
                wkName, operationName);

            ShowGenericNotification(
                GenericNotificationPanel.Info.Icon.Lock,
                Localization.Get().GetString(
                    Localization.Name.WorkspaceLockedByAnOngoingOperationTitle),
                msg);
        }

        /// <summary>
        /// Both byte counts are cast to `long` for `SizeConverter`, so they are expected to fit in
        /// `long`'s range.
        /// </summary>
        void IShowNotification.ShowCacheCleanupTooBigNotification(
            ulong maxCacheSizeInBytes, ulong bytesToBeEvicted)
        {
            string msg = Localization.Get().GetString(
                Localization.Name.CacheCleanupTooBigNotificationMessage,
                SizeConverter.ConvertToSizeString((long)maxCacheSizeInBytes),
                SizeConverter.ConvertToSizeString((long)bytesToBeEvicted));

            ShowGenericNotification(
                GenericNotificationPanel.Info.Icon.FixedDrive,
                Localization.Get().GetString(
                    Localization.Name.CacheCleanupTooBigNotificationTitle),
                msg);
        }

        void IShowNotification.ShowCacheCleanupLowDiskSpaceNotification(
            ulong freeDiskSpaceInBytes, ulong bytesToBeEvicted)
        {
            string msg = Localization.Get().GetString(
                Localization.Name.CacheCleanupLowDiskSpaceNotificationMessage,
                SizeConverter.ConvertToSizeString((long)freeDiskSpaceInBytes),
                SizeConverter.ConvertToSizeString((long)bytesToBeEvicted));

            ShowGenericNotification(
                GenericNotificationPanel.Info.Icon.FixedDrive,
                Localization.Get().GetString(
                    Localization.Name.CacheCleanupLowDiskSpaceNotificationTitle),
                msg);
        }

        /// <summary>
        /// Every generic notification ends up here, so all of them share the same queueing and
        /// duplicate handling.
        /// </summary>
        void ShowGenericNotification(
            GenericNotificationPanel.Info.Icon level, string title, string message)
        {
            if (mNotificationQueue == null)
                return;

            GenericNotificationPanel.Info notificationInfo =
                new GenericNotificationPanel.Info(level, title, message);
            mNotificationQueue.Enqueue(notificationInfo);
        }

        /// <summary>
        /// The same instance is handed out by `GetNotificationQueue` and filled by every `Show*`
        /// method.
        /// </summary>
        readonly NotificationQueue mNotificationQueue = new NotificationQueue();

        internal class NotificationQueue
        {
            /// <summary>
            /// Requests that equal an entry still waiting, by the `Info` type's equality, are
            /// dropped. This keeps repeated identical requests from stacking up while one is still
            /// pending or shown.
            /// </summary>
            internal void Enqueue(object notification)
            {
                lock (mSyncLock)
                {
                    if (!mQueue.Contains(notification))
                        mQueue.Enqueue(notification);
                }
            }

            /// <summary>
            /// Removing from an empty queue does nothing, so extra calls are harmless.
            /// </summary>
            internal void DequeueAndDrop()
            {
                lock (mSyncLock)
                {
                    if (mQueue.Count > 0)
                        mQueue.Dequeue();
                }
            }

            /// <summary>
            /// Leaves the head in place. While it is still queued, an equal new request is rejected
            /// by `Enqueue`. A null head also returns false even though the queue is not empty.
            /// `DequeueAndDrop` still removes it.
            /// </summary>
            internal bool TryPeek(out object notification)
            {
                lock (mSyncLock)
                {
                    if (mQueue.Count == 0)
                    {
                        notification = null;
                        return false;
                    }

                    notification = mQueue.Peek();
                    return notification != null;
                }
            }

            readonly object mSyncLock = new object();
            readonly Queue<object> mQueue = new Queue<object>();
        }
    }
}
