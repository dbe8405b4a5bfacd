/*
 * Serves one hidden, read-only file named ".virtual" whose content is a small JSON object holding
 * a port and, optionally, a debug print level. Setup writes that content to local storage and
 * builds the node. After that, a path ending in the name, under a directory that exists in the
 * tree, resolves to that same node. Each open raises a reference count and each close lowers it,
 * and the node counts as open only while the count is above zero. mSyncLock guards the node and
 * the count. Lookups fail before Setup and after DeleteAll.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Text;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable.Dynamic
{
    internal class DotVirtual
    {
        internal bool TryGetFileAttributes(
            Node tree,
            ReadOnlySpan<char> filePath,
            out FileAttributes fileAttributes)
        {
            // The name check comes first, because the parent path is found by cutting the name off
            // the end of the path.
            if (!IsDotVirtualName(filePath))
            {
                fileAttributes = 0;
                return false;
            }

            // Example: "src\.virtual" looks up "src". The file is reported only when that node
            // exists and is a directory.
            Node dirNode = WalkTree.Find(tree, GetCleanPath(filePath));

            if (dirNode == null || !dirNode.IsDirectory())
            {
                fileAttributes = 0;
                return false;
            }

            lock (mSyncLock)
            {
                // The node is null before Setup and after DeleteAll.
                if (mDotVirtualNode == null)
                {
                    fileAttributes = 0;
                    return false;
                }

                // These are the attributes given in Setup: ReadOnly and Hidden.
                fileAttributes = (FileAttributes)mDotVirtualNode.GetFileInfo().FileAttributes;
                return true;
            }
        }

        internal bool TryGetNodeForDirInfo(
            Node parentNode,
            ReadOnlySpan<char> fileName,
            out Node dynamicNode)
        {
            // The parent node is not checked here, so any directory entry with this name gets the
            // same node.
            if (!IsDotVirtualName(fileName))
            {
                dynamicNode = null;
                return false;
            }

            lock (mSyncLock)
            {
                dynamicNode = mDotVirtualNode;
                return mDotVirtualNode != null;
            }
        }

        internal bool TryOpenFile(
            Node tree,
            ReadOnlySpan<char> filePath,
            FileSystemRights fsRights,
            out Node createdNode)
        {
            createdNode = null;

            // Requests without read access are refused, so the file can't be opened for writing.
            if (!GrantedAccess.IsReadAccess(fsRights) ||
                !IsDotVirtualName(filePath))
                return false;

            Node dirNode = WalkTree.Find(tree, GetCleanPath(filePath));

            if (dirNode == null || !dirNode.IsDirectory())
                return false;

            lock (mSyncLock)
            {
                if (mDotVirtualNode == null)
                    return false;

                createdNode = mDotVirtualNode;
                // Each successful open has to be matched by one CloseFile call. IsOpen stays true
                // while this count is positive.
                mCountReferences++;
                return true;
            }
        }

        internal bool IsFileOpen(ulong nodeId)
        {
            lock (mSyncLock)
            {
                return IsOpen(nodeId, mDotVirtualNode, mCountReferences);
            }
        }

        internal bool TryOpenFileStream(
            ulong nodeId,
            WorkspaceLocalFiles localFiles,
            out FileStream fileStream)
        {
            lock (mSyncLock)
            {
                // The lock covers only the open check. The backing file is then opened read-only
                // at the local path for this node id.
                if (!IsOpen(nodeId, mDotVirtualNode, mCountReferences))
                {
                    fileStream = null;
                    return false;
                }
            }

            fileStream = BuildFileStream.Build(
                localFiles.GetPathForFile(nodeId),
                FileMode.Open,
                FileAccess.Read);

            // A null stream from the builder is reported as failure.
            return fileStream != null;
        }

        internal bool CloseFile(
            ulong nodeId,
            FileStream stream)
        {
            lock (mSyncLock)
            {
                // An id that is not the current node, or a close made when the count is zero,
                // returns false and leaves the count unchanged, so it can't go below zero.
                if (!IsOpen(nodeId, mDotVirtualNode, mCountReferences))
                    return false;

                mCountReferences--;
            }

            // A null stream still counts as a successful close, because the reference has already
            // been released.
            if (stream == null)
                return true;

            stream.Close();
            return true;
        }

        internal void DeleteAll(
            WorkspaceLocalFiles localFiles)
        {
            lock (mSyncLock)
            {
                if (mDotVirtualNode == null)
                    return;

                // The backing file is deleted and the id is handed back before the node is
                // cleared. The reference count is not reset here.
                localFiles.Delete(mDotVirtualNode.GetNodeId());
                DynamicNodeId.ReturnDynamicNodeId(mDotVirtualNode.GetNodeId());
                mDotVirtualNode = null;
            }
        }

        internal void Setup(
            int port,
            int unityDebugPrintLevel,
            WorkspaceLocalFiles localFiles)
        {
            lock (mSyncLock)
            {
                // The id carries the DotVirtual type bits, so DynamicFiles can send stream and
                // close calls for it back to this class.
                ulong nodeId = DynamicNodeId.GetNextDynamicNodeId(
                    DynamicFileType.DotVirtual);

                // The node's size is the byte count that SetupContent returns. Calling Setup again
                // replaces the node.
                mDotVirtualNode = Node.BuildDynamicNode(
                    nodeId,
                    NAME,
                    FileAttributes.ReadOnly | FileAttributes.Hidden,
                    DateTime.UtcNow,
                    SetupContent(
                        nodeId,
                        port,
                        unityDebugPrintLevel,
                        localFiles));
            }
        }

        static bool IsOpen(
            ulong nodeId,
            Node dotVirtualNode,
            int countReferences)
        {
            return dotVirtualNode != null &&
                   dotVirtualNode.GetNodeId() == nodeId &&
                   countReferences > 0;
        }

        static bool IsDotVirtualName(
            ReadOnlySpan<char> path)
        {
            // The match ignores case and must be the whole last path component. "a\.virtual" and
            // ".VIRTUAL" match, but "a.virtual" does not.
            if (!path.EndsWith(NAME, StringComparison.OrdinalIgnoreCase))
                return false;

            return path.Length == NAME.Length ||
                path[path.Length - NAME.Length - 1] == Path.DirectorySeparatorChar;
        }

        static ReadOnlySpan<char> GetCleanPath(ReadOnlySpan<char> filePath)
        {
            // Cuts off the name and the separator before it, so "a\b\.virtual" becomes "a\b".
            return filePath.Slice(0, filePath.Length - NAME.Length - 1);
        }

        static ulong SetupContent(
            ulong nodeId,
            int port,
            int unityDebugPrintLevel,
            WorkspaceLocalFiles localFiles)
        {
            StringBuilder content = new(64);
            content.Append('{');

            // Example: port 8080 with level 2 gives {"port":8080, "debugPrintLevel":2}. A level of
            // -1 or below leaves the key out.
            content.Append("\"port\":").Append(port);

            if (unityDebugPrintLevel > -1)
                content.Append(", \"debugPrintLevel\":").Append(unityDebugPrintLevel);

            content.Append('}');

            string path = localFiles.GetPathForFile(nodeId);
            // FileMode.Create overwrites any content already at this path.
            using (FileStream fs = new(path, FileMode.Create, FileAccess.Write))
            using (StreamWriter sw = new(fs))
            {
                sw.Write(content.ToString());
                sw.Flush();
                // The length is read after Flush, so the buffered text is counted.
                return (ulong)fs.Length;
            }
        }

        /// <summary>
        /// Both volatile fields are also read and written under mSyncLock.
        /// </summary>
        volatile Node mDotVirtualNode;

        readonly object mSyncLock = new();

        volatile int mCountReferences = 0;

        const string NAME = ".virtual";
    }
}
