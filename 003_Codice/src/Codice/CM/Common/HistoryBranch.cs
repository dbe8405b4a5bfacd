using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for HistoryBranch.
    /// </summary>
    [Serializable]
    public class HistoryBranch : HistoryBase
    {
        /// <summary>
        /// Id of the parent branch in the history record.
        /// </summary>
        public long ParentBranchId;
        /// <summary>
        /// -1 is the default ACL id when none is set.
        /// </summary>
        public long FIdAcl = -1;
    }
}
