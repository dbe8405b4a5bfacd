/*
 * Reads and writes the binary workspace tree file, which holds the workspace node tree and the
 * loaded changeset id behind a header whose version byte sits at VERSION_OFFSET. Each reader opens
 * the file, reads that byte and validates it with CheckIsValidVersion. Versions 9 to 11 then go to
 * the current reader and lower versions to the legacy reader. On the write side, only version 8
 * goes to the legacy writer. A full save writes a temporary file and deletes it if serialization
 * fails. For versions 9 to 11 an incremental update instead applies the nodes reported by
 * CheckCanUpdateWorkspaceTree to a copy of the existing file. Working buffers come from a
 * caller-supplied pool and are returned in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.WorkspaceServer.DataStore.WkTree;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.WorkspaceServer
{
    public static class WorkspaceTreeDataStore
    {
        /// <summary>
        /// Reads with a throwaway workspace info that has a fixed test name and a fresh Guid, so
        /// version errors and logs name that test workspace.
        /// </summary>
        public static WorkspaceTreeDataStore.Content ReadWorkspaceContentForTesting(
            string filePath,
            IWorkspaceRevisionInfoCache revisionCache,
            FlexibleBufferPool bufferPool)
        {
            return ReadWorkspaceContentFromFile(
                new WorkspaceInfo(
                    "TESTING_WK",
                    "TESTING_WK",
                    Guid.NewGuid(),
                    WorkspaceInfo.WorkspaceType.Standard),
                filePath,
                revisionCache,
                bufferPool);
        }

        /// <summary>
        /// Same throwaway workspace info as above, used only to read the changeset id from the
        /// header.
        /// </summary>
        public static long ReadLoadedChangesetForTesting(
            string filePath, FlexibleBufferPool bufferPool)
        {
            return ReadLoadedChangesetFromFile(
                new WorkspaceInfo(
                    "TESTING_WK",
                    "TESTING_WK",
                    Guid.NewGuid(),
                    WorkspaceInfo.WorkspaceType.Standard),
                filePath,
                bufferPool);
        }

        /// <summary>
        /// Reads only the version byte and validates it. Returns false without throwing when the
        /// file is missing, shorter than FIRST_BLOCK_SIZE or read short. A version newer than 11
        /// still throws from CheckIsValidVersion.
        /// </summary>
        public static unsafe bool TryReadWorkspaceTreeVersion(
            WorkspaceInfo wkInfo,
            string wkTreeFilePath,
            FlexibleBufferPool bufferPool,
            out byte version)
        {
            version = 0;

            if (!File.Exists(wkTreeFilePath))
                return false;

            FileStream file = new FileStream(
                wkTreeFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            byte[] bufferData = bufferPool.TakeBuffer(
                VERSION_READ_BUFFER_SIZE, 0);

            try
            {
                if (file.Length < FIRST_BLOCK_SIZE)
                    return false;

                int readCount = file.Read(
                    bufferData, 0, FIRST_BLOCK_SIZE);

                // A short read is treated like a too-short file instead of taking the version from
                // unfilled buffer bytes.
                if (readCount < FIRST_BLOCK_SIZE)
                    return false;

                fixed (byte* buffer = bufferData)
                {
                    version = buffer[VERSION_OFFSET];
                    CheckIsValidVersion(wkInfo, version);
                }

                return true;
            }
            finally
            {
                bufferPool.ReturnBuffer(bufferData);
                file.Close();
            }
        }

        /// <summary>
        /// FileMode.Create truncates any existing file, so the written content is all that remains.
        /// </summary>
        public static void WriteWorkspaceTreeForTesting(
            string filePath,
            WorkspaceTreeNode wkTree,
            long loadedChangesetId,
            FlexibleBufferPool bufferPool,
            byte workspaceTreeVersion)
        {
            using (FileStream file = new FileStream(
                filePath, FileMode.Create, FileAccess.Write))
            {
                SerializeWorkspaceContentOnFile(
                    file, wkTree, loadedChangesetId, bufferPool, workspaceTreeVersion);
            }
        }

        /// <summary>
        /// Logs the elapsed milliseconds at debug level whether the read succeeds or fails. Any
        /// exception is passed to OpenFileForReading.HandleReadingException, and the exception it
        /// returns is thrown instead.
        /// </summary>
        internal static long ReadLoadedChangesetId(
            WorkspaceInfo wkInfo, string wkTreeFile, FlexibleBufferPool bufferPool)
        {
            int nInitTime = Environment.TickCount;

            try
            {
                return ReadLoadedChangesetFromFile(
                    wkInfo, wkTreeFile, bufferPool);
            }
            catch (Exception ex)
            {
                throw OpenFileForReading.HandleReadingException(
                    ex, wkInfo.ClientPath, "changeset id");
            }
            finally
            {
                mLog.DebugFormat(
                    "Read loaded changeset id for '{0}' in {1} ms",
                    wkInfo.ClientPath, (Environment.TickCount - nInitTime));
            }
        }

        /// <summary>
        /// Same timing and exception conversion as ReadLoadedChangesetId, but for the whole tree
        /// and changeset id.
        /// </summary>
        internal static WorkspaceTreeDataStore.Content ReadWorkspaceTreeContent(
            WorkspaceInfo wkInfo,
            string wkTreeFile,
            IWorkspaceRevisionInfoCache revisionCache,
            FlexibleBufferPool bufferPool)
        {
            int nInitTime = Environment.TickCount;

            try
            {
                return ReadWorkspaceContentFromFile(
                    wkInfo, wkTreeFile, revisionCache, bufferPool);
            }
            catch (Exception ex)
            {
                throw OpenFileForReading.HandleReadingException(
                    ex, wkInfo.ClientPath, "wktree");
            }
            finally
            {
                mLog.DebugFormat(
                    "Read wktree for '{0}' in {1} ms",
                    wkInfo.ClientPath, (Environment.TickCount - nInitTime));
            }
        }

        /// <summary>
        /// Writes the full tree to the temporary path and returns that path. When there is no tree
        /// it returns null before any file is created.
        /// </summary>
        internal static string SaveWorkspaceContentOnTmpFile(
            WorkspaceInfo wkInfo,
            string wkTreeTmpFilePath,
            WorkspaceTreeNode wkTree,
            long loadedChangesetId,
            FlexibleBufferPool bufferPool,
            byte workspaceTreeVersion)
        {
            int nInitTime = Environment.TickCount;

            if (wkTree == null)
                return null;

            using (FileStream wkTreeTmpFile = new FileStream(
                wkTreeTmpFilePath, FileMode.Create, FileAccess.Write, FileShare.Write))
            {
                try
                {
                    SerializeWorkspaceContentOnFile(
                        wkTreeTmpFile, wkTree, loadedChangesetId, bufferPool, workspaceTreeVersion);

                    // The file is closed before the tree is handed to
                    // CleanChangesAfterSaveWorkspaceTree. If writing or closing throws, the catch
                    // runs instead and the tree is not passed to Clean.
                    wkTreeTmpFile.Close();

                    CleanChangesAfterSaveWorkspaceTree.Clean(wkTree);

                    return wkTreeTmpFilePath;
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat(
                        "Error writting workspace tree for {0}. {1}",
                        wkInfo.ClientPath,
                        ex.Message);

                    wkTreeTmpFile.Close();
                    // The partial temporary file is deleted before rethrowing, so no half-written
                    // tree is left at that path once deletion succeeds.
                    File.Delete(wkTreeTmpFilePath);
                    throw;
                }
                finally
                {
                    mLog.DebugFormat(
                        "SaveWorkspaceTree on tmp file {0} ms",
                        Environment.TickCount - nInitTime);
                }
            }
        }

        /// <summary>
        /// Tries an incremental save. It returns false with a null out path, touching no file, in
        /// three cases: there is no tree, the version is outside 9 to 11, or
        /// CheckCanUpdateWorkspaceTree rejects the changes. Otherwise it copies the current file to
        /// the temporary path, applies the new nodes to the copy and returns true.
        /// </summary>
        internal static bool TryUpdateWorkspaceTreeOnTmpFile(
            WorkspaceInfo wkInfo,
            string wkTreeFilePath,
            string wkTreeTmpFilePath,
            WorkspaceTreeNode wkTree,
            long loadedChangesetId,
            FlexibleBufferPool bufferPool,
            byte wkTreeVersion,
            out string newWkTreeContentPath)
        {
            newWkTreeContentPath = null;

            if (wkTree == null)
                return false;

            if (wkTreeVersion < BIN_FORMAT_VERSION_V9 ||
                wkTreeVersion > BIN_FORMAT_VERSION_V11)
            {
                return false;
            }

            int nInitTime = Environment.TickCount;

            List<WorkspaceTreeNode> newNodes;

            if (!CheckCanUpdateWorkspaceTree.CheckWorkspaceTreeChanges(wkTree, out newNodes))
                return false;

            newWkTreeContentPath = wkTreeTmpFilePath;

            // File.Copy without the overwrite flag throws if the temporary path already exists.
            File.Copy(wkTreeFilePath, newWkTreeContentPath);

            mLog.DebugFormat(
                "Copied wktree file for update in {0} ms",
                Environment.TickCount - nInitTime);

            // ReadWrite access on the copy lets UpdateWorkspaceTree both read and write it.
            FileStream newWkTreeContentFile = new FileStream(
                newWkTreeContentPath,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.Write);

            // The update gets a buffer of the pool's maximum size, returned in the finally block
            // whatever the outcome.
            byte[] bufferData = bufferPool.TakeBuffer(bufferPool.MaxBufferSize, 0);

            try
            {
                UpdateWorkspaceTree.Update(
                    newNodes,
                    loadedChangesetId,
                    newWkTreeContentFile,
                    bufferData,
                    wkTreeVersion);

                newWkTreeContentFile.Close();

                CleanChangesAfterSaveWorkspaceTree.Clean(wkTree);
                return true;
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Error updating workspace tree for {0}. {1}",
                    wkInfo.ClientPath,
                    ex.Message);

                // On failure the copy is closed and deleted and the exception is rethrown; the
                // original file was only read by File.Copy.
                newWkTreeContentFile.Close();
                File.Delete(newWkTreeContentPath);
                throw;
            }
            finally
            {
                bufferPool.ReturnBuffer(bufferData);

                mLog.DebugFormat(
                    "UpdateWorkspaceTree on tmp file {0} ms",
                    Environment.TickCount - nInitTime);
            }
        }

        /// <summary>
        /// Writes straight to the final file with no temporary copy. Create truncates the old
        /// file, so no old bytes remain past the end of the new content.
        /// </summary>
        internal static void SaveWorkspaceContentForDynamicWk(
            string wkTreeFile,
            WorkspaceTreeNode wkTree,
            long loadedChangesetId,
            FlexibleBufferPool bufferPool,
            byte workspaceTreeVersion)
        {
            int nInitTime = Environment.TickCount;

            if (wkTree == null)
                return;

            // Uses an 81920-byte stream buffer. Unlike SaveWorkspaceContentOnTmpFile, this method
            // deletes nothing on failure and never passes the tree to
            // CleanChangesAfterSaveWorkspaceTree; the exception propagates after the time is
            // logged.
            using (FileStream file = new FileStream(
                wkTreeFile, FileMode.Create, FileAccess.Write, FileShare.Write, 81920))
            {
                try
                {
                    SerializeWorkspaceContentOnFile(
                        file, wkTree, loadedChangesetId, bufferPool, workspaceTreeVersion);
                }
                finally
                {
                    file.Close();

                    mLog.DebugFormat(
                        "SaveWorkspaceTree for dynamic wk in {0} ms",
                        Environment.TickCount - nInitTime);
                }
            }
        }

        /// <summary>
        /// Version 8 goes straight to the legacy writer and takes no pooled buffer. Any other byte
        /// value goes to WriteWorkspaceTree with a maximum-size pooled buffer, which is returned
        /// even if writing throws.
        /// </summary>
        internal static void SerializeWorkspaceContentOnFile(
            FileStream file,
            WorkspaceTreeNode wkTree,
            long loadedChangesetId,
            FlexibleBufferPool bufferPool,
            byte workspaceTreeVersion)
        {
            if (workspaceTreeVersion == BIN_FORMAT_VERSION_V8)
            {
                WriteLegacyWorkspaceTree.Write(
                    wkTree, loadedChangesetId, file);
                return;
            }

            byte[] bufferData = bufferPool.TakeBuffer(bufferPool.MaxBufferSize, 0);

            try
            {
                WriteWorkspaceTree.Write(
                 wkTree, loadedChangesetId, file, bufferData, workspaceTreeVersion);
            }
            finally
            {
                bufferPool.ReturnBuffer(bufferData);
            }
        }

        /// <summary>
        /// Only a version above 11 is rejected. Such a version is logged as an error, recorded in
        /// an external mismatch log file and thrown as NEWER_WORKSPACE_VERSION. Versions 9 to 11
        /// pass silently, and so does 8 while the new-format setting is off. Anything else, such as
        /// 8 with the setting on or 7, is logged at info level and still accepted.
        /// </summary>
        public static void CheckIsValidVersion(
            WorkspaceInfo wkInfo, byte fileVersion)
        {
            if (fileVersion > BIN_FORMAT_VERSION_V11)
            {
                mLog.ErrorFormat(
                    "Newer workspace tree version for workspace '{0}': {1} (current: {2})",
                    wkInfo.ClientPath,
                    fileVersion,
                    BIN_FORMAT_VERSION_V11);

                WriteExternalLogFile.WriteWorkspaceVersionMismatch(
                    wkInfo,
                    fileVersion,
                    BIN_FORMAT_VERSION_V11);

                throw new CmClientException(
                    "NEWER_WORKSPACE_VERSION",
                    wkInfo.ClientPath);
            }

            if (fileVersion >= BIN_FORMAT_VERSION_V9)
                return;

            if (!ClientConfig.Get().IsNewWorkspaceTreeFormatEnabled() &&
                fileVersion == BIN_FORMAT_VERSION_V8)
                return;

            mLog.InfoFormat(
                "Old workspace tree version for workspace '{0}': {1} (current: {2})",
                wkInfo.ClientPath,
                fileVersion,
                BIN_FORMAT_VERSION_V11);
        }

        /// <summary>
        /// Returns a Content with a null tree and changeset -1 when the file cannot be opened or is
        /// shorter than FIRST_BLOCK_SIZE.
        /// </summary>
        static unsafe WorkspaceTreeDataStore.Content ReadWorkspaceContentFromFile(
            WorkspaceInfo wkInfo,
            string filePath,
            IWorkspaceRevisionInfoCache revisionCache,
            FlexibleBufferPool bufferPool)
        {
            using (FileStream file = OpenFileForReading.Open(filePath))
            {
                if (file == null || file.Length < FIRST_BLOCK_SIZE)
                    return new WorkspaceTreeDataStore.Content(null, -1);

                // A file that fits in one pool buffer is read whole here. A larger file yields
                // only its first FIRST_BLOCK_SIZE bytes, and its remaining bytes are left in the
                // stream, which goes to the reader with readCount. For example, with a 4096-byte
                // maximum, a 3000-byte file is read completely, while a 10000-byte file yields 49
                // bytes here.
                int readFirstBlockSize = (int)(file.Length > bufferPool.MaxBufferSize
                    ? FIRST_BLOCK_SIZE
                    : file.Length);

                // The buffer never exceeds the pool maximum and, for small files, is only as large
                // as the file.
                int bufferSize = Math.Min((int)file.Length, bufferPool.MaxBufferSize);
                byte[] bufferData = bufferPool.TakeBuffer(bufferSize, 0);

                try
                {
                    int readCount = file.Read(bufferData, 0, readFirstBlockSize);

                    byte wkTreeVersion;

                    fixed (byte* buffer = bufferData)
                    {
                        wkTreeVersion = buffer[VERSION_OFFSET];
                        CheckIsValidVersion(wkInfo, wkTreeVersion);
                    }

                    // Versions 9 to 11 use the current reader; every lower version that
                    // CheckIsValidVersion let through goes to the legacy reader, which receives
                    // the version to interpret.
                    if (wkTreeVersion >= BIN_FORMAT_VERSION_V9 && wkTreeVersion <= BIN_FORMAT_VERSION_V11)
                    {
                        ReadWorkspaceTree.Result wkTreeResult =
                            ReadWorkspaceTree.Read(
                                (int)file.Length,
                                file,
                                bufferData,
                                FIRST_RECORD_OFFSET,
                                readCount,
                                revisionCache,
                                wkTreeVersion);

                        return new WorkspaceTreeDataStore.Content(wkTreeResult.WorkspaceTree, wkTreeResult.LoadedChangesetId);
                    }

                    ReadLegacyWorkspaceTree.Result legacyWkTreeResult =
                        ReadLegacyWorkspaceTree.Read(
                            wkTreeVersion,
                            (int)file.Length,
                            file,
                            bufferData,
                            FIRST_RECORD_OFFSET,
                            readCount,
                            revisionCache);

                    return new WorkspaceTreeDataStore.Content(legacyWkTreeResult.WorkspaceTree, legacyWkTreeResult.LoadedChangesetId);
                }
                finally
                {
                    bufferPool.ReturnBuffer(bufferData);
                }
            }
        }

        /// <summary>
        /// Reads only the header, where the changeset id follows the version byte. Before version 9
        /// the id is an 8-byte long; from version 9 on it is a 4-byte int widened to long. Both are
        /// read through a pointer in the machine's native byte order. The 33-byte header size
        /// covers offset 25 plus the 8 bytes of the long case. Returns -1 when the file cannot be
        /// opened or is shorter than that.
        /// </summary>
        static unsafe long ReadLoadedChangesetFromFile(
            WorkspaceInfo wkInfo, string wkTreeFile, FlexibleBufferPool bufferPool)
        {
            using (FileStream file = OpenFileForReading.Open(wkTreeFile))
            {
                if (file == null || file.Length < LOADED_CHANGESET_HEADER_SIZE)
                    return -1L;

                byte[] bufferData = bufferPool.TakeBuffer(
                    LOADED_CHANGESET_HEADER_SIZE, 0);

                try
                {
                    file.Read(bufferData, 0,
                        LOADED_CHANGESET_HEADER_SIZE);

                    fixed (byte* buffer = bufferData)
                    {
                        byte wkTreeVersion = buffer[VERSION_OFFSET];

                        CheckIsValidVersion(wkInfo, wkTreeVersion);

                        return wkTreeVersion < BIN_FORMAT_VERSION_V9 ?
                            *((long*)(buffer + VERSION_OFFSET + 1)) :
                            *((int*)(buffer + VERSION_OFFSET + 1));
                    }
                }
                finally
                {
                    bufferPool.ReturnBuffer(bufferData);
                }
            }
        }

        /// <summary>
        /// Immutable pair returned by the readers; a null tree with changeset -1 means no readable
        /// file was found.
        /// </summary>
        public struct Content
        {
            public readonly WorkspaceTreeNode WorkspaceTree;
            public readonly long LoadedChangesetId;

            public Content(WorkspaceTreeNode wkTree, long loadedCsetId)
            {
                WorkspaceTree = wkTree;
                LoadedChangesetId = loadedCsetId;
            }
        }

        /// <summary>
        /// Same values as in WorkspaceTreeVersion; version 10 has no constant but falls inside the
        /// 9 to 11 ranges checked here.
        /// </summary>
        const byte BIN_FORMAT_VERSION_V8 = 8;
        const byte BIN_FORMAT_VERSION_V9 = 9;
        const byte BIN_FORMAT_VERSION_V11 = 11;

        /// <summary>
        /// The version byte is read at offset 24, and offset 25 is handed to the readers as the
        /// position of the first record.
        /// </summary>
        const int VERSION_OFFSET = 24;
        const int FIRST_RECORD_OFFSET = 25;
        const int LOADED_CHANGESET_HEADER_SIZE = 33;
        const int FIRST_BLOCK_SIZE = 49;
        const int VERSION_READ_BUFFER_SIZE = 128;

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceDataStore");
    }
}
