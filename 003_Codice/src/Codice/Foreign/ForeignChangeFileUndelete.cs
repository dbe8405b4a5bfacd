/*
 * Describes restoring a previously deleted file at a path, with -1 passed as its protection value.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignChangeFileUndelete : ForeignChange
    {
        public ForeignChangeFileUndelete(string path)
            : base(path, -1)
        {
        }

        public override ForeignChangeType Type
        {
            get { return ForeignChangeType.UndeleteFile; }
        }
    }
}
