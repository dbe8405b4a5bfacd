/*
 * Maps each MergeType to the fixed text key stored for it and back, so Compose followed by Parse
 * returns the starting value for the five listed types.
 */
using Codice.CM.Common;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    internal static class MergeTypeParser
    {
        internal static MergeType Parse(string typeStr)
        {
            // Matching is exact and case-sensitive; any other text, including null, falls back to
            // Merge, so "merge" also becomes Merge, but only by that fallback.
            switch (typeStr)
            {
                case MERGE_KEY:
                    return MergeType.Merge;

                case CHERRYPICKING_KEY:
                    return MergeType.Cherrypicking;

                case INTERVAL_CHERRY_KEY:
                    return MergeType.IntervalCherrypick;

                case CHERRYPICKING_SUBTRACTIVE_KEY:
                    return MergeType.CherrypickSubtractive;

                case INTERVAL_SUBTRACTIVE_KEY:
                    return MergeType.IntervalCherrypickSubtractive;
            }

            return MergeType.Merge;
        }

        internal static string Compose(MergeType type)
        {
            switch (type)
            {
                case MergeType.Merge:
                    return MERGE_KEY;

                case MergeType.Cherrypicking:
                    return CHERRYPICKING_KEY;

                case MergeType.IntervalCherrypick:
                    return INTERVAL_CHERRY_KEY;

                case MergeType.CherrypickSubtractive:
                    return CHERRYPICKING_SUBTRACTIVE_KEY;

                case MergeType.IntervalCherrypickSubtractive:
                    return INTERVAL_SUBTRACTIVE_KEY;
            }

            // Unlisted enum values are written as the Merge key and so read back as Merge.
            return MERGE_KEY;
        }

        const string MERGE_KEY = "Merge";
        const string CHERRYPICKING_KEY = "Cherrypicking";
        const string INTERVAL_CHERRY_KEY = "IntervalCherrypick";
        const string CHERRYPICKING_SUBTRACTIVE_KEY = "CherrypickSubtractive";
        /// <summary>
        /// These are stored keys, not enum names: this one differs from
        /// IntervalCherrypickSubtractive, and changing any key would stop already stored text from
        /// parsing to its type.
        /// </summary>
        const string INTERVAL_SUBTRACTIVE_KEY = "IntervalSubtractive";
    }
}
