/*
 * Reuses the RepId-and-GUID layout of GetChangesetsOnBranchMessage under a separate type.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ResolveChangesetMessage : GetChangesetsOnBranchMessage
    {
    }
}
