/*
 * Holds a named set of branch GUIDs used to filter branch lists. The GUIDs are kept both as an
 * ordered list and as a hash set for quick lookups, along with an optional GUID-to-name map for
 * display. Names come from the constructor or later from UpdateBranchNames, which only fills
 * entries for GUIDs already in the filter; GetTooltipText reads that map in list order. Serialize
 * and Deserialize round-trip the filter name and GUIDs as one space-separated string. AreEqual and
 * the IEquatable implementation compare filters by name and GUID membership, ignoring order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.Client.BaseCommands.BranchExplorer;

namespace Codice.Client.BaseCommands.LayoutFilters
{
    public class BranchFilter : IListFilter<BranchFilterModel>, IFilter, IEquatable<IListFilter<BranchFilterModel>>
    {
        public string FilterName
        {
            get { return mFilterName; }
            set { mFilterName = value; }
        }

        public List<Guid> BranchIds
        {
            get { return mBranchIds; }
        }

        /// <summary>
        /// Same GUIDs as BranchIds, built once in the constructor; Contains and AreEqual use it for
        /// constant-time lookups.
        /// </summary>
        public HashSet<Guid> IndexedBranchIds
        {
            get { return mIndexedIds; }
        }

        public bool Contains(Guid id)
        {
            return mIndexedIds.Contains(id);
        }

        /// <summary>
        /// Maps the filter's GUIDs to the numeric BranchId of each matching BranchInfo, keeping the
        /// input order. Branches outside the filter are dropped, and a null list gives null rather
        /// than an empty list.
        /// </summary>
        public List<long> GetBranchIds(List<BranchInfo> branchInfos)
        {
            if (branchInfos == null)
                return null;
            return branchInfos.Where(branch => Contains(branch.GUID)).Select(branch => branch.BranchId).ToList();
        }

        /// <summary>
        /// Records display names only for branches already in the filter; other branches are
        /// ignored and an existing name for the same GUID is overwritten. This overload stores
        /// FullName, while the BranchInfo overload below stores Name.
        /// </summary>
        public void UpdateBranchNames(List<BrExBranch> branches)
        {
            foreach (BrExBranch branch in branches)
            {
                if (mIndexedIds.Contains(branch.Guid))
                {
                    mBranchNames[branch.Guid] = branch.FullName;
                }
            }
        }

        public void UpdateBranchNames(List<BranchInfo> branches)
        {
            foreach (BranchInfo branch in branches)
            {
                if (mIndexedIds.Contains(branch.GUID))
                {
                    mBranchNames[branch.GUID] = branch.Name;
                }
            }
        }

        public BranchFilter() { }

        public BranchFilter(List<Guid> branchIds, string filterName) : this(branchIds, null, filterName) { }

        /// <summary>
        /// The names list is optional, but when given it must pair with branchIds by position, so
        /// unequal counts throw before any field is set.
        /// </summary>
        public BranchFilter(List<Guid> branchIds, List<string> branchNames, string filterName)
        {
            if (branchNames != null && branchIds.Count != branchNames.Count)
                throw new ArgumentException("branchIds.Count != branchNames.Count");

            // The caller's list reference is kept as is, so its order drives the tooltip and
            // serialization.
            mBranchIds = branchIds;
            mIndexedIds = new HashSet<Guid>(branchIds);
            mBranchNames = new Dictionary<Guid, string>();
            InitBranchNames(branchIds, branchNames);
            mFilterName = filterName;
        }

        /// <summary>
        /// Lists up to 15 branch names, one per line, in BranchIds order, and returns null for an
        /// empty filter. GUIDs with no known name are skipped but still count toward the 15. For
        /// example, with 20 GUIDs all named, names 1 to 15 are each followed by a newline (since i
        /// stays below 19), and then "..." is appended.
        /// </summary>
        public string GetTooltipText()
        {
            if (mBranchIds.Count == 0)
                return null;

            const int MAX_ITEMS = 15;

            var tooltipBuilder = new System.Text.StringBuilder();
            int length = Math.Min(MAX_ITEMS, mBranchIds.Count);

            for (int i = 0; i < length; i++)
            {
                string branchName;

                if (!mBranchNames.TryGetValue(mBranchIds[i], out branchName))
                    continue;

                tooltipBuilder.Append(branchName);
                // The newline test uses the full count rather than the capped length, so the last
                // shown name keeps its newline when items were cut off, putting "..." on its own
                // line; with exactly 15 ids the last name gets no newline.
                if (i < mBranchIds.Count - 1) tooltipBuilder.Append(Environment.NewLine);
            }

            if (mBranchIds.Count > MAX_ITEMS)
            {
                tooltipBuilder.Append("...");
            }

            return tooltipBuilder.ToString();
        }

        /// <summary>
        /// Produces the escaped name, a space, and then each GUID followed by a space. A null
        /// filter gives an empty string, which Deserialize turns back into null.
        /// </summary>
        public static string Serialize(BranchFilter branchFilter)
        {
            if (branchFilter == null)
                return string.Empty;

            return string.Format(
                "{0} {1}",
                Escape(branchFilter.FilterName),
                SerializeBranchIds(branchFilter.BranchIds));
        }

        public static BranchFilter Deserialize(string serializedBranchFilter)
        {
            if (string.IsNullOrEmpty(serializedBranchFilter))
                return null;

            string[] serializedBranchFilterParameters =
                serializedBranchFilter.Split(' ');
                
            // Escape turned spaces in the name into %20, so the whole name stays in the first
            // part.
            string name = Unescape(serializedBranchFilterParameters[0]);
            List<Guid> objIds = new List<Guid>();

            // Serialize leaves a trailing space, so "My%20filter g1 g2 " splits into the name, g1,
            // g2 and an empty string; the loop stops one before the end to skip that empty piece.
            // Any other part that is not a valid GUID makes the Guid constructor throw.
            for (int i = 1; i < serializedBranchFilterParameters.Length - 1; i++)
            {
                objIds.Add(new Guid(serializedBranchFilterParameters[i]));
            }

            return new BranchFilter(objIds, name);
        }

        /// <summary>
        /// Two nulls are equal and one null is not. Otherwise filters match when names are equal,
        /// GUID counts agree and every GUID of x is in y's set; list order does not matter.
        /// </summary>
        public static bool AreEqual(BranchFilter x, BranchFilter y)
        {
            if (x == null || y == null) return x == y;
            if (x.FilterName != y.FilterName) return false;
            if (x.BranchIds.Count != y.BranchIds.Count) return false;

            foreach (Guid guid in x.BranchIds)
            {
                if (!y.IndexedBranchIds.Contains(guid)) return false;
            }

            return true;
        }

        bool IListFilter<BranchFilterModel>.Contains(BranchFilterModel model)
        {
            return Contains(model.Guid);
        }

        /// <summary>
        /// Same test as AreEqual but against any IListFilter, with instances that are not
        /// BranchFilter never equal. It searches the other filter's list linearly rather than its
        /// hash set.
        /// </summary>
        bool IEquatable<IListFilter<BranchFilterModel>>.Equals(IListFilter<BranchFilterModel> other)
        {
            if (!(other is BranchFilter)) return false;
            BranchFilter otherBranchFilter = (BranchFilter)other;

            if (FilterName != otherBranchFilter.FilterName) return false;
            if (BranchIds.Count != otherBranchFilter.BranchIds.Count) return false;

            return BranchIds.All(u => otherBranchFilter.BranchIds.Contains(u));
        }

        static string SerializeBranchIds(List<Guid> branchIds)
        {
            System.Text.StringBuilder branchIdsBuilder = new System.Text.StringBuilder();

            foreach (Guid id in branchIds)
            {
                branchIdsBuilder.Append(id.ToString());
                branchIdsBuilder.Append(" ");
            }

            return branchIdsBuilder.ToString();
        }

        /// <summary>
        /// Only spaces are escaped, because a space is the field separator in Serialize.
        /// </summary>
        static string Escape(string value)
        {
            return value.Replace(" ", "%20");
        }

        static string Unescape(string value)
        {
            return value.Replace("%20", " ");
        }

        /// <summary>
        /// Fills names by position; the constructor has already checked that both lists have the
        /// same count.
        /// </summary>
        void InitBranchNames(List<Guid> branchIds, List<string> branchNames)
        {
            if (branchNames == null) return;
            for (int i = 0; i < branchIds.Count; ++i)
            {
                mBranchNames[branchIds[i]] = branchNames[i];
            }
        }

        string mFilterName;
        readonly List<Guid> mBranchIds;
        readonly HashSet<Guid> mIndexedIds;
        readonly Dictionary<Guid, string> mBranchNames;
    }
}
