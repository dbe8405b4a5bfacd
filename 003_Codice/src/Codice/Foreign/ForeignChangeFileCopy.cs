/*
 * Describes a file copied from another path at a given revision; the copy base holds the source
 * path and revision.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignChangeFileCopy : ForeignChangeCopy
    {
        public ForeignChangeFileCopy(
            string path,
            string copyfrom_path,
            int copyfrom_rev)
            : base(path, copyfrom_path, copyfrom_rev)
        {
        }

        public override ForeignChangeType Type
        {
            get { return ForeignChangeType.CopyFile; }
        }
    }
}
