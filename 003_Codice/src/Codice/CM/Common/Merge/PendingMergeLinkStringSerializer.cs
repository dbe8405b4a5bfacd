/*
 * Turns pending merge links into one semicolon-separated string. Each link is written as a merge
 * type, an optional base changeset and a source changeset, each qualified with the repository name
 * and server.
 */
namespace Codice.CM.Common.Merge
{
    public static class PendingMergeLinkStringSerializer
    {
        public static string ConvertMergeLinksToString(
            PendingMergeLink[] pendingMergeLinks,
            string repName,
            string serverForDisplay)
        {
            // A null array gives an empty string, and an empty array gives one too through
            // string.Join.
            if (pendingMergeLinks == null)
                return string.Empty;

            string[] mergeLinksAsString = new string[pendingMergeLinks.Length];

            for (int i = 0; i < pendingMergeLinks.Length; i++)
            {
                mergeLinksAsString[i] = GetMergeLinkAsString(
                    pendingMergeLinks[i], repName, serverForDisplay);
            }

            return string.Join(";", mergeLinksAsString);
        }

        static string GetMergeLinkAsString(
            PendingMergeLink mergeLink,
            string repName,
            string serverForDisplay)
        {
            // For example, an interval cherrypick with base 10 and source 20 in repository R on
            // server S gives
            // "mergetype:intervalcherrypick,base:10@rep:R@repserver:S,source:20@rep:R@repserver:S".
            if (IsInterval(mergeLink))
            {
                // Interval links carry both the base and the source changeset. Both parts use
                // the "repserver:" prefix.
                return string.Format(
                    "mergetype:{0},base:{1}@rep:{3}@repserver:{4},source:{2}@rep:{3}@repserver:{4}",
                    GetMergeTypeString(mergeLink.MergeType),
                    mergeLink.BaseChangesetId,
                    mergeLink.SourceChangesetId,
                    repName,
                    serverForDisplay);
            }

            // For example, a merge of changeset 42 gives
            // "mergetype:merge,source:42@rep:R@repserver:S".
            return string.Format(
                "mergetype:{0},source:{1}@rep:{2}@repserver:{3}",
                GetMergeTypeString(mergeLink.MergeType),
                mergeLink.SourceChangesetId,
                repName,
                serverForDisplay);
        }

        static bool IsInterval(PendingMergeLink mergeLink)
        {
            return mergeLink.MergeType == MergeType.IntervalCherrypick ||
                mergeLink.MergeType == MergeType.IntervalCherrypickSubtractive;
        }

        static string GetMergeTypeString(MergeType mergeType)
        {
            switch (mergeType)
            {
                case MergeType.Cherrypicking: return CHERRY_PICK_LINK;
                case MergeType.CherrypickSubtractive: return CHERRY_PICK_SUBSTRACTIVE_LINK;
                case MergeType.IntervalCherrypick: return INTERVAL_CHERRY_PICK_LINK;
                case MergeType.IntervalCherrypickSubtractive: return INTERVAL_CHERRY_PICK_SUBSTRACTIVE_LINK;
                case MergeType.Merge: return MERGE_LINK;
            }

            // Any MergeType value without a case above yields an empty name, so that link starts
            // with "mergetype:,".
            return string.Empty;
        }

        const string MERGE_LINK = "merge";
        const string CHERRY_PICK_LINK = "cherrypick";
        const string INTERVAL_CHERRY_PICK_LINK = "intervalcherrypick";
        const string CHERRY_PICK_SUBSTRACTIVE_LINK = "cherrypicksubtractive";
        const string INTERVAL_CHERRY_PICK_SUBSTRACTIVE_LINK = "intervalcherrypicksubtractive";
    }
}
