/*
 * Thin wrappers that forward enum parsing to the framework's generic Enum.Parse and Enum.TryParse
 * overloads, adding no logic of their own.
 */
using System;

namespace Codice.Utils
{
    public static class EnumNet35
    {
        /// <summary>
        /// Throws exactly as Enum.Parse does when input names no member.
        /// </summary>
        public static T Parse<T>(string input) where T: struct
        {
            return Enum.Parse<T>(input);
        }

        public static bool TryParse<T>(string input, out T result) where T : struct
        {
            return Enum.TryParse<T>(input, out result);
        }

        public static bool TryParse<T>(string input, bool ignoreCase, out T result)
            where T : struct
        {
            return Enum.TryParse<T>(input, ignoreCase, out result);
        }
    }
}
