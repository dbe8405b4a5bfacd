/*
 * Reads and writes one text line that pairs a mount with its pending merge links: the mount text,
 * then the merged from key, then comma-separated links. Each link is written as its merge type
 * key, its base changeset when that is not -1, and its source changeset.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    public class PendingMergeLinkParser
    {
        public static IList<PendingMergeLink> Parse(
            string line,
            out MountPoint mount)
        {
            // The line must contain MERGED_FROM_KEY; otherwise IndexOf returns -1 and Substring
            // throws.
            int pos =
                line.IndexOf(MERGED_FROM_KEY);

            mount = MountPointParser.Parse(line.Substring(0, pos));
            line = line.Substring(pos + MERGED_FROM_KEY.Length);

            return GetPendingMergeLinks(line);
        }

        public static string GetString(
            MountPoint mount,
            IList<PendingMergeLink> pendingLinks)
        {
            // With no links nothing is written, not even the mount, so such a mount gets an empty
            // string instead of a line.
            if (pendingLinks == null || pendingLinks.Count == 0)
                return string.Empty;

            StringBuilder result = new StringBuilder();

            result.Append(MountPointParser.GetString(mount));

            result.Append(MERGED_FROM_KEY);

            bool bFirst = true;

            foreach (PendingMergeLink link in pendingLinks)
            {
                if (!bFirst)
                    result.Append(", ");

                result.Append(MergeTypeParser.Compose(link.MergeType));

                // -1 marks a missing base and is left out, matching the parser's default. Example:
                // Merge with base 10 and source 25, then Cherrypicking with no base and source 30,
                // gives Merge 10 25, Cherrypicking 30.
                if (link.BaseChangesetId != -1)
                {
                    result.Append(" ").Append(link.BaseChangesetId);
                }

                result.Append(" ").Append(link.SourceChangesetId);
                bFirst = false;
            }

            return result.ToString();
        }

        static IList<PendingMergeLink> GetPendingMergeLinks(string line)
        {
            IList<PendingMergeLink> links = new List<PendingMergeLink>();

            string[] mergesInfo = line.Split(',');

            foreach (string mergeInfoLine in mergesInfo)
            {
                MergeType mergeType;
                long baseChangesetId = -1;
                long sourceChangesetId = -1;

                string[] mergeInfo = mergeInfoLine.Split(
                    new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                // Two tokens mean type and source, three mean type, base and source; any other
                // count is skipped, while a non-numeric changeset makes long.Parse throw.
                switch (mergeInfo.Length)
                {
                    case 2:
                        mergeType = MergeTypeParser.Parse(mergeInfo[0]);
                        sourceChangesetId = long.Parse(mergeInfo[1]);
                        break;
                    case 3:
                        mergeType = MergeTypeParser.Parse(mergeInfo[0]);
                        baseChangesetId = long.Parse(mergeInfo[1]);
                        sourceChangesetId = long.Parse(mergeInfo[2]);
                        break;
                    default:
                        continue;
                }

                PendingMergeLink link =
                    new PendingMergeLink(baseChangesetId, sourceChangesetId, mergeType);

                links.Add(link);
            }

            return links;
        }

        public static string MERGED_FROM_KEY = " merged from: ";
    }
}
