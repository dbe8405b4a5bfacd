/*
 * Remembers recently created files by name for about one second, so that a delete arriving in that
 * window can be recognised as a move to the new file. RegisterCreatedFile stores each creation and
 * schedules its removal. TryGetMovedDestinationForDeletedFile looks up a creation with the deleted
 * file's name and accepts it only if sizes, timestamps and contents match. Contents are compared
 * byte by byte when the deleted file is checked out, and otherwise by hash against its recorded
 * local hash. Timed removals run as task continuations, separately from registrations and lookups,
 * which is why the map is a ConcurrentDictionary.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Utils.Buffers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    internal class LastCreatedFiles
    {
        /// <summary>
        /// Equality covers both Node and Path, so the timed removal drops only the exact entry it
        /// registered. The hash uses Node alone, which stays consistent because equal values share
        /// the same Node.
        /// </summary>
        internal struct CreateFileInfo : IEquatable<CreateFileInfo>
        {

            internal readonly Node Node;
            internal readonly string Path;

            internal CreateFileInfo(Node node, string path)
            {
                Node = node;
                Path = path;
            }

            public override int GetHashCode()
            {
                return Node.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                if (!(obj is CreateFileInfo))
                    return false;

                return Equals((CreateFileInfo)obj);
            }

            public bool Equals(CreateFileInfo other)
            {
                if (Node != other.Node)
                    return false;

                return Path == other.Path;
            }
        }

        internal LastCreatedFiles(FileCache fileCache, WorkspaceLocalFiles wkLocalFiles, FlexibleBufferPool bufferPool)
        {
            mFileCache = fileCache;
            mWkLocalFiles = wkLocalFiles;
            mBufferPool = bufferPool;
        }

        /// <summary>
        /// A new file with the same name replaces any earlier entry. The removal scheduled 1000 ms
        /// later deletes only this exact entry. If a.txt is registered at 0 ms and again at 500 ms,
        /// the first timer at 1000 ms finds a different value and leaves it, and the second timer
        /// removes it at 1500 ms.
        /// </summary>
        internal void RegisterCreatedFile(Node file, string path)
        {
            CreateFileInfo createInfo = new CreateFileInfo(file, path);

            mLastCreatedFilesByName[file.Name] = createInfo;

            Task.Delay(1000).ContinueWith(
                t => RemoveCreatedFileInfoFromCache(
                    createInfo.Node.Name, createInfo, mLastCreatedFilesByName));
        }

        internal bool TryGetMovedDestinationForDeletedFile(
            Node delNode, out CreateFileInfo dst)
        {
            string delNodeName = delNode.Name;

            if (!mLastCreatedFilesByName.TryGetValue(delNodeName, out dst))
                return false;

            // On failure the entry stays registered, so it can still match a later delete until
            // its timer removes it.
            if (!IsValidCandidate(delNode, dst,
                    mFileCache, mWkLocalFiles, mBufferPool))
            {
                dst = default;

                return false;
            }

            // Removing the entry on success lets one creation be claimed by only one delete.
            RemoveCreatedFileInfoFromCache(delNodeName, dst, mLastCreatedFilesByName);
            return true;
        }

        /// <summary>
        /// Rejects the candidate unless both files have the same size and the deleted file was last
        /// written no later than the candidate was created. Both content files must also exist on
        /// disk. Any exception, including a hashing failure after all retries, makes the candidate
        /// invalid instead of propagating.
        /// </summary>
        private static bool IsValidCandidate(
            Node delNode, CreateFileInfo candidate,
            FileCache fileCache, WorkspaceLocalFiles wkLocalFiles,
            FlexibleBufferPool bufferPool)
        {
            int time0 = Environment.TickCount;

            try
            {
                Node.FileInfo delFileInfo = delNode.GetFileInfo();
                Node.FileInfo candidateFileInfo = candidate.Node.GetFileInfo();

                if (delFileInfo.FileSize != candidateFileInfo.FileSize ||
                    delFileInfo.LastWriteTime > candidateFileInfo.CreationTime)
                {
                    return false;
                }

                Node.Controlled controlled = delNode.ControlledInfo;

                string deletedContentPath = GetContentPath(
                    delNode.GetNodeId(), controlled, fileCache, wkLocalFiles);

                string candidateContentPath = GetContentPath(
                    candidate.Node.GetNodeId(), candidate.Node.ControlledInfo,
                    fileCache, wkLocalFiles);

                if (!File.Exists(deletedContentPath) ||
                    !File.Exists(candidateContentPath))
                    return false;

                // For a checked-out file the two contents are compared directly. Otherwise the
                // candidate is hashed with the algorithm of the deleted file's recorded local
                // hash, and the two hashes are compared.
                if (controlled.IsCheckedOut)
                    return AreFilesEquals(
                        deletedContentPath, candidateContentPath, bufferPool);

                return controlled.LocalInfo.Hash.Equals(
                    CalculateHashCodeWithRetries(
                        candidateContentPath, controlled.LocalInfo.Hash.HashAlgorithm));
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Move candadite '{0}' validation fails. Error: {1}",
                    candidate.Path, ex.Message);
                return false;
            }
            finally
            {
                if (mLog.IsDebugEnabled())
                {
                    mLog.DebugFormat(
                        "Validate candidate '{0}' in {1} ms",
                        candidate.Path, Environment.TickCount - time0);
                }
            }
        }

        /// <summary>
        /// Makes up to 10 attempts and sleeps 100 ms after each of the first 9 failures, so it
        /// waits at most 900 ms in total before rethrowing the last error.
        /// </summary>
        private static Codice.CM.Common.HashInfo CalculateHashCodeWithRetries(string path, Codice.Utils.HashAlgorithmType hashAlgorithmType)
        {
            int retries = 0;

            while (true)
            {
                try
                {
                    return BaseServices.CalcFileHashInfo(path, false, hashAlgorithmType);
                }
                catch (Exception ex)
                {
                    retries++;

                    if (retries == 10)
                        throw;

                    mLog.DebugFormat(
                        "Error calcualting the file '{0}' hash. Waiting 100ms before retry. Error: {1}{2}{3}",
                        path, ex.Message, Environment.NewLine, ex.StackTrace);

                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Compares the file lengths first, then reads both streams in matching chunks into pooled
        /// buffers, which are returned in every case. Reaching the end of the first file returns
        /// true, and a chunk of different length or content returns false.
        /// </summary>
        private static bool AreFilesEquals(
            string file1Path,
            string file2Path,
            FlexibleBufferPool bufferPool)
        {
            using (FileStream file1Stream = OpenFileToCompare(file1Path))
            using (FileStream file2Stream = OpenFileToCompare(file2Path))
            {
                if (file1Stream.Length != file2Stream.Length)
                    return false;

                byte[] data1 = bufferPool.TakeBuffer(64000, 0);
                byte[] data2 = bufferPool.TakeBuffer(64000, 0);

                try
                {
                    // The chunk size is rounded down to a multiple of LONG_SIZE so each chunk can
                    // be compared eight bytes at a time. A 64000-byte buffer stays at 64000.
                    int elementsToCheck = data1.Length - (data1.Length % LONG_SIZE);

                    while (true)
                    {
                        int read1 = file1Stream.Read(data1, 0, elementsToCheck);
                        int read2 = file2Stream.Read(data2, 0, elementsToCheck);

                        if (read1 == 0)
                            return true;

                        if (read1 != read2)
                            return false;

                        if (!AreArraysEquals(data1, data2, read1))
                            return false;
                    }
                }
                finally
                {
                    bufferPool.ReturnBuffer(data1);
                    bufferPool.ReturnBuffer(data2);
                }
            }
        }

        /// <summary>
        /// Pins both arrays and compares them as 64-bit words up to the largest multiple of 8, then
        /// compares the rest byte by byte. Example: a sizeToCheck of 21 compares two longs covering
        /// bytes 0 to 15, then bytes 16 to 20 one at a time.
        /// </summary>
        private static unsafe bool AreArraysEquals(
            byte[] data1, byte[] data2, int sizeToCheck)
        {
            int numLongsToCheck = sizeToCheck - (sizeToCheck % LONG_SIZE);

            fixed (byte* pointer1 = data1)
            fixed (byte* pointer2 = data2)
            {
                int index = 0;

                for (; index < numLongsToCheck; index += LONG_SIZE)
                {
                    if (*(long*)(pointer1 + index) != *(long*)(pointer2 + index))
                        return false;
                }

                for (; index < sizeToCheck; index++)
                {
                    if (data1[index] != data2[index])
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Opens the file read-only while letting other handles read, write or delete it. An
        /// IOException is retried every 100 ms for up to 10 attempts, but it is rethrown at once if
        /// the file no longer exists.
        /// </summary>
        private static FileStream OpenFileToCompare(string filePath)
        {
            int retries = 0;

            while (true)
            {
                try
                {
                    return new FileStream(
                        filePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                }
                catch (IOException ex)
                {
                    retries++;

                    if (retries == 10 || !File.Exists(filePath))
                        throw;

                    mLog.DebugFormat(
                        "File '{0}' cannot be open. Waiting 100ms before retry. Error: {1}",
                        filePath, ex.Message);

                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The content of a controlled read-only file is found in the file cache by server,
        /// repository id and revision id. Any other file's content is the workspace-local copy
        /// found by node id.
        /// </summary>
        private static string GetContentPath(
            ulong nodeId, Node.Controlled controlled, FileCache fileCache, WorkspaceLocalFiles wkLocalFiles)
        {
            return Node.IsControlledAndReadOnly(controlled) ?
                fileCache.GetFilePath(controlled.RepSpec.Server, controlled.RevInfo.RepId, controlled.RevInfo.Id) :
                wkLocalFiles.GetPathForFile(nodeId);
        }

        /// <summary>
        /// ConcurrentDictionary's ICollection Remove deletes the key atomically, and only if its
        /// value still equals create, so a newer entry under the same name survives.
        /// </summary>
        private static void RemoveCreatedFileInfoFromCache(
            string name, CreateFileInfo create, ConcurrentDictionary<string, CreateFileInfo> cache)
        {
            ((ICollection<KeyValuePair<string, CreateFileInfo>>)cache).Remove(
                new KeyValuePair<string, CreateFileInfo>(name, create));
        }

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");

        readonly FileCache mFileCache;
        readonly WorkspaceLocalFiles mWkLocalFiles;
        readonly FlexibleBufferPool mBufferPool;

        /// <summary>
        /// Size in bytes of a long, the unit of the word-by-word comparison.
        /// </summary>
        const int LONG_SIZE = 8;

        /// <summary>
        /// Names are matched with the comparer from PathHelper.GetPathComparer.
        /// </summary>
        readonly ConcurrentDictionary<string, CreateFileInfo> mLastCreatedFilesByName =
            new ConcurrentDictionary<string, CreateFileInfo>(
                PathHelper.GetPathComparer());
    }
}
