/*
 * Patches an existing binary workspace tree file in place instead of writing it from scratch.
 * Update reads the header block and the repository and SEID tables, and seeds indexes with those
 * entries in file order. It then writes the loaded changeset id and overwrites each given node's
 * record at its FileIndex, using the layout for version 9, 10 or 11. When the index counts no
 * longer match the counts read from the file, the repository and SEID tables and the header block
 * are rewritten. One FileStream and one dataBuffer are shared by every step, so each step sets the
 * stream position before it reads or writes.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    public static class UpdateWorkspaceTree
    {
        /// <summary>
        /// Byte offset where the headers struct starts in the file; UpdateChangesetId also writes
        /// the changeset id directly at this offset.
        /// </summary>
        const int HEADERS_START_OFFSET = 25;
        const int NODE_HEADERS_SIZE = 24;
        /// <summary>
        /// 25 + 24: the prefix before the headers plus the headers themselves, so one read of 49
        /// bytes covers the whole header block.
        /// </summary>
        const int READ_HEADERS_BYTES_TO_READ = 49;

        /// <summary>
        /// Fixed record size per format version; file nodes carry an extra local-info block right
        /// after it. For example, a version 11 file node rewrites 99 + 49 = 148 bytes, and a
        /// directory node rewrites 99.
        /// </summary>
        const int NODE_FIXED_SIZE_V9 = 70;
        const int NODE_FILE_EXTRA_SIZE_V9 = 36;
        const int NODE_FIXED_SIZE_V10 = 87;
        const int NODE_FILE_EXTRA_SIZE_V10 = 37;
        const int NODE_FIXED_SIZE = 99;
        const int NODE_FILE_EXTRA_SIZE = 49;

        internal static void Update(List<WorkspaceTreeNode> nodesToUpdate, long loadedChangesetId, FileStream file, byte[] dataBuffer, byte version)
        {
            // With no nodes to change, only the changeset id is touched, and the header,
            // repository and SEID reads are skipped entirely.
            if (nodesToUpdate.Count == 0)
            {
                UpdateChangesetId(file, (int)loadedChangesetId);
                return;
            }

            List<RawRepository> repositories;
            List<SEID> storableSeids;

            // ReadHeaders reads from the stream's current position and parses the headers at
            // buffer offset 25, so the stream must be at the start of the file when Update is
            // called.
            var readHeaders = ReadHeaders(file, dataBuffer, out repositories, out storableSeids);

            // The index is seeded in the file's stored order, so an entry already on disk keeps
            // its position, and nodes that are not rewritten still refer to the right entry.
            WriteWorkspaceTree.RepositoryIndex repositoryIndex = new WriteWorkspaceTree.RepositoryIndex(repositories.Count);
            foreach (RawRepository repository in repositories)
                repositoryIndex.GetRepositoryIndex(repository.Spec, repository.Id);

            WriteWorkspaceTree.ShortStringIndex seidsIndex = new WriteWorkspaceTree.ShortStringIndex(storableSeids.Count);       // v10
            foreach (SEID seid in storableSeids)                                           // v10
                seidsIndex.GetIndex(seid.Data);                                            // v10

            // The changeset id is written before any node, so it is already on disk even if a
            // later node update throws.
            UpdateChangesetId(file, (int)loadedChangesetId);

            foreach (WorkspaceTreeNode node in nodesToUpdate)
            {
                UpdateWorkspaceTreeNode(node, file, dataBuffer, repositoryIndex, seidsIndex, version);
            }

            // Equal counts mean the nodes added no repository or SEID entries, so the tables and
            // offsets on disk are still valid and nothing more is written.
            if (repositories.Count == repositoryIndex.Values.Count &&
                storableSeids.Count == seidsIndex.Values.Count)                            // v10
            {
                return;
            }

            // The headers struct still holds the id read from disk; without this, the header
            // rewrite below would put the old id back over the one just written.
            readHeaders.LoadedChangesetId = (int)loadedChangesetId;
            RewriteHeadersRepositoriesAndSeids(readHeaders, repositoryIndex, seidsIndex, file, dataBuffer, version);
        }

        static void UpdateChangesetId(FileStream file, int loadedChangesetId)
        {
            PlasticBinaryWriter writer = new PlasticBinaryWriter(file);

            try
            {
                file.Seek(HEADERS_START_OFFSET, SeekOrigin.Begin);
                writer.WriteInt32(loadedChangesetId);
            }
            finally
            {
                // The writer is flushed but not closed, so the shared stream stays open for the
                // following file calls.
                writer.Flush();
            }
        }

        /// <summary>
        /// Picks the raw record layout by file version. An unsupported version throws here, after
        /// Update has already written the changeset id.
        /// </summary>
        static void UpdateWorkspaceTreeNode(
            WorkspaceTreeNode wkNode,
            FileStream file,
            byte[] dataBuffer,
            WriteWorkspaceTree.RepositoryIndex repositoryIndex,
            WriteWorkspaceTree.ShortStringIndex seidDataIndex,                             // v10
            byte version
        )
        {
            switch (version)
            {
                case WriteWorkspaceTree.VERSION_09:
                    UpdateWorkspaceTreeNode_Version9(wkNode, file, dataBuffer, repositoryIndex, seidDataIndex);
                    break;

                case WriteWorkspaceTree.VERSION_10:
                    UpdateWorkspaceTreeNode_Version10(wkNode, file, dataBuffer, repositoryIndex, seidDataIndex);
                    break;

                case WriteWorkspaceTree.VERSION_11:
                    UpdateWorkspaceTreeNode_Version11(wkNode, file, dataBuffer, repositoryIndex, seidDataIndex);
                    break;

                default:
                    throw new InvalidOperationException($"Unsupported workspace tree version: {version}");
            }
        }

        /// <summary>
        /// The existing fixed record is read first so that its NameIndex can be carried into the
        /// rebuilt record, because the names table is not rewritten. Everything else is rebuilt
        /// from wkNode, and the record is written back at the same offset.
        /// </summary>
        static unsafe void UpdateWorkspaceTreeNode_Version9(
            WorkspaceTreeNode wkNode,
            FileStream file,
            byte[] dataBuffer,
            WriteWorkspaceTree.RepositoryIndex repositoryIndex,
            WriteWorkspaceTree.ShortStringIndex seidDataIndex)
        {
            int writeSize = 0;

            file.Seek(wkNode.FileIndex, SeekOrigin.Begin);
            file.Read(dataBuffer, 0, NODE_FIXED_SIZE_V9);

            ClientXlink clientXlink = XlinkWorkspaceTreeNode.GetXlink(wkNode);

            fixed (byte* pData = dataBuffer)
            {
                // The record read from disk is used only to supply NameIndex to the builder below.
                RawWorkspaceTreeNodeV9 node = *(RawWorkspaceTreeNodeV9*)pData;

                node = WriteWorkspaceTree.Version9.BuildRawWorkspaceTreeNode(
                    wkNode,
                    WriteWorkspaceTree.GetNodeType(clientXlink, wkNode.RevInfo.Type),
                    repositoryIndex.GetRepositoryIndex(wkNode.RepSpec, wkNode.RevInfo.RepId),
                    node.NameIndex,
                    seidDataIndex.GetIndex(wkNode.RevInfo.Owner.Data));

                *(RawWorkspaceTreeNodeV9*)pData = node;
                writeSize += NODE_FIXED_SIZE_V9;

                // The type tested is the rebuilt one, so a node that changed to a file gets its
                // local-info block. The block is written into the buffer directly after the fixed
                // part, with i starting at that size.
                if (node.Type == (byte)NodeType.File)
                {
                    int i = NODE_FIXED_SIZE_V9;

                    WriteWorkspaceTree.Version9.WriteFileLocalInfo(wkNode.LocalInfo, pData, ref i);
                    writeSize += NODE_FILE_EXTRA_SIZE_V9;
                }
            }

            // The earlier Read advanced the position, so the stream must seek back before the
            // record is overwritten.
            file.Seek(wkNode.FileIndex, SeekOrigin.Begin);
            file.Write(dataBuffer, 0, writeSize);
        }

        /// <summary>
        /// Same read, rebuild and write-back sequence as version 9, using the version 10 record of
        /// 87 bytes and a 37-byte file block.
        /// </summary>
        static unsafe void UpdateWorkspaceTreeNode_Version10(
            WorkspaceTreeNode wkNode,
            FileStream file,
            byte[] dataBuffer,
            WriteWorkspaceTree.RepositoryIndex repositoryIndex,
            WriteWorkspaceTree.ShortStringIndex seidDataIndex                             // v10
        )
        {
            int writeSize = 0;

            file.Seek(wkNode.FileIndex, SeekOrigin.Begin);
            file.Read(dataBuffer, 0, NODE_FIXED_SIZE_V10);

            ClientXlink clientXlink = XlinkWorkspaceTreeNode.GetXlink(wkNode);

            fixed (byte* pData = dataBuffer)
            {
                RawWorkspaceTreeNodeV10 node = *(RawWorkspaceTreeNodeV10*)pData;

                node = WriteWorkspaceTree.Version10.BuildRawWorkspaceTreeNode(
                    wkNode,
                    WriteWorkspaceTree.GetNodeType(clientXlink, wkNode.RevInfo.Type),
                    repositoryIndex.GetRepositoryIndex(wkNode.RepSpec, wkNode.RevInfo.RepId),
                    node.NameIndex,
                    seidDataIndex.GetIndex(wkNode.RevInfo.Owner.Data));                // v10

                *(RawWorkspaceTreeNodeV10*)pData = node;
                writeSize += NODE_FIXED_SIZE_V10;

                if (node.Type == (byte)NodeType.File)
                {
                    int i = NODE_FIXED_SIZE_V10;                                                    // v10

                    WriteWorkspaceTree.Version10.WriteFileLocalInfo(wkNode.LocalInfo, pData, ref i);
                    writeSize += NODE_FILE_EXTRA_SIZE_V10;
                }
            }

            file.Seek(wkNode.FileIndex, SeekOrigin.Begin);
            file.Write(dataBuffer, 0, writeSize);
        }

        /// <summary>
        /// Current layout: a 99-byte fixed record plus a 49-byte file block, with NameIndex again
        /// carried over from the record on disk.
        /// </summary>
        static unsafe void UpdateWorkspaceTreeNode_Version11(
            WorkspaceTreeNode wkNode,
            FileStream file,
            byte[] dataBuffer,
            WriteWorkspaceTree.RepositoryIndex repositoryIndex,
            WriteWorkspaceTree.ShortStringIndex seidDataIndex                             // v10
        )
        {
            int writeSize = 0;

            file.Seek(wkNode.FileIndex, SeekOrigin.Begin);
            file.Read(dataBuffer, 0, NODE_FIXED_SIZE);

            ClientXlink clientXlink = XlinkWorkspaceTreeNode.GetXlink(wkNode);

            fixed (byte* pData = dataBuffer)
            {
                RawWorkspaceTreeNode node = *(RawWorkspaceTreeNode*)pData;

                node = WriteWorkspaceTree.Version11.BuildRawWorkspaceTreeNode(
                    wkNode,
                    WriteWorkspaceTree.GetNodeType(clientXlink, wkNode.RevInfo.Type),
                    repositoryIndex.GetRepositoryIndex(wkNode.RepSpec, wkNode.RevInfo.RepId),
                    node.NameIndex,
                    seidDataIndex.GetIndex(wkNode.RevInfo.Owner.Data));                // v10

                *(RawWorkspaceTreeNode*)pData = node;
                writeSize += NODE_FIXED_SIZE;

                if (node.Type == (byte)NodeType.File)
                {
                    int i = NODE_FIXED_SIZE;                                              // v10

                    WriteWorkspaceTree.Version11.WriteFileLocalInfo(wkNode.LocalInfo, pData, ref i);
                    writeSize += NODE_FILE_EXTRA_SIZE;
                }
            }

            file.Seek(wkNode.FileIndex, SeekOrigin.Begin);
            file.Write(dataBuffer, 0, writeSize);
        }

        /// <summary>
        /// Returns the parsed headers, and through the out parameters the repository list and SEID
        /// list stored in the file.
        /// </summary>
        static unsafe ReadWorkspaceTree.Headers ReadHeaders(
            FileStream file,
            byte[] dataBuffer,
            out List<RawRepository> repositories,
            out List<SEID> seids)
        {
            int stream_length = (int)file.Length;
            // The number of bytes actually read is passed on by ref, so the table readers know how
            // much of dataBuffer already holds file data.
            int numBytesRead = file.Read(dataBuffer, 0, READ_HEADERS_BYTES_TO_READ);

            int index = HEADERS_START_OFFSET;                                              // v10

            fixed (byte* pData = dataBuffer)
            {
                // The headers struct is reinterpreted directly from the buffered bytes at offset
                // 25.
                ReadWorkspaceTree.Headers readHeaders = *((ReadWorkspaceTree.Headers*)(pData + index));  // v10

                // index is now 49, the end of the header block inside the buffer.
                index += NODE_HEADERS_SIZE;                                                // v10

                // Later reads continue from the repository table; the SEID data offset is passed
                // alongside the buffer state.
                file.Position = readHeaders.RepositoryOffset;                              // v10

                repositories = ReadWorkspaceTree.ReadRepositories(                         // v10
                    readHeaders.SeidDataOffset, pData, dataBuffer, ref index,              // v10
                    ref numBytesRead, file, stream_length);                                // v10

                seids = ReadWorkspaceTree.ReadSeids(pData, dataBuffer,                     // v10
                    ref index, ref numBytesRead, file, stream_length);                     // v10

                return readHeaders;                                                        // v10
            }
        }

        /// <summary>
        /// Builds fresh headers for the version and copies the existing offsets across. It writes
        /// the repository table at its old offset, followed immediately by the SEID table, then
        /// rewrites the header block at the start of the file.
        /// </summary>
        static void RewriteHeadersRepositoriesAndSeids(
            ReadWorkspaceTree.Headers readHeaders,                                        // v10
            WriteWorkspaceTree.RepositoryIndex repositoryIndex,
            WriteWorkspaceTree.ShortStringIndex seidDataIndex,                            // v10
            FileStream file,
            byte[] dataBuffer,
            byte version
        )
        {
            WriteWorkspaceTree.Headers newHeaders = WriteWorkspaceTree.BuildHeadersToWrite(version);

            newHeaders.NamesOffset = readHeaders.NamesOffset;                           // v10
            newHeaders.LoadedChangesetId = readHeaders.LoadedChangesetId;               // v10
            newHeaders.TransformerRulesOffset = readHeaders.TransformerRulesOffset;     // v10
            newHeaders.XlinkRootsOffset = readHeaders.XlinkRootsOffset;                 // v10
            newHeaders.RepositoryOffset = readHeaders.RepositoryOffset;                 // v10

            file.Position = readHeaders.RepositoryOffset;                               // v10
            int numBytesToWrite = 0;

            numBytesToWrite = WriteWorkspaceTree.WriteRepositoryIndex(
                repositoryIndex.Values, dataBuffer, numBytesToWrite, file);

            // WriteRepositoryIndex returns the bytes still pending in dataBuffer, so the SEID
            // table starts after them. For example, position 5000 with 120 pending bytes gives
            // offset 5120.
            newHeaders.SeidDataOffset = numBytesToWrite + (int)file.Position;

            numBytesToWrite = WriteWorkspaceTree.WriteStringIndex(                      // v10
                seidDataIndex.Values, dataBuffer, numBytesToWrite, file);               // v10

            // Pending table bytes are flushed first, because the buffer is reused for the headers.
            // The header block is then written from position 0.
            if (file.Position != 0)
            {
                if (numBytesToWrite > 0)
                    file.Write(dataBuffer, 0, numBytesToWrite);

                numBytesToWrite = READ_HEADERS_BYTES_TO_READ;                           // v10
                file.Position = 0;                                                      // v10
            }

            // WriteHeaders fills the buffer, and its first 49 bytes cover the prefix plus the
            // 24-byte headers.
            WriteWorkspaceTree.WriteHeaders(ref newHeaders, dataBuffer);            // v10
            file.Write(dataBuffer, 0, numBytesToWrite);
        }
    }
}
