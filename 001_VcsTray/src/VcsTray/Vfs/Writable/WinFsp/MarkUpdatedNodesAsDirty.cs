/*
 * Turns updated and cleaned-up tree nodes into one batch of change records and sends it to
 * NotifyEventsWinFsp. Each node's path is resolved through the parents cache. Updated nodes become
 * Changed records and come first, followed by cleanup nodes as Created records. When both lists
 * are empty, nothing is sent.
 */
using System.Collections.Generic;

using VcsTray.Vfs.Writable;
using VcsTray.Vfs.Writable.Tree;
using VcsTray.Vfs.Writable.WkTree;

namespace VcsTray.Vfs.Writable.WinFsp
{
    internal class MarkUpdatedNodesAsDirty : IMarkUpdatedNodesAsDirty
    {
        internal MarkUpdatedNodesAsDirty(NotifyEventsWinFsp notifyEventsWinFsp)
        {
            mNotifyEventsWinFsp = notifyEventsWinFsp;
        }

        void IMarkUpdatedNodesAsDirty.Update(
            List<Node> nodesToUpdate,
            List<Node> nodesToCleanup,
            Dictionary<Node, Node> parentsCache)
        {
            // Sized for exactly one record per node, since each node adds a single record.
            List<NotifyData> notifyData = new List<NotifyData>(
                nodesToUpdate.Count + nodesToCleanup.Count);

            foreach (Node node in nodesToUpdate)
            {
                string relativePath = GetFixedRelativePath(
                    GetNodePathFromParentCache.GetNodePath(node, parentsCache));

                notifyData.Add(new NotifyData(
                    relativePath,
                    NotifyType.Changed,
                    node.IsDirectory()));
            }

            foreach (Node node in nodesToCleanup)
            {
                string relativePath = GetFixedRelativePath(
                    GetNodePathFromParentCache.GetNodePath(node, parentsCache));

                notifyData.Add(new NotifyData(
                    relativePath,
                    NotifyType.Created,
                    node.IsDirectory()));
            }

            if (notifyData.Count > 0)
                mNotifyEventsWinFsp.Notify(notifyData);
        }

        /// <summary>
        /// Drops one leading separator after conversion, because NotifyEventsWinFsp prepends one. A
        /// converted \a\b becomes a\b, which then reaches the host as \a\b rather than \\a\b.
        /// </summary>
        static string GetFixedRelativePath(string path)
        {
            path = ConvertToWindowsPath.FromCmPath(path);

            if (path.StartsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                return path.Substring(1);

            return path;
        }

        readonly NotifyEventsWinFsp mNotifyEventsWinFsp;
    }
}
