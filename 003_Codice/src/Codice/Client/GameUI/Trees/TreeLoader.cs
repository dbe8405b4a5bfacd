/*
 * Forwards calls to the tree solvers. HeadTreeSolver supplies the head configuration tree and the
 * head tree content, and ChangesetTreeSolver supplies the tree for a changeset number. No state is
 * kept between calls.
 */
using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.Client.Common.GameUI;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.Tree.GameUI;

namespace Codice.Client.GameUI.Trees
{
    public static class TreeLoader
    {
        public static ConfigurationTreeNode GetHeadConfigurationTree(WorkspaceInfo wkInfo)
        {
            return HeadTreeSolver.GetHeadConfigurationTree(wkInfo);
        }

        public static GameUITreeContent GetHeadTree(WorkspaceInfo wkInfo)
        {
            return HeadTreeSolver.GetHeadTree(wkInfo);
        }

        public static GameUITreeContent GetChangesetTree(WorkspaceInfo wkInfo, int changeset)
        {
            return ChangesetTreeSolver.GetTree(wkInfo, changeset);
        }
    }
}
