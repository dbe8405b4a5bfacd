/*
 * Tries to explain a removed directory as a move by looking at where its former children were
 * locally moved to, picking a destination directory whose entry count is close enough to the
 * original, and turning the pair into one move. ProcessMatch commits the best candidate, and
 * FixMovedChildren then rebases children under the old location onto the new one and pairs rebased
 * locally deleted children with private entries found at their new paths. GetMatches lists every
 * acceptable candidate without editing the list. Both rely on GetOriginalDirContent,
 * GetDstCandidates and IsMatch, and on the options, types to search and VFS flag given to the
 * constructor.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Matcher for directories that has been removed, looking for
    /// added or moved ones that could match with the removed one.
    /// In this case the match can only be success if the candidate has changes
    /// (and not only moves inside)
    /// </summary>
    internal class DirectoryChangesChangedMatcher : DirectoryChangesMatcher
    {
        /// <summary>
        /// Stores the threshold options, the change types that a merged entry may be given, and the
        /// VFS flag passed to the changed-file check.
        /// </summary>
        internal DirectoryChangesChangedMatcher(
            MovedMatchingOptions matchingOptions,
            ChangeTypes typesToSearch,
            bool bIsVfs)
        {
            mMacthingOptions = matchingOptions;
            mTypesToSearch = typesToSearch;
            mbIsVfs = bIsVfs;
        }

        /// <summary>
        /// The outputs are reset first, so a rejected candidate leaves index -1 and a null
        /// directory, while changesPerUnit is always set. The cheap count ratio is checked before
        /// the linear path search. When the ratio passes, the candidate counts only if the change
        /// list holds an entry at candidatePath that IsValidCandidate accepts.
        /// </summary>
        internal bool IsMatch(
            ChangeInfo removedDir, int removedDirNumEntries,
            string candidatePath, int candidateDirNumEntries,
            IList<ChangeInfo> changes, double maxAllowedChangesPerUnit,
            out double changesPerUnit,
            out int candidateChangeIndex, out ChangeInfo candidateDir)
        {
            candidateChangeIndex = -1;
            candidateDir = null;

            changesPerUnit = GetDirChangesPerUnit(
                removedDirNumEntries, candidateDirNumEntries);

            // there's no chance to match, so don't even try calculaing anything else
            if (changesPerUnit > maxAllowedChangesPerUnit)
                return false;

            candidateDir = GetDirectoryChange(candidatePath, changes, out candidateChangeIndex);
            return IsValidCandidate(removedDir, candidateDir);
        }

        /// <summary>
        /// Empty removed directories are never matched here, because they have no former content to
        /// compare.
        /// </summary>
        protected override bool CanMatched(ChangeInfo removedDir, int lvlsToMatch)
        {
            return !removedDir.bIsEmptyDir;
        }

        /// <summary>
        /// Keeps the best candidate. Each accepted match lowers the threshold to its own ratio, so
        /// a later candidate must be at least as close. An equal ratio replaces the earlier match,
        /// because IsMatch rejects only values above the limit, and Hashtable order is unspecified.
        /// </summary>
        protected override bool ProcessMatch(
            ChangeInfo removedDir, IList<ChangeInfo> changes, int lvlsToMatch)
        {
            IList<ChangeInfo> oldDirContent = GetOriginalDirContent(removedDir, changes);
            Hashtable dstCandidates = GetDstCandidates(oldDirContent);

            double maxAllowedChangesPerUnit = mMacthingOptions.AllowedChangesPerUnit;

            ChangeInfo selectedDst = null;
            int selectedIndex = -1;

            foreach (DictionaryEntry entry in dstCandidates)
            {
                // Here the removed count is the plain number of content entries, not the distinct
                // count that GetMatches uses.
                if (!IsMatch(
                        removedDir, oldDirContent.Count,
                        (string)entry.Key, (int)entry.Value,
                        changes, maxAllowedChangesPerUnit,
                        out double matchValue,
                        out int dstMatchIndex,
                        out ChangeInfo dstMatchChange))
                    continue;

                selectedDst = dstMatchChange;
                selectedIndex = dstMatchIndex;
                maxAllowedChangesPerUnit = matchValue;

                // A ratio of 0 means the candidate holds as many entries as the removed directory,
                // so no closer match can exist.
                if (maxAllowedChangesPerUnit == 0)
                    break;
            }

            if (selectedDst == null)
                return false;

            CombineRemovedAndPrivatedIntoMove(
                removedDir, selectedDst, GetSimilarityPerUnit(maxAllowedChangesPerUnit),
                selectedIndex, changes);

            // FixMovedChildren reads removedDir's OldPath and Path as the move's source and
            // destination, so it runs after the combine.
            FixMovedChildren(removedDir, mbIsVfs, changes, mTypesToSearch);

            return true;
        }

        /// <summary>
        /// Unlike ProcessMatch, the threshold stays fixed, so every candidate within
        /// AllowedChangesPerUnit yields a moved change, and the change list itself is not edited.
        /// </summary>
        protected override IList<ChangeInfo> GetMatches(
            ChangeInfo removedDir, IList<ChangeInfo> changes)
        {
            IList<ChangeInfo> oldDirContent = GetOriginalDirContent(removedDir, changes);
            Hashtable dstCandidates = GetDstCandidates(oldDirContent);

            double maxAllowedChangesPerUnit = mMacthingOptions.AllowedChangesPerUnit;
            int oldDirNum = GetNumRemovedEntries(oldDirContent);

            List<ChangeInfo> matches = new List<ChangeInfo>();

            foreach (DictionaryEntry entry in dstCandidates)
            {
                if (!IsMatch(
                        removedDir, oldDirNum,
                        (string)entry.Key, (int)entry.Value,
                        changes, maxAllowedChangesPerUnit,
                        out double matchValue, out int dstMatchIndex, out ChangeInfo dstMatch))
                    continue;

                matches.Add(CreateMovedChange(
                        removedDir, dstMatch, GetSimilarityPerUnit(matchValue)));
            }

            return matches;
        }

        /// <summary>
        /// Counts distinct original locations. Moved or locally moved entries count by OldPath and
        /// others by Path, and repeats are skipped through PathHelper.Contains. For example, a
        /// locally moved entry from d/a, another whose OldPath is also d/a, and a locally deleted
        /// d/b give 2.
        /// </summary>
        int GetNumRemovedEntries(IList<ChangeInfo> removedDirContent)
        {
            IList<string> removedPaths = new List<string>();

            foreach (ChangeInfo dirChange in removedDirContent)
            {
                if (dirChange.ChangeTypes.ContainsAny(ChangeTypes.LocallyMoved | ChangeTypes.Moved))
                {
                    if (PathHelper.Contains(removedPaths, dirChange.OldPath))
                        continue;

                    removedPaths.Add(dirChange.OldPath);
                    continue;
                }

                if (PathHelper.Contains(removedPaths, dirChange.Path))
                    continue;

                removedPaths.Add(dirChange.Path);
            }

            return removedPaths.Count;
        }

        /// <summary>
        /// Collects entries that used to sit directly in removedDir. The parent comes from OldPath
        /// when there is one, so a locally moved child is found by where it came from. Entries with
        /// Deleted or Moved are left out.
        /// </summary>
        IList<ChangeInfo> GetOriginalDirContent(
            ChangeInfo removedDir, IList<ChangeInfo> changes)
        {
            List<ChangeInfo> originalDirContent = new List<ChangeInfo>();

            foreach (ChangeInfo change in changes)
            {
                if (change.ChangeTypes.ContainsAny(ChangeTypes.Deleted | ChangeTypes.Moved))
                    continue;

                string parentPath = change.OldPath != null
                    ? Path.GetDirectoryName(change.OldPath)
                    : Path.GetDirectoryName(change.Path);

                if (!PathHelper.IsSamePath(parentPath, removedDir.Path))
                    continue;

                originalDirContent.Add(change);
            }

            return originalDirContent;
        }

        /// <summary>
        /// Maps each new parent directory of a locally moved former child to the number of distinct
        /// entries that went there. For example, if a and b moved into e and c into f, the result
        /// is e→2 and f→1; against 3 removed entries those give ratios of 1/3 and 2/3.
        /// </summary>
        Hashtable GetDstCandidates(IList<ChangeInfo> oldDirContent)
        {
            Hashtable dstCandidates = new Hashtable();

            if (oldDirContent == null || oldDirContent.Count == 0)
                return dstCandidates;

            foreach (ChangeInfo movedContentChange in oldDirContent)
            {
                if (!movedContentChange.ChangeTypes.AreAllSet(ChangeTypes.LocallyMoved))
                    continue;

                string newParentDirPath = Path.GetDirectoryName(movedContentChange.Path);

                IList<ChangeInfo> directoryAddedCandidateChldren =
                    (List<ChangeInfo>)dstCandidates[newParentDirPath];

                if (directoryAddedCandidateChldren == null)
                {
                    directoryAddedCandidateChldren = new List<ChangeInfo>();
                    dstCandidates[newParentDirPath] = directoryAddedCandidateChldren;
                }

                directoryAddedCandidateChldren.Add(movedContentChange);
            }

            // The keys are copied first because assigning to the Hashtable while enumerating its
            // Keys would make the enumerator throw.
            IList removedDirs = new ArrayList(dstCandidates.Keys);

            foreach (string removedDir in removedDirs)
            {
                IList<ChangeInfo> directoryAddedCandidateChldren =
                    (List<ChangeInfo>)dstCandidates[removedDir];

                // From here on each value is an int count, which is what the (int) casts in
                // ProcessMatch and GetMatches expect.
                dstCandidates[removedDir] =
                    GetNumRemovedEntries(directoryAddedCandidateChldren);
            }

            return dstCandidates;
        }

        /// <summary>
        /// Gives the relative difference of the entry counts, measured against the removed count: 4
        /// removed with 3 in the candidate gives 0.25, and so do 4 and 5. With no removed entries,
        /// the result is 0 for an empty candidate and 1 otherwise, which avoids a division by zero.
        /// </summary>
        double GetDirChangesPerUnit(int removedDirNumEntries, int candidateDirNumEntries)
        {
            if (removedDirNumEntries == 0)
                return candidateDirNumEntries == 0 ? 0 : 1;

            return (double)Math.Abs(candidateDirNumEntries - removedDirNumEntries) / (double)removedDirNumEntries;
        }

        /// <summary>
        /// Returns the first change whose Path equals path, together with its index, or null and
        /// -1.
        /// </summary>
        ChangeInfo GetDirectoryChange(
            string path, IList<ChangeInfo> changes, out int index)
        {
            for (index = 0; index < changes.Count; ++index)
            {
                ChangeInfo change = changes[index];

                if (PathHelper.IsSamePath(change.Path, path))
                    return change;
            }

            index = -1;
            return null;
        }

        /// <summary>
        /// One entry can pass through several fixers when it carries several types. Locally deleted
        /// entries rebased under the new location are collected by their new path, using
        /// PathHelper's comparer, and are paired with private entries afterwards.
        /// </summary>
        static void FixMovedChildren(
            ChangeInfo movedDir, bool bIsVfs, IList<ChangeInfo> changes,
            ChangeTypes typesToSearch)
        {
            Dictionary<string, ChangeInfo> locallyDeletedUnderMovedDirByPath =
                new Dictionary<string, ChangeInfo>(PathHelper.GetPathComparer());

            // Walks backwards because FixLocallyMovedUnderMovedDir may remove the entry at i, and
            // that must not shift entries still to be visited.
            for (int i = changes.Count - 1; i >= 0; --i)
            {
                ChangeInfo change = changes[i];

                // The moved directory itself is skipped, so its own paths, which are the rebase
                // source and target, are not rewritten.
                if (change == movedDir)
                    continue;

                if (change.ChangeTypes.AreAllSet(ChangeTypes.Deleted))
                    FixDeletedUnderMovedDir(movedDir, change);

                if (change.ChangeTypes.AreAllSet(ChangeTypes.LocallyMoved))
                    FixLocallyMovedUnderMovedDir(movedDir, change, i, changes);

                if (change.ChangeTypes.AreAllSet(ChangeTypes.Moved))
                    FixMovedUnderMovedDir(movedDir, change);

                if (!change.ChangeTypes.AreAllSet(ChangeTypes.LocallyDeleted))
                    continue;

                if (!FixLocallyDeletedUnderMovedDir(movedDir, change))
                    continue;

                locallyDeletedUnderMovedDirByPath[change.Path] = change;
            }

            //na este punto no quedan locallydeleted debajo del directorio movido
            //puesto que se han cambiado por move de todo el directorio

            if (locallyDeletedUnderMovedDirByPath.Count == 0)
                return;

            TryMatchLocallyDeletedUnderMovedDirectory(
                locallyDeletedUnderMovedDirByPath,
                bIsVfs,
                changes,
                typesToSearch);
        }

        /// <summary>
        /// Pairs each private entry with a rebased locally deleted entry at the same path and of
        /// the same kind, file or directory. The private entry is removed, and the locally deleted
        /// one takes over its path and local data, trading LocallyDeleted for whatever
        /// GetMatchChangeType finds. An entry left with no types is dropped as well.
        /// </summary>
        static void TryMatchLocallyDeletedUnderMovedDirectory(
            Dictionary<string, ChangeInfo> locallyDeletedUnderMovedDirByPath,
            bool bIsVfs,
            IList<ChangeInfo> changes,
            ChangeTypes typesToSearch)
        {
            List<ChangeInfo> matchedChanges = new List<ChangeInfo>();

            for (int i = changes.Count - 1; i >= 0; --i)
            {
                ChangeInfo privateChange = changes[i];

                if (!privateChange.ChangeTypes.AreAllSet(ChangeTypes.Private))
                    continue;

                if (!locallyDeletedUnderMovedDirByPath.TryGetValue(
                        privateChange.Path, out ChangeInfo locallyDeletedMatched))
                    continue;

                if (locallyDeletedMatched.IsDirectory != privateChange.IsDirectory)
                {
                    //no puedo combinar un dir locallydeleted con un file private
                    //la location se puede quedar si este es un parent del locally deleted
                    continue;
                }

                // The private entry is dropped and its data is merged into the locally deleted
                // change before its change type is worked out from it.
                changes.RemoveAt(i);

                locallyDeletedMatched.Path = privateChange.Path;
                locallyDeletedMatched.LocalInfo = privateChange.LocalInfo;

                locallyDeletedMatched.ChangeTypes =
                    locallyDeletedMatched.ChangeTypes.RemoveTypes(
                        ChangeTypes.LocallyDeleted);

                locallyDeletedMatched.ChangeTypes |=  GetMatchChangeType(
                    locallyDeletedMatched, bIsVfs, typesToSearch);

                if (!locallyDeletedMatched.ChangeTypes.IsEmpty())
                    continue;

                // Removal waits until after the walk because the locally deleted entry can sit at
                // any index, and removing it now could shift entries not yet visited.
                matchedChanges.Add(locallyDeletedMatched);
            }

            foreach (ChangeInfo matched in matchedChanges)
                changes.Remove(matched);
        }

        /// <summary>
        /// A checked-out revision yields Added when its ParentId is -1 and CheckedOut otherwise,
        /// each kept only if typesToSearch includes it. Otherwise directories yield None, and files
        /// are compared on disk only when Changed is searched, with the hijack rule off.
        /// </summary>
        static ChangeTypes GetMatchChangeType(
            ChangeInfo mathed, bool bIsVfs, ChangeTypes typesToSearch)
        {
            if (mathed.RevInfo.CheckedOut)
            {
                return (mathed.RevInfo.ParentId == -1)
                    ? ChangeTypesOperator.GetCommon(ChangeTypes.Added, typesToSearch)
                    : ChangeTypesOperator.GetCommon(ChangeTypes.CheckedOut,
                        typesToSearch);
            }

            if (mathed.IsDirectory)
                return ChangeTypes.None;

            if (!typesToSearch.AreAllSet(ChangeTypes.Changed))
                return ChangeTypes.None;

            return ChangedFileChecker.IsChangedFsNode(
                        mathed.WkLocalInfo,
                        mathed.Path,
                        mathed.LocalInfo,
                        bIsVfs,
                        false /*bHijackRuleIsActive*/)
                ? ChangeTypes.Changed : ChangeTypes.None;
        }

        /// <summary>
        /// Only entries whose path lies under the old directory location are rebased; a true result
        /// tells FixMovedChildren to collect the entry.
        /// </summary>
        static bool FixLocallyDeletedUnderMovedDir(
            ChangeInfo dirMoved, ChangeInfo locallyDeleted)
        {
            if (!PathHelper.IsParentOf(dirMoved.OldPath, locallyDeleted.Path))
                return false;

            locallyDeleted.Path = RecalculatePath(locallyDeleted.Path, dirMoved);
            return true;
        }

        /// <summary>
        /// Rebases OldPath when it lies under the old location, then Path with the same
        /// substitution when it lies under the new one. If the two then coincide, the entry is no
        /// longer a move: with the directory moved from src to dst, a child with OldPath src/f and
        /// Path dst/f ends with both as dst/f. Its remaining status is then worked out from the
        /// revision and the similarity, and it is removed when no type is left.
        /// </summary>
        static void FixLocallyMovedUnderMovedDir(
            ChangeInfo movedDir, ChangeInfo locallyMoved, int changeIndex,
            IList<ChangeInfo> changes)
        {
            if (!PathHelper.IsParentOf(movedDir.OldPath, locallyMoved.OldPath))
                return;

            locallyMoved.OldPath = RecalculatePath(locallyMoved.OldPath, movedDir);

            if (!PathHelper.IsParentOf(movedDir.Path, locallyMoved.Path))
                return;

            locallyMoved.Path = RecalculatePath(locallyMoved.Path, movedDir);

            //es un move a si mismo -> no es un move
            if (!PathHelper.IsSameCleanPath(locallyMoved.Path, locallyMoved.OldPath))
                return;

            locallyMoved.OldPath = null;
            locallyMoved.ChangeTypes =
                locallyMoved.ChangeTypes.RemoveTypes(ChangeTypes.LocallyMoved);

            // A checked-out entry with ParentId -1 becomes Added, a checked-out directory keeps
            // only its other types, and a checked-out file becomes CheckedOut.
            if (locallyMoved.RevInfo != null && locallyMoved.RevInfo.CheckedOut)
            {
                if (locallyMoved.RevInfo.ParentId == -1)
                {
                    //era un private que se combino
                    locallyMoved.ChangeTypes |= ChangeTypes.Added;
                    return;
                }

                if (locallyMoved.IsDirectory)
                    return;

                locallyMoved.ChangeTypes |= ChangeTypes.CheckedOut;
                return;
            }

            // A file that is not checked out counts as Changed when its similarity is below 1.
            if (locallyMoved.SimilarityPerUnit < 1 && !locallyMoved.IsDirectory)
            {
                locallyMoved.ChangeTypes |= ChangeTypes.Changed;
                return;
            }

            //Creo que no puede llegar aqui. Si el change es un bIsEmptyDir ya no estaba en la lista
            //Si el locallymoved proviene de un match de un removed no vacio tiene que tener chanegs
            if (!locallyMoved.ChangeTypes.IsEmpty())
                return;

            // changeIndex is the caller's loop index, which is why the caller walks backwards.
            changes.RemoveAt(changeIndex);
        }

        /// <summary>
        /// Deleted entries are rebased when IsContainedOn places them in the old directory
        /// location.
        /// </summary>
        static void FixDeletedUnderMovedDir(ChangeInfo movedDirChange, ChangeInfo deleted)
        {
            if (!PathHelper.IsContainedOn(deleted.Path, movedDirChange.OldPath))
                return;

            deleted.Path = RecalculatePath(deleted.Path, movedDirChange);
        }

        /// <summary>
        /// A move whose destination is the old directory location is left untouched; otherwise its
        /// source and its destination are each rebased when they lie in the old location.
        /// </summary>
        static void FixMovedUnderMovedDir(ChangeInfo dirMoved, ChangeInfo moved)
        {
            //IMPORTANT! #56875
            if (PathHelper.IsSamePath(dirMoved.OldPath, moved.Path))
                return;

            if (PathHelper.IsContainedOn(moved.OldPath, dirMoved.OldPath))
                moved.OldPath = RecalculatePath(moved.OldPath, dirMoved);

            if (PathHelper.IsContainedOn(moved.Path, dirMoved.OldPath))
                moved.Path = RecalculatePath(moved.Path, dirMoved);
        }

        /// <summary>
        /// Swaps the old directory prefix for the new one, both taken through
        /// PathHelper.GetPathWithSlash with the platform separator. string.Replace is ordinal and
        /// case-sensitive, and it replaces every occurrence, not only the leading one.
        /// </summary>
        static string RecalculatePath(
            string path, ChangeInfo moveDir)
        {
            string substringToReplace = PathHelper.GetPathWithSlash(moveDir.OldPath, Path.DirectorySeparatorChar);
            string replacement = PathHelper.GetPathWithSlash(moveDir.Path, Path.DirectorySeparatorChar);
            return path.Replace(substringToReplace, replacement);
        }

        /// <summary>
        /// Supplies AllowedChangesPerUnit, the starting threshold for both matching passes.
        /// </summary>
        MovedMatchingOptions mMacthingOptions;
        /// <summary>
        /// Limits which types GetMatchChangeType may give a merged entry.
        /// </summary>
        ChangeTypes mTypesToSearch;
        readonly bool mbIsVfs;
    }
}
