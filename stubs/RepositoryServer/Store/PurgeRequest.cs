// STAND-IN: one purge request of the stand-in repository server (stubs/RepositoryServer): the
// report worked out when it was registered (file types, items, revisions, sizes), the ids of the
// revisions whose data it removes, and when it was registered, started and ended.
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Purge;

namespace Stubs.RepositoryServer
{
    public class PurgeRequest
    {
        public RepId RepId;
        public PurgeReport Report;
        public List<long> RevisionIds = new List<long>();
        public DateTime CalculationUtc;
        public DateTime StartUtc;
    }
}
