/*
 * Declares the server-side branch calls for a repository: creating, checking, renaming, promoting,
 * deleting, hiding and reading branches, and setting a branch head to a changeset. Every call
 * takes orgId first and ends with trId, the caller's SEID and clientMachine, so each
 * implementation receives the same caller context. CreateBranch and CheckBranchExists take a
 * BranchInfo and no separate RepId. The other calls take a RepId and, where one or several
 * branches are meant, long ids, a Guid or a name.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Interfaces
{
    public interface IServerBranchHandler
    {
        /// <summary>
        /// Returns a BranchInfo rather than void. The author and the calling user are passed as
        /// separate SEIDs.
        /// </summary>
        Codice.CM.Common.BranchInfo CreateBranch(
            uint orgId,
            Codice.CM.Common.BranchInfo info,
            Codice.CM.Common.SEID author,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Same as the overload above, plus a ulong utcTimeTicks placed before author, so the
        /// caller can pass the branch time as UTC ticks.
        /// </summary>
        Codice.CM.Common.BranchInfo CreateBranch(
            uint orgId,
            Codice.CM.Common.BranchInfo info,
            ulong utcTimeTicks,
            Codice.CM.Common.SEID author,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes the same BranchInfo shape as CreateBranch, so one object can be tested and then
        /// created; the answer is only a bool.
        /// </summary>
        bool CheckBranchExists(
            uint orgId,
            Codice.CM.Common.BranchInfo info,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Deletes by long branch id together with a DeleteBranchOptions value; nothing is
        /// returned.
        /// </summary>
        void DeleteBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            Codice.CM.Common.DeleteBranchOptions options,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        long PromoteBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        void RenameBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            string newName,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// The two GetBranchInfo overloads look up one branch, this one by Guid brGuid and the next
        /// by long branchId; GetBranchInfoByName adds the name as a third key.
        /// </summary>
        Codice.CM.Common.BranchInfo GetBranchInfo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            System.Guid brGuid,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.BranchInfo GetBranchInfo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Batch form of the long-id lookup: a List of ids goes in and a List of BranchInfo comes
        /// out.
        /// </summary>
        List<Codice.CM.Common.BranchInfo> GetBranchInfos(
            uint orgId,
            Codice.CM.Common.RepId repId,
            List<long> branchIds,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.BranchInfo GetBranchInfoByName(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string branchName,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes no branch key, only the RepId, and returns a BranchInfo array.
        /// </summary>
        Codice.CM.Common.BranchInfo[] GetBranchList(
            uint orgId,
            Codice.CM.Common.RepId repId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.BranchInfo GetMainBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes both the branch and the changeset as long ids within the same RepId.
        /// </summary>
        void UpdateBranchHead(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            long changesetId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        bool IsBranchEmpty(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// HideBranches and UnhideBranches take the same List&lt;long&gt; of branch ids, so one
        /// list can be hidden and later unhidden.
        /// </summary>
        void HideBranches(
            uint orgId,
            Codice.CM.Common.RepId repId,
            List<long> branchIds,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        void UnhideBranches(
            uint orgId,
            Codice.CM.Common.RepId repId,
            List<long> branchIds,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);
    }
}
