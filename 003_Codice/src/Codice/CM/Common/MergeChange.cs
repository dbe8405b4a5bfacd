/*
 * One change in a merge: an untyped item, the change type and a source revision id. The source
 * revision id is -1 when none is given.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class MergeChange
    {
        /// <summary>
        /// Returned as object, so callers must cast it back to whatever type was passed in.
        /// </summary>
        public object Item
        {
            get
            {                
                return mItem;
            }
        }

        public long SourceRevisionId
        {
            get { return mSourceRevisionId; }
        }

        public MergeChangeType Type
        {
            get { return mType; }
            // Only the type can change after construction; the item and source revision stay
            // fixed.
            set { mType = value; }
        }

        public MergeChange(
            object item,
            long srcRevId,
            MergeChangeType type
            )
        {
            mItem = item;
            mType = type;
            mSourceRevisionId = srcRevId;
        }

        public MergeChange(
            object item,
            MergeChangeType type)
        {
            mItem = item;
            mType = type;
            mSourceRevisionId = -1;
        }

        object mItem;
        long mSourceRevisionId;
        MergeChangeType mType;
    }
}
