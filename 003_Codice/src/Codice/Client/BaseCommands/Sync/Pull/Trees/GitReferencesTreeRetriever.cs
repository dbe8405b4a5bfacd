/*
 * Turns a git reference node into the Plastic tree behind it. The node's git revision string is
 * translated to a Plastic revision id, and that tree is fetched through the tree retriever. One
 * public path returns only the tree's revision info. The other converts the tree back into a
 * foreign node that carries its children. Both go through GetPlasticTreeFromGitReferenceNode,
 * which yields null when no tree is available. Callers then return null, or the original node
 * unchanged.
 */
using Codice.CM.Common.Tree;
using Codice.Foreign;
using Codice.LogWrapper;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class GitReferencesTreeRetriever
    {
        readonly IRevisionTranslator mRevTranslator;
        readonly IRevisionTreeRetriever mPlasticTreeRetriever;
        readonly IGitXlinkTranslator mXlinkTranslator;

        static readonly ILog mLog = LogManager.GetLogger("sync");

        public GitReferencesTreeRetriever(
            IRevisionTranslator revTranslator,
            IRevisionTreeRetriever plasticTreeRetriever,
            IGitXlinkTranslator xlinkTranslator)
        {
            mRevTranslator = revTranslator;
            mPlasticTreeRetriever = plasticTreeRetriever;
            mXlinkTranslator = xlinkTranslator;
        }

        internal Codice.CM.Common.RevisionInfo GetRevisionFromGitReferenceNode(
            TreeForeignNode gitNode)
        {
            TreeNode plasticTree = GetPlasticTreeFromGitReferenceNode(gitNode.Revision);
            if (plasticTree == null)
                return null;

            return plasticTree.RevInfo;
        }

        internal TreeForeignNode GetGitDirectoryReferenceWithContent(
            TreeForeignNode gitNode)
        {
            // A reference node that already has children carries its content, so no lookup or
            // conversion is done.
            if (gitNode.ChildrenCount > 0)
                return gitNode;

            TreeNode plasticTree = GetPlasticTreeFromGitReferenceNode(gitNode.Revision);
            if (plasticTree == null)
                return gitNode;

            // The Plastic tree is rebuilt as a foreign node, using the same revision and xlink
            // translators this retriever was built with.
            return ForeignTreeReferenceConverter.Convert(
                plasticTree, mRevTranslator, mXlinkTranslator);
        }

        TreeNode GetPlasticTreeFromGitReferenceNode(string gitRevision)
        {
            long revId = mRevTranslator.GetRevisionId(gitRevision);
            // -1 means the translator has no Plastic revision for this git revision; this case is
            // not logged, unlike a missing tree below.
            if (revId == -1)
                return null;

            TreeNode plasticTree = mPlasticTreeRetriever.GetTreeNode(revId);
            if (plasticTree == null)
            {
                mLog.ErrorFormat("The plastic tree node ({0}) wasn't found", revId);
                return null;
            }

            return plasticTree;
        }
    }
}
