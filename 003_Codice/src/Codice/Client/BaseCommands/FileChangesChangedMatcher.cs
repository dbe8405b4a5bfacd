/*
 * Matches a deleted file to a candidate whose content is similar but not identical, measuring the
 * difference as changes per unit against MovedMatchingOptions.AllowedChangesPerUnit. Before
 * delegating to the base methods, ProcessMatches and GetMatches ask the downloader to fetch
 * candidate content up to a size cap and add the elapsed time to a running total. Text files are
 * scored through FileSimilarityCalculator with diff content providers for the deleted and added
 * sides; other files are scored by size alone. ProcessMatch scans every change and keeps the best
 * candidate. It ranks by fewer changes, then same file name, then more matched path levels when
 * bPreferSameNameMatch is set.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Utils;
using Codice.Utils.Buffers;

using Codice.LogWrapper;
using Codice.Client.BaseCommands.Upload;

namespace Codice.Client.BaseCommands
{
    internal class FileChangesChangedMatcher : FileChangesMatcher
    {
        internal FileChangesChangedMatcher(
           MovedMatchingOptions matchingOptions,
           IChangesContentDownloader downloader)
        {
            mMatchingOptions = matchingOptions;
            mDownloader = downloader;

            SimilarityMatcherTxtDiffComparableBuilder builder =
                new SimilarityMatcherTxtDiffComparableBuilder(
                    mMatchingOptions.bIgnoreEolAndWhitespaces);

            // Both providers share one builder, so the deleted and added sides are normalised with
            // the same bIgnoreEolAndWhitespaces setting.
            mAddedDiffContentProvider = new AddedChangedDiffContentInfoProvider(builder);

            mDeletedDiffContentProvider = new DeletedChangedDiffContentInfoProvider(
                mDownloader, builder);

            mEqualityComparer = PathHelper.GetPathComparer();
        }

        internal int GetTimeSpentDownloadingMatchCandidates()
        {
            return mTimeSpentDownloadingMatchCandidates;
        }

        internal override void ProcessMatches(
            IList<ChangeInfo> removedChanges,
            IList<ChangeInfo> changes,
            int lvlsToMatch,
            out IList<ChangeInfo> pending)
        {
            // Environment.TickCount is in milliseconds; the difference covers only the download,
            // not the matching that follows.
            int startDownload = Environment.TickCount;

            long maxSizeToDownload = CalculateMaxSizeToDownload(
                changes, mMatchingOptions.AllowedChangesPerUnit);

            mDownloader.DownloadCandidatesForLvl(
                removedChanges, lvlsToMatch, maxSizeToDownload);

            // Accumulates across calls, so the reported total covers every level and every
            // GetMatches call on this instance.
            mTimeSpentDownloadingMatchCandidates += (Environment.TickCount - startDownload);

            base.ProcessMatches(removedChanges, changes, lvlsToMatch, out pending);
        }

        internal override IList<ChangeInfo> GetMatches(
            IList<ChangeInfo> removedChanges,
            IList<ChangeInfo> changes)
        {
            int startDownload = Environment.TickCount;

            long maxSizeToDownload = CalculateMaxSizeToDownload(
                changes, mMatchingOptions.AllowedChangesPerUnit);

            // Level 0 is passed because GetMatches works without levels.
            mDownloader.DownloadCandidatesForLvl(removedChanges, 0, maxSizeToDownload);

            mTimeSpentDownloadingMatchCandidates += (Environment.TickCount - startDownload);

            return base.GetMatches(removedChanges, changes);
        }

        /// <summary>
        /// Uses level 0 and the configured limit. similarityPerUnit is -1 on failure; on success it
        /// is derived from changesPerUnit by GetSimilarityPerUnit.
        /// </summary>
        internal override bool IsMatch(
            ChangeInfo removedFile,
            ChangeInfo candidate,
            out double similarityPerUnit)
        {
            similarityPerUnit = -1;
            int matchedPathLvls;
            double changesPerUnit;
            if (!IsMatch(
                removedFile,
                candidate,
                0,
                mMatchingOptions.AllowedChangesPerUnit,
                out matchedPathLvls,
                out changesPerUnit))
            {
                return false;
            }

            similarityPerUnit = GetSimilarityPerUnit(changesPerUnit);
            return true;
        }

        /// <summary>
        /// Checks run cheapest first: candidate validity, symlink and type checks, path levels, and
        /// only then the content score. matchedPathLvls stays -1 and changesPerUnit stays 1 when a
        /// check before the path-level test fails; ProcessMatch passes that -1 on to
        /// SetBestPathLvlMatch.
        /// </summary>
        internal bool IsMatch(
            ChangeInfo removedFile,
            ChangeInfo candidate,
            int lvlsToMatch,
            double allowedChangesPerUnit,
            out int matchedPathLvls,
            out double changesPerUnit)
        {
            matchedPathLvls = -1;
            changesPerUnit = 1;

            if (!IsValidCandidate(removedFile, candidate))
                return false;

            // Deleted symlinks are never matched by similarity here.
            if (removedFile.DataType == EnumRevisionType.enSymLink)
                return false;

            if (removedFile.DataType != candidate.DataType)
                return false;

            if (!IsValidPathLvlsMatch(removedFile.Path, candidate.Path, lvlsToMatch, out matchedPathLvls))
            {
                return false;
            }

            return IsMatchInAllowedRange(removedFile, candidate, allowedChangesPerUnit, out changesPerUnit);
        }

        bool IsMatchInAllowedRange(
            ChangeInfo removedFile,
            ChangeInfo candidate,
            double allowedChangesPerUnit,
            out double changesPerUnit)
        {
            // A configured limit of double.MaxValue accepts every candidate without reading
            // content and reports MaxValue changes.
            if (mMatchingOptions.AllowedChangesPerUnit == double.MaxValue)
            {
                changesPerUnit = double.MaxValue;
                return true;
            }

            try
            {
                // Any exception while scoring is logged and treated as no match with infinite
                // changes, so one failing file does not stop the scan over the others.
                changesPerUnit = GetChangesPerUnit(
                    removedFile, candidate, allowedChangesPerUnit);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "An error occurred when trying to match the removed item: {0} " +
                    "with the candidate item: {1}. Error: {2}{3}{4}",
                    removedFile.GetFullPath(), candidate.GetFullPath(),
                    ex.Message, Environment.NewLine, ex.StackTrace);

                changesPerUnit = double.PositiveInfinity;
                return false;
            }

            // The bound is inclusive: with an allowed value of 0.3, a score of exactly 0.3
            // matches.
            return changesPerUnit <= allowedChangesPerUnit;
        }

        protected override bool ProcessMatch(
            ChangeInfo removedFile,
            IList<ChangeInfo> changes,
            int lvlsToMatch)
        {
            ChangeInfo bestChange = null;
            // The running best starts at the configured limit and is passed to IsMatch as the
            // allowed bound, so each accepted candidate must be no worse than the best so far.
            // Example: with limit 0.5 and candidates scoring 0.4, 0.2 and 0.3, the bound tightens
            // to 0.4 and then 0.2, so the 0.3 candidate fails IsMatch and the 0.2 one is chosen.
            double bestChangesPerUnit = mMatchingOptions.AllowedChangesPerUnit;
            int bestMatchedPathLvls = -1;
            bool bestMatchBaseNameNewPath = false;
            int bestChangePos = -1;
            string removedChangeFilename = mMatchingOptions.bPreferSameNameMatch ? Path.GetFileName(removedFile.Path) : null;

            int matchedPathLvls = -1;
            double changesPerUnit = 1;


            for (int i = 0; i < changes.Count; i++)
            {
                ChangeInfo change = changes[i];

                if (!IsMatch(removedFile, change, lvlsToMatch, bestChangesPerUnit,
                        out matchedPathLvls, out changesPerUnit))
                {
                    // Called for rejected candidates too, so the removed file's path-level result
                    // is recorded either way.
                    SetBestPathLvlMatch(removedFile, matchedPathLvls);
                    continue;
                }
                SetBestPathLvlMatch(removedFile, matchedPathLvls);

                if (!mMatchingOptions.bPreferSameNameMatch)
                {
                    // An equal score replaces the current best, so among ties the last scanned
                    // candidate wins.
                    if (changesPerUnit > bestChangesPerUnit)
                        continue;

                    bestChange = change;
                    bestChangesPerUnit = changesPerUnit;
                    bestChangePos = i;

                    // Zero changes cannot be beaten, so the scan stops.
                    if (bestChangesPerUnit == 0)
                    {
                        break;
                    }

                    continue;
                }

                bool isNameMatch = AreFileNamesEqual(removedChangeFilename, change);

                if (!IsBetterChangedMoveCandidate(changesPerUnit, matchedPathLvls,
                        isNameMatch, bestChangesPerUnit, bestMatchedPathLvls,
                        bestMatchBaseNameNewPath))
                {
                    continue;
                }

                bestChange = change;
                bestChangesPerUnit = changesPerUnit;
                bestMatchedPathLvls = matchedPathLvls;
                bestMatchBaseNameNewPath = isNameMatch;
                bestChangePos = i;
            }

            if (bestChange == null)
                return false;

            // The stored best score is converted to similarity once, for the chosen candidate
            // only.
            CombineRemovedAndPrivatedIntoMove(removedFile, bestChange,
                GetSimilarityPerUnit(bestChangesPerUnit), bestChangePos, changes);

            return true;
        }

        protected override bool IsFsValidCandidate(
            ChangeInfo removedFile,
            ChangeInfo candidate)
        {
            if (!base.IsFsValidCandidate(removedFile, candidate))
                return false;

            // Adds the extension rule on top of the base directory and timestamp checks.
            return HasValidExtension(removedFile, candidate);
        }

        /// <summary>
        /// Text files follow bTxtMatchingOnlySameExtension, and every other type follows
        /// bBinMatchingOnlySameExtension. When the flag is set, extensions are compared with
        /// PathHelper's path comparer.
        /// </summary>
        bool HasValidExtension(ChangeInfo removedFile, ChangeInfo candidate)
        {
            if (removedFile.DataType == EnumRevisionType.enTextFile)
            {
                if (!mMatchingOptions.bTxtMatchingOnlySameExtension)
                    return true;

                return mEqualityComparer.Equals(
                    removedFile.GetExtension(),
                    candidate.GetExtension());
            }

            if (!mMatchingOptions.bBinMatchingOnlySameExtension)
                return true;

            return mEqualityComparer.Equals(
                removedFile.GetExtension(),
                candidate.GetExtension());
        }

        double GetChangesPerUnit(
            ChangeInfo removedFile,
            ChangeInfo added,
            double allowedChangesPerUnit)
        {
            // Anything that is not a text file is scored by size through GetBinChangesPerUnit.
            if (removedFile.DataType != EnumRevisionType.enTextFile)
            {
                return GetBinChangesPerUnit(removedFile, added, allowedChangesPerUnit);
            }

            return GetTxtChangesPerUnit(removedFile, added, allowedChangesPerUnit);
        }

        double GetTxtChangesPerUnit(
            ChangeInfo removedFile,
            ChangeInfo added,
            double allowedChangesPerUnit)
        {
            return FileSimilarityCalculator.GetTxtChangesPerUnit(
                removedFile,
                added,
                allowedChangesPerUnit,
                mDeletedDiffContentProvider,
                mAddedDiffContentProvider);
        }

        /// <summary>
        /// Looks only at Private, present text changes and takes their largest LocalInfo.Size,
        /// which FileSimilarityCalculator.MaxDeletedTxtSizeForAdded turns into a size cap for the
        /// allowed ratio. If the ratio is 1 or more and at least one such file exists, the cap is
        /// long.MaxValue. With no such file, 0 is passed as the size.
        /// </summary>
        static long CalculateMaxSizeToDownload(
            IList<ChangeInfo> changes,
            double maxAllowedChangesPerUnit)
        {
            long maxDeletedTxtFileSize = 0;

            foreach (ChangeInfo change in changes)
            {
                if (!ChangeTypesOperator.AreAllSet(change.ChangeTypes, ChangeTypes.Private))
                    continue;

                if (change.LocalInfo.IsMissing)
                    continue;

                if (change.DataType != EnumRevisionType.enTextFile)
                    continue;

                if (maxAllowedChangesPerUnit >= 1)
                    return long.MaxValue; // weird case: all files would be matching regardless of similarity

                maxDeletedTxtFileSize = Math.Max(maxDeletedTxtFileSize, change.LocalInfo.Size);
            }

            return FileSimilarityCalculator.MaxDeletedTxtSizeForAdded(maxDeletedTxtFileSize, maxAllowedChangesPerUnit);
        }

        /// <summary>
        /// A lower changes-per-unit wins outright. At equal scores a same-name candidate beats a
        /// different name, and only then do more matched path levels win; a full tie returns false,
        /// so the earlier candidate stays. Example: old (0.1, 2 levels, no name match) versus new
        /// (0.1, 1 level, name match) gives the new one.
        /// </summary>
        static bool IsBetterChangedMoveCandidate(
            double newChangesPerUnit, int newMatchedPathLvls, bool newBasenameMatch,
            double oldChangesPerUnit, int oldMatchedPathLvls, bool oldBasenameMatch)
        {
            if (newChangesPerUnit < oldChangesPerUnit)
                return true;

            if (newChangesPerUnit > oldChangesPerUnit)
                return false;

            if (newBasenameMatch != oldBasenameMatch)
                return newBasenameMatch;

            return newMatchedPathLvls > oldMatchedPathLvls;
        }

        readonly IChangesContentDownloader mDownloader;
        readonly MovedMatchingOptions mMatchingOptions;

        readonly IEqualityComparer<string> mEqualityComparer;

        readonly AddedChangedDiffContentInfoProvider mAddedDiffContentProvider;
        readonly DeletedChangedDiffContentInfoProvider mDeletedDiffContentProvider;

        /// <summary>
        /// Sum of Environment.TickCount differences in milliseconds; never reset by this class.
        /// </summary>
        int mTimeSpentDownloadingMatchCandidates = 0;
        static readonly ILog mLog = LogManager.GetLogger("WorkspaceStatus: FileChangesChangedMatcher");
    }
}
