/*
 * Splits one branch's changesets into a head path and sub-branch paths, then groups the sub-branch
 * paths into containers. The constructor does all the work. It builds a BrExCsetTree from the
 * changesets and has ChangesetPathBuilder produce the head path and the sub-branch paths. Each
 * sub-branch path without a connection changeset gets one from the head path by timestamp.
 * ChangesetPathGrouper then builds and compresses the containers. The two getters only return the
 * stored results, substituting empty results for null.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerTree
{
    public class SubBranchBuilder
    {
        /// <summary>
        /// Throws ArgumentNullException for a null argument before any processing starts. Once the
        /// constructor returns, both getters are ready to use.
        /// </summary>
        public SubBranchBuilder(BrExBranch branch, List<BrExChangeset> changesetsOnBranch)
        {
            if (branch == null)
            {
                throw new ArgumentNullException("branch");
            }

            if (changesetsOnBranch == null)
            {
                throw new ArgumentNullException("changesetsOnBranch");
            }

            ProcessSubBranches(changesetsOnBranch);
        }

        /// <summary>
        /// Returns an empty list when the path builder found no head path.
        /// </summary>
        public List<BrExChangeset> GetChangesetsOnBranch()
        {
            if (mHeadPath == null)
                return new List<BrExChangeset>();
            return mHeadPath.GetChangesetList();
        }

        /// <summary>
        /// Returns the stored array itself, not a copy. When there were no sub-branch paths,
        /// containers were never built and a new empty array is returned.
        /// </summary>
        public SubBranchContainer[] GetSubBranchContainers()
        {
            if (mBranchContainers != null)
            {
                return mBranchContainers;
            }

            return new SubBranchContainer[0];
        }

        void ProcessSubBranches(List<BrExChangeset> changesets)
        {
            BrExCsetTree cSetTree = new BrExCsetTree(changesets);

            ChangesetPathBuilder changesetPathBuilder = new ChangesetPathBuilder(cSetTree);
            changesetPathBuilder.Build();
            mHeadPath = changesetPathBuilder.GetHeadPath();

            List<BrExChangesetPath> subBranchPaths = changesetPathBuilder.GetSubBranchPaths();
            // With no sub-branch paths, mBranchContainers stays null and GetSubBranchContainers
            // returns an empty array.
            if (subBranchPaths.Count == 0)
                return;

            List<BrExChangesetPath> resolvedSubBranches = new List<BrExChangesetPath>();
            foreach (BrExChangesetPath subBranchPath in subBranchPaths)
            {
                // A path that already has a connection changeset keeps it; only a missing one is
                // filled in from the head path.
                if (subBranchPath.ConnectionChangeset == null)
                {
                    subBranchPath.ConnectionChangeset =
                        SearchVirtualConnectionNode(mHeadPath, subBranchPath);
                }
                resolvedSubBranches.Add(subBranchPath);
            }

            CreateBranchContainers(cSetTree, resolvedSubBranches);
        }

        /// <summary>
        /// Walks the head path in list order and returns the last changeset whose timestamp is not
        /// later than the sub-branch root's, stopping at the first later one. For example, head
        /// timestamps 10, 20, 30 with a root at 25 give the changeset at 20, while a root at 5
        /// gives null.
        /// </summary>
        BrExChangeset SearchVirtualConnectionNode(BrExChangesetPath headPath, BrExChangesetPath path)
        {
            BrExChangeset result = null;

            foreach (BrExChangeset changesetOnPath in headPath.GetChangesetList())
            {
                if (changesetOnPath.TimeStamp > path.Root.TimeStamp)
                    return result;
                result = changesetOnPath;
            }

            return result;
        }

        /// <summary>
        /// The grouper starts from the head path and receives every sub-branch path before
        /// CompressLayout runs on the tree. The containers are read only after that compression.
        /// </summary>
        void CreateBranchContainers(BrExCsetTree tree,
            List<BrExChangesetPath> subBranchPaths)
        {
            ChangesetPathGrouper grouper = new ChangesetPathGrouper(mHeadPath);

            foreach (BrExChangesetPath path in subBranchPaths)
                grouper.Add(path);

            grouper.CompressLayout(tree);

            mBranchContainers = grouper.GetContainers();
        }

        BrExChangesetPath mHeadPath;
        SubBranchContainer[] mBranchContainers;
    }
}
