/*
 * Converts a libgit2 tree into a TreeForeignNode hierarchy without recursion, using two stacks
 * pushed and popped in step so each tree stays paired with the node receiving its children.
 * Directory subtrees converted by earlier Adapt calls on the same instance are reused from a
 * ForeignTreeCache instead of being walked again. The new result is added to that cache at the
 * end. Read failures from libgit2 are swallowed, so unreadable entries or directories drop out of
 * the result.
 */
using System.Collections.Generic;

using Codice.LogWrapper;
using LibGit2Sharp;

namespace Codice.Foreign
{
    internal class ForeignNodeAdapter
    {
         internal ForeignNodeAdapter()
        {
            mCache = new ForeignTreeCache();
        }

        internal TreeForeignNode Adapt(LibGit2Sharp.Tree baseTree)
        {
            Stack<TreeForeignNode> stackNodes = new Stack<TreeForeignNode>();
            Stack<LibGit2Sharp.Tree> stack = new Stack<LibGit2Sharp.Tree>();

            TreeForeignNode root = new TreeForeignNode(
                baseTree.Sha,
                string.Empty,
                TreeForeignNode.Mode.Directory, false);

            stackNodes.Push(root);
            stack.Push(baseTree);

            // One entry object is passed to every Next call; built nodes copy name, sha and mode
            // out of it rather than holding it.
            LibGit2Sharp.TreeEntryInfo entry = new LibGit2Sharp.TreeEntryInfo();

            while (stack.Count > 0)
            {
                TreeForeignNode currentDir = stackNodes.Pop();
                LibGit2Sharp.Tree currentTree = stack.Pop();

                LibGit2Sharp.TreeIterator treeIterator = GetTreeIterator(currentTree);

                // A tree whose iterator cannot be obtained leaves its node with no children.
                if (treeIterator == null)
                    continue;

                while (Next(treeIterator, entry))
                {
                    if (!IsValidNode(entry))
                        continue;

                    TreeForeignNode node;
                    if (TryFromCache(entry, out node))
                    {
                        // A cached directory is attached without descending into it, since its
                        // children came from the cache.
                        currentDir.AddChild(node);
                        continue;
                    }

                    node = BuildForeignNodeFromEntry(entry);

                    if (node == null)
                        continue;

                    currentDir.AddChild(node);

                    if (!node.IsDirectory)
                        continue;

                    LibGit2Sharp.Tree subTree = AsTree(entry);

                    // Empty or unreadable subtrees stay as childless directory nodes and are not
                    // pushed.
                    if (subTree == null || subTree.Count == 0)
                        continue;

                    stackNodes.Push(node);
                    stack.Push(subTree);
                }
            }

            // Caching runs once, after the whole tree is built, so subtrees are reused only from
            // the next Adapt call on.
            mCache.CacheTree(root);

            return root;
        }

        internal static bool IsValidNode(LibGit2Sharp.TreeEntryInfo entry)
        {
            if (entry.Type == LibGit2Sharp.GitObjectType.Blob ||
                entry.Type == LibGit2Sharp.GitObjectType.Tree)
                return true;

            /*
             * This check fixes the whole process for the usecase when
             * the repository uses github's lfs.
             * 
             * Github LFS references are included in the tree as submodules.
             * Although libgit2 doesn't report so since LFS has disabled support for
             * submodules.
             * 
             * The Mode is still the submodule mode. We can check for this since
             * libgit2sharp doesn't provide access to any other relevant property.
             * 
             */

            if (entry.Type == LibGit2Sharp.GitObjectType.Commit)
                return true;

            // Any other type, such as a tag, is dropped from the result.
            return false;
        }

        bool TryFromCache(LibGit2Sharp.TreeEntryInfo entry, out TreeForeignNode node)
        {
            node = null;

            if (!IsDirectory(entry))
                return false;

            TreeForeignNode cachedNode = mCache.Get(entry.TargetId.Sha);

            if (cachedNode == null)
                return false;

            // A fresh node is built so name and mode come from this entry, while the children come
            // from the cached node found by tree sha.
            node = BuildForeignNodeFromEntry(entry);
            node.AddChildren(cachedNode);
            return true;
        }

        TreeForeignNode BuildForeignNodeFromEntry(LibGit2Sharp.TreeEntryInfo entry)
        {
            try
            {
                string name = GetName(entry);
                if (name == null)
                    return null;

                string revision = GetTargetId(entry);
                TreeForeignNode.Mode mode = GetType(entry);
                // Gitlink entries become TreeForeignXlink nodes and skip the reference check.
                if (mode == TreeForeignNode.Mode.Link)
                    return new TreeForeignXlink(revision, name, null);

                bool bIsReference = IsReference(entry, revision);

                return new TreeForeignNode(revision, name, mode, bIsReference);
            }
            catch
            {
                return null;
            }
        }

