/*
 * Base type for one merge difference. It holds a path, a parent item id, a status, the current
 * revision and file-system protection, and an optional base revision and base protection that show
 * what changed. A content change exists while a base revision is set. A protection change exists
 * only while the base protection is not the CLEANED_BASE_ITEM_FS marker and differs from the
 * current protection; the Clean methods drop either kind. Subclasses decide how AppendPath
 * prefixes their paths.
 */
using System;

using Codice.Utils;

namespace Codice.CM.Common.Merge
{
    [Serializable]
    public abstract class Difference
    {
        public abstract void AppendPath(string path);

        /// <summary>
        /// Stored as a byte; the upper-case names are aliases with the same values, so they compare
        /// equal to the mixed-case ones.
        /// </summary>
        public enum DiffNodeStatus : byte
        {
            Added = 0,
            Deleted = 1,
            Moved = 2,
            Changed = 3,

            ADDED = Added,
            DELETED = Deleted,
            CHANGED = Changed,
        }

        /// <summary>
        /// Marker meaning there is no base protection to compare against.
        /// </summary>
        public const int CLEANED_BASE_ITEM_FS = -2;

        protected Difference(
            RevisionInfo revInfo,
            int itemFSProtection,
            string path,
            long parentItemId,
            DiffNodeStatus status,
            RevisionInfo baseRevInfo,
            int baseItemFSProtection)
        {
            this.mRevInfo = revInfo;
            this.mItemFSProtection = itemFSProtection;
            this.mPath = path;
            this.mStatus = status;
            this.mBaseRev = baseRevInfo;
            this.mParentItemId = parentItemId;
            this.mBaseItemFSProtection = baseItemFSProtection;
        }

        public RevisionInfo Base { get { return mBaseRev; } }

        public string Path { get { return mPath; } }

        public long ParentItemId { get { return mParentItemId; } }

        public DiffNodeStatus Status { get { return mStatus; } }

        public RevisionInfo RevInfo
        {
            get { return mRevInfo; }
        }

        /// <summary>
        /// -1, as a boxed int, when there is no revision info; otherwise the revision's item id.
        /// </summary>
        public virtual object ItemId
        {
            get
            {
                if (mRevInfo == null)
                    return -1;

                return mRevInfo.ItemId;
            }
        }

        /// <summary>
        /// Needs revision info; on a difference built with a null revision this throws unless a
        /// subclass overrides it.
        /// </summary>
        public virtual bool IsDirectory
        {
            get { return mRevInfo.Type == EnumRevisionType.enDirectory; }
        }

        /// <summary>
        /// Example: protection 5 against base 4 is a change; against the marker -2 it is not,
        /// whatever the current value.
        /// </summary>
        public bool IsItemFSProtectionChanged
        {
            get
            {
                if (mBaseItemFSProtection == CLEANED_BASE_ITEM_FS)
                    return false;

                    return mItemFSProtection != mBaseItemFSProtection;
            }
        }

        public virtual bool IsContentChanged
        {
            get { return mBaseRev != null; }
        }

        /// <summary>
        /// True for a change to protection alone, such as a new protection with no base revision
        /// set.
        /// </summary>
        public bool OnlyChangedItemFsProtection
        {
            get { return IsItemFSProtectionChanged && !IsContentChanged; }
        }

        public int ItemFSProtection
        {
            get { return mItemFSProtection; }
        }

        public int BaseItemFSProtection
        {
            get { return mBaseItemFSProtection; }
        }

        public void SetRevisionInfo(RevisionInfo revInfo)
        {
            mRevInfo = revInfo;
        }

        public void SetPath(string path)
        {
            mPath = path;
        }

        public void SetItemFSProtection(int itemFSProtection)
        {
            mItemFSProtection = itemFSProtection;
        }

        public void CleanItemFsProtectionChange()
        {
            mBaseItemFSProtection = Difference.CLEANED_BASE_ITEM_FS;
        }

        public virtual void CleanContentChange()
        {
            mBaseRev = null;
        }

        public void UpdatePath(string newPath)
        {
            mPath = newPath;
        }

        protected int mItemFSProtection = -1;
        protected int mBaseItemFSProtection = Difference.CLEANED_BASE_ITEM_FS;

        protected string mPath;
        protected RevisionInfo mBaseRev;
        protected RevisionInfo mRevInfo;
        protected DiffNodeStatus mStatus;
        protected long mParentItemId;
    }
}
