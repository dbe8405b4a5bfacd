/*
 * Writes a change list to a stream in the binary layout that DeserializeChanges.Deserialize reads.
 * A first pass gathers the distinct repository specs, mount points and SEIDs used by the changes.
 * Those lists are written as tables ahead of the changes, and each change then stores list
 * positions in place of the objects. The tables must therefore be collected and written before any
 * change, and they must contain every object a change writes by index.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.WorkspaceServer;

namespace Codice.Client.BaseCommands
{
    public static partial class SerializeChanges
    {
        /// <summary>
        /// CURRENT_VERSION is written first. A reader that finds a different value returns an empty
        /// list, so any layout change here needs a matching change in DeserializeChanges.
        /// </summary>
        public static void Serialize(
            Stream stream, List<ChangeInfo> changes)
        {
            var writer = new PlasticBinaryWriter(stream);
            writer.WriteByte(CURRENT_VERSION);

            var repSpecs = new List<RepositorySpec>();
            var mountPoints = new List<MountPointWithPath>();
            var seids = new List<SEID>();

            // Collection order fixes the table indices: the first distinct spec found gets index
            // 0, and so on. The same lists are then used for IndexOf lookups while writing.
            LookForRepSpecsMountPointsAndSeids(
                changes, repSpecs, mountPoints, seids);

            RepSpecDataStore.WriteRepSpecs(writer, repSpecs);
            SerializeMountPointWithPaths(writer, mountPoints, repSpecs);
            SeidDataStore.WriteSeids(writer, seids);

            writer.WriteUInt32((uint)changes.Count);
            if (changes.Count == 0)
                return;

            foreach (ChangeInfo change in changes)
                SerializeChange(
                    writer, change, repSpecs, mountPoints, seids);

            writer.Flush();
        }

        /// <summary>
        /// Mirrors DeserializeChanges.DeserializeChange. Nullable parts get a bool flag, or for the
        /// xlink a kind byte, so the reader knows whether to read them.
        /// </summary>
        private static void SerializeChange(
            PlasticBinaryWriter writer, ChangeInfo change,
            List<RepositorySpec> repSpecs,
            List<MountPointWithPath> mountPoints,
            List<SEID> seids)
        {
            writer.WriteString(change.Path);
            bool bHasOldPath = change.OldPath != null;
            writer.WriteBool(bHasOldPath);
            if (bHasOldPath)
                writer.WriteString(change.OldPath);
            writer.WriteInt16((short)change.DataType);
            writer.WriteInt16((short)change.ChangeTypes);

            XlinkKind xlinkKind = GetXlinkKind(change.ClientXLink);
            writer.WriteByte((byte)xlinkKind);
            if (xlinkKind != XlinkKind.None)
            {
                WriteXlink(writer, repSpecs, change.ClientXLink);
            }

            bool bHasRevInfo = change.RevInfo != null;
            writer.WriteBool(bHasRevInfo);
            if (bHasRevInfo)
            {
                RevisionInfoDataStore.WriteRevisionInfoV8AndPrevious(
                    writer, change.RevInfo, seids, true);
            }

            bool bHasReplaceRevInfo = change.ReplacedRevInfo != null;
            writer.WriteBool(bHasReplaceRevInfo);
            if (bHasReplaceRevInfo)
            {
                RevisionInfoDataStore.WriteRevisionInfoV8AndPrevious(
                    writer, change.ReplacedRevInfo, seids, true);
            }

            // Indices are written as shorts from IndexOf. A null XlinkParentMount gives -1, which
            // the reader treats as none.
            writer.WriteInt16((short)mountPoints.IndexOf(change.Mount));
            writer.WriteInt16((short)mountPoints.IndexOf(change.XlinkParentMount));

            SerializeFsNode(writer, change.LocalInfo);
            
            writer.WriteBool(change.WkLocalInfo != null);
            if (change.WkLocalInfo != null)
            {
                WriteFileLocalInfo(writer, change.WkLocalInfo);
            }
        }

        /// <summary>
        /// Writes the fields in the order DeserializeChanges.DeserializeFsNode reads them.
        /// </summary>
        static void SerializeFsNode(PlasticBinaryWriter writer, FsNode fsNode)
        {
            writer.WriteBool(fsNode.ReadOnly);
            writer.WriteBool(fsNode.IsDir);
            writer.WriteInt64(fsNode.LastModifiedUtc.Ticks);
            writer.WriteString(fsNode.Name);
            writer.WriteInt64(fsNode.Size);
            writer.WriteInt32(fsNode.Protection);
            writer.WriteBool(fsNode.IsSymlink);
        }

        static void WriteFileLocalInfo(PlasticBinaryWriter writer, FileLocalInfo localInfo)
        {
            writer.WriteInt64(localInfo.UtcTimestamp.Ticks);
            SerializeHashInfo.Serialize(
                localInfo.Hash, SerializeHashInfo.Options.UseBinary, writer);
            writer.WriteInt64(localInfo.Size);
        }

        /// <summary>
        /// The mount count is written as a short, matching the reader's ReadInt16.
        /// </summary>
        private static void SerializeMountPointWithPaths(
            PlasticBinaryWriter writer,
            List<MountPointWithPath> mountPoints,
            List<RepositorySpec> repSpecs)
        {
            writer.WriteInt16((short)mountPoints.Count);

            foreach (MountPointWithPath mount in mountPoints)
                SerializeMountPointWithPath(writer, mount, repSpecs);
        }

        private static void SerializeMountPointWithPath(
            PlasticBinaryWriter writer,
            MountPointWithPath mount,
            List<RepositorySpec> repSpecs)
        {
            MountPointIdSerializer.Serialize(mount.Id, writer);

            // The index is valid because the collector adds every mount's RepSpec to repSpecs.
            writer.WriteInt16((short)repSpecs.IndexOf(mount.RepSpec));

            writer.WriteString(mount.MountPath);
        }

        /// <summary>
        /// Builds the three tables with List.Contains, so the types' equality decides duplicates
        /// and each distinct value appears once, in first-seen order. change.Mount is dereferenced
        /// without a null check, so every change needs a mount. A null Owner is skipped.
        /// </summary>
        private static void LookForRepSpecsMountPointsAndSeids(
            List<ChangeInfo> changes,
            List<RepositorySpec> repSpecs,
            List<MountPointWithPath> mountPoints,
            List<SEID> seids)
        {
            foreach (ChangeInfo change in changes)
            {
                RepositorySpec repSpec = change.RepositorySpec;
                if (!repSpecs.Contains(repSpec))
                    repSpecs.Add(repSpec);

                ClientXlink xlink = change.ClientXLink;
                if (xlink != null && !repSpecs.Contains(xlink.RepSpec))
                    repSpecs.Add(xlink.RepSpec);

                MountPointWithPath mount = change.Mount;
                if (!repSpecs.Contains(mount.RepSpec))
                    repSpecs.Add(mount.RepSpec);
                if (!mountPoints.Contains(mount))
                    mountPoints.Add(mount);

                MountPointWithPath xlinkMount = change.XlinkParentMount;
                if (xlinkMount != null && !repSpecs.Contains(xlinkMount.RepSpec))
                    repSpecs.Add(xlinkMount.RepSpec);

                if (xlinkMount != null && !mountPoints.Contains(xlinkMount))
                    mountPoints.Add(xlinkMount);

                if (change.RevInfo != null)
                {
                    SEID seid = change.RevInfo.Owner;
                    if (seid != null && !seids.Contains(seid))
                        seids.Add(seid);
                }

                // The serializer writes ReplacedRevInfo independently of RevInfo, so its owner is
                // collected on its own.
                if (change.ReplacedRevInfo != null)
                {
                    SEID replaceSeid = change.ReplacedRevInfo.Owner;
                    if (replaceSeid != null && !seids.Contains(replaceSeid))
                        seids.Add(replaceSeid);
                }
            }
        }

        /// <summary>
        /// A null xlink maps to None; otherwise the Writable flag chooses ReadOnly or Writable, and
        /// the reader restores Writable from this byte.
        /// </summary>
        private static XlinkKind GetXlinkKind(ClientXlink xlink)
        {
            if (xlink == null)
                return XlinkKind.None;

            if (!xlink.Writable)
                return XlinkKind.ReadOnly;

            return XlinkKind.Writable;
        }

        /// <summary>
        /// Field order matches DeserializeChanges.ReadXlink. RepSpec is written as its index in the
        /// spec table.
        /// </summary>
        static void WriteXlink(
            PlasticBinaryWriter writer, System.Collections.IList repSpecs, ClientXlink xlink)
        {
            SerializedObjectManager.SerializeGUID(xlink.GUID, writer);
            writer.WriteString(xlink.Name);
            SerializedObjectManager.SerializeGUID(xlink.ChangesetGuid, writer);
            writer.WriteInt64(xlink.ChangesetId);
            writer.WriteString(xlink.Root);
            writer.WriteInt16((short)repSpecs.IndexOf(xlink.RepSpec));
            writer.WriteBool(xlink.RelativeRepository);
            writer.WriteBool(xlink.RelativeServer);
            TreeXlinkExpansionRules.Write(writer, xlink.ExpansionRules);
        }

        internal const byte CURRENT_VERSION = 1;
    }
}
