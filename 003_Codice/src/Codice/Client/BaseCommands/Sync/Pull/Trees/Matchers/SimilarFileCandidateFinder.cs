/*
 * Pairs a deleted file with an added file of the same extension and the same kind, text or binary,
 * whose content or size is close enough, and consumes the chosen added file. AddAddedCandidates
 * buckets added text and binary files by extension, skipping nodes without RevInfo, symlinks and
 * directories. FindAddedFor applies the same exclusions to the deleted node, rejects oversized
 * text, and keeps bucket members that pass the name and parent-level rules. It scores them with a
 * text diff through the two content providers, or by sizes alone for binaries. The threshold
 * shrinks for larger files, and the winner is removed from its bucket.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal class SimilarFileCandidateFinder
    {
        /// <summary>
        /// SameNameOnly requires an equal Name. RenamedWithSameExtensionOnly requires the same
        /// Parent reference and skips the level check. SameExtensionOnly adds nothing beyond the
        /// extension bucket and the level check.
        /// </summary>
        internal enum AllowedCandidates
        {
            SameNameOnly,
            RenamedWithSameExtensionOnly,
            SameExtensionOnly
        }

        internal SimilarFileCandidateFinder(
            DiffOptions diffOptions,
            IPlasticCachedDownloader plasticDataDownloader)
        {
            mDiffOptions = diffOptions;

            // One comparable builder is shared by the deleted-side and added-side providers, so
            // both sides are built the same way.
            SimilarityMatcherTxtDiffComparableBuilder comparableBuilder =
                new SimilarityMatcherTxtDiffComparableBuilder(true);

            mDeletedTxtDiffProvider = new DeletedTxtDiffContentProvider(
                plasticDataDownloader, comparableBuilder);
            mAddedTxtDiffProvider = new AddedTxtDiffContentProvider(
                plasticDataDownloader, comparableBuilder);
        }

        internal void AddAddedCandidates(IEnumerable<TreeChangedNode> addedFilesCandidates)
        {
            foreach (TreeChangedNode addedFile in addedFilesCandidates)
            {
                if (addedFile.RevInfo == null)
                    continue;

                if (addedFile.RevInfo.Type == EnumRevisionType.enSymLink)
                    continue;

                // The extension is computed before the type checks; it is used only for text or
                // binary files.
                string extension = ExtensionProvider.GetExtension(addedFile.Name);

                if (addedFile.RevInfo.Type == EnumRevisionType.enTextFile)
                {
                    AddCandidate(addedFile, extension, mAddedTxtFilesByExtension);
                    continue;
                }

                if (addedFile.RevInfo.Type == EnumRevisionType.enBinaryFile)
                {
                    AddCandidate(addedFile, extension, mAddedBinFilesByExtension);
                    continue;
                }

                // directories get here but they're not candidates
            }
        }

        internal TreeChangedNode FindAddedFor(
            TreeChangedNode deleted,
            int lvlsToMatch,
            AllowedCandidates allowed)
        {
            if (deleted.RevInfo == null)
                return null;

            if (deleted.RevInfo.Type == EnumRevisionType.enSymLink ||
                deleted.RevInfo.Type == EnumRevisionType.enDirectory)
            {
                return null;
            }

            bool isTxt = deleted.RevInfo.Type == EnumRevisionType.enTextFile;

            // Text files above TxtMatchingMaxAllowedSizeInBytes are never matched, and they do not
            // fall back to the binary bucket.
            if (isTxt && deleted.RevInfo.Size > mDiffOptions.TxtMatchingMaxAllowedSizeInBytes)
                return null;

            // Text only looks among text, and binary only among binary, even when extensions
            // agree.
            Dictionary<string, IList<TreeChangedNode>> addedCandidatesByExtension =
                isTxt ? mAddedTxtFilesByExtension : mAddedBinFilesByExtension;

            string extension = ExtensionProvider.GetExtension(deleted.Name);

            IList<TreeChangedNode> extensionAddedFiles;
            // The lookup compares keys exactly as GetExtension returns them, using the
            // Dictionary's default case-sensitive string comparison.
            if (!addedCandidatesByExtension.TryGetValue(extension, out extensionAddedFiles))
                return null;

            IList<TreeChangedNode> validCandidates = GetValidCandidates(
                deleted, lvlsToMatch, allowed, extensionAddedFiles);

            if (validCandidates.Count == 0)
                return null;

            TreeChangedNode added = isTxt ?
                GetBestTxtCandidate(deleted, validCandidates) :
                GetBestBinCandidate(deleted, validCandidates);

            if (added == null)
                return null;

            // Removing the winner keeps each added file matched at most once, and an emptied
            // bucket is dropped.
            extensionAddedFiles.Remove(added);

            if (extensionAddedFiles.Count == 0)
                addedCandidatesByExtension.Remove(extension);

            return added;
        }

        TreeChangedNode GetBestTxtCandidate(TreeChangedNode deleted, IList<TreeChangedNode> validCandidates)
        {
            // The deleted-side provider is reset for this deleted node, and added-side data is
            // fetched for all candidates in one batch before scoring.
            mDeletedTxtDiffProvider.ResetDiffComparable();
            mAddedTxtDiffProvider.DownloadAllReusedRevisionData(validCandidates);

            TreeChangedNode result = null;
            // The threshold doubles as the best score so far, and it is passed to the calculator
            // as its cap.
            double maxAllowedChangesPerUnit = GetCandidateMaxAllowedChangesPerUnit(
                deleted.RevInfo.Size, mDiffOptions.TxtMatchingAllowedChangesPerUnit);

            foreach (TreeChangedNode candidate in validCandidates)
            {
                double changesPerUnit = FileSimilarityCalculator.GetTxtChangesPerUnit(
                    deleted,
                    candidate,
                    maxAllowedChangesPerUnit,
                    mDeletedTxtDiffProvider,
                    mAddedTxtDiffProvider);

                // Example with a threshold of 0.3: A scores 0.2 and becomes the result, lowering
                // the threshold to 0.2. B scores 0.2, ties and is skipped. C scores 0.1 and wins.
                // A first candidate exactly at 0.3 is accepted because result is still null.
                if (changesPerUnit > maxAllowedChangesPerUnit)
                    continue;

                // On a tie, keep the candidate found first
                if (changesPerUnit == maxAllowedChangesPerUnit &&
                    result != null)
                {
                    continue;
                }

                result = candidate;
                maxAllowedChangesPerUnit = changesPerUnit;

                if (maxAllowedChangesPerUnit == 0)
                    return result;
            }

            return result;
        }

        TreeChangedNode GetBestBinCandidate(TreeChangedNode deleted, IList<TreeChangedNode> validCandidates)
        {
            TreeChangedNode result = null;
            double maxAllowedChangesPerUnit = GetCandidateMaxAllowedChangesPerUnit(
                deleted.RevInfo.Size, mDiffOptions.BinMatchingAllowedChangesPerUnit);

            foreach (TreeChangedNode candidate in validCandidates)
            {
                // Binary similarity uses sizes only: RevInfo.Size for the deleted file and
                // CheckinData.Size for the added one.
                double changesPerUnit = FileSimilarityCalculator.GetBinChangesPerUnit(
                    deleted.RevInfo.Size, candidate.CheckinData.Size, maxAllowedChangesPerUnit);

                if (changesPerUnit > maxAllowedChangesPerUnit)
                    continue;

                // On a tie, keep the candidate found first
                if (changesPerUnit == maxAllowedChangesPerUnit &&
                    result != null)
                {
                    continue;
                }

                result = candidate;
                maxAllowedChangesPerUnit = changesPerUnit;

                if (maxAllowedChangesPerUnit == 0)
                    return result;
            }

            return result;
        }

        static IList<TreeChangedNode> GetValidCandidates(
            TreeChangedNode deleted, int lvlsToMatch,
            AllowedCandidates allowed, IList<TreeChangedNode> extensionAddedFiles)
        {
            IList<TreeChangedNode> validCandidates = new List<TreeChangedNode>();
            foreach (TreeChangedNode added in extensionAddedFiles)
            {
                if (!IsValidCandidate(deleted, added, lvlsToMatch, allowed))
                    continue;

                validCandidates.Add(added);
            }
            return validCandidates;
        }

        static bool IsValidCandidate(
            TreeChangedNode deleted,
            TreeChangedNode added,
            int lvlsToMatch,
            AllowedCandidates allowed)
        {
            // Same parent is enough here; the name and level checks are skipped.
            if (allowed == AllowedCandidates.RenamedWithSameExtensionOnly)
                return added.Parent == deleted.Parent;

            if (allowed == AllowedCandidates.SameNameOnly &&
                deleted.Name != added.Name)
                return false;

            if (lvlsToMatch == 0)
                return true;

            // The calculator result must equal lvlsToMatch exactly, and lvlsToMatch 0 skips this
            // call.
            return lvlsToMatch == MatchedParentNameLvlsCalculator.GetMatchedParentNameLvls(
                deleted, added, lvlsToMatch);
        }

        static void AddCandidate(
            TreeChangedNode addeFile,
            string extension,
            Dictionary<string, IList<TreeChangedNode>> addedFilesByExtension)
        {
            IList<TreeChangedNode> addedByExtension;

            if (!addedFilesByExtension.TryGetValue(extension, out addedByExtension))
            {
                addedByExtension = new List<TreeChangedNode>();
                addedFilesByExtension.Add(extension, addedByExtension);
            }

            addedByExtension.Add(addeFile);
        }

        /// <summary>
        /// Calculate maximum allowed changes per unit. Only provide lower values for files
        /// larger than 10KB, and even lower values for big files.
        /// </summary>
        static double GetCandidateMaxAllowedChangesPerUnit(long fileSize, double maxAllowedChangesPerUnit)
        {
            if (fileSize <= SIZE_LIMIT_FOR_STANDARD_ALLOWED_CHANGES)
                return maxAllowedChangesPerUnit;

            if (fileSize > SIZE_LIMIT_FOR_BIG_FILES_ALLOWED_CHANGES)
                return maxAllowedChangesPerUnit / 4d;

            return maxAllowedChangesPerUnit / 2d;
        }

        /// <summary>
        /// Buckets added text files by extension; a bucket is removed once its last file is
        /// matched.
        /// </summary>
        readonly Dictionary<string, IList<TreeChangedNode>> mAddedTxtFilesByExtension =
            new Dictionary<string, IList<TreeChangedNode>>();

        /// <summary>
        /// Buckets added binary files by extension, kept in the same way as the text buckets.
        /// </summary>
        readonly Dictionary<string, IList<TreeChangedNode>> mAddedBinFilesByExtension =
            new Dictionary<string, IList<TreeChangedNode>>();

        readonly DeletedTxtDiffContentProvider mDeletedTxtDiffProvider;
        readonly AddedTxtDiffContentProvider mAddedTxtDiffProvider;
        readonly DiffOptions mDiffOptions;

        /// <summary>
        /// A size of 10240 bytes or less keeps the full allowed value.
        /// </summary>
        const long SIZE_LIMIT_FOR_STANDARD_ALLOWED_CHANGES = 10 * 1024;
        const long SIZE_LIMIT_FOR_BIG_FILES_ALLOWED_CHANGES = 201400;
    }
}