        string GetName(LibGit2Sharp.TreeEntryInfo entry)
        {
            return entry.Name;
        }

        bool IsReference(LibGit2Sharp.TreeEntryInfo entry, string sha)
        {
            // Gitlink entries are never references. Other entries are references when their target
            // object cannot be loaded, and that answer is cached by sha.
            if (entry.Mode == LibGit2Sharp.Mode.GitLink)
                return false;

            bool isReference;
            if (mIsReferenceCache.TryGetValue(sha, out isReference))
                return isReference;

            isReference = !ExistsTarget(entry);

            AddReference(sha, isReference);

            return isReference;
        }

        void AddReference(string sha, bool bIsReference)
        {
            // The size check runs before the add, so the cache can reach MAX_SIZE + 1 entries,
            // 100001, before it is emptied wholesale.
            if (mIsReferenceCache.Count > MAX_SIZE)
                mIsReferenceCache.Clear();

            mIsReferenceCache.Add(sha, bIsReference);
        }

        TreeForeignNode.Mode GetType(LibGit2Sharp.TreeEntryInfo entry)
        {
            TreeForeignNode.Mode type;

            // The raw mode is tried first and the parsed mode second. When neither matches, the
            // error is logged and Directory, the fallback set by TryGetType, is returned, so Adapt
            // treats the entry as a directory.
            if (TryGetType(entry.RawMode, out type))
                return type;

            if (TryGetType(entry.Mode, out type))
                return type;

            mLog.ErrorFormat("The mode for the object {0} cannot be detected.", entry.TargetId.Sha);

            return type;
        }

        bool TryGetType(LibGit2Sharp.Mode mode, out TreeForeignNode.Mode result)
        {
            switch (mode)
            {
                case LibGit2Sharp.Mode.Directory:
                    result = TreeForeignNode.Mode.Directory;
                    return true;

                case LibGit2Sharp.Mode.ExecutableFile:
                    result = TreeForeignNode.Mode.ExecutableFile;
                    return true;

                case LibGit2Sharp.Mode.NonExecutableFile:
                    result = TreeForeignNode.Mode.NonExecutableFile;
                    return true;

                case LibGit2Sharp.Mode.NonExecutableGroupWritableFile:
                    result = TreeForeignNode.Mode.NonExecutableGroupWritableFile;
                    return true;

                case LibGit2Sharp.Mode.SymbolicLink:
                    result = TreeForeignNode.Mode.Symlink;
                    return true;

                // GitLink maps to Link, which BuildForeignNodeFromEntry turns into an xlink.
                case LibGit2Sharp.Mode.GitLink:
                    result = TreeForeignNode.Mode.Link;
                    return true;
            }

            result = TreeForeignNode.Mode.Directory;
            return false;
        }

        string GetTargetId(LibGit2Sharp.TreeEntryInfo entry)
        {
            return entry.TargetId.Sha;
        }

        LibGit2Sharp.TreeIterator GetTreeIterator(LibGit2Sharp.Tree tree)
        {
            try
            {
                return tree.Iterator;
            }
            catch
            {
                return null;
            }
        }

        bool Next(LibGit2Sharp.TreeIterator treeIterator, LibGit2Sharp.TreeEntryInfo entry)
        {
            try
            {
                return treeIterator.Next(entry);
            }
            catch
            {
                return false;
            }
        }

        bool ExistsTarget(LibGit2Sharp.TreeEntryInfo entry)
        {
            try
            {
                // Loading the target can throw; a failure counts as a missing target, which
                // IsReference reads as a reference.
                return entry.Target != null;
            }
            catch
            {
                return false;
            }
        }

        LibGit2Sharp.Tree AsTree(LibGit2Sharp.TreeEntryInfo entry)
        {
            try
            {
                return entry.Target as LibGit2Sharp.Tree;
            }
            catch
            {
                return null;
            }
        }

        bool IsDirectory(LibGit2Sharp.TreeEntryInfo entry)
        {
            return entry.Type == LibGit2Sharp.GitObjectType.Tree;
        }

        /// <summary>
        /// Remembers, per target sha, whether the object could not be loaded; it lives as long as
        /// the adapter.
        /// </summary>
        Dictionary<string, bool> mIsReferenceCache = new Dictionary<string, bool>();

        ForeignTreeCache mCache;

        const int MAX_SIZE = 100000;

        static readonly ILog mLog = LogManager.GetLogger("Git");
    }
}
