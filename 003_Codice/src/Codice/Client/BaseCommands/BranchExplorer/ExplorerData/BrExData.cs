/*
 * Plain container that groups the branch, changeset, raw link and label lists of one branch
 * explorer data set, using public fields and no logic.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.BranchExplorer.ExplorerTree;

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerData
{
    public class BrExData
    {
        public List<BrExBranch> BranchesSortedByDate;
        public List<BrExChangeset> Changesets;
        public List<BrExRawLink> RawLinks;
        public List<BrExLabel> Labels;
    }
}
