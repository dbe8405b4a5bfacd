/*
 * Narrows a branch explorer tree to the branches that explain a merge, and marks the changesets
 * involved. For each base changeset, BuildCustomBranchesHashSet collects the branches of the
 * source, the destination and the base. It adds every branch on a path found from the source and
 * from the destination to that base, plus the working branch. ApplyFilter then filters the tree to
 * those branches and flags the source, destination, bases and optional interval start. It also
 * adds an in-progress merge link from the source. Paths are found by a depth-first search that
 * steps from a changeset to its parent and to the sources of merge links into it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands.BranchExplorer.ExplorerData;
using static Codice.Client.BaseCommands.BranchExplorer.ExplorerData.BrExTreeBuilder.BrExFilter;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerTree
{
    public class ExplainMergeExplorerTreeFilter
    {
        public ExplainMergeExplorerTreeFilter(
            BrExTree brExTree,
            MergeType mergeType,
            Guid sourceChangeset,
            Guid destinationChangeset,
            Guid intervalIniChangeset,
            IList baseChangesets)
        {
            mBrExTree = brExTree;

            mMergeType = mergeType;
            mSourceChangeset = sourceChangeset;
            mDestinationChangeset = destinationChangeset;
            mIntervalIniChangeset = intervalIniChangeset;

            mBaseChangesets = baseChangesets;
        }

        public void ApplyFilter()
        {
            GuidSet customBranchGuids = BuildCustomBranchesHashSet();

            mBrExTree.FilterBranches(customBranchGuids.GetReadonly(), true);
            mBrExTree.SetChangesetAsMergeSource(mSourceChangeset);
            mBrExTree.SetChangesetAsMergeDestination(mDestinationChangeset);

            // Every base changeset is flagged, not only the first.
            foreach (Guid baseCset in mBaseChangesets)
                mBrExTree.SetChangesetAsMergeBase(baseCset);

            // An empty Guid means no interval start was given, so nothing is marked as relevant.
            if (mIntervalIniChangeset != Guid.Empty)
                mBrExTree.SetChangesetAsRelevant(mIntervalIniChangeset);

            mBrExTree.AddInProgressMergeLink(
                mSourceChangeset, mMergeType, mIntervalIniChangeset);
        }

        public GuidSet BuildCustomBranchesHashSet()
        {
            GuidSet branchGuids = new GuidSet();
            foreach (Guid baseGuid in mBaseChangesets)
                FillCustomBranchHasSet(baseGuid, branchGuids);

            BrExBranch wkBranch = GetWorkingBranch();
            if (wkBranch != null)
                branchGuids.Add(wkBranch.Guid);

            return branchGuids;
        }

        void FillCustomBranchHasSet(Guid baseCsetGuid, GuidSet branches)
        {
            BrExChangeset mergeSource = mBrExTree.GetCset(mSourceChangeset);
            BrExChangeset mergeDestination = mBrExTree.GetCset(mDestinationChangeset);
            BrExChangeset baseCset = mBrExTree.GetCset(baseCsetGuid);

            // If any of the three changesets is not in the tree, this base contributes no branches
            // at all, not even the source's or destination's.
            if (mergeSource == null || mergeDestination == null || baseCset == null)
                return;

            AddChangesetBranch(mergeSource, branches);
            AddChangesetBranch(mergeDestination, branches);
            AddChangesetBranch(baseCset, branches);

            // The search only follows parents and incoming merges, so it reaches the base only if
            // the base is an ancestor of the start changeset. A null result adds nothing.
            List<BrExChangeset> mergeSourcePath = FindWayFrom(mergeSource, baseCset);
            AddChangesetsBranches(mergeSourcePath, branches);
 
            List<BrExChangeset> dstPath = FindWayFrom(mergeDestination, baseCset);
            AddChangesetsBranches(dstPath, branches);
        }

        public List<BrExChangeset> FindWayFrom(BrExChangeset source, BrExChangeset destination)
        {
            // Each frame remembers which neighbour to try next, so the stack always holds the
            // current chain from the source to the changeset being examined.
            Stack<BrExFrame> path = new Stack<BrExFrame>();
            Dictionary<BrExChangeset, Object> visitedChangesets = new Dictionary<BrExChangeset, Object>();

            path.Push(new BrExFrame(source));
            if (source == destination)
                return ToExplorerChangesetList(path);

            while (path.Count > 0)
            {
                BrExFrame parent = path.Peek();

                // A changeset already visited is not expanded again; reaching it a second time
                // just backtracks. Example: source S has parent P and merge source M, which is the
                // destination, and P has no connections. S is visited and pushes P. P is a dead
                // end and is popped. S then pushes M, which matches, giving [M, S].
                if (!visitedChangesets.ContainsKey(parent.Changeset))
                {
                    visitedChangesets.Add(parent.Changeset, null);

                    if (parent.Changeset == destination)
                    {
                        return ToExplorerChangesetList(path);
                    }

                    if (TryPushNextConnectedCset(path, parent))
                    {
                        continue; 
                    }
                }

                // Backtracks by dropping the current frame and asking each frame below for its
                // next neighbour. Frames with no neighbours left are popped, until one pushes a
                // new frame or the stack empties and null is returned.
                path.Pop();
                
                // now that we are back to the parent, look for the next connected cset
                while (path.Count > 0) 
                {
                    parent = path.Peek();
                    if (TryPushNextConnectedCset(path, parent))
                    {
                        // we found a cset! move down one level, and drop out of the inner loop
                        break; 
                    }
                    else
                    {
                        path.Pop();
                    }
                }
            }
            return null;
        }

        bool TryPushNextConnectedCset(Stack<BrExFrame> path, BrExFrame currentFrame)
        {
            List<BrExChangeset> connectedCsets = GetConnectedCsets(currentFrame.Changeset);
            if (connectedCsets == null)
                return false;

            // The index advances before the push, so each neighbour of a frame is tried at most
            // once.
            if (connectedCsets.Count > currentFrame.CurrentConnectedNodeIndex)
            {
                BrExChangeset nextChangesetConnected = connectedCsets[
                    currentFrame.CurrentConnectedNodeIndex];

                currentFrame.CurrentConnectedNodeIndex++;
                path.Push(new BrExFrame(nextChangesetConnected));
                return true;
            }

            return false;
        }

        List<BrExChangeset> ToExplorerChangesetList(Stack<BrExFrame> path)
        {
            List<BrExChangeset> nodes = new List<BrExChangeset>();
            // Stack enumeration runs from top to bottom, so the list starts at the destination and
            // ends at the source.
            foreach (BrExFrame node in path)
            {
                nodes.Add(node.Changeset);
            }

            return nodes;
        }

        void AddChangesetsBranches(List<BrExChangeset> csets, GuidSet branches)
        {
            if (csets == null)
                return;

            foreach (BrExChangeset cset in csets)
                AddChangesetBranch(cset, branches);
        }

        void AddChangesetBranch(BrExChangeset changeset, GuidSet branches)
        {
            if (branches.Contains(changeset.BranchId))
                return;
            branches.Add(changeset.BranchId);
        }

        List<BrExChangeset> GetConnectedCsets(BrExChangeset cset)
        {
            // The parent, when there is one, is listed before the merge sources, so the search
            // tries the parent line first.
            List<BrExChangeset> connectedCsets = new List<BrExChangeset>();

            BrExChangeset parentCset = GetParentCset(cset);
            if (parentCset != null)
                connectedCsets.Add(parentCset);

            connectedCsets.AddRange(GetConnectedByMergeCsets(cset));
            return connectedCsets;
        }

        List<BrExChangeset> GetConnectedByMergeCsets(BrExChangeset cset)
        {
            List<BrExChangeset> result = new List<BrExChangeset>();

            // Only links of type Merge whose destination is this changeset count. Each call scans
            // every link in the tree.
            foreach (BrExLink link in mBrExTree.GetLinks())
            {
                if (link.MergeType != MergeType.Merge)
                    continue;

                if (link.DestinationChangeset.Guid != cset.Guid)
                    continue;

                result.Add(link.SourceChangeset);
            }
            return result;
        }

        BrExChangeset GetParentCset(BrExChangeset cset)
        {
            // An empty ParentId marks a changeset with no parent.
            if (cset.ParentId.Equals(Guid.Empty))
                return null;

            return mBrExTree.GetCset(cset.ParentId);
        }

        BrExBranch GetWorkingBranch()
        {
            // The checked-out changeset's branch comes first. Otherwise the first branch flagged
            // IsWorkspaceBranch is used, and null is returned when neither exists.
            BrExChangeset checkedOutCset = mBrExTree.GetCheckedoutChangeset();
            if (checkedOutCset != null)
            {
                return mBrExTree.GetBranch(checkedOutCset.BranchId);
            }

            foreach (BrExBranch brExBranch in mBrExTree.GetBranches())
            {
                if (brExBranch.IsWorkspaceBranch)
                {
                    return brExBranch;
                }
            }

            return null;
        }

        BrExTree mBrExTree;
        MergeType mMergeType;
        Guid mSourceChangeset;
        Guid mDestinationChangeset;
        Guid mIntervalIniChangeset;
        IList mBaseChangesets;
    }

    /// <summary>
    /// One step of the search in FindWayFrom: a changeset plus the index, starting at 0, of the
    /// next connected changeset to try.
    /// </summary>
    internal class BrExFrame
    {
        internal BrExFrame(BrExChangeset changeset)
        {
            mExplorerChangeset = changeset;
            mCurrentConntectedNodeIndex = 0;
        }

        internal BrExChangeset Changeset
        {
            get { return mExplorerChangeset; }
        }

        internal int CurrentConnectedNodeIndex
        {
            get { return mCurrentConntectedNodeIndex; }
            set { mCurrentConntectedNodeIndex = value; }
        }

        private BrExChangeset mExplorerChangeset;
        private int mCurrentConntectedNodeIndex;
    }
}
