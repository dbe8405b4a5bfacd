/*
 * Equality for configuration tree nodes by mount plus item identity: same mount, then the same
 * revision item id, or the same xlink GUID, or, for private nodes, the same kind, name and parent
 * path. A node without a mount equals only itself by reference.
 */
using System.Collections.Generic;

namespace Codice.Client.Common.GameUI
{
    public class ConfigurationTreeNodeMountItemEqualityComparer : IEqualityComparer<ConfigurationTreeNode>
    {
        public bool Equals(ConfigurationTreeNode x, ConfigurationTreeNode y)
        {
            if (x == y)
                return true;

            if (x == null || y == null)
                return false;

            if (x.Mount == null)
                return false;

            if (!x.Mount.Equals(y.Mount))
                return false;

            if (x.RevInfo != null)
                return y.RevInfo != null && x.RevInfo.ItemId == y.RevInfo.ItemId;

            // A node with revision info never equals one without it.
            if (y.RevInfo != null)
                return false;

            if (x.Xlink != null)
                return y.Xlink != null && x.Xlink.GUID == y.Xlink.GUID;

            // Nodes that are neither revisioned nor xlinks compare as private nodes; if either is
            // not a PrivateConfigurationTreeNode the cast gives null and they are unequal.
            return ArePrivateEqual(
                x as PrivateConfigurationTreeNode,
                y as PrivateConfigurationTreeNode);
        }

        bool ArePrivateEqual(PrivateConfigurationTreeNode x, PrivateConfigurationTreeNode y)
        {
            if (x == y)
                return true;

            if (x == null || y == null)
                return false;

            if (x.IsDirectory != y.IsDirectory)
                return false;

            if (!PathHelper.IsSameName(x.Name, y.Name))
                return false;

            return PathHelper.IsSameCleanPath(x.ParentPath, y.ParentPath);
        }

        public int GetHashCode(ConfigurationTreeNode node)
        {
            if (node.Mount == null)
                return -1;

            // Mixes the mount id with the item hash; every mountless node hashes to -1.
            return (33 * node.Mount.Id.GetHashCode()) ^ GetItemHash(node);
        }

        public int GetItemHash(ConfigurationTreeNode node)
        {
            if (node.RevInfo != null)
                return (node.RevInfo.ItemId).GetHashCode();

            if (node.Xlink != null)
                return (node.Xlink.GUID).GetHashCode();

            // Private nodes hash by name alone through the path comparer; parent path and kind,
            // though used by Equals, are left out of the hash.
            return PathHelper.GetPathComparer().GetHashCode(node.Name);
        }
    }
}
