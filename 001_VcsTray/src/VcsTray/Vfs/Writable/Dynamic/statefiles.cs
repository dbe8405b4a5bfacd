/*
 * Serves read-only, hidden "@state" companion files whose content is two bytes: a zero, then the
 * file's state as local private, cached or on demand. Names carry a version, and only existing
 * non-directory nodes not in virtualFiles get one. Opens are cached with a reference count in two
 * maps kept in step, one keyed by the dynamic node id for reads and closes and one keyed by the
 * node id and version request for reuse. The last close removes both entries, deletes the local
 * file and returns the dynamic node id.
 */
using System;
using System.IO;
using System.Security.AccessControl;

using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Tree;
using VcsTray.Vfs.Writable.Virtual;

using Codice.Client.Common;
using System.Collections.Generic;

namespace VcsTray.Vfs.Writable.Dynamic
{
    internal class StateFiles
    {
        internal const string STATE_EXTENSION = "@state";

        /// <summary>
        /// The version is parsed but plays no part in the attributes.
        /// </summary>
        internal static bool TryGetFileAttributes(Node tree, ReadOnlySpan<char> filePath, VirtualFiles virtualFiles, out FileAttributes fileAttributes)
        {
            if (!GetCleanPathFromDynamic.TryGetWithVersion(filePath, STATE_EXTENSION, out byte version, out ReadOnlySpan<char> cleanPath))
            {
                fileAttributes = 0;
                return false;
            }

            Node node = WalkTree.Find(tree, cleanPath);
            if (node != null &&
                !node.IsDirectory() &&
                !virtualFiles.Contains(node.GetNodeId()))
            {
                fileAttributes = FileAttributes.ReadOnly | FileAttributes.Hidden;
                return true;
            }

            fileAttributes = 0;
            return false;
        }

        /// <summary>
        /// Builds an unregistered node of fixed size 2; for target foo and version 2 its name is
        /// foo@2@state.
        /// </summary>
        internal static bool TryGetNodeForDirInfo(
            Node parentNode, 
            ReadOnlySpan<char> fileName, 
            VirtualFiles virtualFiles,
            out Node dynamicNode)
        {
            dynamicNode = null;
            if (!GetCleanPathFromDynamic.TryGetWithVersion(fileName, STATE_EXTENSION, out byte version, out ReadOnlySpan<char> fileWithoutState))
                return false;

            Node targetNode = parentNode.GetChildByName(fileWithoutState);
            if (targetNode == null ||
                targetNode.IsDirectory() ||
                virtualFiles.Contains(targetNode.GetNodeId()))
                return false;

            string name = (string.IsNullOrEmpty(targetNode.Name) ? "." : targetNode.Name) + "@" + version.ToString() + STATE_EXTENSION;
            dynamicNode = BuildDynamicStateNode(name, targetNode.GetUtcLastWriteTime());
            return true;
        }

        internal bool TryOpenFile(Node tree, ReadOnlySpan<char> filePath, FileSystemRights fsRights, VirtualFiles virtualFiles, FileCache fileCache, WorkspaceLocalFiles localFiles, out Node createdNode)
        {
            createdNode = null;

            if (!GrantedAccess.IsReadAccess(fsRights) ||
                !GetCleanPathFromDynamic.TryGetWithVersion(filePath, STATE_EXTENSION, out byte version, out ReadOnlySpan<char> cleanPath))
                return false;

            Node node = WalkTree.Find(tree, cleanPath);
            // A real node that already has this path takes precedence over the generated file.
            if (node == null || WalkTree.Find(tree, filePath) != null)
                return false;

            // Directories and files still listed in virtualFiles get no state file.
            if (node.IsDirectory())
                return false;

            if (virtualFiles.Contains(node.GetNodeId()))
                return false;

            // The request map uses DynamicVersionedFileRequestEqualityComparer, so an equal
            // request reuses the open file and its count.
            DynamicVersionedFileRequest request = new DynamicVersionedFileRequest(node.GetNodeId(), version);

            DynamicVersionedFile dynFile;
            lock (mSyncLock)
            {
                if (!mFileByRequest.TryGetValue(request, out dynFile))
                {
                    ReadOnlySpan<char> name = GetNameFromWinFspPath.Get(filePath);
                    Node dynamicNode = BuildDynamicStateNode(name.ToString(), node.GetUtcLastWriteTime());

                    dynFile = new DynamicVersionedFile(
                        request, 
                        dynamicNode);

                    // Content is written under the lock before either map is updated.
                    GenerateContent(dynamicNode, node, fileCache, localFiles);

                    mFileByNodeId.Add(dynamicNode.GetNodeId(), dynFile);
                    mFileByRequest.Add(request, dynFile);
                }

                // Counted on every open, the first included, so each open needs one CloseFile.
                dynFile.CountReferences++;
            }

            createdNode = dynFile.Node;
            return true;
        }

