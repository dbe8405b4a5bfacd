/*
 * Shared name comparison for tree nodes: one lazily created instance, configured through Init,
 * that TreeNode uses for name lookups and its duplicate-name check.
 */
namespace Codice.CM.Common.Tree
{
    public class FSComparer
    {
        public void Init(INameComparer nameComparer)
        {
            mNameComparer = nameComparer;
        }

        public static FSComparer Get()
        {
            if (mInstance == null)
                mInstance = new FSComparer();

            return mInstance;
        }

        public bool IsSameName(string nameA, string nameB)
        {
            // Until Init supplies a comparer, names match only when they are ordinally equal, case
            // included.
            if (mNameComparer == null)
                return (nameA == nameB);

            return mNameComparer.IsSameName(nameA, nameB);
        }

        INameComparer mNameComparer = null;

        static FSComparer mInstance;
    }
}
