using System;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Helper class that calculates the corresponding Perforce branch
    /// for a specific depot file path. For example, given as parameters
    /// 
    /// //depot/main/file1.cs
    /// 
    /// the result depends on how branches folder is defined:
    /// 
    /// - if no branches folder is specified (ie. no branches), then the result is
    /// 
    /// //depot/main
    /// 
    /// - if //depot/branches is specified, and the existing branches
    /// are main, dev/v1 then the result is
    /// 
    /// //depot/main
    /// 
    /// - if //depot/branches is specified, and the existing branches
    /// are dev/v1 and feature/v2, then the result is
    /// 
    /// null
    /// 
    /// since there's not matching depot path
    /// </summary>
    internal static class GetP4BranchPath
    {
        /// <summary>
        /// The main branch is tested first, so a main path that sits under the branches folder
        /// still resolves to the main branch.
        /// </summary>
        internal static bool TryFromDepotPath(
            string depotPath, 
            string p4MainBranch, 
            string p4BranchesFolder,
            StringComparison pathComparison, 
            out string p4BranchPath)
        {
            if (IsP4DepotPathUnderFolder.IsUnder(depotPath, p4MainBranch, pathComparison))
            {
                p4BranchPath = p4MainBranch;
                return true;
            }

            // With no branches folder, every path outside the main branch is unresolved.
            if (string.IsNullOrEmpty(p4BranchesFolder))
            {
                p4BranchPath = null;
                return false;
            }

            if (!IsP4DepotPathUnderFolder.IsUnder(depotPath, p4BranchesFolder, pathComparison))
            {
                p4BranchPath = null;
                return false;
            }

            // The search starts one character after the folder's trailing separator, so it finds
            // the slash that ends the first segment below the folder. For
            // //depot/branches/dev/v1/file1.cs that gives //depot/branches/dev, one level only.
            int separator = depotPath.IndexOf('/', p4BranchesFolder.Length + 1);

            // With no further slash, the path is a file or name directly inside the branches
            // folder, which has no branch segment.
            if (separator == -1)
            {
                p4BranchPath = null;
                return false;
            }

            // p4BranchesFolder = //depot/branches
            // depotPath = //depot/branches/dev/v1/file1.cs
            p4BranchPath = depotPath.Substring(0, separator);
            return true;
        }
    }
}
