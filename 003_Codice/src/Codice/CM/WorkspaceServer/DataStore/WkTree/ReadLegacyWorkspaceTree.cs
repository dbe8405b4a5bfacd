/*
 * Reads a workspace tree stored in a legacy binary format. Read picks the source: the in-memory
 * buffer when it holds the whole tree, otherwise the file stream positioned at the data offset.
 * ReadFromStream reads the loaded changeset id and the repository spec and seid tables, then the
 * whole node tree through ReadNode, and finally the trailing transformer rules count. The version
 * byte becomes options once, and these options are passed down to decide which optional fields
 * each record holds. Because of this, every read must keep the exact order of the stored format.
 */
using System;
using System.IO;
using System.Collections;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.Utils;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    public static class ReadLegacyWorkspaceTree
    {
        /// <summary>
        /// From version 8 an Int32 protection value is stored per node; older data yields -1 and
        /// consumes no bytes.
        /// </summary>
        public static int ReadFsProtection(
            PlasticBinaryReader reader,
            LegacyWorkspaceTreeOptions.Options options)
        {
            if (LegacyWorkspaceTreeOptions.IsWorkspaceFsProtectionNeeded(options))
                return reader.ReadInt32();

            return -1;
        }

        internal static Result Read(
            byte version,
            Int32 treeSize,
            FileStream fileStream,
            byte[] dataBuffer,
            Int32 dataOffset,
            Int32 dataSize,
            IWorkspaceRevisionInfoCache revisionCache)
        {
            // Equal sizes mean the buffer already holds the whole tree. The stream covers dataSize
            // - dataOffset bytes from dataOffset; for example, dataSize 100 and offset 10 give 90
            // bytes starting at index 10.
            if (dataSize == treeSize)
            {
                using (MemoryStream sourceStream = new MemoryStream(
                    dataBuffer, dataOffset, dataSize - dataOffset))
                {
                    return ReadFromStream(version,
                        sourceStream, revisionCache);
                }
            }

            // Otherwise the tree is read straight from the file, starting at dataOffset.
            fileStream.Position = dataOffset;

            return ReadFromStream(version, fileStream, revisionCache);
        }

        static Result ReadFromStream(
            byte version, Stream stream, IWorkspaceRevisionInfoCache revisionCache)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);

            try
            {
                // The stored order is changeset id, repository spec table, seid table, root node,
                // then the optional rules count.
                long loadedChangesetId = reader.ReadInt64();

                IList repSpecs = RepSpecDataStore.ReadRepSpecs(reader);
                IList seids = SeidDataStore.ReadSeids(reader);

                LegacyWorkspaceTreeOptions.Options options =
                    LegacyWorkspaceTreeOptions.GetOptionsFromVersion(version);

                WorkspaceTreeNode wkTree = ReadNode(
                    reader,
                    repSpecs,
                    seids,
                    revisionCache,
                    options);

                // Only versions 4 and above store a rules count; zero is accepted, and any
                // positive count throws.
                if (LegacyWorkspaceTreeOptions.IsTransformedRulesVersion(options))
                {
                    int rulesCount = reader.ReadInt32();
                    if (rulesCount > 0)
                        throw new NotSupportedException(
                            "Transformer rules are not supported anymore.");
                }

                return new Result(wkTree, loadedChangesetId);
            }
            finally
            {
                // The reader is closed even when a read throws.
                reader.Close();
            }
        }

        /// <summary>
        /// Reads one node record depth-first: name, local info, an Int16 index into the repSpecs
        /// table, revision info, protection, any xlink data, then a UInt32 child count and that
        /// many child records. Recursion depth equals tree depth.
        /// </summary>
        static WorkspaceTreeNode ReadNode(
            PlasticBinaryReader reader,
            IList repSpecs,
            IList seids,
            IWorkspaceRevisionInfoCache cache,
            LegacyWorkspaceTreeOptions.Options options)
        {
            string name = reader.ReadString();
            FileLocalInfo localInfo = ReadFileLocalInfo(reader, options);
            // The index refers to the table read before the tree; an entry that is not a
            // RepositorySpec gives null.
            RepositorySpec repSpec = repSpecs[reader.ReadInt16()]
                as RepositorySpec;
            RevisionInfo revInfo = RevisionInfoDataStore
                .ReadRevisionInfoV8AndPrevious(
                    reader,
                    cache,
                    repSpec, seids,
                    LegacyWorkspaceTreeOptions.AreRepositoryModulesNeeded(options));
            int itemFsProtection = ReadFsProtection(reader, options);

            WorkspaceTreeNode result = BuildNode(
                reader, name, localInfo, repSpec, repSpecs,
                revInfo, itemFsProtection, options);

            // The child count follows any xlink data that BuildNode reads, so it must be read
            // after BuildNode.
            uint childrenSize = reader.ReadUInt32();

            if (childrenSize == 0)
                return result;

            //Pre initialize children list to avoid multiple array copies on Add
            result.InitChildrenWithKnownSize((int)childrenSize);

            for (int i = 0; i < childrenSize; i++)
            {
                WorkspaceTreeNode child = ReadNode(
                    reader,
                    repSpecs,
                    seids,
                    cache,
                    options);
                WorkspaceTreeNode.Raw.AddChild(result, child);
            }

            return result;
        }

        static WorkspaceTreeNode BuildNode(
            PlasticBinaryReader reader,
            string name,
            FileLocalInfo localInfo,
            RepositorySpec repSpec, IList repSpecs,
            RevisionInfo revInfo,
            int itemFsProtection,
            LegacyWorkspaceTreeOptions.Options options)
        {
            // The node type is encoded in the stored name, and GetCleanName strips that encoding.
            NodeType nodeType = StorableNodeTranslator.GetNodeTypeFromName(name);
            name = StorableNodeTranslator.GetCleanName(name, nodeType);

            // Before version 6 the stored local info holds only a timestamp. Size and hash are
            // therefore taken from the revision info, and directories or nodes lacking either part
            // get no local info.
            if (!LegacyWorkspaceTreeOptions.IsLocalInfoEnabled(options))
            {
                if (localInfo == null || revInfo == null || revInfo.Type == EnumRevisionType.enDirectory)
                {
                    localInfo = null;
                } else
                {
                    //Set the size to the one from the RevInfo
                    localInfo = new FileLocalInfo(localInfo.UtcTimestamp, revInfo.Size, revInfo.Hash);
                }
            }

            switch (nodeType)
            {
                case NodeType.STANDARD:
                    return WorkspaceNodeBuilder.CreateStandardNode(
                        repSpec, revInfo, localInfo, name, itemFsProtection);
                case NodeType.READ_ONLY_XLINK:
                case NodeType.WritableXlink:
                    // Xlink data sits in the stream only for xlink nodes, right after the
                    // protection value.
                    ClientXlink xlink = ReadXlink(reader, repSpecs, options);
                    xlink.Writable = nodeType == NodeType.WritableXlink;
                    return WorkspaceNodeBuilder.CreateXlinkNode(
                        repSpec, revInfo, localInfo, name, itemFsProtection, xlink);
                default:
                    // Any other node type stops the whole read.
                    throw new NotSupportedException(
                        string.Format("Not supported NodeType {0}", nodeType));
            }
        }

        /// <summary>
        /// A timestamp of -1 means the node has no local info, and nothing more is read for it.
        /// Otherwise the value is DateTime ticks. Before version 6 the size is set to 0 and the
        /// hash to empty, and BuildNode later replaces them.
        /// </summary>
        public static FileLocalInfo ReadFileLocalInfo(
            PlasticBinaryReader reader,
            LegacyWorkspaceTreeOptions.Options options)
        {
            long timestamp = reader.ReadInt64();
            if (timestamp == -1)
                return null;

            DateTime lastModifiedTime = new DateTime(timestamp);

            if (!LegacyWorkspaceTreeOptions.IsLocalInfoEnabled(options))
                return new FileLocalInfo(lastModifiedTime, 0, HashInfo.Empty);

            HashInfo hashInfo = ReadHashInfo(reader);
            long size = reader.ReadInt64();

            return new FileLocalInfo(lastModifiedTime, size, hashInfo);
        }

        /// <summary>
        /// The hash is stored as a Base64 string. An empty or null string gives HashInfo.Empty; 16
        /// decoded bytes mean Md5, and any other length, such as 20, is taken as Sha1.
        /// </summary>
        static HashInfo ReadHashInfo(PlasticBinaryReader reader)
        {
            string hashValue = reader.ReadString();

            if (string.IsNullOrEmpty(hashValue))
                return HashInfo.Empty;

            byte[] hashBytes = Convert.FromBase64String(hashValue);

            HashAlgorithmType type = hashBytes.Length == 16 ?
                HashAlgorithmType.Md5 : HashAlgorithmType.Sha1;

            return new HashInfo(type, hashBytes);
        }

        /// <summary>
        /// Reads xlink fields in stored order. Expansion rules follow only from version 3 onward.
        /// </summary>
        public static ClientXlink ReadXlink(
            PlasticBinaryReader reader, IList repSpecs,
            LegacyWorkspaceTreeOptions.Options options)
        {
            ClientXlink xlink = new ClientXlink();
            xlink.GUID = SerializedObjectManager.DeserializeGUID(reader);
            xlink.Name = reader.ReadString();
            xlink.ChangesetGuid = SerializedObjectManager.DeserializeGUID(reader);
            xlink.ChangesetId = reader.ReadInt64();
            xlink.Root = reader.ReadString();
            // This Int16 is an index into the same repository spec table used by the nodes.
            xlink.RepSpec = repSpecs[reader.ReadInt16()] as RepositorySpec;
            xlink.RelativeRepository = reader.ReadBoolean();
            xlink.RelativeServer = reader.ReadBoolean();
            if (!LegacyWorkspaceTreeOptions.AreXlinkExpansionRulesNeeded(options))
                return xlink;

            xlink.ExpansionRules = TreeXlinkExpansionRules.Read(reader);
            return xlink;
        }

        /// <summary>
        /// Holds the root of the read tree together with the changeset id stored at the start of
        /// the data.
        /// </summary>
        internal struct Result
        {
            internal Result(WorkspaceTreeNode wkTree, long csetId)
            {
                WorkspaceTree = wkTree;
                LoadedChangesetId = csetId;
            }

            internal readonly WorkspaceTreeNode WorkspaceTree;
            internal readonly long LoadedChangesetId;
        }
    }
}
