/*
 * Writes and reads a mount point id as a UInt16 count followed by the GUID chain from the root
 * down. Serialize walks Parent links from the given id upward and reverses them with a stack.
 * Deserialize rebuilds the root from the first GUID and wraps each later GUID as an xlink child of
 * the id built so far.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;

namespace Codice.CM.WorkspaceServer
{
    public static class MountPointIdSerializer
    {
        public static MountPointId Deserialize(PlasticBinaryReader reader)
        {
            UInt16 numberOfGuids = reader.ReadUInt16();

            // A count of 0 stands for a null mount id.
            if (numberOfGuids == 0)
                return null;

            var mountId = MountPointId.BuildRootFromSerialization(
                SerializedObjectManager.DeserializeGUID(reader));

            for (int i = 1; i < numberOfGuids; ++i)
            {
                mountId = MountPointId.BuildForXlink(
                    SerializedObjectManager.DeserializeGUID(reader), mountId);
            }

            return mountId;
        }

        public static void Serialize(
            MountPointId mountId, PlasticBinaryWriter writer)
        {
            if (mountId == null)
            {
                writer.WriteUInt16(0);
                return;
            }

            if (mountId.IsRoot)
            {
                writer.WriteUInt16(1);
                SerializedObjectManager.SerializeGUID(mountId.Id, writer);
                return;
            }

            // For a chain of root R, child A and grandchild B, this writes 3, R, A, B.
            Stack<Guid> guidStack = new Stack<Guid>();

            while (mountId != null)
            {
                guidStack.Push(mountId.Id);
                mountId = mountId.Parent;
            }

            writer.WriteUInt16((UInt16)guidStack.Count);

            while (guidStack.Count > 0)
            {
                SerializedObjectManager.SerializeGUID(guidStack.Pop(), writer);
            }
        }
    }
}
