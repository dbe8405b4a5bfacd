/*
 * Keeps the server content of locally deleted text files in temporary files so that they can be
 * compared with private candidates. DownloadCandidatesForLvl queues each eligible candidate and
 * then downloads the whole batch at once. GetContent returns the temporary path for an entry, and
 * Clear deletes those files and empties the cache. The cache map, keyed by revision id and
 * repository, lasts across calls, so a revision is downloaded only once until Clear runs.
 */
using System.Collections.Generic;

using log4net;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    internal class ChangesContentDownloader : IChangesContentDownloader
    {
        /// <summary>
        /// Returns an empty string for any entry that was not downloaded, for example a binary file
        /// or one over the size limit. The entry must have RevInfo and RepositorySpec because
        /// GetKey reads both.
        /// </summary>
        public string GetContent(ChangeInfo removed)
        {
            string tmp;
            if (mDownloadedFiles.TryGetValue(GetKey(removed), out tmp))
                return tmp;
            return string.Empty;
        }

        public void Clear()
        {
            // The files are deleted before the map is cleared; the other way round would lose
            // their paths.
            RemovedDownloadedTmps(mDownloadedFiles);

            mDownloadedFiles.Clear();
        }

        public void DownloadCandidatesForLvl(IList<ChangeInfo> candidates, int lvl, long maxSizeToDownload)
        {
            // A limit of zero turns downloading off entirely, before any downloader is created.
            if (maxSizeToDownload == 0)
                return;

            FileDownloader fileDownloader = new FileDownloader(
                ClientConfig.Get().GetDownloadPoolSize(), false, true, null);

            IItemHandler itemHandler = null;
            string lastProcessedRepServer = null;

            foreach (ChangeInfo candidate in candidates)
            {
                if (!ChangeTypesOperator.AreAllSet(candidate.ChangeTypes, ChangeTypes.LocallyDeleted))
                    continue;

                if (candidate.DataType != EnumRevisionType.enTextFile)
                {
                    continue;
                }

                // Skipped when there is no revision, or when a checked-out revision has no parent,
                // since there is then no server content to fetch.
                if(candidate.RevInfo == null || candidate.RevInfo.CheckedOut && candidate.RevInfo.ParentId == -1)
                {
                    continue;
                }

                // A value of -1 means no best level has been recorded yet. Otherwise, candidates
                // whose best match is below this level are skipped. For example, BestLvlMatch 1
                // with lvl 2 is skipped, while BestLvlMatch 2 or 3 with lvl 2 goes on.
                if (candidate.BestLvlMatch != -1 && candidate.BestLvlMatch < lvl)
                {
                    continue;
                }

                // The key has the form "revId@repSpec" and uses ParentId for checked-out items, so
                // a checked-out file shares its key with its parent revision.
                string key = GetKey(candidate);
                if(mDownloadedFiles.ContainsKey(key))
                {
                    continue;
                }

                string destinationFilePath = BaseServices.GetTmpFilePathWithExtension(".txt");

                // The item handler is fetched again only when the server differs from the previous
                // candidate's server.
                if (candidate.RepositorySpec.Server != lastProcessedRepServer)
                {
                    itemHandler = CmConnection.Get().GetItemHandler(candidate.RepositorySpec.Server);
                    lastProcessedRepServer = candidate.RepositorySpec.Server;
                }

                // For a checked-out item, the parent revision is downloaded.
                RevisionInfo revInfo = candidate.RevInfo.CheckedOut ? GetParent(candidate.RevInfo, itemHandler) : candidate.RevInfo;

                if (revInfo == null)
                {
                    continue;
                }

                if (revInfo.Size > maxSizeToDownload)
                {
                    continue;
                }

                // This only queues the file; its path goes into the map now, but the content
                // arrives at DownloadAll.
                fileDownloader.Download(candidate.RepositorySpec.Server, revInfo.RepId, revInfo.Id, revInfo.Size, revInfo.Hash,
                    revInfo.Type, destinationFilePath, itemHandler);

                mDownloadedFiles.Add(key, destinationFilePath);
            }

            // Launch download from server
            fileDownloader.DownloadAll();
        }

        private RevisionInfo GetParent(RevisionInfo revInfo, IItemHandler itemHandler)
        {
            if (revInfo.ParentId == -1)
                return null;

            return itemHandler.GetRevisionInfo(revInfo.RepId, revInfo.ParentId);
        }


        private string GetKey(ChangeInfo change)
        {
            return string.Format("{0}@{1}", 
                change.RevInfo.CheckedOut ? change.RevInfo.ParentId : change.RevInfo.Id,
                change.RepositorySpec.ToString());
        }

        private void RemovedDownloadedTmps(Dictionary<string, string> downloadedCandidates)
        {
            foreach (string tmp in downloadedCandidates.Values)
                BaseServices.DeleteTmpFile(tmp);
        }

        /// <summary>
        /// Maps each revision key to the path of its downloaded temporary file.
        /// </summary>
        private Dictionary<string, string> mDownloadedFiles = new Dictionary<string, string>();
    }
}
