/*
 * Branch selector with optional revision number, changeset, smart flag and inheritance-cut text.
 */
namespace Codice.CM.Common.Selectors
{
    public class BranchSelector : BaseSelector
    {
        public string revno;
        public string changeset;
        public bool smart;

        public string cutInheritance = null;
    }
}
