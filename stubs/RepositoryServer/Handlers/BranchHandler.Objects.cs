// STAND-IN: the branch calls of the stand-in repository server (stubs/RepositoryServer): create,
// rename, delete, hide/unhide and look up branches. A branch keeps its full name ("/main/task1");
// its head is BranchInfo.Changeset.
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class BranchHandler
    {
        public BranchInfo CreateBranch(
            uint orgId, BranchInfo info, SEID author, Guid trId, SEID user, string clientMachine)
        {
            // No permission check is made on the user, unlike the real server, which enforces the
            // repository's ACLs on branch creation.
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(info.RepId);
                string parentName = string.Empty;
                long baseCset = info.Changeset;
                if (info.ParentBranch != -1)
                {
                    BranchInfo parent = rep.FindBranch(info.ParentBranch);
                    if (parent == null)
                        throw new CmException("PARENT_BRANCH_NOT_FOUND", info.ParentBranch);
                    parentName = parent.Name;
                    // No changeset given: the branch starts from the parent's head.
                    if (baseCset == -1)
                        baseCset = parent.Changeset;
                }

                string name = parentName + "/" + info.Name;
                if (rep.FindBranch(name) != null)
                    throw new CmException("BRANCH_ALREADY_EXISTS", name);

                BranchInfo branch = rep.NewObject(new BranchInfo(name), user);
                branch.ParentBranch = info.ParentBranch;
                branch.Changeset = baseCset;
                branch.Comment = info.Comment;
                rep.Branches.Add(branch);
                return branch;
            }
        }

        public void DeleteBranch(
            uint orgId, RepId repId, long branchId, DeleteBranchOptions options,
            Guid trId, SEID user, string clientMachine)
        {
            // Deleting a branch also skips the permission check the real server makes.
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                BranchInfo branch = GetBranch(rep, branchId);
                if (rep.Branches.Exists(b => b.ParentBranch == branchId))
                    throw new CmException("CANT_REMOVE_BRANCH_WITH_CHILD_BRANCHES");

                List<ChangesetInfo> csets = rep.Changesets.FindAll(c => c.BranchId == branchId);
                if (csets.Count > 0 && (options & DeleteBranchOptions.IncludeChangesets) == 0)
                    throw new CmException("CANT_REMOVE_BRANCH_WITH_CHANGESETS");

                csets.Sort((a, b) => b.ChangesetId.CompareTo(a.ChangesetId));
                foreach (ChangesetInfo cset in csets)
                    ItemHandler.DeleteChangeset(rep, cset.ChangesetId);

                rep.Branches.Remove(branch);
                rep.HiddenBranches.Remove(branchId);
                rep.AttributeValues.RemoveAll(v => v.SourceObject.Id == branchId);
            }
        }

        public void RenameBranch(
            uint orgId, RepId repId, long branchId, string newName,
            Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                BranchInfo branch = GetBranch(rep, branchId);
                string oldName = branch.Name;
                string name = oldName.Substring(0, oldName.LastIndexOf('/') + 1) + newName;
                if (rep.FindBranch(name) != null)
                    throw new CmException("BRANCH_ALREADY_EXISTS", name);

                foreach (BranchInfo b in rep.Branches)
                {
                    if (b.Name == oldName || b.Name.StartsWith(oldName + "/"))
                        b.Name = name + b.Name.Substring(oldName.Length);
                }
            }
        }

        public BranchInfo GetBranchInfo(
            uint orgId, RepId repId, long branchId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).FindBranch(branchId);
        }

        public BranchInfo GetBranchInfoByName(
            uint orgId, RepId repId, string branchName, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).FindBranch(branchName);
        }

        public BranchInfo GetMainBranch(
            uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).MainBranch;
        }

        public void HideBranches(
            uint orgId, RepId repId, List<long> branchIds, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                foreach (long id in branchIds)
                    rep.HiddenBranches.Add(GetBranch(rep, id).Id);
            }
        }

        public void UnhideBranches(
            uint orgId, RepId repId, List<long> branchIds, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                foreach (long id in branchIds)
                    rep.HiddenBranches.Remove(GetBranch(rep, id).Id);
            }
        }

        static BranchInfo GetBranch(RepositoryData rep, long branchId)
        {
            BranchInfo branch = rep.FindBranch(branchId);
            if (branch == null)
                throw new CmException("BR_NOT_FOUND", branchId);
            return branch;
        }
    }
}
