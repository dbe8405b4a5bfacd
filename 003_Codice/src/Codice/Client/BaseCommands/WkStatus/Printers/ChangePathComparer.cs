/*
 * Orders changes by path through the shared path sorter. Null entries come before any non-null
 * one, and two nulls compare equal.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    class ChangePathComparer : IComparer<ChangeInfo>
    {
        int IComparer<ChangeInfo>.Compare(ChangeInfo x, ChangeInfo y)
        {
            if (x == null)
                return y == null ? 0 : -1;

            if (y == null)
                return 1;

            return PathHelper.GetPathSorter().Compare(x.Path, y.Path);
        }
    }
}
