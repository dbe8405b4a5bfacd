/*
 * Immutable outcome of the pending-changes check before a switch: whether the operation may go
 * ahead, whether pending changes go with it, and the shelveset id that carries them. Both shared
 * instances use -1 as the shelveset id and never bring changes. Only SwitchAllowedBringingChanges
 * sets the bring flag, and the private constructor allows no other way to build one.
 */
namespace Codice.Client.BaseCommands
{
    public class PendingChangesBeforeSwitchResult
    {
        public static readonly PendingChangesBeforeSwitchResult SwitchAllowed =
            new PendingChangesBeforeSwitchResult(true, false, -1);

        public static readonly PendingChangesBeforeSwitchResult SwitchNotAllowed =
            new PendingChangesBeforeSwitchResult(false, false, -1);

        public bool IsOperationAllowed { get { return mIsOperationAllowed; } }
        public bool BringPendingChanges { get { return mBringPendingChanges; } }
        public long ShelvesetId { get { return mShelvesetId; } }

        public static PendingChangesBeforeSwitchResult SwitchAllowedBringingChanges(
            long shelvesetId)
        {
            return new PendingChangesBeforeSwitchResult(
                true, true, shelvesetId);
        }

        private PendingChangesBeforeSwitchResult(
            bool isOperationAllowed, bool bringPendingChanges, long shelvesetId)
        {
            mIsOperationAllowed = isOperationAllowed;
            mBringPendingChanges = bringPendingChanges;
            mShelvesetId = shelvesetId;
        }

        readonly bool mIsOperationAllowed;
        readonly bool mBringPendingChanges;
        readonly long mShelvesetId;
    }
}
