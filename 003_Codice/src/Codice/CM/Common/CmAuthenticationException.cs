/*
 * Defines the authentication exception family. CmAuthenticationException forwards a message id and
 * format arguments to CmException, and each of the other classes here fixes its own message id, so
 * callers pass only the arguments. The user-unknown, invalid-password, invalid-credentials and
 * token-expired exceptions derive from CmAuthenticationException. The OIDC and SAML pending-state
 * exceptions derive directly from CmException, so a catch of CmAuthenticationException does not
 * see them. Every class keeps a SerializationInfo/StreamingContext constructor so the runtime
 * serializer can rebuild it.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CmAuthenticationException.
    /// </summary>
    [Serializable]
    public class CmAuthenticationException : CmException
    {
        /// <summary>
        /// There is no overload that takes only an id, so a call with just an id binds here with an
        /// empty param array.
        /// </summary>
        public CmAuthenticationException(string message, params object[] param)
            : base(message, param)
        {
        }

        public CmAuthenticationException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }


    [Serializable]
    public class CmUserUnknownException : CmAuthenticationException
    {
        /// <summary>
        /// The id SECURITY_USER_UNKNOWN is fixed here; whatever the caller passes, possibly
        /// nothing, is forwarded as its format arguments.
        /// </summary>
        public CmUserUnknownException(params object[] param)
            : base("SECURITY_USER_UNKNOWN", param)
        {
        }

        public CmUserUnknownException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class CmInvalidPasswordException : CmAuthenticationException
    {
        public CmInvalidPasswordException(params object[] param)
            : base("SECURITY_INVALID_PASSWORD", param)
        {
        }

        public CmInvalidPasswordException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class CmInvalidCredentialsException : CmAuthenticationException
    {
        /// <summary>
        /// Passing only the id binds to the params overload with zero arguments, so the message has
        /// no values to fill in.
        /// </summary>
        public CmInvalidCredentialsException()
            : base("GENERIC_INVALID_CREDENTIALS")
        {
        }

        public CmInvalidCredentialsException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class CmOidcStateAuthenticationPendingException : CmException
    {
        public CmOidcStateAuthenticationPendingException(params object[] param)
            : base("OIDC_STATE_AUTHENTICATION_PENDING", param)
        {
        }

        public CmOidcStateAuthenticationPendingException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class CmSamlStateAuthenticationPendingException : CmException
    {
        public CmSamlStateAuthenticationPendingException(params object[] param)
            : base("SAML_STATE_AUTHENTICATION_PENDING", param)
        {
        }

        public CmSamlStateAuthenticationPendingException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class CmTokenExpiredException : CmAuthenticationException
    {
        public CmTokenExpiredException(params object[] param)
            : base("SECURITY_TOKEN_EXPIRED", param)
        {
        }

        public CmTokenExpiredException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
        }
    }
}
