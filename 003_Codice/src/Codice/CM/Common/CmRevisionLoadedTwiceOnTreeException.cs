/*
 * Exception reporting one revision and its changeset at two conflicting tree paths. The
 * constructor packs revId, csetId, path1 and path2 into positions 0 to 3 of the argument array,
 * and each property casts its own slot back. RevId and ChangesetId therefore need boxed longs in
 * their slots, and reordering either side breaks the casts.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CmRevisionLoadedTwiceOnTreeException.
    /// </summary>
    [Serializable]
    public class CmRevisionLoadedTwiceOnTreeException : CmException
    {
        public long RevId
        {
            get { return (long)mExceptionArgs[0]; }
        }
        
        public long ChangesetId
        {
            get { return (long)mExceptionArgs[1]; }
        }

        public string PathInConflict1
        {
            get { return (string)mExceptionArgs[2]; }
        }

        public string PathInConflict2
        {
            get { return (string)mExceptionArgs[3]; }
        }

        public CmRevisionLoadedTwiceOnTreeException(
            long revId, long csetId, string path1, string path2)
            : base("REVISION_LOADED_TWICE_ON_TREE", new object[] { revId, csetId, path1, path2 })
        {
        }

        public CmRevisionLoadedTwiceOnTreeException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }
}
