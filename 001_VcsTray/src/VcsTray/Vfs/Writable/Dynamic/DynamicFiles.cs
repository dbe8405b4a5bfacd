/*
 * Puts five kinds of generated read-only files behind one entry point: hash, fs node tree, state,
 * ".virtual" and info files. Path-based calls (attributes, open, directory info) ask the handlers
 * in a fixed order and take the first one that claims the path. Calls on an already opened node
 * (stream, open check, close) instead read the handler's type from the type bits of the node id.
 * Those ids must therefore come from DynamicNodeId. Some path lookups use static methods of the
 * handler classes rather than the instances held here.
 */
using System;
using System.IO;
using System.Security.AccessControl;

using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Tree;
using VcsTray.Vfs.Writable.Virtual;

namespace VcsTray.Vfs.Writable.Dynamic
{
    internal class DynamicFiles
    {
        internal bool TryGetFileAttributes(
            Node tree,
            ReadOnlySpan<char> filePath,
            VirtualFiles virtualFiles,
            out FileAttributes fileAttributes)
        {
            // Order matters: the first handler that accepts the path wins. A path accepted by two
            // handlers is always answered by the earlier one.
            if (HashFiles.TryGetFileAttributes(tree, filePath, out fileAttributes))
                return true;

            if (FsNodeTreeFiles.TryGetFileAttributes(tree, filePath, out fileAttributes))
                return true;

            if (StateFiles.TryGetFileAttributes(tree, filePath, virtualFiles, out fileAttributes))
                return true;

            if (mDotVirtual.TryGetFileAttributes(tree, filePath, out fileAttributes))
                return true;

            // The last handler's result, including the attributes it sets on failure, is returned
            // as is.
            return InfoFiles.TryGetFileAttributes(tree, filePath, out fileAttributes);
        }

        internal bool TryOpenFile(
            Node tree,
            ReadOnlySpan<char> filePath,
            FileSystemRights fsRights,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            VirtualFiles virtualFiles,
            WorkspaceLocalFiles localFiles,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification,
            out Node createdNode)
        {
            // Requests without read access are rejected before any handler runs, so none of them
            // creates a node.
            if (!GrantedAccess.IsReadAccess(fsRights))
            {
                createdNode = null;
                return false;
            }

            // The hash handler is given the cache, downloader, access recorder and notifier, which
            // the other handlers don't receive.
            if (mHashFiles.TryOpenFile(
                tree, filePath, fsRights,
                fileCache, fileDownloader,
                localFiles, recordItemAccess, showNotification,
                out createdNode))
            {
                return true;
            }

            if (mFsNodeTreeFiles.TryOpenFile(tree, filePath, fsRights, localFiles, out createdNode))
                return true;

            if (mStateFiles.TryOpenFile(
                tree, filePath, fsRights,
                virtualFiles, fileCache,
                localFiles,
                out createdNode))
            {
                return true;
            }

            if (mDotVirtual.TryOpenFile(tree, filePath, fsRights, out createdNode))
                return true;

            if (mInfoFiles.TryOpenFile(
                tree, filePath, fsRights,
                virtualFiles, fileCache,
                localFiles,
                out createdNode))
            {
                return true;
            }

            // Reached only when every handler declined the path.
            createdNode = null;
            return false;
        }

        internal bool TryOpenFileStream(
            ulong nodeId,
            WorkspaceLocalFiles localFiles,
            out FileStream fileStream)
        {
            // A non-dynamic id decodes to None and falls through to default, which returns false.
            DynamicFileType dynamicType = DynamicNodeId.GetDynamicFileTypeFromId(nodeId);

            switch (dynamicType)
            {
                case DynamicFileType.DotVirtual:
                    return mDotVirtual.TryOpenFileStream(nodeId, localFiles, out fileStream);
                case DynamicFileType.FsNodeTree:
                    return mFsNodeTreeFiles.TryOpenFileStream(nodeId, localFiles, out fileStream);
                case DynamicFileType.Hash:
                    return mHashFiles.TryOpenFileStream(nodeId, localFiles, out fileStream);
                case DynamicFileType.Info:
                    return mInfoFiles.TryOpenFileStream(nodeId, localFiles, out fileStream);
                case DynamicFileType.State:
                    return mStateFiles.TryOpenFileStream(nodeId, localFiles, out fileStream);
                default:
                    fileStream = null;
                    return false;
            }
        }

