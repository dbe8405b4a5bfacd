/*
 * Pairs a merge FileConflict with the path it applies to, both set once at construction.
 */
using Codice.CM.Common.Merge;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    internal class FileConflictWithPath
    {
        internal FileConflictWithPath(string path, FileConflict conflict)
        {
            Path = path;
            Conflict = conflict;
        }

        internal FileConflict Conflict;
        internal string Path;
    }
}
