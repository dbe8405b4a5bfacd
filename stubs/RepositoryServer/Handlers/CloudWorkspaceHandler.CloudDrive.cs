// STAND-IN: the cloud-drive calls of the stand-in repository server (stubs/RepositoryServer): a
// cloud workspace is a WorkspaceStorage repository, shared with the user who creates it.
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;

namespace Stubs.RepositoryServer
{
    partial class CloudWorkspaceHandler
    {
        public RepId CreateWorkspace(
            uint orgId, string name, SEID author, System.Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                if (mStore.FindRepository(name) != null)
                    throw new CmException("REP_ALREADY_EXISTS", name, mStore.ServerName);

                SEID owner = new SEID(user.Data, false);
                RepositoryData rep = mStore.CreateRepository(
                    name, RepositoryType.WorkspaceStorage, owner);
                mStore.WorkspaceShares.Add(new WorkspaceShareInfo(rep.Info.Id, name, owner));
                return rep.Info.Id;
            }
        }

        public List<WorkspaceShareInfo> GetWorkspaceSharesForCallingUser(
            uint orgId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.WorkspaceShares.FindAll(share => share.User.Data == user.Data);
        }

        // The stand-in makes no connections (CreateBelbenexConnection is not served), so a
        // workspace that exists has none.
        public List<BelbenexConnectionInfo> GetBelbenexConnections(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                mStore.GetRepository(repId);
                return new List<BelbenexConnectionInfo>();
            }
        }
    }
}
