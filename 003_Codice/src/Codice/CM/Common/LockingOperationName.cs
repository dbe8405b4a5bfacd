/*
 * Builds a localization key by appending "OperationName" to the operation's enum name, so a member
 * X gives the key XOperationName. It parses that key case-sensitively into
 * CommonTypesLocalization.Name and returns the matching text.
 */
using System;

using Codice.LogWrapper;

namespace Codice.CM.Common
{
    public static class LockingOperationName
    {
        public static string Get(LockingOperationType operation)
        {
            string key = operation.ToString() + "OperationName";
            try
            {
                CommonTypesLocalization.Name name =
                    (CommonTypesLocalization.Name)Enum.Parse(
                        typeof(CommonTypesLocalization.Name), key, false);

                return CommonTypesLocalization.GetString(name);
            }
            catch
            {
                // If no Name member matches or the lookup throws, the key is logged and the raw
                // enum name is returned instead.
                mLog.ErrorFormat("Failed to translate key {0}", key);
                return operation.ToString();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("CommonTypes");
    }
}
