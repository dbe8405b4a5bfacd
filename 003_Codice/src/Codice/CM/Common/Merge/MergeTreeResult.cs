/*
 * Collects what a merge of two trees produced: the adds, moves, deletes and protection changes to
 * apply, dependent adds and moves, warnings about discarded or clashing changes, and conflicts
 * grouped by kind. The list properties hand out the stored lists themselves, so callers fill and
 * read them in place. SetConflicts and SetFileConflicts instead swap in whole conflict arrays. The
 * directory conflict queries rebuild one flat ArrayList from the separate arrays on every call, in
 * a fixed order, and then filter it by resolution status. Clone copies every container into a new
 * one.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Common.Merge
{
    public class MergeTreeResult : ICloneable
    {
        // warnings
        public List<DiffMoved> DestinationMoves { get { return mDestinationMoves; } }
        public List<DiffMoved> SourceMoves { get { return mSourceMoves; } }

        // to apply
        public List<DiffChanged> AddsToApply { get { return mAddsToApply; } }
        /// <summary>
        /// These getters return the backing lists, not copies, so whatever merge code adds through
        /// them is what IsEmpty and Clone later see.
        /// </summary>
        public List<DiffMoved> MovesToApply { get { return mMovesToApply; } }
        public List<DiffChanged> DeletesToApply { get { return mDeletesToApply; } }
        public List<DiffChanged> FSProtectionsToApply { get { return mFSProtectionsToApply; } }
        /// <summary>
        /// Dependencies are kept apart from AddsToApply and MovesToApply, and IsEmpty does not look
        /// at them, so a result holding only dependencies still reports empty.
        /// </summary>
        public List<DiffChanged> AddDependencies { get { return mAddDependencies; } }
        public List<DiffMoved> MoveDependencies { get { return mMoveDependencies; } }

        // discarted  warnings 
        public List<DiffMoved> DiscardedMovesWarnings { get { return mDiscardedMovesWarnings; } }
        public List<DiffChanged> DiscardedDeletesWarnings { get { return mDiscardedDeletesWarnings; } }
        public List<DiffChanged> DiscardedAddsWarnings { get { return mDiscardedAddsWarnings; } }
        public List<DiffChanged> DiscardedChangedsWarnings { get { return mDiscardedChangedsWarnings; } }
        public List<DiffChanged> DiscardedFSProtectionsWarnings { get { return mDiscardedFSProtectionsWarnings; } }

        /// <summary>
        /// These two ArrayLists are the only untyped containers; no method of this class inspects
        /// their contents.
        /// </summary>
        public ArrayList DeleteDeleteWarnings { get { return mDeleteDeleteWarnings; } }
        public ArrayList PathInConflicWarnings { get { return mPathInConflicWarnings; } }

        // normal conflicts
        public MergeConflictArray FilesModifiedOnSource { get { return mFilesModifiedOnSource; } }
        public MergeConflictArray FileConflicts { get { return mFileConflicts; } }
        /// <summary>
        /// Xlink conflicts are in GetAllDirectoryConflicts but left out of
        /// GetAllDirectoryConflictsWithoutXlinkConflicts.
        /// </summary>
        public MergeConflictArray ReadonlyXlinkConflicts { get { return mReadonlyXlinkConflicts; } }
        public MergeConflictArray WritableXlinkConflicts { get { return mWritableXlinkConflicts; } }

        // directory conflicts
        public MergeConflictArray DivergentMoveConflicts { get { return mDivergentMoveConflicts; } }
        public MergeConflictArray CyleMoveConflicts { get { return mCyleMoveConflicts; } }
        public MergeConflictArray LoadedTwiceConflicts { get { return mLoadedTwiceConflicts; } }
        public MergeConflictArray EvilTwins { get { return mEvilTwins; } }
        public MergeConflictArray MovedEvilTwins { get { return mMovedEvilTwins; } }
        public MergeConflictArray AddMoveConflicts { get { return mAddMoveConflicts; } }
        public MergeConflictArray MoveAddConflicts { get { return mMoveAddConflicts; } }
        public MergeConflictArray ChangeDeleteConflicts { get { return mChangeDeleteConflicts; } }
        public MergeConflictArray MoveDeleteConflicts { get { return mMoveDeleteConflicts; } }
        public MergeConflictArray DeleteChangeConflicts { get { return mDeleteChangeConflicts; } }
        public MergeConflictArray DeleteMoveConflicts { get { return mDeleteMoveConflicts; } }
        public MergeConflictArray MoveSourceDeleteConflicts { get { return mMoveSourceDeleteConflicts; } }
        public MergeConflictArray DeleteMoveSourceConflicts { get { return mDeleteMoveSourceConflicts; } }

        /// <summary>
        /// Replaces all 17 conflict arrays at once, including the file conflicts that
        /// SetFileConflicts can also set alone. The arrays passed in are stored, not copied, so
        /// later changes through the caller's references show up here. The parameter order differs
        /// from the field order (filesModifiedOnSource is fourth), so callers must follow this
        /// signature.
        /// </summary>
        public void SetConflicts(
            MergeConflictArray fileConflicts,
            MergeConflictArray readonlyXlinkConflicts,
            MergeConflictArray writableXlinkConflicts,
            MergeConflictArray filesModifiedOnSource,
            MergeConflictArray divergentMoveConflicts,
            MergeConflictArray cyleMoveConflicts,
            MergeConflictArray loadedTwiceConflicts,
            MergeConflictArray evilTwins,
            MergeConflictArray addMoveConflicts,
            MergeConflictArray moveAddConflicts,
            MergeConflictArray changeDeleteConflicts,
            MergeConflictArray moveDeleteConflicts,
            MergeConflictArray deleteChangeConflicts,
            MergeConflictArray deleteMoveConflicts,
            MergeConflictArray movedEvilTwins,
            MergeConflictArray moveSourceDeleteConflicts,
            MergeConflictArray deleteMoveSourceConflicts)
        {
            mFileConflicts = fileConflicts;
            mReadonlyXlinkConflicts = readonlyXlinkConflicts;
            mWritableXlinkConflicts = writableXlinkConflicts;
            mFilesModifiedOnSource = filesModifiedOnSource;
            mDivergentMoveConflicts = divergentMoveConflicts;
            mCyleMoveConflicts = cyleMoveConflicts;
            mLoadedTwiceConflicts = loadedTwiceConflicts;
            mEvilTwins = evilTwins;
            mAddMoveConflicts = addMoveConflicts;
            mMoveAddConflicts = moveAddConflicts;
            mChangeDeleteConflicts = changeDeleteConflicts;
            mMoveDeleteConflicts = moveDeleteConflicts;
            mDeleteChangeConflicts = deleteChangeConflicts;
            mDeleteMoveConflicts = deleteMoveConflicts;
            mMovedEvilTwins = movedEvilTwins;
            mMoveSourceDeleteConflicts = moveSourceDeleteConflicts;
            mDeleteMoveSourceConflicts = deleteMoveSourceConflicts;
        }

        /// <summary>
        /// Returns the first unresolved conflict in GetAllDirectoryConflicts order, so divergent
        /// moves are checked first and xlink conflicts last; null when there are none or all are
        /// resolved.
        /// </summary>
        public DirectoryConflict GetPendingDirectoryConflict()
        {
            return FindFirstPendingDirectoryConflict(GetAllDirectoryConflicts());
        }

        /// <summary>
        /// Both status queries rebuild the full list, xlinks included, and keep its order.
        /// </summary>
        public List<MergeConflict> GetSolvedDirectoryConflicts()
        {
            return FindConflictsByStatus(true, GetAllDirectoryConflicts());
        }

        public List<MergeConflict> GetUnsolvedDirectoryConflicts()
        {
            return FindConflictsByStatus(false, GetAllDirectoryConflicts());
        }

        /// <summary>
        /// A new ArrayList on each call: adding to or removing from it leaves the stored arrays
        /// alone, though the conflict objects are shared.
        /// </summary>
        public ArrayList GetAllDirectoryConflicts()
        {
            ArrayList result = GetAllDirectoryConflictsWithoutXlinkConflicts();
            result.AddRange(ReadonlyXlinkConflicts);
            result.AddRange(WritableXlinkConflicts);
            return result;
        }

        /// <summary>
        /// This order decides which conflict GetPendingDirectoryConflict reports first.
        /// </summary>
        public ArrayList GetAllDirectoryConflictsWithoutXlinkConflicts()
        {
            ArrayList result = new ArrayList();
            result.AddRange(DivergentMoveConflicts);
            result.AddRange(CyleMoveConflicts);
            result.AddRange(EvilTwins);
            result.AddRange(MoveDeleteConflicts);
            result.AddRange(DeleteMoveConflicts);
            result.AddRange(MovedEvilTwins);
            result.AddRange(AddMoveConflicts);
            result.AddRange(MoveAddConflicts);
            result.AddRange(LoadedTwiceConflicts);
            result.AddRange(MoveSourceDeleteConflicts);
            result.AddRange(DeleteMoveSourceConflicts);
            result.AddRange(ChangeDeleteConflicts);
            result.AddRange(DeleteChangeConflicts);
            return result;
        }

        /// <summary>
        /// Only the apply lists, file conflicts, files modified on source, FS protections and
        /// directory conflicts count; warnings, dependencies and the source and destination moves
        /// do not. With every container still empty, the result is true.
        /// </summary>
        public bool IsEmpty()
        {
            return
                mAddsToApply.Count == 0
                && mDeletesToApply.Count == 0
                && mMovesToApply.Count == 0
                && mFileConflicts.Count == 0
                && mFilesModifiedOnSource.Count == 0
                && mFSProtectionsToApply.Count == 0
                && GetAllDirectoryConflicts().Count == 0;
        }

        /// <summary>
        /// Swaps only the file conflicts and leaves every other array as SetConflicts set it.
        /// </summary>
        public void SetFileConflicts(MergeConflictArray conflicts)
        {
            mFileConflicts = conflicts;
        }

        /// <summary>
        /// The foreach casts each element to DirectoryConflict, so every item must be one, xlink
        /// conflicts included; any other element makes the cast throw InvalidCastException.
        /// </summary>
        DirectoryConflict FindFirstPendingDirectoryConflict(IList directoryConflicts)
        {
            foreach (DirectoryConflict dirConf in directoryConflicts)
            {
                if (!dirConf.IsResolved())
                    return dirConf;
            }

            return null;
        }

        /// <summary>
        /// Keeps the conflicts whose IsResolved() equals bResolved, in input order; for example,
        /// bResolved false over three conflicts where only the second is resolved yields the first
        /// and third.
        /// </summary>
        List<MergeConflict> FindConflictsByStatus(bool bResolved, IList conflicts)
        {
            List<MergeConflict> conflictList = new List<MergeConflict>();

            foreach (DirectoryConflict conflict in conflicts)
            {
                if (conflict.IsResolved() != bResolved)
                {
                    continue;
                }

                conflictList.Add(conflict);
            }

            return conflictList;
        }

        /// <summary>
        /// Follows Count only, so just directory and file conflicts make this true.
        /// </summary>
        public bool HasConflicts()
        {
            return Count() > 0;
        }

        /// <summary>
        /// GetAllDirectoryConflicts already contains the read-only and writable xlink conflicts,
        /// so their counts are not added again here.
        /// </summary>
        public int Count()
        {
            // Example: two divergent moves, one writable xlink conflict and three file conflicts
            // give 3 + 3 = 6.
            return GetAllDirectoryConflicts().Count + mFileConflicts.Count;
        }

        /// <summary>
        /// Each typed list becomes a new List holding the same items, each ArrayList a shallow
        /// ArrayList.Clone, and each MergeConflictArray goes through its own Clone. Every field is
        /// assigned here, so a new field needs a matching line, or the copy keeps the empty default
        /// from its initializer.
        /// </summary>
        public object Clone()
        {
            MergeTreeResult result = new MergeTreeResult();

            result.mFileConflicts = mFileConflicts.Clone();
            result.mFilesModifiedOnSource = mFilesModifiedOnSource.Clone();

            result.mDiscardedMovesWarnings = new List<DiffMoved>(mDiscardedMovesWarnings);
            result.mDiscardedDeletesWarnings = new List<DiffChanged>(mDiscardedDeletesWarnings);
            result.mDiscardedAddsWarnings = new List<DiffChanged>(mDiscardedAddsWarnings);
            result.mDiscardedChangedsWarnings = new List<DiffChanged>(mDiscardedChangedsWarnings);

            result.mDivergentMoveConflicts = mDivergentMoveConflicts.Clone();
            result.mCyleMoveConflicts = mCyleMoveConflicts.Clone();
            result.mLoadedTwiceConflicts = mLoadedTwiceConflicts.Clone();
            result.mEvilTwins = mEvilTwins.Clone();

            result.mAddsToApply = new List<DiffChanged>(mAddsToApply);
            result.mMovesToApply = new List<DiffMoved>(mMovesToApply);
            result.mDeletesToApply = new List<DiffChanged>(mDeletesToApply);

            result.mAddMoveConflicts = mAddMoveConflicts.Clone();
            result.mMoveAddConflicts = mMoveAddConflicts.Clone();
            result.mChangeDeleteConflicts = mChangeDeleteConflicts.Clone();

            result.mDeleteDeleteWarnings = mDeleteDeleteWarnings.Clone() as ArrayList;

            result.mMoveDeleteConflicts = mMoveDeleteConflicts.Clone();
            result.mDeleteChangeConflicts = mDeleteChangeConflicts.Clone();
            result.mDeleteMoveConflicts = mDeleteMoveConflicts.Clone();
            result.mMoveSourceDeleteConflicts = mMoveSourceDeleteConflicts.Clone();
            result.mDeleteMoveSourceConflicts = mDeleteMoveSourceConflicts.Clone();

            result.mMovedEvilTwins = mMovedEvilTwins.Clone();

            result.mDestinationMoves = new List<DiffMoved>(mDestinationMoves);
            result.mSourceMoves = new List<DiffMoved>(mSourceMoves);

            result.mReadonlyXlinkConflicts = mReadonlyXlinkConflicts.Clone();
            result.mWritableXlinkConflicts = mWritableXlinkConflicts.Clone();

            result.mFSProtectionsToApply = new List<DiffChanged>(mFSProtectionsToApply);
            result.mDiscardedFSProtectionsWarnings = new List<DiffChanged>(mDiscardedFSProtectionsWarnings);

            result.mPathInConflicWarnings = mPathInConflicWarnings.Clone() as ArrayList;

            result.mAddDependencies = new List<DiffChanged>(mAddDependencies);
            result.mMoveDependencies = new List<DiffMoved>(mMoveDependencies);

            return result;
        }

        /// <summary>
        /// Every container starts empty rather than null, so counting and gathering work even
        /// before SetConflicts is called.
        /// </summary>
        MergeConflictArray mFileConflicts = new MergeConflictArray();
        MergeConflictArray mReadonlyXlinkConflicts = new MergeConflictArray();
        MergeConflictArray mWritableXlinkConflicts = new MergeConflictArray();
        MergeConflictArray mFilesModifiedOnSource = new MergeConflictArray();

        // warnings
        List<DiffMoved> mDiscardedMovesWarnings = new List<DiffMoved>();
        List<DiffChanged> mDiscardedDeletesWarnings = new List<DiffChanged>();
        List<DiffChanged> mDiscardedAddsWarnings = new List<DiffChanged>();
        List<DiffChanged> mDiscardedChangedsWarnings = new List<DiffChanged>();

        // conflicts 
        MergeConflictArray mDivergentMoveConflicts = new MergeConflictArray();
        MergeConflictArray mCyleMoveConflicts = new MergeConflictArray();
        MergeConflictArray mLoadedTwiceConflicts = new MergeConflictArray();
        MergeConflictArray mEvilTwins = new MergeConflictArray();

        // to apply
        List<DiffChanged> mAddsToApply = new List<DiffChanged>();
        List<DiffMoved> mMovesToApply = new List<DiffMoved>();
        List<DiffChanged> mDeletesToApply = new List<DiffChanged>();

        // other conflicts
        MergeConflictArray mAddMoveConflicts = new MergeConflictArray();
        MergeConflictArray mMoveAddConflicts = new MergeConflictArray();
        MergeConflictArray mChangeDeleteConflicts = new MergeConflictArray();
        /// <summary>
        /// Exposed through DeleteDeleteWarnings, but no count or emptiness check reads it.
        /// </summary>
        ArrayList mDeleteDeleteWarnings = new ArrayList();
        MergeConflictArray mMoveDeleteConflicts = new MergeConflictArray();
        MergeConflictArray mDeleteChangeConflicts = new MergeConflictArray();
        MergeConflictArray mDeleteMoveConflicts = new MergeConflictArray();
        MergeConflictArray mMovedEvilTwins = new MergeConflictArray();
        MergeConflictArray mMoveSourceDeleteConflicts = new MergeConflictArray();
        MergeConflictArray mDeleteMoveSourceConflicts = new MergeConflictArray();

        // fs protections
        List<DiffChanged> mFSProtectionsToApply = new List<DiffChanged>();
        List<DiffChanged> mDiscardedFSProtectionsWarnings = new List<DiffChanged>();
        ArrayList mPathInConflicWarnings = new ArrayList();

        // dependencies
        List<DiffChanged> mAddDependencies = new List<DiffChanged>();
        List<DiffMoved> mMoveDependencies = new List<DiffMoved>();

        // destination-source
        List<DiffMoved> mDestinationMoves = new List<DiffMoved>();
        /// <summary>
        /// The moves of each side are kept only as warnings; Clone copies them, but no query in
        /// this class reads them.
        /// </summary>
        List<DiffMoved> mSourceMoves = new List<DiffMoved>();
    }
}
