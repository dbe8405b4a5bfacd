/*
 * Wraps single round trips to the repository server for the sync code. Each method takes the
 * server and id from a RepositoryInfo, gets the shared connection from CmConnection.Get(), picks
 * its item or branch handler and forwards one call. The query methods build a Query for one object
 * type and cast the untyped result to the list type that object type comes back as. The other
 * methods pass ids or a prepared object straight through. No state is kept between calls, so they
 * can be called in any order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Sync
{
    internal static class PlasticOperations
    {
        internal static List<BranchInfo> GetBranches(RepositoryInfo repInfo)
        {
            // A Query with only the branch object type set carries no other filter; the result
            // arrives as a plain IList and is cast element by element to BranchInfo.
            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Branch;

            IList result = CmConnection.Get().GetItemHandler(repInfo.Server).
                ExecuteSimpleQuery(repInfo.Id, query) as IList;

            return result.Cast<BranchInfo>().ToList();
        }

        internal static IList<MarkerInfo> GetMarkers(RepositoryInfo repInfo)
        {
            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Marker;

            // Markers come back wrapped in a MarkerExtendedInfoArray, so its Data elements are
            // cast to MarkerInfo before being copied into a new list.
            MarkerExtendedInfoArray result = CmConnection.Get().GetItemHandler(repInfo.Server).
                ExecuteSimpleQuery(repInfo.Id, query) as MarkerExtendedInfoArray;

            return result.Data.Cast<MarkerInfo>().ToList();
        }

        internal static List<ChangesetInfo> GetChangesets(RepositoryInfo repInfo)
        {
            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Changeset;

            ChangesetExtendedInfoArray result = CmConnection.Get().GetItemHandler(repInfo.Server).
                ExecuteSimpleQuery(repInfo.Id, query) as ChangesetExtendedInfoArray;

            return result.Data.Cast<ChangesetInfo>().ToList();
        }

        internal static List<RevisionInfo> GetRevisions(RepositoryInfo repInfo)
        {
            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Revision;

            // Unlike the other queries, the revision result is cast straight to List<RevisionInfo>
            // and returned as is, with no Cast or copy.
            return CmConnection.Get().GetItemHandler(repInfo.Server).
                ExecuteSimpleQuery(repInfo.Id, query) as List<RevisionInfo>;
        }

        internal static List<RevisionInfo> GetRevisionsForIds(RepositoryInfo repInfo, List<long> revIds)
        {
            return CmConnection.Get().GetItemHandler(repInfo.Server).
                GetRevisionsInfo(repInfo.Id, revIds);
        }

        internal static BranchInfo GetMainBranch(RepositoryInfo repInfo)
        {
            return CmConnection.Get().GetBranchHandler(repInfo.Server).
                GetMainBranch(repInfo.Id);
        }

        internal static ChangesetInfo LoadChangesetInfoFromCsetId(
            RepositoryInfo repInfo, long csetId)
        {
            return CmConnection.Get().GetItemHandler(repInfo.Server).
                GetChangesetInfo(repInfo.Id, csetId);
        }

        internal static BranchInfo CreateBranch(RepositoryInfo repInfo,
            string brName, long parentBranchId, long csetId)
        {
            // The branch is built locally from its name, repository id, parent branch id and
            // changeset id, then sent to the branch handler, which returns the created BranchInfo.
            BranchInfo branch = new BranchInfo();
            branch.Name = brName;
            branch.RepId = repInfo.Id;
            branch.ParentBranch = parentBranchId;
            branch.Changeset = csetId;

            return CmConnection.Get().GetBranchHandler(repInfo.Server).
                CreateBranch(branch);
        }
    }
}
