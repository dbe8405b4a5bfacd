/*
 * Guard helpers that throw a plain Exception with the message
 * string.Format(exceptionMessageFormat, par) when a check fails, and return silently otherwise.
 */
using System;
using System.Collections;

namespace Codice.Utils
{
    public class CodiceAssert
    {
        /// <summary>
        /// The message is formatted only on failure. A format string with more placeholders than
        /// arguments therefore raises FormatException at that point instead of the intended
        /// Exception.
        /// </summary>
        public static void IsNotNull(object target, string exceptionMessageFormat, params object[] par)
        {
            if (target == null)
            {
                throw new Exception(
                    string.Format(exceptionMessageFormat, par));
            }
        }

        public static void IsTrue(bool condition, string exceptionMessageFormat, params object[] par)
        {
            if (!condition)
            {
                throw new Exception(
                    string.Format(exceptionMessageFormat, par));
            }
        }

        /// <summary>
        /// Only null and "" fail, so whitespace-only strings pass.
        /// </summary>
        public static void IsUsableString(string target, string exceptionMessageFormat, params object[] par)
        {
            if (target == null || target == string.Empty)
            {
                throw new Exception(
                    string.Format(exceptionMessageFormat, par));
            }
        }

        /// <summary>
        /// Null or zero-count lists fail, while a list holding only null items passes.
        /// </summary>
        public static void IsUsableCollection(IList target, string exceptionMessageFormat, params object[] par)
        {
            if (target == null || target.Count == 0)
            {
                throw new Exception(
                    string.Format(exceptionMessageFormat, par));
            }
        }
    }
}
