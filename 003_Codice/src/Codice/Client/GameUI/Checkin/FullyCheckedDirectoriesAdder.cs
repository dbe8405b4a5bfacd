/*
 * Adds the directories created by a checkin to the workspace's stored list of fully checked
 * directories. Each entry pairs a mount id with the item id that the result finder reports for the
 * new directory. Nothing is stored when there are no new items, when the full-update flag is
 * enabled for the workspace, or when no directory resolves to a result. Otherwise the stored list
 * is loaded, extended and saved back.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.WorkspaceServer.DataStore.Configuration;
using Codice.Client.Commands.Tree;

namespace Codice.Client.GameUI.Checkin
{
    public static class FullyCheckedDirectoriesAdder
    {
        public static void SaveNewDirectories(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            IList<TreeChangedNode> newItems, IResultFinder resultFinder)
        {
            if (newItems == null || newItems.Count == 0)
                return;

            if (FullUpdateFlagStorage.IsEnabled(wkInfo))
                return;

            List<FullyCheckedDirectory> newDirs = new List<FullyCheckedDirectory>();

            foreach(TreeChangedNode node in newItems)
            {
                if (!node.IsDirectory())
                    continue;

                // An xlinked directory is stored under a mount id built from the xlink GUID and
                // the parent mount, using the item id of the xlink's result revision.
                if (node.Xlinked)
                {
                    RevisionInfo xLinkRevision;
                    if (!resultFinder.TryGetXlinkResultRevision(
                        node.Xlink.GUID, out xLinkRevision))
                    {
                        continue;
                    }

                    newDirs.Add(new FullyCheckedDirectory(
                        MountPointId.BuildForXlink(
                            node.Xlink.GUID,
                            mountId),
                        xLinkRevision.ItemId));
                    continue;
                }

                if (node.RevInfo == null)
                    continue;

                RevisionInfo revInfo;
                // The local item id is looked up in the result; directories with no result
                // revision are skipped.
                if (!resultFinder.TryGetResultRevision(node.RevInfo.ItemId, out revInfo))
                    continue;

                newDirs.Add(new FullyCheckedDirectory(
                    mountId,
                    revInfo.ItemId));
            }

            if (newDirs.Count == 0)
                return;

            List<FullyCheckedDirectory> fullyChecked =
                FullyCheckedDirectoriesStorage.Load(wkInfo);

            // New entries are appended to the stored list as they are, with no duplicate check
            // here.
            fullyChecked.AddRange(newDirs);

            FullyCheckedDirectoriesStorage.Save(wkInfo, fullyChecked);
        }
    }
}
