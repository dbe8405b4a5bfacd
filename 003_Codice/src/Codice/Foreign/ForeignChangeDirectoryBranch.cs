/*
 * Describes a directory branched from another path at a given source revision; the path, source
 * path and revision go unchanged to the shared copy base.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignChangeDirectoryBranch : ForeignChangeCopy
    {
        public ForeignChangeDirectoryBranch(
            string path,
            string branchfrom_path,
            int branchfrom_rev)
            : base(path, branchfrom_path, branchfrom_rev)
        {
        }

        public override ForeignChangeType Type
        {
            get { return ForeignChangeType.BranchDirectory; }
        }
    }
}
