using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Codice.LogWrapper;

namespace Codice.CM.Common
{
	/// <summary>
	/// Common base class for all the exceptions.
	/// </summary>
	[Serializable]
	public class CmException : Exception
	{
		/// <summary>
		/// messageId becomes the base Message and serves as the localization key exposed by
		/// KeyMessage.
		/// </summary>
		public CmException(string messageId) : base(messageId) { }
        public CmException(string messageId, params object[] param) : base(messageId)
        {
			mExceptionArgs = param;
        }
		
		public CmException(Exception innerException, string messageId) : base(messageId, innerException) { }

		public CmException(Exception innerException, string messageId, params object[] param)
			: base (messageId, innerException)
		{
            mExceptionArgs = param;
		}
		
		public CmException(SerializationInfo info, StreamingContext context)
			: base (info, context)
        {
            // Serialized arguments may end with the signature and a default message; they are
            // split back apart here.
            object[] deserializedArgs = info.GetValue("mExceptionArgs", typeof(object[])) as object[];
            mExceptionArgs = GetExceptionArgsFromSerializationArgs(deserializedArgs);
            mDefaultMessage = GetDefaultMessageFromSerializationArgs(deserializedArgs);
        }

        public virtual object[] GetExceptionArguments()
        {
            return mExceptionArgs;
        }

        /// <summary>
        /// Example: arguments {a, b} with default message "X" serialize as {a, b,
        /// DEFAULT_MESSAGE_SIGNATURE, "X"}.
        /// </summary>
        public object[] GetExceptionArgsForSerialization()
        {
            // The default message is kept in the serialized data so that
            // older versions can still show it.

            List<object> serializationArgs = new List<object>();

            object[] exceptionArgs = GetExceptionArguments();
            if (exceptionArgs != null)
                serializationArgs.AddRange(exceptionArgs);

            // May resolve the localized text and store it in mDefaultMessage as a side effect.
            string defaultMessage = TryGetDefaultMessage();
            if (!string.IsNullOrEmpty(defaultMessage))
            {
                serializationArgs.Add(DEFAULT_MESSAGE_SIGNATURE);
                serializationArgs.Add(defaultMessage);
            }

            return serializationArgs.ToArray();
        }

        /// <summary>
        /// Gets the log message that may resolve in a localized one, or will simply return the default message if we couldn't get a localized one.
        /// </summary>
        public override string Message
        {
            // A localized text wins, then the default message, then a fixed generic text. This
            // getter never throws on lookup failures.
            get
            {
                string localizedMessage;
                if (TryGetLocalizedMessage(KeyMessage, out localizedMessage))
                    return localizedMessage;

                if (!string.IsNullOrEmpty(mDefaultMessage))
                    return mDefaultMessage;

                return "An error occurred processing the request. No more information is available. Please check the logs to get more information.";
            }
        }

        /// <summary>
        /// Gets the log message without trying to localize it.
        /// </summary>
        public string KeyMessage
        {
            get
            {
                return base.Message;
            }
        }

        /// <summary>
        /// Allows setting up a default message for those cases where the message localized is not found.
        /// </summary>
        public void SetDefaultMessage(string defaultMessage)
        {
            mDefaultMessage = defaultMessage;
        }

        /// <summary>
        /// Example: {a, b, signature, "X"} becomes {a, b}. Array.Resize replaces only the local
        /// reference, so the caller's array is left untouched.
        /// </summary>
        public static object[] GetExceptionArgsFromSerializationArgs(object[] serializationArgs)
        {
            if (!ContainsDefaultMessage(serializationArgs))
                return serializationArgs;

            Array.Resize(ref serializationArgs, serializationArgs.Length - 2);
            return serializationArgs;
        }

        public static string GetDefaultMessageFromSerializationArgs(object[] serializationArgs)
        {
            if (!ContainsDefaultMessage(serializationArgs))
                return null;

            return serializationArgs[serializationArgs.Length - 1] as string;
        }

        /// <summary>
        /// Tries to get the default message that we or derived exceptions have set when first created.
        /// </summary>
        private string TryGetDefaultMessage()
        {
            if (!string.IsNullOrEmpty(mDefaultMessage))
                return mDefaultMessage;

            // When localization fails, the out argument leaves mDefaultMessage null.
            TryGetLocalizedMessage(KeyMessage, out mDefaultMessage);
            return mDefaultMessage;
        }

        /// <summary>
        /// Attempts to resolve a friendly localized message from the key and exceptions args we used when the exception was created.
        /// </summary>
        private bool TryGetLocalizedMessage(string keyMessage, out string message)
        {
            // Any failure in the lookup is logged and reported as false rather than propagated.
            try
            {
                message = CmExceptionLocalization.GetMessageForLegacyResxKey(keyMessage, GetExceptionArguments());
                return true;
            }
            catch
            {
                mLog.ErrorFormat("Failed to translate key {0} from exception", keyMessage);
                message = null;
                return false;
            }
        }

        /// <summary>
        /// Needs at least two entries with the signature second to last. A real argument equal to
        /// the signature string in that slot would be taken as a marker.
        /// </summary>
        private static bool ContainsDefaultMessage(object[] serializationArgs)
        {
            return serializationArgs != null
                && serializationArgs.Length > 1
                && DEFAULT_MESSAGE_SIGNATURE.Equals(serializationArgs[serializationArgs.Length - 2]);
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("mExceptionArgs", GetExceptionArgsForSerialization(), typeof(object[]));
            base.GetObjectData(info, context);
        }

        protected object[] mExceptionArgs = null;
        protected string mDefaultMessage = null;

        /// <summary>
        /// Must stay identical wherever serialized exceptions are read, since deserialization
        /// matches on this exact string.
        /// </summary>
        private const string DEFAULT_MESSAGE_SIGNATURE = "C3F75571-5A41-4B99-B42E-ABDEF5136516";

        static ILog mLog = LogManager.GetLogger("CommonException");
	}
}
