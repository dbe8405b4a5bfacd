/*
 * Immutable record of one revision of a depot file: its path, its revision number, its changelist
 * and the integration entries attached to it.
 */
using System.Collections.Generic;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public class P4FileHistory
    {
        public readonly string DepotPath;
        public readonly int RevisionNumber;
        public readonly int ChangelistId;
        public readonly List<P4RevisionIntegrationSummary> IntegrationSummaries;

        /// <summary>
        /// Gives each record its own empty list, so entries added to one record never show up in
        /// another.
        /// </summary>
        public P4FileHistory(string depotPath, int revNumber, int changelist)
                       : this(depotPath, revNumber, changelist,
                              new List<P4RevisionIntegrationSummary>())
        {
        }

        public P4FileHistory(string depotPath, int revNumber, int changelist,
                             List<P4RevisionIntegrationSummary> summaries)
        {
            DepotPath = depotPath;
            RevisionNumber = revNumber;
            ChangelistId = changelist;
            IntegrationSummaries = summaries;
        }
    }
}
