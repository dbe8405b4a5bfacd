/*
 * Writes a workspace tree to a binary stream and reads it back either as plain TreeNode objects or
 * as ConfigurationTreeNode objects bound to mount points. The layout is an Int16 version, the root
 * cm path, every node in pre-order, and finally a SEID table. Each node starts with a status byte
 * from LocalTreeSerializationStatus that says which optional fields follow, so the writer and
 * DeserializeNodeInfo must agree on field order. Readers collect every revision info during the
 * walk and fix up their owners only after the trailing SEID array has been read.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Xlinks;
using Codice.Client.Common.GameUI;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Serialization;

namespace Codice.CM.WorkspaceServer.DataStore.Trees
{
    internal static class LocalTreeSerializationStatus
    {
        /// <summary>
        /// Builds the flag byte that precedes each node: HasProtection when ItemFSProtection is not
        /// -1, HasChildren when the node has children, and Xlinked for xlink nodes. For example, a
        /// directory with children and no protection yields only HasChildren, so neither the Int32
        /// protection nor the xlink data is written for it.
        /// </summary>
        internal static NodeSerializationStatus GetStatus(TreeNode node)
        {
            NodeSerializationStatus result = NodeSerializationStatus.None;

            if (node.ItemFSProtection != -1)
                result = result | NodeSerializationStatus.HasProtection;

            if (node.HasChildren)
                result = result | NodeSerializationStatus.HasChildren;

            if (XlinkTreeNode.IsXlinkNode(node))
                result = result | NodeSerializationStatus.Xlinked;

            return result;
        }

        internal static bool HasFsProtection(NodeSerializationStatus status)
        {
            return IsFlagEnabled(status, NodeSerializationStatus.HasProtection);
        }

        internal static bool HasChildren(NodeSerializationStatus status)
        {
            return IsFlagEnabled(status, NodeSerializationStatus.HasChildren);
        }

        internal static bool IsXlink(NodeSerializationStatus status)
        {
            return IsFlagEnabled(status, NodeSerializationStatus.Xlinked);
        }

        /// <summary>
        /// True only when every bit of flag is also set in flags.
        /// </summary>
        static bool IsFlagEnabled(NodeSerializationStatus flags, NodeSerializationStatus flag)
        {
            return ((flags & flag) == flag);
        }
    }

    public static class LocalTreeSerializator
    {
        const short PreviousVersionWithoutRootCmPath = 2;
        /// <summary>
        /// Serialize always writes this version; IsValidContent rejects any version other than this
        /// one or 2.
        /// </summary>
        const short CurrentVersion = 4;
        const string RootCmPath = "/";

        public static void Serialize(PlasticBinaryWriter writer, string rootCmPath, TreeNode node)
        {
            writer.WriteInt16(CurrentVersion);
            writer.WriteString(rootCmPath);

            // This dictionary is handed to the serializer and written after the whole tree, so a
            // reader can only resolve revision owners once it reaches the end of the stream.
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager serializator = new SerializedObjectManager(seidIndex, true, true);

            SerializeTreeNode(writer, serializator, node);

            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);
        }

        /// <summary>
        /// Returns null when the version or the stored root path does not match rootCmPath.
        /// Otherwise it returns the tree plus every xlink node found, in pre-order. The reader must
        /// be positioned at the start of data written by Serialize.
        /// </summary>
        internal static MountTreeContent<TreeNode> DeserializeAsTreeNode(
            string rootCmPath, PlasticBinaryReader reader)
        {
            if (!IsValidContent(rootCmPath, reader))
                return null;

            SerializedObjectManager serializator = new SerializedObjectManager(null, true, true);
            List<RevisionInfo> revInfos = new List<RevisionInfo>();

            MountTreeContent<TreeNode> result = new MountTreeContent<TreeNode>();
            result.Tree = DeserializeTreeNode(reader, serializator, revInfos, result.XlinkNodes);

            SEID[] seids = SerializeSeids.DeserializeSeidArray(reader);

            // This must run after the SEID array is read, because the revision infos collected
            // during the walk still hold owner values that refer into that array.
            ResolveSeids(revInfos, seids);

            return result;
        }

        /// <summary>
        /// Works like DeserializeAsTreeNode, but each node is tied to a mount point: it starts from
        /// mount and switches to a derived mount below every xlink.
        /// </summary>
        internal static MountTreeContent<ConfigurationTreeNode> DeserializeAsConfigurationNode(
            MountPoint mount, string rootCmPath, PlasticBinaryReader reader)
        {
            if (!IsValidContent(rootCmPath, reader))
                return null;

            SerializedObjectManager serializator = new SerializedObjectManager(null, true, true);
            List<RevisionInfo> revInfos = new List<RevisionInfo>();

            MountTreeContent<ConfigurationTreeNode> result = new MountTreeContent<ConfigurationTreeNode>();
            result.Tree = DeserializeConfigurationNode(mount, reader, serializator, revInfos, result.XlinkNodes);

            SEID[] seids = SerializeSeids.DeserializeSeidArray(reader);

            ResolveSeids(revInfos, seids);

            return result;
        }

        static bool IsValidContent(string rootCmPath, PlasticBinaryReader reader)
        {
            short version = reader.ReadInt16();

            // this serialization doesn't support the old version because it doesn't store
            // the root path inside the file itself but relies on the cset (root cm path was "/")
            if (version == PreviousVersionWithoutRootCmPath)
                return rootCmPath == RootCmPath;

            // Any other version, such as 3, makes the content invalid.
            if (version != CurrentVersion)
                return false;

            // Reading the stored path here consumes it, which leaves the reader at the first node.
            return rootCmPath == reader.ReadString();
        }

        static TreeNode DeserializeTreeNode(
            PlasticBinaryReader reader,
            SerializedObjectManager serializator,
            List<RevisionInfo> revInfos,
            IList<TreeNode> xlinkNodes)
        {
            DeserializationNodeInfo nodeInfo = DeserializeNodeInfo(reader, serializator, revInfos);

            TreeNode result = new TreeNode(nodeInfo.Name, nodeInfo.RevInfo, nodeInfo.FsProtection);

            // An xlinked node is wrapped in XlinkTreeNode and listed before its children are read,
            // so xlinkNodes ends up in pre-order.
            if (nodeInfo.Xlink != null)
            {
                result = new XlinkTreeNode(result, nodeInfo.Xlink);
                xlinkNodes.Add(result);
            }

            // Children are read depth-first, in the same order SerializeTreeNode wrote them.
            for (int i = 0; i < nodeInfo.ChildrenCount; i++)
            {
                result.AddChildWithoutChecks(
                    DeserializeTreeNode(reader, serializator, revInfos, xlinkNodes));
            }

            return result;
        }

        static ConfigurationTreeNode DeserializeConfigurationNode(
            MountPoint mount,
            PlasticBinaryReader reader,
            SerializedObjectManager serializator,
            List<RevisionInfo> revInfos,
            IList<ConfigurationTreeNode> xlinkNodes)
        {
            DeserializationNodeInfo nodeInfo = DeserializeNodeInfo(reader, serializator, revInfos);

            // Below an xlink the tree belongs to another mount, whose id is built from the xlink
            // GUID and the parent mount id and which points to the xlink's repository spec. The
            // new mount is passed down to all descendants, so nested xlinks chain their ids.
            if (nodeInfo.Xlink != null)
            {
                mount = new MountPoint(
                    MountPointId.BuildForXlink(nodeInfo.Xlink.GUID, mount.Id),
                    nodeInfo.Xlink.RepSpec);
            }

            ConfigurationTreeNode result = new ConfigurationTreeNode(
                nodeInfo.Name, nodeInfo.RevInfo, mount, null, 
                nodeInfo.Xlink, nodeInfo.FsProtection, false);

            if (result.IsXlink)
                xlinkNodes.Add(result);

            for (int i = 0; i < nodeInfo.ChildrenCount; i++)
            {
                result.AddChild(
                    DeserializeConfigurationNode(mount, reader, serializator, revInfos, xlinkNodes));
            }

            return result;
        }

        static void SerializeTreeNode(
            PlasticBinaryWriter writer,
            SerializedObjectManager serializator,
            TreeNode node)
        {
            NodeSerializationStatus status = LocalTreeSerializationStatus.GetStatus(node);

            // The field order here must match DeserializeNodeInfo exactly, since the status byte
            // alone decides which optional fields the reader expects.
            writer.WriteByte((byte)status);

            writer.WriteString(node.Name);

            if (LocalTreeSerializationStatus.HasFsProtection(status))
                writer.WriteInt32(node.ItemFSProtection);

            if (LocalTreeSerializationStatus.IsXlink(status))
            {
                // The cast requires the xlink to be a ClientXlink. Its changeset id is written on
                // its own, right after the serialized xlink.
                ClientXlink xlink = (ClientXlink)XlinkTreeNode.GetXlink(node);
                SerializedObjectManager.SerializeXlink(
                    XlinkTreeNode.GetXlink(node),
                    writer);
                writer.WriteInt64(xlink.ChangesetId);
            }

            serializator.SerializeRevisionInfo(
                node.RevInfo,
                true,
                SerializeHashInfo.Options.UseBinary,
                writer);

            if (!LocalTreeSerializationStatus.HasChildren(status))
                return;

            // The count written here must equal the number of children enumerated below, or the
            // reader loses its place in the stream.
            writer.WriteInt32(node.ChildrenCount);
            foreach (TreeNode child in node.Children)
            {
                SerializeTreeNode(writer, serializator, child);
            }
        }

        static DeserializationNodeInfo DeserializeNodeInfo(
            PlasticBinaryReader reader,
            SerializedObjectManager serializator,
            List<RevisionInfo> revInfos)
        {
            DeserializationNodeInfo result = new DeserializationNodeInfo();

            NodeSerializationStatus status = (NodeSerializationStatus)reader.ReadByte();

            result.Name = reader.ReadString();

            // When the flag is absent, FsProtection keeps its default of -1, the same value
            // GetStatus treats as no protection.
            if (LocalTreeSerializationStatus.HasFsProtection(status))
                result.FsProtection = reader.ReadInt32();

            if (LocalTreeSerializationStatus.IsXlink(status))
            {
                // The changeset id is read separately and set on a clone of the deserialized
                // xlink.
                ClientXlink xlink = ClientXlink.Clone(
                    SerializedObjectManager.DeserializeXlink(reader));
                xlink.ChangesetId = reader.ReadInt64();
                result.Xlink = xlink;
            }

            result.RevInfo = serializator.DeserializeRevisionInfo(
                true, SerializeHashInfo.Options.UseBinary, reader);
            // Null revision infos are skipped, so owners are resolved only for revisions that are
            // present.
            if (result.RevInfo != null)
                revInfos.Add(result.RevInfo);

            if (LocalTreeSerializationStatus.HasChildren(status))
                result.ChildrenCount = reader.ReadInt32();

            return result;
        }

        static void ResolveSeids(List<RevisionInfo> revInfos, SEID[] seids)
        {
            foreach (RevisionInfo revInfo in revInfos)
                revInfo.Owner = SerializeSeids.ResolveSeidField(revInfo.Owner, seids);
        }

        /// <summary>
        /// The defaults stand for absent optional fields: no protection (-1), no xlink and zero
        /// children.
        /// </summary>
        class DeserializationNodeInfo
        {
            internal string Name = string.Empty;
            internal int FsProtection = -1;
            internal ClientXlink Xlink = null;
            internal RevisionInfo RevInfo = null;
            internal int ChildrenCount = 0;
        }
    }
}
