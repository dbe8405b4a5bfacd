// STAND-IN: the branch lookups of the stand-in repository server that solving a workspace
// selector, switching and the checkin need: by id, guid and name, and the main branch (and a
// plain branch create). An unknown branch answers null, which the client takes as "not found".
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class BranchHandler
    {
        // Only what switching to a new branch needs: the child of a parent branch, its head at
        // the changeset it starts from.
        public BranchInfo CreateBranch(
            uint orgId, BranchInfo info, SEID author, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(info.RepId);
                BranchInfo parent = rep.FindBranch(info.ParentBranch);
                string name = (parent == null ? "" : parent.Name) + "/" + info.Name;
                if (rep.FindBranch(name) != null)
                    throw new CmException("BRANCH_ALREADY_EXISTS", name);

                BranchInfo branch = new BranchInfo(name);
                rep.Init(branch, rep.NewObjectId(), Guid.NewGuid(), DateTime.UtcNow);
                branch.Owner = new SEID(user.Data, false);
                branch.ParentBranch = info.ParentBranch;
                // -1: from the parent's head.
                branch.Changeset = info.Changeset != -1 || parent == null ? info.Changeset : parent.Changeset;
                branch.Comment = info.Comment;
                rep.Branches.Add(branch);
                return branch;
            }
        }

        public BranchInfo GetMainBranch(
            uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).MainBranch;
        }

        public BranchInfo GetBranchInfo(
            uint orgId, RepId repId, Guid brGuid, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).FindBranch(brGuid);
        }

        public BranchInfo GetBranchInfo(
            uint orgId, RepId repId, long branchId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).FindBranch(branchId);
        }

        public List<BranchInfo> GetBranchInfos(
            uint orgId, RepId repId, List<long> branchIds, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                List<BranchInfo> result = new List<BranchInfo>();
                foreach (long id in branchIds)
                {
                    BranchInfo branch = rep.FindBranch(id);
                    if (branch != null)
                        result.Add(branch);
                }
                return result;
            }
        }

        public BranchInfo GetBranchInfoByName(
            uint orgId, RepId repId, string branchName, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).FindBranch(branchName);
        }
    }
}
