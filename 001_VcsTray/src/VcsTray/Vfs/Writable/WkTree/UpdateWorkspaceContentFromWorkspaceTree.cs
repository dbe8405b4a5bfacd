/*
 * Merges a serialized workspace tree file into an in-memory Tree.WorkspaceContent, updating,
 * creating or clearing nodes so they match the file. Update reads the version byte and the header
 * from the first block. It then hands the rest either to the stream-based legacy reader or, for
 * formats 9 to 11, to code that parses the trailing sections (transformer rules, xlink roots,
 * names, repositories, seids) first and walks the node rows afterwards. Each node goes through the
 * shared UpdateNodeControlledInfo, which fills the caller's update and cleanup lists, and each
 * child is recorded with its parent in parentsCache. Nodes in memory that have no entry in the
 * file lose their controlled info through CleanControlledInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.DataStore;
using Codice.CM.WorkspaceServer.DataStore.WkTree;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;

using GetFileAttributes = VcsTray.Vfs.Writable.GetFileAttributes;

namespace VcsTray.Vfs.Writable.WkTree
{
    /// <summary>
    /// The readers for formats 9 to 11 share the caller's byte buffer, which Update pins once. They
    /// move through it with ref offsets and sizes and refill it from the file when the bytes left
    /// run short.
    /// </summary>
    internal static class UpdateWorkspaceContentFromWorkspaceTree
    {
        /// <summary>
        /// Size of the child count that follows the root row and every non-file row. The root read
        /// requires room for a full row plus this count before it casts the row.
        /// </summary>
        private const int NUM_BYTES_INT32 = 4;
        /// <summary>
        /// These three constants give the bytes one raw node row takes in formats 9, 10 and 11.
        /// After each cast, the walkers advance dataOffset by exactly this amount, so each value
        /// must match the struct read at that position.
        /// </summary>
        private const int RAW_WK_TREE_NODE_V9_SIZE = 70;
        private const int RAW_WK_TREE_NODE_V10_SIZE = 87;
        private const int RAW_WK_TREE_NODE_V11_SIZE = 99;
        /// <summary>
        /// Per-child headroom for formats 9 to 11. Before a parent's child rows are read, the
        /// buffer must hold this many bytes per child beyond dataOffset, or it is refilled. For
        /// example, 5 children in format 10 need 5 × 124 = 620 bytes.
        /// </summary>
        private const int MAX_WK_TREE_CHILD_NODE_V9_SIZE = 106;
        private const int MAX_WK_TREE_CHILD_NODE_V10_SIZE = 124;
        private const int MAX_WK_TREE_CHILD_NODE_V11_SIZE = 148;
        /// <summary>
        /// Headroom required before an xlink's data is read in formats 9 to 11. The buffer is
        /// refilled when fewer than this many bytes remain past dataOffset, unless the file is
        /// already exhausted.
        /// </summary>
        private const int MAX_LEGACY_TREE_NODE_SIZE = 51200;

        /// <summary>
        /// Queue entry for the breadth-first walkers: a node whose child rows have not been read
        /// yet, paired with how many rows belong to it.
        /// </summary>
        internal struct ParentInfo
        {
            internal readonly Tree.Node Parent;
            /// <summary>
            /// Number of consecutive child rows that belong to Parent. An entry is enqueued only
            /// when this count is nonzero.
            /// </summary>
            internal readonly int ChildrenCount;

            internal ParentInfo(Tree.Node parent, int childrenCount)
            {
                Parent = parent;
                ChildrenCount = childrenCount;
            }
        }

        // Layout of the tree file, as 003's WorkspaceTreeDataStore writes it: the format version
        // byte at offset 24, the first record right after it; a shorter file holds no tree.
        private const int VERSION_OFFSET = 24;
        private const int FIRST_RECORD_OFFSET = 25;
        /// <summary>
        /// Serves two purposes: it is the minimum content size for a tree to be read at all, and it
        /// is how many bytes are read first when the file is larger than the buffer. It must cover
        /// the version byte and the header that follows it.
        /// </summary>
        private const int FIRST_BLOCK_SIZE = 49;

        /// <summary>
        /// Reads the version of the tree file and applies its tree to wkContent: formats 9 to 11
        /// through the buffer readers, older ones through the legacy stream reader.
        /// </summary>
        internal static unsafe void Update(
            WorkspaceInfo wkInfo,
            Tree.WorkspaceContent wkContent,
            int contentSize,
            FileStream file,
            byte[] dataBuffer,
            List<Tree.Node> nodesToUpdate,
            List<Tree.Node> nodesToCleanup,
            Dictionary<Tree.Node, Tree.Node> parentsCache,
            IDeleteCheckoutLocalData deleteCheckoutData)
        {
            // A file shorter than the first block leaves wkContent untouched, including its
            // version. For example, a 30-byte file returns here without any read.
            if (contentSize < FIRST_BLOCK_SIZE)
                return;

            // When the whole file fits in the buffer, it is read in one go, so dataSize equals
            // contentSize and later steps index the buffer directly. Otherwise only the first 49
            // bytes are read, and the rest is fetched on demand.
            int readFirstBlockSize = contentSize > dataBuffer.Length ? FIRST_BLOCK_SIZE : contentSize;
            int dataSize = file.Read(dataBuffer, 0, readFirstBlockSize);
            int dataOffset = FIRST_RECORD_OFFSET;

            // Buffer index 24 is the file's version byte only if the stream was at position 0
            // before the read above. Callers must therefore hand over a stream positioned at the
            // start of the file.
            byte version = dataBuffer[VERSION_OFFSET];
            WorkspaceTreeDataStore.CheckIsValidVersion(wkInfo, version);
            // The version is stored before the format branch, so both the legacy path and the
            // buffer path leave it in wkContent.
            wkContent.UpdateWkTreeVersion(version);

            // Any version outside 9 to 11 goes to the stream reader, which starts at byte 25. It
            // also receives whatever the first read already put in the buffer.
            if (version < 9 || version > 11)
            {
                LegacyVersion.Update(
                    wkContent, contentSize, file, dataBuffer, dataOffset, dataSize, version,
                    nodesToUpdate, nodesToCleanup, parentsCache, deleteCheckoutData);
                return;
            }

            fixed (byte* dataPtr = dataBuffer)
            {
                // The header is copied straight out of the pinned buffer, right after the version
                // byte. Its section offsets are absolute positions in the file, and -1 marks an
                // absent section.
                ReadWorkspaceTree.Headers headers = *((ReadWorkspaceTree.Headers*)(dataPtr + dataOffset));
                wkContent.SetChangesetId(headers.LoadedChangesetId);

                // The node rows end where the first trailing section starts.
                int segmentOffsets = headers.TransformerRulesOffset == -1 ?
                    headers.XlinkRootsOffset == -1 ? headers.NamesOffset : headers.XlinkRootsOffset :
                    headers.TransformerRulesOffset;

                // With the whole file in the buffer, the absolute offset doubles as a buffer
                // index. Otherwise the next lines seek the file to that offset and set dataSize to
                // 0, so the first section reader refills the buffer. For example, with no
                // transformer rules or xlink roots and NamesOffset 4000, parsing starts at 4000.
                dataOffset = segmentOffsets;
                if (contentSize > dataSize)
                {
                    file.Position = segmentOffsets;
                    dataSize = 0;
                }

                // When present, the transformer rules section comes first among the trailing
                // sections. It must be consumed before the xlink roots so that dataOffset lands on
                // them.
                if (headers.TransformerRulesOffset != -1)
                {
                    CheckNoTransformerRules(
                        dataPtr, dataBuffer, ref dataOffset, ref dataSize, file, contentSize);
                }

                // The sections are read in file order, each reader continuing from the dataOffset
                // the previous one left. Each call passes the offset of the section that follows
                // it, so reordering these calls would parse one section as another. xlinkRoots
                // stays null when the file has none and is handed to ReadXlink as is.
                List<string> xlinkRoots = headers.XlinkRootsOffset == -1 ?
                    null :
                    ReadWorkspaceTree.ReadStrings(
                        headers.NamesOffset, dataPtr,
                        dataBuffer, ref dataOffset, ref dataSize, file, contentSize);

                List<string> names = ReadWorkspaceTree.ReadStrings(
                    headers.RepositoryOffset, dataPtr,
                    dataBuffer, ref dataOffset, ref dataSize, file, contentSize);

                List<RawRepository> repositories = ReadWorkspaceTree.ReadRepositories(
                    headers.SeidDataOffset, dataPtr,
                    dataBuffer, ref dataOffset, ref dataSize, file, contentSize);

                // Seids are the last section, so this read gets no end offset.
                List<SEID> seids = ReadWorkspaceTree.ReadSeids(
                    dataPtr, dataBuffer, ref dataOffset, ref dataSize, file, contentSize);

                // Back to the node rows, right after the header.
                dataOffset = FIRST_RECORD_OFFSET + ReadWorkspaceTree.Headers.SIZE;
                // Same split as before. If the file is larger than the data read so far, it is
                // sought back to the first node row and the buffer is emptied; a file held
                // entirely in the buffer is simply indexed from there.
                if (contentSize > dataSize)
                {
                    file.Position = dataOffset;
                    dataSize = 0;
                }

                // readLimit is segmentOffsets, so refills during the node walk never read past the
                // last node row into the sections already parsed.
                UpdateTree(
                    wkContent.GetTree(), dataPtr,
                    dataBuffer, dataOffset, dataSize,
                    file, segmentOffsets,
                    seids, repositories, names, xlinkRoots,
                    nodesToUpdate, nodesToCleanup, parentsCache, deleteCheckoutData,
                    version);
            }
        }

        /// <summary>
        /// Picks the format-specific walker. Update reaches it only with 9, 10 or 11, and each
        /// walker reads rows of its own fixed size.
        /// </summary>
        private static unsafe void UpdateTree(
            Tree.Node root,
            byte* dataPtr,
            byte[] dataBuffer, int dataOffset, int dataSize,
            FileStream file, int readLimit,
            List<SEID> seids,
            List<RawRepository> repositories,
            List<string> names,
            List<string> xlinkRoots,
            List<Tree.Node> nodesToUpdate,
            List<Tree.Node> nodesToCleanup,
            Dictionary<Tree.Node, Tree.Node> parentsCache,
            IDeleteCheckoutLocalData deleteCheckoutData,
            byte version)
        {
            switch (version)
            {
                case 9:
                    Version9.UpdateTree(
                        root,
                        dataPtr,
                        dataBuffer, dataOffset, dataSize,
                        file, readLimit,
                        seids,
                        repositories,
                        names,
                        xlinkRoots,
                        nodesToUpdate,
                        nodesToCleanup,
                        parentsCache,
                        deleteCheckoutData);
                    break;
                case 10:
                    Version10.UpdateTree(
                        root,
                        dataPtr,
                        dataBuffer, dataOffset, dataSize,
                        file, readLimit,
                        seids,
                        repositories,
                        names,
                        xlinkRoots,
                        nodesToUpdate,
                        nodesToCleanup,
                        parentsCache,
                        deleteCheckoutData);
                    break;
                case 11:
                    Version11.UpdateTree(
                        root,
                        dataPtr,
                        dataBuffer, dataOffset, dataSize,
                        file, readLimit,
                        seids,
                        repositories,
                        names,
                        xlinkRoots,
                        nodesToUpdate,
                        nodesToCleanup,
                        parentsCache,
                        deleteCheckoutData);
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Unsupported workspace tree version: {version}");
            }
        }

        /// <summary>
        /// Consumes the count at the start of the transformer rules section. A nonzero count raises
        /// NotSupportedException, so only an empty section lets the parse go on.
        /// </summary>
        private static unsafe void CheckNoTransformerRules(
            byte* dataPtr,
            byte[] dataBuffer, ref int dataOffset, ref int dataSize,
            FileStream file, int readLimit)
        {
            // Refills when fewer than four bytes remain between dataOffset and dataSize. For
            // example, after the seek in Update leaves both at 0, the check always triggers a
            // read.
            if (dataOffset + NUM_BYTES_INT32 > dataSize)
            {
                ReadWorkspaceTree.ReadContentToBuffer(
                    dataBuffer,
                    ref dataOffset,
                    ref dataSize,
                    file,
                    readLimit);
            }

            if (ReadWorkspaceTree.ReadInt(dataPtr, ref dataOffset) != 0)
                throw new NotSupportedException("Transformed rules are not supported");
        }

        /// <summary>
        /// Applies one node's record to its in-memory node, with different rules for existing and
        /// new nodes. An existing node always gets the new controlled info. Only an existing file
        /// passing the timestamp checks also gets its size and timestamp and joins nodesToUpdate. A
        /// new node is initialised from the record and joins nodesToCleanup.
        /// </summary>
        private static void UpdateNodeControlledInfo(
            Tree.Node node,
            bool bIsNew,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            int fsProtection,
            FileLocalInfo fileLocalInfo,
            ClientXlink xlink,
            List<Tree.Node> nodesToUpdate,
            List<Tree.Node> nodesToCleanup,
            IDeleteCheckoutLocalData deleteCheckoutData)
        {
            // Captured before SetControlledInfo overwrites it, because the timestamp and checkout
            // checks below compare against the old values.
            Tree.Node.Controlled prevControlled = node.ControlledInfo;

            if (!bIsNew)
            {
                node.SetControlledInfo(repSpec, revInfo, xlink, fsProtection, fileLocalInfo);

                // Directories, and files without recorded local info, keep only the new controlled
                // info and are not queued.
                if (node.IsDirectory())
                    return;

                if (fileLocalInfo == null)
                    return;

                // Equal timestamps count as already applied. A previous record of 10:00 with a new
                // one of 10:05 goes on; a previous 10:05 with a new 10:05 stops here.
                if (prevControlled != null &&
                    prevControlled.LocalInfo != null &&
                    prevControlled.LocalInfo.UtcTimestamp >= fileLocalInfo.UtcTimestamp)
                {
                    return;
                }

                // A file written on disk after the recorded timestamp keeps its current size and
                // time. With a record at 10:05 and a last write at 10:07, nothing more changes; a
                // last write at 10:05 or earlier goes on.
                if (node.GetUtcLastWriteTime() > fileLocalInfo.UtcTimestamp)
                    return;

                node.UpdateWriteLocalInfo(fileLocalInfo.UtcTimestamp, fileLocalInfo.Size);

                // The next check skips a node with no previous controlled info. When a file is not new
                // and its recorded local timestamp is newer than both the previous one and the
                // node's last write time, it gets the new size and timestamp. A previous checkout
                // is dropped before the node is queued for a content update.
                if (prevControlled != null &&
                    prevControlled.IsCheckedOut &&
                    DiscardLocalCheckout(
                        repSpec,
                        revInfo,
                        prevControlled.RepSpec,
                        prevControlled.RevInfo))
                {
                    deleteCheckoutData.Delete(node.GetNodeId());
                }

                // Only existing files that passed every check above reach this point.
                nodesToUpdate.Add(node);
                return;
            }

            // new node
            System.IO.FileAttributes attributes = GetFileAttributes.FromEnumRevisionType(
                revInfo != null ? revInfo.Type : default(EnumRevisionType));

            // A new node takes the recorded timestamp converted to local time, or the current time
            // if there is none. Its attributes come from the revision type, or from the enum
            // default without a revision. Its size comes from the local info, else the revision,
            // else 0. For example, no local info and a 2048-byte revision give 2048.
            node.InitControlled(
                fileLocalInfo != null ? fileLocalInfo.UtcTimestamp.ToLocalTime() : DateTime.Now,
                attributes,
                fileLocalInfo != null ? fileLocalInfo.Size : revInfo == null ? 0 : revInfo.Size,
                repSpec,
                revInfo,
                xlink,
                fsProtection);

            // New nodes are queued for cleanup rather than update, whatever their type.
            nodesToCleanup.Add(node);
        }

        /// <summary>
        /// Builds a name lookup over a copy of the node's children, so the walkers can remove
        /// matched entries and create new children without disturbing it. Names compare
        /// case-insensitively, and of two children that differ only in case, the later one in the
        /// copy wins. A node without children gets an empty dictionary.
        /// </summary>
        private static Dictionary<string, Tree.Node> GetIndexedChildren(Tree.Node node)
        {
            List<Tree.Node> nodeChildren = node.GetChildrenCopy();

            if (nodeChildren == null || nodeChildren.Count == 0)
                return new Dictionary<string, Tree.Node>(0, StringComparer.OrdinalIgnoreCase);

            Dictionary<string, Tree.Node> result =
                new Dictionary<string, Tree.Node>(
                    nodeChildren.Count, StringComparer.OrdinalIgnoreCase);

            foreach (Tree.Node child in nodeChildren)
                result[child.Name] = child;

            return result;
        }

        /// <summary>
        /// Clears controlled info on the node, then breadth-first on every descendant reached
        /// through GetControlledChildren. An uncontrolled starting node is left as is and ends the
        /// call at once.
        /// </summary>
        private static void CleanControlledInfo(Tree.Node node)
        {
            if (!node.IsControlled())
                return;

            node.CleanControlledInfo();

            if (!node.IsDirectory())
                return;

            // A directory with no controlled children needs no queue; clearing the node itself is
            // enough.
            if (node.GetControlledChildrenCount() == 0)
                return;

            Queue<Tree.Node> pendingNodes = new Queue<Tree.Node>();
            pendingNodes.Enqueue(node);

            while (pendingNodes.Count > 0)
            {
                node = pendingNodes.Dequeue();

                List<Tree.Node> children = node.GetControlledChildren();
                foreach (Tree.Node child in children)
                {
                    child.CleanControlledInfo();

                    // Files and directories without controlled children are cleared but not
                    // queued, so the walk goes only as deep as controlled content goes.
                    if (!child.IsDirectory())
                        continue;

                    if (child.GetControlledChildrenCount() == 0)
                        continue;

                    pendingNodes.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Decides whether a previous checkout is dropped when a checked-out file gets a new
        /// record. It returns true when the new revision is not checked out. It also returns true
        /// when the new revision is checked out but under a different repository spec or a
        /// different parent id. For example, the same spec and parent 42 on both sides keep the
        /// checkout.
        /// </summary>
        private static bool DiscardLocalCheckout(
            RepositorySpec newRepSpec,
            RevisionInfo newRevInfo,
            RepositorySpec oldRepSpec,
            RevisionInfo oldRevInfo)
        {
            if (!newRevInfo.CheckedOut)
                return true;

            return !newRepSpec.Equals(oldRepSpec)
                || oldRevInfo.ParentId != newRevInfo.ParentId;
        }

        /// <summary>
        /// Reads formats other than 9 to 11 with a binary reader. The reader walks the tree
        /// depth-first, one record after another, instead of casting fixed-size rows.
        /// </summary>
        private static class LegacyVersion
        {
            internal static void Update(
                Tree.WorkspaceContent wkContent,
                int contentSize,
                FileStream fileStream, byte[] dataBuffer, int dataOffset, int dataSize,
                byte version,
                List<Tree.Node> nodesToUpdate,
                List<Tree.Node> nodesToCleanup,
                Dictionary<Tree.Node, Tree.Node> parentsCache,
                IDeleteCheckoutLocalData deleteCheckoutData)
            {
                // When the first read already took the whole file, the records are parsed from the
                // buffer starting at byte 25. Otherwise the file is repositioned at byte 25 and
                // parsed from disk.
                if (dataSize == contentSize)
                {
                    using (MemoryStream dataStream = new MemoryStream(
                        dataBuffer, dataOffset, contentSize - dataOffset))
                    {
                        UpdateFromStream(
                            wkContent, dataStream,
                            version,
                            nodesToUpdate,
                            nodesToCleanup,
                            parentsCache,
                            deleteCheckoutData);
                    }

                    return;
                }

                fileStream.Position = dataOffset;

                UpdateFromStream(
                    wkContent, fileStream,
                    version,
                    nodesToUpdate,
                    nodesToCleanup,
                    parentsCache,
                    deleteCheckoutData);
            }

            private static void UpdateFromStream(
                Tree.WorkspaceContent wkContent,
                Stream stream,
                byte version,
                List<Tree.Node> nodesToUpdate,
                List<Tree.Node> nodesToCleanup,
                Dictionary<Tree.Node, Tree.Node> parentsCache,
                IDeleteCheckoutLocalData deleteCheckoutData)
            {
                PlasticBinaryReader wkTreeReader = new PlasticBinaryReader(stream);

                try
                {
                    // The fields must be read in this order: changeset id, repository specs,
                    // seids, then the root's type name. The reader has no offsets to jump with.
                    wkContent.SetChangesetId(wkTreeReader.ReadInt64());

                    List<RepositorySpec> repSpecs = RepSpecDataStore.ReadRepSpecs(wkTreeReader);
                    List<SEID> seids = SeidDataStore.ReadSeids(wkTreeReader);

                    // The options derived from the version decide which optional fields each
                    // record holds, so they must come from the version byte read in Update.
                    LegacyWorkspaceTreeOptions.Options options =
                        LegacyWorkspaceTreeOptions.GetOptionsFromVersion(version);

                    string wkNodeTypeName = wkTreeReader.ReadString();
                    NodeType wkNodeType = StorableNodeTranslator.GetNodeTypeFromName(wkNodeTypeName);
                    // The root must be a plain node. An xlink or any other root type throws before
                    // any tree node is changed.
                    if (wkNodeType != NodeType.Normal)
                        throw new NotSupportedException(string.Format(
                            "Not supportted type {0} for root.", wkNodeType));

                    UpdateTree(
                        wkContent.GetTree(), false, wkNodeType,
                        wkTreeReader,
                        repSpecs,
                        seids,
                        options,
                        nodesToUpdate,
                        nodesToCleanup,
                        parentsCache,
                        deleteCheckoutData);
                }
                finally
                {
                    wkTreeReader.Close();
                }
            }

            /// <summary>
            /// Walks depth-first. It applies the node's own record and reads its child count, then
            /// reads each child's record followed at once by that child's whole subtree, so a
            /// subtree sits contiguously after its root record. Children matched by clean name are
            /// updated, unknown ones are created, and those left unmatched lose their controlled
            /// info.
            /// </summary>
            private static void UpdateTree(
                Tree.Node node,
                bool bIsNew,
                NodeType wkNodeType,
                PlasticBinaryReader wkTreeReader,
                List<RepositorySpec> repSpecs,
                List<SEID> seids,
                LegacyWorkspaceTreeOptions.Options options,
                List<Tree.Node> nodesToUpdate,
                List<Tree.Node> nodesToCleanup,
                Dictionary<Tree.Node, Tree.Node> parentsCache,
                IDeleteCheckoutLocalData deleteCheckoutData)
            {
                UpdateNodeControlledInfo(
                    node, bIsNew, wkNodeType, wkTreeReader,
                    repSpecs, seids, options,
                    nodesToUpdate,
                    nodesToCleanup,
                    deleteCheckoutData);

                uint childrenCount = wkTreeReader.ReadUInt32();

                // With no children in either the file or memory, there is nothing to match, so
                // building the index is skipped.
                if (childrenCount == 0 &&
                    node.GetChildrenCount() == 0)
                    return;

                Dictionary<string, Tree.Node> indexedChildren =
                    GetIndexedChildren(node);

                for (int i = 0; i < childrenCount; i++)
                {
                    string wkNodeTypeName = wkTreeReader.ReadString();
                    NodeType childNodeType =
                        StorableNodeTranslator.GetNodeTypeFromName(wkNodeTypeName);

                    // The child's name comes from the same string that gave its type.
                    string childName = StorableNodeTranslator.GetCleanName(
                        wkNodeTypeName, childNodeType);

                    Tree.Node child;
                    if (indexedChildren.TryGetValue(childName, out child))
                    {
                        // Dictionary.Add throws if child is already a key, so each node may be
                        // reached only once per cache.
                        parentsCache.Add(child, node);

                        UpdateTree(
                            child, false, childNodeType, wkTreeReader,
                            repSpecs, seids, options,
                            nodesToUpdate,
                            nodesToCleanup,
                            parentsCache,
                            deleteCheckoutData);

                        // Removing the match leaves only unreceived children for the cleanup loop.
                        // A second entry under the same name is then no longer found in the index
                        // and goes to CreateChild.
                        indexedChildren.Remove(childName);
                        continue;
                    }

                    child = node.CreateChild(childName);
                    parentsCache.Add(child, node);

                    UpdateTree(
                        child, true, childNodeType, wkTreeReader,
                        repSpecs, seids, options,
                        nodesToUpdate,
                        nodesToCleanup,
                        parentsCache,
                        deleteCheckoutData);
                }

                // Whatever stays in the index had no entry in the file at this level.
                foreach (Tree.Node nonReceivedNode in indexedChildren.Values)
                    CleanControlledInfo(nonReceivedNode);
            }

            /// <summary>
            /// Reads one legacy record's fields in file order: local info, a 16-bit repository
            /// index, revision, protection and, for xlink types only, the xlink. It then hands them
            /// to the shared outer method.
            /// </summary>
            private static void UpdateNodeControlledInfo(
                Tree.Node node,
                bool bIsNew,
                NodeType wkNodeType,
                PlasticBinaryReader wkTreeReader,
                List<RepositorySpec> repSpecs,
                List<SEID> seids,
                LegacyWorkspaceTreeOptions.Options options,
                List<Tree.Node> nodesToUpdate,
                List<Tree.Node> nodesToCleanup,
                IDeleteCheckoutLocalData deleteCheckoutData)
            {
                FileLocalInfo fileLocalInfo =
                    ReadLegacyWorkspaceTree.ReadFileLocalInfo(wkTreeReader, options);

                // The 16-bit value indexes the spec list read at the top; an index past its end
                // throws ArgumentOutOfRangeException.
                RepositorySpec repSpec =
                    repSpecs[wkTreeReader.ReadInt16()];

                RevisionInfo revInfo =
                    RevisionInfoDataStore.ReadRevisionInfoV8AndPrevious(wkTreeReader,
                        null, repSpec, seids,
                        LegacyWorkspaceTreeOptions.AreRepositoryModulesNeeded(options));

                int fsProtection =
                    ReadLegacyWorkspaceTree.ReadFsProtection(
                        wkTreeReader, options);

                ClientXlink xlink = null;

                if (wkNodeType == NodeType.ReadonlyXlink ||
                    wkNodeType == NodeType.WritableXlink)
                {
                    xlink = ReadLegacyWorkspaceTree.ReadXlink(
                        wkTreeReader, repSpecs, options);

                    // The writable flag comes from the node type, not from the xlink data.
                    xlink.Writable = wkNodeType == NodeType.WritableXlink;
                }

                UpdateWorkspaceContentFromWorkspaceTree.UpdateNodeControlledInfo(
                    node, bIsNew, repSpec, revInfo,
                    fsProtection, fileLocalInfo, xlink,
                    nodesToUpdate,
                    nodesToCleanup,
                    deleteCheckoutData);
            }
        }

        /// <summary>
        /// Walks format 10 rows breadth-first from dataOffset up to readLimit. The root row and its
        /// child count come first. After that, each queued parent's child rows sit together, in the
        /// order the parents were enqueued. A file row is followed by its local info. Every other
        /// row is followed by its own child count, and an xlink row then by its xlink data.
        /// </summary>
        private static class Version10
        {
            internal static unsafe void UpdateTree(
                Tree.Node root,
                byte* dataPtr,
                byte[] dataBuffer, int dataOffset, int dataSize,
                FileStream file, int readLimit,
                List<SEID> seids,
                List<RawRepository> repositories,
                List<string> names,
                List<string> xlinkRoots,
                List<Tree.Node> nodesToUpdate,
                List<Tree.Node> nodesToCleanup,
                Dictionary<Tree.Node, Tree.Node> parentsCache,
                IDeleteCheckoutLocalData deleteCheckoutData)
            {
                // Once the file position reaches readLimit, refills stop and the remaining rows
                // are read from what the buffer already holds.
                bool bIsEndOfStream = file.Position >= readLimit;

                // Requires room for the root row plus its 4-byte child count. For example, with
                // dataOffset 0 and dataSize 0 after the seek in Update, 0 + 87 + 4 > 0 forces the
                // first read.
                if (!bIsEndOfStream &&
                    dataOffset + RAW_WK_TREE_NODE_V10_SIZE + NUM_BYTES_INT32 > dataSize)
                {
                    ReadWorkspaceTree.ReadContentToBuffer(
                        dataBuffer,
                        ref dataOffset,
                        ref dataSize,
                        file,
                        readLimit);

                    bIsEndOfStream = file.Position >= readLimit;
                }

                // The row is read by casting the pinned buffer at dataOffset, so the buffer must
                // hold all 87 bytes of it at this point.
                RawWorkspaceTreeNodeV10 rwkNode =
                    *(RawWorkspaceTreeNodeV10*)(dataPtr + dataOffset);

                dataOffset += RAW_WK_TREE_NODE_V10_SIZE;

                RawRepository rawRepository =
                    repositories[rwkNode.RepositoryIndex];

                RevisionInfo revInfo = ReadWorkspaceTree.Version10.BuildRevisionInfo(
                    rawRepository.Id, rwkNode, seids);

                // The root is always treated as an existing node, with no local info and no xlink.
                UpdateNodeControlledInfo(
                    root,
                    false,
                    rawRepository.Spec,
                    revInfo,
                    rwkNode.FsProtection,
                    null,
                    null,
                    nodesToUpdate,
                    nodesToCleanup,
                    deleteCheckoutData);

                int childrenCount =
                    ReadWorkspaceTree.ReadInt(dataPtr, ref dataOffset);

                // If the file gives the root no children, all its controlled children lose their
                // controlled info. A null list means there are none.
                if (childrenCount == 0)
                {
                    List<Tree.Node> children = root.GetControlledChildren();
                    if (children == null)
                        return;

                    foreach (Tree.Node child in children)
                        CleanControlledInfo(child);

                    return;
                }

                Queue<ParentInfo> pendingNodes =
                    new Queue<ParentInfo>();

                pendingNodes.Enqueue(new ParentInfo(root, childrenCount));

                do
                {
                    ParentInfo parent = pendingNodes.Dequeue();
                    int childrenToProcess = parent.ChildrenCount;

                    // For example, a parent with 3 children at dataOffset 1000 and dataSize 1300
                    // needs 1000 + 3 × 124 = 1372 > 1300 bytes, so the buffer is refilled before
                    // the loop.
                    if (!bIsEndOfStream &&
                        dataOffset + childrenToProcess * MAX_WK_TREE_CHILD_NODE_V10_SIZE
                        > dataSize)
                    {
                        ReadWorkspaceTree.ReadContentToBuffer(
                            dataBuffer,
                            ref dataOffset,
                            ref dataSize,
                            file,
                            readLimit);

                        bIsEndOfStream = file.Position >= readLimit;
                    }

                    // The index is built once per parent, so matching is against that parent's
                    // children as they were before its rows were read.
                    Dictionary<string, Tree.Node> indexedChildren =
                        GetIndexedChildren(parent.Parent);

                    for (int i = 0; i < childrenToProcess; i++)
                    {
                        RawWorkspaceTreeNodeV10 rwkChild =
                            *(RawWorkspaceTreeNodeV10*)(dataPtr + dataOffset);

                        dataOffset += RAW_WK_TREE_NODE_V10_SIZE;

                        // NameIndex points into the names section read in Update.
                        string childName = names[rwkChild.NameIndex];

                        bool bIsNew;
                        Tree.Node child;
                        if (indexedChildren.TryGetValue(childName, out child))
                        {
                            bIsNew = false;
                            indexedChildren.Remove(childName);
                        }
                        else
                        {
                            child = parent.Parent.CreateChild(childName);
                            bIsNew = true;
                        }

                        // As in the legacy walker, a node that is already in parentsCache makes
                        // Add throw.
                        parentsCache.Add(child, parent.Parent);

                        RawRepository childRawRepository =
                            repositories[rwkChild.RepositoryIndex];

                        RevisionInfo childRevInfo = ReadWorkspaceTree.Version10.BuildRevisionInfo(
                            childRawRepository.Id, rwkChild, seids);

                        // File rows carry local info and no child count, so files are never
                        // queued.
                        if (rwkChild.Type == (byte)WkNodeType.File)
                        {
                            FileLocalInfo fileLocalInfo = ReadWorkspaceTree.Version10.ReadFileLocalInfo(dataPtr, ref dataOffset);

                            UpdateNodeControlledInfo(
                                child, bIsNew, childRawRepository.Spec, childRevInfo,
                                rwkChild.FsProtection, fileLocalInfo, null,
                                nodesToUpdate,
                                nodesToCleanup,
                                deleteCheckoutData);

                            continue;
                        }

                        // Every non-file row carries a child count, xlinks included. A positive
                        // count queues the child so its rows are read when the queue reaches it.
                        childrenCount =
                            ReadWorkspaceTree.ReadInt(dataPtr, ref dataOffset);

                        if (childrenCount > 0)
                            pendingNodes.Enqueue(new ParentInfo(child, childrenCount));

                        // Directories are updated after being queued, which is harmless because
                        // their children are read only later.
                        if (rwkChild.Type == (byte)WkNodeType.Directory)
                        {
                            UpdateNodeControlledInfo(
                                child, bIsNew, childRawRepository.Spec, childRevInfo,
                                rwkChild.FsProtection, null, null,
                                nodesToUpdate,
                                nodesToCleanup,
                                deleteCheckoutData);

                            continue;
                        }

                        // Before xlink data is read, at least 51,200 bytes must be available past
                        // dataOffset unless the file is exhausted.
                        if (!bIsEndOfStream &&
                            dataOffset + MAX_LEGACY_TREE_NODE_SIZE
                            > dataSize)
                        {
                            ReadWorkspaceTree.ReadContentToBuffer(
                                dataBuffer, ref dataOffset, ref dataSize, file, readLimit);

                            bIsEndOfStream = file.Position >= readLimit;
                        }

                        if (rwkChild.Type == (byte)WkNodeType.DirectoryXlink ||
                            rwkChild.Type == (byte)WkNodeType.FileXlink)
                        {
                            ClientXlink xlink = ReadWorkspaceTree.ReadXlink(
                                childRawRepository.Spec,
                                childName,
                                rwkChild.Type == (byte)WkNodeType.FileXlink,
                                dataPtr,
                                ref dataOffset,
                                xlinkRoots);

                            UpdateNodeControlledInfo(
                                child, bIsNew, childRawRepository.Spec, childRevInfo,
                                rwkChild.FsProtection, null, xlink,
                                nodesToUpdate,
                                nodesToCleanup,
                                deleteCheckoutData);

                            continue;
                        }

                        // The reported position is the start of the offending row, since
                        // dataOffset was already advanced past it.
                        throw new Exception(string.Format("Not supported node type {0} at {1}",
                            rwkChild.Type, dataOffset - RAW_WK_TREE_NODE_V10_SIZE));

                    }  // for

                    // Children of this parent that were missing from the file lose their
                    // controlled info before the next parent is taken.
                    foreach (Tree.Node nonReceivedNode in indexedChildren.Values)
                        CleanControlledInfo(nonReceivedNode);

                } while (pendingNodes.Count > 0);
            }
        }

        /// <summary>
        /// Performs the same walk as Version10, but over format 11 rows of 99 bytes. Rows are cast
        /// as RawWorkspaceTreeNode and decoded by the Version11 helpers, with 148 bytes of headroom
        /// per child.
        /// </summary>
        private static class Version11
        {
            internal static unsafe void UpdateTree(
                Tree.Node root,
                byte* dataPtr,
                byte[] dataBuffer, int dataOffset, int dataSize,
                FileStream file, int readLimit,
                List<SEID> seids,
                List<RawRepository> repositories,
                List<string> names,
                List<string> xlinkRoots,
                List<Tree.Node> nodesToUpdate,
                List<Tree.Node> nodesToCleanup,
                Dictionary<Tree.Node, Tree.Node> parentsCache,
                IDeleteCheckoutLocalData deleteCheckoutData)
            {
                bool bIsEndOfStream = file.Position >= readLimit;

                // The 99-byte root row plus its 4-byte child count must be buffered before the
                // cast.
                if (!bIsEndOfStream &&
                    dataOffset + RAW_WK_TREE_NODE_V11_SIZE + NUM_BYTES_INT32 > dataSize)
                {
                    ReadWorkspaceTree.ReadContentToBuffer(
                        dataBuffer,
                        ref dataOffset,
                        ref dataSize,
                        file,
                        readLimit);

                    bIsEndOfStream = file.Position >= readLimit;
                }

                RawWorkspaceTreeNode rwkNode =
                    *(RawWorkspaceTreeNode*)(dataPtr + dataOffset);

                dataOffset += RAW_WK_TREE_NODE_V11_SIZE;

                RawRepository rawRepository =
                    repositories[rwkNode.RepositoryIndex];

                RevisionInfo revInfo = ReadWorkspaceTree.Version11.BuildRevisionInfo(
                    rawRepository.Id, rwkNode, seids);

                UpdateNodeControlledInfo(
                    root,
                    false,
                    rawRepository.Spec,
                    revInfo,
                    rwkNode.FsProtection,
                    null,
                    null,
                    nodesToUpdate,
                    nodesToCleanup,
                    deleteCheckoutData);

                int childrenCount =
                    ReadWorkspaceTree.ReadInt(dataPtr, ref dataOffset);

                if (childrenCount == 0)
                {
                    List<Tree.Node> children = root.GetControlledChildren();
                    if (children == null)
                        return;

                    foreach (Tree.Node child in children)
                        CleanControlledInfo(child);

                    return;
                }

                Queue<ParentInfo> pendingNodes =
                    new Queue<ParentInfo>();

                pendingNodes.Enqueue(new ParentInfo(root, childrenCount));

                do
                {
                    ParentInfo parent = pendingNodes.Dequeue();
                    int childrenToProcess = parent.ChildrenCount;

                    // For example, 4 children need 4 × 148 = 592 bytes past dataOffset, or the
                    // buffer is refilled.
                    if (!bIsEndOfStream &&
                        dataOffset + childrenToProcess * MAX_WK_TREE_CHILD_NODE_V11_SIZE
                        > dataSize)
                    {
                        ReadWorkspaceTree.ReadContentToBuffer(
                            dataBuffer,
                            ref dataOffset,
                            ref dataSize,
                            file,
                            readLimit);

                        bIsEndOfStream = file.Position >= readLimit;
                    }

                    Dictionary<string, Tree.Node> indexedChildren =
                        GetIndexedChildren(parent.Parent);

                    for (int i = 0; i < childrenToProcess; i++)
                    {
                        RawWorkspaceTreeNode rwkChild =
                            *(RawWorkspaceTreeNode*)(dataPtr + dataOffset);

                        dataOffset += RAW_WK_TREE_NODE_V11_SIZE;

                        string childName = names[rwkChild.NameIndex];

                        bool bIsNew;
                        Tree.Node child;
                        if (indexedChildren.TryGetValue(childName, out child))
                        {
                            bIsNew = false;
                            indexedChildren.Remove(childName);
                        }
                        else
                        {
                            child = parent.Parent.CreateChild(childName);
                            bIsNew = true;
                        }

                        parentsCache.Add(child, parent.Parent);

                        RawRepository childRawRepository =
                            repositories[rwkChild.RepositoryIndex];

                        RevisionInfo childRevInfo = ReadWorkspaceTree.Version11.BuildRevisionInfo(
                            childRawRepository.Id, rwkChild, seids);

                        if (rwkChild.Type == (byte)WkNodeType.File)
                        {
                            FileLocalInfo fileLocalInfo = ReadWorkspaceTree.Version11.ReadFileLocalInfo(dataPtr, ref dataOffset);

                            UpdateNodeControlledInfo(
                                child, bIsNew, childRawRepository.Spec, childRevInfo,
                                rwkChild.FsProtection, fileLocalInfo, null,
                                nodesToUpdate,
                                nodesToCleanup,
                                deleteCheckoutData);

                            continue;
                        }

                        // As in format 10, xlink rows carry a count too and may queue children of
                        // their own.
                        childrenCount =
                            ReadWorkspaceTree.ReadInt(dataPtr, ref dataOffset);

                        if (childrenCount > 0)
                            pendingNodes.Enqueue(new ParentInfo(child, childrenCount));

                        if (rwkChild.Type == (byte)WkNodeType.Directory)
                        {
                            UpdateNodeControlledInfo(
                                child, bIsNew, childRawRepository.Spec, childRevInfo,
                                rwkChild.FsProtection, null, null,
                                nodesToUpdate,
                                nodesToCleanup,
                                deleteCheckoutData);

                            continue;
                        }

                        if (!bIsEndOfStream &&
                            dataOffset + MAX_LEGACY_TREE_NODE_SIZE
                            > dataSize)
                        {
                            ReadWorkspaceTree.ReadContentToBuffer(
                                dataBuffer, ref dataOffset, ref dataSize, file, readLimit);

                            bIsEndOfStream = file.Position >= readLimit;
                        }

                        if (rwkChild.Type == (byte)WkNodeType.DirectoryXlink ||
                            rwkChild.Type == (byte)WkNodeType.FileXlink)
                        {
                            ClientXlink xlink = ReadWorkspaceTree.ReadXlink(
                                childRawRepository.Spec,
                                childName,
                                rwkChild.Type == (byte)WkNodeType.FileXlink,
                                dataPtr,
                                ref dataOffset,
                                xlinkRoots);

                            UpdateNodeControlledInfo(
                                child, bIsNew, childRawRepository.Spec, childRevInfo,
                                rwkChild.FsProtection, null, xlink,
                                nodesToUpdate,
                                nodesToCleanup,
                                deleteCheckoutData);

                            continue;
                        }

                        // The offset reported is where the unsupported 99-byte row began.
                        throw new Exception(string.Format("Not supported node type {0} at {1}",
                            rwkChild.Type, dataOffset - RAW_WK_TREE_NODE_V11_SIZE));

                    }  // for

                    // Unmatched children of this parent are cleared before the next parent is
                    // dequeued.
                    foreach (Tree.Node nonReceivedNode in indexedChildren.Values)
                        CleanControlledInfo(nonReceivedNode);

                } while (pendingNodes.Count > 0);
            }
        }

        /// <summary>
        /// Performs the same walk over format 9 rows of 70 bytes, using the Version9 decoders and
        /// 106 bytes of headroom per child.
        /// </summary>
        private static class Version9
        {
            internal static unsafe void UpdateTree(
                Tree.Node root,
                byte* dataPtr,
                byte[] dataBuffer, int dataOffset, int dataSize,
                FileStream file, int readLimit,
                List<SEID> seids,
                List<RawRepository> repositories,
                List<string> names,
                List<string> xlinkRoots,
                List<Tree.Node> nodesToUpdate,
                List<Tree.Node> nodesToCleanup,
                Dictionary<Tree.Node, Tree.Node> parentsCache,
                IDeleteCheckoutLocalData deleteCheckoutData)
            {
                bool bIsEndOfStream = file.Position >= readLimit;

                // The 70-byte root row plus the 4-byte child count must be buffered before the
                // cast.
                if (!bIsEndOfStream &&
                    dataOffset + RAW_WK_TREE_NODE_V9_SIZE + NUM_BYTES_INT32 > dataSize)
                {
                    ReadWorkspaceTree.ReadContentToBuffer(
                        dataBuffer,
                        ref dataOffset,
                        ref dataSize,
                        file,
                        readLimit);

                    bIsEndOfStream = file.Position >= readLimit;
                }

                RawWorkspaceTreeNodeV9 rwkNode =
                    *(RawWorkspaceTreeNodeV9*)(dataPtr + dataOffset);

                dataOffset += RAW_WK_TREE_NODE_V9_SIZE;

                RawRepository rawRepository =
                    repositories[rwkNode.RepositoryIndex];

                RevisionInfo revInfo = ReadWorkspaceTree.Version9.BuildRevisionInfo(
                    rawRepository.Id, rwkNode, seids);

                UpdateNodeControlledInfo(
                    root,
                    false,
                    rawRepository.Spec,
                    revInfo,
                    rwkNode.FsProtection,
                    null,
                    null,
                    nodesToUpdate,
                    nodesToCleanup,
                    deleteCheckoutData);

                int childrenCount =
                    ReadWorkspaceTree.ReadInt(dataPtr, ref dataOffset);

                if (childrenCount == 0)
                {
                    List<Tree.Node> children = root.GetControlledChildren();
                    if (children == null)
                        return;

                    foreach (Tree.Node child in children)
                        CleanControlledInfo(child);

                    return;
                }

                Queue<ParentInfo> pendingNodes =
                    new Queue<ParentInfo>();

                pendingNodes.Enqueue(new ParentInfo(root, childrenCount));

                do
                {
                    ParentInfo parent = pendingNodes.Dequeue();
                    int childrenToProcess = parent.ChildrenCount;

                    // For example, 10 children need 10 × 106 = 1,060 bytes past dataOffset.
                    if (!bIsEndOfStream &&
                        dataOffset + childrenToProcess * MAX_WK_TREE_CHILD_NODE_V9_SIZE
                        > dataSize)
                    {
                        ReadWorkspaceTree.ReadContentToBuffer(
                            dataBuffer,
                            ref dataOffset,
                            ref dataSize,
                            file,
                            readLimit);

                        bIsEndOfStream = file.Position >= readLimit;
                    }

                    Dictionary<string, Tree.Node> indexedChildren =
                        GetIndexedChildren(parent.Parent);

                    for (int i = 0; i < childrenToProcess; i++)
                    {
                        RawWorkspaceTreeNodeV9 rwkChild =
                            *(RawWorkspaceTreeNodeV9*)(dataPtr + dataOffset);

                        dataOffset += RAW_WK_TREE_NODE_V9_SIZE;

                        string childName = names[rwkChild.NameIndex];

                        bool bIsNew;
                        Tree.Node child;
                        if (indexedChildren.TryGetValue(childName, out child))
                        {
                            bIsNew = false;
                            indexedChildren.Remove(childName);
                        }
                        else
                        {
                            child = parent.Parent.CreateChild(childName);
                            bIsNew = true;
                        }

                        parentsCache.Add(child, parent.Parent);

                        RawRepository childRawRepository =
                            repositories[rwkChild.RepositoryIndex];

                        RevisionInfo childRevInfo = ReadWorkspaceTree.Version9.BuildRevisionInfo(
                            childRawRepository.Id, rwkChild, seids);

                        if (rwkChild.Type == (byte)WkNodeType.File)
                        {
                            FileLocalInfo fileLocalInfo = ReadWorkspaceTree.Version9.ReadFileLocalInfo(dataPtr, ref dataOffset);

                            UpdateNodeControlledInfo(
                                child, bIsNew, childRawRepository.Spec, childRevInfo,
                                rwkChild.FsProtection, fileLocalInfo, null,
                                nodesToUpdate,
                                nodesToCleanup,
                                deleteCheckoutData);

                            continue;
                        }

                        // As in the other formats, every non-file row, xlinks included, carries a
                        // child count.
                        childrenCount =
                            ReadWorkspaceTree.ReadInt(dataPtr, ref dataOffset);

                        if (childrenCount > 0)
                            pendingNodes.Enqueue(new ParentInfo(child, childrenCount));

                        if (rwkChild.Type == (byte)WkNodeType.Directory)
                        {
                            UpdateNodeControlledInfo(
                                child, bIsNew, childRawRepository.Spec, childRevInfo,
                                rwkChild.FsProtection, null, null,
                                nodesToUpdate,
                                nodesToCleanup,
                                deleteCheckoutData);

                            continue;
                        }

                        // The same 51,200-byte headroom applies before xlink data in format 9.
                        if (!bIsEndOfStream &&
                            dataOffset + MAX_LEGACY_TREE_NODE_SIZE
                            > dataSize)
                        {
                            ReadWorkspaceTree.ReadContentToBuffer(
                                dataBuffer, ref dataOffset, ref dataSize, file, readLimit);

                            bIsEndOfStream = file.Position >= readLimit;
                        }

                        if (rwkChild.Type == (byte)WkNodeType.DirectoryXlink ||
                            rwkChild.Type == (byte)WkNodeType.FileXlink)
                        {
                            ClientXlink xlink = ReadWorkspaceTree.ReadXlink(
                                childRawRepository.Spec,
                                childName,
                                rwkChild.Type == (byte)WkNodeType.FileXlink,
                                dataPtr,
                                ref dataOffset,
                                xlinkRoots);

                            UpdateNodeControlledInfo(
                                child, bIsNew, childRawRepository.Spec, childRevInfo,
                                rwkChild.FsProtection, null, xlink,
                                nodesToUpdate,
                                nodesToCleanup,
                                deleteCheckoutData);

                            continue;
                        }

                        throw new Exception(string.Format("Not supported node type {0} at {1}",
                            rwkChild.Type, dataOffset - RAW_WK_TREE_NODE_V9_SIZE));

                    }  // for

                    // Children of this parent missing from the file lose their controlled info
                    // here.
                    foreach (Tree.Node nonReceivedNode in indexedChildren.Values)
                        CleanControlledInfo(nonReceivedNode);

                } while (pendingNodes.Count > 0);
            }
        }
    }
}
