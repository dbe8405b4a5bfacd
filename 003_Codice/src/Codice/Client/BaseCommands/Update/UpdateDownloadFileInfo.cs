/*
 * A download request for one updated file, built from the update node's revision: server,
 * repository id, revision id, size, hash and type, plus the node path and whether the file already
 * exists. It keeps the node so the download callbacks can reach its mount repository and tree
 * node.
 */
using Codice.Client.BaseCommands.Download;

namespace Codice.Client.BaseCommands.Update
{
    internal class UpdateDownloadFileInfo : DownloadFileInfo
    {
        internal UpdateDownloadFileInfo(
            UpdateNode node,
            bool bFileExist)
            : base(
                node.Mount.RepSpec.Server,
                node.TreeNode.RevInfo.RepId,
                node.TreeNode.RevInfo.Id,
                node.TreeNode.RevInfo.Size,
                node.TreeNode.RevInfo.Hash,
                node.TreeNode.RevInfo.Type,
                /*immutable used in the update file downloader children (step 2) */
                true,
                node.Path,
                bFileExist)
        {
            Node = node;
        }

        internal UpdateNode Node;
    }
}
