/*
 * Root object of the XML merge report, grouping merged items by change kind along with warnings,
 * directory conflicts and file conflicts. Every list is created at construction, so callers can
 * add items without null checks.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Merge.Xml
{
    public class Merge
    {
        public List<MergeItem> Added =
            new List<MergeItem>();
        public List<MergeItem> Deleted =
            new List<MergeItem>();
        public List<MergeItem> Changed =
            new List<MergeItem>();
        public List<MovedMergeItem> Moved =
            new List<MovedMergeItem>();
        public List<MergeItem> PermissionsChanged =
            new List<MergeItem>();
        public List<Warning> Warnings =
            new List<Warning>();
        public List<ConflictedItem> DirConflicts =
            new List<ConflictedItem>();
        public List<ConflictedItem> FileConflicts =
            new List<ConflictedItem>();
    }
}
