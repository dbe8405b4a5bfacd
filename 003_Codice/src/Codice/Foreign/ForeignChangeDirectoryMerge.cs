/*
 * Describes a directory merged from another path at a given revision; it differs from the copy and
 * branch variants only in the change type it reports.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignChangeDirectoryMerge : ForeignChangeCopy
    {
        public ForeignChangeDirectoryMerge(
            string path,
            string mergefrom_path,
            int mergefrom_rev)
            : base(path, mergefrom_path, mergefrom_rev)
        {
        }

        public override ForeignChangeType Type
        {
            get { return ForeignChangeType.MergeDirectory; }
        }
    }
}
