/*
 * Encodes fully checked directories compactly: first a table of the mount points they use, then
 * each directory as a short index into that table plus its item id. Each mount row stores its
 * parent's row index (-1 for a root) and its GUID, so the reader rebuilds mounts row by row, and
 * each parent must come before its children. A null list and an empty list are told apart by the
 * leading 16-bit mount count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common.Partial;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class SerializeFullyCheckedDirectories
    {
        /// <summary>
        /// Leading count for a null list. An empty list writes 0 instead, and in both cases nothing
        /// follows.
        /// </summary>
        const short NULL_LIST = -1;

        public static void Serialize(
            List<FullyCheckedDirectory> fullyCheckedDirectories,
            PlasticBinaryWriter writer)
        {
            if (fullyCheckedDirectories == null)
            {
                writer.WriteInt16(NULL_LIST);
                return;
            }

            if (fullyCheckedDirectories.Count == 0)
            {
                writer.WriteInt16(0);
                return;
            }

            Dictionary<MountPointId, short> mountIndex =
                SerializeMountIndex(fullyCheckedDirectories, writer);

            SerializeDirectories(fullyCheckedDirectories, mountIndex, writer);
        }

        public static List<FullyCheckedDirectory> Deserialize(PlasticBinaryReader reader)
        {
            short mountsCount = reader.ReadInt16();

            if (mountsCount == NULL_LIST)
                return null;

            if (mountsCount == 0)
                return new List<FullyCheckedDirectory>(0);

            MountPointId[] mountIndex = DeserializeMountsIndex(mountsCount, reader);
            return DeserializeDirectories(reader, mountIndex);
        }

        static Dictionary<MountPointId, short> SerializeMountIndex(
            List<FullyCheckedDirectory> fullyCheckedDirectories,
            PlasticBinaryWriter writer)
        {
            // The row order must put each parent before its children, because the parent's index
            // is looked up in mountIndex while the child is written. The count is written as a
            // short. Example: sorted [root R, xlink X under R] gives the rows (-1, R) and (0, X).
            List<MountPointId> mountIdsSorted =
                GetRelatedMountIdsToFullyCheckedDirectories.GetSorted(fullyCheckedDirectories);

            writer.WriteInt16((short)mountIdsSorted.Count);

            Dictionary<MountPointId, short> mountIndex =
                new Dictionary<MountPointId, short>(mountIdsSorted.Count);

            for (short i = 0; i < mountIdsSorted.Count; i++)
            {
                MountPointId mountId = mountIdsSorted[i];
                mountIndex[mountId] = i;
                writer.WriteInt16(mountId.IsRoot ? (short)-1 : mountIndex[mountId.Parent]);
                SerializedObjectManager.SerializeGUID(mountId.Id, writer);
            }

            return mountIndex;
        }

        static MountPointId[] DeserializeMountsIndex(
            short mountsCount, PlasticBinaryReader reader)
        {
            MountPointId[] ret = new MountPointId[mountsCount];

            for (int i = 0; i < mountsCount; i++)
            {
                short parentIndex = reader.ReadInt16();
                Guid data = SerializedObjectManager.DeserializeGUID(reader);

                // ret[parentIndex] is already built, because the parents come first in the written
                // order.
                ret[i] = parentIndex == -1 ?
                    MountPointId.BuildRootFromSerialization(data) :
                    MountPointId.BuildForXlink(data, ret[parentIndex]);
            }

            return ret;
        }

        static void SerializeDirectories(
            List<FullyCheckedDirectory> fullyCheckedDirectories,
            Dictionary<MountPointId, short> mountIndex,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt32(fullyCheckedDirectories.Count);

            foreach (FullyCheckedDirectory fullyChecked in fullyCheckedDirectories)
            {
                // In the example, a directory in X with item 42 is written as (1, 42).
                writer.WriteInt16(mountIndex[fullyChecked.MountId]);
                writer.WriteInt64(fullyChecked.ItemId);
            }
        }

        static List<FullyCheckedDirectory> DeserializeDirectories(
            PlasticBinaryReader reader, MountPointId[] mountIndex)
        {
            int fullyCheckedCount = reader.ReadInt32();
            List<FullyCheckedDirectory> ret = 
                new List<FullyCheckedDirectory>();

            for (int i = 0; i < fullyCheckedCount; i++)
            {
                // C# evaluates arguments left to right, so the mount index is read before the item
                // id, matching the writer.
                ret.Add(new FullyCheckedDirectory(
                    mountIndex[reader.ReadInt16()],
                    reader.ReadInt64()));
            }

            return ret;
        }
    }
}
