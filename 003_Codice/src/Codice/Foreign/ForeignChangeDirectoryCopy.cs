/*
 * Describes a directory copied from another path at a given revision, passing both to the shared
 * copy base and reporting the copy-directory type.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignChangeDirectoryCopy : ForeignChangeCopy
    {
        public ForeignChangeDirectoryCopy(
            string path,
            string copyfrom_path,
            int copyfrom_rev)
            : base(path, copyfrom_path, copyfrom_rev)
        {
        }

        public override ForeignChangeType Type
        {
            get { return ForeignChangeType.CopyDirectory; }
        }
    }
}
