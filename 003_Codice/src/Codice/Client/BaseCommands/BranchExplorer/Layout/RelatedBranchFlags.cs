/*
 * Bit flags that combine freely, each option on its own bit; for example IncludeParentBranches |
 * IncludeChildBranches is 3, and ExcludeIntegratedBranches is 32.
 */
using System;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    [Flags]
    public enum RelatedBranchFlags
    {
        None = 0,
        IncludeParentBranches = 1 << 0,
        IncludeChildBranches = 1 << 1,
        IncludeMergeSourceBranches = 1 << 2,
        IncludeMergeDestinationBranches = 1 << 3,
        IncludePendingMerges = 1 << 4,
        ExcludeIntegratedBranches = 1 << 5
    }
}
