/*
 * Describes adding a file at a path, optionally with a protection value; the one-argument
 * constructor passes -1 in its place.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignChangeFileAdd : ForeignChange
    {
        public ForeignChangeFileAdd(string path)
            : base(path, -1)
        {
        }

        public ForeignChangeFileAdd(string path, int fsProtection)
            : base(path, fsProtection)
        {
        }

        public override ForeignChangeType Type
        {
            get { return ForeignChangeType.AddFile; }
        }
    }
}
