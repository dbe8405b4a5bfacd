/*
 * Decides whether a node's file differs from its recorded local info. It answers false without
 * checking the disk for private, unloaded, revisionless, checked-out or directory nodes; only
 * loaded controlled files reach ChangedFileChecker.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Common.GameUI;

namespace Codice.Client.GameUI.Trees
{
    public static class ConfigurationTreeNodeChangedStatus
    {
        public static bool IsChanged(ConfigurationTreeNode node, string path, bool bIsVfs)
        {
            if (node is PrivateConfigurationTreeNode)
                return false;

            if (!node.IsLoaded)
                return false;

            if (node.RevInfo == null)
                return false;

            if (node.RevInfo.CheckedOut)
                return false;

            if (node.IsDirectory)
                return false;

            return ChangedFileChecker.IsChanged(node.LocalInfo, path, bIsVfs, false);
        }
    }
}
