using Codice.CM.Common;

using AppUiFramework.DataGrid.Tree;

namespace PlasticGui.WorkspaceWindow.QueryViews.Branches
{
    /// <summary>
    /// A branch of the branches view, with the repository it was found in.
    /// </summary>
    public class BranchTreeNode : PlasticTreeNode
    {
        public readonly BranchInfo BranchInfo;
        public readonly RepositorySpec RepSpec;

        public BranchTreeNode(BranchInfo branchInfo, RepositorySpec repSpec)
        {
            BranchInfo = branchInfo;
            RepSpec = repSpec;
        }
    }
}
