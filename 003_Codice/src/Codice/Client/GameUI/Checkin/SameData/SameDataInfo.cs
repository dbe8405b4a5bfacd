/*
 * Collects, per mount, the changes that were filtered out, so that later steps can look up their
 * checkin data and their original checked-out revisions. SameDataInfo creates a MountSameDataInfo
 * for a mount the first time one of its changes is added. Entries are keyed by item id or by xlink
 * GUID, the cm paths of filtered files are recorded, and lookups by mount and id are answered.
 * MountSameDataInfoReversePathComparer orders mounts by descending cm path, and
 * WorkspaceFileLocaInfoFinder reads a change's local hash from the workspace tree.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Checkin.Partial.SameData;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.Common;
using Codice.Client.Common.GameUI.Checkin;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Common.Tree;

namespace Codice.Client.GameUI.Checkin.SameData
{
    internal class MountSameDataInfo
    {
        internal readonly MountPointId MountId;
        internal readonly string MountCmPath;
        /// <summary>
        /// Holds the checked-out revisions of filtered changes, keyed by their revision item id.
        /// </summary>
        internal readonly IResultFinder OriginalRevisions = new ResultFinder();
        /// <summary>
        /// Keys are either a long item id or an xlink Guid, both boxed as object. A value is null
        /// when the node's CheckinData was not a GameUICheckinItemData.
        /// </summary>
        internal readonly Dictionary<object, GameUICheckinItemData> FilteredChanges =
            new Dictionary<object, GameUICheckinItemData>();
        /// <summary>
        /// Only files are listed here, since directories are skipped when changes are added.
        /// </summary>
        internal readonly IList<string> FilteredFilesCmPaths = new List<string>();

        internal MountSameDataInfo(MountPointId mountId, string mountCmPath)
        {
            MountId = mountId;
            MountCmPath = mountCmPath;
        }
    }

    internal class MountSameDataInfoReversePathComparer : IComparer<MountSameDataInfo>
    {
        public MountSameDataInfoReversePathComparer(StringComparer pathComparer)
        {
            mPathComparer = pathComparer;
        }

        public int Compare(MountSameDataInfo x, MountSameDataInfo y)
        {
            // Negating the result sorts in descending order; with an ordinal comparer "/a/b" comes
            // before "/a", so deeper mount paths come first.
            return -mPathComparer.Compare(x.MountCmPath, y.MountCmPath);
        }

        StringComparer mPathComparer;
    }

    internal class SameDataInfo : IChangesFinder, ISameDataInfoFiller<TreeChangedNode>
    {
        /// <summary>
        /// Becomes true once any change has been filtered, because mount entries are created only
        /// when changes are added.
        /// </summary>
        public bool HasSameData { get { return mSameDataInfoByMount.Count > 0; } }

        public void AddFilteredChange(MountPointId mountId, long itemId, TreeChangedNode chg)
        {
            AddFilteredNode(mountId, itemId, chg);

            // Only checked-out changes record their original revision, in addition to the filtered
            // node.
            if (!chg.CheckedOut)
                return;

            AddOriginalCheckedOutRevision(mountId, chg);
        }

        public void AddFilteredXlinkChange(
            MountPointId mountId, Guid xlinkId, TreeChangedNode chg)
        {
            AddFilteredNode(mountId, xlinkId, chg);
        }

        /// <summary>
        /// Returns null when the mount or the id is unknown, or when the stored value itself is
        /// null.
        /// </summary>
        public CheckinItemData GetCiData(MountPointId mountId, object itemId)
        {
            MountSameDataInfo mountSameData;
            if (!mSameDataInfoByMount.TryGetValue(mountId, out mountSameData))
                return null;

            GameUICheckinItemData checkinData;
            if (mountSameData.FilteredChanges.TryGetValue(itemId, out checkinData))
                return checkinData;

            return null;
        }

        public bool IsItemChanged(MountPointId mountId, object itemId)
        {
            MountSameDataInfo mountSameData;
            if (!mSameDataInfoByMount.TryGetValue(mountId, out mountSameData))
                return false;

            return mountSameData.FilteredChanges.ContainsKey(itemId);
        }

        internal List<MountSameDataInfo> GetMountsWithSameData()
        {
            return new List<MountSameDataInfo>(mSameDataInfoByMount.Values);
        }

        internal IList<string> GetFilteredCmPaths()
        {
            List<string> finalFilteredItems = new List<string>();
            foreach (MountSameDataInfo mountSameData in mSameDataInfoByMount.Values)
                finalFilteredItems.AddRange(mountSameData.FilteredFilesCmPaths);

            return finalFilteredItems;
        }

        void AddFilteredNode(MountPointId mountId, object itemId, TreeChangedNode chg)
        {
            MountSameDataInfo mountSameData;
            if (!mSameDataInfoByMount.TryGetValue(mountId, out mountSameData))
                mountSameData = AddSameDataInfo(mountId, chg);

            // Dictionary.Add throws if the same id is filtered twice for one mount.
            mountSameData.FilteredChanges.Add(
                itemId, chg.CheckinData as GameUICheckinItemData);

            if (chg.IsDirectory())
                return;

            mountSameData.FilteredFilesCmPaths.Add(chg.GetCmPath());
        }

        void AddOriginalCheckedOutRevision(MountPointId mountId, TreeChangedNode chg)
        {
            MountSameDataInfo mountSameData;
            if (!mSameDataInfoByMount.TryGetValue(mountId, out mountSameData))
                mountSameData = AddSameDataInfo(mountId, chg);

            mountSameData.OriginalRevisions.UpdateResultRevision(
                chg.RevInfo.ItemId, chg.RevInfo);
        }

        MountSameDataInfo AddSameDataInfo(MountPointId mountId, TreeChangedNode chg)
        {
            string mountPath = GetMountCmPath(mountId, chg);

            MountSameDataInfo mountSameData =
                new MountSameDataInfo(mountId, mountPath);
            mSameDataInfoByMount.Add(mountId, mountSameData);
            return mountSameData;
        }

        string GetMountCmPath(MountPointId mountId, TreeChangedNode chg)
        {
            // The root mount maps to "/". For any other mount, the parents are walked up to the
            // mount point root, and the method throws if no such root is reached.
            if (mountId.IsRoot)
                return "/";

            // The starting node is kept for the error message, because the loop overwrites chg.
            TreeChangedNode childChg = chg;

            while (chg != null)
            {
                if (TreeChangedMountPointResolver.IsMountPointRoot(mountId, chg))
                    return chg.GetCmPath();

                chg = chg.Parent;
            }

            throw new NotSupportedException(string.Format(
                "The node {0} is not under mount {1}", childChg.GetCmPath(), mountId));
        }

        Dictionary<MountPointId, MountSameDataInfo> mSameDataInfoByMount =
            new Dictionary<MountPointId, MountSameDataInfo>();
    }

    internal class WorkspaceFileLocaInfoFinder : IGetDownloadedContentHash<TreeChangedNode>
    {
        internal WorkspaceFileLocaInfoFinder(
            WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
            mTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
        }

        /// <summary>
        /// Returns false with HashInfo.Empty when the workspace tree has no node, or no local info,
        /// for the change's client path; otherwise it returns the local hash.
        /// </summary>
        bool IGetDownloadedContentHash<TreeChangedNode>.TryGet(TreeChangedNode chg, out HashInfo downloadedContentHash)
        {
            string wkPath = chg.GetClientPath(mWkInfo.ClientPath);

            Commands.WkTree.WorkspaceTreeNode wkNode = mTreeHandler.GetWorkspaceTree(
                mWkInfo,
                wkPath,
                false);

            if (wkNode == null ||
                wkNode.LocalInfo == null)
            {
                downloadedContentHash = HashInfo.Empty;
                return false;
            }

            downloadedContentHash = wkNode.LocalInfo.Hash;
            return true;
        }

        readonly WorkspaceInfo mWkInfo;
        readonly IWorkspaceTreeHandler mTreeHandler;
    }
}
