/*
 * Download request for one merge node. The base info is built from the node's server, repository,
 * revision id, size, hash, type and path, and WkNode keeps the node so callbacks can update it
 * afterwards.
 */
using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Merge
{
    public class MergeDownloadFileInfo : DownloadFileInfo
    {
        internal WorkspaceTreeNode WkNode;

        internal MergeDownloadFileInfo(
            WorkspaceTreeNode wkNode, bool bFileExist) :
            base(wkNode.RepSpec.Server, wkNode.RevInfo.RepId,
                wkNode.RevInfo.Id, wkNode.RevInfo.Size, wkNode.RevInfo.Hash,
                wkNode.RevInfo.Type, true, wkNode.Name, bFileExist)
        {
            WkNode = wkNode;
        }
    }
}
