/*
 * Maps a merge source's options to a MergeType.
 */
namespace Codice.CM.Common.Merge
{
    public class MergeTypeTranslator
    {
        public static MergeType GetMergeType(
            MergeSource mergeSource)
        {
            MergeOptions mergeOptions = mergeSource.mergeOptions;

            // Subtractive is tested before cherrypick, so options with both flags give a
            // subtractive type. The interval flag then picks the interval variant, and with
            // neither flag the result is Merge.
            if (MergeOptionsChecker.IsSubstractive(mergeOptions))
            {
                return MergeOptionsChecker.IsInterval(
                    mergeSource.mergeOptions) ?
                    MergeType.IntervalCherrypickSubtractive :
                    MergeType.CherrypickSubtractive;
            }

            if (MergeOptionsChecker.IsCherrypick(mergeOptions))
            {
                return MergeOptionsChecker.IsInterval(mergeSource.mergeOptions) ?
                    MergeType.IntervalCherrypick :
                    MergeType.Cherrypicking;
            }

            return MergeType.Merge;
        }
    }
}
