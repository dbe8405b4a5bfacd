/*
 * A message stored as a key plus string arguments and translated again on every read of Message. A
 * failed translation is logged and falls back to the key itself.
 */
using System;

using Codice.LogWrapper;

namespace Codice.CM.Common
{
    [Serializable]
    public class PlasticMessage
    {
        string mKey = string.Empty;
        string[] mMsgArgs = null;

        public PlasticMessage(string key, params string[] args)
        {
            mKey = key;
            // A call with no arguments gets an empty params array, not null. The null branch below
            // is reached only when null is passed explicitly.
            mMsgArgs = args;
        }

        public string Message
        {
            get
            {
                return GetLocalizedMessage(mKey, mMsgArgs);
            }
        }

        public string GetKey()
        {
            return mKey;
        }

        public string[] GetMsgArgs()
        {
            return mMsgArgs;
        }
        
        static string GetLocalizedMessage(string msgKey, string[] msgArgs)
        {
            try
            {
                return GetMessageForLegacyResxKey(msgKey, msgArgs);
            }
            catch
            {
                // Any exception from key conversion or formatting ends here. A bad key or argument
                // count then yields the raw key rather than an exception.
                mLog.ErrorFormat("Failed to translate key {0}", msgKey);
                return msgKey;
            }
        }

        static string GetMessageForLegacyResxKey(
            string keyMessage,
            object[] arguments)
        {
            CommonTypesLocalization.Name unKeyMessage =
                CommonTypesLocalization.ConvertLegacyResxKeyToName(keyMessage);

            if (arguments == null)
                 return CommonTypesLocalization.GetString(unKeyMessage);

            return CommonTypesLocalization.GetString(unKeyMessage, arguments);
        }

        static ILog mLog = LogManager.GetLogger("PlasticMessage");
    }
}
