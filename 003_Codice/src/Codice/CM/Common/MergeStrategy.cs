/*
 * These values differ from the MergeOptions flags (Recursive 1, Weight 2, Manual 4), so converting
 * between the two needs an explicit mapping rather than a cast.
 */
namespace Codice.CM.Common
{
    public enum MergeStrategy : byte
    {
        Weight = 0,
        Recursive = 1,
        Manual = 2
    }
}
