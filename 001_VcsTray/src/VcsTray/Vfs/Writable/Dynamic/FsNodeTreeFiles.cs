/*
 * Serves read-only virtual files named "<dir>@<version>@fsnodetree", whose content is a binary
 * listing of the subtree under a workspace directory. TryGetFileAttributes and
 * TryGetNodeForDirInfo answer lookups and directory listings without generating any content.
 * TryOpenFile registers one shared entry per directory id and client version, generates the
 * content once into a local file, and counts openers. TryOpenFileStream reads that local file by
 * its dynamic node id, and CloseFile drops the entry, deletes the file and returns the id when the
 * last opener closes. mSyncLock guards both dictionaries and the counters, while each entry's own
 * lock serializes content generation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

using Codice;
using Codice.Utils;
using Codice.CM.Common;
using VcsTray.Vfs.Writable.Dynamic;
using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable.Dynamic
{
    internal class FsNodeTreeFiles
    {
        /// <summary>
        /// Suffix that marks a name as a subtree listing request; GetCleanPathFromDynamic matches
        /// it ignoring case.
        /// </summary>
        const string FS_NODE_TREE_EXTENSION = "@fsnodetree";
        /// <summary>
        /// Longest wait, per directory, for its children lock while serializing; running past it
        /// throws a TimeoutException out of TryOpenFile.
        /// </summary>
        const int GET_CHILDREN_TIMEOUT_MS = 60000;

        /// <summary>
        /// A full path such as "src@3@fsnodetree" is reported as ReadOnly and Hidden only when
        /// "src" resolves in the tree to a directory. The version is parsed but ignored, and every
        /// other case yields default attributes and false.
        /// </summary>
        internal static bool TryGetFileAttributes(Node tree, ReadOnlySpan<char> filePath, out FileAttributes fileAttributes)
        {
            if (!GetCleanPathFromDynamic.TryGetWithVersion(filePath, FS_NODE_TREE_EXTENSION, out byte _, out ReadOnlySpan<char> path))
            {
                fileAttributes = default(FileAttributes);
                return false;
            }

            Node targetNode = WalkTree.Find(tree, path);

            if (targetNode != null && targetNode.IsDirectory())
            {
                fileAttributes = FileAttributes.ReadOnly | FileAttributes.Hidden;
                return true;
            }

            fileAttributes = default(FileAttributes);
            return false;
        }

        /// <summary>
        /// Builds the entry shown when a directory is listed. An empty parsed path (from a "."
        /// name) means parentNode itself; otherwise the target is looked up with
        /// parentNode.GetChildByName and must be a directory. If the same directory and version is
        /// already open, the open node is returned so the listing shows its id.
        /// </summary>
        internal bool TryGetNodeForDirInfo(Node parentNode, ReadOnlySpan<char> fileName, out Node dynamicNode)
        {
            dynamicNode = null;

            if (!GetCleanPathFromDynamic.TryGetWithVersion(fileName, FS_NODE_TREE_EXTENSION, out byte maxClientSupportedVersion, out ReadOnlySpan<char> targetPath))
            {
                return false;
            }

            Node targetNode = targetPath.IsEmpty ? parentNode : parentNode.GetChildByName(targetPath);

            if (targetNode == null || !targetNode.IsDirectory())
            {
                return false;
            }

            DynamicVersionedFileRequest dynamicFileRequest = new DynamicVersionedFileRequest(targetNode.GetNodeId(), maxClientSupportedVersion);

            lock (mSyncLock)
            {
                if (mFileByRequest.TryGetValue(dynamicFileRequest, out FsNodeTreeFile fsNodeTreeFile))
                {
                    dynamicNode = fsNodeTreeFile.Node;
                    return true;
                }
            }

            // A child "src" with version 3 gives "src@3@fsnodetree"; an empty name gives
            // ".@3@fsnodetree", which TryGetWithVersion parses back to an empty path.
            string generatedName =
                (string.IsNullOrEmpty(targetNode.Name) ? "." : targetNode.Name)
                + "@"
                + maxClientSupportedVersion.ToString()
                + FS_NODE_TREE_EXTENSION;

            dynamicNode = BuildDynamicFsNodeTreeNode(
                generatedName,
                targetNode.GetUtcLastWriteTime());

            return true;
        }

        /// <summary>
        /// Opens the listing file for read access only. The target must exist and be a directory,
        /// and filePath itself must not resolve to a real node, so a real node with such a name
        /// takes precedence. Every successful return increments CountReferences, which a later
        /// CloseFile must balance.
        /// </summary>
        internal bool TryOpenFile(
            Node tree,
            ReadOnlySpan<char> filePath, 
            FileSystemRights fsRights,
            WorkspaceLocalFiles localFiles,
            out Node createdNode)
        {
            createdNode = null;

            if (!GrantedAccess.IsReadAccess(fsRights)
                || !GetCleanPathFromDynamic.TryGetWithVersion(filePath, FS_NODE_TREE_EXTENSION, out byte maxClientSupportedVersion, out ReadOnlySpan<char> path))
            {
                return false;
            }

            Node targetNode = WalkTree.Find(tree, path);

            if (targetNode == null || WalkTree.Find(tree, filePath) != null)
            {
                return false;
            }

            if (!targetNode.IsDirectory())
            {
                return false;
            }

            // Entries are keyed by the directory's node id plus the client version, so clients
            // asking for different versions get separate files.
            DynamicVersionedFileRequest dynamicFileRequest = new DynamicVersionedFileRequest(targetNode.GetNodeId(), maxClientSupportedVersion);

            FsNodeTreeFile fsNodeTreeFile;
            lock (mSyncLock)
            {
                if (!mFileByRequest.TryGetValue(dynamicFileRequest, out fsNodeTreeFile))
                {
                    // The node is named from the requested path through GetNameFromWinFspPath, not
                    // from the target directory's name.
                    ReadOnlySpan<char> nameFromWinFsp = GetNameFromWinFspPath.Get(filePath);
                    Node dynamicNode = BuildDynamicFsNodeTreeNode(
                        nameFromWinFsp.ToString(),
                        targetNode.GetUtcLastWriteTime());

                    fsNodeTreeFile = new FsNodeTreeFile(dynamicFileRequest, dynamicNode);
                    // Both maps must stay in step: the request map lets later openers share an
                    // entry, and the node id map serves reads and closes.
                    mFileByNodeId.Add(dynamicNode.GetNodeId(), fsNodeTreeFile);
                    mFileByRequest.Add(dynamicFileRequest, fsNodeTreeFile);
                }
                // Counted inside mSyncLock before any content exists, so another opener's
                // CloseFile cannot drop an entry that is still being generated.
                fsNodeTreeFile.CountReferences++;
            }

            // fast path without lock
            if (fsNodeTreeFile.IsContentReady)
            {
                createdNode = fsNodeTreeFile.Node;
                return true;
            }

            // IsContentReady is volatile, so the unlocked check sees the flag once it is set.
            // Callers that find it false wait on ContentLock; only the first of them generates,
            // and the rest see the flag on the re-check.
            try
            {
                lock(fsNodeTreeFile.ContentLock)
                {
                    // check after lock
                    if (fsNodeTreeFile.IsContentReady)
                    {
                        createdNode = fsNodeTreeFile.Node;
                        return true;
                    }

                    // Content goes to the local file keyed by the dynamic node id, and the node's
                    // size becomes the written length so reads match the real file.
                    long nodeSize = GenerateContent(fsNodeTreeFile.Node, targetNode, localFiles);
                    fsNodeTreeFile.Node.UpdateWriteLocalInfo(
                        targetNode.GetUtcLastWriteTime(), 
                        nodeSize);

                    // Set last, after the size is recorded, so no fast-path caller gets a node
                    // whose size is not yet updated.
                    fsNodeTreeFile.IsContentReady = true;
                }

                createdNode = fsNodeTreeFile.Node;
                return true;
            }
            catch
            {
                // The counter is decremented, and the entry is dropped only when no other opener
                // shares it. Neither the dynamic id nor the partial local file is released here.
                lock (mSyncLock)
                {
                    // if there was a problem rollback counter
                    fsNodeTreeFile.CountReferences--;
                    if (fsNodeTreeFile.CountReferences < 1)
                    {
                        mFileByNodeId.Remove(fsNodeTreeFile.Node.GetNodeId());
                        mFileByRequest.Remove(fsNodeTreeFile.Request);
                    }
                }
                // The exception still reaches the caller, for example the TimeoutException raised
                // by SerializeFsNodeTree.
                throw;
            }
        }

        /// <summary>
        /// True while an entry exists for this dynamic node id, that is, while at least one opener
        /// holds it.
        /// </summary>
        internal bool IsFileOpen(ulong nodeId)
        {
            lock (mSyncLock)
            {
                return mFileByNodeId.ContainsKey(nodeId);
            }
        }

        /// <summary>
        /// Opens the generated local file read-only. Returns false when the id has no entry or when
        /// BuildFileStream gives null; only the lookup runs under mSyncLock.
        /// </summary>
        internal bool TryOpenFileStream(
            ulong nodeId,
            WorkspaceLocalFiles localFiles,
            out FileStream fileStream)
        {
            FsNodeTreeFile fsNodeTreeFile;
            lock (mSyncLock)
            {
                if (!mFileByNodeId.TryGetValue(nodeId, out fsNodeTreeFile))
                {
                    fileStream = null;
                    return false;
                }
            }

            fileStream = BuildFileStream.Build(
                localFiles.GetPathForFile(fsNodeTreeFile.Node.GetNodeId()),
                FileMode.Open,
                FileAccess.Read);

            return fileStream != null;
        }

        /// <summary>
        /// Releases one open and returns false for an unknown id. The given stream is closed even
        /// when other openers remain. Only the last close deletes the local file and returns the id
        /// to DynamicNodeId, after the entry has left both maps and outside mSyncLock.
        /// </summary>
        internal bool CloseFile(
            ulong nodeId,
            FileStream stream,
            WorkspaceLocalFiles localFiles)
        {
            bool canRemove;
            lock (mSyncLock)
            {
                if (!mFileByNodeId.TryGetValue(nodeId, out FsNodeTreeFile fsNodeTreeFile))
                {
                    return false;
                }

                fsNodeTreeFile.CountReferences--;
                canRemove = fsNodeTreeFile.CountReferences < 1;
                    
                if (canRemove)
                {
                    mFileByNodeId.Remove(nodeId);
                    mFileByRequest.Remove(fsNodeTreeFile.Request);
                }
            }

            if (stream != null)
            {
                stream.Close();
            }

            if (!canRemove)
            {
                return true;
            }

            localFiles.Delete(nodeId);
            DynamicNodeId.ReturnDynamicNodeId(nodeId);
            return true;
        }

        /// <summary>
        /// Drops every entry whatever its CountReferences, deleting each local file and returning
        /// each dynamic id.
        /// </summary>
        internal void DeleteAll(WorkspaceLocalFiles localFiles)
        {
            // This clears both mFileByNodeId and mFileByRequest.
            lock (mSyncLock)
            {
                foreach (FsNodeTreeFile fsNodeTreeFile in mFileByNodeId.Values)
                {
                    localFiles.Delete(fsNodeTreeFile.Node.GetNodeId());
                    DynamicNodeId.ReturnDynamicNodeId(fsNodeTreeFile.Node.GetNodeId());
                }
                mFileByNodeId.Clear();
                mFileByRequest.Clear();
            }
        }

        /// <summary>
        /// Creates or truncates the local file for the dynamic node, writes a leading zero byte and
        /// then the serialized subtree, and returns the final length, which becomes the node size.
        /// </summary>
        static long GenerateContent(Node node, Node targetNode, WorkspaceLocalFiles localFiles)
        {
            string tempPath = localFiles.GetPathForFile(node.GetNodeId());

            using (FileStream fs = new FileStream(
                tempPath, 
                FileMode.Create,
                FileAccess.ReadWrite))
            {
                fs.WriteByte(0);
                SerializeFsNodeTree(targetNode, fs);
                fs.Flush();
                return fs.Length;
            }
        }

        /// <summary>
        /// Writes the subtree breadth first: for each directory taken from the queue, an Int32
        /// child count, then one entry per child, with directory children queued in the order they
        /// are written. A target holding directory "a" and file "f", where "a" holds file "g",
        /// gives 2, entry a, entry f, then 1, entry g.
        /// </summary>
        static void SerializeFsNodeTree(Node targetNode, FileStream fs)
        {
            Queue<Node> queue = new Queue<Node>();
            queue.Enqueue(targetNode);

            // leaveOpen is true so disposing the writer leaves fs open for the Flush and Length
            // calls in GenerateContent.
            using (BinaryWriter writer = new BinaryWriter(fs, System.Text.Encoding.UTF8, true))
            {
                while (queue.Count > 0)
                {
                    Node currentNode = queue.Dequeue();

                    bool accessLockTaken = false;
                    try
                    {
                        // Each directory's children are read under that directory's lock, waited
                        // on for at most GET_CHILDREN_TIMEOUT_MS; the finally passes the taken
                        // flag to the release call on every path, including continue and
                        // exceptions.
                        currentNode.AcquireLockForGetChildrenUnsafe(GET_CHILDREN_TIMEOUT_MS, ref accessLockTaken);
                        if (!accessLockTaken)
                        {
                            throw new TimeoutException("Timeout acquiring '" + currentNode.Name + "' lock for FsNodeTree");
                        }
                        List<Node> children = currentNode.GetChildrenUnsafe();
                        if (children == null || children.Count == 0)
                        {
                            // A null list and an empty list both write a zero count, so each
                            // dequeued directory contributes exactly one count.
                            writer.Write(0);
                            continue;
                        }

                        writer.Write(children.Count);
                        foreach (Node child in children)
                        {
                            WriteFsNodeEntryFromNode(child, writer);

                            if (!child.IsDirectory())
                            {
                                continue;
                            }

                            queue.Enqueue(child);
                        }
                    }
                    finally 
                    {
                        currentNode.ReleaseLockForGetChildrenUnsafe(ref accessLockTaken);
                    }
                }
            }
        }

        /// <summary>
        /// Entry layout, in order: Boolean read-only, Boolean directory flag, Int64 last-write
        /// ticks, length-prefixed UTF-8 name, Int64 size, Boolean symlink. The flags are tested on
        /// the raw attribute bits from GetFileInfo.
        /// </summary>
        private static void WriteFsNodeEntryFromNode(Node child, BinaryWriter writer)
        {
            Node.FileInfo fileInfo = child.GetFileInfo();

            bool isSymlink = (fileInfo.FileAttributes & (uint)FileAttributes.ReparsePoint) != 0;
            bool isEmptyDirectory = (fileInfo.FileAttributes & (uint)FileAttributes.Directory) != 0;

            writer.Write((fileInfo.FileAttributes & (uint)FileAttributes.ReadOnly) != 0);
            // True when the Directory bit is set and ReparsePoint is not, so a symlink is marked
            // only by the final Boolean.
            writer.Write(isEmptyDirectory && !isSymlink);

            // LastWriteTime is a Windows file time; it is written as UTC DateTime ticks.
            writer.Write(DateTime.FromFileTimeUtc((long)fileInfo.LastWriteTime).Ticks);
            writer.Write(child.Name);
            writer.Write((long)fileInfo.FileSize);
            writer.Write(isSymlink);
        }

        /// <summary>
        /// Takes a new dynamic id of the FsNodeTree type; TryOpenFile later replaces the 4096 size
        /// with the generated file's length.
        /// </summary>
        static Node BuildDynamicFsNodeTreeNode(string name, DateTime dateTime) 
        {
            return Node.BuildDynamicNode(
                DynamicNodeId.GetNextDynamicNodeId(DynamicFileType.FsNodeTree),
                name,
                FileAttributes.ReadOnly,
                dateTime,
                4096);
        }

        /// <summary>
        /// Guards both dictionaries and every entry's CountReferences.
        /// </summary>
        readonly object mSyncLock = new object();
        readonly Dictionary<ulong, FsNodeTreeFile> mFileByNodeId = new Dictionary<ulong, FsNodeTreeFile>();
        /// <summary>
        /// Uses a custom comparer so requests with equal directory id and version find the same
        /// entry.
        /// </summary>
        readonly Dictionary<DynamicVersionedFileRequest, FsNodeTreeFile> mFileByRequest = 
            new Dictionary<DynamicVersionedFileRequest, FsNodeTreeFile>(new DynamicVersionedFileRequestEqualityComparer());

        /// <summary>
        /// One shared listing file: its request key, its dynamic node, a lock for generating
        /// content, the ready flag and the number of current openers.
        /// </summary>
        class FsNodeTreeFile
        {
            internal readonly DynamicVersionedFileRequest Request;
            internal readonly Node Node;
            internal readonly object ContentLock = new object();
            internal volatile bool IsContentReady = false;
            internal int CountReferences = 0;

            internal FsNodeTreeFile(
                DynamicVersionedFileRequest request,
                Node hashNode)
            {
                Request = request;
                Node = hashNode;
            }
        }
    }
}
