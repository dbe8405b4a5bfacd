/*
 * Authentication exception that keeps the client and server SEIDWorkingMode under the fixed id
 * INCOMPATIBLE_AUTH_MODES. GetExceptionArguments reports the pair as {client, server}, and the
 * deserializing constructor reads the two values back from mExceptionArgs in that same order.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for CmAuthenticationMismatchException.
    /// </summary>
    [Serializable]
    public class CmAuthenticationMismatchException : CmAuthenticationException
    {
        public SEIDWorkingMode ClientWorkingMode
        {
            get { return mClient; }
        }

        public SEIDWorkingMode ServerWorkingMode
        {
            get { return mServer; }
        }

        /// <summary>
        /// With this overload both modes stay at their enum default.
        /// </summary>
        public CmAuthenticationMismatchException(string messageId)
            : base(messageId)
        {
        }

        public CmAuthenticationMismatchException(
            SEIDWorkingMode clientWorkingMode, SEIDWorkingMode serverWorkingMode)
            : base("INCOMPATIBLE_AUTH_MODES")
        {
            mClient = clientWorkingMode;
            mServer = serverWorkingMode;
        }

        public CmAuthenticationMismatchException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
            // Each read is guarded by the array length, so a shorter array leaves the missing mode
            // at its default instead of throwing.
            if (mExceptionArgs.Length >= 1)
                mClient = (SEIDWorkingMode)mExceptionArgs[0];

            if (mExceptionArgs.Length >= 2)
                mServer = (SEIDWorkingMode)mExceptionArgs[1];
        }

        public override object[] GetExceptionArguments()
        {
            return new object[] { mClient, mServer };
        }

        private SEIDWorkingMode mClient;
        private SEIDWorkingMode mServer;
    }
}
