using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    /// <summary>
    /// Description of IBranchHandler.
    /// </summary>
    public interface IBranchHandler
    {
        /// <summary>
        /// Creates a branch within a repository.
        /// </summary>
        /// <param name="info">Information about the repository.</param>
        /// <returns><see cref="BranchInfo"/></returns>
        BranchInfo CreateBranch(BranchInfo info);

        /// <summary>
        /// Same as CreateBranch(info), with the creation time given in UTC ticks.
        /// </summary>
        BranchInfo CreateBranch(BranchInfo info, ulong utcTimeTicks);

        /// <summary>
        /// Check if a branch with the named passed as param in the repositiory exists.
        /// </summary>
        /// <param name="info">Information about the repository</param>
        bool CheckBranchExists(BranchInfo info);

        /// <summary>
        /// Deletes a branch from a repository.
        /// </summary>
        /// <param name="repId">Branch repository.</param>
        /// <param name="branchId">Branch identification.</param>
        /// <param name="options">Options for deleteing branches.</param>
        void DeleteBranch(RepId repId, long branchId, DeleteBranchOptions options);

        /// <summary>
        /// Renames an existing branch.
        /// </summary>
        /// <param name="repId">Branch identification.</param>
        /// <param name="branchId">Branch identification.</param>
        void RenameBranch(RepId repId, long branchId, string newName);

        /// <summary>
        /// Gets the information related to a particular branch.
        /// </summary>
        /// <param name="reposId">Branch repository.</param>
        /// <param name="brGuid">Branch guid.</param>
        /// <returns><see cref="BranchInfo"/></returns>
        BranchInfo GetBranchInfo(RepId repId, Guid brGuid);

        /// <summary>
        /// Gets the information related to a particular branch.
        /// </summary>
        /// <param name="repido">Repository identification.</param>
        /// <param name="branchId">Branch identification which we want to get.</param>
        /// <returns>Branch with id.</returns>
        BranchInfo GetBranchInfo(RepId repId, long branchId);

        /// <summary>
        /// Gets the info for a list of branch ids
        /// </summary>
        /// <param name="repId">Repository identification</param>
        /// <param name="branchIds">Branch identification</param>
        /// <returns>List of branch info</returns>
        List<BranchInfo> GetBranchInfos(RepId repId, List<long> branchIds);

        /// <summary>
        /// Find a branch within a repository by name.
        /// </summary>
        /// <param name="repId">Information about the repository.</param>
        /// <param name="brName">Branch name.</param>
        /// <returns>Branch information.</returns>
        BranchInfo GetBranchInfoByName(RepId repId, string brName);

        /// <summary>
        /// List all the branches belonging to a repository.
        /// </summary>
        /// <param name="repId">Information about the repository.</param>
        /// <returns>Array of <see cref="BranchInfo"/> </returns>
        BranchInfo[] GetBranchList(RepId repId);

        /// <summary>
        /// Gets the main branch of a repository.
        /// </summary>
        /// <param name="repId">Information about the repository</param>
        /// <returns><see cref="BranchInfo"/></returns>
        BranchInfo GetMainBranch(RepId repId);

        /// <summary>
        /// Sets the newest changeset on a branch
        /// </summary>
        /// <param name="repId">Repository of the branch to update</param>
        /// <param name="branchId">Branch's id</param>
        /// <param name="changesetId">Changeset's id</param>
        void UpdateBranchHead(RepId repId, long branchId, long changesetId);

        /// <summary>
        /// Check if a branch has not any changeset made on it.
        /// </summary>
        /// <param name="repId">Branch's repository.</param>
        /// <param name="branchId">Branch's id.</param>
        bool IsBranchEmpty(RepId repId, long branchId);

        /// <summary>
        /// Causes the corresponding field in the specified branches
        /// to be set to true in the database, so as to mark such branches
        /// as "not visible".
        /// </summary>
        /// <param name="repId">The repository to which the branches belong</param>
        /// <param name="branchIds">The ids of the branches to hide</param>
        void HideBranches(RepId repId, List<long> branchIds);

        /// <summary>
        /// Causes the corresponding field in the specified branches
        /// to be set to false in the database, so as to mark such branches
        /// as "visible" again.
        /// </summary>
        /// <param name="repId">The repository to which the branches belong</param>
        /// <param name="branchIds">The ids of the branches to unhide</param>
        void UnhideBranches(RepId repId, List<long> branchIds);
    }
}