        internal bool IsFileOpen(ulong nodeId)
        {
            DynamicFileType dynamicType = DynamicNodeId.GetDynamicFileTypeFromId(nodeId);

            switch (dynamicType)
            {
                case DynamicFileType.DotVirtual:
                    return mDotVirtual.IsFileOpen(nodeId);
                case DynamicFileType.FsNodeTree:
                    return mFsNodeTreeFiles.IsFileOpen(nodeId);
                case DynamicFileType.Hash:
                    return mHashFiles.IsFileOpen(nodeId);
                case DynamicFileType.Info:
                    return mInfoFiles.IsFileOpen(nodeId);
                case DynamicFileType.State:
                    return mStateFiles.IsFileOpen(nodeId);
                default:
                    return false;
            }
        }

        internal bool CloseFile(
            ulong nodeId,
            FileStream stream,
            WorkspaceLocalFiles localFiles)
        {
            // Routing uses the id's type bits, so a stream must be closed with the same node id it
            // was opened with.
            DynamicFileType dynamicType = DynamicNodeId.GetDynamicFileTypeFromId(nodeId);

            switch (dynamicType)
            {
                case DynamicFileType.DotVirtual:
                    // The ".virtual" close takes no local files. Its backing file is removed only
                    // by DeleteAll.
                    return mDotVirtual.CloseFile(nodeId, stream);
                case DynamicFileType.FsNodeTree:
                    return mFsNodeTreeFiles.CloseFile(nodeId, stream, localFiles);
                case DynamicFileType.Hash:
                    return mHashFiles.CloseFile(nodeId, stream, localFiles);
                case DynamicFileType.Info:
                    return mInfoFiles.CloseFile(nodeId, stream, localFiles);
                case DynamicFileType.State:
                    return mStateFiles.CloseFile(nodeId, stream, localFiles);
                default:
                    return false;
            }
        }

        internal bool TryGetNodeForDirInfo(
            Node parentNode,
            ReadOnlySpan<char> fileName,
            VirtualFiles virtualFiles,
            FileCache fileCache,
            out Node dynamicNode)
        {
            // Handlers are asked in the same order as in TryGetFileAttributes.
            if (HashFiles.TryGetNodeForDirInfo(parentNode, fileName, out dynamicNode))
                return true;

            if (mFsNodeTreeFiles.TryGetNodeForDirInfo(parentNode, fileName, out dynamicNode))
                return true;

            if (StateFiles.TryGetNodeForDirInfo(parentNode, fileName, virtualFiles, out dynamicNode))
                return true;

            if (mDotVirtual.TryGetNodeForDirInfo(parentNode, fileName, out dynamicNode))
                return true;

            return mInfoFiles.TryGetNodeForDirInfo(parentNode, fileName, virtualFiles, fileCache, out dynamicNode);
        }

        /// <summary>
        /// Calls DeleteAll on each of the five handlers in turn.
        /// </summary>
        internal void DeleteAll(WorkspaceLocalFiles localFiles)
        {
            mDotVirtual.DeleteAll(localFiles);
            mFsNodeTreeFiles.DeleteAll(localFiles);
            mHashFiles.DeleteAll(localFiles);
            mInfoFiles.DeleteAll(localFiles);
            mStateFiles.DeleteAll(localFiles);
        }

        /// <summary>
        /// Until this runs, every ".virtual" lookup and open returns false.
        /// </summary>
        internal void SetupDotVirtual(
            int port,
            int unityDebugPrintLevel,
            WorkspaceLocalFiles localFiles)
        {
            mDotVirtual.Setup(port, unityDebugPrintLevel, localFiles);
        }

        /// <summary>
        /// One handler of each kind is held for the lifetime of this object, so open state survives
        /// between calls.
        /// </summary>
        readonly DotVirtual mDotVirtual = new DotVirtual();
        readonly FsNodeTreeFiles mFsNodeTreeFiles = new FsNodeTreeFiles();
        readonly HashFiles mHashFiles = new HashFiles();
        readonly InfoFiles mInfoFiles = new InfoFiles();
        readonly StateFiles mStateFiles = new StateFiles();
    }
}
