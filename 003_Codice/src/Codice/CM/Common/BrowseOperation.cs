using System.Collections.Generic;

namespace Codice.CM.Common
{
    /// <summary>
    /// Represents a walk result when walking the tree.
    /// </summary>
    /// <remarks>
    /// This class is the output of a tree changeset walk. See <see cref="ChangesetWalkOptions"/> 
    /// as an input parameter for the walking operation.
    /// 
    /// Returns a list of <see cref="ChangesetInfo"/>, those csets that have been walked 
    /// for the given operation (i.e. in consecutive order, they should also be ordered in time). 
    /// In case the operation requires it, it also returns a list of MergeLink. For each merge 
    /// in the list (see also <see cref="MergeLink"/>), source and destination csets are returned and 
    /// also branch ids for these csets.
    /// </remarks>
    public class ChangesetWalkResult
    {
        /// <summary>
        /// Changesets in the order the walk visited them.
        /// </summary>
        public List<ChangesetInfo> Changesets;
        /// <summary>
        /// Merge links between walked changesets, each with source and destination changesets and
        /// their branch ids.
        /// </summary>
        public List<MergeLink> Merges;
    }

    /// <summary>
    /// Parameters for Changeset Walking.
    /// </summary>
    /// <remarks>
    /// This class is the parameter to use when walking csets that belong to a tree.
    /// It allows specifying an already mapped cset id list (in order to avoid the
    /// walking operation to walk those csets), another list with forced branch ids 
    /// when dealing with branches without any changeset.
    /// You can also set whether to avoid walking csets that don't belong to the tree.</remarks>
    public class ChangesetWalkOptions
    {
        /// <summary>
        /// Ids the walk must not visit again; null by default.
        /// </summary>
        public List<long> AlreadyMappedCsetIds = null;
        /// <summary>
        /// Branch ids to include even though they hold no changeset.
        /// </summary>
        public List<long> ForcedBranchIds = null;
        /// <summary>
        /// By default, changesets not linked to the tree are skipped.
        /// </summary>
        public bool SkipUnlinkedCsets = true;
    }
}
