/*
 * Narrows lock items to those whose cm path the lock rule's file filter accepts, keeping their
 * input order; an empty input gives an empty list.
 */
using Codice.CM.Common;
using Codice.CM.Common.Lock;
using System.Collections.Generic;

namespace Codice.CM.WorkspaceServer.Lock
{
    internal static class LockItemsFilterer
    {
        internal static List<ExtendedLockRepItem> FilterByPath(
            LockRule rule, ICollection<ExtendedLockRepItem> locks)
        {
            List<ExtendedLockRepItem> finalItems = new List<ExtendedLockRepItem>();

            LockedFilesFilter fileFilter = new LockedFilesFilter(rule.Rules);

            foreach (ExtendedLockRepItem item in locks)
            {
                if (fileFilter.IsLockable(item.CmPath))
                    finalItems.Add(item);
            }

            return finalItems;
        }
    }
}
