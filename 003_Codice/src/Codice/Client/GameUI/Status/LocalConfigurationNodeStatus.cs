/*
 * Holds the state of one workspace node as a set of flag bits, starting from the value given to
 * the constructor. The internal setters only OR more flags in and keep the unresolved xlink or
 * lock owner that goes with them. Each public Is property tests one flag through IsStatusSet.
 */
using System;

using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;

namespace Codice.Client.GameUI.Status
{
    public class LocalConfigurationNodeStatus
    {
        public bool IsCheckedOut { get { return IsStatusSet(Statuses.CheckedOut); } }
        public bool IsChanged { get { return IsStatusSet(Statuses.Changed); } }
        public bool IsOutOfDate { get { return IsStatusSet(Statuses.OutOfDate); } }
        public bool IsDeletedOnServer { get { return IsStatusSet(Statuses.DeletedOnServer); } }
        public bool IsLocked { get { return IsStatusSet(Statuses.Locked); } }
        public bool IsRetained { get { return IsStatusSet(Statuses.Retained); } }
        public bool IsCopied { get { return IsStatusSet(Statuses.Copied); } }
        public bool IsReplaced { get { return IsStatusSet(Statuses.Replaced); } }
        public bool IsUnderUnresolvedXlink { get { return IsStatusSet(
            Statuses.UnderUnresolvedXlink); } }
        public bool IsNotOnDisk { get { return IsStatusSet(Statuses.NotOnDisk); } }
        public bool IsAdded { get { return IsStatusSet(Statuses.Added); } }
        public bool IsIgnored { get { return IsStatusSet(Statuses.Ignored); } }
        public bool IsCannotMerge { get { return IsStatusSet(Statuses.CannotMerge); } }

        /// <summary>
        /// Stays null until AddLockInfo has been called, which happens for both held and retained
        /// locks.
        /// </summary>
        public string LockOwnerName { get { return mLockOwnerName; } }
        /// <summary>
        /// Stays null until SetUnresolvedXlink has been called.
        /// </summary>
        public ClientXlink UnresolvedXlink { get { return mUnresolvedXlink; } }

        /// <summary>
        /// Each member is a separate bit, so several statuses combine in one value; for example
        /// Changed | Locked is 2 + 4 = 6.
        /// </summary>
        [Flags]
        internal enum Statuses
        {
            None                 = 0,
            CheckedOut           = 1 << 0,
            Changed              = 1 << 1,
            Locked               = 1 << 2,
            OutOfDate            = 1 << 3,
            UnderUnresolvedXlink = 1 << 4,
            DeletedOnServer      = 1 << 5,
            Copied               = 1 << 6,
            Replaced             = 1 << 7,
            NotOnDisk            = 1 << 8,
            Added                = 1 << 9,
            Ignored              = 1 << 10,
            CannotMerge          = 1 << 11,
            Retained             = 1 << 12,
        }

        internal LocalConfigurationNodeStatus(Statuses status)
        {
            mStatus = status;
        }

        /// <summary>
        /// Sets the flag and stores the xlink together, so the flag is always set whenever an xlink
        /// is stored.
        /// </summary>
        internal void SetUnresolvedXlink(ClientXlink unresolvedXlink)
        {
            mStatus |= Statuses.UnderUnresolvedXlink;
            mUnresolvedXlink = unresolvedXlink;
        }

        internal void AddLockInfo(LockInfo.LockStatus lockStatus, string lockOwnerName)
        {
            // Only a held lock sets Locked; every other lock status sets Retained, and the owner
            // name is kept either way.
            mStatus |= ((lockStatus == LockInfo.LockStatus.Locked) ?
                Statuses.Locked : Statuses.Retained);
            mLockOwnerName = lockOwnerName;
        }

        internal void SetCannotMerge()
        {
            mStatus |= Statuses.CannotMerge;
        }


        /// <summary>
        /// True only when every bit of the argument is set. With mStatus 6 (Changed | Locked),
        /// Locked gives 6 &amp; 4 = 4, which is true, and OutOfDate gives 6 &amp; 8 = 0, which is
        /// false.
        /// </summary>
        bool IsStatusSet(Statuses status)
        {
            return (mStatus & status) == status;
        }

        /// <summary>
        /// No member clears a bit, so once a flag is set it stays set for the life of the object.
        /// </summary>
        Statuses mStatus;
        ClientXlink mUnresolvedXlink;
        string mLockOwnerName;
    }
}
