/*
 * Describes adding a directory at a path; it carries no protection value, so -1 is passed to the
 * base constructor.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignChangeDirectoryAdd : ForeignChange
    {
        public ForeignChangeDirectoryAdd(string path)
            : base(path, -1)
        {
        }

        public override ForeignChangeType Type
        {
            get { return ForeignChangeType.AddDirectory; }
        }
    }
}
