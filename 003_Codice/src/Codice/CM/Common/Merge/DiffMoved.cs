/*
 * Move difference: the base Difference keeps the destination revision, path and parent id under
 * status Moved, and this class adds the source revision, path and parent id. Base revision and
 * base protection are left unset, so the inherited IsContentChanged and IsItemFSProtectionChanged
 * report no change.
 */
using System;

using Codice.Utils;

namespace Codice.CM.Common.Merge
{
    [Serializable]
    public class DiffMoved : Difference
    {
        /// <summary>
        /// Uses one revision info for both the source and the destination.
        /// </summary>
        public DiffMoved(
            RevisionInfo revInfo,
            int itemFSProtection,
            string srcPath,
            long srcParentItemId,
            string dstPath,
            long dstParentItemId) :
            this(revInfo, revInfo, itemFSProtection,
                 srcPath, srcParentItemId, dstPath, dstParentItemId)
        {
        }

        public DiffMoved(
           RevisionInfo srcRevInfo,
           RevisionInfo dstRevInfo,
           int itemFSProtection,
           string srcPath,
           long srcParentItemId,
           string dstPath,
           long dstParentItemId)
            : base(dstRevInfo, itemFSProtection, dstPath, dstParentItemId,
                DiffNodeStatus.Moved, null, CLEANED_BASE_ITEM_FS)
        {
            this.mSrcPath = srcPath;
            this.mSrcParentItemId = srcParentItemId;
            this.mSrcRevInfo = srcRevInfo;
        }

        public RevisionInfo SrcRevInfo { get { return mSrcRevInfo; } }

        public RevisionInfo DstRevInfo { get { return mRevInfo; } }

        public string SrcPath { get { return mSrcPath; } }

        public long SrcParentItemId { get { return mSrcParentItemId; } }


        public string DstPath { get { return mPath; } }

        public long DstParentItemId { get { return mParentItemId; } }

        public void SetSourcePath(string path)
        {
            mSrcPath = path;
        }

        /// <summary>
        /// Prefixes both ends, whereas SetSourcePath replaces only the source; "/sub" turns /a
        /// -&gt; /b into /sub/a -&gt; /sub/b.
        /// </summary>
        public override void AppendPath(string path)
        {
            mSrcPath = path + mSrcPath;
            mPath = path + mPath;
        }

        private string mSrcPath;
        private RevisionInfo mSrcRevInfo;
        private long mSrcParentItemId;
    }
}
