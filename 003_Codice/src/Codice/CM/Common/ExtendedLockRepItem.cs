/*
 * Describes one locked item by item id, loaded revision id, copied revision id and repository
 * path.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class ExtendedLockRepItem
    {
        public long ItemId
        {
            get { return mItemId; }
        }

        public long LoadedRevId
        {
            get { return mLoadedRevId; }
        }

        public long CopiedRevId
        {
            get { return mCopiedRevId; }
        }

        public string CmPath
        {
            get { return mCmPath; }
        }

        /// <summary>
        /// The three ids are fixed here. After construction only the path can change.
        /// </summary>
        public ExtendedLockRepItem(
            long itemId, 
            long loadedRevId,
            long copiedRevId,
            string cmPath)
        {
            mItemId = itemId;
            mLoadedRevId = loadedRevId;
            mCopiedRevId = copiedRevId;
            mCmPath = cmPath;
        }

        /// <summary>
        /// Replaces the path only; the item and revision ids stay as they were constructed.
        /// </summary>
        public void SetNewCmPath(string cmPath)
        {
            mCmPath = cmPath;
        }

        long mItemId;
        long mLoadedRevId;
        long mCopiedRevId;
        string mCmPath;
    }
}
