/*
 * Serializes a tree of changed nodes. It writes the repository id, a flag saying whether check-in
 * data follows each node, the nodes depth-first with each parent before its children, and last the
 * SEID table collected while writing. Xlinked nodes are marked by status bytes 201 to 203 and
 * carry only the xlink and optional check-in data, with no fields or children. Reading needs
 * SetNodeCreator called first, because the static creator builds every node. Moved nodes are
 * gathered while reading and paired once the whole tree exists, and SEID placeholders are resolved
 * after the trailing table is read.
 */
using System;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Serialization
{
    class SerializedTreeChangedNode : SerializationBase
    {
        /// <summary>
        /// Status codes for xlinked nodes, kept apart from TreeNodeStatus values so that one byte
        /// carries both the status and whether the node is an xlink.
        /// </summary>
        private enum TreeSerializedNodeStatus : byte
        {
            NormalXlink = 201,
            AddedXlink = 202,
            DeletedXlink = 203
        };

        internal interface ITreeChangedNodeCreator
        {
            ChangedNode CreateTreeChangedNode(
                string name,
                RevisionInfo revInfo,
                TreeNodeStatus status);
        };

        /// <summary>
        /// The creator is static, so one call affects every instance; Deserialize asserts that it
        /// has been set.
        /// </summary>
        internal static void SetNodeCreator(ITreeChangedNodeCreator creator)
        {
            mNodeCreator = creator;
        }

        internal ChangedNode Data
        {
            get
            {
                return mData;
            }
        }

        internal SerializedTreeChangedNode(
            RepId repId, ChangedNode data, bool bHasCheckInData,
            bool bIncludeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions)
        {
            mRepId = repId;
            mData = data;
            mbHasCheckInData = bHasCheckInData;
            mbIncludeRevGuids = bIncludeRevGuids;
            mHashInfoSerializationOptions = hashInfoSerializationOptions;
        }

        internal void InitializeForMemorySerialization()
        {
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // A null tree writes nothing at all, not even the repository id.
            if (mData == null)
                return;

            var seidIndexCache = new System.Collections.Generic.Dictionary<SEID, short>();
            var serializedObjectManager = new SerializedObjectManager(
                seidIndexCache, false, true);

            SerializedObjectManager.SerializeRepId(mRepId, bw);

            //writes if data is CheckedIn or notCheckedIn
            bw.WriteBool(mbHasCheckInData);

            SerializeTreeChangedNode(mData, serializedObjectManager, bw);

            SerializeSeids.SerializeSeidIndexCache(seidIndexCache, bw);
        }

        void SerializeTreeChangedNode(
            ChangedNode node, SerializedObjectManager serializator, PlasticBinaryWriter writer)
        {
            writer.WriteByte(GetStatusToSerialize(node));

            // Xlinked nodes stop here, so anything under them is not written; the reader likewise
            // builds them without children.
            if (node.Xlinked)
            {
                SerializedObjectManager.SerializeXlink(node.Xlink, writer);

                if (mbHasCheckInData)
                {
                    SerializeCheckinData(node.CheckinData, writer);
                }

                return;
            }

            // The reads in DeserializeTreeChangedNode must stay in step with what SerializeFields
            // writes. The checked-out flag, the optional check-in data and the child count follow.
            SerializedTreeNode.SerializeFields(
                node, mbIncludeRevGuids, mHashInfoSerializationOptions,
                serializator, writer);

            writer.WriteBool(node.CheckedOut);

            if (mbHasCheckInData)
            {
                SerializeCheckinData(node.CheckinData, writer);
            }

            //now it's children ..
            uint nChildren = (uint)node.ChildrenCount;

            writer.WriteUInt32(nChildren);

            if (nChildren == 0)
                return;

            foreach (ChangedNode child in node.Children)
            {
                SerializeTreeChangedNode(child, serializator, writer);
            }
        }

        void SerializeCheckinData(
            CheckinItemData ciData, PlasticBinaryWriter writer)
        {
            // Null check-in data is written as only the sentinel. The reader returns null on
            // seeing it and reads nothing further for that data.
            if (ciData == null)
            {
                writer.WriteInt64(NEW_ID_FOR_NULL_CHECKIN_DATA);
                return;
            }

            writer.WriteInt64(ciData.NewId);

            SerializeHashInfo.Serialize(ciData.Hash, mHashInfoSerializationOptions, writer);

            writer.WriteInt64(ciData.Size);
            writer.WriteInt32(ciData.ItemFSProtection);
            writer.WriteInt16((Int16)ciData.Type);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            CmAssert.AssertTrue(mNodeCreator != null);

            if (br == null)
            {
                mData = null;
                return;
            }

            int beginTime = System.Environment.TickCount;

            var seidIndex = new System.Collections.Generic.Dictionary<SEID, short>();
            var serializedObjectManager = new SerializedObjectManager(
                seidIndex, false, true);
            var movedRefsBuilder = new MovedReferencesBuilder();

            // mRepId and mbHasCheckInData are overwritten from the stream, so the values given to
            // the constructor do not affect reading.
            mRepId = SerializedObjectManager.DeserializeRepId(br);

            mbHasCheckInData = br.ReadBoolean();

            mData = DeserializeTreeChangedNode(
                br, serializedObjectManager, movedRefsBuilder);

            // Pairing runs only after the full tree is read, because a move's source and
            // destination can sit anywhere in it.
            movedRefsBuilder.ResolveMoveReferences();

            SEID[] seids = SerializeSeids.DeserializeSeidArray(br);

            // SEIDs come after the tree in the stream, so owners can only be resolved at this
            // point.
            SerializedTreeNode.ResolveFieldDependencies(
                mData, seids, mRepId);

            SerializationBase.mLog.InfoFormat(
                "Time deserializing TreeChangedNode package {0} ms",
                (System.Environment.TickCount - beginTime));
        }

        ChangedNode DeserializeTreeChangedNode(
            PlasticBinaryReader reader, SerializedObjectManager serializator,
            MovedReferencesBuilder movedRefsBuilder)
        {
            ChangedNode node = null;

            bool bIsXlinked;
            TreeNodeStatus nodeStatus = GetSerializedStatus(
                reader.ReadByte(), out bIsXlinked);

            if (bIsXlinked)
            {
                Xlink xlink = SerializedObjectManager.DeserializeXlink(reader);

                // Xlinked nodes are created without revision info and take their name from the
                // xlink.
                ChangedNode lixlnk = mNodeCreator.CreateTreeChangedNode(
                    xlink.Name, null, nodeStatus);

                lixlnk.Xlink = xlink;

                if (mbHasCheckInData)
                {
                    lixlnk.CheckinData = DeserializeCheckinItemData(reader);
                }

                return lixlnk;
            }

            string name = reader.ReadString();
            int itemFSProtection = reader.ReadInt32();

            RevisionInfo revInfo = serializator.DeserializeRevisionInfo(
                mbIncludeRevGuids,
                mHashInfoSerializationOptions,
                reader);

            node = mNodeCreator.CreateTreeChangedNode(
                name, revInfo, nodeStatus);

            // Only moved nodes are registered, keyed by item id, for pairing once the tree is
            // complete.
            if (node.Moved)
                movedRefsBuilder.CheckChangedNode(node);

            node.ItemFSProtection = itemFSProtection;

            node.CheckedOut = reader.ReadBoolean();

            if (mbHasCheckInData)
            {
                node.CheckinData = DeserializeCheckinItemData(reader);
            }

            // Read the children ...
            uint nChildren = reader.ReadUInt32();

            // Children are added without checks in the order they were written, recursing
            // depth-first as the writing side does.
            for (int i = 0; i < nChildren; i++)
            {
                node.AddChildWithoutChecks(DeserializeTreeChangedNode(
                    reader, serializator, movedRefsBuilder));
            }

            return node;
        }

        CheckinItemData DeserializeCheckinItemData(PlasticBinaryReader reader)
        {
            // Check-in data begins with NewId, which doubles as the null marker.
            Int64 newId = reader.ReadInt64();

            // The client doesn't send null contents for that treenode
            //  until getting folder's contents
            // Doing the check avoids instantiating objects that will be unused
            if (newId == NEW_ID_FOR_NULL_CHECKIN_DATA)
                return null;

            CheckinItemData ciData = new CheckinItemData();

            ciData.NewId = newId;

            ciData.Hash = SerializeHashInfo.Deserialize(
                mHashInfoSerializationOptions, reader);

            ciData.Size = reader.ReadInt64();
            ciData.ItemFSProtection = reader.ReadInt32();
            ciData.Type = (EnumRevisionType)(reader.ReadInt16());

            return ciData;
        }

        /// <summary>
        /// Nodes without an xlink write their TreeNodeStatus as a byte. Xlinked nodes map Normal,
        /// Added and Deleted to 201, 202 and 203, and any other status throws.
        /// </summary>
        byte GetStatusToSerialize(ChangedNode node)
        {
            if (node.Xlink == null)
                return (byte)node.Status;

            switch (node.Status)
            {
                case TreeNodeStatus.Normal:
                    return (byte)TreeSerializedNodeStatus.NormalXlink;
                case TreeNodeStatus.Added:
                    return (byte)TreeSerializedNodeStatus.AddedXlink;
                case TreeNodeStatus.Deleted:
                    return (byte)TreeSerializedNodeStatus.DeletedXlink;
                default:
                    throw new NotImplementedException(string.Format(
                        "The status {0} is not supported for xlinks",
                             node.Status.ToString()));
            }

        }

        /// <summary>
        /// A byte that is a defined TreeNodeStatus is taken as a plain node. Otherwise it is read
        /// as an xlink code: 202, for example, gives Added with bXlink true, and an unknown code
        /// throws.
        /// </summary>
        TreeNodeStatus GetSerializedStatus(byte bstatus, out bool bXlink)
        {
            bool bIsNormalStatus = Enum.IsDefined(
                typeof(TreeNodeStatus), bstatus);

            if (bIsNormalStatus)
            {
                bXlink = false;
                return (TreeNodeStatus)bstatus;
            }

            TreeSerializedNodeStatus xstatus = (TreeSerializedNodeStatus)bstatus;
            bXlink = true;

            switch (xstatus)
            {
                case TreeSerializedNodeStatus.NormalXlink:
                    return TreeNodeStatus.Normal;
                case TreeSerializedNodeStatus.AddedXlink:
                    return TreeNodeStatus.Added;
                case TreeSerializedNodeStatus.DeletedXlink:
                    return TreeNodeStatus.Deleted;
                default:
                    throw new NotImplementedException(string.Format(
                            "The status {0} is not supported for xlinks",
                            xstatus.ToString()));
            }
        }

        private RepId mRepId;
        private readonly bool mbIncludeRevGuids;
        private readonly SerializeHashInfo.Options mHashInfoSerializationOptions;

        private static ITreeChangedNodeCreator mNodeCreator;
        /// <summary>
        /// Sentinel written in place of NewId when a node has no check-in data.
        /// </summary>
        const long NEW_ID_FOR_NULL_CHECKIN_DATA = -5;

        ChangedNode mData = null;
        /// <summary>
        /// Set by the constructor for writing and read from the stream when deserializing.
        /// </summary>
        bool mbHasCheckInData = false;
    }

    /// <summary>
    /// Pairs the source and destination nodes of moves found during deserialization, matching them
    /// by item id.
    /// </summary>
    public class MovedReferencesBuilder
    {
        public void CheckChangedNode(ChangedNode node)
        {
            // A node flagged as both source and destination is recorded in both maps. A later node
            // with the same item id replaces an earlier one.
            if (!node.Moved)
                return;

            if (node.MovedSrc)
            {
                mMovedSrcNodes[node.RevInfo.ItemId] = node;
            }

            if (node.MovedDst)
            {
                mMovedDstNodes[node.RevInfo.ItemId] = node;
            }
        }

        public void ResolveMoveReferences()
        {
            // Each source that has a destination with the same item id gets a reference in both
            // directions. Unmatched nodes are left without one.
            foreach (var srcNodeEntry in mMovedSrcNodes)
            {
                ChangedNode srcNode;
                if (!mMovedSrcNodes.TryGetValue(srcNodeEntry.Key, out srcNode))
                {
                    continue;
                }

                ChangedNode dstNode;
                if (!mMovedDstNodes.TryGetValue(srcNodeEntry.Key, out dstNode))
                {
                    continue;
                }

                srcNode.SetMoveReference(dstNode);
                dstNode.SetMoveReference(srcNode);
            }
        }

        readonly System.Collections.Generic.Dictionary<long, ChangedNode> mMovedSrcNodes =
            new System.Collections.Generic.Dictionary<long, ChangedNode>();
        readonly System.Collections.Generic.Dictionary<long, ChangedNode> mMovedDstNodes =
            new System.Collections.Generic.Dictionary<long, ChangedNode>();
    }
}
