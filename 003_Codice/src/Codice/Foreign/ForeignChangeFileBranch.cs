/*
 * Describes a file branched from another path at a given source revision, passing all three values
 * to the shared copy base.
 */
using System;

namespace Codice.Foreign
{
    public class ForeignChangeFileBranch : ForeignChangeCopy
    {
        public ForeignChangeFileBranch(
            string path,
            string branchfrom_path,
            int branchfrom_rev)
            : base(path, branchfrom_path, branchfrom_rev)
        {
        }

        public override ForeignChangeType Type
        {
            get { return ForeignChangeType.BranchFile; }
        }
    }
}
