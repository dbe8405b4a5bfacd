/*
 * Serializable history entry: a revision, whether that revision still exists or was pruned, and
 * whether it is its branch's head.
 */
using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for HistoryInfo.
    /// </summary>
    [Serializable]
    public class HistoryInfo
    {
        public enum PruneActionTypes
        {
            RevisionExists,
            RevisionDoesNotExists
        }

        public HistoryRevision Rev;
        public PruneActionTypes RevisionPruned;
        public bool HeadRevForBranch;
    }
}
