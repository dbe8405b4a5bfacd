// STAND-IN: the repository server's BranchHandler (IServerBranchHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using System.Collections.Generic;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class BranchHandler : IServerBranchHandler
    {
        public BranchHandler(Store store)
        {
            mStore = store;
        }

        public Codice.CM.Common.BranchInfo CreateBranch(
            uint orgId,
            Codice.CM.Common.BranchInfo info,
            Codice.CM.Common.SEID author,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateBranch");
        }

        public Codice.CM.Common.BranchInfo CreateBranch(
            uint orgId,
            Codice.CM.Common.BranchInfo info,
            ulong utcTimeTicks,
            Codice.CM.Common.SEID author,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateBranch");
        }

        public bool CheckBranchExists(
            uint orgId,
            Codice.CM.Common.BranchInfo info,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CheckBranchExists");
        }

        public void DeleteBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            Codice.CM.Common.DeleteBranchOptions options,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("DeleteBranch");
        }

        public long PromoteBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("PromoteBranch");
        }

        public void RenameBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            string newName,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("RenameBranch");
        }

        public Codice.CM.Common.BranchInfo GetBranchInfo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            System.Guid brGuid,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetBranchInfo");
        }

        public Codice.CM.Common.BranchInfo GetBranchInfo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetBranchInfo");
        }

        public List<Codice.CM.Common.BranchInfo> GetBranchInfos(
            uint orgId,
            Codice.CM.Common.RepId repId,
            List<long> branchIds,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetBranchInfos");
        }

        public Codice.CM.Common.BranchInfo GetBranchInfoByName(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string branchName,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetBranchInfoByName");
        }

        public Codice.CM.Common.BranchInfo[] GetBranchList(
            uint orgId,
            Codice.CM.Common.RepId repId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetBranchList");
        }

        public Codice.CM.Common.BranchInfo GetMainBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetMainBranch");
        }

        public void UpdateBranchHead(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            long changesetId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("UpdateBranchHead");
        }

        public bool IsBranchEmpty(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("IsBranchEmpty");
        }

        public void HideBranches(
            uint orgId,
            Codice.CM.Common.RepId repId,
            List<long> branchIds,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("HideBranches");
        }

        public void UnhideBranches(
            uint orgId,
            Codice.CM.Common.RepId repId,
            List<long> branchIds,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("UnhideBranches");
        }

        readonly Store mStore;
    }
}
