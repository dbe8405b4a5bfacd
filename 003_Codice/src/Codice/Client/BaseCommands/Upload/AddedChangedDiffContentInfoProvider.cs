/*
 * Supplies the similarity calculator with the size and diff-comparable content of changed files.
 * Comparables are built from the file path and kept in an LRU cache keyed by path. Comparables
 * over 100 KB are never cached, and the cache holds at most 10 MB in all.
 */
using Codice.CM.Client.Differences;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.BaseCommands.Upload
{
    internal class AddedChangedDiffContentInfoProvider
        : FileSimilarityCalculator.ITxtContentInfoProvider<ChangeInfo>
    {
        internal AddedChangedDiffContentInfoProvider(
            SimilarityMatcherTxtDiffComparableBuilder diffComparableBuilder)
        {
            mDiffComparableBuilder = diffComparableBuilder;
            mCache = new CandidateTextFileLruCache(MAX_ALLOWED_SIZE, MAX_TOTAL_CACHE_SIZE);
        }

        public long GetSize(ChangeInfo addedInfo)
        {
            // The size comes from the local file info, not from the built comparable.
            return addedInfo.LocalInfo.Size;
        }

        public IDiffComparable GetDiffComparable(ChangeInfo addedInfo)
        {
            IFileDiffComparable diffComparable;

            // A hit avoids rebuilding the comparable from disk and marks the path as most recently
            // used.
            if (mCache.TryGetTextFile(addedInfo.Path, out diffComparable))
                return diffComparable;

            diffComparable = mDiffComparableBuilder.BuildDiffComparable(addedInfo.Path);

            mCache.SetTextFile(addedInfo.Path, diffComparable);
            return diffComparable;
        }

        CandidateTextFileLruCache mCache;
        SimilarityMatcherTxtDiffComparableBuilder mDiffComparableBuilder;

        /// <summary>
        /// 100 KB per item and 10 MB in total, as sizes in bytes.
        /// </summary>
        const int MAX_ALLOWED_SIZE = 100 * 1024;
        const int MAX_TOTAL_CACHE_SIZE = 10 * 1024 * 1024;
    }
}
