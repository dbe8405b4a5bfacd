/*
 * Decides whether a path must be locked when it is checked out during a merge, based on the
 * repository's lock rule. Build produces an instance without a filter when there is no rule or
 * when the working branch is excluded, and NeedsLock then returns false for every path. Otherwise
 * a filter built from the rule's patterns answers.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Lock;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    public class CheckLockMergeFileConflicts
    {
        /// <summary>
        /// A null filter means that no path needs a lock.
        /// </summary>
        LockedFilesFilter mFilter = null;

        internal static CheckLockMergeFileConflicts Build(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            IWorkspaceTreeHandler treeHandler,
            IItemHandler itemHandler)
        {
            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().
                GetRepInfo(mount.RepSpec);
            LockRule rule = itemHandler.GetLockRule(repInfo.Name);

            if (rule == null)
                return new CheckLockMergeFileConflicts(null);

            BranchInfo branch = treeHandler.GetWorkingBranch(wkInfo, mount);
            // A working branch excluded by the rule disables locking in the same way as having no
            // rule at all.
            if (LockExcludeBranches.IsExcludedBranch(branch, rule)) {
                return new CheckLockMergeFileConflicts(null);
            }

            return new CheckLockMergeFileConflicts(new LockedFilesFilter(rule.Rules));
        }

        CheckLockMergeFileConflicts(LockedFilesFilter filter)
        {
            mFilter = filter;
        }

        /// <summary>
        /// The path is tested exactly as given against the rule's filter.
        /// </summary>
        internal bool NeedsLock(string cmPath)
        {
            if (mFilter == null)
                return false;

            return mFilter.IsLockable(cmPath);
        }
    }
}
