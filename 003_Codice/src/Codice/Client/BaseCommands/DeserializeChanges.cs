/*
 * Reads a change list back from a stream written by SerializeChanges.Serialize, field for field in
 * the same order. The stream holds a version byte, then shared tables of repository specs, mount
 * points and SEIDs, then a count followed by the changes. Each change refers to table entries by
 * index, so the tables are read first and passed to every per-change read. A stream with a
 * different version yields an empty list rather than an error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.WorkspaceServer;
using Codice.Client.BaseCommands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    public static class DeserializeChanges
    {
        public static List<ChangeInfo> Deserialize(
            Stream stream)
        {
            var reader = new PlasticBinaryReader(stream);
            try
            {
                byte version = reader.ReadByte();

                if (version != SerializeChanges.CURRENT_VERSION)
                    return new List<ChangeInfo>();

                List<RepositorySpec> repSpecs =
                    RepSpecDataStore.ReadRepSpecs(reader);

                List<MountPointWithPath> mountPoints =
                    DeserializeMountPointWithPaths(
                        reader, repSpecs);

                List<SEID> seids = SeidDataStore.ReadSeids(reader);

                uint count = reader.ReadUInt32();

                var result = new List<ChangeInfo>((int)count);
                if (count == 0)
                    return result;

                for (uint i = 0; i < count; i++)
                    result.Add(DeserializeChange(
                        reader, repSpecs, mountPoints, seids));

                return result;
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Field order here must match SerializeChanges.SerializeChange exactly. The old path, both
        /// revision infos and the workspace local info are each preceded by a bool presence flag,
        /// and the xlink by a kind byte.
        /// </summary>
        private static ChangeInfo DeserializeChange(
            PlasticBinaryReader reader,
            List<RepositorySpec> repSpecs,
            List<MountPointWithPath> mountPoints,
            List<SEID> seids)
        {
            var result = new ChangeInfo();

            result.Path = reader.ReadString();
            if (reader.ReadBoolean())
                result.OldPath = reader.ReadString();
            result.DataType = (EnumRevisionType)reader.ReadInt16();
            result.ChangeTypes = (ChangeTypes)reader.ReadInt16();

            XlinkKind xlinkKind = (XlinkKind) reader.ReadByte();
            // The kind byte signals whether an xlink is present and also carries its Writable
            // flag, which ReadXlink itself does not read.
            if (xlinkKind != XlinkKind.None)
            {
                result.ClientXLink = ReadXlink(reader, repSpecs);
                result.ClientXLink.Writable = xlinkKind == XlinkKind.Writable;
            }

            // Both revision infos are read with the SEID table loaded earlier.
            if (reader.ReadBoolean())
                result.RevInfo = RevisionInfoDataStore.ReadRevisionInfoV8AndPrevious(
                    reader, null, null, seids, true);

            if (reader.ReadBoolean())
                result.ReplacedRevInfo = RevisionInfoDataStore.ReadRevisionInfoV8AndPrevious(
                    reader, null, null, seids, true);

            // Mount is always present as an index into the mount table. The xlink parent mount
            // uses -1 for none, which is what the writer's IndexOf gives for a null mount.
            result.Mount = mountPoints[reader.ReadInt16()];
            int xlinkMountIndex = reader.ReadInt16();
            if (xlinkMountIndex != -1)
                result.XlinkParentMount = mountPoints[xlinkMountIndex];

            result.LocalInfo = DeserializeFsNode(reader);

            if (reader.ReadBoolean())
                result.WkLocalInfo = ReadFilelocalInfo(reader);

            return result;
        }

        /// <summary>
        /// The stream holds ticks, then hash, then size; the constructor takes size before hash.
        /// </summary>
        private static FileLocalInfo ReadFilelocalInfo(PlasticBinaryReader reader)
        {
            DateTime utcTimestamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            HashInfo hash = SerializeHashInfo.Deserialize(
                SerializeHashInfo.Options.UseBinary, reader);
            long size = reader.ReadInt64();
            return new FileLocalInfo(utcTimestamp, size, hash);
        }

        private static List<MountPointWithPath> DeserializeMountPointWithPaths(
            PlasticBinaryReader reader,
            List<RepositorySpec> repSpecs)
        {
            short mountCount = reader.ReadInt16();
            var result = new List<MountPointWithPath>(mountCount);

            for (short i = 0; i < mountCount; i++)
                result.Add(DeserializeMountPointWithPath(
                    reader, repSpecs));

            return result;
        }

        /// <summary>
        /// Each mount stores its repository spec as an index into the spec table read before it.
        /// </summary>
        private static MountPointWithPath DeserializeMountPointWithPath(
            PlasticBinaryReader reader,
            List<RepositorySpec> repSpecs)
        {
            MountPointId mountId =
                MountPointIdSerializer.Deserialize(reader);

            short repSpecIndex = reader.ReadInt16();
            RepositorySpec repSpec = repSpecs[repSpecIndex];

            string mountPath = reader.ReadString();

            return new MountPointWithPath(mountId, repSpec, mountPath);
        }

        /// <summary>
        /// C# evaluates arguments left to right, so the reads follow the order SerializeFsNode
        /// writes them: read-only, directory, UTC ticks, name, size, protection, symlink.
        /// </summary>
        private static FsNode DeserializeFsNode(PlasticBinaryReader reader)
        {
            return new FsNode(
                reader.ReadBoolean(),
                reader.ReadBoolean(),
                new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                reader.ReadString(),
                reader.ReadInt64(),
                reader.ReadInt32(),
                reader.ReadBoolean());
        }

        /// <summary>
        /// Initializer assignments run in written order, which must match WriteXlink. RepSpec is an
        /// index into the spec table.
        /// </summary>
        static ClientXlink ReadXlink(
            PlasticBinaryReader reader, IList repSpecs)
        {
            return new ClientXlink
            {
                GUID = SerializedObjectManager.DeserializeGUID(reader),
                Name = reader.ReadString(),
                ChangesetGuid = SerializedObjectManager.DeserializeGUID(reader),
                ChangesetId = reader.ReadInt64(),
                Root = reader.ReadString(),
                RepSpec = repSpecs[reader.ReadInt16()] as RepositorySpec,
                RelativeRepository = reader.ReadBoolean(),
                RelativeServer = reader.ReadBoolean(),
                ExpansionRules = TreeXlinkExpansionRules.Read(reader)
            };
        }
    }
}
