/*
 * Names an item to lock by item id, revision id and path. Only the path can change after
 * construction.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class LockRepItem
    {
        public long ItemId
        {
            get{ return mItemId; }
        }

        public long RevId
        {
            get { return mRevId; }
        }

        public string CmPath
        {
            get { return mCmPath; }
        }

        /// <summary>
        /// Takes the item id and the revision's own Id from the given revision.
        /// </summary>
        public LockRepItem(RevisionInfo revInfo, string cmPath)
        {
            mItemId = revInfo.ItemId;
            mRevId = revInfo.Id;
            mCmPath = cmPath;
        }

        public LockRepItem(
            long itemId, 
            long revId,
            string cmPath)
        {
            mItemId = itemId;
            mRevId = revId;
            mCmPath = cmPath;
        }

        public LockRepItem(
            long itemId,
            string cmPath)
        {
            mItemId = itemId;
            // With no revision given, the revision id is set to -1.
            mRevId = -1;
            mCmPath = cmPath;
        }

        public void SetNewCmPath(string cmPath)
        {
            mCmPath = cmPath;
        }

        long mItemId;
        long mRevId;
        string mCmPath;
    }
}
