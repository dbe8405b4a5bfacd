/*
 * Reports whether a directory node has at least one direct child that is added, deleted, moved or
 * copied; deeper descendants are not inspected.
 */
namespace Codice.CM.Common.Tree
{
    public static class IsChangedDirectoryCheckoutNeeded
    {
        public static bool IsNeeded(ChangedNode node)
        {
            if (!node.HasChildren)
                return false;

            foreach (ChangedNode child in node.Children)
            {
                if (child.Added || child.Deleted || child.Moved)
                    return true;

                if (child.Copied)
                    return true;
            }

            return false;
        }
    }
}
