/*
 * Builds a .gitmodules file when a tree is pushed to Git. UpdateGitModules walks the tree for
 * xlink nodes and turns each into a submodule: its path is its place in the tree, and its URL
 * comes from the ITranslator. It writes the sorted list to a temporary file from the IDownloader
 * and adds that file to the foreign tree as a .gitmodules blob. Nothing is written when the
 * foreign tree is a reference, the tree has no children, or no xlink yields a submodule.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.Foreign;
using Codice.Foreign.Git.Submodules;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git
{
    public class GitXlinkPusher
    {
        public interface IDownloader
        {
            string GetTmpDiskPath();
        }

        public interface ITranslator
        {
            string GetForeignRepositoryUrl(Xlink xlink);
        }

        public GitXlinkPusher(IDownloader downloader, ITranslator translator)
        {
            mDownloader = downloader;
            mTranslator = translator;
        }

        public void UpdateGitModules(
            TreeForeignNode foreignTree,
            TreeNode tree)
        {
            if (foreignTree.IsReference)
                return;
            if (!tree.HasChildren)
                return;
            IList<Submodule> submodules = GetSubmodules(tree);
            if (submodules.Count == 0)
                return;

            string tmpDiskPath = mDownloader.GetTmpDiskPath();

            SubmoduleParser.WriteSubmodules(tmpDiskPath, submodules);

            AddSubmodulesNode(foreignTree, tmpDiskPath);
        }

        IList<Submodule> GetSubmodules(
            TreeNode tree)
        {
            List<Submodule> result = new List<Submodule>();

            FillSubmodules(string.Empty, tree, result);

            if (result.Count < 2)
                return result;

            result.Sort(new SubmodulePathComparer());
            return result;
        }

        void FillSubmodules(
            string path,
            TreeNode node,
            IList<Submodule> submodules)
        {
            // Xlink nodes become submodules and are not descended into; other nodes with children
            // are searched recursively with their path extended.
            foreach (TreeNode child in node.Children)
            {
                if (XlinkTreeNode.IsXlinkNode(child))
                {
                    Submodule submodule = BuildSubmodule(
                        CombinePath(path, child),
                        (XlinkTreeNode)child);

                    if (submodule != null)
                        submodules.Add(submodule);

                    continue;
                }

                if (!child.HasChildren)
                    continue;

                FillSubmodules(CombinePath(path, child), child, submodules);
            }
        }

        string CombinePath(
            string parentPath,
            TreeNode child)
        {
            // Paths start from the empty string, so each one begins with a slash: a child "core"
            // under "libs" gives "/libs/core".
            return parentPath + "/" + child.Name;
        }

        Submodule BuildSubmodule(
            string path,
            XlinkTreeNode xlinkNode)
        {
            Submodule result = new Submodule();
            result.Path = GetSubmodulePath(path, result);
            result.Url = mTranslator.GetForeignRepositoryUrl(xlinkNode.Xlink);

            // An xlink whose URL the translator does not resolve is left out of .gitmodules.
            if (result.Url == null)
                return null;

            return result;
        }

        string GetSubmodulePath(string path, Submodule result)
        {
            // Strips the leading slash added by CombinePath, so "/libs/core" is written as
            // "libs/core".
            return path[0] == '/' ? path.Substring(1) : path;
        }

        void AddSubmodulesNode(TreeForeignNode foreignTree, string submodulesFile)
        {
            foreignTree.AddChild(
                new TreeForeignBlob(
                    ".gitmodules",
                    TreeForeignNode.Mode.NonExecutableFile,
                    submodulesFile));
        }

        IDownloader mDownloader;
        ITranslator mTranslator;
    }

    internal class SubmodulePathComparer : IComparer<Submodule>
    {
        public int Compare(Submodule x, Submodule y)
        {
            // Invariant-culture ordering keeps the order of entries in the file independent of the
            // machine's culture settings.
            return System.StringComparer.InvariantCulture.Compare(x.Path, y.Path);
        }
    }
}
