using System;

namespace Codice.CM.Common.Replication
{
    /// <summary>
    /// Identifies the endpoint that a replication link between two repositories goes through.
    /// </summary>
    [Serializable]
    public class ReplicationEndpointIdentification
    {
    }
}
