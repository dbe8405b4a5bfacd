using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;

using Codice;
using Codice.Utils;
using Codice.CM.Common;
using VcsTray.Vfs.Writable.Dynamic;
using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable.Dynamic
{
    internal class HashFiles
    {
        /// <summary>
        /// Suffix matched ignoring case by GetCleanPathFromDynamic; also used to build listing
        /// names.
        /// </summary>
        internal const string HASH_EXTENSION = "@hash";

        /// <summary>
        /// Opens a hash file for read access only. The target must exist and not be a directory,
        /// and filePath must not resolve to a real node. Each successful return increments
        /// CountReferences, which CloseFile must balance; an exception while hashing undoes the
        /// increment and is rethrown.
        /// </summary>
        internal bool TryOpenFile(
            Node tree,
            ReadOnlySpan<char> filePath, 
            FileSystemRights fsRights,
            Vfs.Writable.SharedCache.FileCache fileCache, 
            Vfs.Writable.SharedCache.FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification,
            out Node createdNode)
        {
            createdNode = null;

            if (!GrantedAccess.IsReadAccess(fsRights)
                || !TryParseHashFilePath(filePath, out ReadOnlySpan<char> targetPath, out HashAlgorithmType hashAlgorithmType, out byte maxClientSupportedVersion))
            {
                return false;
            }

            Node targetNode = WalkTree.Find(tree, targetPath);

            if (targetNode == null || WalkTree.Find(tree, filePath) != null)
            {
                return false;
            }

            if (targetNode.IsDirectory())
            {
                return false;
            }

            // Requests that differ in algorithm or client version get separate entries and files.
            HashRequest hashRequest = new HashRequest(
                targetNode.GetNodeId(), 
                hashAlgorithmType, 
                maxClientSupportedVersion);

            HashFile hashFile;
            lock (mSyncLock)
            {
                if (!mFileByRequest.TryGetValue(hashRequest, out hashFile))
                {
                    ReadOnlySpan<char> nameFromWinFsp = GetNameFromWinFspPath.Get(filePath);
                    // An algorithm without a known length fails here, inside the lock and before
                    // any counter changes, so nothing needs undoing.
                    if (!TryGetSize(hashAlgorithmType, out ulong size))
                    {
                        return false;
                    }

                    Node dynamicNode = BuildDynamicHashNode(
                        nameFromWinFsp.ToString(), 
                        targetNode.GetUtcLastWriteTime(),
                        size);

                    hashFile = new HashFile(hashRequest, dynamicNode);
                    mFileByNodeId.Add(dynamicNode.GetNodeId(), hashFile);
                    mFileByRequest.Add(hashRequest, hashFile);
                }
                // Counted under mSyncLock before hashing, so another opener's CloseFile cannot
                // drop the entry mid-computation.
                hashFile.CountReferences++;
            }

            // fast path without lock
            if (hashFile.IsContentReady)
            {
                createdNode = hashFile.Node;
                return true;
            }

            // Double-checked: the volatile flag lets later openers skip ContentLock, and only the
            // first caller inside the lock runs UpdateHashFile.
            try
            {
                lock(hashFile.ContentLock)
                {
                    // check after lock
                    if (!hashFile.IsContentReady)
                    {
                        UpdateHashFile(
                            hashFile.Node,
                            maxClientSupportedVersion,
                            hashAlgorithmType,
                            targetPath,
                            targetNode,
                            fileCache,
                            fileDownloader,
                            localFiles,
                            recordItemAccess,
                            showNotification);

                        // Set only after UpdateHashFile has written the file and updated the node
                        // size.
                        hashFile.IsContentReady = true;
                    }
                }
            }
            catch
            {
                // The counter is decremented, and the entry is dropped only when no other opener
                // shares it. The dynamic id is not returned here.
                lock (mSyncLock)
                {
                    // if there was a problem rollback counter
                    hashFile.CountReferences--;
                    if (hashFile.CountReferences < 1)
                    {
                        mFileByNodeId.Remove(hashFile.Node.GetNodeId());
                        mFileByRequest.Remove(hashFile.Request);
                    }
                }
                throw;
            }
            createdNode = hashFile.Node;
            return true;
        }

        /// <summary>
        /// Opens the local hash file read-only by dynamic node id; returns false for an unknown id
        /// or when BuildFileStream gives null.
        /// </summary>
        internal bool TryOpenFileStream(
            ulong nodeId,
            WorkspaceLocalFiles localFiles,
            out FileStream fileStream)
        {
            HashFile hashFile;
            lock (mSyncLock)
            {
                if (!mFileByNodeId.TryGetValue(nodeId, out hashFile))
                {
                    fileStream = null;
                    return false;
                }
            }

            fileStream = BuildFileStream.Build(
                localFiles.GetPathForFile(hashFile.Node.GetNodeId()),
                FileMode.Open,
                FileAccess.Read);

            return fileStream != null;
        }

        /// <summary>
        /// Releases one open and returns false for an unknown id. The given stream is always
        /// closed, but the local file is deleted and the id returned to DynamicNodeId only by the
        /// last close, outside mSyncLock.
        /// </summary>
        internal bool CloseFile(
            ulong nodeId,
            FileStream stream,
            WorkspaceLocalFiles localFiles)
        {
            bool canRemove;
            lock (mSyncLock)
            {
                if (!mFileByNodeId.TryGetValue(nodeId, out HashFile hashFile))
                {
                    return false;
                }

                hashFile.CountReferences--;
                canRemove = hashFile.CountReferences < 1;

                if (canRemove)
                {
                    mFileByNodeId.Remove(nodeId);
                    mFileByRequest.Remove(hashFile.Request);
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
        /// True while the dynamic id has an entry, that is, while at least one opener holds it.
        /// </summary>
        internal bool IsFileOpen(ulong nodeId)
        {
            lock (mSyncLock)
            {
                return mFileByNodeId.ContainsKey(nodeId);
            }
        }

        /// <summary>
        /// Drops every entry whatever its open count, deleting each local file and returning each
        /// dynamic id.
        /// </summary>
        internal void DeleteAll(WorkspaceLocalFiles localFiles)
        {
            // This clears both mFileByNodeId and mFileByRequest.
            lock (mSyncLock)
            {
                foreach (HashFile hashFile in mFileByNodeId.Values)
                {
                    localFiles.Delete(hashFile.Node.GetNodeId());
                    DynamicNodeId.ReturnDynamicNodeId(hashFile.Node.GetNodeId());
                }
                mFileByNodeId.Clear();
                mFileByRequest.Clear();
            }
        }

        /// <summary>
        /// Builds the hash entry for a directory listing without registering it. The target is
        /// looked up with parentNode.GetChildByName and must be a file, and the algorithm must have
        /// a known size. Each call takes a new dynamic id.
        /// </summary>
        internal static bool TryGetNodeForDirInfo(Node parentNode, ReadOnlySpan<char> fileName, out Node dynamicNode)
        {
            dynamicNode = null;

            if (!TryParseHashFilePath(fileName, out ReadOnlySpan<char> targetPath, out HashAlgorithmType hashAlgorithmType, out byte maxClientSupportedVersion))
            {
                return false;
            }

            Node targetNode = parentNode.GetChildByName(targetPath);

            if (targetNode == null || targetNode.IsDirectory())
            {
                return false;
            }

            if (!TryGetSize(hashAlgorithmType, out ulong size))
            {
                return false;
            }

            // A child "a.txt" with algorithm byte 1 and version 2 gives "a.txt@1@2@hash", the form
            // TryParseHashFilePath reads.
            string generatedName = string.IsNullOrEmpty(targetNode.Name) ? "." : targetNode.Name
                + "@" + ((byte)hashAlgorithmType).ToString()
                + "@" + maxClientSupportedVersion.ToString()
                + HASH_EXTENSION;

            dynamicNode = BuildDynamicHashNode(
                generatedName,
                targetNode.GetUtcLastWriteTime(),
                size);

            return true;
        }

        /// <summary>
        /// Reports ReadOnly and Hidden only when the name parses and its target resolves to a node
        /// that is not a directory. The version is ignored, and every other case yields default
        /// attributes and false.
        /// </summary>
        internal static bool TryGetFileAttributes(Node tree, ReadOnlySpan<char> filePath, out FileAttributes fileAttributes)
        {
            if (!TryParseHashFilePath(filePath, out ReadOnlySpan<char> targetPath, out HashAlgorithmType hashAlgorithmType, out byte _))
            {
                fileAttributes = default(FileAttributes);
                return false;
            }

            Node targetNode = WalkTree.Find(tree, targetPath);

            if (targetNode != null && !targetNode.IsDirectory())
            {
                fileAttributes = FileAttributes.ReadOnly | FileAttributes.Hidden;
                return true;
            }

            fileAttributes = default(FileAttributes);
            return false;
        }

        /// <summary>
        /// Size reported for a hash node is two header bytes plus the digest length, so a 16-byte
        /// digest gives 18. Only FastHash, SHA-1 and MD5 are accepted; any other algorithm returns
        /// false with size 0.
        /// </summary>
        static bool TryGetSize(HashAlgorithmType hashAlgorithmType, out ulong size)
        {
            size = 2; // Two-byte header + hash bytes length
            switch (hashAlgorithmType)
            {
                case HashAlgorithmType.FastHash:
                case HashAlgorithmType.CryptoHashSha1:
                case HashAlgorithmType.CryptoHashMd5:
                    size += (ulong)CryptoServices.GetHashLengthInBytes(hashAlgorithmType);
                    break;

                default:
                    size = 0;
                    return false;
            }
            return true;
        }

        static bool TryParseHashFilePath(
            ReadOnlySpan<char> filePath, 
             out ReadOnlySpan<char> targetPath, 
             out HashAlgorithmType hashAlgorithmType, 
             out byte maxSupportedVersion)
        {
            targetPath = null;
            hashAlgorithmType = HashAlgorithmType.None;
            if (!GetCleanPathFromDynamic.TryGetWithVersion(filePath, HASH_EXTENSION, out maxSupportedVersion, out ReadOnlySpan<char> hashPath))
            {
                return false;
            }

            // find last. assumes is no a '@' in hash or extension
            int atIndex = hashPath.LastIndexOf('@');
            if (atIndex < 0)
            {
                return false;
            }

            // get algorithm enum
            if (!byte.TryParse(
                    hashPath.Slice(atIndex + 1, hashPath.Length - (atIndex + 1)),
                    out byte hashAlgorithmByte))
            {
                return false;
            }

            // get target path
            if (!GetCleanPathFromDynamic.TryGetValidPathFromCleanPath(
                    hashPath.Slice(0, atIndex),
                    out targetPath))
            {
                return false;
            }

            hashAlgorithmType = (HashAlgorithmType)hashAlgorithmByte;
            return Enum.IsDefined(typeof(HashAlgorithmType), hashAlgorithmType) 
                && (byte)hashAlgorithmType != 0;
        }

        /// <summary>
        /// Gets or computes the hash, writes it into the dynamic node's local file (created or
        /// truncated), then sets the node's size to the written length and its time to the target's
        /// last-write time.
        /// </summary>
        static void UpdateHashFile(
            Node node,
            byte maxClientSupportedVersion,
            HashAlgorithmType hashAlgorithmType,
            ReadOnlySpan<char> targetPath,
            Node targetNode,
            Vfs.Writable.SharedCache.FileCache fileCache,
            Vfs.Writable.SharedCache.FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            HashInfo hashinfo = GetHashInfo(
                hashAlgorithmType,
                targetPath,
                targetNode,
                fileCache,
                fileDownloader,
                localFiles,
                recordItemAccess,
                showNotification);

            string tempPath = localFiles.GetPathForFile(node.GetNodeId());

            long nodeSize;

            using (FileStream fs = new FileStream(
                tempPath, 
                FileMode.Create,
                FileAccess.ReadWrite))
            {
                SerializeHash(hashinfo, maxClientSupportedVersion, fs);
                fs.Flush();
                nodeSize = fs.Length;
            }

            node.UpdateWriteLocalInfo(targetNode.GetUtcLastWriteTime(), nodeSize);
        }

        /// <summary>
        /// Layout: a zero byte, the algorithm byte, then the raw hash bytes. With algorithm None
        /// only the two header bytes are written, and UpdateHashFile records that shorter length.
        /// </summary>
        private static void SerializeHash(HashInfo hashInfo, byte maxClientSupportedVersion, FileStream fs)
        {
            fs.WriteByte(0);
            fs.WriteByte((byte)hashInfo.HashAlgorithm);

            if (hashInfo.HashAlgorithm == HashAlgorithmType.None)
            {
                return;
            }

            fs.Write(hashInfo.Hash);
        }

        /// <summary>
        /// Reuses the hash stored on the target node when it is not Empty and matches the requested
        /// algorithm. Otherwise it computes the hash and stores it on the node, replacing a hash
        /// made with another algorithm; an Empty result is stored as well but is never reused by
        /// this check.
        /// </summary>
        static HashInfo GetHashInfo(
            HashAlgorithmType hashAlgorithmType,
            ReadOnlySpan<char> targetPath,
            Node targetNode,
            Vfs.Writable.SharedCache.FileCache fileCache,
            Vfs.Writable.SharedCache.FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            HashInfo hashInfo = targetNode.GetFileHash();
            if (!hashInfo.Equals(HashInfo.Empty) && hashInfo.HashAlgorithm == hashAlgorithmType)
            {
                return hashInfo;
            }

            hashInfo = CalculateHash(
                    hashAlgorithmType,
                    targetPath,
                    targetNode,
                    fileCache,
                    fileDownloader,
                    localFiles,
                    recordItemAccess,
                    showNotification);

            targetNode.SetFileHash(hashInfo);

            return hashInfo;
        }

        /// <summary>
        /// Reads the target through OpenNodeFileStream, passing the cache, downloader, local files
        /// and notification objects; a null stream yields HashInfo.Empty. Reparse points are hashed
        /// from their text content, other nodes from their raw bytes.
        /// </summary>
        private static HashInfo CalculateHash(
            HashAlgorithmType hashAlgorithmType,
            ReadOnlySpan<char> targetPath,
            Node targetNode,
            Vfs.Writable.SharedCache.FileCache fileCache,
            Vfs.Writable.SharedCache.FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            using (Stream stream = OpenNodeFileStream.ForReadingTreeNode(
                targetPath.ToString(),
                targetNode,
                fileCache,
                fileDownloader,
                localFiles,
                recordItemAccess,
                showNotification))
            {
                if (stream == null)
                {
                    return HashInfo.Empty;
                }

                return targetNode.IsReparsePoint() ?
                    CalculateSymlinkHash(hashAlgorithmType, stream) :
                    CalculateFileHash(hashAlgorithmType, stream);
            }
        }

        /// <summary>
        /// The stream is read as text and re-encoded before hashing: UTF-8 for SHA-256, UTF-16
        /// little-endian (Encoding.Unicode) for every other algorithm, so the same link text gives
        /// a different digest input per algorithm.
        /// </summary>
        private static HashInfo CalculateSymlinkHash(HashAlgorithmType hashAlgorithmType, Stream symlinkTargetStream)
        {
            var encoding = hashAlgorithmType == HashAlgorithmType.CryptoHashSha256 ? 
                System.Text.Encoding.UTF8 : 
                System.Text.Encoding.Unicode;

            using (StreamReader sr = new StreamReader(symlinkTargetStream))
            {
                string content = sr.ReadToEnd();

                return new HashInfo(hashAlgorithmType,
                    CryptoServices.ComputeHash(hashAlgorithmType, encoding.GetBytes(content)));
            }
        }

        private static HashInfo CalculateFileHash(HashAlgorithmType hashAlgorithmType, Stream fileContentStream)
        {
            return new HashInfo(hashAlgorithmType,
                CryptoServices.ComputeHash(hashAlgorithmType, fileContentStream));
        }

        /// <summary>
        /// Takes a new dynamic id of the Hash type; the node is read-only and starts with the size
        /// from TryGetSize until UpdateHashFile records the real length.
        /// </summary>
        private static Node BuildDynamicHashNode(string name, DateTime dateTime, ulong size)
        {
            return Node.BuildDynamicNode(
                DynamicNodeId.GetNextDynamicNodeId(DynamicFileType.Hash),
                name,
                FileAttributes.ReadOnly,
                dateTime,
                size);
        }

        /// <summary>
        /// Guards both dictionaries and every entry's CountReferences.
        /// </summary>
        readonly object mSyncLock = new object();
        readonly Dictionary<ulong, HashFile> mFileByNodeId = new Dictionary<ulong, HashFile>();
        readonly Dictionary<HashRequest, HashFile> mFileByRequest = 
            new Dictionary<HashRequest, HashFile>(new HashRequestEqualityComparer());

        /// <summary>
        /// Key of a hash file: the target file's node id, the algorithm and the client version.
        /// </summary>
        readonly struct HashRequest
        {
            internal readonly ulong TargetNodeId;
            internal readonly HashAlgorithmType HashAlgorithm;
            internal readonly byte MaxClientSupportedVersion;

            internal HashRequest(
                ulong targetNodeId, 
                HashAlgorithmType hashAlgorithmType, 
                byte maxClientSupportedVersion)
            {
                TargetNodeId = targetNodeId;
                HashAlgorithm = hashAlgorithmType;
                MaxClientSupportedVersion = maxClientSupportedVersion;
            }
        }

        /// <summary>
        /// One shared hash file: its key, its dynamic node, a lock for computing the content, the
        /// volatile ready flag and the number of current openers.
        /// </summary>
        class HashFile
        {
            internal readonly HashRequest Request;
            internal readonly Node Node;
            internal readonly object ContentLock = new object();
            internal volatile bool IsContentReady = false;
            internal int CountReferences = 0;

            internal HashFile(
                HashRequest request,
                Node hashNode)
            {
                Request = request;
                Node = hashNode;
            }
        }

        /// <summary>
        /// Equality checks all three fields, but the hash code uses only the target node id, so
        /// requests for one file with other algorithms or versions share a bucket and are told
        /// apart by Equals.
        /// </summary>
        class HashRequestEqualityComparer : IEqualityComparer<HashRequest>
        {
            internal static readonly HashRequestEqualityComparer Default = new HashRequestEqualityComparer();

            public bool Equals(HashRequest x, HashRequest y)
            {
                if (x.TargetNodeId != y.TargetNodeId)
                {
                    return false;
                }

                if (x.HashAlgorithm != y.HashAlgorithm)
                {
                    return false;
                }

                return x.MaxClientSupportedVersion == y.MaxClientSupportedVersion;
            }

            public int GetHashCode(HashRequest obj)
            {
                return obj.TargetNodeId.GetHashCode();
            }
        }
    }
}
