/*
 * Serves read-only "@info" companion files that report total, virtual, hydrated and private sizes
 * under a node. Directory listings get a size-only node built on the spot, its size found by
 * writing the report to memory. Opening the file builds a dynamic node, writes the report to a
 * local file and caches it with a reference count; each close drops one reference, and at zero the
 * local file is deleted and the dynamic node id returned. DeleteAll does the same for every open
 * file at once.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.AccessControl;

using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Tree;
using VcsTray.Vfs.Writable.Virtual;

using Codice.Client.Common;

using Codice.CM.Common.Merge;
using VcsTray.Vfs.Writable.WkTree;
using Codice.Client.Common.Threading;

namespace VcsTray.Vfs.Writable.Dynamic
{
    internal class InfoFiles
    {
        /// <summary>
        /// Succeeds only for read access to a path naming an existing node plus the info extension.
        /// A second open of the same described node reuses the cached dynamic node and only raises
        /// its count, so the report is not rewritten until every handle has closed.
        /// </summary>
        internal bool TryOpenFile(Node tree, ReadOnlySpan<char> filePath, FileSystemRights fsRights, VirtualFiles virtualFiles, 
            FileCache fileCache, WorkspaceLocalFiles localFiles, out Node createdNode)
        {
            createdNode = null;

            if (!GrantedAccess.IsReadAccess(fsRights) ||
                !GetCleanPathFromDynamic.TryGetWithoutVersion(
                    filePath, INFO_EXTENSION, out ReadOnlySpan<char> cleanName))
                return false;

            Node describedNode = WalkTree.Find(tree, cleanName);

            // A real node that already has this path takes precedence over the generated file.
            if (describedNode == null || WalkTree.Find(tree, filePath) != null)
                return false;

            ulong id = describedNode.GetNodeId();

            // Lookup, build, write and registration all happen under the lock, so concurrent opens
            // of one target share a single dynamic node.
            lock (mLockFiles)
            {
                if (!mOpenFiles.TryGetValueByTarget(id, out RefcountedNode fileInfo))
                {
                    ReadOnlySpan<char> dynamicNodeName = GetNameFromWinFspPath.Get(filePath);

                    Node dynamicNode = BuildDynamicInfoNode(
                        dynamicNodeName.ToString(),
                        describedNode.GetUtcLastWriteTime(),
                        0);

                    fileInfo = new RefcountedNode(dynamicNode);

                    UpdateInfoFile(dynamicNode, describedNode, virtualFiles, fileCache, localFiles);

                    // Stored under both the described node's id and the dynamic node's id; opens
                    // find it by the described id through TryGetValueByTarget.
                    mOpenFiles.Add(
                        describedNode.GetNodeId(),
                        dynamicNode.GetNodeId(),
                        fileInfo);
                }

                // Counted on every open, the first included, so one CloseFile per open brings it
                // back to zero.
                fileInfo.RefAcquire();

                createdNode = fileInfo.Node;
                return true;
            }
        }

        internal bool TryOpenFileStream(ulong nodeId, WorkspaceLocalFiles localFiles, out FileStream fileStream)
        {
            RefcountedNode dynamicNode;
            lock (mLockFiles)
            {
                if (!mOpenFiles.TryGetValue(nodeId, out dynamicNode))
                {
                    fileStream = null;
                    return false;
                }
            }

            // The stream is opened outside the lock on the local file written when the node was
            // first opened.
            fileStream = BuildFileStream.Build(
                localFiles.GetPathForFile(dynamicNode.Node.GetNodeId()),
                FileMode.Open,
                FileAccess.Read);

            return fileStream != null;
        }

        internal bool CloseFile(ulong nodeId, FileStream stream, WorkspaceLocalFiles localFiles)
        {
            bool bDelete;
            lock (mLockFiles)
            {
                if (!mOpenFiles.TryGetValue(nodeId, out RefcountedNode dynamicNode))
                    return false;

                // The entry leaves the map under the lock; deleting the local file and returning
                // the id come after, when no other open can find it.
                bDelete = dynamicNode.RefRelease();

                if (bDelete)
                    mOpenFiles.Remove(nodeId);
            }

            if (stream != null)
                stream.Close();

            if (!bDelete)
                return true;

            localFiles.Delete(nodeId);

            DynamicNodeId.ReturnDynamicNodeId(nodeId);
            return true;
        }

        internal bool IsFileOpen(ulong nodeId)
        {
            lock (mLockFiles)
            {
                return mOpenFiles.IsOpen(nodeId);
            }
        }

        internal bool TryGetNodeForDirInfo(
            Node parentNode,
            ReadOnlySpan<char> fileName,
            VirtualFiles virtualFiles,
            FileCache fileCache,
            out Node dynamicNode)
        {
            dynamicNode = null;

            if (!GetCleanPathFromDynamic.TryGetWithoutVersion(fileName, INFO_EXTENSION, out ReadOnlySpan<char> filenameWithoutInfo))
                return false;

            // An empty name before the extension describes the parent directory itself, so "@info"
            // inside a folder reports on that folder.
            Node describedNode = filenameWithoutInfo.IsEmpty ? 
                parentNode : parentNode.GetChildByName(filenameWithoutInfo);

            if (describedNode == null)
                return false;

            ulong size;
            WalkTree.TreeSizes treeSizes;
            // If the file is already open, its registered node is returned so the listing shows
            // the size of the content readers get.
            lock (mLockFiles)
            {
                if (mOpenFiles.TryGetValueByTarget(describedNode.GetNodeId(), 
                        out RefcountedNode fileInfo))
                {
                    dynamicNode = fileInfo.Node;
                    return true;
                }
            }

            // Otherwise sizes are computed now and the report goes to memory only to learn its
            // byte length; the node built here is not added to the open-file map.
            treeSizes = WalkTree.GetTotalSizes(describedNode, virtualFiles, fileCache);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                size = (ulong)WriteContent(memoryStream, treeSizes);
            }

            // A nameless node gets ".", so its entry is ".@info".
            dynamicNode = BuildDynamicInfoNode(
                (string.IsNullOrEmpty(describedNode.Name) ? "." : describedNode.Name) + INFO_EXTENSION,
                describedNode.GetUtcLastWriteTime(), 
                size);
            
            return true;
        }

        internal void DeleteAll(WorkspaceLocalFiles localFiles)
        {
            lock (mLockFiles)
            {
                foreach (RefcountedNode file in mOpenFiles.GetAllValues())
                {
                    localFiles.Delete(file.Node.GetNodeId());
                    DynamicNodeId.ReturnDynamicNodeId(file.Node.GetNodeId());
                }

                mOpenFiles.Clear();
            }
        }

        /// <summary>
        /// Recreates the local file and sets the node's write time and size from what was actually
        /// written.
        /// </summary>
        static void UpdateInfoFile(
            Node node, 
            Node describedNode, 
            VirtualFiles virtualFiles,
            FileCache fileCache,
            WorkspaceLocalFiles localFiles)
        {
            WalkTree.TreeSizes treeSizes = 
                WalkTree.GetTotalSizes(describedNode, virtualFiles, fileCache);

            string path = localFiles.GetPathForFile(node.GetNodeId());

            long nodeSize;
            using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
            {
                nodeSize = WriteContent(fileStream, treeSizes);
            }

            node.UpdateWriteLocalInfo(
                describedNode.GetUtcLastWriteTime(),
                nodeSize);
        }
        internal static bool TryGetFileAttributes(
            Node tree,
            ReadOnlySpan<char> path,
            out FileAttributes fileAttributes)
        {
            // Any existing described path qualifies, file or directory.
            if (GetCleanPathFromDynamic.TryGetWithoutVersion(path, INFO_EXTENSION, out ReadOnlySpan<char> cleanFilePath) &&
                WalkTree.Find(tree, cleanFilePath) != null)
            {
                fileAttributes = FileAttributes.ReadOnly;
                return true;
            }
            else
            {
                fileAttributes = 0;
                return false;
            }
        }

        /// <summary>
        /// Returns the position after flushing, which equals the content length because both
        /// callers pass a new, empty stream; disposing the writer also closes the stream, so the
        /// position is read inside the using.
        /// </summary>
        static long WriteContent(Stream stream, WalkTree.TreeSizes sizes)
        {
            using (StreamWriter writer = new StreamWriter(stream))
            {
                writer.WriteLine(
                    "#Virtual size:    Not downloaded content size. It's purely virtual and uses no\r\n" +
                    "#                 disk space.\r\n" +
                    "#Hydrated size:   The size of downloaded, cached content. It uses disk storage \r\n" +
                    "#                 and is shared across all workspaces.\r\n" +
                    "#Private size:    The size of local, private, and modified files. It uses disk \r\n" +
                    "#                 storage and is unique to this workspace.\r\n");
                
                writer.WriteLine(
                    $"Total size:    {SizeConverter.ConvertToSizeString(sizes.TotalSize)} ({sizes.TotalSize} bytes)");
                writer.WriteLine(
                    $"Virtual size:  {SizeConverter.ConvertToSizeString(sizes.TotalVirtualSize)} ({sizes.TotalVirtualSize} bytes)");
                writer.WriteLine(
                    $"Hydrated size: {SizeConverter.ConvertToSizeString(sizes.TotalCachedSize)} ({sizes.TotalCachedSize} bytes)");
                writer.WriteLine(
                    $"Private size:  {SizeConverter.ConvertToSizeString(sizes.TotalPrivateSize)} ({sizes.TotalPrivateSize} bytes)");
                
                writer.Flush();

                return stream.Position;
            }
        }

        /// <summary>
        /// Ids come from the Info pool and go back through DynamicNodeId.ReturnDynamicNodeId when
        /// the file is closed or deleted.
        /// </summary>
        static Node BuildDynamicInfoNode(string name, DateTime dateTime, ulong size)
        {
            return Node.BuildDynamicNode(
                DynamicNodeId.GetNextDynamicNodeId(DynamicFileType.Info),
                name,
                FileAttributes.ReadOnly,
                dateTime,
                size);
        }

        CacheOpenItems<RefcountedNode> mOpenFiles = new CacheOpenItems<RefcountedNode>();

        object mLockFiles = new object();

        internal const string INFO_EXTENSION = "@info";
    }

    /// <summary>
    /// Plain counter with no locking of its own; InfoFiles only touches it while holding
    /// mLockFiles.
    /// </summary>
    class RefcountedNode
    {
        internal RefcountedNode(Node node)
        {
            mNode = node;
        }

        internal Node Node { get { return mNode; } }

        internal void RefAcquire()
        {
            mCountReferences++;
        }

        /// <summary>
        /// True once the count drops below one, telling the caller to remove and delete the file.
        /// </summary>
        internal bool RefRelease()
        {
            mCountReferences--;
            return mCountReferences < 1;
        }

        readonly Node mNode;
        int mCountReferences = 0;
    }
}
