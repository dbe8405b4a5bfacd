/*
 * Turns a list of differences into report lines of the form <code@workspacePath>, one for each
 * difference that is kept. Convert sorts the list with FastUpdateChangesPathComparer.
 * IsDifferenceNeeded then filters it, and GetUpdatedItemReportLine maps each remaining
 * difference's server path to a path under the workspace and pairs it with a one-letter status
 * code.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Merge;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public static class ConvertDifferencesToUpdatedItemsReport
    {
        public static List<string> Convert(string wkPath, List<Difference> differences)
        {
            List<string> result = new List<string>();

            if (differences == null || differences.Count == 0)
                return result;

            // Sorts the caller's list in place, so the caller sees the new order too;
            // single-element lists are left untouched.
            if (differences.Count > 1)
                differences.Sort(new FastUpdateChangesPathComparer());

            foreach (Difference diff in differences)
            {
                if (!IsDifferenceNeeded(diff))
                    continue;

                result.Add(GetUpdatedItemReportLine(wkPath, diff));
            }

            return result;
        }

        static bool IsDifferenceNeeded(Difference diff)
        {
            // Moved entries never produce a line, and any other non-Changed status is kept as is;
            // a Changed entry is kept only if it is not an xlink change and its content changed.
            if (diff.Status == Difference.DiffNodeStatus.Moved)
                return false;

            if (diff.Status != Difference.DiffNodeStatus.Changed)
                return true;

            // xlink changed
            if (diff is DiffXlinkChanged)
                return false;

            return diff.IsContentChanged;
        }

        static string GetUpdatedItemReportLine(string wkPath, Difference diff)
        {
            string code = GetCodeFromDifference(diff);
            string wkItemPath = WorkspacePath.GetWorkspacePathFromCmPath(
                wkPath,
                diff.Path,
                Path.DirectorySeparatorChar);
            // An Added difference yields a line that starts with "<C@", continues with the
            // workspace path of the item and ends with ">".
            return "<" + code + "@" + wkItemPath + ">";
        }

        /// <summary>
        /// Added maps to C, Deleted to D, and anything else to U.
        /// </summary>
        static string GetCodeFromDifference(Difference diff)
        {
            if (diff.Status == Difference.DiffNodeStatus.Added)
                return "C";
            if (diff.Status == Difference.DiffNodeStatus.Deleted)
                return "D";
            return "U";
        }
    }
}
