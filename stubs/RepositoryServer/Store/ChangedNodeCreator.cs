// STAND-IN: makes the nodes of the changed trees that clients check in to the stand-in repository
// server (stubs/RepositoryServer), as the protocol's reader of those trees asks for.
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    class ChangedNodeCreator : SerializedTreeChangedNode.ITreeChangedNodeCreator
    {
        public ChangedNode CreateTreeChangedNode(string name, RevisionInfo revInfo, TreeNodeStatus status)
        {
            return new ChangedNode(name, revInfo, status);
        }
    }
}
