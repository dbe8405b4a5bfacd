/*
 * Merge kinds as byte values 0 to 4, from a plain merge through an interval subtractive
 * cherry-pick.
 */
namespace Codice.CM.Common
{
    public enum MergeType : byte
    {
        Merge = 0,
        Cherrypicking = 1,
        IntervalCherrypick = 2,
        CherrypickSubtractive = 3,
        IntervalCherrypickSubtractive = 4
    }
}
