/*
 * Formats a one-line log description of a pending merge link, or "No merge info" when the link is
 * null. A BaseChangesetId of -1 omits the base, so source 12 reads "type T from 12 on rep:R"
 * instead of "type T from 12 base 5 on rep:R".
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge
{
    internal class MergeLinkLog
    {
        internal static string Get(MountPoint mount, PendingMergeLink mergeLink)
        {
            if (mergeLink == null)
                return "No merge info";

            if (mergeLink.BaseChangesetId == -1)
                return string.Format(
                    "type {0} from {1} on rep:{2}",
                    mergeLink.MergeType,
                    mergeLink.SourceChangesetId,
                    mount.RepSpec.ToDisplayString());

            return string.Format(
                "type {0} from {1} base {2} on rep:{3}",
                mergeLink.MergeType,
                mergeLink.SourceChangesetId,
                mergeLink.BaseChangesetId,
                mount.RepSpec.ToDisplayString());
        }
    }
}
