/*
 * Tries to lock an item for exclusive checkout. It returns true on success; on any exception it
 * logs the error, notifies the user and returns false.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.LogWrapper;

namespace VcsTray.Vfs.Writable
{
    internal static class TryGetExclusiveCheckout
    {
        internal static bool Try(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            RevisionInfo revInfo,
            string cmPath,
            BranchInfo coBranch,
            ILockItem lockItem,
            IShowNotification showNotification)
        {
            try
            {
                lockItem.Lock(wkInfo, mount, revInfo, cmPath, coBranch);
                return true;
            }
            catch (System.Exception e)
            {
                mLog.ErrorFormat(
                    "Could not get exclusive checkout for item '{0}': {1}",
                    cmPath, e.Message);

                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat("StackTrace:{0}{1}", System.Environment.NewLine, e.StackTrace);

                // An item that is already locked gets its own notification. The first exception
                // argument is passed through RemoveWkIdFromWkName and written back at index 0, and
                // ExtractSeidInfoFromLockMessage then reads it from there.
                if (e is CmException cmException && cmException.KeyMessage == "ITEMS_ALREADY_LOCKED")
                {
                    cmException.GetExceptionArguments()[0] = Codice.CM.WorkspaceServer.Lock.ItemsLocker.RemoveWkIdFromWkName((string)cmException.GetExceptionArguments()[0]);
                    showNotification.ShowLockedItemNotification(
                        wkInfo,
                        cmPath,
                        Codice.CM.WorkspaceServer.Lock.ItemsLocker.ExtractSeidInfoFromLockMessage((string)cmException.GetExceptionArguments()[0]));

                    return false;
                }

                // Any other failure shows a generic error that names the item path and the
                // exception message.
                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantCheckoutItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantCheckoutItemUnexpectedErrorNotificationMessage,
                        cmPath, e.Message));

                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
