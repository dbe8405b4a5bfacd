/*
 * Shared base for file matchers. Subclasses supply IsMatch, and this class builds GetMatches on
 * it. It limits candidates to non-directories modified no earlier than the deleted file's
 * workspace timestamp and decides at which levels a deleted file may still be tried. It also
 * provides size-based scoring for non-text files and a file-name comparison helper.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    internal abstract class FileChangesMatcher : ChangesMatcher
    {
        internal abstract bool IsMatch(
            ChangeInfo removedFile,
            ChangeInfo candidate,
            out double similarityPerUnit);

        /// <summary>
        /// Without WkLocalInfo there is no recorded timestamp or size to compare, so the candidate
        /// is rejected. Both times are cut to whole seconds first: a candidate at 10:00:05.100
        /// against a recorded 10:00:05.900 becomes 10:00:05 on both sides and passes.
        /// </summary>
        protected override bool IsFsValidCandidate(
            ChangeInfo removedFile,
            ChangeInfo candidate)
        {
            if (candidate.IsDirectory)
                return false;

            if (removedFile.WkLocalInfo == null)
                return false;

            DateTime candidateTime = TruncateToSeconds(
                    candidate.LocalInfo.LastModifiedUtc);

            DateTime wkTime = TruncateToSeconds(
                removedFile.WkLocalInfo.UtcTimestamp);

            return candidateTime >= wkTime;
        }

        protected double GetBinChangesPerUnit(
            ChangeInfo removedFile,
            ChangeInfo added,
            double maxAllowedChangedPerUnit)
        {
            return FileSimilarityCalculator.GetBinChangesPerUnit(
                removedFile.WkLocalInfo.Size,
                added.LocalInfo.Size,
                maxAllowedChangedPerUnit);
        }

        /// <summary>
        /// Returns one moved change per accepted candidate, so a single deleted file can yield
        /// several.
        /// </summary>
        protected override IList<ChangeInfo> GetMatches(
            ChangeInfo removedFile,
            IList<ChangeInfo> changes)
        {
            List<ChangeInfo> result = new List<ChangeInfo>();
            foreach (ChangeInfo change in changes)
            {
                double similarityPerUnit;
                if (!IsMatch(removedFile, change, out similarityPerUnit))
                    continue;

                result.Add(CreateMovedChange(
                    removedFile, change, similarityPerUnit));
            }

            return result;
        }

        /// <summary>
        /// -1 means no level is recorded, so any level is allowed. Otherwise only levels at or
        /// below the recorded one are allowed; for example, BestLvlMatch 2 allows 2, 1 and 0.
        /// </summary>
        protected override bool CanMatched(
            ChangeInfo removedFile,
            int lvlsToMatch)
        {
            return removedFile.BestLvlMatch == -1 ||
                removedFile.BestLvlMatch >= lvlsToMatch;
        }

        /// <summary>
        /// Keeps the Kind, so UTC values stay UTC for the comparison above.
        /// </summary>
        private static DateTime TruncateToSeconds(DateTime dateTime)
        {
            return new DateTime(
                dateTime.Ticks - (dateTime.Ticks % TimeSpan.TicksPerSecond),
                dateTime.Kind);
        }

        /// <summary>
        /// Callers pass a null removedFileName only when name preference is off, and in that case
        /// they never call this.
        /// </summary>
        protected static bool AreFileNamesEqual(
            string removedFileName,
            ChangeInfo candidate)
        {
            return PathHelper.IsSameCleanPath(removedFileName, Path.GetFileName(candidate.Path));
        }
    }
}
