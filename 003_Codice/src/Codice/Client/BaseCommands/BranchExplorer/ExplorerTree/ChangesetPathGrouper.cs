/*
 * Groups sub-branch paths into containers whose time ranges do not overlap, so each container can
 * be laid out next to the head path on its own. Add puts a path into the first container whose
 * range holds the path's connection, root or leaf timestamp, widening that range, or opens a new
 * container. It then merges containers until no two overlap. CompressLayout runs a
 * ChangesetLayoutCompressor over each container together with the head path. GetContainers
 * attaches the grouped sub-branches, drops containers that have no changeset with a positive
 * sub-branch depth, and returns the rest ordered by start time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerTree
{
    internal class ChangesetPathGrouper
    {
        public ChangesetPathGrouper(BrExChangesetPath headPath)
        {
            mHeadPath = headPath;
        }

        internal void Add(BrExChangesetPath path)
        {
            AddPathToContainer(path);
            // Widening one container can make it overlap others, so merging runs after every
            // insertion.
            CombineContainers();
        }

        public void CompressLayout(BrExCsetTree tree)
        {
            foreach (List<BrExChangesetPath> pathList in mContainers.Values)
            {
                List<BrExChangesetPath> sortedPaths = GetSortedChangesetPathsWithhead(pathList);
                CompressContainer(sortedPaths);
            }
        }

        List<BrExChangesetPath> GetSortedChangesetPathsWithhead(List<BrExChangesetPath> pathList)
        {
            List<BrExChangesetPath> result = new List<BrExChangesetPath>();
            // The head path is added to every container's list before sorting and compressing.
            result.Add(mHeadPath);
            result.AddRange(pathList);
            result.Sort(new ChangesetPathDateComparer());

            return result;
        }

        void CompressContainer(List<BrExChangesetPath> sortedPathList)
        {
            ChangesetLayoutCompressor compressor = new ChangesetLayoutCompressor(sortedPathList);
            try
            {
                // Exceptions are logged and swallowed, so a failure in one container does not stop
                // the others from being compressed.
                compressor.CompressLayout();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error resolving compressing or compressing layout in brex: {0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        void AddPathToContainer(BrExChangesetPath path)
        {
            IComparer<BrExChangeset> comparer = new BrExChangesetDateComparer();
            foreach (SubBranchContainer container in mContainers.Keys)
            {
                // Only the first matching container gets the path. The merge step that follows
                // joins any containers that the widened range now overlaps.
                if (InsideDateRange(container, path))
                {
                    List<BrExChangesetPath> paths = mContainers[container];
                    paths.Add(path);

                    // Widens the range using BrExChangesetDateComparer. The start moves earlier if
                    // the path's starting changeset sorts before it, and the end moves later if
                    // the path's leaf sorts after it.
                    if (comparer.Compare(GetContainerIniChangeset(path), container.IniDateChangeset) < 0)
                    {
                        container.SetIniDate(GetContainerIniChangeset(path));
                    }

                    if (comparer.Compare(path.Leaf, container.EndDateChangeset) > 0)
                    {
                        container.SetEndDate(path.Leaf);
                    }

                    return;
                }
            }

            SubBranchContainer newContainer = SubBranchContainer.FromParams(
                GetContainerIniChangeset(path), path.Leaf);
            List<BrExChangesetPath> newPath = new List<BrExChangesetPath>();
            newPath.Add(path);
            mContainers[newContainer] = newPath;
        }

        BrExChangeset GetContainerIniChangeset(BrExChangesetPath path)
        {
            // A path's range starts at whichever of its connection changeset and root
            // GetSmallerChangeset returns.
            return path.GetSmallerChangeset(path.ConnectionChangeset, path.Root);
        }

        void CombineContainers()
        {
            OverlappedContainers overlappedContainers = GetNextOverlappedContainers();
            // Each pass merges one overlapping pair into container1 and removes container2. The
            // search then starts again from scratch, because a dictionary's key enumeration cannot
            // continue after a key has been removed.
            while (overlappedContainers != null)
            {
                List<BrExChangesetPath> list1Length = mContainers[overlappedContainers.container1];
                list1Length.AddRange(mContainers[overlappedContainers.container2]);
                // Keeps the earlier start: if container1 starts at 10:00 and container2 at 09:00,
                // container1's start becomes 09:00.
                if (overlappedContainers.container1.IniDateChangeset.TimeStamp >=
                    overlappedContainers.container2.IniDateChangeset.TimeStamp)
                {
                    overlappedContainers.container1.SetIniDate(overlappedContainers.container2.IniDateChangeset);
                }

                // Keeps the later end of the two in the same way.
                if (overlappedContainers.container2.EndDateChangeset.TimeStamp >=
                    overlappedContainers.container1.EndDateChangeset.TimeStamp)
                {
                    overlappedContainers.container1.SetEndDate(overlappedContainers.container2.EndDateChangeset);
                }

                mContainers.Remove(overlappedContainers.container2);
                overlappedContainers = GetNextOverlappedContainers();
            }
        }

        OverlappedContainers GetNextOverlappedContainers()
        {
            // Every ordered pair is tried, so a container2 that fully encloses container1 is still
            // found when the roles are swapped.
            foreach (SubBranchContainer container1 in mContainers.Keys)
            {
                foreach (SubBranchContainer container2 in mContainers.Keys)
                {
                    if (container1 == container2)
                        continue;

                    if (InsideDateRange(container2.IniDateChangeset.TimeStamp,
                        container1.IniDateChangeset.TimeStamp, 
                        container1.EndDateChangeset.TimeStamp) ||
                        InsideDateRange(container2.EndDateChangeset.TimeStamp,
                        container1.IniDateChangeset.TimeStamp, 
                        container1.EndDateChangeset.TimeStamp))
                    {
                        return new OverlappedContainers(container1, container2);
                    }
                }
            }

            return null;
        }

        bool InsideDateRange(SubBranchContainer container, BrExChangesetPath path)
        {
            // A path matches when its connection changeset, root or leaf falls inside the range. A
            // null connection changeset, as on a path that starts at a root, is turned into false
            // by the overload below.
            if (InsideDateRange(path.ConnectionChangeset, container))
                return true;

            if (InsideDateRange(path.Root, container))
                return true;

            if (InsideDateRange(path.Leaf, container))
                return true;

            return false;
        }

        bool InsideDateRange(BrExChangeset csetToCheck, SubBranchContainer container)
        {
            if (csetToCheck == null)
                return false;

            return InsideDateRange(csetToCheck.TimeStamp, container.IniDateChangeset.TimeStamp,
                container.EndDateChangeset.TimeStamp);
        }

        bool InsideDateRange(DateTime dateToCheck, DateTime start, DateTime end)
        {
            // Both bounds are inclusive, so a timestamp equal to the start or the end counts as
            // inside.
            if (dateToCheck >= start && dateToCheck <= end)
                return true;

            return false;
        }

        internal SubBranchContainer[] GetContainers()
        {
            // Sub-branch lists are rebuilt from the grouped paths on every call and given to the
            // containers as read-only wrappers.
            foreach (SubBranchContainer container in mContainers.Keys)
            {
                container.SetSubBranches(GenerateSubBranches(
                    mContainers[container]).AsReadOnly());
            }

            List<SubBranchContainer> containers = new List<SubBranchContainer>(mContainers.Keys.Count);
            foreach (SubBranchContainer container in mContainers.Keys)
            {
                if (!IsValidContainer(container))
                    continue;

                containers.Add(container);
            }

            // Containers are returned ordered by the timestamp of their start changeset.
            containers.Sort(new SubBranchContainerComparer());

            return containers.ToArray();
        }

        /// <summary>
        /// Keeps a container only if at least one of its changesets has a SubBranchDepth above
        /// zero; a container with no changesets is dropped.
        /// </summary>
        bool IsValidContainer(SubBranchContainer container)
        {
            foreach (BrExSubbranch subBranch in container.SubBranches)
            {
                foreach (BrExChangeset cset in subBranch.Changesets)
                {
                    if (cset.SubBranchDepth > 0)
                        return true;
                }
            }
            return false;
        }

        List<BrExSubbranch> GenerateSubBranches(List<BrExChangesetPath> paths)
        {
            List<BrExSubbranch> subBranches = new List<BrExSubbranch>(paths.Count);
            foreach (BrExChangesetPath path in paths)
            {
                BrExSubbranch subBranch = BrExSubbranch.FromParams(path.GetChangesetList());
                subBranches.Add(subBranch);
            }
            return subBranches;
        }

        BrExChangesetPath mHeadPath;
        /// <summary>
        /// Maps each container to the paths it holds. The keys' date ranges are changed in place
        /// while they stay in the dictionary.
        /// </summary>
        Dictionary<
            SubBranchContainer, 
            List<BrExChangesetPath>> mContainers = new Dictionary<
            SubBranchContainer, 
            List<BrExChangesetPath>>();

        static readonly ILog mLog = LogManager.GetLogger("ChangesetPathGrouper");
    }

    /// <summary>
    /// The pair found by GetNextOverlappedContainers; container1 absorbs container2.
    /// </summary>
    internal class OverlappedContainers
    {
        public SubBranchContainer container1;
        public SubBranchContainer container2;

        public OverlappedContainers(SubBranchContainer c1, SubBranchContainer c2)
        {
            container1 = c1;
            container2 = c2;
        }
    }

    internal class SubBranchContainerComparer : IComparer<SubBranchContainer>
    {
        public int Compare(SubBranchContainer x, SubBranchContainer y)
        {
            return DateTime.Compare(x.IniDateChangeset.TimeStamp, y.IniDateChangeset.TimeStamp);
        }
    }
}
