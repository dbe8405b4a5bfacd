/*
 * A distinct CmException subtype with no extra state. Its constructors forward a message id,
 * optional format arguments or serialization data unchanged, so callers can catch this failure
 * kind separately.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CmBeforeTriggerException.
    /// </summary>
    [Serializable]
    public class CmBeforeTriggerException : CmException
    {
        public CmBeforeTriggerException(string messageId)
            : base(messageId)
        {
        }

        public CmBeforeTriggerException(string messageId, params object[] param)
            : base(messageId, param)
        {
        }

        public CmBeforeTriggerException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }
}
