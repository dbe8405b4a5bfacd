/*
 * Models merge conflicts as a pair of source and destination differences and tracks how each one
 * is resolved. MergeConflict holds the two differences and defines identity from their statuses,
 * item ids and repository, so equal conflicts hash alike. DirectoryConflict adds resolution state:
 * an operation to apply, one to undo and a resolved flag. KeepSrcDstResolutionConflict fills these
 * for keep-source or keep-destination, and RenameResolutionConflict adds renaming the destination
 * while keeping the source. The concrete classes name the conflict kind and expose typed
 * accessors, MoveSourceDeleteConflict reshapes the operation lists, and the file conflicts and the
 * two warning classes only carry data.
 */
namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Groups a merge result with the source, destination and ancestor trees it was computed from.
    /// </summary>
    public class CalculateMergeResult
    {
        public MergeResult Result;
        public Tree.TreeNode SrcTree;
        public Tree.TreeNode DstTree;
        public Tree.TreeNode AncestorTree;
    }

    public abstract class MergeConflict
    {
        /// <summary>
        /// With no source difference this yields a boxed -1 instead of an item id, and GetCode and
        /// Equals use that value as well.
        /// </summary>
        public virtual object GetSrcItemId()
        {
            if (mSrcDiff == null) return -1;
            return mSrcDiff.ItemId;
        }

        public virtual string GetSrcStatusString()
        {
            if (mSrcDiff == null) return string.Empty;
            return mSrcDiff.Status.ToString();
        }

        public virtual object GetDstItemId()
        {
            if (mDstDiff == null) return -1;
            return mDstDiff.ItemId;
        }

        public virtual string GetDstStatusString()
        {
            if (mDstDiff == null) return string.Empty;
            return mDstDiff.Status.ToString();
        }

        /// <summary>
        /// The source repository wins. The destination's is used only when the source side has no
        /// revision info, and RepId.Invalid when neither side has one.
        /// </summary>
        public virtual RepId GetRepId()
        {
            if (mSrcDiff != null && mSrcDiff.RevInfo != null)
            {
                return mSrcDiff.RevInfo.RepId;
            }
            else if (mDstDiff != null && mDstDiff.RevInfo != null)
            {
                return mDstDiff.RevInfo.RepId;
            }
            return RepId.Invalid;
        }

        /// <summary>
        /// Conflicts of different runtime types never compare equal, even when they hold the same
        /// differences. Each side must be absent in both, or present in both with equal status and
        /// item id. The repositories returned by GetRepId must also match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null)
                return false;

            if (obj.GetType() != GetType())
                return false;

            MergeConflict other = obj as MergeConflict;

            if (mSrcDiff == null)
            {
                if (other.SrcDiff != null)
                    return false;
            }
            else
            {
                if (other.SrcDiff == null)
                    return false;
                if (mSrcDiff.Status != other.mSrcDiff.Status)
                    return false;
                if (!GetSrcItemId().Equals(other.GetSrcItemId()))
                    return false;
            }

            if (mDstDiff == null)
            {
                if (other.DstDiff != null)
                    return false;
            }
            else
            {
                if (other.DstDiff == null)
                    return false;
                if (mDstDiff.Status != other.mDstDiff.Status)
                    return false;
                if (!GetDstItemId().Equals(other.GetDstItemId()))
                    return false;
            }

            if (!GetRepId().Equals(other.GetRepId()))
                return false;

            return true;
        }

        public Difference DstDiff
        {
            get { return mDstDiff; }
        }

        public Difference SrcDiff
        {
            get { return mSrcDiff; }
        }

        /// <summary>
        /// Hashes GetCode, which is built from the same values Equals compares, so equal conflicts
        /// get equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            string code = GetCode();

            return code.GetHashCode();
        }

        /// <summary>
        /// For a conflict with no destination, the middle of the code reads "#@#-1#", because the
        /// status is empty and the id is -1.
        /// </summary>
        public string GetCode()
        {
            return string.Format("{0}#@{1}#{2}#@{3}#{4}#{5}", GetType(),
                GetSrcStatusString(), GetSrcItemId(),
                GetDstStatusString(), GetDstItemId(), GetRepId());
        }

        protected Difference mSrcDiff;
        protected Difference mDstDiff;
    }

    /// <summary>
    /// Base for conflicts resolved by choosing operations. mOpToApply holds the difference to
    /// replay, mOpToUndo the destination difference to revert, and bIsResolved whether a choice was
    /// made. SetAsUnsolved resets all three.
    /// </summary>
    public abstract class DirectoryConflict : MergeConflict
    {
        public abstract string GetUnlocalizedName();

        public bool IsResolved()
        {
            return bIsResolved;
        }

        /// <summary>
        /// Reads RevInfo through both SrcDiff and DstDiff, so both must be set. Missing revision
        /// info on either side gives false.
        /// </summary>
        public bool SourceAndDestinationAreSameType()
        {
            RevisionInfo srcInfo = SrcDiff.RevInfo;
            RevisionInfo dstInfo = DstDiff.RevInfo;

            if (srcInfo == null || dstInfo == null)
                return false;

            return srcInfo.Type == dstInfo.Type;
        }

        public virtual bool ResolutionChangesMergeResult()
        {
            return true;
        }

        /// <summary>
        /// Also true for a conflict not yet resolved, since that state leaves mOpToApply null as
        /// well; IsResolved tells the two apart.
        /// </summary>
        public virtual bool HasDestinationResolution()
        {
            return mOpToApply == null;
        }

        public virtual bool HasOperationsToApply()
        {
            return mOpToApply != null;
        }

        public bool HasOperationsToUndo()
        {
            return mOpToUndo != null;
        }

        /// <summary>
        /// Returns a new list on each call, holding zero or one difference, so callers can change
        /// it freely.
        /// </summary>
        public virtual System.Collections.Generic.List<Difference>
            GetOperationsToApply()
        {
            System.Collections.Generic.List<Difference> result =
                new System.Collections.Generic.List<Difference>();

            if (mOpToApply != null)
                result.Add(mOpToApply);

            return result;
        }

        public virtual System.Collections.Generic.List<Difference>
            GetOperationsToUndo()
        {
            System.Collections.Generic.List<Difference> result =
                new System.Collections.Generic.List<Difference>();

            if (mOpToUndo != null)
                result.Add(mOpToUndo);

            return result;
        }

        /// <summary>
        /// When the source was chosen nothing is discarded; otherwise the destination change, which
        /// keeping the source would undo, is returned as discarded.
        /// </summary>
        public Difference GetDiscardedOperationToUndo()
        {
            // This is a reference comparison, so only the exact source difference object set by
            // KeepSource or RenameDestination counts as choosing the source.
            if (mOpToApply == mSrcDiff)
                return null;

            return mDstDiff;
        }

        /// <summary>
        /// Returns the source change, which keeping the source would apply, as the discarded one
        /// unless the source was chosen.
        /// </summary>
        public Difference GetDiscardedOperationToApply()
        {
            if (mOpToApply == mSrcDiff)
                return null;

            return mSrcDiff;
        }

        /// <summary>
        /// Subclasses that hold extra resolution state override this and call it, as
        /// RenameResolutionConflict does.
        /// </summary>
        public virtual void SetAsUnsolved()
        {
            bIsResolved = false;
            mOpToApply = null;
            mOpToUndo = null;
        }

        internal Difference OpToApply
        {
            get { return mOpToApply; }
            set { mOpToApply = value; }
        }

        internal Difference OpToUndo
        {
            get { return mOpToUndo; }
            set { mOpToUndo = value; }
        }

        /// <summary>
        /// Returns the value just stored. It sets only the flag and leaves the operations as they
        /// were.
        /// </summary>
        public bool SetIsResolved(bool isResolved)
        {
            return bIsResolved = isResolved;
        }

        protected Difference mOpToApply;
        protected Difference mOpToUndo;
        protected bool bIsResolved = false;
    }

    public abstract class KeepSrcDstResolutionConflict :
        DirectoryConflict, IKeepSrcDstResolution
    {
        /// <summary>
        /// Replays the source difference and reverts the destination one, so the source change
        /// replaces the destination change.
        /// </summary>
        public virtual void KeepSource()
        {
            bIsResolved = true;
            mOpToApply = mSrcDiff;
            mOpToUndo = mDstDiff;
        }

        /// <summary>
        /// Marks the conflict resolved with nothing to apply or undo, leaving the destination as it
        /// is.
        /// </summary>
        public virtual void KeepDestination()
        {
            bIsResolved = true;
            mOpToApply = null;
            mOpToUndo = null;
        }
    }

    public abstract class RenameResolutionConflict :
        KeepSrcDstResolutionConflict, IRenameResolution
    {
        /// <summary>
        /// Keeps the source change and also keeps the destination change, but moves the latter to
        /// newName through a DiffMoved built by MergePathOperations.RenameDestination. Nothing is
        /// undone.
        /// </summary>
        public void RenameDestination(string newName)
        {
            bIsResolved = true;

            mOpToApply = mSrcDiff;
            mOpToUndo = null;
            mDestinationRenameToApply =
                MergePathOperations.RenameDestination(mDstDiff, newName);
        }

        public override bool HasOperationsToApply()
        {
            return mOpToApply != null || mDestinationRenameToApply != null;
        }

        public override bool HasDestinationResolution()
        {
            return mOpToApply == null && mDestinationRenameToApply == null;
        }

        /// <summary>
        /// The destination rename comes first in the list, ahead of the source difference, and
        /// callers receive the operations in that order.
        /// </summary>
        public override
            System.Collections.Generic.List<Difference> GetOperationsToApply()
        {
            System.Collections.Generic.List<Difference> result =
                new System.Collections.Generic.List<Difference>();

            if (mDestinationRenameToApply != null)
                result.Add(mDestinationRenameToApply);

            if (mOpToApply != null)
                result.Add(mOpToApply);

            return result;
        }

        /// <summary>
        /// Clears the pending rename after the base reset, so an unsolved conflict reports no
        /// operations to apply.
        /// </summary>
        public override void SetAsUnsolved()
        {
            base.SetAsUnsolved();

            mDestinationRenameToApply = null;
        }

        internal DiffMoved DestinationRenameToApply
        {
            get { return mDestinationRenameToApply; }
            set { mDestinationRenameToApply = value; }
        }

        DiffMoved mDestinationRenameToApply = null;
    }

    /// <summary>
    /// A conflict between two differences on a file. Unlike DirectoryConflict, it keeps no
    /// resolution state here.
    /// </summary>
    public class FileConflict : MergeConflict
    {
        public FileConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public Difference Src
        {
            get
            {
                return mSrcDiff;
            }
        }

        public Difference Dst
        {
            get
            {
                return mDstDiff;
            }
        }

        /// <summary>
        /// The base revision comes from the source difference when present, else from the
        /// destination, else null.
        /// </summary>
        public RevisionInfo Base
        {
            get
            {
                if (mSrcDiff != null)
                {
                    return mSrcDiff.Base;
                }

                if (mDstDiff != null)
                {
                    return mDstDiff.Base;
                }

                return null;
            }
        }

        /// <summary>
        /// Requires a destination difference, since it is used without a null check.
        /// </summary>
        public void SetDestinationRevisionInfo(RevisionInfo revInfo)
        {
            mDstDiff.SetRevisionInfo(revInfo);
        }

        /// <summary>
        /// Links another FileConflict, which is then readable through Composed.
        /// </summary>
        public void SetComposedConflict(FileConflict conflict)
        {
            mComposed = conflict;
        }

        public FileConflict Composed
        {
            get { return mComposed; }
        }

        private FileConflict mComposed;
    }

    public class IntermediateFileConflict : FileConflict
    {
        /// <summary>
        /// Copies only the two differences of the given conflict; its Composed link is not carried
        /// over.
        /// </summary>
        public IntermediateFileConflict(FileConflict conflict)
            : base(conflict.Src, conflict.Dst)
        {
        }

        public IntermediateFileConflict(DiffChanged src, DiffChanged dst)
            : base(src, dst)
        {
        }

        public void SetResultRevision(RevisionInfo result)
        {
            mResultRevision = result;
        }

        public RevisionInfo ResultRevision
        {
            get { return mResultRevision; }
        }

        private RevisionInfo mResultRevision;
    }

    public class DivergentMoveConflict : KeepSrcDstResolutionConflict
    {
        public DivergentMoveConflict(DiffMoved src, DiffMoved dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName()
        {
            return "DivergentMove";
        }

        public DiffMoved Src
        {
            get
            {
                return mSrcDiff as DiffMoved;
            }
        }

        public DiffMoved Dst
        {
            get
            {
                return mDstDiff as DiffMoved;
            }
        }
    }

    public class ReadonlyXlinkConflict :
        KeepSrcDstResolutionConflict, IXlinkConflict
    {
        public ReadonlyXlinkConflict(DiffXlinkChanged src, DiffXlinkChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName()
        {
            return "XlinkConflict";
        }

        public override bool ResolutionChangesMergeResult()
        {
            return false;
        }

        public DiffXlinkChanged Src
        {
            get
            {
                return mSrcDiff as DiffXlinkChanged;
            }
        }

        public DiffXlinkChanged Dst
        {
            get
            {
                return mDstDiff as DiffXlinkChanged;
            }
        }
    }

    /// <summary>
    /// Derives from DirectoryConflict directly, so it has no keep-source or keep-destination
    /// methods. It is closed with MarkAsResolved or SetResult, and its resolution does not change
    /// the merge result.
    /// </summary>
    public class WritableXlinkConflict :
        DirectoryConflict, IXlinkConflict
    {
        public WritableXlinkConflict(
            DiffXlinkChanged src, DiffXlinkChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName()
        {
            return "WritableXlinkConflict";
        }

        public override bool ResolutionChangesMergeResult()
        {
            return false;
        }

        /// <summary>
        /// A missing destination difference marks the copy-merge case.
        /// </summary>
        public bool IsCopyMerge
        {
            get { return mDstDiff == null; }
        }

        public DiffXlinkChanged Src
        {
            get
            {
                return mSrcDiff as DiffXlinkChanged;
            }
        }

        public DiffXlinkChanged Dst
        {
            get
            {
                return mDstDiff as DiffXlinkChanged;
            }
        }

        public void MarkAsResolved()
        {
            bIsResolved = true;
        }

        /// <summary>
        /// Stores the xlink difference to apply and marks the conflict resolved in one step. The
        /// undo operation is left untouched.
        /// </summary>
        public void SetResult(
            DiffXlinkChanged opToApply)
        {
            mOpToApply = opToApply;

            bIsResolved = true;
        }
    }

    public class CycleMoveConflict : KeepSrcDstResolutionConflict
    {
        public CycleMoveConflict(DiffMoved src, DiffMoved dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName()
        {
            return "CycleMove";
        }

        public DiffMoved Src
        {
            get
            {
                return mSrcDiff as DiffMoved;
            }
        }

        public DiffMoved Dst
        {
            get
            {
                return mDstDiff as DiffMoved;
            }
        }
    }

    public class EvilTwinConflict : RenameResolutionConflict
    {
        public EvilTwinConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// True when the source difference is a DiffMoved.
        /// </summary>
        public bool IsMovedEvilTwin
        {
            get { return mSrcDiff is DiffMoved; }
        }

        public override string GetUnlocalizedName()
        {
            return "EvilTwin";
        }

        public Difference Src
        {
            get
            {
                return mSrcDiff;
            }
        }

        public Difference Dst
        {
            get
            {
                return mDstDiff;
            }
        }
    }

    public class AddMoveConflict : RenameResolutionConflict
    {
        public AddMoveConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// Checks the destination side, unlike IsMovedEvilTwin, which checks the source.
        /// </summary>
        public bool IsAddMove
        {
            get { return mDstDiff is DiffMoved; }
        }

        public override string GetUnlocalizedName()
        {
            return "AddMove";
        }

        public Difference Src
        {
            get
            {
                return mSrcDiff;
            }
        }

        public Difference Dst
        {
            get
            {
                return mDstDiff;
            }
        }
    }

    public class ChangeDeleteConflict : KeepSrcDstResolutionConflict
    {
        public ChangeDeleteConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// True when the source difference is anything but a deletion; it requires a source
        /// difference.
        /// </summary>
        public bool IsChangeDelete
        {
            get { return mSrcDiff.Status != Difference.DiffNodeStatus.Deleted; }
        }

        public override string GetUnlocalizedName()
        {
            return "ChangeDelete";
        }

        public Difference Src
        {
            get
            {
                return mSrcDiff;
            }
        }

        public Difference Dst
        {
            get
            {
                return mDstDiff;
            }
        }
    }

    public class LoadedTwiceConflict : KeepSrcDstResolutionConflict
    {
        public LoadedTwiceConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName()
        {
            return "LoadedTwice";
        }

        public Difference Src
        {
            get
            {
                return mSrcDiff;
            }
        }

        public Difference Dst
        {
            get
            {
                return mDstDiff;
            }
        }
    }

    /// <summary>
    /// Pairs two deletions as a warning rather than a MergeConflict, so it has no resolution or
    /// identity logic.
    /// </summary>
    public class DeleteDeleteWarning
    {
        public DeleteDeleteWarning(Difference srcDelete, Difference dstDelete)
        {
            mSrcDiff = srcDelete;
            mDstDiff = dstDelete;
        }

        public Difference SrcDelete
        {
            get
            {
                return mSrcDiff;
            }
        }

        public Difference DstDelete
        {
            get
            {
                return mDstDiff;
            }
        }

        protected Difference mSrcDiff;
        protected Difference mDstDiff;
    }

    public class MoveDeleteConflict : KeepSrcDstResolutionConflict
    {
        public MoveDeleteConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// True when the source difference is a DiffMoved.
        /// </summary>
        public bool IsMoveDelete
        {
            get { return mSrcDiff is DiffMoved; }
        }

        public Difference Src
        {
            get
            {
                return mSrcDiff;
            }
        }

        public Difference Dst
        {
            get
            {
                return mDstDiff;
            }
        }

        public override string GetUnlocalizedName()
        {
            return "MoveDelete";
        }
    }

    public class MoveSourceDeleteConflict : MoveDeleteConflict
    {
        public MoveSourceDeleteConflict(Difference src, Difference dst)
            : base(src, dst)
        {
        }

        /// <summary>
        /// Empty until the conflict is resolved with something to apply. When the source is not the
        /// move, the destination must be a DiffMoved: a deletion at its moved-to path is listed
        /// first, then the source difference.
        /// </summary>
        public override System.Collections.Generic.List<Difference>
            GetOperationsToApply()
        {
            System.Collections.Generic.List<Difference> result =
                new System.Collections.Generic.List<Difference>();

            if (mOpToApply == null)
                return result;

            if (!IsMoveDelete)
            {
                result.Add(BuildDeleteForMoveDst((DiffMoved)mDstDiff));
            }

            result.Add(mOpToApply);

            return result;
        }

        /// <summary>
        /// The destination difference set by KeepSource is returned only when the source is the
        /// move. In the other case the list stays empty, while GetOperationsToApply lists a
        /// deletion at the destination's moved-to path instead.
        /// </summary>
        public override System.Collections.Generic.List<Difference>
            GetOperationsToUndo()
        {
            System.Collections.Generic.List<Difference> result =
                new System.Collections.Generic.List<Difference>();

            if (mOpToUndo == null)
                return result;

            if (!IsMoveDelete)
            {
                return result;
            }

            result.Add(mOpToUndo);

            return result;
        }

        public override string GetUnlocalizedName()
        {
            return "MoveSourceDelete";
        }

        /// <summary>
        /// Builds a deletion at the move's destination path and parent, reusing the move's revision
        /// info and protection.
        /// </summary>
        Difference BuildDeleteForMoveDst(DiffMoved mv)
        {
            return new DiffChanged(
                mv.RevInfo,
                mv.ItemFSProtection,
                mv.DstPath,
                mv.DstParentItemId,
                Difference.DiffNodeStatus.Deleted);
        }
    }

    /// <summary>
    /// Records a difference and the new name it gets. The two-argument constructor treats it as an
    /// undo operation.
    /// </summary>
    public class PathInConflictWarning
    {
        public PathInConflictWarning(
            Difference diff, string newName, bool bIsOperationToApply)
        {
            mDiff = diff;
            mNewName = newName;
            mbIsApplyOperation = bIsOperationToApply;
        }

        public PathInConflictWarning(Difference diff, string newName)
            : this(diff, newName, false)
        {
        }

        public string NewName
        {
            get { return mNewName; }
        }

        public Difference Diff
        {
            get { return mDiff; }
        }

        public bool IsApplyOperation
        {
            get { return mbIsApplyOperation; }
        }

        /// <summary>
        /// Always the inverse of IsApplyOperation.
        /// </summary>
        public bool IsUndoOperation
        {
            get { return !mbIsApplyOperation; }
        }

        protected bool mbIsApplyOperation = false;

        protected Difference mDiff;
        protected string mNewName;
    }
}
