/*
 * Orders update warnings by path and, for equal paths, by operation: Delete, then Move, then Add,
 * with Change last. Move warnings are placed by their source path. This is the same ranking
 * FastUpdateChangesPathComparer applies to differences.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class FastUpdateWarningPathComparer : IComparer<FastUpdateWarning>
    {
        public int Compare(FastUpdateWarning warning1, FastUpdateWarning warning2)
        {
            if (ReferenceEquals(warning1, warning2))
                return 0;

            string path1 = GetPath(warning1);
            string path2 = GetPath(warning2);

            int compResult = mPathComparer.Compare(path1, path2);

            if (compResult != 0)
                return compResult;

            // Example: warning1 a Change and warning2 a Delete at /a compare as 1, so the Delete
            // comes first.
            if (warning1.Operation == FastUpdateWarningOperation.Change)
                return 1;

            if (warning2.Operation == FastUpdateWarningOperation.Change)
                return -1;

            if (warning1.Operation == FastUpdateWarningOperation.Delete)
                return -1;

            if (warning2.Operation == FastUpdateWarningOperation.Delete)
                return 1;

            if (warning1.Operation == FastUpdateWarningOperation.Move)
                return -1;

            if (warning2.Operation == FastUpdateWarningOperation.Move)
                return 1;

            if (warning1.Operation == FastUpdateWarningOperation.Add)
                return -1;

            if (warning2.Operation == FastUpdateWarningOperation.Add)
                return 1;

            return compResult;
        }

        private string GetPath(FastUpdateWarning warning)
        {
            // The cast relies on every Move warning being a FastUpdateMovedWarning, whose
            // constructor always sets Move.
            if (warning.Operation == FastUpdateWarningOperation.Move)
                return ((FastUpdateMovedWarning)warning).SrcPath;

            return warning.Path;
        }

        StringComparer mPathComparer = PathHelper.GetPathSorter();
    }
}
