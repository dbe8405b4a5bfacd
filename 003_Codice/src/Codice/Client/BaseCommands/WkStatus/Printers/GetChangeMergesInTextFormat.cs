/*
 * Turns the merge info of a change into a suffix with a leading space: for example {"a", "b"}
 * becomes " (a, b)". With no searcher, or with null or empty info, it returns empty text.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    static class GetChangeMergesInTextFormat
    {
        internal static string Get(
            ChangeInfo change,
            ChangesMergesSearcher mergesSeacher,
            ChangeTypes groupAllowedTypes)
        {
            if (mergesSeacher == null)
                return string.Empty;

            string[] mergesInfo = mergesSeacher.GetChangeMergesInfoForTypes(change, groupAllowedTypes);

            if (mergesInfo == null || mergesInfo.Length == 0)
                return string.Empty;

            return " (" + string.Join(", ", mergesInfo) + ")";
        }
    }
}
