/*
 * Supplies size and diff-comparable content for added nodes to the text similarity calculation. An
 * added node's content is either new data already on disk, or a reused Plastic revision fetched
 * through the cached downloader. DownloadAllReusedRevisionData asks the downloader for the disk
 * path of every reused revision among the candidates, then calls DownloadAll once.
 * GetDiffComparable later resolves a node's disk path and builds its comparable, keeping it in a
 * bounded LRU cache keyed by that path.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Client.Differences;
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.BaseCommands.Upload;


namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal class AddedTxtDiffContentProvider
        : FileSimilarityCalculator.ITxtContentInfoProvider<TreeChangedNode>
    {
        internal AddedTxtDiffContentProvider(
            IPlasticCachedDownloader reusedRevisionContentdownloader,
            SimilarityMatcherTxtDiffComparableBuilder diffComparableBuilder)
        {
            mReusedRevisionContentdownloader = reusedRevisionContentdownloader;
            mDiffComparableBuilder = diffComparableBuilder;
        }

        public long GetSize(TreeChangedNode added)
        {
            // Size comes from the checkin data, not from RevInfo, because an added node's content
            // is described by what will be checked in.
            return added.CheckinData.Size;
        }

        public IDiffComparable GetDiffComparable(TreeChangedNode added)
        {
            string addedData = GetAddedData(added);

            IFileDiffComparable diffComparable;
            // The cache key is the disk path, so added nodes that resolve to the same file share
            // one comparable instead of rebuilding it.
            if (mAddedDiffComparableCache.TryGetTextFile(addedData, out diffComparable))
                return diffComparable;

            diffComparable = mDiffComparableBuilder.BuildDiffComparable(addedData);

            mAddedDiffComparableCache.SetTextFile(addedData, diffComparable);

            return diffComparable;
        }

        internal void DownloadAllReusedRevisionData(IList<TreeChangedNode> addedCandidates)
        {
            foreach (TreeChangedNode addedChg in addedCandidates)
            {
                // Only reused-revision nodes need a download; nodes with new data already have a
                // disk path.
                if (!(addedChg.CheckinData is GitPullerReusedRevisionCheckinData))
                    continue;

                mReusedRevisionContentdownloader.GetDataDiskPath(
                    ((GitPullerReusedRevisionCheckinData)addedChg.CheckinData).ReusedRevision);
            }

            mReusedRevisionContentdownloader.DownloadAll();
        }

        string GetAddedData(TreeChangedNode added)
        {
            // Any checkin data that is not new data is cast as reused-revision data; another type
            // would make the cast throw InvalidCastException.
            if (added.CheckinData is GitPullerNewDataCheckinData)
                return ((GitPullerNewDataCheckinData)added.CheckinData).DiskPath;

            GitPullerReusedRevisionCheckinData checkinData =
                (GitPullerReusedRevisionCheckinData)added.CheckinData;

            return mReusedRevisionContentdownloader.GetDataDiskPath(
                checkinData.ReusedRevision);
        }

        readonly CandidateTextFileLruCache mAddedDiffComparableCache =
            new CandidateTextFileLruCache(51200, 10485760);
        readonly SimilarityMatcherTxtDiffComparableBuilder mDiffComparableBuilder;
        readonly IPlasticCachedDownloader mReusedRevisionContentdownloader;
    }
}
