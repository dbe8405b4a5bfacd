/*
 * Supplies the size and diff-comparable content of deleted changes to the text similarity
 * calculator. Content comes from the downloader as a file path, and the comparable built from it
 * is kept in an LRU cache keyed by that path, so later comparisons against the same deleted file
 * reuse it.
 */
using Codice.CM.Client.Differences;
using Codice.Client.Common.EventTracking;
using Codice.Client.BaseCommands.Upload;

namespace Codice.Client.BaseCommands
{
    internal class DeletedChangedDiffContentInfoProvider :
        FileSimilarityCalculator.ITxtContentInfoProvider<ChangeInfo>
    {
        internal DeletedChangedDiffContentInfoProvider(
            IChangesContentDownloader downloader,
            SimilarityMatcherTxtDiffComparableBuilder diffComparableBuilder)
        {
            mDownloader = downloader;
            mDiffComparableBuilder = diffComparableBuilder;
            // Per the inline comment, the first argument is a file-size threshold of 102400 bytes;
            // the second is 10485760 bytes.
            mDeletedTextFileCache = new CandidateTextFileLruCache(
                1024 * 100, //>= file size to be cache
                10 * 1024 * 1024);
        }

        public long GetSize(ChangeInfo deletedInfo)
        {
            // The size comes from the workspace local info of the deleted change, not from the
            // downloaded copy.
            return deletedInfo.WkLocalInfo.Size;
        }

        public IDiffComparable GetDiffComparable(ChangeInfo deletedInfo)
        {
            string modCopyFile = mDownloader.GetContent(deletedInfo);

            IFileDiffComparable deletedTextFile;

            if (mDeletedTextFileCache.TryGetTextFile(
                modCopyFile, out deletedTextFile))
                return deletedTextFile;

            deletedTextFile = mDiffComparableBuilder.BuildDiffComparable(modCopyFile);

            mDeletedTextFileCache.SetTextFile(modCopyFile, deletedTextFile);
            return deletedTextFile;
        }

        IChangesContentDownloader mDownloader;

        CandidateTextFileLruCache mDeletedTextFileCache;
        SimilarityMatcherTxtDiffComparableBuilder mDiffComparableBuilder;
    }
}
