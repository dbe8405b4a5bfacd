/*
 * Serializable diff outcome: a list of differences together with an array of revision merge
 * changes.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for DiffResult.
    /// </summary>
    [Serializable]
    public class DiffResult
    {
        public List<Difference> Diffs;
        public RevisionMerge[] MergeChanges;
    }
}
