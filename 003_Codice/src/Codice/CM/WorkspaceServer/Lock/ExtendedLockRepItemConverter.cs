/*
 * Converts extended lock items into the plain LockRepItem form used by the older lock call, and
 * detects copied items, whose copy revision that conversion drops.
 */
namespace Codice.CM.WorkspaceServer.Lock
{
    using System.Collections.Generic;

    using Codice.CM.Common;

    public static class ExtendedLockRepItemConverter
    {
        /// <summary>
        /// A CopiedRevId of -1 marks a non-copied item; any other value returns true. An empty list
        /// returns false.
        /// </summary>
        public static bool ContainsCopiedItems(IList<ExtendedLockRepItem> items)
        {
            foreach (ExtendedLockRepItem lockRepItem in items)
            {
                if (lockRepItem.CopiedRevId != -1L)
                    return true;
            }

            return false;
        }

        public static LockRepSource ConvertExtendedLockRepSourceToLockRepSource(
            ExtendedLockRepSource lockSource)
        {
            LockRepSource lockRepSource = new LockRepSource();
            lockRepSource.BranchId = lockSource.BranchId;
            lockRepSource.WorkspaceName = lockSource.WorkspaceName;
            lockRepSource.LockItems = ConvertExtendedLockRepItemToLockRepItem(
                lockSource.LockItems);
            return lockRepSource;
        }

        internal static LockRepItem[] ConvertExtendedLockRepItemToLockRepItem(
            IList<ExtendedLockRepItem> items)
        {
            LockRepItem[] lockRepItems = new LockRepItem[items.Count];
            // A single RevisionInfo is overwritten on each iteration. Only ItemId and LoadedRevId
            // are carried into each LockRepItem, together with the CmPath; CopiedRevId is not.
            RevisionInfo revInfo = new RevisionInfo();

            for (int i = 0; i < items.Count; i++)
            {
                ExtendedLockRepItem item = items[i];

                revInfo.ItemId = item.ItemId;
                revInfo.Id = item.LoadedRevId;
                lockRepItems[i] = new LockRepItem(revInfo, item.CmPath);
            }

            return lockRepItems;
        }
    }
}
