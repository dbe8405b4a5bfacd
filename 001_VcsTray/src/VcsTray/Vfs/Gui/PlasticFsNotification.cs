/*
 * Drives one notification window from a shared queue. A dispatcher timer peeks at the queue head
 * and, when an item is there, stops itself and shows it. When the user closes the window, the head
 * is dropped and the timer restarted, so items appear one at a time in queue order. Each item is
 * routed by its runtime type to one of three panels, each created on first use and reused. The
 * constructor, Dispose and ShowNotification hand their work to GUIActionRunner.RunGuiAction.
 */
using System;

using AppUiFramework;
using AppUiFramework.Exceptions;
using AppUiFramework.Threading;
using Codice.LogWrapper;

namespace VcsTray.Vfs.Gui
{
    internal class PlasticFsNotification
    {
        /// <summary>
        /// Polls the queue; stopped while a notification is visible and restarted when it is
        /// closed.
        /// </summary>
        private PlasticDispatcherTimer mNotificationQueueTimer;

        private NotificationWindow mNotificationWindow;
        private LockedItemNotificationPanel mLockedItemNotificationPanel;
        private GenericNotificationPanel mGenericNotificationPanel;
        private OutOfDiskSpaceNotificationPanel mOutOfDiskSpaceNotificationPanel;

        /// <summary>
        /// An item stays in this queue while it is shown; only the close handler removes it.
        /// </summary>
        private readonly ShowNotification.NotificationQueue mNotificationQueue;
        private readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        internal PlasticFsNotification(ShowNotification.NotificationQueue notificationsQueue)
        {
            mNotificationQueue = notificationsQueue;

            // The window and timer are set up inside this delegate, and the Show methods and
            // Dispose check those fields for null before using them.
            GUIActionRunner.RunGuiAction(delegate {

                mNotificationWindow = new NotificationWindow();

                mNotificationWindow.OnNotificationClosed +=
                    NotificationWindow_OnNotificationClosed;

                mNotificationQueueTimer = new PlasticDispatcherTimer(100);

                mEventExceptionsCatcher.SetTickEvent(
                    mNotificationQueueTimer, NotificationQueueTimer_Tick);

                mNotificationQueueTimer.Start();
            });
        }

        /// <summary>
        /// The timer is stopped first so no tick can show a new item during teardown. The close
        /// handler is removed before Close, so whatever Close raises, this handler neither drops a
        /// queue item nor restarts the stopped timer.
        /// </summary>
        internal void Dispose()
        {
            GUIActionRunner.RunGuiAction(delegate {

                if (mNotificationQueueTimer != null)
                {
                    mNotificationQueueTimer.Stop();

                    mEventExceptionsCatcher.UnsetTickEvent(
                        mNotificationQueueTimer, NotificationQueueTimer_Tick);
                }

                if (mLockedItemNotificationPanel != null)
                    mLockedItemNotificationPanel.Dispose();

                if (mGenericNotificationPanel != null)
                    mGenericNotificationPanel.Dispose();

                if (mOutOfDiskSpaceNotificationPanel != null)
                    mOutOfDiskSpaceNotificationPanel.Dispose();

                if (mNotificationWindow != null)
                {
                    mNotificationWindow.OnNotificationClosed -=
                        NotificationWindow_OnNotificationClosed;

                    mNotificationWindow.Close();
                }

            });
        }

        /// <summary>
        /// The item being shown is still the queue head, so it is the one dropped. For a queue
        /// holding A then B: a tick shows A, closing drops A, and the next tick peeks and shows B.
        /// </summary>
        private void NotificationWindow_OnNotificationClosed()
        {
            if (mNotificationQueue == null)
                return;

            mNotificationQueue.DequeueAndDrop();
            mNotificationQueueTimer.Start();
        }

        /// <summary>
        /// Peek, not dequeue: on an empty queue the method returns and the timer keeps polling.
        /// </summary>
        private void NotificationQueueTimer_Tick(object sender, EventArgs e)
        {
            object notification;
            if (!mNotificationQueue.TryPeek(out notification))
                return;

            // Stopping before showing keeps later ticks from showing the same head again while it
            // is on screen.
            mNotificationQueueTimer.Stop();
            ShowNotification(notification);
        }

        public void ShowNotification(object notification)
        {
            GUIActionRunner.RunGuiAction(
                () => ShowNotificationOnGuiThread(notification));
        }

        /// <summary>
        /// Checks run in this order and the first matching type wins; any other type is logged as
        /// an error and nothing is shown.
        /// </summary>
        void ShowNotificationOnGuiThread(object notification)
        {
            LockedItemNotificationPanel.Info lockInfo = notification as LockedItemNotificationPanel.Info;

            if (lockInfo != null)
            {
                ShowLockedItemNotification(lockInfo);
                return;
            }

            OutOfDiskSpaceNotificationPanel.Info outOfDiskSpaceInfo = notification as OutOfDiskSpaceNotificationPanel.Info;

            if (outOfDiskSpaceInfo != null)
            {
                ShowOutOfDiskSpaceNotification(outOfDiskSpaceInfo);
                return;
            }

            GenericNotificationPanel.Info genericNotificationInfo = notification as GenericNotificationPanel.Info;

            if (genericNotificationInfo != null)
            {
                ShowGenericNotification(genericNotificationInfo);
                return;
            }

            mLog.ErrorFormat("Received unknown notification type '{0}'", notification.GetType());
        }

        /// <summary>
        /// Gets the first-use panel, replaces its info, installs it in the window, then shows the
        /// window.
        /// </summary>
        private void ShowLockedItemNotification(LockedItemNotificationPanel.Info notificationInfo)
        {
            if (mNotificationWindow == null)
                return;

            if (mLockedItemNotificationPanel == null)
            {
                mLockedItemNotificationPanel = new LockedItemNotificationPanel();
            }

            mLockedItemNotificationPanel.SetLockItemInfo(notificationInfo);

            mNotificationWindow.SetNotificationPanel(mLockedItemNotificationPanel);
            mNotificationWindow.ShowNotification();
        }

        /// <summary>
        /// Same flow as the locked-item case, using the out-of-disk-space panel.
        /// </summary>
        private void ShowOutOfDiskSpaceNotification(OutOfDiskSpaceNotificationPanel.Info notificationInfo)
        {
            if (mNotificationWindow == null)
                return;

            if (mOutOfDiskSpaceNotificationPanel == null)
            {
                mOutOfDiskSpaceNotificationPanel = new OutOfDiskSpaceNotificationPanel();
            }

            mOutOfDiskSpaceNotificationPanel.SetOutOfDiskSpaceInfo(notificationInfo);

            mNotificationWindow.SetNotificationPanel(mOutOfDiskSpaceNotificationPanel);
            mNotificationWindow.ShowNotification();
        }

        /// <summary>
        /// Same flow again, for generic notifications.
        /// </summary>
        private void ShowGenericNotification(GenericNotificationPanel.Info notificationInfo)
        {
            if (mNotificationWindow == null)
                return;

            if (mGenericNotificationPanel == null)
            {
                mGenericNotificationPanel = new GenericNotificationPanel();
            }

            mGenericNotificationPanel.SetNotificationInfo(notificationInfo);

            mNotificationWindow.SetNotificationPanel(mGenericNotificationPanel);
            mNotificationWindow.ShowNotification();
        }

        private static readonly ILog mLog = LogManager.GetLogger("PlasticFsNotification");
    }
}
