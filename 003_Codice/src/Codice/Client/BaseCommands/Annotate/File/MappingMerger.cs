/*
 * Chooses one line mapping for an annotated file when several candidate mappings exist. Each
 * mapping holds, per position, an index into linesInfo or -1, and a line is unresolved when its
 * AnnotateInfo has no Rev. A single mapping is returned as is; otherwise the first candidate
 * covering every unresolved line wins, then the same check runs after discarding lines no
 * candidate covers. Failing that, a position-by-position merge is tried, which gives up on
 * conflicting content, and the last resort is the candidate missing the fewest lines.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Client.Differences;

namespace Codice.Client.BaseCommands.Annotate.File
{
    public class MappingMerger
    {
        public static List<int> GetMergedMapping(
            List<List<int>> mappings,
            List<AnnotateInfo> linesInfo,
            ComparisonMethodTypes comparisonMethod)
        {
            // mappings must hold at least one entry; with none, the code reaches contributors[0]
            // and throws.
            if (mappings.Count == 1)
                return mappings[0];

            List<ContributorInfo> contributors = BuildContributorsInfo(
                mappings, linesInfo);

            ContributorInfo contributor = GetContributorWithoutMissingUnresolvedLines(contributors);

            if (contributor != null)
                return contributor.Mapping;

            RemoveCommonMissingUnresolvedLines(contributors);

            contributor = GetContributorWithoutMissingUnresolvedLines(contributors);

            if (contributor != null)
                return contributor.Mapping;

            List<int> mergedMapping = Merge(contributors, linesInfo, comparisonMethod);
            if (mergedMapping != null)
                return mergedMapping;

            contributor = GetContributorWithLessMissingUnresolvedLines(contributors);

            return contributor.Mapping;
        }

        /// <summary>
        /// Pairs a candidate mapping with the unresolved line indexes it does not reach, and the
        /// merge steps read and trim that list.
        /// </summary>
        class ContributorInfo
        {
            internal List<int> Mapping;
            internal List<int> MissingUnresolvedLines;
        }

        static List<ContributorInfo> BuildContributorsInfo(
            List<List<int>> mappings,
            List<AnnotateInfo> linesInfo)
        {
            List<ContributorInfo> contributors = new List<ContributorInfo>(mappings.Count);

            foreach (List<int> mapping in mappings)
            {
                ContributorInfo contributor = new ContributorInfo();
                contributor.Mapping = mapping;
                contributor.MissingUnresolvedLines = GetMissingUnresolvedLines(mapping, linesInfo);

                contributors.Add(contributor);
            }

            return contributors;
        }

        static List<int> GetMissingUnresolvedLines(
            List<int> mapping,
            List<AnnotateInfo> linesInfo)
        {
            List<int> missingUnresolvedLines = new List<int>();

            int lastMapping = 0;

            for (int i=0; i<linesInfo.Count; i++)
            {
                AnnotateInfo lineInfo = linesInfo[i];
                if (lineInfo.Rev != null)
                    continue;

                bool bIsMappedLineToRemove = false;

                for (int j=lastMapping; j<mapping.Count;j++)
                {
                    if (mapping[j] != i)
                        continue;

                    bIsMappedLineToRemove = true;
                    lastMapping = j + 1;
                    break;
                }

                if (bIsMappedLineToRemove)
                    continue;

                missingUnresolvedLines.Add(i);
            }

            return missingUnresolvedLines;
        }


        static ContributorInfo GetContributorWithoutMissingUnresolvedLines(
            List<ContributorInfo> contributors)
        {
            // Returns the first candidate, in list order, with nothing missing.
            foreach (ContributorInfo contributor in contributors)
            {
                if (contributor.MissingUnresolvedLines.Count == 0)
                    return contributor;
            }
            return null;
        }

        static void RemoveCommonMissingUnresolvedLines(
            List<ContributorInfo> contributors)
        {
            // Iterates over a copy because RemoveMissingUnresolvedLine also edits
            // contributors[0]'s own list, which would break enumeration of the original. Only
            // lines missing from every candidate are dropped, since no choice of candidate could
            // cover them.
            List<int> notContributedLines = new List<int>(
                contributors[0].MissingUnresolvedLines);

            foreach (int line in notContributedLines)
            {
                if (!IsMissingUnresolvedLineForAll(line, contributors))
                    continue;

                RemoveMissingUnresolvedLine(line, contributors);
            }
        }

        static bool IsMissingUnresolvedLineForAll(
            int line,
            IList<ContributorInfo> contributors)
        {
            foreach (ContributorInfo contributor in contributors)
            {
                if (!contributor.MissingUnresolvedLines.Contains(line))
                    return false;
            }

            return true;
        }

        static void RemoveMissingUnresolvedLine(
            int line,
            IList<ContributorInfo> contributors)
        {
            foreach (ContributorInfo contributorInfo in contributors)
                contributorInfo.MissingUnresolvedLines.Remove(line);
        }

        static List<int> Merge(
            List<ContributorInfo> contributors,
            List<AnnotateInfo> linesInfo,
            ComparisonMethodTypes comparisonMethod)
        {
            // It's garanteed that all the contributors have the same resolved lines.

            int lineCount = contributors[0].Mapping.Count;

            List<int> mergedMapping = new List<int>(lineCount);

            Dictionary<int, object> alreadyAddedMergedMappingLines =
                new Dictionary<int, object>();

            // At each position the first non -1 line is kept, and a different line from another
            // candidate is accepted only if its content matches, in which case the smaller index
            // wins. Example: candidates giving 5, -1 and 3 with equal content choose 3, while any
            // content mismatch returns null for the whole merge. Every mapping is indexed up to
            // the first one's length.
            for (int i = 0; i < lineCount; i++)
            {
                int preferredRevLine = -1;

                foreach (ContributorInfo contributor in contributors)
                {
                    int contributorLine = contributor.Mapping[i];
                    if (contributorLine == -1)
                        continue;

                    if (preferredRevLine == -1)
                    {
                        preferredRevLine = contributorLine;
                        continue;
                    }

                    if (preferredRevLine == contributorLine)
                        continue;

                    if (!IsSameContent(
                        preferredRevLine, contributorLine, linesInfo, comparisonMethod))
                        return null;

                    preferredRevLine = Math.Min(preferredRevLine, contributorLine);
                }

                if (preferredRevLine == -1)
                {
                    mergedMapping.Add(preferredRevLine);
                    continue;
                }

                // Each source line is used once: a later position that picks an index already
                // taken gets -1 instead.
                if (alreadyAddedMergedMappingLines.ContainsKey(
                    preferredRevLine))
                {
                    mergedMapping.Add(-1);
                    continue;
                }

                alreadyAddedMergedMappingLines.Add(preferredRevLine, null);
                mergedMapping.Add(preferredRevLine);
            }

            return mergedMapping;
        }

        static bool IsSameContent(
            int map1,
            int map2,
            List<AnnotateInfo> linesInfo,
            ComparisonMethodTypes comparisonMethod)
        {
            string content1 = linesInfo[map1].Content;
            string content2 = linesInfo[map2].Content;

            // Equal strings, including two nulls, match at once. Null and empty count as the same,
            // and a null or empty line never matches a non-empty one.
            if (content1 == content2)
                return true;

            if (string.IsNullOrEmpty(content1))
                return string.IsNullOrEmpty(content2);

            if (string.IsNullOrEmpty(content2))
                return false;

            // For the time, the comparison of each diff do not use this encoding.
            TextLine line1 = new TextLine(
                content1, comparisonMethod, null);

            TextLine line2 = new TextLine(
                content2, comparisonMethod, null);

            // All other pairs are compared as TextLine values under the chosen comparison method.
            return line1.Equals(line2);
        }

        static ContributorInfo GetContributorWithLessMissingUnresolvedLines(
            List<ContributorInfo> contributors)
        {
            ContributorInfo result = null;

            foreach (ContributorInfo contributor in contributors)
            {
                // Keeps the smallest missing count; on a tie the later candidate replaces the
                // earlier one, so the last of the equally good candidates is returned.
                if (result != null &&
                    result.MissingUnresolvedLines.Count < contributor.MissingUnresolvedLines.Count)
                    continue;

                result = contributor;
            }

            return result;
        }
    }
}
