/*
 * Round-trips a small tree through the two converters of ConvertVcsWorkspaceTrees. A TreeNode tree
 * of root, src, src/a.txt and b.txt becomes a WorkspaceTreeNode tree, taking local info from a
 * second workspace tree matched by path. It is then converted back to TreeNode. The test checks
 * that names, revision ids, the repository spec and file protection survive, and that a node with
 * no match gets no local info.
 */
using System;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using VcsTray.CloudDrive.Monitoring;
using Xunit;

namespace Codice.Tests.Tray
{
    public class ConvertVcsWorkspaceTreesTests
    {
        [Fact]
        public void ConnectionTreeGoesToTheStoredFormAndBackTakingLocalInfoByPath()
        {
            // Revision ids 1 to 4 identify each node after the round trip; 420 on a.txt is the
            // protection checked after conversion.
            TreeNode root = new TreeNode("", Rev(1), 0);
            TreeNode dir = new TreeNode("src", Rev(2), 0);
            TreeNode file = new TreeNode("a.txt", Rev(3), 420);
            dir.AddChild(file);
            root.AddChild(dir);
            root.AddChild(new TreeNode("b.txt", Rev(4), 0));

            // The drive's own tree has local info for src/a.txt only.
            FileLocalInfo localInfo = new FileLocalInfo(DateTime.UtcNow, 7, HashInfo.Empty);
            // Root and src carry no local info; only the a.txt node does, under the same path as
            // in the connection tree.
            WorkspaceTreeNode wkRoot = Node("", null);
            WorkspaceTreeNode wkDir = Node("src", null);
            WorkspaceTreeNode.Raw.AddChild(wkRoot, wkDir);
            WorkspaceTreeNode.Raw.AddChild(wkDir, Node("a.txt", localInfo));

            RepositorySpec repSpec = RepositorySpec.Empty;
            WorkspaceTreeNode converted = ConvertVcsWorkspaceTrees.FromTreeNodeToWorkspaceTreeNode
                .Convert(repSpec, root, wkRoot, XlinkResolver.Get());

            // Children keep the order they were added in: child 0 of the root is src, and child 0
            // of src is a.txt.
            WorkspaceTreeNode convertedFile = WorkspaceTreeNode.Testing.GetChildAt(
                WorkspaceTreeNode.Testing.GetChildAt(converted, 0), 0);
            Assert.Equal("a.txt", convertedFile.Name);
            Assert.Same(localInfo, convertedFile.LocalInfo);
            Assert.Same(repSpec, convertedFile.RepSpec);
            Assert.Equal(420, convertedFile.ItemFsProtection);
            // Child 1 is b.txt, which has no node in the drive's tree, so it gets no local info.
            Assert.Null(WorkspaceTreeNode.Testing.GetChildAt(converted, 1).LocalInfo);

            TreeNode back = ConvertVcsWorkspaceTrees.FromWorkspaceTreeNodeToTreeNode.Convert(converted);
            // Going back gives the root's two children again, each with its original revision id.
            Assert.Equal(2, back.ChildrenCount);
            Assert.Equal(3, back.GetChildByName("src").GetChildByName("a.txt").RevInfo.Id);
            Assert.Equal(4, back.GetChildByName("b.txt").RevInfo.Id);
        }

        static RevisionInfo Rev(long id)
        {
            RevisionInfo result = new RevisionInfo();
            result.Id = id;
            return result;
        }

        static WorkspaceTreeNode Node(string name, FileLocalInfo localInfo)
        {
            WorkspaceTreeNode result = new WorkspaceTreeNode(
                null, null, localInfo, name, -1, WorkspaceTreeNode.NO_FILE_INDEX);
            // Every node gets its child collection here, before any Raw.AddChild on it.
            result.InitChildren();
            return result;
        }
    }
}
