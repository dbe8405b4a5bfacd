/*
 * Supplies size and comparable content for a deleted node, keeping a single comparable at a time.
 * The first GetDiffComparable call downloads the deleted revision and builds the comparable. Later
 * calls return that same object whatever node they pass, until ResetDiffComparable clears it.
 * Callers must reset before moving to a different deleted node.
 */
using Codice.Client.Commands.Tree;
using Codice.CM.Client.Differences;
using Codice.Client.BaseCommands.Sync.Pull.Data;


namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal class DeletedTxtDiffContentProvider
        : FileSimilarityCalculator.ITxtContentInfoProvider<TreeChangedNode>
    {
        internal DeletedTxtDiffContentProvider(
            IPlasticCachedDownloader deletedContentdownloader,
            SimilarityMatcherTxtDiffComparableBuilder diffComparableBuilder)
        {
            mDiffComparableBuilder = diffComparableBuilder;
            mDeletedContentdownloader = deletedContentdownloader;
        }

        public long GetSize(TreeChangedNode deleted)
        {
            return deleted.RevInfo.Size;
        }

        public IDiffComparable GetDiffComparable(TreeChangedNode deleted)
        {
            // The cache ignores the argument: it holds the comparable of whichever deleted node
            // was asked for first since the last reset.
            if (mDiffComparable == null)
            {
                var deletedData = mDeletedContentdownloader.GetDataDiskPath(deleted.RevInfo);
                // The path is requested before DownloadAll, and the content is on disk only after
                // that call, so the build must come last.
                mDeletedContentdownloader.DownloadAll();
                mDiffComparable = mDiffComparableBuilder.BuildDiffComparable(deletedData);
            }

            return mDiffComparable;
        }

        internal void ResetDiffComparable()
        {
            mDiffComparable = null;
        }

        IDiffComparable mDiffComparable;
        readonly SimilarityMatcherTxtDiffComparableBuilder mDiffComparableBuilder;
        readonly IPlasticCachedDownloader mDeletedContentdownloader;
    }
}
