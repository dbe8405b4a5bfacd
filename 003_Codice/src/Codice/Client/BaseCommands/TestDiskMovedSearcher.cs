/*
 * Wraps one DiskMovedSearcher chosen at construction, either a directory searcher or a file
 * searcher, and forwards ProcessMoved and GetMatches to it so callers outside the assembly can use
 * the internal types.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class TestDiskMovedSearcher
    {
        public TestDiskMovedSearcher(
            MovedMatchingOptions matchingOptions,
            IChangesContentDownloader downloader,
            ChangeTypes typesToSearch,
            bool bIsVfs,
            bool bTestDirectoriesSearcher)
        {
            // The directory searcher always gets bNeedDeleted true and does not use downloader;
            // the file searcher does not use typesToSearch.
            if (bTestDirectoriesSearcher)
            {
                mSearcherToTest = new DiskDirectoryMovedSearcher(
                    matchingOptions,
                    typesToSearch,
                    bIsVfs,
                    true);
            }
            else
            {
                mSearcherToTest = new DiskFileMovedSearcher(
                    matchingOptions,
                    bIsVfs,
                    downloader);
            }
        }

        public void ProcessMoved(IList<ChangeInfo> changes)
        {
            mSearcherToTest.ProcessMoved(changes);
        }

        public List<ChangeInfo> GetMatches(IList<ChangeInfo> changes)
        {
            return mSearcherToTest.GetMatches(changes);
        }

        readonly DiskMovedSearcher mSearcherToTest;
    }
}
