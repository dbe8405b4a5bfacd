/*
 * Selects a path through a branch, label, checkout or shelve selector. It is recursive unless set
 * otherwise.
 */
namespace Codice.CM.Common.Selectors
{
    public class ItemSelector : BaseSelector
    {
        public string path;
        public BranchSelector branch;
        public LabelSelector label;
        public CheckoutBranch checkout;
        public ShelveSelector shelve;

        public bool recursive = true;
    }
}
