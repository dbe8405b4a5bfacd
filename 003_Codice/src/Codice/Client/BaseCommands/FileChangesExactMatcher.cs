/*
 * Matches a deleted file to a candidate with identical content: equal size, and an equal hash
 * computed with the deleted file's hash algorithm. With bPreferSameNameMatch off, ProcessMatch
 * takes the first exact match. Otherwise it scans all changes and keeps the one with the same file
 * name, then the one with the most matched path levels. Candidate hashes come from
 * BaseServices.CalcHashInfo and are cached by path for the life of the instance, so later levels
 * and other removed files reuse them. Matches are always reported with similarity 1.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    internal class FileChangesExactMatcher : FileChangesMatcher
    {
        internal FileChangesExactMatcher(bool bIsVfs, bool bPreferSameNameMatch)
        {
            mbIsVfs = bIsVfs;
            mbPreferSameNameMatch = bPreferSameNameMatch;
        }

        internal override bool IsMatch(
            ChangeInfo removedFile,
            ChangeInfo candidate,
            out double similarityPerUnit)
        {
            // An exact match is full similarity by definition; path levels are not checked here
            // because 0 is passed.
            similarityPerUnit = 1;
            int matchedPathLvls;
            return IsExactMatch(removedFile, candidate, 0, out matchedPathLvls);
        }

        bool IsExactMatch(
            ChangeInfo removedFile,
            ChangeInfo candidate,
            int lvlsToMatch,
            out int matchedPathLvls)
        {
            matchedPathLvls = -1;

            if (!IsValidCandidate(removedFile, candidate))
                return false;

            // Symlinks match only symlinks; for them the size check is skipped and the hash alone
            // decides.
            bool bRemovedIsSymLink = removedFile.DataType == EnumRevisionType.enSymLink;
            bool bCandidateIsSymLink = candidate.DataType == EnumRevisionType.enSymLink;

            if (bRemovedIsSymLink != bCandidateIsSymLink)
                return false;

            // Size is compared before hashing, so files of different size never cost a hash
            // computation.
            if (!bRemovedIsSymLink && candidate.LocalInfo.Size != removedFile.WkLocalInfo.Size)
                return false;

            if (!IsValidPathLvlsMatch(removedFile.Path, candidate.Path, lvlsToMatch, out matchedPathLvls))
            {
                return false;
            }

            return IsHashMatch(candidate, removedFile);
        }

        bool IsHashMatch(ChangeInfo candidate, ChangeInfo removedFile)
        {
            try
            {
                // Hashing the candidate with the deleted file's algorithm keeps the two HashInfo
                // values comparable. Any exception here, such as a file that can no longer be
                // read, is logged and counts as no match.
                HashInfo candidateInfo = GetLocalHashInfo(candidate.Path, removedFile.WkLocalInfo.Hash.HashAlgorithm);
                return candidateInfo.Equals(removedFile.WkLocalInfo.Hash);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "An error occurred when trying to match the removed item: {0} " +
                    "with the candidate item: {1}. Error: {2}{3}{4}",
                    removedFile.GetFullPath(), candidate.GetFullPath(),
                    ex.Message, Environment.NewLine, ex.StackTrace);

                return false;
            }
        }

        protected override bool ProcessMatch(
            ChangeInfo removedFile,
            IList<ChangeInfo> changes,
            int lvlsToMatch)
        {
            ChangeInfo bestChange = null;
            int bestChangePos = -1;
            int bestMatchedPathLvls = -1;
            bool bestMatchBaseNameNewPath = false;
            string removedChangeFilename = mbPreferSameNameMatch ? Path.GetFileName(removedFile.Path) : null;
            int matchedPathLvls = -1;

            for (int i = 0; i < changes.Count; i++)
            {
                ChangeInfo change = changes[i];
                if (!IsExactMatch(removedFile, change, lvlsToMatch, out matchedPathLvls))
                {
                    SetBestPathLvlMatch(removedFile, matchedPathLvls);
                    continue;
                }

                // Without name preference the first exact match in list order is combined at once
                // and the scan ends.
                if (!mbPreferSameNameMatch)
                {
                    CombineRemovedAndPrivatedIntoMove(removedFile, change, 1, i, changes);
                    return true;
                }

                SetBestPathLvlMatch(removedFile, matchedPathLvls);

                bool isNameMatch = AreFileNamesEqual(removedChangeFilename, change);

                // A full tie keeps the earlier candidate.
                if (!IsBetterExactMoveCandidate(isNameMatch, matchedPathLvls, bestMatchBaseNameNewPath, bestMatchedPathLvls))
                    continue;

                bestChange = change;
                bestChangePos = i;
                bestMatchedPathLvls = matchedPathLvls;
                bestMatchBaseNameNewPath = isNameMatch;
            }

            if (bestChange == null)
                return false;

            CombineRemovedAndPrivatedIntoMove(removedFile, bestChange, 1, bestChangePos, changes);
            return true;
        }

        /// <summary>
        /// The cache key is the path alone, compared ordinally, so paths differing only in case get
        /// separate entries.
        /// </summary>
        HashInfo GetLocalHashInfo(string candidatePath, HashAlgorithmType hashAlgorithmType)
        {
            HashInfo result;
            if (mLocalHashByCandidatePath.TryGetValue(candidatePath, out result))
                return result;

            result = BaseServices.CalcHashInfo(candidatePath, mbIsVfs, hashAlgorithmType);
            mLocalHashByCandidatePath[candidatePath] = result;
            return result;
        }

        /// <summary>
        /// A same-name match beats a different name regardless of levels; only then do more matched
        /// path levels win. For example, old (name match, 3 levels) beats new (no name match, 5
        /// levels).
        /// </summary>
        static bool IsBetterExactMoveCandidate(
            bool newBasenameMatch, int newMatchedPathLvls,
            bool oldBasenameMatch, int oldMatchedPathLvls)
        {
            if (newBasenameMatch != oldBasenameMatch)
                return newBasenameMatch;

            return newMatchedPathLvls > oldMatchedPathLvls;
        }

        readonly Dictionary<string, HashInfo> mLocalHashByCandidatePath =
            new Dictionary<string, HashInfo>(StringComparer.Ordinal);

        readonly bool mbIsVfs;
        readonly bool mbPreferSameNameMatch;
        static readonly ILog mLog = LogManager.GetLogger("WorkspaceStatus: FileChangesExactMatcher");
    }
}
