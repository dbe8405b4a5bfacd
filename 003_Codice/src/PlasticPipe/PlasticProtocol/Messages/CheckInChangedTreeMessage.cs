/*
 * Carries a check-in request for one branch, built from a tree of changed nodes plus a checkin
 * source and options. Version 1 adds a trailing options byte. Version 2 adds a response-version
 * byte and binary hash encoding for the tree. Version 0 has no options byte, so
 * SkipCheckMergeNeeded travels as a sentinel merge link. Serialize appends it and Deserialize
 * strips it, using CheckInMessage's static helpers.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class CheckInChangedTreeMessage : INetworkMessage
    {
        internal RepId RepId;
        internal long BranchId;
        internal ChangedNode ChangedTree;
        internal CheckinSource CiSource;
        internal CheckinOptions Options;

        internal byte Version = 2;
        internal byte MaxResponseVersion = 3;

        /// <summary>
        /// The lowest version whose tree uses binary hashes and that carries a response-version
        /// byte. It is also the upper bound passed when reading the version.
        /// </summary>
        internal const byte BINARY_HASH_RESPONSE_SUPPORT_VERSION = 2;

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, BINARY_HASH_RESPONSE_SUPPORT_VERSION);
            MaxResponseVersion = (Version >= BINARY_HASH_RESPONSE_SUPPORT_VERSION) ? reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();

            // A leading boolean says whether a tree follows. When it is false, ChangedTree stays
            // null.
            if (reader.ReadBoolean())
            {
                // The tree is built with an invalid repository id and no data. Its nodes come from
                // the stream and are taken from Data afterwards.
                SerializedTreeChangedNode serializedTree = new SerializedTreeChangedNode(
                    RepId.Invalid, null, true, Version >= BINARY_HASH_RESPONSE_SUPPORT_VERSION, Version < BINARY_HASH_RESPONSE_SUPPORT_VERSION ? SerializeHashInfo.Options.None : SerializeHashInfo.Options.UseBinary);

                serializedTree.Deserialize(reader);
                ChangedTree = serializedTree.Data;
            }

            CiSource = ItemHandlerMessagesSerialization.Checkin.DeserializeCheckinSource(reader);

            if (Version >= 1)
                Options = (CheckinOptions)reader.ReadByte();

            // Versions 1 and up have already read the options byte, so only version 0 needs the
            // flag recovered from the merge links.
            if (Version > 0)
                return;

            // V0 Message
            if (!CheckInMessage.IsSkipMergeNeededCheckSet(CiSource.pendingMergeLinks))
                return;

            CiSource.pendingMergeLinks = CheckInMessage.RemoveSkipMergeNeededCheckHackMergeLink(
                CiSource.pendingMergeLinks.Data);

            Options = CheckinOptions.SkipCheckMergeNeeded;
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);

            writer.WriteBool(ChangedTree != null);

            if (ChangedTree != null)
            {
                SerializedTreeChangedNode serializedTree = new SerializedTreeChangedNode(
                    this.RepId, this.ChangedTree, true, 
                    Version >= BINARY_HASH_RESPONSE_SUPPORT_VERSION, Version < BINARY_HASH_RESPONSE_SUPPORT_VERSION ? SerializeHashInfo.Options.None : SerializeHashInfo.Options.UseBinary);
                
                serializedTree.Serialize(writer);
            }

            // Version 0 has no options byte, so the flag is appended as the last pending merge
            // link. This assigns a new value to CiSource.pendingMergeLinks on the message's own
            // checkin source, and the extra link stays there after the write.
            if (Version == 0 && CheckInMessage.IsFlagSet(Options, CheckinOptions.SkipCheckMergeNeeded))
            {
                CiSource.pendingMergeLinks = CheckInMessage.AppendSkipMergeNeededCheckHackMergeLink(
                CiSource.pendingMergeLinks);
            }

            ItemHandlerMessagesSerialization.Checkin.SerializeCheckinSource(CiSource, writer);

            if (Version >= 1)
                writer.WriteByte((byte)Options);
        }
    }
}
