/*
 * Contract for locating workspace items by id within a mount: validating cm paths, getting an
 * item's cm path, checking load state and checking containment under a folder. Item and folder ids
 * are typed as object, so the interface fixes no id representation. Mounts are given either as a
 * MountPointId or as a MountPointWithPath, depending on the call.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.Commands
{
    public interface IWorkspaceItemFinder
    {
        bool IsValidCmPathForItem(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            string itemCmPath,
            object itemId);

        string GetItemCmPath(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            object itemId);

        /// <summary>
        /// Batch form that answers for a list of ids with a List of booleans.
        /// </summary>
        List<bool> AreItemsLoadedOnMountId(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            List<object> itemIds);

        /// <summary>
        /// Takes cm paths and item ids as two separate lists and returns a list of strings.
        /// </summary>
        List<string> GetValidCmPathsForItems(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            List<string> itemCmPaths,
            List<object> itemIds);

        /// <summary>
        /// Single-item load checks: one by MountPointId, the next by MountPointWithPath.
        /// </summary>
        bool IsItemLoadedOnMountId(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            object itemId);

        bool IsItemLoaded(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            object itemId);

        /// <summary>
        /// Takes only the workspace, with no mount or item.
        /// </summary>
        void InvalidateItemFinder(
            WorkspaceInfo wkInfo);

        bool IsItemUnderFolder(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            string itemCmPath,
            object itemId,
            object folderId);
    }
}
