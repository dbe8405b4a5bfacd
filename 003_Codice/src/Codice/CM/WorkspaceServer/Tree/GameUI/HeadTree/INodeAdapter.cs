/*
 * Each member is one step that xlink expansion applies to a node of type T: walking its children,
 * recognising an xlink and reading its ClientXlink, and loading the content the xlink points to
 * for a mount, repository, changeset and root path. AddChild grafts nodes into the tree.
 */
using System.Collections;

using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.DataStore.Trees;

namespace Codice.CM.WorkspaceServer.Tree.GameUI.HeadTree
{
    /// <summary>
    /// What the generic xlink expansion needs from a kind of tree node.
    /// </summary>
    interface INodeAdapter<T>
    {
        bool HasChildren(T node);
        IEnumerable GetChildren(T node);
        bool IsXlinkNode(T node);
        ClientXlink GetXlink(T node);
        RevisionInfo GetRevision(T node);
        void UpdateXlinkRootRevision(T node, RevisionInfo revInfo);
        void AddChild(T node, T child);
        MountTreeContent<T> GetTargetContent(
            WorkspaceInfo wkInfo,
            T xlinkNode,
            MountPointId mountId,
            RepositoryInfo repInfo,
            long csetId,
            string rootCmPath);
    }
}
