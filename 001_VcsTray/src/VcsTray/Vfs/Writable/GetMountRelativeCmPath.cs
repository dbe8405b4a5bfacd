/*
 * Builds a node's CM path relative to its mount by prefixing ancestor names with '/' up to the
 * nearest xlinked ancestor, which adds a leading '/'; an xlinked node itself yields "/".
 */
using Codice.Client.Commands.Tree;

namespace VcsTray.Vfs.Writable
{
    internal static class GetMountRelativeCmPath
    {
        internal static string FromChgNode(TreeChangedNode chgNode)
        {
            if (chgNode.Xlinked)
                return "/";

            string ret = chgNode.Name;

            for (TreeChangedNode parent = chgNode.Parent;
                parent != null;
                parent = parent.Parent)
            {
                if (parent.Xlinked)
                    return "/" + ret;

                ret = parent.Name + "/" + ret;
            }

            return ret;
        }
    }
}
