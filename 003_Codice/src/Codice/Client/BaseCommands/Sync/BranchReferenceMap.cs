using Codice.CM.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Pairs a local branch with the foreign reference it mirrors, so the two can be looked up
    /// together during sync.
    /// </summary>
    public class BranchReferenceMap
    {
        /// <summary>
        /// Both values are stored as given; neither is checked for null.
        /// </summary>
        internal BranchReferenceMap(BranchInfo brInfo, ForeignReference reference)
        {
            Branch = brInfo;
            Reference = reference;
        }

        /// <summary>
        /// The plastic branch container that wraps the corresponding git branch
        /// </summary>
        internal BranchInfo Branch;

        /// <summary>
        /// The corresponding git reference
        /// </summary>
        internal ForeignReference Reference;
    }
}
