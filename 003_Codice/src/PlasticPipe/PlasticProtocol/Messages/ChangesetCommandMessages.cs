/*
 * Holds the request messages for changeset queries: the newest changeset, full, partial and
 * cloaked trees, trees for a revision, repository id allocation, and diffs between changesets.
 * Every message starts with a version byte. Messages that have a MaxResponseVersion write that
 * byte right after the version only when Version reaches the class's default version, which is 3
 * by default. When an older version is read, Deserialize sets MaxResponseVersion to 0 instead of
 * reading a byte. The remaining fields follow in a fixed order that Serialize and Deserialize must
 * keep in step. The cloaked variants append a rule list, a mount path and an options byte.
 * DiffWithChangesMessage nests optional changed-node trees and merge cloaked info behind presence
 * flags.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using PlasticPipe;
using PlasticPipe.PlasticProtocol;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetNewestChangesetForRepositoryMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    internal class GetChangesetTreeMessage : INetworkMessage
    {
        /// <summary>
        /// With 1 as the default, a freshly built message always includes the MaxResponseVersion
        /// byte. Only an object deserialized from a version 0 stream serializes without it.
        /// </summary>
        internal byte Version = 1;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long CsetNumber;
        internal string CmPath;
        internal TreeOptions TreeOptions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The byte is written only from version 1 on, so a version 0 stream keeps the layout
            // in which the RepId follows the version directly.
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(CsetNumber);
            writer.WriteString(CmPath);
            // TreeOptions is sent as a single byte, and Deserialize casts that byte straight back
            // to the enum.
            writer.WriteByte((byte)TreeOptions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            // Example: for a version 1 stream, MaxResponseVersion takes the byte that follows the
            // version, such as 3. For a version 0 stream it is set to 0, and the next bytes are
            // read as the RepId.
            MaxResponseVersion = (Version >= 1) ? reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CsetNumber = reader.ReadInt64();
            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();
        }
    }

    /// <summary>
    /// Extends the GetChangesetTreeMessage layout with the cloaked rule list, the mount path and
    /// the CloakedOptions byte, appended after the tree options in that order.
    /// </summary>
    internal class GetChangesetCloakedTreeMessage : INetworkMessage
    {
        internal byte Version = 1;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long CsetNumber;
        internal string CmPath;
        internal TreeOptions TreeOptions;
        internal List<string> CloakedRules;
        internal string MountPath;
        internal CloakedOptions CloakedOptions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(CsetNumber);
            writer.WriteString(CmPath);
            writer.WriteByte((byte)TreeOptions);

            // CloakedRulesSerializer writes the rule list with its own framing, so MountPath
            // starts right after whatever it wrote. DeserializeCloakedRules must consume exactly
            // those bytes.
            CloakedRulesSerializer.SerializeCloakedRules(
                CloakedRules, writer);

            writer.WriteString(MountPath);
            // CloakedOptions is narrowed to one byte and is the last field of this message.
            writer.WriteByte((byte)CloakedOptions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            MaxResponseVersion = (Version >= 1) ? reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CsetNumber = reader.ReadInt64();
            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();

            CloakedRules = CloakedRulesSerializer.DeserializeCloakedRules(
                reader);

            MountPath = reader.ReadString();
            CloakedOptions = (CloakedOptions)reader.ReadByte();
        }
    }

    /// <summary>
    /// Same layout as GetChangesetTreeMessage, except that a branch id fills the Int64 slot where
    /// that message has the changeset number; nothing in the bytes marks which of the two is meant.
    /// </summary>
    internal class GetLastChangesetTreeOnBranchMessage : INetworkMessage
    {
        internal byte Version = 1;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long BranchId;
        internal string CmPath;
        internal TreeOptions TreeOptions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
            writer.WriteString(CmPath);
            writer.WriteByte((byte)TreeOptions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            MaxResponseVersion = (Version >= 1) ? reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();
        }
    }

    /// <summary>
    /// Cloaked counterpart of GetLastChangesetTreeOnBranchMessage: the branch id, path and tree
    /// options come first, then the cloaked rules, the mount path and CloakedOptions.
    /// </summary>
    internal class GetLastChangesetCloakedTreeOnBranchMessage : INetworkMessage
    {
        internal byte Version = 1;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long BranchId;
        internal string CmPath;
        internal TreeOptions TreeOptions;
        internal List<string> CloakedRules;
        internal string MountPath;
        internal CloakedOptions CloakedOptions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
            writer.WriteString(CmPath);
            writer.WriteByte((byte)TreeOptions);

            CloakedRulesSerializer.SerializeCloakedRules(
                CloakedRules, writer);

            writer.WriteString(MountPath);
            writer.WriteByte((byte)CloakedOptions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            MaxResponseVersion = (Version >= 1) ? reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();

            CloakedRules = CloakedRulesSerializer.DeserializeCloakedRules(
                reader);

            MountPath = reader.ReadString();
            CloakedOptions = (CloakedOptions)reader.ReadByte();
        }
    }

    /// <summary>
    /// Names a revision by its Int64 id and carries no path. After the optional MaxResponseVersion
    /// byte the layout is just RepId, RevId and one options byte.
    /// </summary>
    internal class GetChangesetTreeForRevisionMessage : INetworkMessage
    {
        internal byte Version = 1;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long RevId;
        internal TreeOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(RevId);
            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            MaxResponseVersion = (Version >= 1) ? reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            RevId = reader.ReadInt64();
            Options = (TreeOptions)reader.ReadByte();
        }
    }

    internal class GetChangesetTreeForRevisionByRevSpecMessage
        : INetworkMessage
    {
        /// <summary>
        /// Here 2 is both the default version and the threshold for the MaxResponseVersion byte,
        /// one step higher than in the id-based tree messages.
        /// </summary>
        internal byte Version = 2;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal RevSpec RevSpec;
        internal TreeOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // ItemHandlerMessagesSerialization defines the RevSpec bytes, and Deserialize reads
            // them back with its matching method at the same point in the stream.
            ItemHandlerMessagesSerialization.SerializeRevSpec(RevSpec, writer);

            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version is checked against the bounds 1 and 2. A version 1 stream has no
            // MaxResponseVersion byte, so that field becomes 0 and the RepId is read right after
            // the version.
            Version = MethodVersion.DeserializeCheckVersion(
                reader, 1, 2);

            MaxResponseVersion = (Version >= 2) ?
                reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            RevSpec = ItemHandlerMessagesSerialization.DeserializeRevSpec(reader);

            Options = (TreeOptions)reader.ReadByte();
        }
    }

    /// <summary>
    /// Cloaked form of the RevSpec request. After the RevSpec it adds a path and the tree options,
    /// then the cloaked rules, the mount path and CloakedOptions, in the same order as the other
    /// cloaked messages.
    /// </summary>
    internal class GetChangesetCloakedTreeForRevisionByRevSpecMessage
        : INetworkMessage
    {
        internal byte Version = 2;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal RevSpec RevSpec;
        internal string CmPath;
        internal TreeOptions TreeOptions;
        internal List<string> CloakedRules;
        internal string MountPath;
        internal CloakedOptions CloakedOptions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            ItemHandlerMessagesSerialization.SerializeRevSpec(RevSpec, writer);

            writer.WriteString(CmPath);
            writer.WriteByte((byte)TreeOptions);

            CloakedRulesSerializer.SerializeCloakedRules(
                CloakedRules, writer);

            writer.WriteString(MountPath);
            writer.WriteByte((byte)CloakedOptions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // As in the non-cloaked RevSpec message, version 1 streams skip the MaxResponseVersion
            // byte and leave it at 0; only version 2 reads it.
            Version = MethodVersion.DeserializeCheckVersion(
                reader, 1, 2);

            MaxResponseVersion = (Version >= 2) ?
                reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            RevSpec = ItemHandlerMessagesSerialization.DeserializeRevSpec(reader);

            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();

            CloakedRules = CloakedRulesSerializer.DeserializeCloakedRules(
                reader);

            MountPath = reader.ReadString();
            CloakedOptions = (CloakedOptions)reader.ReadByte();
        }
    }

    /// <summary>
    /// Requests a tree by changeset id with the smallest layout among the versioned tree messages:
    /// the version, the MaxResponseVersion byte from version 1 on, the RepId and the Int64 id.
    /// </summary>
    internal class GetPartialChangesetTreeMessage : INetworkMessage
    {
        internal byte Version = 1;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long CsetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(CsetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            MaxResponseVersion = (Version >= 1) ? reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CsetId = reader.ReadInt64();
        }
    }

    internal class GetNewRepositoryIdsMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;
        /// <summary>
        /// Size is sent as a plain Int32 and read back as is.
        /// </summary>
        internal int Size;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt32(Size);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Size = reader.ReadInt32();
        }
    }

    internal class DiffMessage : INetworkMessage
    {
        internal byte Version = 1;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long SrcCsetId;
        internal long DstCsetId;
        /// <summary>
        /// Flags is sent through a cast to byte, which keeps only the low eight bits of the
        /// DiffModifiers value.
        /// </summary>
        internal DiffModifiers Flags;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(SrcCsetId);
            writer.WriteInt64(DstCsetId);
            writer.WriteByte((byte)Flags);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            // A version 0 diff request has no MaxResponseVersion byte, so that field is 0 and the
            // RepId is read next.
            MaxResponseVersion = (Version >= 1) ? reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcCsetId = reader.ReadInt64();
            DstCsetId = reader.ReadInt64();
            Flags = (DiffModifiers)reader.ReadByte();
        }
    }

    /// <summary>
    /// Carries two optional changed-node trees along with the diff request, each preceded by a bool
    /// presence flag. From version 1 on, an optional MergeCloakedInfo follows, also behind a flag.
    /// </summary>
    internal class DiffWithChangesMessage : INetworkMessage
    {
        /// <summary>
        /// Versions 0 to 2 are read, but the MaxResponseVersion byte appears only at version 2.
        /// Example: a version 1 stream has no MaxResponseVersion byte, yet it still carries the
        /// cloaked info flag after the trees.
        /// </summary>
        internal byte Version = 2;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long SrcCsetId;
        internal long DstCsetId;
        internal ChangedNode SrcChangedTree;
        internal ChangedNode DstChangedTree;
        internal DiffModifiers Flags;
        internal MergeCloakedInfo CloakedInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(SrcCsetId);
            writer.WriteInt64(DstCsetId);
            writer.WriteByte((byte)Flags);

            // The presence flag lets a null tree be sent as a single false value. Deserialize
            // reads the flag first and leaves the field null when it is false.
            writer.WriteBool(SrcChangedTree != null);

            if (SrcChangedTree != null)
            {
                // On this side the serializer is built with the message RepId, the tree and true.
                // Its fourth argument is true exactly when Version is 2 or more, and it must match
                // what Deserialize passes for the same version, or the tree bytes will not line
                // up.
                new SerializedTreeChangedNode(
                    RepId,
                    SrcChangedTree,
                    true,
                    Version >= 2,
                    (Version < 2) ?
                        SerializeHashInfo.Options.None :
                        SerializeHashInfo.Options.None).Serialize(writer);
            }

            writer.WriteBool(DstChangedTree != null);

            if (DstChangedTree != null)
            {
                new SerializedTreeChangedNode(
                    RepId,
                    DstChangedTree,
                    true,
                    Version >= 2,
                    Version < 2 ?
                        SerializeHashInfo.Options.None :
                        SerializeHashInfo.Options.None).Serialize(writer);
            }

            // A version 0 stream ends after the two trees, because the cloaked info flag exists
            // only from version 1 on.
            if (Version == 0)
                return;

            bool isCloakedInfoAvailable = CloakedInfo != null;

            // When the flag is false the message ends here, so a null CloakedInfo costs a single
            // bool.
            writer.WriteBool(isCloakedInfoAvailable);

            if (!isCloakedInfoAvailable)
                return;

            SerializeMergeSource.SerializeMergeCloakedInfo(
                CloakedInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(
                reader, 0, 2);

            MaxResponseVersion = (Version >= 2) ?
                reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcCsetId = reader.ReadInt64();
            DstCsetId = reader.ReadInt64();
            Flags = (DiffModifiers)reader.ReadByte();

            if (reader.ReadBoolean())
            {
                // The reading serializer is built with RepId.Invalid, no tree and false, and the
                // decoded tree is taken from its Data after Deserialize. The Version >= 2 argument
                // mirrors the writing side.
                var serializedTreeChangedNode = new
                    SerializedTreeChangedNode(
                        RepId.Invalid, null,
                        false,
                        Version >= 2,
                        Version < 2 ?
                            SerializeHashInfo.Options.None :
                            SerializeHashInfo.Options.None);

                serializedTreeChangedNode.Deserialize(reader);

                SrcChangedTree = serializedTreeChangedNode.Data;
            }

            if (reader.ReadBoolean())
            {
                var serializedTreeChangedNode = new
                    SerializedTreeChangedNode(
                        RepId.Invalid, null,
                        false,
                        Version >= 2,
                        Version < 2 ?
                            SerializeHashInfo.Options.None :
                            SerializeHashInfo.Options.None);

                serializedTreeChangedNode.Deserialize(reader);

                DstChangedTree = serializedTreeChangedNode.Data;
            }

            if (Version == 0)
                return;

            // A false flag here, like a version 0 stream, leaves CloakedInfo null.
            if (!reader.ReadBoolean())
                return;

            CloakedInfo = SerializeMergeSource.DeserializeMergeCloakedInfo(
                reader);
        }
    }

    /// <summary>
    /// Like DiffMessage, but with a path written between the destination changeset id and the
    /// flags. Versions 1 and 2 are read, and only version 2 carries the MaxResponseVersion byte.
    /// </summary>
    internal class SubTreeDiffMessage : INetworkMessage
    {
        internal byte Version = 2;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long SrcCsetId;
        internal long DstCsetId;
        internal string CmPath;
        internal DiffModifiers Flags;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(SrcCsetId);
            writer.WriteInt64(DstCsetId);

            writer.WriteString(CmPath);

            writer.WriteByte((byte)Flags);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Example: a version 1 stream sets MaxResponseVersion to 0 and reads the RepId right
            // after the version byte.
            Version = MethodVersion.DeserializeCheckVersion(reader, 1, 2);

            MaxResponseVersion = (Version >= 2) ?
                reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcCsetId = reader.ReadInt64();
            DstCsetId = reader.ReadInt64();

            CmPath = reader.ReadString();

            Flags = (DiffModifiers)reader.ReadByte();
        }
    }
}
