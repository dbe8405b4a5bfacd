/*
 * Downloads a Git pack from a remote into a unique temp folder and returns the path of its index
 * file. It hooks into the remote's negotiation. RequestCommits asks the sync provider for its
 * latest synchronized commits, passing MAX_HAVE, and Lookup asks the provider whether an object
 * already exists. Both callbacks keep time and call counts for logging. Sideband progress text is
 * parsed to drive the Compressing sync phase, and Dispose deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using LibGit2Sharp;
using LibGit2Sharp.Core;

using PlasticClientCore;
using Remote = LibGit2Sharp.RemoteConnection;

namespace Codice.Foreign
{
    internal class PackageDownloader
    {
        /// <summary>
        /// Accumulated milliseconds and call counts per callback, which GitPuller logs after
        /// initialization.
        /// </summary>
        internal CallBackInformation RequestsCommitsInfo = new CallBackInformation();
        internal CallBackInformation LookupRequestInfo = new CallBackInformation();

        internal class CallBackInformation
        {
            internal long TimeElapsed = 0;
            internal int CallCount = 0;
        }

        internal PackageDownloader(
            Remote remote,
            IForeignChangesetProvider syncProvider,
            StatusContainer status)
        {
            mSyncProvider = syncProvider;
            mStatus = status;
            // Only the path is chosen here; the folder itself is not created in this class.
            mDownloadFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            mRemote = PrepareForNegotiation(remote);
        }

        internal string Download()
        {
            mCompressionPhase = new SyncPhase(PhaseIdentifier.Compressing, false);
            mStatus.Push(mCompressionPhase);
            mStatus.SetDownloadProgress(new DownloadPackageProgress(mRemote));

            DownloadPackage();
            return GetDownloadedPackageIndexPath();
        }

        internal void Dispose()
        {
            TmpFolder.DeleteFolder(mDownloadFolder);
        }

        Remote PrepareForNegotiation(Remote remote)
        {
            remote.Progress += new ProgressHandler(remote_Progress);
            remote.RequestCommits += RequestCommits;
            remote.Lookup += LookupRequest;
            return remote;
        }

        /// <summary>
        /// Only sideband text is parsed, and the phase is updated only when both numbers parse and
        /// are nonzero.
        /// </summary>
        void remote_Progress(object sender, LibGit2Sharp.ProgressEventArgs args)
        {
            if (args.Channel != Channel.SideBand) return;

            string message = System.Text.Encoding.ASCII.GetString(args.Data);

            long totalObjects = GetNumberFromString(message, '(', '/');
            long totalToCompress = GetNumberFromString(message, '/', ')');

            if (totalObjects == 0 || totalToCompress == 0) return;

            mCompressionPhase.SetStatus(totalObjects, totalToCompress);
        }

        /// <summary>
        /// Returns the number between the first begin character and the first end character, or 0
        /// when the text lacks "Compressing", lacks either character, or holds no parsable number
        /// there. For "Compressing objects: 50% (5/10)", the pair '(' and '/' yields 5 and the pair
        /// '/' and ')' yields 10.
        /// </summary>
        static long GetNumberFromString(string message, char begin, char end)
        {
            if (string.IsNullOrEmpty(message)) return 0;

            if (!message.Contains(COMPRESSING_KEY)) return 0;

            int beginIndex = message.IndexOf(begin);

            int endIndex = message.IndexOf(end);

            if (beginIndex == -1 || endIndex == -1 || beginIndex >= endIndex)
                return 0;

            string numberString = message.Substring(beginIndex + 1, endIndex - beginIndex - 1);

            if (!long.TryParse(numberString, out long number)) return 0;

            return number;
        }

        /// <summary>
        /// When the remote reports that no pack is needed, nothing is downloaded.
        /// </summary>
        void DownloadPackage()
        {
            if (!mRemote.NeedsPack) return;
            mRemote.Download(mDownloadFolder);
        }

        /// <summary>
        /// Returns the first *.idx entry, or null when the folder is missing or holds no index
        /// file; when an index is found, it waits one second before returning it.
        /// </summary>
        string GetDownloadedPackageIndexPath()
        {
            if (!Directory.Exists(mDownloadFolder)) return null;

            var files = Directory.GetFileSystemEntries(
                mDownloadFolder, INDEX_FILE_FILTER);

            if (files == null || files.Length == 0) return null;

            Thread.Sleep(1000);

            return files[0];
        }

        /// <summary>
        /// Wraps each SHA from the provider in an ObjectId and adds the elapsed milliseconds to the
        /// statistics.
        /// </summary>
        List<ObjectId> RequestCommits(object sender)
        {
            long startTime = System.Environment.TickCount;
            
            List<ObjectId> commits = new List<ObjectId>();
            List<string> latestSynchronized = mSyncProvider.GetLatestSynchronized(MAX_HAVE);

            foreach (string sha in latestSynchronized)
            {
                commits.Add(new ObjectId(sha));
            }

            RequestsCommitsInfo.TimeElapsed += System.Environment.TickCount - startTime;
            RequestsCommitsInfo.CallCount++;

            return commits;
        }

        /// <summary>
        /// Answers the remote's existence query by passing the object id's string form to the sync
        /// provider.
        /// </summary>
        public bool LookupRequest(object sender, ObjectId id)
        {
            long startTime = System.Environment.TickCount;
            bool bExists = mSyncProvider.Exists(id.ToString());
            LookupRequestInfo.TimeElapsed += System.Environment.TickCount - startTime;
            LookupRequestInfo.CallCount++;
            return bExists;
        }

        Remote mRemote;

        string mDownloadFolder;
        IForeignChangesetProvider mSyncProvider;

        StatusContainer mStatus;
        SyncPhase mCompressionPhase;

        const int MAX_HAVE = 10;

        const string COMPRESSING_KEY = "Compressing";
        const string INDEX_FILE_FILTER = "*.idx";
    }
}
