/*
 * A distinct CmException subtype with no extra state. Its constructors pass a message id, optional
 * format arguments or serialization data straight to the base, so callers can catch this failure
 * kind on its own.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CmAfterTriggerException.
    /// </summary>
    [Serializable]
    public class CmAfterTriggerException : CmException
    {
        public CmAfterTriggerException(string messageId)
            : base(messageId)
        {
        }

        public CmAfterTriggerException(string messageId, params object[] param)
            : base(messageId, param)
        {
        }

        public CmAfterTriggerException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }
}
