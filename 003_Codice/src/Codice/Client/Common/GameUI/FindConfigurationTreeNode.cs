/*
 * Returns the first child of a node whose name matches a character span under the given
 * comparison, or null when the node has no children or none matches.
 */
using System;

namespace Codice.Client.Common.GameUI
{
    public static class FindConfigurationTreeNode
    {
        public static ConfigurationTreeNode GetChildByName(
            ConfigurationTreeNode node, ReadOnlySpan<char> name, StringComparison nameComparison)
        {
            if (!node.HasChildren)
                return null;

            foreach (ConfigurationTreeNode child in node.Children)
            {
                // Comparing the span directly avoids allocating a string for the searched name.
                if (name.Equals(child.Name, nameComparison))
                    return child;
            }

            return null;
        }
    }
}
