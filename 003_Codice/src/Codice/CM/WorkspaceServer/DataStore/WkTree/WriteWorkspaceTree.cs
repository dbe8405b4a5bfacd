/*
 * Serializes a workspace tree into a binary file in format version 9, 10 or 11. Write hands off to
 * the chosen version's writer. That writer leaves Headers.SIZE bytes free at the start of the
 * caller's buffer, writes every node row breadth-first, and then calls WriteNonTreeContent to
 * write the string and repository tables the rows refer to by index, followed by the header. Rows
 * and tables are packed into one shared buffer through raw pointers, and the buffer is written to
 * the file whenever the next entry might not fit, so every absolute offset is file.Position plus
 * the offset inside the buffer. The index objects are filled while the nodes are written, which is
 * why the tables can only follow the last node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    public static partial class WriteWorkspaceTree
    {
        /* Version history
         * ---------------
         *  9: Initial version.
         * 10: RawWorkspaceTreeNodeV10 and RawFileInfoV10 add the hash algorithm, and the
         *     workspace tree node also stores the revision GUID.
         * 11: HashInfo.Hash expanded from 20 bytes to 32 bytes in the
         *     revision Hash and the file local info Hash fields.
         */

        public const byte INITIAL_UPGRADE_VERSION = 9;
        public const byte REVISION_INFO_UPGRADE_VERSION = 10;
        public const byte HASH_INFO_32_BYTES_VERSION = 11;
        /// <summary>
        /// CURRENT_VERSION has the same value as HASH_INFO_32_BYTES_VERSION, so the newest format
        /// written here is the one with 32-byte hash fields.
        /// </summary>
        public const byte CURRENT_VERSION = 11;

        // Names the legacy writer and the updater use for the same versions; 8 is the newest
        // version of the legacy (serialized) format.
        public const byte VERSION_08 = 8;
        /// <summary>
        /// These aliases only rename the upgrade constants: VERSION_09 to VERSION_11 carry the same
        /// values 9, 10 and 11, so either name selects the same writer in Write.
        /// </summary>
        public const byte VERSION_09 = INITIAL_UPGRADE_VERSION;
        public const byte VERSION_10 = REVISION_INFO_UPGRADE_VERSION;
        public const byte VERSION_11 = HASH_INFO_32_BYTES_VERSION;
        /// <summary>
        /// 24 bytes is the same size as the three 8-byte test header fields that open Headers (3 ×
        /// 8).
        /// </summary>
        public const int TREE_HEADER_SIZE = 24;

        /// <summary>
        /// Dispatches to the writer for the requested format. Any other version, including the
        /// legacy 8, throws InvalidOperationException before anything is written. The buffer serves
        /// as scratch space and as the unit of file writes, so its length bounds how much is held
        /// in memory between flushes.
        /// </summary>
        public static void Write(WorkspaceTreeNode wkTree, long loadedChangesetId, FileStream file, byte[] dataBuffer, byte version)
        {
            switch (version)
            {
                case INITIAL_UPGRADE_VERSION:
                    Version9.Write(wkTree, loadedChangesetId, file, dataBuffer);
                    break;
                case REVISION_INFO_UPGRADE_VERSION:
                    Version10.Write(wkTree, loadedChangesetId, file, dataBuffer);
                    break;
                case HASH_INFO_32_BYTES_VERSION:
                    Version11.Write(wkTree, loadedChangesetId, file, dataBuffer);
                    break;
                default:
                    throw new InvalidOperationException($"Unsupported workspace tree version: {version}");
            };
        }

        /// <summary>
        /// Fills a fixed-size hash field inside a raw row struct. An empty hash clears the whole
        /// field, a longer hash throws, and a shorter one is copied to the front with the rest
        /// zeroed. For example, a 20-byte hash in the 32-byte version 11 field fills bytes 0 to 19
        /// and clears 20 to 31. A 32-byte hash passed to the 20-byte field of version 9 or 10
        /// throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe void ConvertHashToByteArray(HashInfo hashInfo, byte* hashArray, int hashArrayLength)
        {
            if (hashInfo.IsEmpty)
            {
                new Span<byte>(hashArray, hashArrayLength).Clear();
                return;
            }

            // Checking before the copy turns an oversized hash into an error message that names
            // both lengths.
            if (hashInfo.Hash.Length > hashArrayLength)
            {
                throw new InvalidOperationException(
                    $"Hash length {hashInfo.Hash.Length} exceeds the {hashArrayLength}-byte field.");
            }

            // HashInfo.Hash can be shorter than the fixed array in WkTree (20, now 32 bytes).
            // Zero out the tail so the file does not expose stale or uninitialized bytes.
            Span<byte> destination = new Span<byte>(hashArray, hashArrayLength);
            hashInfo.Hash.CopyTo(destination);

            if (hashInfo.Hash.Length < hashArrayLength)
                destination.Slice(hashInfo.Hash.Length).Clear();
        }

        /*
        * Building and storage functions common for base version 9 and later.
        */
        public static void WriteNonTreeContent(
            byte[] dataBuffer,
            int dataOffset,
            long loadedChangesetId,
            RepositoryIndex repositoryIndex,
            NameIndex nameIndex,
            ShortStringIndex seidDataIndex,
            ShortStringIndex xlinkRootIndex,
            FileStream file,
            byte version)
        {
            // The header is built in memory first. Its offset fields are absolute file positions,
            // each taken as file.Position plus the buffer offset just before its table is written,
            // so they stay correct however many flushes have happened in between.
            Headers headers = BuildHeadersToWrite(version);
            // Only the low 32 bits of the changeset id are kept, because the header field is an
            // int.
            headers.LoadedChangesetId = (int)loadedChangesetId;

            headers.TransformerRulesOffset = -1; // No transformer rule should be saved on disk anymore.

            // -1 marks a file without xlink roots. When no xlink node registered a root while the
            // nodes were written, this table is left out entirely instead of being written with a
            // zero count.
            headers.XlinkRootsOffset = -1;
            if (xlinkRootIndex.Values.Count > 0)
            {
                headers.XlinkRootsOffset = dataOffset + (int)file.Position;
                dataOffset = WriteStringIndex(xlinkRootIndex.Values, dataBuffer, dataOffset, file);
            }

            // Names, repositories and seid data are always written, so even an empty table takes 4
            // bytes for its zero count. The tables appear in the file in the order xlink roots,
            // names, repositories, seid data.
            headers.NamesOffset = dataOffset + (int)file.Position;
            dataOffset = WriteStringIndex(nameIndex.Names, dataBuffer, dataOffset, file);

            headers.RepositoryOffset = dataOffset + (int)file.Position;
            dataOffset = WriteRepositoryIndex(repositoryIndex.Values, dataBuffer, dataOffset, file);

            headers.SeidDataOffset = dataOffset + (int)file.Position;
            dataOffset = WriteStringIndex(seidDataIndex.Values, dataBuffer, dataOffset, file);

            // file.Position is still 0 only if nothing has been flushed yet, in which case the
            // whole file, reserved header space included, is still in the buffer.
            if (file.Position != 0)
            {
                // If more than one write has been needed, previous data has to be flushed
                // first and headers should go at the beginning of the buffer again.
                if (dataOffset > 0)
                    file.Write(dataBuffer, 0, dataOffset);

                // Once the tail is written, the buffer is reused to hold only the header. Seeking
                // to 0 makes the next write put those 49 bytes over the space reserved at the
                // start of the first flushed block.
                dataOffset = Headers.SIZE;
                file.Position = 0;
            }

            // In the single-write case this fills the bytes reserved at the start of the buffer,
            // and one write puts header and content out together.
            WriteHeaders(ref headers, dataBuffer);
            file.Write(dataBuffer, 0, dataOffset);
        }

        /// <summary>
        /// True only when the buffer already holds data and adding neededSize would pass maxSize.
        /// With 1000 bytes used in a 1024-byte buffer, a 40-byte xlink record forces a flush, but
        /// with 984 used it does not, since 984 + 40 = 1024. An empty buffer never asks for a flush
        /// because there is nothing to write.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool NeedFlushDataToFile(int usedSize, int maxSize, int neededSize)
        {
            return usedSize > 0 && usedSize + neededSize > maxSize;
        }

        /// <summary>
        /// Shared signature of the per-version row writers, so that WriteTreeNodesBreadthFirst can
        /// drive any of them. dataOffset is passed by ref because a writer may flush the buffer and
        /// reset the offset to 0.
        /// </summary>
        unsafe delegate void NodeWriter(WorkspaceTreeNode wkNode, byte* dataPtr, byte[] dataBuffer, ref int dataOffset,
            RepositoryIndex repositoryIndex, NameIndex nameIndex,
            ShortStringIndex seidDataIndex, ShortStringIndex xlinkRootIndex, FileStream file);

        /// <summary>
        /// Writes the rows breadth-first, as ReadWorkspaceTree reads them: the root, then the
        /// children of each parent as one block, the parents taken in the order they were
        /// written. Before each node, nodeSizeToReserve bytes are made room for (0 when writeNode
        /// checks it itself).
        /// </summary>
        static unsafe int WriteTreeNodesBreadthFirst(
            NodeWriter writeNode,
            int nodeSizeToReserve,
            WorkspaceTreeNode wkTree,
            byte[] dataBuffer, int dataOffset,
            RepositoryIndex repositoryIndex, NameIndex nameIndex,
            ShortStringIndex seidDataIndex, ShortStringIndex xlinkRootIndex,
            FileStream file)
        {
            // The list grows while it is iterated, so index i walks the tree level by level. For
            // root R with children A and B, where A has child C, the list becomes R, A, B, C.
            List<WorkspaceTreeNode> nodes = new List<WorkspaceTreeNode>();
            nodes.Add(wkTree);

            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].Children != null)
                    nodes.AddRange(nodes[i].Children);
            }

            // The buffer is pinned once for the whole loop. The pointer stays valid across flushes
            // because a flush only resets the offset and never replaces the buffer.
            fixed (byte* dataPtr = dataBuffer)
            {
                foreach (WorkspaceTreeNode node in nodes)
                {
                    // Version 9 reserves 106 bytes here. Versions 10 and 11 pass 0, so this check
                    // fires for them only if the offset has already passed the buffer length, and
                    // they make room themselves.
                    if (NeedFlushDataToFile(dataOffset, dataBuffer.Length, nodeSizeToReserve))
                    {
                        file.Write(dataBuffer, 0, dataOffset);
                        dataOffset = 0;
                    }

                    writeNode(node, dataPtr, dataBuffer, ref dataOffset,
                        repositoryIndex, nameIndex, seidDataIndex, xlinkRootIndex, file);
                }
            }

            // The returned offset counts bytes still held in the buffer and not yet written.
            // WriteNonTreeContent continues appending from it.
            return dataOffset;
        }

        /*
        * Building and storage functions common for Xlinks for base version 9 and later.
        */
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe void WriteXlink(
            ClientXlink xlink,
            byte* dataPtr,
            byte[] dataBuffer,
            ref int dataOffset,
            ShortStringIndex xlinkRootIndex,
            FileStream file)
        {
            // Writes the xlink part of a node row: a 40-byte RawXlinkInfo, then, for writable
            // xlinks only, a 4-byte rule count followed by 33 bytes per expansion rule.
            if (NeedFlushDataToFile(dataOffset, dataBuffer.Length, 40))
            {
                file.Write(dataBuffer, 0, dataOffset);
                dataOffset = 0;
            }

            RawXlinkInfo rawXlink = new RawXlinkInfo();
            // The root is stored as an index into the xlink root table. This call can add to that
            // table, which is why the table is written only after all nodes.
            rawXlink.RootIndex = xlinkRootIndex.GetIndex(xlink.Root);
            CopyGuidToPtr(xlink.GUID, rawXlink.Guid);
            CopyGuidToPtr(xlink.ChangesetGuid, rawXlink.ChangesetGuid);
            // The changeset id is narrowed to int.
            rawXlink.ChangesetId = (int)xlink.ChangesetId;
            rawXlink.RelativeRepository = xlink.RelativeRepository;
            rawXlink.RelativeServer = xlink.RelativeServer;

            RawXlinkInfo* rawXlinkPtr = (RawXlinkInfo*)(dataPtr + dataOffset);
            *rawXlinkPtr = rawXlink;

            // The offset advances by 40, the record size this writer reserved for the struct
            // above.
            dataOffset += 40;

            // Read-only xlinks end here, so rule data is present only in rows of node type 3.
            if (!xlink.Writable)
                return;

            // A null rule list is written as a count of 0 with no rule records.
            int numExpansionRules = (xlink.ExpansionRules == null) ? 0 : xlink.ExpansionRules.Count;

            // The whole rule block is reserved in a single check so the count and its rules land
            // in one buffer. For example, 3 rules need 3 × 33 + 4 = 103 bytes.
            if (NeedFlushDataToFile(dataOffset, dataBuffer.Length, numExpansionRules * 33 + 4))
            {
                file.Write(dataBuffer, 0, dataOffset);
                dataOffset = 0;
            }

            int* numExpansionRulesPtr = (int*)(dataPtr + dataOffset);
            *numExpansionRulesPtr = numExpansionRules;
            dataOffset += 4;

            for (int i = 0; i < numExpansionRules; i++)
            {
                ExpansionRule rule = xlink.ExpansionRules[i];
                RawXlinkExpansionRuleInfo rawRule = new RawXlinkExpansionRuleInfo();
                // Two 16-byte GUIDs plus the user-defined flag make up the 33 bytes the offset
                // advances for each rule.
                CopyGuidToPtr(rule.Branch, rawRule.BranchGuid);
                CopyGuidToPtr(rule.TargetBranch, rawRule.TargeBranchGuid);
                rawRule.IsUserDefined = rule.bIsUserDefined;

                RawXlinkExpansionRuleInfo* rawRulePtr = (RawXlinkExpansionRuleInfo*)(dataPtr + dataOffset);
                *rawRulePtr = rawRule;

                dataOffset += 33;
            }
        }

        /// <summary>
        /// Writes a string table as a 4-byte entry count followed by each string in list order, so
        /// a string's position in the file matches the index its index object handed out. It
        /// flushes before the count and before any string whose encoded size would not fit, then
        /// returns the new buffer offset.
        /// </summary>
        internal static unsafe int WriteStringIndex(
            List<string> stringIndexValues,
            byte[] dataBuffer,
            int dataOffset,
            FileStream file)
        {
            if (NeedFlushDataToFile(dataOffset, dataBuffer.Length, 4))
            {
                file.Write(dataBuffer, 0, dataOffset);
                dataOffset = 0;
            }

            fixed (byte* bufferPtr = dataBuffer)
            {
                int* numEntriesPtr = (int*)(bufferPtr + dataOffset);
                *numEntriesPtr = stringIndexValues.Count;
                dataOffset += 4;

                foreach (string str in stringIndexValues)
                {
                    // the extra two bytes come from the string length (written using WriteString)
                    if (NeedFlushDataToFile(dataOffset, dataBuffer.Length, str.Length * 2 + 2))
                    {
                        file.Write(dataBuffer, 0, dataOffset);
                        dataOffset=0;
                    }

                    // For "abc" this writes the length 6 and then 6 UTF-16 bytes, 8 bytes in all.
                    WriteString(str, bufferPtr, dataBuffer.Length, ref dataOffset);
                }
            }

            return dataOffset;
        }

        /// <summary>
        /// Writes the repository table: a 4-byte count, then for each repository its 8-byte id
        /// followed by the name and server strings in WriteString form. Entries come in first-use
        /// order, matching the indexes stored in the rows.
        /// </summary>
        internal static unsafe int WriteRepositoryIndex(
            List<RawRepository> repositoryIndexValues,
            byte[] dataBuffer,
            int dataOffset,
            FileStream file)
        {
            if (NeedFlushDataToFile(dataOffset, dataBuffer.Length, 4))
            {
                file.Write(dataBuffer, 0, dataOffset);
                dataOffset = 0;
            }

            fixed (byte* bufferPtr = dataBuffer)
            {
                int* numEntriesPtr = (int*)(bufferPtr + dataOffset);
                *numEntriesPtr = repositoryIndexValues.Count;
                dataOffset += 4;

                foreach (RawRepository rep in repositoryIndexValues)
                {
                    // 12 extra bytes added in the condition: the repository id plus the two
                    // string lengths (each written using WriteString).
                    if (NeedFlushDataToFile(dataOffset, dataBuffer.Length, (rep.Spec.Name.Length + rep.Spec.Server.Length) * 2 + 12))
                    {
                        file.Write(dataBuffer, 0, dataOffset);
                        dataOffset = 0;
                    }

                    RepId* repIdPtr = (RepId*)(bufferPtr + dataOffset);
                    *repIdPtr = rep.Id;

                    dataOffset += 8;

                    // The name comes before the server. For name "main" and server "srv" the entry
                    // takes 8 + (2 + 8) + (2 + 6) = 26 bytes, the same figure as the flush check
                    // above: (4 + 3) × 2 + 12.
                    WriteString(rep.Spec.Name, bufferPtr, dataBuffer.Length, ref dataOffset);
                    WriteString(rep.Spec.Server, bufferPtr, dataBuffer.Length, ref dataOffset);
                }
            }

            return dataOffset;
        }

        /// <summary>
        /// Always writes at offset 0 of the buffer, so the caller must have reserved Headers.SIZE
        /// bytes there or already moved earlier data out to the file.
        /// </summary>
        internal static unsafe void WriteHeaders(ref Headers headers, byte[] dataBuffer)
        {
            fixed (byte* bufferPtr = dataBuffer)
            {
                Headers* headerPtr = (Headers*)bufferPtr;
                *headerPtr = headers;
            }
        }

        /// <summary>
        /// Sets the three fixed test header values and the version byte. Every other field stays 0
        /// until WriteNonTreeContent fills it in.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static Headers BuildHeadersToWrite(byte workspaceTreeVersion)
        {
            Headers headers = new Headers()
            {
                TestHeaderFrom0To8Bytes = 7163384721214033943,
                TestHeaderFrom9To16Bytes = 8388929711526597408,
                TestHeaderFrom17To24Bytes = 7308332182666569074,
                Version = workspaceTreeVersion
            };

            return headers;
        }

        /// <summary>
        /// Copies the Guid's 16 bytes as two 8-byte words. The target must have 16 writable bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void CopyGuidToPtr(Guid guid, byte* ptr)
        {
            long* dest = (long*)ptr;
            long* src = (long*)&guid;
            *dest++ = *src++;
            *dest = *src;
        }

        /// <summary>
        /// Node type codes are 3 for a writable xlink, 2 for a read-only xlink, 0 for a directory
        /// and 1 for anything else. An xlink takes precedence over the revision type, so a
        /// directory that carries an xlink is written as 2 or 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static byte GetNodeType(ClientXlink xlink, EnumRevisionType type)
        {
            if (xlink != null)
                return (xlink.Writable) ? (byte)3 : (byte)2;

            return (type == EnumRevisionType.enDirectory) ? (byte)0 : (byte)1;
        }

        /// <summary>
        /// Writes a 2-byte length holding the byte count (characters × 2), then the UTF-16
        /// little-endian bytes. dataLength stops the encoder at the end of the buffer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void WriteString(string str, byte* dataPtr, int dataLength, ref int dataOffset)
        {
            ushort* strLengthPtr = (ushort*)(dataPtr + dataOffset);
            *strLengthPtr = (ushort)(str.Length * 2);
            dataOffset += 2;

            fixed (char* strPtr = str)
            {
                byte* writePtr = dataPtr + dataOffset;
                // GetBytes returns the number of bytes it wrote, which moves the offset past the
                // text.
                dataOffset += UnicodeEncoding.Unicode.GetBytes(strPtr, str.Length, writePtr, dataLength - dataOffset);
            }
        }

        /// <summary>
        /// A deduplicating table that hands out 16-bit indices in first-seen order. Values keeps
        /// the strings in that same order, so a written list can be looked up by those indices.
        /// </summary>
        public class ShortStringIndex
        {
            internal readonly List<string> Values;
            private readonly Dictionary<string, ushort> mIndex;

            public ShortStringIndex(int initialCapacity)
            {
                mIndex = new Dictionary<string, ushort>(initialCapacity);
                Values = new List<string>(initialCapacity);
            }

            public ushort GetIndex(string field)
            {
                ushort index;
                // A string seen before returns its existing index, so a repeated value takes only
                // one table entry.
                if (mIndex.TryGetValue(field, out index))
                    return index;

                // The next index is the current count, so the third distinct string gets 2.
                index = (ushort)mIndex.Count;
                mIndex.Add(field, index);
                Values.Add(field);
                return index;
            }
        }

        /// <summary>
        /// Same scheme as ShortStringIndex but with int indices, the width the row's NameIndex
        /// field stores.
        /// </summary>
        public class NameIndex
        {
            internal readonly List<string> Names;
            private readonly Dictionary<string, int> mIndex;

            public NameIndex(int initialCapacity)
            {
                mIndex = new Dictionary<string, int>(initialCapacity);
                Names = new List<string>(initialCapacity);
            }

            public int GetIndex(string field)
            {
                int index;
                if (mIndex.TryGetValue(field, out index))
                    return index;

                index = mIndex.Count;
                mIndex.Add(field, index);
                Names.Add(field);
                return index;
            }
        }

        /// <summary>
        /// Maps repository specs to 16-bit indices and treats two specs as the same repository when
        /// their name and server match. For each repository it keeps the id passed with the first
        /// spec seen.
        /// </summary>
        public class RepositoryIndex
        {
            internal readonly List<RawRepository> Values;
            private readonly Dictionary<RepositorySpec, ushort> mIndex;
            private static readonly IndexEqualityComparer EQUALITY_COMPARER = new IndexEqualityComparer();

            private class IndexEqualityComparer : IEqualityComparer<RepositorySpec>
            {
                bool IEqualityComparer<RepositorySpec>.Equals(RepositorySpec x, RepositorySpec y)
                {
                    // Reference equality is checked first as a shortcut before comparing name and
                    // server.
                    if (x == y) return true;

                    return x.Name == y.Name && x.Server == y.Server;
                }

                int IEqualityComparer<RepositorySpec>.GetHashCode(RepositorySpec obj)
                {
                    // Hashing by name alone agrees with Equals, since equal specs have equal
                    // names. Specs that differ only by server share a hash.
                    return obj.Name.GetHashCode();
                }
            }

            public RepositoryIndex(int initialCapacity)
            {
                mIndex = new Dictionary<RepositorySpec, ushort>(initialCapacity, EQUALITY_COMPARER);
                Values = new List<RawRepository>(initialCapacity);
            }

            public ushort GetRepositoryIndex(RepositorySpec repSpec, RepId repId)
            {
                ushort index;
                if (mIndex.TryGetValue(repSpec, out index))
                    return index;

                index = (ushort)mIndex.Count;
                // The lookup has just failed, so this assignment always adds a new entry rather
                // than replacing one.
                mIndex[repSpec] = index;

                Values.Add(new RawRepository(repId, repSpec));
                return index;
            }
        }

        public static partial class Version10
        {
            /// <summary>
            /// Passes 0 to the breadth-first loop because WriteNode for version 10 reserves its own
            /// 124 bytes.
            /// </summary>
            static unsafe int WriteTreeNodes(
                WorkspaceTreeNode wkTree,
                byte[] dataBuffer, int dataOffset,
                RepositoryIndex repositoryIndex, NameIndex nameIndex,
                ShortStringIndex seidDataIndex, ShortStringIndex xlinkRootIndex,
                FileStream file)
            {
                return WriteTreeNodesBreadthFirst(
                    WriteNode, 0, wkTree, dataBuffer, dataOffset,
                    repositoryIndex, nameIndex, seidDataIndex, xlinkRootIndex, file);
            }

            /* 
             * Building and storage functions specific to base version 10, involving the following
             * functionality:
             *  - Filelocalinfo format:
             *      - DateTimeUtcTicks                :long (64bits)
             *      - Size                            :long (64bits)
             *      - HashAlgorithm                   :byte (8bits)
             *      - Hash                            :20 elements of 8bits each
             */

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static unsafe void WriteFileLocalInfo(FileLocalInfo fileInfo, byte* dataPtr, ref int dataOffset)
            {
                RawFileInfoV10 rawFileInfo = new RawFileInfoV10();

                // A null local info writes ticks -1 and leaves size, algorithm and hash at zero
                // from the default struct.
                if (fileInfo == null)
                {
                    rawFileInfo.DateTimeUtcTicks = -1;
                }
                else
                {
                    rawFileInfo.DateTimeUtcTicks = fileInfo.UtcTimestamp.Ticks;
                    rawFileInfo.Size = fileInfo.Size;
                    rawFileInfo.HashAlgorithm = (byte)fileInfo.Hash.HashAlgorithm;
                    // Version 10 keeps 20-byte hash fields, so a longer hash makes
                    // ConvertHashToByteArray throw.
                    ConvertHashToByteArray(fileInfo.Hash, rawFileInfo.Hash, 20);
                }

                RawFileInfoV10* rawFileInfoPtr = (RawFileInfoV10*)(dataPtr + dataOffset);
                *rawFileInfoPtr = rawFileInfo;
                // 37 = 8 + 8 + 1 + 20 bytes, the layout listed in the comment above.
                dataOffset += 37;
            }

            internal static void Write(WorkspaceTreeNode wkTree, long loadedChangesetId, FileStream file, byte[] dataBuffer)
            {
                // Each call starts with fresh indexes, so every index is local to the file being
                // written.
                int initialCapacity = 10;
                RepositoryIndex repositoryIndex = new RepositoryIndex(initialCapacity);
                NameIndex nameIndex = new NameIndex(10000); // over estimate
                ShortStringIndex seidDataIndex = new ShortStringIndex(100); // over estimate
                ShortStringIndex xlinkRootIndex = new ShortStringIndex(10);

                // Rows start at offset Headers.SIZE so that the first 49 bytes stay free for the
                // header, which is written last.
                int dataOffset = Headers.SIZE;

                dataOffset = WriteTreeNodes(
                    wkTree,
                    dataBuffer, dataOffset,
                    repositoryIndex, nameIndex,
                    seidDataIndex, xlinkRootIndex,
                    file);

                WriteNonTreeContent(
                    dataBuffer,
                    dataOffset,
                    loadedChangesetId,
                    repositoryIndex,
                    nameIndex,
                    seidDataIndex,
                    xlinkRootIndex,
                    file,
                    version: REVISION_INFO_UPGRADE_VERSION);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static unsafe void WriteNode(WorkspaceTreeNode wkNode, byte* dataPtr, byte[] dataBuffer, ref int dataOffset,
                RepositoryIndex repositoryIndex, NameIndex nameIndex,
                ShortStringIndex seidDataIndex, ShortStringIndex xlinkRootIndex, FileStream file)
            {
                // 124 bytes is the 87-byte row plus the 37-byte file info, the largest fixed part
                // any row needs. Directory and xlink rows need 87 + 4, and WriteXlink checks for
                // its own part.
                if (NeedFlushDataToFile(dataOffset, dataBuffer.Length, 124))
                {
                    file.Write(dataBuffer, 0, dataOffset);
                    dataOffset = 0;
                }

                ClientXlink xlink = XlinkWorkspaceTreeNode.GetXlink(wkNode);

                // The index lookups also register new names, repositories and seid data, which
                // fills the tables that WriteNonTreeContent writes later.
                RawWorkspaceTreeNodeV10 rawNode = BuildRawWorkspaceTreeNode(
                    wkNode,
                    GetNodeType(xlink, wkNode.RevInfo.Type),
                    repositoryIndex.GetRepositoryIndex(wkNode.RepSpec, wkNode.RevInfo.RepId),
                    nameIndex.GetIndex(wkNode.Name),
                    seidDataIndex.GetIndex(wkNode.RevInfo.Owner.Data));

                // The row's absolute file position is recorded on the node before the row is
                // written. It is taken after the possible flush above, so file.Position already
                // counts any flushed bytes.
                int childrenOffset = (int)file.Position + dataOffset;
                WorkspaceTreeNode.Raw.SetFileIndex(wkNode, childrenOffset);

                RawWorkspaceTreeNodeV10* rawNodePtr = (RawWorkspaceTreeNodeV10*)(dataPtr + dataOffset);
                *rawNodePtr = rawNode;

                // 87 is the version 10 row size, compared with 99 for version 11 and 70 for
                // version 9.
                dataOffset += 87;

                // File rows end with their local info and carry no child count.
                if (rawNode.Type == 1)
                {
                    WriteFileLocalInfo(wkNode.LocalInfo, dataPtr, ref dataOffset);
                    return;
                }

                // Directory and xlink rows store a child count, and a null children list is
                // written as 0.
                int* numChildrenPtr = (int*)(dataPtr + dataOffset);
                *numChildrenPtr = (wkNode.Children == null) ? 0 : wkNode.ChildrenCount;
                dataOffset += 4;

                // Directory rows stop after the count. Only xlink rows, types 2 and 3, continue.
                if (rawNode.Type == 0)
                    return;

                WriteXlink(xlink, dataPtr, dataBuffer, ref dataOffset, xlinkRootIndex, file);
            }

            /// <summary>
            /// Copies the revision data into the version 10 row. Ids, changeset and branch are
            /// narrowed to int, and the hash goes into a 20-byte field together with its algorithm
            /// byte. The revision GUID is stored as well, which version 9 rows do not have.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal static unsafe RawWorkspaceTreeNodeV10 BuildRawWorkspaceTreeNode(
                WorkspaceTreeNode wkNode,
                byte nodeType,
                ushort repositoryIndex,
                int nameIndex,
                ushort seidDataIndex)
            {
                RawWorkspaceTreeNodeV10 rawNode = new RawWorkspaceTreeNodeV10();

                rawNode.Type = nodeType;
                rawNode.NameIndex = nameIndex;
                rawNode.FsProtection = wkNode.ItemFsProtection;
                rawNode.RepositoryIndex = repositoryIndex;
                rawNode.RevisionId = (int)wkNode.RevInfo.Id;
                rawNode.RevisionParentId = (int)wkNode.RevInfo.ParentId;
                rawNode.RevisionItemId = (int)wkNode.RevInfo.ItemId;
                rawNode.RevisionType = (byte)wkNode.RevInfo.Type;
                rawNode.RevisionSize = wkNode.RevInfo.Size;
                rawNode.RevisionDateTimeUtcTicks = wkNode.RevInfo.UtcTimeStamp.Ticks;
                rawNode.RevisionChangesetId = (int)wkNode.RevInfo.Changeset;
                rawNode.RevisionBranchId = (int)wkNode.RevInfo.BranchId;
                rawNode.RevisionSeidDataIndex = seidDataIndex;
                rawNode.RevisionHashAlgorithm = (byte)wkNode.RevInfo.Hash.HashAlgorithm;
                ConvertHashToByteArray(wkNode.RevInfo.Hash, rawNode.RevisionHash, 20);

                RowGuid.ToRowField(wkNode.RevInfo.GUID, rawNode.RevisionGuid);

                return rawNode;
            }
        }

        public static partial class Version11
        {
            /// <summary>
            /// Like version 10, passes 0 and leaves the space reservation to WriteNode.
            /// </summary>
            static unsafe int WriteTreeNodes(
                WorkspaceTreeNode wkTree,
                byte[] dataBuffer, int dataOffset,
                RepositoryIndex repositoryIndex, NameIndex nameIndex,
                ShortStringIndex seidDataIndex, ShortStringIndex xlinkRootIndex,
                FileStream file)
            {
                return WriteTreeNodesBreadthFirst(
                    WriteNode, 0, wkTree, dataBuffer, dataOffset,
                    repositoryIndex, nameIndex, seidDataIndex, xlinkRootIndex, file);
            }

            /* 
             * Building and storage functions specific to base version 11, involving the following functionality:
             *  - Filelocalinfo format (under RawFileInfo):
             *      - DateTimeUtcTicks       :long   (64bits)
             *      - Size                   :long   (64bits)
             *      - HashAlgorithm          :byte    (8bits)
             *      - Hash                   :32 elements of 8bits each
             */

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static unsafe void WriteFileLocalInfo(FileLocalInfo fileInfo, byte* dataPtr, ref int dataOffset)
            {
                RawFileInfo rawFileInfo = new RawFileInfo();

                if (fileInfo == null)
                {
                    rawFileInfo.DateTimeUtcTicks = -1;
                }
                else
                {
                    rawFileInfo.DateTimeUtcTicks = fileInfo.UtcTimestamp.Ticks;
                    rawFileInfo.Size = fileInfo.Size;
                    rawFileInfo.HashAlgorithm = (byte)fileInfo.Hash.HashAlgorithm;
                    // The 32-byte field takes hashes up to that length, and shorter ones are
                    // zero-padded.
                    ConvertHashToByteArray(fileInfo.Hash, rawFileInfo.Hash, 32);
                }

                RawFileInfo* rawFileInfoPtr = (RawFileInfo*)(dataPtr + dataOffset);
                *rawFileInfoPtr = rawFileInfo;
                // 49 = 8 + 8 + 1 + 32 bytes, the layout listed in the comment above.
                dataOffset += 49;
            }

            /// <summary>
            /// Same sequence as the other versions. Only the row writer and the version byte given
            /// to the header differ.
            /// </summary>
            internal static void Write(WorkspaceTreeNode wkTree, long loadedChangesetId, FileStream file, byte[] dataBuffer)
            {
                int initialCapacity = 10;
                RepositoryIndex repositoryIndex = new RepositoryIndex(initialCapacity);
                NameIndex nameIndex = new NameIndex(10000); // over estimate
                ShortStringIndex seidDataIndex = new ShortStringIndex(100); // over estimate
                ShortStringIndex xlinkRootIndex = new ShortStringIndex(10);

                int dataOffset = Headers.SIZE;

                dataOffset = WriteTreeNodes(
                    wkTree,
                    dataBuffer, dataOffset,
                    repositoryIndex, nameIndex,
                    seidDataIndex, xlinkRootIndex,
                    file);

                WriteNonTreeContent(
                    dataBuffer,
                    dataOffset,
                    loadedChangesetId,
                    repositoryIndex,
                    nameIndex,
                    seidDataIndex,
                    xlinkRootIndex,
                    file,
                    version: HASH_INFO_32_BYTES_VERSION);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static unsafe void WriteNode(WorkspaceTreeNode wkNode, byte* dataPtr, byte[] dataBuffer, ref int dataOffset,
                RepositoryIndex repositoryIndex, NameIndex nameIndex,
                ShortStringIndex seidDataIndex, ShortStringIndex xlinkRootIndex, FileStream file)
            {
                // 148 bytes is the 99-byte row plus the 49-byte file info.
                if (NeedFlushDataToFile(dataOffset, dataBuffer.Length, 148))
                {
                    file.Write(dataBuffer, 0, dataOffset);
                    dataOffset = 0;
                }

                ClientXlink xlink = XlinkWorkspaceTreeNode.GetXlink(wkNode);

                RawWorkspaceTreeNode rawNode = BuildRawWorkspaceTreeNode(
                    wkNode,
                    GetNodeType(xlink, wkNode.RevInfo.Type),
                    repositoryIndex.GetRepositoryIndex(wkNode.RepSpec, wkNode.RevInfo.RepId),
                    nameIndex.GetIndex(wkNode.Name),
                    seidDataIndex.GetIndex(wkNode.RevInfo.Owner.Data));

                // Same position bookkeeping as version 10, taken after the possible flush.
                int childrenOffset = (int)file.Position + dataOffset;
                WorkspaceTreeNode.Raw.SetFileIndex(wkNode, childrenOffset);

                RawWorkspaceTreeNode* rawNodePtr = (RawWorkspaceTreeNode*)(dataPtr + dataOffset);
                *rawNodePtr = rawNode;

                // The 12 bytes over version 10's 87 match the hash field growing from 20 to 32
                // bytes.
                dataOffset += 99;

                if (rawNode.Type == 1)
                {
                    WriteFileLocalInfo(wkNode.LocalInfo, dataPtr, ref dataOffset);
                    return;
                }

                int* numChildrenPtr = (int*)(dataPtr + dataOffset);
                *numChildrenPtr = (wkNode.Children == null) ? 0 : wkNode.ChildrenCount;
                dataOffset += 4;

                if (rawNode.Type == 0)
                    return;

                WriteXlink(xlink, dataPtr, dataBuffer, ref dataOffset, xlinkRootIndex, file);
            }

            /// <summary>
            /// Same field mapping as version 10, except that the revision hash field is 32 bytes.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal static unsafe RawWorkspaceTreeNode BuildRawWorkspaceTreeNode(
                WorkspaceTreeNode wkNode,
                byte nodeType,
                ushort repositoryIndex,
                int nameIndex,
                ushort seidDataIndex)
            {
                RawWorkspaceTreeNode rawNode = new RawWorkspaceTreeNode();

                rawNode.Type = nodeType;
                rawNode.NameIndex = nameIndex;
                rawNode.FsProtection = wkNode.ItemFsProtection;
                rawNode.RepositoryIndex = repositoryIndex;
                rawNode.RevisionId = (int)wkNode.RevInfo.Id;
                rawNode.RevisionParentId = (int)wkNode.RevInfo.ParentId;
                rawNode.RevisionItemId = (int)wkNode.RevInfo.ItemId;
                rawNode.RevisionType = (byte)wkNode.RevInfo.Type;
                rawNode.RevisionSize = wkNode.RevInfo.Size;
                rawNode.RevisionDateTimeUtcTicks = wkNode.RevInfo.UtcTimeStamp.Ticks;
                rawNode.RevisionChangesetId = (int)wkNode.RevInfo.Changeset;
                rawNode.RevisionBranchId = (int)wkNode.RevInfo.BranchId;
                rawNode.RevisionSeidDataIndex = seidDataIndex;
                rawNode.RevisionHashAlgorithm = (byte)wkNode.RevInfo.Hash.HashAlgorithm;
                ConvertHashToByteArray(wkNode.RevInfo.Hash, rawNode.RevisionHash, 32);

                RowGuid.ToRowField(wkNode.RevInfo.GUID, rawNode.RevisionGuid);

                return rawNode;
            }
        }

        public static partial class Version9
        {
            /// <summary>
            /// WriteNode for version 9 makes no room of its own, so the loop reserves 70 + 36 = 106
            /// bytes, a full file row, before every node.
            /// </summary>
            static unsafe int WriteTreeNodes(
                WorkspaceTreeNode wkTree,
                byte[] dataBuffer, int dataOffset,
                RepositoryIndex repositoryIndex, NameIndex nameIndex,
                ShortStringIndex seidDataIndex, ShortStringIndex xlinkRootIndex,
                FileStream file)
            {
                return WriteTreeNodesBreadthFirst(
                    WriteNode, 70 + 36, wkTree, dataBuffer, dataOffset,
                    repositoryIndex, nameIndex, seidDataIndex, xlinkRootIndex, file);
            }

            /* 
             * Building and storage functions specific to base version 9 and later, involving the following functionality: 
             *  - Headers structure
             *  - Workspace tree nodes structure
             *  - Some fields within workspace tree nodes structure:
             *      - Filelocalinfo format:
             *          - DateTimeUtcTicks                :long (64bits)
             *          - Size                            :long (64bits)
             *          - Hash                            :20 elements of 8bits each
             */

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static unsafe void WriteFileLocalInfo(FileLocalInfo fileInfo, byte* dataPtr, ref int dataOffset)
            {
                // Version 9 has no hash algorithm byte, so the record is 36 = 8 + 8 + 20 bytes.
                RawFileInfoV9 rawFileInfo = new RawFileInfoV9();

                // As in the later versions, a null local info is marked by ticks -1, with size and
                // hash left zero.
                if (fileInfo == null)
                {
                    rawFileInfo.DateTimeUtcTicks = -1;
                }
                else
                {
                    rawFileInfo.DateTimeUtcTicks = fileInfo.UtcTimestamp.Ticks;
                    rawFileInfo.Size = fileInfo.Size;
                    ConvertHashToByteArray(fileInfo.Hash, rawFileInfo.Hash, 20);
                }

                RawFileInfoV9* rawFileInfoPtr = (RawFileInfoV9*) (dataPtr + dataOffset);
                *rawFileInfoPtr = rawFileInfo;
                dataOffset += 36;
            }

            /// <summary>
            /// Same sequence as the other versions, with version byte 9 written to the header.
            /// </summary>
            internal static void Write(WorkspaceTreeNode wkTree, long loadedChangesetId, FileStream file, byte[] dataBuffer)
            {
                int initialCapacity = 10;
                RepositoryIndex repositoryIndex = new RepositoryIndex(initialCapacity);
                NameIndex nameIndex = new NameIndex(10000); // over estimate
                ShortStringIndex seidDataIndex = new ShortStringIndex(100); // over estimate
                ShortStringIndex xlinkRootIndex = new ShortStringIndex(10);

                int dataOffset = Headers.SIZE;

                dataOffset = WriteTreeNodes(
                    wkTree,
                    dataBuffer, dataOffset,
                    repositoryIndex, nameIndex,
                    seidDataIndex, xlinkRootIndex,
                    file);

                WriteNonTreeContent(
                    dataBuffer,
                    dataOffset,
                    loadedChangesetId,
                    repositoryIndex,
                    nameIndex,
                    seidDataIndex,
                    xlinkRootIndex,
                    file,
                    version: INITIAL_UPGRADE_VERSION);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static unsafe void WriteNode(WorkspaceTreeNode wkNode, byte* dataPtr, byte[] dataBuffer, ref int dataOffset,
                RepositoryIndex repositoryIndex, NameIndex nameIndex,
                ShortStringIndex seidDataIndex, ShortStringIndex xlinkRootIndex, FileStream file)
            {
                ClientXlink xlink = XlinkWorkspaceTreeNode.GetXlink(wkNode);

                RawWorkspaceTreeNodeV9 rawNode = BuildRawWorkspaceTreeNode(
                    wkNode,
                    GetNodeType(xlink, wkNode.RevInfo.Type),
                    repositoryIndex.GetRepositoryIndex(wkNode.RepSpec, wkNode.RevInfo.RepId),
                    nameIndex.GetIndex(wkNode.Name),
                    seidDataIndex.GetIndex(wkNode.RevInfo.Owner.Data));

                // Recorded as in the later versions. The space check happened in the loop before
                // this call.
                int childrenOffset = (int)file.Position + dataOffset;
                WorkspaceTreeNode.Raw.SetFileIndex(wkNode, childrenOffset);

                RawWorkspaceTreeNodeV9* rawNodePtr = (RawWorkspaceTreeNodeV9*)(dataPtr + dataOffset);
                *rawNodePtr = rawNode;

                // The 70-byte row is 17 bytes shorter than version 10's, the size of its missing
                // algorithm byte and 16-byte GUID.
                dataOffset += 70;

                if (rawNode.Type == 1)
                {
                    WriteFileLocalInfo(wkNode.LocalInfo, dataPtr, ref dataOffset);
                    return;
                }

                // A directory or xlink row adds 4 bytes, which still fits in the 106 reserved
                // before the node.
                int* numChildrenPtr = (int*)(dataPtr + dataOffset);
                *numChildrenPtr = (wkNode.Children == null) ? 0 : wkNode.ChildrenCount;
                dataOffset += 4;

                if (rawNode.Type == 0)
                    return;

                // WriteXlink makes its own room for the 40-byte record and any rules.
                WriteXlink(xlink, dataPtr, dataBuffer, ref dataOffset, xlinkRootIndex, file);
            }
            
            /// <summary>
            /// Version 9 mapping: no hash algorithm and no GUID, with the hash copied into a
            /// 20-byte field.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal static unsafe RawWorkspaceTreeNodeV9 BuildRawWorkspaceTreeNode(
                WorkspaceTreeNode wkNode,
                byte nodeType,
                ushort repositoryIndex,
                int nameIndex,
                ushort seidDataIndex)
            {
                RawWorkspaceTreeNodeV9 rawNode = new RawWorkspaceTreeNodeV9();

                rawNode.Type = nodeType;
                rawNode.NameIndex = nameIndex;
                rawNode.FsProtection = wkNode.ItemFsProtection;
                rawNode.RepositoryIndex = repositoryIndex;
                rawNode.RevisionId = (int)wkNode.RevInfo.Id;
                rawNode.RevisionParentId = (int)wkNode.RevInfo.ParentId;
                rawNode.RevisionItemId = (int)wkNode.RevInfo.ItemId;
                rawNode.RevisionType = (byte)wkNode.RevInfo.Type;
                rawNode.RevisionSize = wkNode.RevInfo.Size;
                rawNode.RevisionDateTimeUtcTicks = wkNode.RevInfo.UtcTimeStamp.Ticks;
                rawNode.RevisionChangesetId = (int)wkNode.RevInfo.Changeset;
                rawNode.RevisionBranchId = (int)wkNode.RevInfo.BranchId;
                rawNode.RevisionSeidDataIndex = seidDataIndex;
                ConvertHashToByteArray(wkNode.RevInfo.Hash, rawNode.RevisionHash, 20);

                return rawNode;
            }
        }

        /// <summary>
        /// Pack = 1 lays the fields out without padding, giving 3 × 8 + 1 + 4 + 5 × 4 = 49 bytes.
        /// This matches SIZE, the space writers reserve at the start of the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Headers
        {
            public const int SIZE = 49;

            /// <summary>
            /// The result is 25, because the changeset id follows the 24 test header bytes and the
            /// 1-byte version.
            /// </summary>
            internal const int LoadedChangesetIdOffset = 8 * 3 // TestHeaderFrom0To8Bytes, TestHeaderFrom9To16Bytes and TestHeaderFrom17To24Bytes
                + 1; // Version;

            /// <summary>
            /// The three fixed values set by BuildHeadersToWrite.
            /// </summary>
            internal long TestHeaderFrom0To8Bytes;
            internal long TestHeaderFrom9To16Bytes;
            internal long TestHeaderFrom17To24Bytes;
            internal byte Version;

            internal int LoadedChangesetId;

            /// <summary>
            /// Absolute file offsets of the tables, set in WriteNonTreeContent. A value of -1 in
            /// XlinkRootsOffset or TransformerRulesOffset means that table is absent.
            /// </summary>
            internal int SeidDataOffset;
            internal int RepositoryOffset;
            internal int NamesOffset;
            internal int XlinkRootsOffset;
            internal int TransformerRulesOffset;
        }
    }
}
