/*
 * Writes a workspace tree of changed nodes depth-first, each node followed by its child count and
 * then its children, and reads it back in the same order. One SEID cache is shared by the whole
 * tree and written as a table after the last node; on reading, owners hold indices until that
 * table is read, and ResolveFieldDependencies then swaps in the SEIDs. Whether a node carries an
 * xlink is folded into its status byte, because no separate flag is written. Moved nodes met while
 * reading are registered with a MovedReferencesBuilder and resolved once the whole tree is in.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class WorkspaceTreeChangedNodeSerializer
    {
        /// <summary>
        /// Writer and reader must agree on includeRevGuids and the hash options, because neither is
        /// written to the stream.
        /// </summary>
        public static void Serialize(
            WorkspaceTreeChangedNode tree,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter bw)
        {
            Dictionary<SEID, short> seidCache = new Dictionary<SEID, short>();
            SerializedObjectManager serializator =
                new SerializedObjectManager(seidCache, true, true);

            SerializeWorkspaceTreeChangedNode(
                tree, includeRevGuids, hashInfoSerializationOptions, serializator, bw);

            SerializeSeids.SerializeSeidIndexCache(seidCache, bw);
        }

        static void SerializeWorkspaceTreeChangedNode(
            WorkspaceTreeChangedNode node,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            SerializedObjectManager serializator, PlasticBinaryWriter writer)
        {
            // The status byte must come first, because it is the only thing that tells the reader
            // an xlink block follows CheckedOut.
            writer.WriteByte(GetStatusToSerialize(node));
            writer.WriteString(node.Name == null ? string.Empty : node.Name);
            writer.WriteInt32(node.ItemFSProtection);
            writer.WriteInt32(node.ReplacedFsProtection);

            serializator.SerializeRevisionInfo(
                node.RevInfo, includeRevGuids, hashInfoSerializationOptions, writer);
            serializator.SerializeRevisionInfo(
                node.ReplacedRevInfo, includeRevGuids, hashInfoSerializationOptions, writer);

            writer.WriteBool(node.CheckedOut);

            if (node.Xlink != null)
                SerializedObjectManager.SerializeXlink(node.Xlink, writer);

            // For example, a node with two leaf children writes a count of 2, then each child's
            // full record, each ending in a count of 0.
            uint childrenCount = (uint)node.ChildrenCount;
            writer.WriteUInt32(childrenCount);

            if (childrenCount == 0)
                return;

            foreach(WorkspaceTreeChangedNode child in node.Children)
            {
                SerializeWorkspaceTreeChangedNode(
                    child, includeRevGuids, hashInfoSerializationOptions, serializator, writer);
            }
        }

        /// <summary>
        /// The tree must be read before the SEID table, which follows it in the stream, and move
        /// references are resolved before owners.
        /// </summary>
        internal static WorkspaceTreeChangedNode Deserialize(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader br)
        {
            Dictionary<SEID, short> seidCache = new Dictionary<SEID, short>();
            SerializedObjectManager serializator =
                new SerializedObjectManager(seidCache, true, true);

            MovedReferencesBuilder movedReferencesBuilder = new MovedReferencesBuilder();

            WorkspaceTreeChangedNode resultTree = DeserializeWorkspaceTreeChangedNode(
                includeRevGuids, hashInfoSerializationOptions, br, serializator,
                movedReferencesBuilder);

            // This runs only after the whole tree has been read, so every moved node has already
            // been registered with the builder.
            movedReferencesBuilder.ResolveMoveReferences();

            SEID[] resultSEIDs = SerializeSeids.DeserializeSeidArray(br);
            ResolveFieldDependencies(resultTree, resultSEIDs);

            return resultTree;
        }

        static WorkspaceTreeChangedNode DeserializeWorkspaceTreeChangedNode(
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader,
            SerializedObjectManager serializator,
            MovedReferencesBuilder movedRefsBuilder)
        {
            WorkspaceTreeChangedNode result = new WorkspaceTreeChangedNode();

            bool bXlink;

            result.Status = GetSerializedStatus(reader.ReadByte(), out bXlink);

            result.Name = reader.ReadString();
            result.ItemFSProtection = reader.ReadInt32();
            result.SetAsReplacedFsProtection(reader.ReadInt32());
            result.RevInfo = serializator.DeserializeRevisionInfo(
                includeRevGuids, hashInfoSerializationOptions, reader);
            result.SetAsReplaced(serializator.DeserializeRevisionInfo(
                includeRevGuids, hashInfoSerializationOptions, reader));
            result.CheckedOut = reader.ReadBoolean();

            if (bXlink)
                result.Xlink = SerializedObjectManager.DeserializeXlink(reader);

            if (result.Moved)
                movedRefsBuilder.CheckChangedNode(result);

            uint childrenCount = reader.ReadUInt32();

            if (childrenCount == 0)
                return result;

            // A count above int.MaxValue would overflow the int cast and the loop, so it is
            // rejected.
            if (childrenCount > int.MaxValue)
                throw new System.Exception(
                    "Invalid children count: " + childrenCount);

            // The child list is sized from the count read above before any child is added.
            result.InitChildrenWithKnownSize((int)childrenCount);

            for (int i = 0; i < childrenCount; i++)
                result.AddChildWithoutChecks(
                    DeserializeWorkspaceTreeChangedNode(
                    includeRevGuids, hashInfoSerializationOptions,
                    reader, serializator, movedRefsBuilder));

            return result;
        }

        /// <summary>
        /// Nodes without an xlink write their TreeNodeStatus value; xlink nodes write 201-203
        /// instead, and only Normal, Added and Deleted xlink nodes can be written.
        /// </summary>
        static byte GetStatusToSerialize(WorkspaceTreeChangedNode node)
        {
            if (node.Xlink == null)
                return (byte)node.Status;

            switch(node.Status)
            {
                case TreeNodeStatus.Normal:
                    return (byte)TreeSerializedNodeStatus.NormalXlink;
                case TreeNodeStatus.Added:
                    return (byte)TreeSerializedNodeStatus.AddedXlink;
                case TreeNodeStatus.Deleted:
                    return (byte)TreeSerializedNodeStatus.DeletedXlink;
                default:
                    throw new System.NotImplementedException(string.Format(
                        "The status {0} is not supported for xlinks", node.Status.ToString()));
            }
        }

        static TreeNodeStatus GetSerializedStatus(
            byte bstatus, out bool bXlink)
        {
            // A byte that is a defined TreeNodeStatus means no xlink; any other byte is taken as
            // an xlink code, and an unknown code throws. For example, 202 gives Added with bXlink
            // true.
            bool bExists = System.Enum.IsDefined(typeof(TreeNodeStatus), bstatus);

            if (bExists)
            {
                bXlink = false;

                return (TreeNodeStatus)bstatus;
            }

            TreeSerializedNodeStatus nodeStatus = (TreeSerializedNodeStatus)bstatus;

            bXlink = true;
            switch (nodeStatus)
            {
                case TreeSerializedNodeStatus.NormalXlink:
                    return TreeNodeStatus.Normal;
                case TreeSerializedNodeStatus.AddedXlink:
                    return TreeNodeStatus.Added;
                case TreeSerializedNodeStatus.DeletedXlink:
                    return TreeNodeStatus.Deleted;
                default:
                    throw new System.NotImplementedException(string.Format(
                        "The status {0} is not supported for xlinks", nodeStatus.ToString()));
            }
        }

        /// <summary>
        /// Walks the tree recursively and replaces the owner index in both revision infos of every
        /// node.
        /// </summary>
        static void ResolveFieldDependencies(
            WorkspaceTreeChangedNode node,
            SEID[] seids)
        {
            ResolveRevisionOwner(node.RevInfo, seids);
            ResolveRevisionOwner(node.ReplacedRevInfo, seids);

            if (!node.HasChildren)
                return;

            foreach(WorkspaceTreeChangedNode child in node.Children)
                ResolveFieldDependencies(child, seids);
        }

        static void ResolveRevisionOwner(RevisionInfo revInfo, SEID[] seids)
        {
            if (revInfo == null)
                return;

            revInfo.Owner = SerializeSeids.ResolveSeidField(
                revInfo.Owner, seids);
        }

        /// <summary>
        /// The reader relies on these values not also being defined TreeNodeStatus values, or xlink
        /// nodes would be read as plain ones.
        /// </summary>
        enum TreeSerializedNodeStatus : byte
        {
            NormalXlink = 201,
            AddedXlink = 202,
            DeletedXlink = 203,
        }
    }
}
