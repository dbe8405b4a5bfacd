/*
 * Exception reporting one item id with two conflicting tree paths. The constructor packs the item
 * id and both paths into the argument array in that order, and the properties read positions 0, 1
 * and 2 back. Both sides must keep the same order, or the string casts fail.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// summary description for CmItemLoadedTwiceOnTreeException
    /// </summary>
    [Serializable]
    public class CmItemLoadedTwiceOnTreeException : CmException
    {
        public object ItemId
        {
            get { return mExceptionArgs[0]; }
        }

        public string PathInConflict1
        {
            get { return (string)mExceptionArgs[1]; }
        }

        public string PathInConflict2
        {
            get { return (string)mExceptionArgs[2]; }
        }

        public CmItemLoadedTwiceOnTreeException(object itemId, string path1, string path2)
            : base("ITEM_LOADED_TWICE_ON_TREE", new object[] { itemId, path1, path2 })
        {
        }
        
        public CmItemLoadedTwiceOnTreeException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }
}
