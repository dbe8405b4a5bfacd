/*
 * Exception carrying an IList of checkouts, which GetRevisionCheckouts returns as-is. Unlike the
 * argument-array exceptions, it writes the list itself into the serialization stream under the key
 * CoData and then delegates to the base.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using Codice.Utils;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CmCheckoutExclusiveException.
    /// </summary>
    [Serializable]
    public class CmCheckoutExclusiveException : CmException
    {
        public CmCheckoutExclusiveException(string msg, IList checkouts) : base(msg)
        {
            mCheckouts = checkouts;
        }

        public CmCheckoutExclusiveException(
            SerializationInfo info,
            StreamingContext context) :
            base(info, context)
        {
            // The key must match the one GetObjectData writes, and the as-cast yields null rather
            // than throwing when the stored value is not an IList.
            mCheckouts = info.GetValue("CoData", typeof(IList)) as IList;
        }

        public override void GetObjectData(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("CoData", mCheckouts, typeof(IList));
            base.GetObjectData(info, context);
        }

        public IList GetRevisionCheckouts()
        {
            return mCheckouts;
        }

        private IList mCheckouts;
    }
}
