/*
 * A test double of MergesChangesReader that uses no workspace tree and takes no lock; it hands out
 * a supplied loaded checker and releases nothing.
 */
using System.Collections.Generic;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    public class TestingMergesChangesReader : MergesChangesReader
    {
        /// <summary>
        /// Passing null as the tree works only because both overrides avoid using it.
        /// </summary>
        public TestingMergesChangesReader(
            List<MergeChangesInfo> mergesChangesInfo,
            ILoadedChecker loadedChecker)
            : base(null, mergesChangesInfo)
        {
            mLoadedChecker = loadedChecker;
        }

        protected override ILoadedChecker AcquireLoadedChecker()
        {
            return mLoadedChecker;
        }

        protected override void ReleaseLoadedChecker(ILoadedChecker loadedChecker)
        {
        }

        ILoadedChecker mLoadedChecker;
    }
}
