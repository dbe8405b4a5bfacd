/*
 * Decodes a binary workspace tree from a FileStream into a WorkspaceTreeNode hierarchy, through a
 * byte buffer the caller supplies, in layouts 9, 10 and 11. Read picks the layout by its version
 * byte. Each layout's Read takes a 24-byte header, jumps to the tables that follow the node
 * records (xlink roots, names, repositories, SEIDs), then rewinds to just past the header and
 * walks the node records breadth-first in ReadTree. All readers share one buffer through dataPtr,
 * dataOffset and dataSize. ReadContentToBuffer slides the unread bytes to the front and refills
 * the rest, so readers check for room before casting raw structs at dataPtr + dataOffset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

using System.Buffers;
using Codice.Utils;

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    /// <summary>
    /// Holds the low-level readers shared by every layout. The pointer readers ReadInt, ReadString,
    /// ReadXlink and BuildGuid do no bounds checks and read unaligned values in machine byte order.
    /// The caller must therefore keep at least the record's size buffered past the offset before
    /// calling them.
    /// </summary>
    public static class ReadWorkspaceTree
    {
        /// <summary>
        /// Reads a count-prefixed list of strings: a 4-byte count, then that many entries. Each
        /// entry is a 2-byte byte length followed by UTF-16 code units. endOffset is the file
        /// position where this section ends; once the stream has reached it, refills stop because
        /// the rest of the section is already buffered. readLimit caps every refill. On return
        /// dataOffset sits just past the last string, ready for the next section reader.
        /// </summary>
        public static unsafe List<string> ReadStrings(
            int endOffset, byte* dataPtr,
            byte[] dataBuffer, ref int dataOffset, ref int dataSize,
            FileStream file, int readLimit)
        {
            // read number of strings
            if (dataOffset + 4 > dataSize) { ReadContentToBuffer(dataBuffer, ref dataOffset, ref dataSize, file, readLimit);  }
            // The capacity comes straight from the stored count. A count of 0 returns an empty
            // list at once, with no further refill.
            int size = ReadInt(dataPtr, ref dataOffset);
            List<string> result = new List<string>(size);
            if (size == 0) return result;

            // True when the stream already sits at or past this section's end, so the whole
            // section is in the buffer. Example: endOffset 4096 with Position 8192 means the loop
            // never refills.
            bool sectionRead = file.Position >= endOffset;

            // read all strings
            for (int i = 0; i < size; ++i)
            {
                // assumes we won't have more than 5120 chars in a name
                if (!sectionRead && dataOffset + 10 * 1024 > dataSize)
                {
                    // The refill moves the unread tail to buffer index 0, so dataOffset becomes 0
                    // for the current string. dataPtr still addresses the same pinned array and
                    // stays valid.
                    ReadContentToBuffer(dataBuffer, ref dataOffset, ref dataSize, file, readLimit);
                    sectionRead = file.Position >= endOffset;
                }

                // ReadString advances dataOffset by 2 plus the stored byte length. Example: a
                // prefix of 10 yields a 5-char string and moves the offset 12 bytes.
                result.Add(ReadString(dataPtr, ref dataOffset));
            }

            return result;
        }

        /// <summary>
        /// Reads the repository table: a 4-byte count, then for each entry an 8-byte RepId followed
        /// by two strings, which are combined into a RepositorySpec. Refills follow the same
        /// endOffset and readLimit scheme as ReadStrings, with a room estimate of 8 + 4370 bytes
        /// per entry.
        /// </summary>
        public static unsafe List<RawRepository> ReadRepositories(
            int endOffset, byte* dataPtr,
            byte[] dataBuffer, ref int dataOffset, ref int dataSize,
            FileStream file, int readLimit)
        {
            // read number of repositories
            if (dataOffset + 4 > dataSize) { ReadContentToBuffer(dataBuffer, ref dataOffset, ref dataSize, file, readLimit);  }
            // If the stream cannot supply 4 bytes, the count is read from whatever the buffer
            // holds at that index.
            int size = ReadInt(dataPtr, ref dataOffset);

            bool sectionRead = file.Position >= endOffset;
            List<RawRepository> result = new List<RawRepository>(size);
            // read all repositories
            for (int i = 0; i < size; ++i)
            {
                // 8 bytes for id + assume repository and server will both will be around 2.185 chars
                if (!sectionRead && dataOffset + (8 + 2185 * 2) > dataSize)
                {
                    // After this refill the current entry starts at buffer index 0.
                    ReadContentToBuffer(dataBuffer, ref dataOffset, ref dataSize, file, readLimit);
                    sectionRead = file.Position >= endOffset;
                }

                // The id is copied out of the buffer by an unaligned pointer cast, and the offset
                // moves by the 8 bytes it occupies on disk.
                RepId id = (*(RepId*)(dataPtr + dataOffset));
                dataOffset += 8;
                // C# evaluates arguments left to right, so the first stored string is passed as
                // the name and the second as the resolved server.
                RepositorySpec spec = RepositorySpec.BuildFromNameAndResolvedServer(
                    ReadString(dataPtr, ref dataOffset),
                    ReadString(dataPtr, ref dataOffset));

                result.Add(new RawRepository(id, spec));
            }
            return result;
        }

        /// <summary>
        /// Reads the SEID table: a 4-byte count and one string per entry, each wrapped in a new
        /// SEID with false as its second argument. There is no section-end parameter; sectionRead
        /// compares the stream position with readLimit, so refills go on while the stream is below
        /// readLimit.
        /// </summary>
        public static unsafe List<SEID> ReadSeids(
            byte* dataPtr,
            byte[] dataBuffer, ref int dataOffset, ref int dataSize,
            FileStream file, int readLimit)
        {
            // read number of seids
            if (dataOffset + 4 > dataSize) { ReadContentToBuffer(dataBuffer, ref dataOffset, ref dataSize, file, readLimit);  }
            int size = ReadInt(dataPtr, ref dataOffset);
            bool sectionRead = file.Position >= readLimit;
            List<SEID> result = new List<SEID>(size);

            // read all seids
            for (int i = 0; i < size; ++i)
            {
                // assume each seid user will be around 101 chars
                if (!sectionRead && dataOffset + 101 * 2 > dataSize)
                {
                    ReadContentToBuffer(dataBuffer, ref dataOffset, ref dataSize, file, readLimit);
                    sectionRead = file.Position >= readLimit;
                }
                // Entries keep file order, so a position in this list is what node records store
                // as RevisionSeidDataIndex.
                result.Add(new SEID(ReadString(dataPtr, ref dataOffset), false));
            }

            return result;
        }

        /// <summary>
        /// Compacts and refills the shared buffer. The bytes from dataOffset to dataSize move to
        /// index 0, then the stream reads into the space after them, never past readLimit.
        /// Afterwards dataOffset is 0 and dataSize counts the kept bytes plus the newly read ones.
        /// Example: a 65536-byte buffer with dataSize 65536 and dataOffset 60000 keeps 5536 bytes
        /// and requests min(60000, readLimit - Position) more.
        /// </summary>
        [SuppressMessage("Vulnerability", "S5693:Make sure the content length limit is safe here",
            Justification = "the check of the size is performed before calling this method")]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadContentToBuffer(byte[] dataBuffer, ref int dataOffset, ref int dataSize, FileStream file, int readLimit)
        {
            int currentDataSize = 0;
            // When the offset has reached dataSize, nothing is kept and the read fills the buffer
            // from index 0.
            if (dataSize > dataOffset)
            {
                // Array.Copy handles source and destination overlapping within one array, so the
                // tail moves intact to the front.
                Array.Copy(dataBuffer, dataOffset, dataBuffer, 0, dataSize - dataOffset);
                currentDataSize = dataSize - dataOffset;
            }

            // The request is bounded both by the free space and by the bytes left before
            // readLimit. When Position equals readLimit the request is 0 and the call adds
            // nothing.
            int readLength = Math.Min(dataBuffer.Length - currentDataSize, readLimit - (int)file.Position);

            dataOffset = 0;
            // FileStream.Read may return fewer bytes than requested, and only the returned count
            // is added to dataSize.
            dataSize = currentDataSize + file.Read(dataBuffer, currentDataSize, readLength);
        }

        /// <summary>
        /// Decodes one xlink at offset: a 40-byte RawXlinkInfo with GUIDs, root index, changeset id
        /// and relative repository and server values. For writable xlinks only, a 4-byte rule count
        /// and 33-byte expansion rules follow. ReadTree passes true for bIsWritable only on
        /// BRANCH_XLINK nodes, so changeset xlinks stop after the fixed 40 bytes. On return, offset
        /// sits past the last rule.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe ClientXlink ReadXlink(
            RepositorySpec repSpec,
            string name,
            bool bIsWritable,
            byte* dataPtr,
            ref int offset,
            List<string> xlinkRoots)
        {
            RawXlinkInfo rawXlinkInfo = *(RawXlinkInfo*)(dataPtr + offset);
            offset += 40;
            var xlink = new ClientXlink();

            xlink.GUID = BuildGuid(rawXlinkInfo.Guid);
            xlink.Name = name;
            // RootIndex is a position in the xlink roots list read by ReadStrings. The roots
            // section must therefore be present whenever the tree holds xlinks.
            xlink.Root = xlinkRoots[rawXlinkInfo.RootIndex];
            xlink.ChangesetGuid = BuildGuid(rawXlinkInfo.ChangesetGuid);
            xlink.ChangesetId = rawXlinkInfo.ChangesetId;
            xlink.RepSpec = repSpec;
            xlink.RelativeRepository = rawXlinkInfo.RelativeRepository;
            xlink.RelativeServer = rawXlinkInfo.RelativeServer;

            // Read-only xlinks leave Writable and ExpansionRules as the ClientXlink constructor
            // set them.
            if (!bIsWritable)
                return xlink;

            xlink.Writable = true;

            // The rule count sits directly after the 40-byte fixed part. The room check in
            // ReadTree reserves 50 KiB for this variable tail.
            int expansionRulesSize = ReadInt(dataPtr, ref offset);

            xlink.ExpansionRules = new List<ExpansionRule>(expansionRulesSize);

            for (int j = 0; j < expansionRulesSize; ++j)
            {
                // Each rule advances the offset by 33 bytes, and its two branch GUIDs are rebuilt
                // through BuildGuid.
                RawXlinkExpansionRuleInfo rawRule = *(RawXlinkExpansionRuleInfo*)(dataPtr + offset);
                offset += 33;

                var rule = new ExpansionRule();
                rule.Branch = BuildGuid(rawRule.BranchGuid);
                rule.TargetBranch = BuildGuid(rawRule.TargeBranchGuid);
                rule.bIsUserDefined = rawRule.IsUserDefined;

                xlink.ExpansionRules.Add(rule);
            }

            return xlink;
        }

        /// <summary>
        /// Rebuilds a Guid from 16 raw bytes with the Guid(int, short, short, eight bytes)
        /// constructor. The first 4 bytes and the next two pairs are read in machine byte order, so
        /// on little-endian machines the result equals new Guid(byte[]) over the same 16 bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static unsafe Guid BuildGuid(byte* guid)
        {
            return new Guid(*(int*)guid, *(short*)(guid + 4), *(short*)(guid + 6), guid[8], guid[9], guid[10], guid[11], guid[12], guid[13], guid[14], guid[15]);
        }

        /// <summary>
        /// Links wkNode under parent through WorkspaceTreeNode.Raw. ReadTree sizes the parent's
        /// child storage beforehand with InitChildrenWithKnownSize to the number of records it will
        /// add.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void AddChild(WorkspaceTreeNode parent, WorkspaceTreeNode wkNode)
        {
            WorkspaceTreeNode.Raw.AddChild(parent, wkNode);
        }

        /// <summary>
        /// Reads a 4-byte int at dataPtr + offset and advances offset by 4. It never refills, so
        /// the caller must make sure the bytes are buffered.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int ReadInt(byte* dataPtr, ref int offset)
        {
            int result = *(int*)(dataPtr + offset);
            offset += 4;

            return result;
        }

        /// <summary>
        /// Reads a string stored as a 2-byte unsigned length followed by UTF-16 code units. The
        /// length counts bytes, so it is halved to get chars. An empty string has prefix 0 and
        /// consumes 2 bytes, and the largest prefix is 65535 bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static unsafe string ReadString(byte* dataPtr, ref int offset)
        {
            int strLength = *(ushort*)(dataPtr + offset);
            offset += 2;
            // The string constructor copies the chars into a new managed string, so the result no
            // longer depends on the buffer after later refills.
            string result = new string((char*)(dataPtr + offset), 0, strLength / 2);
            offset += strLength;
            return result;
        }

        /// <summary>
        /// Reader for layout 10. Node records advance 87 bytes and file local info 37 bytes, and
        /// hashes carry an algorithm byte with a 20-byte field.
        /// </summary>
        public static class Version10
        {
            /// <summary>
            /// Expects the 24-byte header already in dataBuffer at dataOffset, and contentSize as
            /// the file position where the content ends. It reads the tables first because node
            /// records refer to them by index, then goes back to the node records. The header
            /// offsets serve both as file positions and, when contentSize &lt;= dataSize, as buffer
            /// indices into the already loaded content.
            /// </summary>
            internal static unsafe Result Read(int contentSize, FileStream fileStream,
                byte[] dataBuffer, int dataOffset, int dataSize,
                IWorkspaceRevisionInfoCache revisionCache)
            {
                // Remembers where the header sits, so the tree pass can restart at initialOffset +
                // 24.
                int initialOffset = dataOffset;
                // Pinning gives one pointer for the whole read. Refills rewrite the same array, so
                // dataPtr stays valid until the method returns.
                fixed (byte* dataPtr = dataBuffer)
                {
                    Headers headers = *((Headers*)(dataPtr + dataOffset));

                    // The tables start at the first section present among transformer rules, xlink
                    // roots and names, tested in that order, where -1 means absent. Example:
                    // TransformerRulesOffset -1, XlinkRootsOffset 6000 and NamesOffset 6400 give
                    // 6000.
                    int segmentOffsets = headers.TransformerRulesOffset == -1 ?
                        headers.XlinkRootsOffset == -1 ? headers.NamesOffset : headers.XlinkRootsOffset :
                        headers.TransformerRulesOffset;

                    dataOffset = segmentOffsets;
                    // Setting dataSize to 0 makes the first reader's room check fail.
                    // ReadContentToBuffer then keeps nothing and loads from segmentOffsets, with
                    // dataOffset reset to 0.
                    if (contentSize > dataSize)
                    {
                        fileStream.Position = segmentOffsets;
                        dataSize = 0;
                    }

                    // Without an xlink roots section the list is null. When the section is
                    // present, it runs up to NamesOffset.
                    List<string> xlinkRoots = (headers.XlinkRootsOffset == -1) ?
                        null :
                        ReadWorkspaceTree.ReadStrings(
                            headers.NamesOffset, dataPtr,
                            dataBuffer, ref dataOffset, ref dataSize,
                            fileStream, contentSize);

                    // This second string list ends at RepositoryOffset. It is passed to ReadTree
                    // as the names table that NameIndex refers to.
                    List<string> repositories = ReadWorkspaceTree.ReadStrings(
                        headers.RepositoryOffset, dataPtr,
                        dataBuffer, ref dataOffset, ref dataSize,
                        fileStream, contentSize);

                    // Repository entries end at SeidDataOffset, and RepositoryIndex in node
                    // records indexes this list.
                    List<RawRepository> rawRepositories = ReadWorkspaceTree.ReadRepositories(
                        headers.SeidDataOffset, dataPtr,
                        dataBuffer, ref dataOffset, ref dataSize,
                        fileStream, contentSize);

                    List<SEID> seids = ReadWorkspaceTree.ReadSeids(
                        dataPtr,
                        dataBuffer, ref dataOffset, ref dataSize,
                        fileStream, contentSize);

                    // The node records start right after the 24-byte header. Repositioning the
                    // stream and emptying the buffer again makes ReadTree's first room check load
                    // them from the file.
                    dataOffset = initialOffset + Headers.SIZE;
                    if (contentSize > dataSize)
                    {
                        fileStream.Position = dataOffset;
                        dataSize = 0;
                    }

                    // segmentOffsets becomes ReadTree's readLimit, because the node records end
                    // where the tables begin.
                    WorkspaceTreeNode wkTree = ReadTree(
                        dataPtr,
                        dataBuffer, dataOffset, dataSize,
                        fileStream,
                        segmentOffsets,
                        seids,
                        rawRepositories,
                        repositories,
                        xlinkRoots, revisionCache);

                    // The changeset id comes from the header copy taken before any refill
                    // overwrote the buffer.
                    return new Result(wkTree, headers.LoadedChangesetId);
                }
            }

            /// <summary>
            /// Rebuilds the tree breadth-first. The file lists each parent's children contiguously,
            /// and a directory or xlink record holds only its child count, so queued parents are
            /// served in file order. A dummy root expecting one child makes the first record the
            /// real root. File records carry local info after them. Directories carry a child
            /// count. Xlinks carry a count and then their xlink data.
            /// </summary>
            unsafe static WorkspaceTreeNode ReadTree(
                byte* dataPtr,
                byte[] dataBuffer, int dataOffset, int dataSize,
                FileStream file, int readLimit,
                List<SEID> seids, List<RawRepository> repositories, List<string> names, List<string> xlinkRoots,
                IWorkspaceRevisionInfoCache revisionCache)
            {
                // True when the buffer already holds everything up to the tables, as when the
                // whole content was loaded before the call.
                bool sectionRead = file.Position >= readLimit;

                // The dummy root's single child slot receives the first record read.
                WorkspaceTreeNode treeDummyRoot = WorkspaceTreeNode.Raw.BuildEmpty();
                treeDummyRoot.InitChildrenWithKnownSize(1);

                // FIFO order matches the file, because a parent queued earlier has its children
                // stored earlier.
                Queue<ParentInfo> parentsToProcess = new Queue<ParentInfo>();
                parentsToProcess.Enqueue(new ParentInfo(treeDummyRoot, 1));

                while (parentsToProcess.Count > 0)
                {
                    ParentInfo parentInfo = parentsToProcess.Dequeue();

                    // Room is checked once per parent, for the worst case where every child is a
                    // file (87 + 37 bytes each). A directory's 4-byte count fits inside the 37
                    // bytes reserved per child. Example: 100 children need 12400 bytes past
                    // dataOffset, or the buffer is refilled.
                    if (!sectionRead && dataOffset + parentInfo.ChildrenCount * (87 + 37) > dataSize)
                    {
                        ReadContentToBuffer(dataBuffer, ref dataOffset, ref dataSize, file, readLimit);
                        sectionRead = file.Position >= readLimit;
                    }

                    for (int i = 0; i < parentInfo.ChildrenCount; i++)
                    {
                        // Gives the record's file offset. Buffer index 0 holds file byte Position
                        // - dataSize, because each refill ends at the stream position. Example:
                        // Position 20000, dataSize 8000 and dataOffset 300 give 12300.
                        int fileIndex = (int)file.Position - dataSize + dataOffset;

                        // The record is copied by value, so later refills cannot change it.
                        RawWorkspaceTreeNodeV10 node = (*(RawWorkspaceTreeNodeV10*)(dataPtr + dataOffset));
                        dataOffset += 87;

                        // A file record is followed by its local info block, which is consumed
                        // before the node is built.
                        if (node.Type == EnumWorkspaceTreeNodeType.FILE)
                        {
                            FileLocalInfo localInfo = ReadFileLocalInfo(dataPtr, ref dataOffset);

                            WorkspaceTreeNode wkNode = BuildWorkspaceTreeNodeFromFields(
                                node, localInfo, seids, repositories, names,
                                revisionCache,
                                fileIndex);
                            AddChild(parentInfo.Parent, wkNode);

                            continue;
                        }

                        // Directories have no local info. Their 4-byte child count follows the
                        // record directly, and only non-empty directories are queued, with child
                        // storage sized exactly.
                        if (node.Type == EnumWorkspaceTreeNodeType.DIRECTORY)
                        {
                            WorkspaceTreeNode wkNode = BuildWorkspaceTreeNodeFromFields(
                                node, null, seids, repositories, names,
                                revisionCache,
                                fileIndex);
                            AddChild(parentInfo.Parent, wkNode);

                            // A count of 0 leaves the node without child storage and without a
                            // queue entry.
                            int numChildren = ReadWorkspaceTree.ReadInt(dataPtr, ref dataOffset);
                            if (numChildren != 0)
                            {
                                wkNode.InitChildrenWithKnownSize(numChildren);
                                parentsToProcess.Enqueue(new ParentInfo(wkNode, numChildren));
                            }
                            continue;
                        }

                        // Xlinks are followed by variable-length data, so a flat 50 KiB of room is
                        // required before reading them, in addition to the per-parent estimate.
                        if (!sectionRead && dataOffset + 50 * 1024 > dataSize)
                        {
                            ReadContentToBuffer(dataBuffer, ref dataOffset, ref dataSize, file, readLimit);
                            sectionRead = file.Position >= readLimit;
                        }

                        if (node.Type == EnumWorkspaceTreeNodeType.CHANGESET_XLINK ||
                            node.Type == EnumWorkspaceTreeNodeType.BRANCH_XLINK)
                        {
                            // For xlinks the child count comes before the xlink data, so it must
                            // be read first to keep the offset aligned.
                            int xlinkChildren = ReadWorkspaceTree.ReadInt(dataPtr, ref dataOffset);

                            RawRepository rawRepository = repositories[node.RepositoryIndex];
                            string name = names[node.NameIndex];

                            ClientXlink xlink = ReadWorkspaceTree.ReadXlink(
                                rawRepository.Spec,
                                name,
                                node.Type == EnumWorkspaceTreeNodeType.BRANCH_XLINK,
                                dataPtr,
                                ref dataOffset, xlinkRoots);

                            WorkspaceTreeNode wkNode = BuildXlinkWorkspaceTreeNodeFromFields(
                                node, rawRepository, name, xlink, seids,
                                revisionCache,
                                fileIndex);
                            AddChild(parentInfo.Parent, wkNode);

                            // Xlinks with children are queued like directories, and those children
                            // hang under the xlink node.
                            if (xlinkChildren > 0)
                            {
                                wkNode.InitChildrenWithKnownSize(xlinkChildren);
                                parentsToProcess.Enqueue(new ParentInfo(wkNode, xlinkChildren));
                            }

                            continue;
                        }

                        // Any other type stops the load. The reported position is the record's
                        // buffer index, not its file offset.
                        throw new Exception(string.Format("Not supported node type {0} at {1}", node.Type, dataOffset - 87));
                    }
                }

                // The first record read, the dummy's only child, is the real root. It goes through
                // WorkspaceTreeNode.Raw.CleanParent before being returned.
                WorkspaceTreeNode result = treeDummyRoot.Children.First();

                WorkspaceTreeNode.Raw.CleanParent(result);
                return result;
            }

            /// <summary>
            /// Reads the 37-byte local info after a file record. The offset moves 37 bytes even
            /// when the block is empty, so the next record stays aligned.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static unsafe FileLocalInfo ReadFileLocalInfo(byte* dataPtr, ref int offset)
            {
                RawFileInfoV10 rawInfo = *((RawFileInfoV10*)(dataPtr + offset));
                offset += 37;

                // Ticks of -1 mark a file with no local info, giving null.
                if (rawInfo.DateTimeUtcTicks == -1)
                    return null;

                // The hash uses the stored algorithm byte with a 20-byte field.
                return new FileLocalInfo(
                    new DateTime(rawInfo.DateTimeUtcTicks, DateTimeKind.Utc),
                    rawInfo.Size,
                    GetHashFromBytePtrWithAlgorithm(rawInfo.Hash, rawInfo.HashAlgorithm, 20));
            }

            /// <summary>
            /// Builds a plain node from a record. RepositoryIndex and NameIndex select entries in
            /// the shared tables, and the revision info comes from the cache or from the record
            /// itself.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static WorkspaceTreeNode BuildWorkspaceTreeNodeFromFields(
                RawWorkspaceTreeNodeV10 node, FileLocalInfo localInfo,
                List<SEID> seids, List<RawRepository> repositories, List<string> names,
                IWorkspaceRevisionInfoCache revisionCache,
                int fileIndex)
            {
                RawRepository rawRepository = repositories[node.RepositoryIndex];
                RevisionInfo revInfo = GetRevisionInfo(node, rawRepository, seids, revisionCache);
                string name = names[node.NameIndex];

                return new WorkspaceTreeNode(
                    rawRepository.Spec,
                    revInfo,
                    localInfo,
                    name,
                    node.FsProtection,
                    fileIndex);
            }

            /// <summary>
            /// Same as BuildWorkspaceTreeNodeFromFields, but it takes the repository and name
            /// already resolved by ReadTree and attaches the ClientXlink. Local info is null for
            /// xlinks.
            /// </summary>
            static XlinkWorkspaceTreeNode BuildXlinkWorkspaceTreeNodeFromFields(
                RawWorkspaceTreeNodeV10 node,
                RawRepository rep, string name,
                ClientXlink xlink,
                List<SEID> seids,
                IWorkspaceRevisionInfoCache revisionCache,
                int fileIndex)
            {
                RevisionInfo revInfo = GetRevisionInfo(node, rep, seids, revisionCache);

                return new XlinkWorkspaceTreeNode(
                    rep.Spec,
                    revInfo,
                    null,
                    name,
                    node.FsProtection,
                    xlink,
                    fileIndex);
            }

            /// <summary>
            /// Returns cached revision info when the record has a positive revision id and the
            /// cache holds an entry with a non-empty GUID. Otherwise it builds the info from the
            /// record. Checked-out results are returned without being added to the cache. Example:
            /// RevisionId 0 skips the lookup and builds from the record.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static RevisionInfo GetRevisionInfo(RawWorkspaceTreeNodeV10 node, RawRepository rep, List<SEID> seids, IWorkspaceRevisionInfoCache revisionCache)
            {
                long revId = node.RevisionId;
                RevisionInfo result;

                // A cached entry with an empty GUID counts as a miss, so it is rebuilt with the
                // GUID from the record.
                if (revId > 0 &&
                    revisionCache.TryGet(rep.Spec, revId, out result) &&
                    result.GUID != Guid.Empty)
                {
                    return result;
                }

                result = BuildRevisionInfo(rep.Id, node, seids);

                // Checked-out revision info never reaches the cache through this method.
                if (result.CheckedOut)
                    return result;

                revisionCache.Add(rep.Spec, result);
                return result;
            }

            /// <summary>
            /// Copies the record's revision fields into a new RevisionInfo. The owner is looked up
            /// in the SEID table by index, and the GUID is rebuilt by RowGuid from the raw field.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static unsafe RevisionInfo BuildRevisionInfo(RepId repId, RawWorkspaceTreeNodeV10 node, List<SEID> seids)
            {
                RevisionInfo result = new RevisionInfo();
                result.RepId = repId;
                result.Id = node.RevisionId;
                result.ItemId = node.RevisionItemId;
                result.ParentId = node.RevisionParentId;
                result.Size = node.RevisionSize;
                result.Type = (EnumRevisionType)node.RevisionType;
                // The hash field in this layout is 20 bytes.
                result.Hash = GetHashFromBytePtrWithAlgorithm(node.RevisionHash, node.RevisionHashAlgorithm, 20);
                result.Changeset = node.RevisionChangesetId;
                result.BranchId = node.RevisionBranchId;
                result.UtcTimeStamp = new DateTime(node.RevisionDateTimeUtcTicks, DateTimeKind.Utc);
                // RevisionSeidDataIndex must fall inside the SEID table, or the list indexer
                // throws.
                result.Owner = seids[node.RevisionSeidDataIndex];
                result.GUID = RowGuid.FromRowField(node.RevisionGuid);

                return result;
            }

            /// <summary>
            /// Turns a fixed hash field and an algorithm byte into a HashInfo. An all-zero field
            /// gives an empty array with the stated algorithm. Otherwise it copies as many leading
            /// bytes as the algorithm's length. Example: a 16-byte algorithm in the 20-byte field
            /// copies 16 bytes and ignores the last 4.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static unsafe HashInfo GetHashFromBytePtrWithAlgorithm(byte* hashPtr, byte algorithmByte, int hashFieldSize)
            {
                HashAlgorithmType algorithm = (HashAlgorithmType)algorithmByte;

                if (IsEmptyHash(hashPtr))
                    return new HashInfo(algorithm, Array.Empty<byte>());

                // The length comes from CryptoServices for the stated algorithm, not from the
                // field size.
                int lenght = CryptoServices.GetHashLengthInBytes(algorithm);

                // The struct exposes hashFieldSize bytes that are all inside the row buffer.
                // A wrong algorithm byte or a future algorithm bigger than the field
                // must fail loudly instead of silently truncating the hash.
                if (lenght > hashFieldSize)
                {
                    throw new InvalidOperationException($"Hash length {lenght} exceeds the {hashFieldSize}-byte field.");
                }

                // ToArray copies the bytes out, so the HashInfo does not depend on the buffer.
                ReadOnlySpan<byte> hash = new ReadOnlySpan<byte>(hashPtr, lenght);
                return new HashInfo(algorithm, hash.ToArray());
            }

            /// <summary>
            /// Tests all 20 bytes of the field for zero, using two 8-byte reads and one 4-byte
            /// read.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static unsafe bool IsEmptyHash(byte* hashPtr)
            {
                return *(long*)(hashPtr + 0) == 0
                    && *(long*)(hashPtr + 8) == 0
                    && *(int*)(hashPtr + 16) == 0;
            }
        }

        /// <summary>
        /// Reader for layout 11. The flow matches layout 10, with 99-byte node records, 49-byte
        /// file local info and 32-byte hash fields.
        /// </summary>
        public static class Version11
        {
            /// <summary>
            /// Same steps as the layout 10 Read; only the record types that ReadTree uses differ.
            /// </summary>
            internal static unsafe Result Read(int contentSize, FileStream fileStream,
                byte[] dataBuffer, int dataOffset, int dataSize,
                IWorkspaceRevisionInfoCache revisionCache)
            {
                int initialOffset = dataOffset;
                fixed (byte* dataPtr = dataBuffer)
                {
                    Headers headers = *((Headers*)(dataPtr + dataOffset));

                    int segmentOffsets = headers.TransformerRulesOffset == -1 ?
                        headers.XlinkRootsOffset == -1 ? headers.NamesOffset : headers.XlinkRootsOffset :
                        headers.TransformerRulesOffset;

                    dataOffset = segmentOffsets;
                    if (contentSize > dataSize)
                    {
                        fileStream.Position = segmentOffsets;
                        dataSize = 0;
                    }

                    List<string> xlinkRoots = (headers.XlinkRootsOffset == -1) ?
                        null :
                        ReadWorkspaceTree.ReadStrings(
                            headers.NamesOffset, dataPtr,
                            dataBuffer, ref dataOffset, ref dataSize,
                            fileStream, contentSize);

                    List<string> repositories = ReadWorkspaceTree.ReadStrings(
                        headers.RepositoryOffset, dataPtr,
                        dataBuffer, ref dataOffset, ref dataSize,
                        fileStream, contentSize);

                    List<RawRepository> rawRepositories = ReadWorkspaceTree.ReadRepositories(
                        headers.SeidDataOffset, dataPtr,
                        dataBuffer, ref dataOffset, ref dataSize,
                        fileStream, contentSize);

                    List<SEID> seids = ReadWorkspaceTree.ReadSeids(
                        dataPtr,
                        dataBuffer, ref dataOffset, ref dataSize,
                        fileStream, contentSize);

                    dataOffset = initialOffset + Headers.SIZE;
                    if (contentSize > dataSize)
                    {
                        fileStream.Position = dataOffset;
                        dataSize = 0;
                    }

                    WorkspaceTreeNode wkTree = ReadTree(
                        dataPtr,
                        dataBuffer, dataOffset, dataSize,
                        fileStream,
                        segmentOffsets,
                        seids, 
                        rawRepositories,
                        repositories, 
                        xlinkRoots, revisionCache);

                    return new Result(wkTree, headers.LoadedChangesetId);
                }
            }

            /// <summary>
            /// Breadth-first tree rebuild as in layout 10, over RawWorkspaceTreeNode records.
            /// </summary>
            unsafe static WorkspaceTreeNode ReadTree(
                byte* dataPtr,
                byte[] dataBuffer, int dataOffset, int dataSize,
                FileStream file, int readLimit,
                List<SEID> seids, List<RawRepository> repositories, List<string> names, List<string> xlinkRoots,
                IWorkspaceRevisionInfoCache revisionCache)
            {
                bool sectionRead = file.Position >= readLimit;

                WorkspaceTreeNode treeDummyRoot = WorkspaceTreeNode.Raw.BuildEmpty();
                treeDummyRoot.InitChildrenWithKnownSize(1);

                Queue<ParentInfo> parentsToProcess = new Queue<ParentInfo>();
                parentsToProcess.Enqueue(new ParentInfo(treeDummyRoot, 1));

                while (parentsToProcess.Count > 0)
                {
                    ParentInfo parentInfo = parentsToProcess.Dequeue();

                    // The worst-case room is 99 + 49 = 148 bytes per child. Example: 100 children
                    // need 14800 bytes.
                    if (!sectionRead && dataOffset + parentInfo.ChildrenCount * (99 + 49) > dataSize)
                    {
                        ReadContentToBuffer(dataBuffer, ref dataOffset, ref dataSize, file, readLimit);
                        sectionRead = file.Position >= readLimit;
                    }

                    for (int i = 0; i < parentInfo.ChildrenCount; i++)
                    {
                        int fileIndex = (int)file.Position - dataSize + dataOffset;

                        RawWorkspaceTreeNode node = (*(RawWorkspaceTreeNode*)(dataPtr + dataOffset));
                        dataOffset += 99;

                        if (node.Type == EnumWorkspaceTreeNodeType.FILE)
                        {
                            FileLocalInfo localInfo = ReadFileLocalInfo(dataPtr, ref dataOffset);

                            WorkspaceTreeNode wkNode = BuildWorkspaceTreeNodeFromFields(
                                node, localInfo, seids, repositories, names,
                                revisionCache,
                                fileIndex);
                            AddChild(parentInfo.Parent, wkNode);

                            continue;
                        }

                        if (node.Type == EnumWorkspaceTreeNodeType.DIRECTORY)
                        {
                            WorkspaceTreeNode wkNode = BuildWorkspaceTreeNodeFromFields(
                                node, null, seids, repositories, names,
                                revisionCache,
                                fileIndex);
                            AddChild(parentInfo.Parent, wkNode);

                            int numChildren = ReadWorkspaceTree.ReadInt(dataPtr, ref dataOffset);
                            if (numChildren != 0)
                            {
                                wkNode.InitChildrenWithKnownSize(numChildren);
                                parentsToProcess.Enqueue(new ParentInfo(wkNode, numChildren));
                            }
                            continue;
                        }

                        if (!sectionRead && dataOffset + 50 * 1024 > dataSize)
                        {
                            ReadContentToBuffer(dataBuffer, ref dataOffset, ref dataSize, file, readLimit);
                            sectionRead = file.Position >= readLimit;
                        }

                        if (node.Type == EnumWorkspaceTreeNodeType.CHANGESET_XLINK ||
                            node.Type == EnumWorkspaceTreeNodeType.BRANCH_XLINK)
                        {
                            int xlinkChildren = ReadWorkspaceTree.ReadInt(dataPtr, ref dataOffset);

                            RawRepository rawRepository = repositories[node.RepositoryIndex];
                            string name = names[node.NameIndex];

                            ClientXlink xlink = ReadWorkspaceTree.ReadXlink(
                                rawRepository.Spec,
                                name,
                                node.Type == EnumWorkspaceTreeNodeType.BRANCH_XLINK,
                                dataPtr,
                                ref dataOffset, xlinkRoots);

                            WorkspaceTreeNode wkNode = BuildXlinkWorkspaceTreeNodeFromFields(
                                node, rawRepository, name, xlink, seids,
                                revisionCache,
                                fileIndex);
                            AddChild(parentInfo.Parent, wkNode);

                            if (xlinkChildren > 0)
                            {
                                wkNode.InitChildrenWithKnownSize(xlinkChildren);
                                parentsToProcess.Enqueue(new ParentInfo(wkNode, xlinkChildren));
                            }

                            continue;
                        }

                        // The reported position is the record's buffer index, 99 bytes back from
                        // the current offset.
                        throw new Exception(string.Format("Not supported node type {0} at {1}", node.Type, dataOffset - 99));
                    }
                }

                WorkspaceTreeNode result = treeDummyRoot.Children.First();

                WorkspaceTreeNode.Raw.CleanParent(result);
                return result;
            }

            /// <summary>
            /// Reads the 49-byte local info block. Ticks of -1 mean no local info and return null;
            /// otherwise the hash is read from a 32-byte field.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static unsafe FileLocalInfo ReadFileLocalInfo(byte* dataPtr, ref int offset)
            {
                RawFileInfo rawInfo = *((RawFileInfo*)(dataPtr + offset));
                offset += 49;

                if (rawInfo.DateTimeUtcTicks == -1)
                    return null;

                return new FileLocalInfo(
                    new DateTime(rawInfo.DateTimeUtcTicks, DateTimeKind.Utc),
                    rawInfo.Size,
                    GetHashFromBytePtrWithAlgorithm(rawInfo.Hash, rawInfo.HashAlgorithm, 32));
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static WorkspaceTreeNode BuildWorkspaceTreeNodeFromFields(
                RawWorkspaceTreeNode node, FileLocalInfo localInfo,
                List<SEID> seids, List<RawRepository> repositories, List<string> names,
                IWorkspaceRevisionInfoCache revisionCache,
                int fileIndex)
            {
                RawRepository rawRepository = repositories[node.RepositoryIndex];
                RevisionInfo revInfo = GetRevisionInfo(node, rawRepository, seids, revisionCache);
                string name = names[node.NameIndex];

                return new WorkspaceTreeNode(
                    rawRepository.Spec,
                    revInfo,
                    localInfo,
                    name,
                    node.FsProtection,
                    fileIndex);
            }

            static XlinkWorkspaceTreeNode BuildXlinkWorkspaceTreeNodeFromFields(
                RawWorkspaceTreeNode node,
                RawRepository rep, string name,
                ClientXlink xlink,
                List<SEID> seids,
                IWorkspaceRevisionInfoCache revisionCache,
                int fileIndex)
            {
                RevisionInfo revInfo = GetRevisionInfo(node, rep, seids, revisionCache);

                return new XlinkWorkspaceTreeNode(
                    rep.Spec,
                    revInfo,
                    null,
                    name,
                    node.FsProtection,
                    xlink,
                    fileIndex);
            }

            /// <summary>
            /// Same cache policy as layout 10: use a hit for a positive id when its GUID is
            /// non-empty, otherwise build from the record, and cache only results that are not
            /// checked out.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static RevisionInfo GetRevisionInfo(RawWorkspaceTreeNode node, RawRepository rep, List<SEID> seids, IWorkspaceRevisionInfoCache revisionCache)
            {
                long revId = node.RevisionId;
                RevisionInfo result;

                if (revId > 0 &&
                    revisionCache.TryGet(rep.Spec, revId, out result) &&
                    result.GUID != Guid.Empty)
                {
                    return result;
                }

                result = BuildRevisionInfo(rep.Id, node, seids);

                if (result.CheckedOut)
                    return result;

                revisionCache.Add(rep.Spec, result);
                return result;
            }

            /// <summary>
            /// Same mapping as layout 10, except that the hash field is 32 bytes.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static unsafe RevisionInfo BuildRevisionInfo(RepId repId, RawWorkspaceTreeNode node, List<SEID> seids)
            {
                RevisionInfo result = new RevisionInfo();
                result.RepId = repId;
                result.Id = node.RevisionId;
                result.ItemId = node.RevisionItemId;
                result.ParentId = node.RevisionParentId;
                result.Size = node.RevisionSize;
                result.Type = (EnumRevisionType)node.RevisionType;
                result.Hash = GetHashFromBytePtrWithAlgorithm(node.RevisionHash, node.RevisionHashAlgorithm, 32);
                result.Changeset = node.RevisionChangesetId;
                result.BranchId = node.RevisionBranchId;
                result.UtcTimeStamp = new DateTime(node.RevisionDateTimeUtcTicks, DateTimeKind.Utc);
                result.Owner = seids[node.RevisionSeidDataIndex];
                result.GUID = RowGuid.FromRowField(node.RevisionGuid);

                return result;
            }

            /// <summary>
            /// Same as layout 10 with a 32-byte field. Example: a 20-byte algorithm copies 20 bytes
            /// and ignores the other 12.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static unsafe HashInfo GetHashFromBytePtrWithAlgorithm(byte* hashPtr, byte algorithmByte, int hashFieldSize)
            {
                HashAlgorithmType algorithm = (HashAlgorithmType)algorithmByte;

                if (IsEmptyHash(hashPtr))
                    return new HashInfo(algorithm, Array.Empty<byte>());

                int lenght = CryptoServices.GetHashLengthInBytes(algorithm);

                // The struct exposes hashFieldSize bytes that are all inside the row buffer
                // (maximum 32 for SHA-256, chosen so the rows are around 100 bytes). A
                // wrong algorithm byte or a future algorithm bigger than the field
                // must fail loudly instead of silently truncating the hash.
                if (lenght > hashFieldSize)
                {
                    throw new InvalidOperationException($"Hash length {lenght} exceeds the {hashFieldSize}-byte field.");
                }

                ReadOnlySpan<byte> hash = new ReadOnlySpan<byte>(hashPtr, lenght);
                return new HashInfo(algorithm, hash.ToArray());
            }

            /// <summary>
            /// Tests all 32 bytes for zero with four 8-byte reads.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static unsafe bool IsEmptyHash(byte* hashPtr)
            {
                return *(long*)(hashPtr + 0) == 0
                    && *(long*)(hashPtr + 8) == 0
                    && *(long*)(hashPtr + 16) == 0
                    && *(long*)(hashPtr + 24) == 0;
            }
        }

        /// <summary>
        /// Reader for layout 9. Node records advance 70 bytes and file local info 36 bytes; hashes
        /// carry no algorithm byte, and revisions get no GUID.
        /// </summary>
        public static class Version9
        {
            /// <summary>
            /// Same table-then-tree steps as the later layouts.
            /// </summary>
            internal static unsafe Result Read(int contentSize, FileStream fileStream,
                byte[] dataBuffer, int dataOffset, int dataSize,
                IWorkspaceRevisionInfoCache revisionCache)
            {
                int initialOffset = dataOffset;
                fixed (byte* dataPtr = dataBuffer)
                {
                    Headers headers = *((Headers*)(dataPtr + dataOffset));

                    int segmentOffsets = headers.TransformerRulesOffset == -1 ?
                        headers.XlinkRootsOffset == -1 ? headers.NamesOffset : headers.XlinkRootsOffset :
                        headers.TransformerRulesOffset;

                    dataOffset = segmentOffsets;
                    if (contentSize > dataSize)
                    {
                        fileStream.Position = segmentOffsets;
                        dataSize = 0;
                    }

                    List<string> xlinkRoots = (headers.XlinkRootsOffset == -1) ?
                        null :
                        ReadWorkspaceTree.ReadStrings(
                            headers.NamesOffset, dataPtr,
                            dataBuffer, ref dataOffset, ref dataSize,
                            fileStream, contentSize);

                    List<string> repositories = ReadWorkspaceTree.ReadStrings(
                        headers.RepositoryOffset, dataPtr,
                        dataBuffer, ref dataOffset, ref dataSize,
                        fileStream, contentSize);

                    List<RawRepository> rawRepositories = ReadWorkspaceTree.ReadRepositories(
                        headers.SeidDataOffset, dataPtr,
                        dataBuffer, ref dataOffset, ref dataSize,
                        fileStream, contentSize);

                    List<SEID> seids = ReadWorkspaceTree.ReadSeids(
                        dataPtr,
                        dataBuffer, ref dataOffset, ref dataSize,
                        fileStream, contentSize);

                    dataOffset = initialOffset + Headers.SIZE;
                    if (contentSize > dataSize)
                    {
                        fileStream.Position = dataOffset;
                        dataSize = 0;
                    }

                    WorkspaceTreeNode wkTree = ReadTree(
                        dataPtr,
                        dataBuffer, dataOffset, dataSize,
                        fileStream,
                        segmentOffsets,
                        seids, 
                        rawRepositories,
                        repositories, 
                        xlinkRoots,
                        revisionCache);

                    return new Result(wkTree, headers.LoadedChangesetId);
                }
            }

            /// <summary>
            /// Breadth-first tree rebuild as in layout 10, over RawWorkspaceTreeNodeV9 records.
            /// </summary>
            unsafe static WorkspaceTreeNode ReadTree(
                byte* dataPtr,
                byte[] dataBuffer, int dataOffset, int dataSize,
                FileStream file, int readLimit,
                List<SEID> seids, List<RawRepository> repositories, List<string> names, List<string> xlinkRoots,
                IWorkspaceRevisionInfoCache revisionCache)
            {
                bool sectionRead = file.Position >= readLimit;

                WorkspaceTreeNode treeDummyRoot = WorkspaceTreeNode.Raw.BuildEmpty();
                treeDummyRoot.InitChildrenWithKnownSize(1);

                Queue<ParentInfo> parentsToProcess = new Queue<ParentInfo>();
                parentsToProcess.Enqueue(new ParentInfo(treeDummyRoot, 1));

                while (parentsToProcess.Count > 0)
                {
                    ParentInfo parentInfo = parentsToProcess.Dequeue();

                    // The worst case is 70 + 36 = 106 bytes per child.
                    if (!sectionRead && dataOffset + parentInfo.ChildrenCount * (70 + 36) > dataSize)
                    {
                        ReadContentToBuffer(dataBuffer, ref dataOffset, ref dataSize, file, readLimit);
                        sectionRead = file.Position >= readLimit;
                    }

                    for (int i = 0; i < parentInfo.ChildrenCount; i++)
                    {
                        int fileIndex = (int)file.Position - dataSize + dataOffset;

                        RawWorkspaceTreeNodeV9 node = (*(RawWorkspaceTreeNodeV9*)(dataPtr + dataOffset));
                        dataOffset += 70;

                        if (node.Type == EnumWorkspaceTreeNodeType.FILE)
                        {
                            FileLocalInfo localInfo = ReadFileLocalInfo(dataPtr, ref dataOffset);

                            WorkspaceTreeNode wkNode = BuildWorkspaceTreeNodeFromFields(
                                node, localInfo, seids, repositories, names,
                                revisionCache,
                                fileIndex);
                            AddChild(parentInfo.Parent, wkNode);

                            continue;
                        }

                        if (node.Type == EnumWorkspaceTreeNodeType.DIRECTORY)
                        {
                            WorkspaceTreeNode wkNode = BuildWorkspaceTreeNodeFromFields(
                                node, null, seids, repositories, names,
                                revisionCache,
                                fileIndex);
                            AddChild(parentInfo.Parent, wkNode);

                            int numChildren = ReadWorkspaceTree.ReadInt(dataPtr, ref dataOffset);
                            if (numChildren != 0)
                            {
                                wkNode.InitChildrenWithKnownSize(numChildren);
                                parentsToProcess.Enqueue(new ParentInfo(wkNode, numChildren));
                            }
                            continue;
                        }

                        if (!sectionRead && dataOffset + 50 * 1024 > dataSize)
                        {
                            ReadContentToBuffer(dataBuffer, ref dataOffset, ref dataSize, file, readLimit);
                            sectionRead = file.Position >= readLimit;
                        }

                        if (node.Type == EnumWorkspaceTreeNodeType.CHANGESET_XLINK ||
                            node.Type == EnumWorkspaceTreeNodeType.BRANCH_XLINK)
                        {
                            int xlinkChildren = ReadWorkspaceTree.ReadInt(dataPtr, ref dataOffset);

                            RawRepository rawRepository = repositories[node.RepositoryIndex];
                            string name = names[node.NameIndex];

                            ClientXlink xlink = ReadWorkspaceTree.ReadXlink(
                                rawRepository.Spec,
                                name,
                                node.Type == EnumWorkspaceTreeNodeType.BRANCH_XLINK,
                                dataPtr,
                                ref dataOffset, xlinkRoots);

                            WorkspaceTreeNode wkNode = BuildXlinkWorkspaceTreeNodeFromFields(
                                node, rawRepository, name, xlink, seids,
                                revisionCache,
                                fileIndex);
                            AddChild(parentInfo.Parent, wkNode);

                            if (xlinkChildren > 0)
                            {
                                wkNode.InitChildrenWithKnownSize(xlinkChildren);
                                parentsToProcess.Enqueue(new ParentInfo(wkNode, xlinkChildren));
                            }

                            continue;
                        }

                        // The reported position is the record's buffer index, 70 bytes back from
                        // the current offset.
                        throw new Exception(string.Format("Not supported node type {0} at {1}", node.Type, dataOffset - 70));
                    }
                }

                WorkspaceTreeNode result = treeDummyRoot.Children.First();

                WorkspaceTreeNode.Raw.CleanParent(result);
                return result;
            }

            /// <summary>
            /// Reads the 36-byte local info block. Ticks of -1 give null, and the hash algorithm is
            /// inferred from the hash bytes themselves.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static unsafe FileLocalInfo ReadFileLocalInfo(byte* dataPtr, ref int offset)
            {
                RawFileInfoV9 rawInfo = *((RawFileInfoV9*)(dataPtr + offset));
                offset += 36;

                if (rawInfo.DateTimeUtcTicks == -1)
                    return null;

                return new FileLocalInfo(
                    new DateTime(rawInfo.DateTimeUtcTicks, DateTimeKind.Utc),
                    rawInfo.Size,
                    GetHashFromBytePtr(rawInfo.Hash));
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static WorkspaceTreeNode BuildWorkspaceTreeNodeFromFields(
                RawWorkspaceTreeNodeV9 node, FileLocalInfo localInfo,
                List<SEID> seids, List<RawRepository> repositories, List<string> names,
                IWorkspaceRevisionInfoCache revisionCache,
                int fileIndex)
            {
                RawRepository rawRepository = repositories[node.RepositoryIndex];
                RevisionInfo revInfo = GetRevisionInfo(node, rawRepository, seids, revisionCache);
                string name = names[node.NameIndex];

                return new WorkspaceTreeNode(
                    rawRepository.Spec,
                    revInfo,
                    localInfo,
                    name,
                    node.FsProtection,
                    fileIndex);
            }

            static XlinkWorkspaceTreeNode BuildXlinkWorkspaceTreeNodeFromFields(
                RawWorkspaceTreeNodeV9 node,
                RawRepository rep, string name,
                ClientXlink xlink,
                List<SEID> seids,
                IWorkspaceRevisionInfoCache revisionCache,
                int fileIndex)
            {
                RevisionInfo revInfo = GetRevisionInfo(node, rep, seids, revisionCache);

                return new XlinkWorkspaceTreeNode(
                    rep.Spec,
                    revInfo,
                    null,
                    name,
                    node.FsProtection,
                    xlink,
                    fileIndex);
            }

            /// <summary>
            /// Any cache hit for a positive id is returned, with no GUID test. The RevisionInfo
            /// built in this layout never has its GUID assigned.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static RevisionInfo GetRevisionInfo(RawWorkspaceTreeNodeV9 node, RawRepository rep, List<SEID> seids, IWorkspaceRevisionInfoCache revisionCache)
            {
                long revId = node.RevisionId;
                RevisionInfo result;

                if (revId > 0 &&
                    revisionCache.TryGet(rep.Spec, revId, out result))
                    return result;

                result = BuildRevisionInfo(rep.Id, node, seids);

                if (result.CheckedOut)
                    return result;

                revisionCache.Add(rep.Spec, result);
                return result;
            }

            /// <summary>
            /// Maps the record fields as the later layouts do, except that GUID is left unassigned
            /// and the hash algorithm is inferred.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static unsafe RevisionInfo BuildRevisionInfo(RepId repId, RawWorkspaceTreeNodeV9 node, List<SEID> seids)
            {
                RevisionInfo result = new RevisionInfo();
                result.RepId = repId;
                result.Id = node.RevisionId;
                result.ItemId = node.RevisionItemId;
                result.ParentId = node.RevisionParentId;
                result.Size = node.RevisionSize;
                result.Type = (EnumRevisionType)node.RevisionType;
                result.Hash = GetHashFromBytePtr(node.RevisionHash);
                result.Changeset = node.RevisionChangesetId;
                result.BranchId = node.RevisionBranchId;
                result.UtcTimeStamp = new DateTime(node.RevisionDateTimeUtcTicks, DateTimeKind.Utc);
                result.Owner = seids[node.RevisionSeidDataIndex];

                return result;
            }

            /// <summary>
            /// Infers the algorithm from a 20-byte field. All zero gives HashInfo.Empty. If only
            /// the last 4 bytes are zero, the first 16 are taken as MD5; otherwise all 20 are taken
            /// as SHA-1. Example: bytes 16 to 19 zero and byte 0 nonzero give MD5.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static unsafe HashInfo GetHashFromBytePtr(byte* hashPtr)
            {
                if (IsEmptyHash(hashPtr))
                    return HashInfo.Empty;

                ReadOnlySpan<byte> hash;
                if (*(int*)(hashPtr + 16) == 0)
                {
                    hash = new ReadOnlySpan<byte>(hashPtr, 16);
                    return new HashInfo(HashAlgorithmType.Md5, hash.ToArray());
                }

                hash = new ReadOnlySpan<byte>(hashPtr, 20);
                return new HashInfo(HashAlgorithmType.Sha1, hash.ToArray());
            }

            /// <summary>
            /// Tests the 20-byte field for zero with two 8-byte reads and one 4-byte read.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static unsafe bool IsEmptyHash(byte* hashPtr)
            {
                return *(long*)(hashPtr + 0) == 0
                    && *(long*)(hashPtr + 8) == 0
                    && *(int*)(hashPtr + 16) == 0;
            }
        }

        /// <summary>
        /// Pairs the rebuilt root with the changeset id taken from the header.
        /// </summary>
        internal struct Result
        {
            internal readonly WorkspaceTreeNode WorkspaceTree;
            internal readonly int LoadedChangesetId;

            internal Result(WorkspaceTreeNode wkTree, int csetId)
            {
                WorkspaceTree = wkTree;
                LoadedChangesetId = csetId;
            }
        }

        /// <summary>
        /// Dispatches on the layout version byte. Only 9, 10 and 11 are read; any other value
        /// throws before the buffer is touched.
        /// </summary>
        internal static Result Read(int contentSize, FileStream fileStream,
            byte[] dataBuffer, int dataOffset, int dataSize,
            IWorkspaceRevisionInfoCache revisionCache, byte version)
        {
            return version switch
            {
                9 => Version9.Read(contentSize, fileStream, dataBuffer, dataOffset, dataSize, revisionCache),
                10 => Version10.Read(contentSize, fileStream, dataBuffer, dataOffset, dataSize, revisionCache),
                11 => Version11.Read(contentSize, fileStream, dataBuffer, dataOffset, dataSize, revisionCache),
                _ => throw new InvalidOperationException($"Unsupported workspace tree version: {version}"),
            };
        }

        /// <summary>
        /// The 24-byte header at the start of the tree content. It is packed with no padding, so it
        /// can be cast directly from the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Headers
        {
            /// <summary>
            /// Six 4-byte ints. The node records begin this many bytes after the header's start.
            /// </summary>
            public const int SIZE = 24;

            public int LoadedChangesetId;
            public int SeidDataOffset;
            public int RepositoryOffset;
            public int NamesOffset;
            /// <summary>
            /// -1 here or in TransformerRulesOffset marks the section as absent. These are the only
            /// two offsets the readers test for -1.
            /// </summary>
            public int XlinkRootsOffset;
            public int TransformerRulesOffset;
        }

        /// <summary>
        /// A queued parent and the number of child records stored for it in the file.
        /// </summary>
        internal struct ParentInfo
        {
            internal readonly WorkspaceTreeNode Parent;
            internal readonly int ChildrenCount;

            internal ParentInfo(WorkspaceTreeNode parent, int childrenCount)
            {
                Parent = parent;
                ChildrenCount = childrenCount;
            }
        }
    }
}
