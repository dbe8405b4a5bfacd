/*
 * Serializes a TreeNode hierarchy depth-first under the SerializationBase contract: a null marker,
 * the root's repository id, then each node's name, FS protection and revision info, followed by
 * its child count and children, and finally one SEID table for the whole tree. Xlink and reference
 * nodes are recognised on the wire only by a prefix added to their name, and they carry extra
 * fields (an xlink, or a revision id and type) right after their revision info. Deserialize
 * rebuilds the nodes, then walks the tree to resolve each RevInfo.Owner against the SEID table and
 * to set the single stored RepId on every node.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Keeps the tree and the flags given at construction; both directions use these stored flags,
    /// so the writing and reading instances must be built with the same values.
    /// </summary>
    internal class SerializedTreeNode : SerializationBase
    {
        internal TreeNode Data { get { return mData; } }

        internal SerializedTreeNode(
            TreeNode data,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions)
        {
            mData = data;
            mbIncludeRevGuids = includeRevGuids;
            mHashInfoSerializationOptions = hashInfoSerializationOptions;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // Int16 -1 marks a null tree and 0 a present one; Deserialize tests only for -1.
            if (mData == null)
            {
                bw.WriteInt16(-1);
                return;
            }
            bw.WriteInt16(0); //not null

            // One manager and one cache serve the whole recursion, so the SEID table written at
            // the end covers every node.
            Dictionary<SEID, Int16> serializedSeidIndexCache = new Dictionary<SEID, Int16>();
            SerializedObjectManager serializator = new SerializedObjectManager(
                serializedSeidIndexCache, false, true);

            TreeNodeType nodeType = GetNodeType(mData);

            // For a reference root no RepId is taken from RevInfo and RepId.Invalid is written
            // instead. Deserialize assigns this single stored value to every node that has
            // RevInfo.
            RepId type = nodeType == TreeNodeType.Reference ?
                RepId.Invalid : mData.RevInfo.RepId;

            SerializedObjectManager.SerializeRepId(type, bw);

            SerializeTreeNode(
                mData,
                mbIncludeRevGuids,
                mHashInfoSerializationOptions,
                serializator,
                bw);

            SerializeSeids.SerializeSeidIndexCache(serializedSeidIndexCache, bw);
        }

        /// <summary>
        /// Pre-order walk: node fields, then type-specific extras, then a UInt32 child count, then
        /// each child recursively through the same serializator.
        /// </summary>
        internal static void SerializeTreeNode(
            TreeNode node,
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            TreeNodeType nodeType = GetNodeType(node);

            SerializeFields(node, nodeType,
                bIncludeRevGuids, hashInfoSerializationOptions, serializator, writer);

            if (nodeType == TreeNodeType.Reference)
            {
                writer.WriteInt64(((ReferenceTreeNode)node).RevId);
                writer.WriteByte((byte)((ReferenceTreeNode)node).RevType);
            }

            if (nodeType == TreeNodeType.Xlink)
                SerializedObjectManager.SerializeXlink(
                    XlinkTreeNode.GetXlink(node), writer);

            // The count is written even when it is zero, because DeserializeTreeNode always reads
            // it.
            UInt32 childrenCount = (UInt32)node.ChildrenCount;
            writer.WriteUInt32(childrenCount);

            if (childrenCount == 0)
                return;

            foreach (TreeNode child in node.Children)
                SerializeTreeNode(
                    child,
                    bIncludeRevGuids,
                    hashInfoSerializationOptions,
                    serializator,
                    writer);
        }

        /// <summary>
        /// Writes the name as it is, with no xlink or reference prefix; a null or empty name
        /// becomes an empty string.
        /// </summary>
        internal static void SerializeFields(
            TreeNode node,
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            string nodeName = string.IsNullOrEmpty(node.Name) ? string.Empty : node.Name;

            SerializeFields(
                nodeName,
                node.RevInfo,
                node.ItemFSProtection,
                bIncludeRevGuids,
                hashInfoSerializationOptions,
                serializator,
                writer);
        }

        static void SerializeFields(
            TreeNode node,
            TreeNodeType type,
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            string nodeName = node.Name != null ?
                node.Name : string.Empty;

            // The prefix encodes the node type inside the name. For example, an xlink node named
            // "lib" is written as XLINK_PREFFIX followed by "lib", and InstanceTreeNode removes it
            // with a Substring of the prefix length.
            if (type == TreeNodeType.Xlink)
                nodeName = AppendPrefix(nodeName, XLINK_PREFFIX);

            if (type == TreeNodeType.Reference)
                nodeName = AppendPrefix(nodeName, REF_PREFFIX);

            SerializeFields(
                nodeName,
                node.RevInfo,
                node.ItemFSProtection,
                bIncludeRevGuids,
                hashInfoSerializationOptions,
                serializator,
                writer);
        }

        /// <summary>
        /// This field order (name, Int32 protection, revision info) is the order
        /// DeserializeTreeNode reads back.
        /// </summary>
        static void SerializeFields(
            string name,
            RevisionInfo revInfo,
            int itemFSprotection,
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            writer.WriteString(name);
            writer.WriteInt32(itemFSprotection);
            serializator.SerializeRevisionInfo(
                revInfo,
                bIncludeRevGuids,
                hashInfoSerializationOptions,
                writer);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader is handled like the null marker and leaves Data null.
            if (br == null || br.ReadInt16() == -1)
            {
                mData = null;
                return;
            }

            int tick = Environment.TickCount;

            Dictionary<SEID, short> deserializedSeidTable = new Dictionary<SEID, short>();
            SerializedObjectManager serializator = new SerializedObjectManager(
                deserializedSeidTable, false, true);

            RepId repId = SerializedObjectManager.DeserializeRepId(br);

            mData = DeserializeTreeNode(
                mbIncludeRevGuids,
                mHashInfoSerializationOptions,
                br,
                serializator);

            SEID[] seids = SerializeSeids.DeserializeSeidArray(br);

            // Must run after the whole tree and the trailing SEID table have been read, since
            // owners are resolved against that table.
            ResolveFieldDependencies(mData, seids, repId);

            mLog.InfoFormat("Time deserializing TreeNode package {0} ms",
                Environment.TickCount - tick);
        }

        /// <summary>
        /// Recurses over all descendants. Nodes without RevInfo get no resolution, but their
        /// children are still visited.
        /// </summary>
        internal static void ResolveFieldDependencies(TreeNode node, SEID[] seids, RepId repId)
        {
            if (node.RevInfo != null)
            {
                node.RevInfo.Owner = SerializeSeids.ResolveSeidField(
                    node.RevInfo.Owner, seids);

                node.RevInfo.RepId = repId;
            }

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
                ResolveFieldDependencies(child, seids, repId);
        }

        /// <summary>
        /// Mirror of SerializeTreeNode: the prefix test in InstanceTreeNode decides whether extra
        /// reference or xlink fields are read before the child count.
        /// </summary>
        internal static TreeNode DeserializeTreeNode(
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader,
            SerializedObjectManager serializator)
        {
            string name = reader.ReadString();
            int itemfsprot = reader.ReadInt32();

            RevisionInfo revInfo = serializator.DeserializeRevisionInfo(
                bIncludeRevGuids,
                hashInfoSerializationOptions,
                reader);

            TreeNode node = InstanceTreeNode(reader, name, revInfo, itemfsprot);

            UInt32 childrenCount = reader.ReadUInt32();
            for (int i = 0; i < childrenCount; i++)
            {
                TreeNode child = DeserializeTreeNode(
                    bIncludeRevGuids,
                    hashInfoSerializationOptions,
                    reader,
                    serializator);

                // Children are attached in the order they appear in the stream.
                node.AddChildWithoutChecks(child);
            }

            return node;
        }

        /// <summary>
        /// The reference prefix is tested first, and a reference node is built from the revision id
        /// and type that follow, not from revInfo. An xlink node is built as a plain TreeNode,
        /// renamed without its prefix, then wrapped together with the xlink read next.
        /// </summary>
        static TreeNode InstanceTreeNode(
            PlasticBinaryReader reader,
            string name,
            RevisionInfo revInfo,
            int itemfsprot)
        {
            if (IsRefNode(name))
            {
                name = GetCleanName(name, REF_PREFFIX);
                long revId = reader.ReadInt64();
                EnumRevisionType revType = (EnumRevisionType)reader.ReadByte();
                return new ReferenceTreeNode(name, revId, itemfsprot, revType);
            }

            TreeNode node = new TreeNode(name, revInfo, itemfsprot);

            if (!IsXlinkNode(name))
                return node;

            node.Name = GetCleanName(name, XLINK_PREFFIX);
            Xlink xlink = SerializedObjectManager.DeserializeXlink(reader);
            return new XlinkTreeNode(node, xlink);
        }

        /// <summary>
        /// The xlink test comes before the reference test, so a node that matches both is
        /// serialized as an xlink.
        /// </summary>
        static TreeNodeType GetNodeType(TreeNode node)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
                return TreeNodeType.Xlink;

            if (ReferenceTreeNode.IsReference(node))
                return TreeNodeType.Reference;

            return TreeNodeType.Normal;
        }

        static bool IsXlinkNode(string name)
        {
            return name.StartsWith(XLINK_PREFFIX);
        }

        static bool IsRefNode(string name)
        {
            return name.StartsWith(REF_PREFFIX);
        }

        static bool IsSpecialNode(string name)
        {
            return name.IndexOf(SPECIAL_NODE_KEY) != -1;
        }

        /// <summary>
        /// Assumes name begins with preffix; it is called only after the matching StartsWith test
        /// succeeds.
        /// </summary>
        static string GetCleanName(string name, string preffix)
        {
            return name.Substring(preffix.Length);
        }

        static string AppendPrefix(string name, string preffix)
        {
            return preffix + name;
        }

        enum TreeNodeType { Normal, Xlink, Reference }

        TreeNode mData;
        readonly bool mbIncludeRevGuids = false;
        readonly SerializeHashInfo.Options mHashInfoSerializationOptions;

        /// <summary>
        /// Both prefixes end with SPECIAL_NODE_KEY; changing any of these constants changes how
        /// names are encoded in the stream.
        /// </summary>
        const string SPECIAL_NODE_KEY = "\\:/";
        const string XLINK_PREFFIX = "xlink\\:/";
        const string REF_PREFFIX = "ref\\:/";
    }
}
