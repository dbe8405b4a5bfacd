// STAND-IN: the replications that the stand-in repository server (stubs/RepositoryServer) has
// going, by the transaction id it answered when each started.
using System;
using System.Collections.Generic;

namespace Stubs.RepositoryServer
{
    public partial class Store
    {
        public readonly Dictionary<Guid, ReplicationJob> Replications = new Dictionary<Guid, ReplicationJob>();
    }
}
