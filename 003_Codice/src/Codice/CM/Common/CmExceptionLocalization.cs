/*
 * Turns a legacy resource key into a CommonTypesLocalization.Name and returns that entry's
 * localized text, formatted with the given arguments.
 */
namespace Codice.CM.Common
{
    internal static class CmExceptionLocalization
    {
        internal static string GetMessageForLegacyResxKey(
            string keyMessage,
            object[] arguments)
        {
            CommonTypesLocalization.Name messageId = CommonTypesLocalization.ConvertLegacyResxKeyToName(
                keyMessage);

            return GetMessageFromCommonTypesLocalization(messageId, arguments);
        }

        static string GetMessageFromCommonTypesLocalization(
            CommonTypesLocalization.Name messageId, object[] arguments)
        {
            // A null array selects the plain lookup, so the text comes back with no format
            // substitution.
            if (arguments == null)
                return CommonTypesLocalization.GetString(messageId);

            return CommonTypesLocalization.GetString(messageId, arguments);
        }
    }
}