        internal bool IsFileOpen(ulong nodeId)
        {
            lock (mSyncLock)
            {
                return mFileByNodeId.ContainsKey(nodeId);
            }
        }

        /// <summary>
        /// The stream is opened outside the lock on the local file written at first open.
        /// </summary>
        internal bool TryOpenFileStream(ulong nodeId, WorkspaceLocalFiles localFiles, out FileStream fileStream)
        {
            DynamicVersionedFile dynFile;
            lock (mSyncLock)
            {
                if (!mFileByNodeId.TryGetValue(nodeId, out dynFile))
                {
                    fileStream = null;
                    return false;
                }
            }

            fileStream = BuildFileStream.Build(
                localFiles.GetPathForFile(dynFile.Node.GetNodeId()),
                FileMode.Open,
                FileAccess.Read);

            return fileStream != null;
        }

        internal bool CloseFile(ulong nodeId, FileStream stream, WorkspaceLocalFiles localFiles)
        {
            bool bDelete;
            lock (mSyncLock)
            {
                if (!mFileByNodeId.TryGetValue(nodeId, out DynamicVersionedFile dynFile))
                    return false;

                // Both maps are cleaned together, so a later open of the same request builds a new
                // file with the state at that time.
                dynFile.CountReferences--;

                bDelete = dynFile.CountReferences < 1;
                if (bDelete)
                {
                    mFileByNodeId.Remove(nodeId);
                    mFileByRequest.Remove(dynFile.Request);
                }
            }

            if (stream != null)
                stream.Close();

            if (!bDelete)
                return true;

            // Deletion and id return happen after the lock, once the entry can no longer be found.
            localFiles.Delete(nodeId);

            DynamicNodeId.ReturnDynamicNodeId(nodeId);
            return true;
        }

        internal void DeleteAll(
            WorkspaceLocalFiles localFiles)
        {
            lock (mSyncLock)
            {
                foreach (DynamicVersionedFile file in mFileByNodeId.Values)
                {
                    localFiles.Delete(file.Node.GetNodeId());
                    DynamicNodeId.ReturnDynamicNodeId(file.Node.GetNodeId());
                }
                // Both maps are cleared here.
                mFileByNodeId.Clear();
                mFileByRequest.Clear();
            }
        }

        /// <summary>
        /// Size 2 matches the two bytes GenerateContent writes.
        /// </summary>
        static Node BuildDynamicStateNode(string name, DateTime dateTime)
        {
            return Node.BuildDynamicNode(
                DynamicNodeId.GetNextDynamicNodeId(DynamicFileType.State),
                name,
                FileAttributes.ReadOnly,
                dateTime,
                2);
        }

        static void GenerateContent(
            Node node,
            Node targetNode,
            FileCache fileCache,
            WorkspaceLocalFiles localFiles)
        {
            VfsFileState fileState = GetVfsFileState(
                targetNode, fileCache);

            string path = localFiles.GetPathForFile(node.GetNodeId());

            using (FileStream fileStream = new FileStream(
                       path, FileMode.Create, FileAccess.ReadWrite))
            {
                // The first byte is always zero; the second is the state value cast to a byte.
                fileStream.WriteByte(0);
                fileStream.WriteByte((byte)fileState);
            }
        }

        static VfsFileState GetVfsFileState(
            Node targetNode, FileCache fileCache)
        {
            // Uncontrolled and checked-out files both count as local private; a controlled file is
            // cached when the file cache holds its revision for that server and repository,
            // otherwise on demand.
            if (!targetNode.IsControlled())
                return VfsFileState.LocalPrivate;

            Node.Controlled controlledInfo = targetNode.ControlledInfo;
            if (controlledInfo.IsCheckedOut)
                return VfsFileState.LocalPrivate;

            if (fileCache.Contains(
                    controlledInfo.RepSpec.Server,
                    controlledInfo.RevInfo.RepId,
                    controlledInfo.RevInfo.Id))
                return VfsFileState.Cached;

            return VfsFileState.OnDemand;
        }

        /// <summary>
        /// Both maps hold the same DynamicVersionedFile objects and are only added to, removed from
        /// and cleared together under mSyncLock.
        /// </summary>
        readonly Dictionary<ulong, DynamicVersionedFile> mFileByNodeId = new Dictionary<ulong, DynamicVersionedFile>();
        readonly Dictionary<DynamicVersionedFileRequest, DynamicVersionedFile> mFileByRequest =
            new Dictionary<DynamicVersionedFileRequest, DynamicVersionedFile>(
                new DynamicVersionedFileRequestEqualityComparer());

        readonly object mSyncLock = new object();
    }
}
