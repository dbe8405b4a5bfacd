/*
 * Finds files deleted from disk that reappear elsewhere, as a DiskMovedSearcher over non-directory
 * changes. An exact-content matcher always runs first. When AllowedChangesPerUnit is nonzero, a
 * similarity matcher and a binary name matcher follow, and the similarity matcher's download time
 * is exposed. The downloader is cleared after every ProcessMoved run, even when it throws.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    internal class DiskFileMovedSearcher : DiskMovedSearcher
    {
        internal DiskFileMovedSearcher(
            MovedMatchingOptions matchingOptions,
            bool bIsVfs,
            IChangesContentDownloader downloader)
        {
            mDownloader = downloader;

            mOrderedMatchers = new List<ChangesMatcher>();
            mOrderedMatchers.Add(new FileChangesExactMatcher(bIsVfs, matchingOptions.bPreferSameNameMatch));

            // With zero allowed changes only the exact matcher is kept, and
            // mFileChangesChangedMatcher stays null, which GetTimeSpentDownloadingMatchCandidates
            // reports as 0.
            if (matchingOptions.AllowedChangesPerUnit == 0)
                return;

            mFileChangesChangedMatcher = new FileChangesChangedMatcher(
                matchingOptions,
                mDownloader);

            mOrderedMatchers.Add(mFileChangesChangedMatcher);
            mOrderedMatchers.Add(new BinaryFileChangesNameMatcher());
        }

        internal int GetTimeSpentDownloadingMatchCandidates()
        {
            return mFileChangesChangedMatcher != null ?
                mFileChangesChangedMatcher.GetTimeSpentDownloadingMatchCandidates() :
                0;
        }

        internal override void ProcessMoved(IList<ChangeInfo> changes)
        {
            try
            {
                base.ProcessMoved(changes);
            }
            finally
            {
                // Placed in finally so the downloader is reset whether or not base.ProcessMoved
                // throws.
                mDownloader.Clear();
            }
        }

        protected override bool IsValidSource(ChangeInfo change)
        {
            return change.RevInfo.Type != EnumRevisionType.enDirectory;
        }

        readonly FileChangesChangedMatcher mFileChangesChangedMatcher;

        readonly IChangesContentDownloader mDownloader;
    }
}
