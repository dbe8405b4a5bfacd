/*
 * Three lookup contracts: one resolves an item's repository path within a mount, one queries head
 * tree nodes by item id and path, and one updates or removes those nodes. The updater can record a
 * node with or without its parent item id. GetItemNode takes the path as a ReadOnlySpan<char>, so
 * callers can pass a slice of a longer path without allocating a new string.
 */
using System;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public interface ILocalCmPathResolver
    {
        string GetItemCmPath(
            MountPointId mountId,
            object itemId);
    }

    public interface IHeadNodeFinder
    {
        bool ContainsItem(
            object itemId,
            string cmPath);

        bool IsItemUnderFolder(object itemId, object folderItemId);

        TreeNode GetItemNode(
            object itemId,
            ReadOnlySpan<char> cmPath);
    }

    public interface IHeadNodeFinderUpdater
    {
        void UpdateItem(object itemId, TreeNode node);

        void UpdateItem(object parentItemId, object itemId, TreeNode node);

        void RemoveItem(object itemId);
    }
}
