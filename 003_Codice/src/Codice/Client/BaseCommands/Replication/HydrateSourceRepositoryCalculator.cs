/*
 * Finds the repository that a changeset or branch was replicated from and returns it as a
 * RepositorySpec built from the repository name and server. For a changeset it first asks the
 * server's replication handler for the replication source of that single object. If there is none,
 * it falls back to the replication log of the changeset's branch. The branch path reads the first
 * entry of the branch's sorted replication log. Both paths return null when the spec is null, the
 * object can't be resolved, or no source is found.
 */
using System.Collections;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.CM.Common.Replication;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Replication
{
    internal  static class HydrateSourceRepositoryCalculator
    {
        internal static RepositorySpec GetChangesetSourceRepository(
            ChangesetSpec csSpec)
        {
            if (csSpec == null)
                return null;

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get()
                .GetRepInfo(csSpec.repSpec);
            ChangesetInfo cs = new SpecResolver().ResolveChangesetSpec(csSpec);

            if (cs == null)
                return null;

            // Only one changeset id is queried, so only the first element of the result is
            // examined.
            IList repSources = CmConnection.Get().GetReplicationHandler(
                csSpec.repSpec.Server).GetReplicationSourcesForObjects(
                    repInfo.Id, new long[] { cs.Id });

            if (repSources != null && repSources.Count > 0 && repSources[0] != null)
            {
                return BuildRepositorySpec(
                    (ReplicationSourceInfo)repSources[0]);
            }

            // When the changeset has no recorded source, the source of the branch it belongs to is
            // used instead.
            BranchInfo br = CmConnection.Get()
                .GetBranchHandler(csSpec.repSpec.Server)
                .GetBranchInfo(repInfo.Id, cs.BranchId);

            if (br == null)
                return null;

            return GetBranchSourceRepository(repInfo, br.Id);
        }

        internal static RepositorySpec GetBranchSourceRepository(BranchSpec brSpec)
        {
            if (brSpec == null)
                return null;

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get()
                .GetRepInfo(brSpec.repSpec);

            SpecResolver resolver = new SpecResolver(repInfo);

            long brId = resolver.GetObjectIdFromSpec(brSpec);

            // GetObjectIdFromSpec returns -1 when the branch is not found, and that case is
            // treated as having no source.
            if (brId == -1)
                return null;

            return GetBranchSourceRepository(repInfo, brId);
        }

        static RepositorySpec GetBranchSourceRepository(
            RepositoryInfo repInfo,
            long brId)
        {
            ReplicationLogEntryInfo[] entries =
                ReplicationQuerier.GetSortedReplicationLogsFromBranch(repInfo,
                    brId);

            if (entries == null || entries.Length == 0)
                return null;

            // The log entries come back already sorted, and the source of the first entry is taken
            // as the branch's origin.
            ReplicationLogEntryInfo entry = entries[0];

            return BuildRepositorySpec(entry.Source);
        }

        static RepositorySpec BuildRepositorySpec(
            ReplicationSourceInfo sourceInfo)
        {
            // The source's server is passed as an already resolved server.
            return RepositorySpec.BuildFromNameAndResolvedServer(
                sourceInfo.RepositoryName,
                sourceInfo.Server);
        }
    }
}
