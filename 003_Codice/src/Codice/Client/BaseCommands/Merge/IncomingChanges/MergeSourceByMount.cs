/*
 * Maps each mount reached by a merge to the merge source data used for it. Build records the root
 * mount from the top merge source. It then walks the writable xlink conflicts of the result
 * recursively, adding one entry per xlink conflict under a mount id built from the xlink GUID and
 * the parent mount's id. Cloaked info is passed down the walk, so each mount's value is derived
 * from its parent's. Get reads the entries afterwards.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Merge;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;

namespace Codice.Client.BaseCommands.Merge.IncomingChanges
{
    public class MergeSourceByMount
    {
        public class Data
        {
            public RepositoryInfo RepInfo;
            public Xlink Xlink;
            public long SourceChangesetId;
            public long DestinationChangesetId;
            public long DestinationBranchId;
            public MergeCloakedInfo CloakedInfo;
        }

        public static MergeSourceByMount Build(MountPointId mountId, MergeSource mergeSource, MergeResult mergeResult)
        {
            MergeSourceByMount sourcesByMount = new MergeSourceByMount();
            sourcesByMount.mMounts.Add(mountId, new Data
            {
                RepInfo = mergeSource.repInfo,
                SourceChangesetId = mergeSource.srcCsetId,
                DestinationChangesetId = mergeSource.dstCsetId,
                DestinationBranchId = mergeSource.dstBrId,
                CloakedInfo = mergeSource.CloakedInfo
            });

            // Without result conflicts, only the root entry exists.
            if (mergeResult == null || mergeResult.ResultConflicts == null)
                return sourcesByMount;

            WalkXlinks(
                mountId, mergeResult.ResultConflicts.WritableXlinkConflicts, sourcesByMount.mMounts, mergeSource.CloakedInfo);

            return sourcesByMount;
        }

        public Data Get(MountPointId mountId)
        {
            Data data;
            // An unknown mount gives null instead of throwing.
            if (!mMounts.TryGetValue(mountId, out data))
                return null;

            return data;
        }

        static void WalkXlinks(
            MountPointId parentMountId,
            Codice.CM.Common.Serialization.MergeConflictArray xlinkConflicst,
            Dictionary<MountPointId, Data> mounts,
            MergeCloakedInfo parentCloakedInfo)
        {
            foreach (ClientWritableXlinkConflict xlinkConflict in xlinkConflicst)
            {
                MountPointId childMountId = MountPointId.BuildForXlink(
                    GetXlinkIdFromConflict(xlinkConflict), parentMountId);

                // Derived from the parent mount's cloaked info; at the first level that is the top
                // merge source's.
                MergeCloakedInfo mountCloakedInfo = WritableXlinkConflictResolver.GetMountCloakedInfo(
                    xlinkConflict, parentCloakedInfo);

                // Add throws if two xlink conflicts produce the same mount id. The recorded xlink
                // is always the source side, while the id follows GetXlinkIdFromConflict.
                mounts.Add(childMountId, new Data
                {
                    RepInfo = xlinkConflict.XlinkMergeSource.repInfo,
                    SourceChangesetId = xlinkConflict.XlinkMergeSource.srcCsetId,
                    DestinationChangesetId = xlinkConflict.XlinkMergeSource.dstCsetId,
                    DestinationBranchId = xlinkConflict.XlinkMergeSource.dstBrId,
                    Xlink = xlinkConflict.Src.Xlink,
                    CloakedInfo = mountCloakedInfo
                });

                // Conflicts without nested result conflicts end the descent at this level.
                if (xlinkConflict.XlinkMergeResult == null || xlinkConflict.XlinkMergeResult.ResultConflicts == null)
                    continue;

                WalkXlinks(
                    childMountId, xlinkConflict.XlinkMergeResult.ResultConflicts.WritableXlinkConflicts, mounts, mountCloakedInfo);
            }
        }

        static System.Guid GetXlinkIdFromConflict(WritableXlinkConflict wXlinkConflict)
        {
            return wXlinkConflict.IsCopyMerge ? wXlinkConflict.Src.Xlink.GUID : wXlinkConflict.Dst.Xlink.GUID;
        }

        /// <summary>
        /// Filled only by Build and its walk; each instance starts empty.
        /// </summary>
        private Dictionary<MountPointId, Data> mMounts =
            new Dictionary<MountPointId, Data>();
    }
}
