using System;
using System.Collections.Generic;

using Codice.Foreign;
using Codice.Foreign.P4.Tasks.CommandLine;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Leaves out of a changelist the files that the skip list names: each line is a path under
    /// the branch ("libs/big" skips //depot/branch/libs/big and everything below it), or a depot
    /// path when it starts with "//". Blank lines are ignored. Each skipped file is reported.
    /// </summary>
    internal static class SkipP4Paths
    {
        internal static List<P4FileMetaData> Skip(
            int changelistId,
            string p4BranchPath,
            List<P4FileMetaData> p4Files,
            string[] p4PathsToSkip,
            StringComparison pathComparison,
            SyncReport report)
        {
            if (p4PathsToSkip.Length == 0)
                return p4Files;

            List<string> skippedPaths = GetSkippedPaths(p4BranchPath, p4PathsToSkip);
            List<P4FileMetaData> result = new List<P4FileMetaData>();

            foreach (P4FileMetaData p4File in p4Files)
            {
                string skippedPath = FindSkippedPath(p4File.DepotPath, skippedPaths, pathComparison);

                if (skippedPath == null)
                {
                    result.Add(p4File);
                    continue;
                }

                BuildP4CommitChanges.ReportSkippedChange(changelistId, p4File,
                    "The path is skipped by the entry " + skippedPath, report);
            }

            return result;
        }

        static List<string> GetSkippedPaths(string p4BranchPath, string[] p4PathsToSkip)
        {
            List<string> result = new List<string>();

            foreach (string line in p4PathsToSkip)
            {
                string path = line.Trim();

                if (path.Length == 0)
                    continue;

                if (!path.StartsWith(DEPOT_PATH_PREFIX))
                    path = p4BranchPath.TrimEnd('/') + "/" + path.Trim('/');

                result.Add(path.TrimEnd('/'));
            }

            return result;
        }

        static string FindSkippedPath(
            string depotPath, List<string> skippedPaths, StringComparison pathComparison)
        {
            foreach (string skippedPath in skippedPaths)
            {
                if (string.Equals(depotPath, skippedPath, pathComparison) ||
                    IsP4DepotPathUnderFolder.IsUnder(depotPath, skippedPath, pathComparison))
                    return skippedPath;
            }

            return null;
        }

        const string DEPOT_PATH_PREFIX = "//";
    }
}
