/*
 * Base for the security exceptions and parent of CmSecurityAclException. It adds no state and only
 * forwards a message id, optional format arguments or serialization data to CmException.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CmSecurityException.
    /// </summary>
    [Serializable]
    public class CmSecurityException : CmException
    {
        public CmSecurityException(string messageId)
            : base(messageId)
        {
        }

        public CmSecurityException(string messageId, params object[] param)
            : base(messageId, param)
        {
        }

        public CmSecurityException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }  // CmSecurityException

}  // Codice.CM.Common
