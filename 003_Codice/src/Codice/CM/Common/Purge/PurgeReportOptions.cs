/*
 * IncludeRevisions is 3, so setting it also sets the IncludeItems bit.
 */
using System;

namespace Codice.CM.Common.Purge
{
    [Flags]
    public enum PurgeReportOptions
    {
        None = 0,
        IncludeItems = 1,
        IncludeRevisions = 3
    }
}
