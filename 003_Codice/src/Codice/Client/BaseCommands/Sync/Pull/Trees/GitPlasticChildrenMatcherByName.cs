/*
 * Indexes one plastic directory's children by name so that git children can be paired with them
 * one at a time. A match needs the same name, the same node type and, for git links, an xlink
 * pointing at the same target repository. Each match removes its entry, so the remaining entries
 * are the plastic children with no git counterpart.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Xlinks;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.CM.Common.Tree;
using Codice.CM.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class GitPlasticChildrenMatcherByName
    {
        readonly IGitXlinkTranslator mXlinkTranslator;
        Dictionary<string, TreeNode> mChildrenByName =
            new Dictionary<string, TreeNode>();

        GitPlasticChildrenMatcherByName(IGitXlinkTranslator xlinkTranslator)
        {
            mXlinkTranslator = xlinkTranslator;
        }

        public static GitPlasticChildrenMatcherByName Build(
            TreeNode dirNode,
            IGitXlinkTranslator xlinkTranslator)
        {
            GitPlasticChildrenMatcherByName result = new
                GitPlasticChildrenMatcherByName(xlinkTranslator);

            result.Initialize(dirNode);

            return result;
        }

        public TreeNode MatchGitChild(TreeForeignNode gitChild)
        {
            TreeNode result;

            if (!mChildrenByName.TryGetValue(gitChild.Name, out result))
                return null;

            if (!GitNodeTypeComparer.AreSameTypeOfNode(gitChild, result))
                return null;

            if (gitChild.IsLink
                && !IsSameTarget(gitChild, result))
                return null;

            // Because matched entries are removed, a second git child with the same name gets
            // null.
            mChildrenByName.Remove(gitChild.Name);
            return result;
        }

        bool IsSameTarget(
            TreeForeignNode gitChild, TreeNode plasticChild)
        {
            Xlink plasticNodeXlink = XlinkTreeNode.GetXlink(plasticChild);
            if (plasticNodeXlink == null)
                return false;

            return mXlinkTranslator.IsSameTargetRepository((TreeForeignXlink)gitChild, plasticNodeXlink);
        }

        /// <summary>
        /// Returns the dictionary's live values view, so it shrinks as later matches remove
        /// entries.
        /// </summary>
        public ICollection<TreeNode> GetUnmatchedPlasticChildren()
        {
            return mChildrenByName.Values;
        }

        void Initialize(TreeNode dirNode)
        {
            // A null or childless directory leaves the index empty, so every git child comes back
            // unmatched.
            if (dirNode == null
                || !dirNode.HasChildren)
                return;

            foreach (TreeNode child in dirNode.Children)
                mChildrenByName.Add(child.Name, child);
        }
    }
}
