/*
 * Describes restoring a previously deleted directory at a path; no protection value is carried, so
 * -1 is passed.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignChangeDirectoryUndelete : ForeignChange
    {
        public ForeignChangeDirectoryUndelete(string path)
            : base(path, -1)
        {
        }

        public override ForeignChangeType Type
        {
            get { return ForeignChangeType.UndeleteDirectory; }
        }
    }
}
