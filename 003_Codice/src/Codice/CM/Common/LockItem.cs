/*
 * Identifies a locked item by its GUID and repository path. Both are fixed at construction.
 */
using System;

namespace Codice.CM.Common
{
	[Serializable]
	public class LockItem
	{
		public Guid ItemGuid
		{
            get { return mItemGuid; }
		}

		public string CmPath
		{
            get { return mCmPath; }
		}

		public LockItem(
            Guid itemGuid,
            string cmPath)
		{
            mItemGuid = itemGuid;
            mCmPath = cmPath;
		}

		Guid mItemGuid;
        string mCmPath;
	}
}
