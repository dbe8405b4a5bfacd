/*
 * Two entries are equal when their item ids match and their mount ids are the same instance, since
 * == compares references here. The hash uses the item id only.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Partial
{
    public class FullyCheckedDirectoryEqualityComparer : IEqualityComparer<FullyCheckedDirectory>
    {
        public bool Equals(FullyCheckedDirectory x, FullyCheckedDirectory y)
        {
            return x.ItemId == y.ItemId && x.MountId == y.MountId;
        }

        public int GetHashCode(FullyCheckedDirectory obj)
        {
            return obj.ItemId.GetHashCode();
        }
    }
}
