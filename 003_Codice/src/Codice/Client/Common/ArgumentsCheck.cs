/*
 * Validates names and field values, throwing CmClientException with a message key and its format
 * arguments when a check fails. Each name check scans for any character from one InvalidChars set
 * and reports that set back in printable form through GetInvalidCharsString. The field checks
 * cover maximum length and blankness. Nothing is returned on success, so callers run the checks
 * one after another and let the first failure propagate.
 */
using System;

using Codice.CM.Common;

using Codice.Client.Common.Locks;

using Codice.LogWrapper;

namespace Codice.Client.Common
{
    public class ArgumentsCheck
    {
        public const int DB_SIZE_NAME_FIELD = 100;
        public const int DB_SIZE_PATH_FIELD = 1000;
        public const int DB_SIZE_ATTRIBUTE_VALUE_FIELD = 5000;

        public static void CheckRepositoryName(
            string repName,
            string objectType)
        {
            // repName must not be null, because IndexOfAny is called on it directly; an empty name
            // passes. CheckRepSpec, CheckLabelName and CheckObjectName follow this same pattern
            // and differ only in the InvalidChars set they test.
            if (repName.IndexOfAny(InvalidChars.ForRepositoryNames) != -1)
            {
                // The arguments fill the INVALID_CHARS_IN_NAME message: the caller's object type
                // first, then the forbidden characters.
                throw new CmClientException(
                    "INVALID_CHARS_IN_NAME",
                    new object[] { objectType, GetInvalidCharsString(InvalidChars.ForRepositoryNames) });
            }
        }

        public static void CheckRepSpec(
            string repSpec, 
            string objectType)
        {
            if (repSpec.IndexOfAny(InvalidChars.ForRepSpecs) != -1)
            {
                throw new CmClientException(
                    "INVALID_CHARS_IN_NAME", 
                    new object[] { objectType, GetInvalidCharsString(InvalidChars.ForRepSpecs) });
            }
        }

        public static void CheckLabelName(
            string labelName,
            string objectType)
        {
            if (labelName.IndexOfAny(InvalidChars.ForLabelNames) != -1)
            {
                throw new CmClientException(
                    "INVALID_CHARS_IN_NAME",
                    new object[] { objectType, GetInvalidCharsString(InvalidChars.ForLabelNames) });
            }
        }

        public static void CheckObjectName(
            string name, 
            string objectType)
        {
            if (name.IndexOfAny(InvalidChars.ForObjectsNames) != -1)
            {
                throw new CmClientException(
                    "INVALID_CHARS_IN_NAME",
                    new object[] { objectType, GetInvalidCharsString(InvalidChars.ForObjectsNames) });
            }
        }

        public static void CheckFieldSize(
            string fieldValue,
            string fieldName,
            int fieldSize)
        {
            // A null value passes, and a value exactly fieldSize long is allowed. For example, a
            // 101-character value with fieldSize 100 throws FIELD_TOO_LONG with the arguments
            // (fieldName, 101, 100).
            if (fieldValue != null && fieldValue.Length > fieldSize)
            {
                throw new CmClientException(
                    "FIELD_TOO_LONG",
                    new object[] { fieldName, fieldValue.Length, fieldSize });
            }
        }

        public static void CheckFieldEmpty(
            string fieldValue,
            string fieldName)
        {
            // Null, empty and whitespace-only values such as "   " are all rejected with
            // FIELD_EMPTY.
            if (string.IsNullOrWhiteSpace(fieldValue))
            {
                throw new CmClientException(
                    "FIELD_EMPTY",
                    new object[] { fieldName });
            }
        }

        /// <summary>
        /// Unlike the other name checks, this takes no object type; the message names the field
        /// through LocalizedField instead.
        /// </summary>
        public static void CheckSecuredPathName(string name)
        {
            if (name.IndexOfAny(InvalidChars.ForSecuredPaths) != -1)
            {
                throw new CmClientException(
                    "INVALID_CHARS_IN_NAME",
                    new object[] { LocalizedField.GetSecuredPathField(), GetInvalidCharsString(InvalidChars.ForSecuredPaths) });
            }
        }

        /// <summary>
        /// Carriage returns and line feeds are rewritten as the two visible characters \r and \n,
        /// so the error message lists them instead of breaking across lines. For example, the set
        /// {'/', '\n'} becomes the text /\n with a literal backslash.
        /// </summary>
        static string GetInvalidCharsString(char[] invalidChars)
        {
            return new string(invalidChars)
                .Replace("\r", @"\r")
                .Replace("\n", @"\n");
        }
    }
}
