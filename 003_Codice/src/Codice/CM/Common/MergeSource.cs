/*
 * Serializable merge input: source and destination changesets, the destination branch, an ancestor
 * that defaults to -1, pending merge links, the ChangedNode wkChanges, previously solved conflicts
 * and cloak settings. MergeCloakedInfo groups the cloaked rules with their options and a mount
 * path.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for MergeSource.
    /// </summary>
    [Serializable]
    public class MergeSource
    {
        public MergeOptions mergeOptions;
        public RepositoryInfo repInfo;
        public long srcCsetId;
        public long dstCsetId;
        public long dstBrId;
        public long ancestorCsetId = -1;
        public SerializedPendingMergeLinks pendingMergeLinks;
        public ChangedNode wkChanges;
        public MergeConflictArray PreviousSolvedConflicts;
        public MergeCloakedInfo CloakedInfo;
    }

    [Serializable]
    public class MergeCloakedInfo
    {
        public List<string> CloakedRules;
        public CloakedOptions Options;
        public string MountPath;
    }
}
