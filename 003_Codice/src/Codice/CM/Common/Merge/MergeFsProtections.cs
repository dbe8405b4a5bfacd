/*
 * Three-way merges filesystem protection bit masks, keeping bits set on both sides or newly set on
 * one side.
 */
namespace Codice.CM.Common.Merge
{
    public static class MergeFsProtections
    {
        public static int Merge(int baseItemFsProtection, int srcItemFsProtection, int dstItemFsProtection)
        {
            if (srcItemFsProtection == dstItemFsProtection)
                return dstItemFsProtection;

            // Each side term reduces to src & ~base or dst & ~base, so a bit dropped on one side
            // is dropped. For example, base 110, src 100 and dst 111 give 101.
            return (srcItemFsProtection & dstItemFsProtection)
                | (srcItemFsProtection & ~(baseItemFsProtection & srcItemFsProtection))
                | (dstItemFsProtection & ~(baseItemFsProtection & dstItemFsProtection));
        }
    }
}
