/*
 * Holds one change list (its info, its changes and, for a merge list, the pending merge link) and
 * orders lists for display: first by the enum order of their type, then by name when both are
 * user-defined or both are merge lists.
 */
using System.Collections.Generic;
using Codice.CM.Common.Merge;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Changelist
{
    public class ChangeList
    {
        public ChangeListInfo ChangeListInfo;
        public List<ChangeInfo> Changes;
        public PendingMergeLink MergeLink;
    }

    class ChangeListComparer : IComparer<ChangeList>
    {
        public int Compare(ChangeList x, ChangeList y)
        {
            if (x == null && y == null)
                return 0;

            if (x.ChangeListInfo == null && y == null)
                return 0;

            if (x.ChangeListInfo.Type == y.ChangeListInfo.Type &&
                (x.ChangeListInfo.Type == ChangeListType.UserDefined ||
                 x.ChangeListInfo.Type == ChangeListType.Merge))
            {
                // string.Compare with two strings uses the current culture and is case-sensitive,
                // so names differing only in case still compare as different.
                return string.Compare(x.ChangeListInfo.Name, y.ChangeListInfo.Name);
            }

            return x.ChangeListInfo.Type.CompareTo(y.ChangeListInfo.Type);
        }
    }
}
