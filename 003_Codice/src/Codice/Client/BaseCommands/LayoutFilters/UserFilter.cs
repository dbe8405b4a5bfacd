/*
 * Filters a list by a set of user or group ids, with optional display names used for the tooltip.
 * The ids are kept in order in a list and also in a hash set for fast lookup. The filter converts
 * to and from a space-separated string of its escaped name and id/group pairs; names are not
 * stored and must be supplied again through UpdateUserNames. UserFilterModel wraps one resolved
 * user as a selectable list entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.LayoutFilters
{
    public class UserFilter : IListFilter<UserFilterModel>, IFilter, System.IEquatable<IListFilter<UserFilterModel>>
    {
        public string FilterName
        {
            get { return mFilterName; }
            set { mFilterName = value; }
        }

        public List<SEID> Seids
        {
            get { return mSeids; }
        }

        public HashSet<SEID> IndexedSeids
        {
            get { return mIndexedSeids; }
        }

        public bool Contains(SEID seid)
        {
            return mIndexedSeids.Contains(seid);
        }

        /// <summary>
        /// Only ids already in the filter get a name; other users in the list are ignored.
        /// </summary>
        public void UpdateUserNames(List<ResolvedUser> users)
        {
            foreach(ResolvedUser user in users)
            {
                if(!mIndexedSeids.Contains(user.User))
                {
                    continue;
                }

                mUserNames[user.User] = user.Name;
            }
        }

        Dictionary<SEID, string> mUserNames= new Dictionary<SEID, string>();

        public UserFilter()
        {
        }

        public UserFilter(List<SEID> seid, string filterName)
            : this(seid, null, filterName)
        {
        }

        /// <summary>
        /// The names list must match the ids one to one by position, or an ArgumentException is
        /// thrown; without names the tooltip lists nothing until UpdateUserNames runs.
        /// </summary>
        public UserFilter(List<SEID> seids, List<string> userNames, string filterName)
        {
            if (userNames != null &&
                seids.Count != userNames.Count)
                throw new System.ArgumentException("seidDatas.Count != userNames.Count");

            mSeids = seids;
            mIndexedSeids = new HashSet<SEID>(mSeids);
            mUserNames = new Dictionary<SEID, string>();
            InitUserNames(seids, userNames);
            mFilterName = filterName;
        }

        /// <summary>
        /// Shows at most 15 names, one per line, and adds "..." when there are more ids; ids
        /// without a known name are skipped.
        /// </summary>
        public string GetTooltipText()
        {
            if (mSeids.Count == 0)
                return null;

            const int MAX_NAMES_TO_SHOW = 15;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < System.Math.Min(MAX_NAMES_TO_SHOW, mSeids.Count); i++)
            {
                string userName;
                if (!mUserNames.TryGetValue(mSeids[i], out userName))
                {
                    continue;
                }

                sb.Append(userName);
                if (i < mSeids.Count - 1)
                    sb.Append(System.Environment.NewLine);
            }

            if (mSeids.Count > MAX_NAMES_TO_SHOW)
            {
                sb.Append("...");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Produces the escaped name followed by "data isGroup " for each id, so the string always
        /// ends with a space when there is at least one id.
        /// </summary>
        public static string Serialize(UserFilter userFilter)
        {
            if (userFilter == null)
                return string.Empty;

            return string.Format("{0} {1}",
                Escape(userFilter.FilterName),
                SerializeSeids(userFilter.Seids));
        }

        public static UserFilter Deserialize(string serializedDateFilter)
        {
            if (string.IsNullOrEmpty(serializedDateFilter))
                return null;

            string[] fragments = serializedDateFilter.Split(' ');

            string filterName = Unescape(fragments[0]);

            List<SEID> seeds = new List<SEID>();
            // Fragments after the name are read in pairs; stopping before the last fragment skips
            // the empty one left by the trailing space. For example "F u1 False g1 True " splits
            // into six fragments and yields two ids.
            for (int i = 1; i < fragments.Length - 1; i += 2)
            {
                string seidData = Unescape(fragments[i]);
                bool isGroup = bool.Parse(fragments[i + 1]);
                seeds.Add(new SEID(seidData, isGroup));
            }

            return new UserFilter(seeds, filterName);
        }

        /// <summary>
        /// Order does not matter: counts must match and every id of x must be in y's set.
        /// </summary>
        public static bool AreEqual(UserFilter x, UserFilter y)
        {
            if (x.FilterName != y.FilterName)
                return false;

            if (x.Seids.Count != y.Seids.Count)
                return false;

            foreach (SEID seid in x.Seids)
            {
                if (!y.IndexedSeids.Contains(seid))
                    return false;
            }

            return true;
        }

        bool IListFilter<UserFilterModel>.Contains(UserFilterModel model)
        {
            return Contains(model.ResolvedUser.User);
        }

        bool System.IEquatable<IListFilter<UserFilterModel>>.Equals(IListFilter<UserFilterModel> other)
        {
            if (!(other is UserFilter otherUserFilter))
                return false;

            if (FilterName != otherUserFilter.FilterName)
                return false;

            if (Seids.Count != otherUserFilter.Seids.Count)
                return false;

            return
            Seids.All(u => otherUserFilter.IndexedSeids.Contains(u));
        }

        static string SerializeSeids(List<SEID> seids)
        {
            System.Text.StringBuilder result = new StringBuilder();
            foreach (SEID seid in seids)
            {
                result.Append(Escape(seid.Data));
                result.Append(" ");
                result.Append(seid.IsGroup);
                result.Append(" ");
            }

            return result.ToString();
        }

        /// <summary>
        /// Spaces become "%20" so a name or id never splits across fragments when the string is
        /// split on spaces.
        /// </summary>
        static string Escape(string value)
        {
            return value.Replace(" ", "%20");
        }

        static string Unescape(string value)
        {
            return value.Replace("%20", " ");
        }

        void InitUserNames(List<SEID> seids, List<string> userNames)
        {
            if (userNames == null)
                return;

            for (int i = 0; i < seids.Count; ++i)
            {
                mUserNames[seids[i]] = userNames[i];
            }
        }

        string mFilterName;

        /// <summary>
        /// The list keeps the order used for the tooltip and serialization, and the set mirrors it
        /// for lookups.
        /// </summary>
        readonly List<SEID> mSeids;
        readonly HashSet<SEID> mIndexedSeids;
    }

    public class UserFilterModel : IListFilterModel<UserFilterModel>, System.IComparable, System.IEquatable<UserFilterModel>
    {
        public ResolvedUser ResolvedUser { get; set; }
        public string FullName { get { return ResolvedUser.Name; } }
        public string DisplayName { get { return ResolvedUser.Name; } }
        public bool IsSelected { get; set; }
        public bool IsCurrent { get; private set; }

        public UserFilterModel()
        {
            IsSelected = true;
        }

        void IListFilterModel<UserFilterModel>.UpdateCurrent(UserFilterModel newCurrent)
        {
            if (newCurrent == null)
            {
                IsCurrent = false;
                return;
            }
            IsCurrent = newCurrent.ResolvedUser.User.Equals(this.ResolvedUser.User);
        }

        int System.IComparable.CompareTo(object obj)
        {
            // Objects of other types compare as equal; otherwise order is by user name,
            // culture-aware and case-insensitive.
            if (!(obj is UserFilterModel tField))
                return 0;

            return string.Compare(this.ResolvedUser.Name, tField.ResolvedUser.Name, System.StringComparison.CurrentCultureIgnoreCase);
        }

        bool System.IEquatable<UserFilterModel>.Equals(UserFilterModel other)
        {
            // The == operator is not overloaded in this class, so this is reference equality.
            return this == other;
        }

        /// <summary>
        /// Users whose id is already in the list are skipped, so the first occurrence of each id
        /// wins.
        /// </summary>
        public static List<UserFilterModel> ToModel(List<ResolvedUser> users)
        {
            List<UserFilterModel> result = new List<UserFilterModel>();
            HashSet<SEID> indexedGuids = new HashSet<SEID>();

            foreach (ResolvedUser user in users)
            {
                if (indexedGuids.Contains(user.User))
                    continue;

                result.Add(ToModel(user));

                indexedGuids.Add(user.User);
            }

            return result;
        }

        public static UserFilterModel ToModel(ResolvedUser user)
        {
            return new UserFilterModel
            {
                ResolvedUser = user
            };
        }
    }
}
