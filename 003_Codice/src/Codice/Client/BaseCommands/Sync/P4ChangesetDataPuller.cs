/*
 * Keeps a temporary p4 client whose workspace holds synced branch files, so import code can check
 * whether a file's content was fetched and turn content changes into pulled blobs. Build creates
 * the client and its root folder. PullData syncs a branch to a changelist, ContainsBlob and
 * GetPulledBlobs read the synced files, DeleteBranchContent clears them, and Dispose deletes the
 * client and its folder. Depot paths are mapped to disk by cutting the depot root and appending
 * the rest to the client root.
 */
using System;
using System.Collections.Generic;
using System.IO;

using static Codice.Client.BaseCommands.Import.Commit;
using Codice.Foreign.P4;
using Codice.Foreign.P4.Tasks.CommandLine;

namespace Codice.Client.BaseCommands.Sync
{
    internal class P4ChangesetDataPuller : IDisposable
    {
        /// <summary>
        /// Prepares an environment to preload p4 changeset data.
        /// </summary>
        private P4ChangesetDataPuller(
            string clientName, string clientRootPath, string depotRootPath,
            int maxThreads, P4Params p4Params)
        {
            mClientName = clientName;
            mClientRootPath = clientRootPath;
            mMaxThreads = maxThreads;
            mDepotRootPath = depotRootPath;
            mP4Params = p4Params;
        }

        public void Dispose()
        {
            P4CommandLine.DeleteClient(mClientName, mP4Params);
            SafeDirectoryDeleteRecursive.Delete(mClientRootPath);
        }

        /// <summary>
        /// A negative p4Threads asks p4 for its parallel thread limit; zero or more is used as
        /// given. The client's root folder is created on disk so that syncs have somewhere to
        /// write.
        /// </summary>
        internal static P4ChangesetDataPuller Build(
            string depotRootPath,
            int p4Threads,
            P4Params p4Params)
        {
            var freeFolder = GetFreeP4ClientFolder.Get(
                "p4pull_",
                P4Constants.TEMP_FOLDER);

            int maxThreads = p4Threads >= 0 ?
                p4Threads :
                P4CommandLine.GetMaxParallelThreads(p4Params);

            P4CommandLine.CreateOrUpdateClient(
                freeFolder.ClientName,
                freeFolder.ClientRootPath,
                depotRootPath, string.Empty, p4Params);
            Directory.CreateDirectory(freeFolder.ClientRootPath);
            return new P4ChangesetDataPuller(
                freeFolder.ClientName,
                freeFolder.ClientRootPath,
                depotRootPath,
                maxThreads,
                p4Params);
        }

        /// <summary>
        /// Only metadata is updated for the parent, while the current changelist's data is fetched.
        /// A parent id below zero skips the parent step.
        /// </summary>
        internal void PullData(
            int changelistId,
            int parentChangelistId,
            string branchDepotPath)
        {
            // The parent and current changelist must be sync'ed to find out
            // which files were ADDED/MODIFIED/... on the source.
            // The source changes (changelist) must be synced to retrieve the contents.
            if (parentChangelistId > -1)
            {
                P4CommandLine.UpdateChangelistMetadataForPath(
                    parentChangelistId,
                    branchDepotPath,
                    mClientName,
                    mMaxThreads,
                    mP4Params);
            }

            P4CommandLine.UpdateChangelistDataForPath(
                changelistId,
                branchDepotPath,
                mClientName,
                mMaxThreads,
                mP4Params);
        }

        /// <summary>
        /// Maps the depot path into the workspace and checks that the file exists. With client root
        /// /tmp/p4pull_1 and depot root //depot, the path //depot/main/a.txt becomes
        /// /tmp/p4pull_1/main/a.txt, with the slashes replaced on Windows.
        /// </summary>
        internal bool ContainsBlob(string blobDepotPath)
        {
            string blobDiskPath = mClientRootPath +
                ConvertDepotPathToLocalPath(blobDepotPath, mDepotRootPath);

            return File.Exists(blobDiskPath);
        }

        /// <summary>
        /// Change paths are relative to the branch, so each one is joined to the branch's disk
        /// folder. Only ModifiedContent changes, and Copied changes that report NeedsUpload, yield
        /// blobs.
        /// </summary>
        internal List<PulledBlob> GetPulledBlobs(string branchDepotPath, List<Change> changes)
        {
            string branchDiskPath = GetBranchDiskPath(
                branchDepotPath, mClientRootPath, mDepotRootPath);

            List<PulledBlob> result = new List<PulledBlob>();

            foreach (var change in changes)
            {
                if (!ChangeNeedsUpload(change))
                    continue;

                result.Add(GetForeignFileData(
                    branchDiskPath, change as Modified));
            }

            return result;
        }

        /// <summary>
        /// Removes the synced files of one branch from the workspace.
        /// </summary>
        internal void DeleteBranchContent(string branchDepotPath)
        {
            string branchDiskPath = GetBranchDiskPath(branchDepotPath,
                mClientRootPath, mDepotRootPath);

            SafeDirectoryDeleteRecursive.Delete(branchDiskPath);
        }

        static PulledBlob GetForeignFileData(
            string branchDiskPath,
            Modified modified)
        {
            // Joined by plain concatenation, so the branch disk path and the relative path must
            // together supply the separator between them.
            string diskPath = branchDiskPath + ConvertServerPathToLocalPath(modified.Path);

            PulledBlob blob = new PulledBlob();
            blob.Path = modified.Path;
            blob.DiskPath = diskPath;
            // FileInfo.Length throws FileNotFoundException when the synced file is missing.
            blob.Size = new FileInfo(diskPath).Length;
            blob.Change = modified;
            return blob;
        }

        static string GetBranchDiskPath(string branchDepotPath, string clientRootPath, string depotRootPath)
        {
            return clientRootPath + ConvertDepotPathToLocalPath(branchDepotPath, depotRootPath);
        }

        /// <summary>
        /// Assumes depotPath starts with depotRootPath, because the prefix is cut by length.
        /// </summary>
        static string ConvertDepotPathToLocalPath(string depotPath, string depotRootPath)
        {
            return ConvertServerPathToLocalPath(depotPath.Substring(depotRootPath.Length));
        }

        static string ConvertServerPathToLocalPath(string depotPath)
        {
            // On platforms whose separator is already '/', the path is used unchanged.
            return Path.DirectorySeparatorChar == '/' ? depotPath : depotPath.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// A Copied change decides for itself whether its content must be uploaded; other change
        /// types need no upload.
        /// </summary>
        static bool ChangeNeedsUpload(Change change)
        {
            if (change is ModifiedContent)
                return true;

            P4Commit.Copied copied = change as P4Commit.Copied;

            if (copied == null)
                return false;

            return copied.NeedsUpload();
        }

        readonly P4Params mP4Params;
        readonly string mClientName;
        readonly string mClientRootPath;
        readonly string mDepotRootPath;
        readonly int mMaxThreads;
    }
}
