/*
 * Extends an xlink conflict with the xlinked merge source, full and subset merge results, resolved
 * sub-conflicts and a copy-merge flag.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace Codice.Client.Commands.Merge
{
    public interface IExplodedXlinkConflict : IXlinkConflict
    {
        MergeSource XlinkMergeSource { get; set; }
        MergeResult XlinkMergeResult { get; set; }
        MergeResult XlinkMergeSubSetResult { get; set; }
        MergeConflictArray ResolvedConflicts { get; set; }
        bool IsCopyMerge { get; }
    }
}
