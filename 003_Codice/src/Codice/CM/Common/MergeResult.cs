/*
 * Serializable merge outcome: the ancestor changeset ids, a status, the conflict tree result and a
 * list of virtual ancestors.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for MergeResult.
    /// </summary>
    [Serializable()]
    public sealed class MergeResult
    {
        public long[] AncestorCsetIds;
        public MergeResultStatus ResultStatus;
        public MergeTreeResult ResultConflicts;
        public List<VirtualAncestor> VirtualAncestors;
    }
}
