/*
 * Defines messages for listing Belbenex connections of a repository, updating a connection's
 * location, and reading or writing a connection's metadata, along with the static helpers that
 * encode a connection, its metadata and its workspace tree. Every message begins with a version
 * byte, and newer versions add fields or change encodings. For metadata, version 1 adds the fully
 * checked directories, version 2 adds revision GUIDs and binary hashes, and versions below 3 and
 * below 4 set the flags that fail on xxHash128 and SHA-256 hashes. A connection can be written
 * with plain strings or with Int16 indexes into string tables built by SerializeStringIndexCache.
 * A metadata tree is followed by its SEID table, and revision owners are resolved from that table
 * once the whole tree has been read.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Workspaces;
using Codice.Utils;

using MethodVersion = PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Version 0 only. It carries the repository, the connection GUID, and the new name and path,
    /// in that order on the wire.
    /// </summary>
    public class UpdateBelbenexConnectionLocationMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepId RepId;
        public Guid Id;
        public string Name;
        public string Path;

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Id = SerializedObjectManager.DeserializeGUID(reader);
            Name = reader.ReadString();
            Path = reader.ReadString();
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(Id, writer);
            writer.WriteString(Name);
            writer.WriteString(Path);
        }
    }

    /// <summary>
    /// Version 0 request naming the repository whose connections are wanted.
    /// </summary>
    public class GetBelbenexConnectionsMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepId RepId;

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
        }
    }

    /// <summary>
    /// Version 0 response. The list is written as a signed count followed by each connection in
    /// plain-string form.
    /// </summary>
    public class BelbenexConnectionListResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public List<BelbenexConnectionInfo> BelbenexConnections;

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int connCount = reader.ReadInt32();

            // A count of -1 stands for a null list, which keeps it distinct from 0 for an empty
            // list.
            if (connCount == -1)
            {
                BelbenexConnections = null;
                return;
            }

            // Any negative count other than -1 is rejected before a list is allocated.
            if (connCount < 0)
                throw new System.IO.InvalidDataException(
                    "Invalid connection count: " + connCount);

            // A count of 0 still yields an empty list rather than null, matching what Serialize
            // sent.
            BelbenexConnections = new List<BelbenexConnectionInfo>();

            if (connCount == 0)
                return;

            for (int i = 0; i < connCount; i++)
                BelbenexConnections.Add(SerializeBelbenexConnection.DeserializeWithoutIndexes(reader));
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (BelbenexConnections == null)
            {
                // Matches the -1 check in Deserialize, so a null list comes back as null.
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(BelbenexConnections.Count);

            if (BelbenexConnections.Count == 0)
                return;

            foreach (BelbenexConnectionInfo connection in BelbenexConnections)
                SerializeBelbenexConnection.SerializeWithoutIndexes(
                    connection, writer);
        }
    }

    /// <summary>
    /// Request for one connection's metadata. Version 1, the default, adds a trailing byte with
    /// MaxResponseVersion, whose default is SHA256_SUPPORT_VERSION (4).
    /// </summary>
    public class GetBelbenexConnectionMetadataMessage : INetworkMessage
    {
        public byte Version = 1;
        public byte MaxResponseVersion = GetBelbenexConnectionMetadataResponseMessage.SHA256_SUPPORT_VERSION;

        public RepId RepId;
        public Guid ConnectionId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(ConnectionId, writer);

            // A version 0 request ends after ConnectionId, with no byte for MaxResponseVersion.
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ConnectionId = SerializedObjectManager.DeserializeGUID(reader);

            // A version 0 request has no trailing byte, so MaxResponseVersion becomes 0 when it is
            // read.
            MaxResponseVersion = Version >= 1 ? reader.ReadByte() : (byte)0;
        }
    }

    /// <summary>
    /// Metadata response. It defaults to version 4, and its version selects both the optional
    /// metadata parts and the hash encoding through GetHashInfoOptions.
    /// </summary>
    public class GetBelbenexConnectionMetadataResponseMessage : INetworkMessage
    {
        public byte Version = SHA256_SUPPORT_VERSION;

        public BelbenexConnectionMetadata Metadata;

        /// <summary>
        /// These are the first versions for which GetHashInfoOptions stops setting
        /// FailIfXxHash128OrNewer (version 3) and FailIfSha256OrNewer (version 4).
        /// </summary>
        internal const byte XXHASH128_SUPPORT_VERSION = 3;
        internal const byte SHA256_SUPPORT_VERSION = 4;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The two flags are the version checks in order: version 1 and up includes fully
            // checked directories, and version 2 and up includes revision GUIDs.
            SerializedBelbenexConnectionMetadata.Serialize(
                Metadata,
                Version >= 1,
                Version >= 2,
                GetHashInfoOptions(Version),
                writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Any version from 0 through 4 is accepted.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, SHA256_SUPPORT_VERSION);

            Metadata = SerializedBelbenexConnectionMetadata.Deserialize(
                Version >= 1,
                Version >= 2,
                GetHashInfoOptions(Version),
                reader);
        }

        /// <summary>
        /// Builds the hash options from the version. For example, 0 or 1 gives both fail flags
        /// without UseBinary, 2 gives UseBinary plus both fail flags, 3 gives UseBinary plus
        /// FailIfSha256OrNewer, and 4 gives UseBinary alone.
        /// </summary>
        static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            var options = SerializeHashInfo.Options.None;

            if (version >= 2)
                options |= SerializeHashInfo.Options.UseBinary;

            if (version < GetBelbenexConnectionMetadataResponseMessage.XXHASH128_SUPPORT_VERSION)
                options |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;

            if (version < GetBelbenexConnectionMetadataResponseMessage.SHA256_SUPPORT_VERSION)
                options |= SerializeHashInfo.Options.FailIfSha256OrNewer;

            return options;
        }
    }

    /// <summary>
    /// Update for a connection's metadata. It uses the same version scheme as the metadata
    /// response, but RepId and ConnectionId come before the metadata.
    /// </summary>
    public class UpdateBelbenexConnectionMetadataMessage : INetworkMessage
    {
        public byte Version = SHA256_SUPPORT_VERSION;

        public RepId RepId;
        public Guid ConnectionId;

        public BelbenexConnectionMetadata Metadata;

        /// <summary>
        /// These alias the response's constants so both messages number the hash-support versions
        /// the same way.
        /// </summary>
        const byte XXHASH128_SUPPORT_VERSION = GetBelbenexConnectionMetadataResponseMessage.XXHASH128_SUPPORT_VERSION;
        const byte SHA256_SUPPORT_VERSION = GetBelbenexConnectionMetadataResponseMessage.SHA256_SUPPORT_VERSION;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(ConnectionId, writer);

            SerializedBelbenexConnectionMetadata.Serialize(
                Metadata,
                Version >= 1,
                Version >= 2,
                GetHashInfoOptions(Version),
                writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, SHA256_SUPPORT_VERSION);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ConnectionId = SerializedObjectManager.DeserializeGUID(reader);

            Metadata = SerializedBelbenexConnectionMetadata.Deserialize(
                Version >= 1,
                Version >= 2,
                GetHashInfoOptions(Version),
                reader);
        }

        /// <summary>
        /// Must stay identical to GetBelbenexConnectionMetadataResponseMessage.GetHashInfoOptions, or
        /// the same version would encode hashes two different ways.
        /// </summary>
        static SerializeHashInfo.Options GetHashInfoOptions(byte version)
        {
            var options = SerializeHashInfo.Options.None;

            if (version >= 2)
                options |= SerializeHashInfo.Options.UseBinary;

            if (version < GetBelbenexConnectionMetadataResponseMessage.XXHASH128_SUPPORT_VERSION)
                options |= SerializeHashInfo.Options.FailIfXxHash128OrNewer;

            if (version < GetBelbenexConnectionMetadataResponseMessage.SHA256_SUPPORT_VERSION)
                options |= SerializeHashInfo.Options.FailIfSha256OrNewer;

            return options;
        }
    }

    /// <summary>
    /// Version 0 reply carrying a single integer Id.
    /// </summary>
    public class SaveBelbenexConnectionMetadataResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public int Id;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt32(Id);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Id = reader.ReadInt32();
        }
    }

    static partial class SerializeBelbenexConnection
    {
        /// <summary>
        /// Writes the path and target server as Int16 indexes into caller-built dictionaries. Every
        /// non-empty value must already be added through IndexString, because the dictionary
        /// indexer throws KeyNotFoundException for a missing key.
        /// </summary>
        internal static void SerializeWithIndexes(
            BelbenexConnectionInfo connection,
            Dictionary<string, short> connectionPathIndex,
            Dictionary<string, short> targetServerIndex,
            PlasticBinaryWriter writer)
        {
            SerializeStringIndexCache.SerializeValueAsIndex(
                connection.Path, connectionPathIndex, writer);

            SerializeStringIndexCache.SerializeValueAsIndex(
                connection.TargetServer, targetServerIndex, writer);

            SerializeCommonFields(connection, writer);
        }

        /// <summary>
        /// The arrays must be the tables written by SerializeIndex for the same dictionaries, so
        /// that each index maps back to the same string.
        /// </summary>
        internal static BelbenexConnectionInfo DeserializeWithIndexes(
            string[] connectionPathIndex,
            string[] targetServerIndex,
            PlasticBinaryReader reader)
        {
            string path = SerializeStringIndexCache.DeserializeValueFromIndex(
                connectionPathIndex, reader);

            string targetServer = SerializeStringIndexCache.DeserializeValueFromIndex(
                targetServerIndex, reader);

            return DeserializeCommonFields(path, targetServer, reader);
        }

        /// <summary>
        /// Plain form: the path and target server are written as full strings ahead of the common
        /// fields.
        /// </summary>
        internal static void SerializeWithoutIndexes(
            BelbenexConnectionInfo connection, PlasticBinaryWriter writer)
        {
            writer.WriteString(connection.Path);

            writer.WriteString(connection.TargetServer);

            SerializeCommonFields(connection, writer);
        }

        internal static BelbenexConnectionInfo DeserializeWithoutIndexes(
            PlasticBinaryReader reader)
        {
            string path = reader.ReadString();

            string targetServer = reader.ReadString();

            return DeserializeCommonFields(path, targetServer, reader);
        }

        /// <summary>
        /// The write order here is the read order in DeserializeCommonFields, so any added field
        /// must go into both at the same position.
        /// </summary>
        static void SerializeCommonFields(
            BelbenexConnectionInfo connection, PlasticBinaryWriter writer)
        {
            SerializedObjectManager.SerializeGUID(connection.Id, writer);
            writer.WriteString(connection.Name);
            SerializedObjectManager.SerializeRepId(connection.TargetRepId, writer);
            writer.WriteInt32(connection.TargetId);
            writer.WriteByte((byte)connection.TargetType);
            writer.WriteInt32(connection.LoadedChangesetId);
            writer.WriteByte((byte)connection.WorkspaceType);
            writer.WriteInt32(connection.MetadataId);
            // The time is stored as raw ticks, and the reader rebuilds it with DateTimeKind.Utc.
            writer.WriteInt64(connection.LastWriteTimeUtc.Ticks);
        }

        static BelbenexConnectionInfo DeserializeCommonFields(
            string path,
            string targetServer,
            PlasticBinaryReader reader)
        {
            // C# evaluates constructor arguments left to right, so the reads follow the order
            // SerializeCommonFields wrote them, with the already-read path and server placed
            // between the name and the repository ID.
            return new BelbenexConnectionInfo(
                SerializedObjectManager.DeserializeGUID(reader),
                reader.ReadString(),
                path,
                targetServer,
                SerializedObjectManager.DeserializeRepId(reader),
                reader.ReadInt32(),
                (BelbenexConnectionTargetType)reader.ReadByte(),
                reader.ReadInt32(),
                (BelbenexConnectionWorkspaceType)reader.ReadByte(),
                reader.ReadInt32(),
                new DateTime(reader.ReadInt64(), DateTimeKind.Utc));
        }
    }

    /// <summary>
    /// Maps repeated strings to Int16 positions so that each distinct value is written once in a
    /// table, and each use of it is written as a short index.
    /// </summary>
    static class SerializeStringIndexCache
    {
        /// <summary>
        /// Null and empty strings are skipped because they have their own codes, and a value
        /// already present keeps its first index. Adding "a", "b", "a" gives a=0 and b=1.
        /// </summary>
        internal static void IndexString(string value, Dictionary<string, short> indexCache)
        {
            if (String.IsNullOrEmpty(value))
                return;

            if (indexCache.ContainsKey(value))
                return;

            indexCache[value] = (short)indexCache.Count;
        }

        internal static void SerializeValueAsIndex(
            string value, Dictionary<string, short> indexCache, PlasticBinaryWriter writer)
        {
            if (value == null)
            {
                writer.WriteInt16(SPECIAL_VALUE_NULL);
                return;
            }

            if (value == String.Empty)
            {
                writer.WriteInt16(SPECIAL_VALUE_EMPTY);
                return;
            }

            // Non-empty values must have been indexed first, or this lookup throws
            // KeyNotFoundException.
            writer.WriteInt16(indexCache[value]);
        }

        internal static string DeserializeValueFromIndex(
            string[] indexCache, PlasticBinaryReader reader)
        {
            // The Int16 is widened to int. -1 means null, -2 means empty, and any other negative
            // or any value at or beyond the table length throws.
            int valueIndex = reader.ReadInt16();

            if (valueIndex == SPECIAL_VALUE_NULL)
                return null;

            if (valueIndex == SPECIAL_VALUE_EMPTY)
                return String.Empty;

            if (valueIndex < 0 || valueIndex >= indexCache.Length)
                throw new System.IO.InvalidDataException(
                    "Invalid string index: " + valueIndex);

            return indexCache[valueIndex];
        }

        /// <summary>
        /// Writes the count and then the strings in index order, so a string's position in the
        /// written array equals its index.
        /// </summary>
        internal static void SerializeIndex(
            Dictionary<string, short> indexCache, PlasticBinaryWriter writer)
        {
            string[] index = GetArrayFromIndex(indexCache);

            writer.WriteInt32(index.Length);

            foreach (string path in index)
                writer.WriteString(path);
        }

        internal static string[] DeserializeIndex(
            PlasticBinaryReader reader)
        {
            int length = reader.ReadInt32();

            // A negative length is rejected, while 0 yields an empty array.
            if (length < 0)
                throw new System.IO.InvalidDataException(
                    "Invalid string index length: " + length);

            List<string> result = new List<string>();

            for (int i = 0; i < length; i++)
                result.Add(reader.ReadString());

            return result.ToArray();
        }

        /// <summary>
        /// Inverts the dictionary by placing each key at its own index. This relies on IndexString
        /// handing out 0 through Count-1 with no gaps, for example {"a":0,"b":1} gives ["a","b"].
        /// </summary>
        static string[] GetArrayFromIndex(Dictionary<string, short> indexCache)
        {
            string[] result = new string[indexCache.Count];

            foreach (KeyValuePair<string, short> indexValue in indexCache)
                result[indexValue.Value] = indexValue.Key;

            return result;
        }

        const short SPECIAL_VALUE_NULL = -1;
        const short SPECIAL_VALUE_EMPTY = -2;
    }

    /// <summary>
    /// Encodes connection metadata behind a presence flag. The boolean parameters and hash options
    /// come from the calling message's version, and the reader must be given the same values as the
    /// writer.
    /// </summary>
    static class SerializedBelbenexConnectionMetadata
    {
        internal static void Serialize(
            BelbenexConnectionMetadata metadata,
            bool includeFullyCheckedDirectories,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            // Null metadata is written as a single false and nothing more.
            writer.WriteBool(metadata != null);

            if (metadata == null)
                return;

            writer.WriteInt32(metadata.Id);

            writer.WriteString(metadata.Server);

            SerializedObjectManager.SerializeRepId(metadata.RepositoryId, writer);

            writer.WriteInt32(metadata.TargetId);

            writer.WriteByte((byte)metadata.TargetType);

            writer.WriteInt32(metadata.LoadedChangesetId);

            writer.WriteByte((byte)metadata.WorkspaceType);

            // The workspace tree is always written for non-null metadata, and the changed tree
            // follows behind its own presence flag.
            SerializeTreeNode(
                metadata.WorkspaceTree,
                includeRevGuids,
                hashInfoSerializationOptions,
                writer);

            writer.WriteBool(metadata.ChangedTree != null);

            if (metadata.ChangedTree != null)
            {
                Messages.Serialization.WorkspaceTreeChangedNodeSerializer.Serialize(
                    metadata.ChangedTree,
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    writer);
            }

            // Fully checked directories come last and only when the flag is set, so a missing or
            // mismatched flag would shift the whole remaining stream.
            if (!includeFullyCheckedDirectories)
                return;

            Messages.Serialization.SerializeFullyCheckedDirectories.Serialize(
                metadata.FullyCheckedDirectories, writer);
        }

        internal static BelbenexConnectionMetadata Deserialize(
            bool includeFullyCheckedDirectories,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            // False means the sender had null metadata, and null is returned without reading
            // further.
            bool isConnectedToBelbenexConnection = reader.ReadBoolean();

            if (!isConnectedToBelbenexConnection)
                return null;

            BelbenexConnectionMetadata result = new BelbenexConnectionMetadata();

            result.Id = reader.ReadInt32();

            result.Server = reader.ReadString();

            result.RepositoryId = SerializedObjectManager.DeserializeRepId(reader);

            result.TargetId = reader.ReadInt32();

            result.TargetType = (BelbenexConnectionTargetType)reader.ReadByte();

            result.LoadedChangesetId = reader.ReadInt32();

            result.WorkspaceType = (BelbenexConnectionWorkspaceType)reader.ReadByte();

            result.WorkspaceTree = DeserializeTreeNode(
                includeRevGuids, hashInfoSerializationOptions, reader);

            bool hasChangedTree = reader.ReadBoolean();

            if (hasChangedTree)
            {
                result.ChangedTree = Messages.Serialization.WorkspaceTreeChangedNodeSerializer.Deserialize(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader);
            }

            // Without the flag the reader stops here, leaving FullyCheckedDirectories at the value
            // a new BelbenexConnectionMetadata gives it.
            if (!includeFullyCheckedDirectories)
                return result;

            result.FullyCheckedDirectories = Messages.Serialization.SerializeFullyCheckedDirectories
                .Deserialize(reader);

            return result;
        }

        /// <summary>
        /// The SEID cache is handed to the object manager used for the tree and written right after
        /// the tree, so the SEID table follows the nodes on the wire.
        /// </summary>
        static void SerializeTreeNode(
            TreeNode tree,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            Dictionary<SEID, short> indexCache = new Dictionary<SEID, short>();

            var serializedObjectManager = new SerializedObjectManager(indexCache, true, true);

            SerializedTreeNode.SerializeTreeNode(
                tree,
                includeRevGuids,
                hashInfoSerializationOptions,
                serializedObjectManager,
                writer);

            SerializeSeids.SerializeSeidIndexCache(indexCache, writer);
        }

        /// <summary>
        /// The tree is read first, then the SEID array that follows it. Owners are resolved only
        /// after that, because the table is not available until the whole tree has been consumed.
        /// </summary>
        static TreeNode DeserializeTreeNode(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            Dictionary<SEID, short> indexCache = new Dictionary<SEID, short>();

            var serializedObjectManager = new SerializedObjectManager(indexCache, true, true);

            TreeNode result = SerializedTreeNode.DeserializeTreeNode(
                includeRevGuids, hashInfoSerializationOptions, reader, serializedObjectManager);

            SEID[] seids = SerializeSeids.DeserializeSeidArray(reader);

            ResolveRevisionOwners(result, seids);

            return result;
        }

        /// <summary>
        /// Recursively replaces each revision's Owner with ResolveSeidField's result for that owner
        /// and the SEID array. A node without RevInfo is skipped, but its children are still
        /// visited. Recursion depth equals tree depth.
        /// </summary>
        internal static void ResolveRevisionOwners(TreeNode node, SEID[] seids)
        {
            if (node.RevInfo != null)
                node.RevInfo.Owner = SerializeSeids.ResolveSeidField(node.RevInfo.Owner, seids);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
                ResolveRevisionOwners(child, seids);
        }
    }
}
