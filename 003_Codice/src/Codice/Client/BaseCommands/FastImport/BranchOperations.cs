using System.Collections.Generic;

using Codice.Client.BaseCommands.Import;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.FastImport
{
    /// <summary>
    /// Gives the id of the branch that an imported commit goes to, creating it (and its missing
    /// parents) when the repository lacks it. A stream branch name becomes a branch path by
    /// turning the separator into "/": with "-", "main-task" goes to /main/task.
    /// </summary>
    class BranchOperations
    {
        internal BranchOperations(RepositoryInfo repInfo, string branchSeparator)
        {
            mRepInfo = repInfo;
            mBranchSeparator = branchSeparator;
        }

        internal long GetBranch(Commit c)
        {
            return GetBranchId(GetFullName(c.BranchName));
        }

        string GetFullName(string branchName)
        {
            if (string.IsNullOrEmpty(mBranchSeparator))
                return "/" + branchName;

            return "/" + branchName.Replace(mBranchSeparator, "/");
        }

        long GetBranchId(string fullName)
        {
            long branchId;
            if (mBranchIds.TryGetValue(fullName, out branchId))
                return branchId;

            BranchInfo branch = CmConnection.Get().GetBranchHandler(mRepInfo.Server).
                GetBranchInfoByName(mRepInfo.Id, fullName);

            if (branch == null)
                branch = CreateBranch(fullName);

            mBranchIds[fullName] = branch.Id;
            return branch.Id;
        }

        BranchInfo CreateBranch(string fullName)
        {
            int separatorIndex = fullName.LastIndexOf('/');

            // The parent is created first, so a new child branch always has one to hang from.
            if (separatorIndex > 0)
                GetBranchId(fullName.Substring(0, separatorIndex));

            mLog.InfoFormat("Creating the branch {0}", fullName);

            return new BranchCmdImpl(null).CreateBranch(
                mRepInfo, fullName, 0, string.Empty);
        }

        readonly RepositoryInfo mRepInfo;
        readonly string mBranchSeparator;
        readonly Dictionary<string, long> mBranchIds = new Dictionary<string, long>();

        static readonly ILog mLog = LogManager.GetLogger("fast-import");
    }
}
