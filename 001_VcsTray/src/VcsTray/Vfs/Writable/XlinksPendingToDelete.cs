using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    // This classes are introduced so we can defer the xlink deletes for the 
    // destination xlinks. That happens when mounts are linked (you have two mounts from the
    // same repository), and one of then is switched.
    // If these defers are not done, the other xlink is affected in its fsnodes
    // cache.
    internal class XlinksPendingToDelete
    {
        /// <summary>
        /// Starts at DateTime.MinValue so the first timer check, 5 s later, sees an old time and
        /// removes the entry unless Contains touched it meanwhile.
        /// </summary>
        internal void Register(
            Node xlinkNode)
        {
            ulong xlinkNodeId = xlinkNode.GetNodeId();

            // use the old time to make future reads happen
            mLastDeleteUtcTimeByXlinkNodeId[xlinkNodeId] = DateTime.MinValue;

            DeleteXlinkWhenDeletionOver(xlinkNodeId, mLastDeleteUtcTimeByXlinkNodeId);
        }

        internal void Unregister(Node xlinkNode)
        {
            ulong xlinkNodeId = xlinkNode.GetNodeId();
            mLastDeleteUtcTimeByXlinkNodeId.TryRemove(xlinkNodeId, out _);
        }

        /// <summary>
        /// Each hit stamps the current time, which extends the deferral by another 5 s.
        /// </summary>
        internal bool Contains(Node xlinkNode)
        {
            ulong xlinkNodeId = xlinkNode.GetNodeId();

            if (!mLastDeleteUtcTimeByXlinkNodeId.TryGetValue(xlinkNodeId, out var _))
                return false; // not found

            mLastDeleteUtcTimeByXlinkNodeId[xlinkNodeId] = DateTime.UtcNow;
            return true; // still deleting
        }

        private static void DeleteXlinkWhenDeletionOver(
            ulong xlinkNodeId,
            ConcurrentDictionary<ulong, DateTime> lastDeleteUtcTimeByXlinkNodeId)
        {
            // 5 secs delay keeping notes about (#64680@br:/main)

            Task.Delay(NODE_LAST_DELETE_DELAY).ContinueWith(t =>
            {
                if (!lastDeleteUtcTimeByXlinkNodeId.TryGetValue(xlinkNodeId, out DateTime lastTime))
                    return;

                // Removes only if the timestamp is unchanged since it was read. A concurrent
                // Contains refresh makes the removal fail and the wait is rescheduled.
                if (DateTime.UtcNow.Subtract(lastTime).TotalMilliseconds > NODE_LAST_DELETE_DELAY)
                {
                    if(RemoveIfValueNotChanged(xlinkNodeId, lastTime, lastDeleteUtcTimeByXlinkNodeId))
                        return;
                }

                DeleteXlinkWhenDeletionOver(xlinkNodeId, lastDeleteUtcTimeByXlinkNodeId);
            });
        }

        private static bool RemoveIfValueNotChanged(
            ulong xlinkNodeId,
            DateTime lastTime,
            ConcurrentDictionary<ulong, DateTime> lastDeleteUtcTimeByXlinkNodeId)
        {
            // The ICollection Remove on a ConcurrentDictionary removes the entry only when both
            // key and value match, atomically.
            return ((System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<ulong, DateTime>>)
                lastDeleteUtcTimeByXlinkNodeId).Remove(
                new System.Collections.Generic.KeyValuePair<ulong, DateTime>(
                    xlinkNodeId, lastTime));
        }

        const int NODE_LAST_DELETE_DELAY = 5000;

        readonly ConcurrentDictionary<ulong, DateTime> mLastDeleteUtcTimeByXlinkNodeId
            = new ConcurrentDictionary<ulong, DateTime>();
    }
}
