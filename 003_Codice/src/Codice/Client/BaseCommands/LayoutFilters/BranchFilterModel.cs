/*
 * Turns branches from several sources into selectable list-filter entries. Each ToModel overload
 * drops repeated branches, keeping the first seen, and marks the entry matching the working branch
 * as current. Entries from branch-explorer data carry a creation date, while entries built from
 * BranchInfo carry only the date of an optional changeset. Sorting uses whichever of those dates
 * both entries have.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.BranchExplorer;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.LayoutFilters
{
    public class BranchFilterModel : IListFilterModel<BranchFilterModel>, System.IComparable, System.IEquatable<BranchFilterModel>
    {
        public System.Guid Guid { get; private set; }
        public long BranchId { get; set; }
        public string FullName { get; private set; }
        public string DisplayName { get; set; }
        public bool IsSelected { get; set; }
        public bool IsCurrent { get; private set; }
        public System.DateTime? InitDate = null;
        public System.DateTime? LastChangesetDate = null;

        void IListFilterModel<BranchFilterModel>.UpdateCurrent(BranchFilterModel newCurrent)
        {
            if(newCurrent == null)
            {
                IsCurrent = false;
                return;
            }

            // Current is decided by Guid alone, so two entries with the same Guid are both
            // current.
            IsCurrent = newCurrent.Guid == this.Guid;
        }

        /// <summary>
        /// The arguments are compared as (other, this), so later dates sort first; for example, an
        /// entry created on day 5 comes before one created on day 1.
        /// </summary>
        int System.IComparable.CompareTo(object obj)
        {
            if (!(obj is BranchFilterModel tField))
                return 0;

            // Creation dates win when both entries have them; otherwise last-changeset dates are
            // used, and if neither pair is complete the entries are treated as equal.
            if (tField.InitDate != null && this.InitDate != null)
                return System.DateTime.Compare(tField.InitDate.Value, this.InitDate.Value);

            if (tField.LastChangesetDate != null && this.LastChangesetDate != null)
                return System.DateTime.Compare(tField.LastChangesetDate.Value, this.LastChangesetDate.Value);

            return 0;
        }

        bool System.IEquatable<BranchFilterModel>.Equals(BranchFilterModel other)
        {
            // The == operator is not overloaded in this class, so this is reference equality, not
            // a comparison of Guid or id.
            return this == other;
        }

        /// <summary>
        /// Repeats are detected by Guid and skipped; the working branch's Guid falls back to
        /// Guid.Empty when there is none, so no branch with a real Guid is marked current.
        /// </summary>
        public static List<BranchFilterModel> ToModel(
            List<BrExBranch> branches, BranchInfo workingBranch)
        {
            List<BranchFilterModel> result = new List<BranchFilterModel>();
            // using GUID to compare equality seems sufficient,
            // no need to compare branch name
            HashSet<System.Guid> indexedGuids = new HashSet<System.Guid>();

            foreach (BrExBranch branch in branches)
            {
                if (indexedGuids.Contains(branch.Guid))
                    continue;

                System.Guid workingBranchId = workingBranch == null ? System.Guid.Empty : workingBranch.GUID;

                result.Add(new BranchFilterModel
                    (
                    branch.FullName,
                    branch.Name,
                    branch.Guid,
                    branch.Id,
                    workingBranchId == branch.Guid,
                    initDate: branch.InitDate,
                    lastChangesetDate: null
                    ));

                indexedGuids.Add(branch.Guid);
            }

            return result;
        }

        /// <summary>
        /// Repeats are detected by BranchId, and each entry gets the changeset stored for its key
        /// as its last-changeset date.
        /// </summary>
        public static List<BranchFilterModel> ToModel(
            Dictionary<BranchInfo, ChangesetInfo> branchesAndChangesets,
            BranchInfo workingBranch)
        {
            List<BranchFilterModel> result = new List<BranchFilterModel>();
            HashSet<long> indexedGuids = new HashSet<long>();

            foreach (BranchInfo branchInfo in branchesAndChangesets.Keys)
            {
                if (indexedGuids.Contains(branchInfo.BranchId))
                    continue;

                result.Add(ToModel(
                        branchInfo, branchesAndChangesets[branchInfo], workingBranch));

                indexedGuids.Add(branchInfo.BranchId);
            }

            return result;
        }

        public static List<BranchFilterModel> ToModel(
            List<BranchInfo> branches, BranchInfo workingBranch)
        {
            List<BranchFilterModel> result = new List<BranchFilterModel>();
            HashSet<long> indexedBranchIds = new HashSet<long>();

            foreach (BranchInfo branchInfo in branches)
            {
                if (indexedBranchIds.Contains(branchInfo.BranchId))
                    continue;

                result.Add(ToModel(
                        branchInfo, null, workingBranch));

                indexedBranchIds.Add(branchInfo.BranchId);
            }

            return result;
        }

        public static BranchFilterModel ToModel(BranchInfo branchInfo)
        {
            return ToModel(branchInfo, null, null);
        }

        /// <summary>
        /// Returns null for a null branch. InitDate is always left null here, so entries built by
        /// this path sort only by last-changeset date.
        /// </summary>
        public static BranchFilterModel ToModel(
            BranchInfo branchInfo,
            ChangesetInfo changesetInfo,
            BranchInfo workingBranch)
        {
            if (branchInfo == null)
                return null;

            string fullName = branchInfo.BranchName;
            string displayName = ReduceBranchName(branchInfo.BranchName);
            System.Guid guid = branchInfo.GUID;
            long branchId = branchInfo.BranchId;
            bool isCurrent = IsWorkingBranch(branchInfo, workingBranch);
            System.DateTime? initDate = null;
            System.DateTime? lastChangesetDate = null;

            if (changesetInfo != null)
                lastChangesetDate = changesetInfo.LocalTimeStamp;

            return new BranchFilterModel(fullName, displayName, guid, branchId, isCurrent, initDate, lastChangesetDate);
        }

        static bool IsWorkingBranch(BranchInfo branchInfo, BranchInfo workingBranch)
        {
            if (branchInfo == null || workingBranch == null)
                return false;

            // An empty Guid on either side is not trusted as a match, so the check falls back to
            // comparing BranchId.
            if (branchInfo.GUID != System.Guid.Empty
                && workingBranch.GUID != System.Guid.Empty
                && workingBranch.GUID == branchInfo.GUID)
                return true;

            if (workingBranch.BranchId == branchInfo.BranchId)
                return true;

            return false;
        }

        internal BranchFilterModel()
        {
            IsSelected = true;
        }

        internal BranchFilterModel(
            string fullBranchName, string reducedBranchName,
            System.Guid guid, long branchId,
            bool isWorkingBranch, System.DateTime? initDate, System.DateTime? lastChangesetDate)
        {
            IsSelected = true;
            FullName = fullBranchName;
            DisplayName = reducedBranchName;
            Guid = guid;
            BranchId = branchId;
            IsCurrent = isWorkingBranch;
            InitDate = initDate;
            LastChangesetDate = lastChangesetDate;
        }

        /// <summary>
        /// Shows only the last path segment when there are several; for example "/main/task1"
        /// splits into "main" and "task1" and gives "task1", while "/main" has one segment and is
        /// returned unchanged.
        /// </summary>
        static string ReduceBranchName(string branchName)
        {
            if (string.IsNullOrEmpty(branchName))
                return branchName;

            string[] tokens = branchName.Split(
                new char[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Length > 1)
                return tokens[tokens.Length - 1];

            return branchName;
        }
    }
}
