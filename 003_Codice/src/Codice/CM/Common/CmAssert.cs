/*
 * Static guard checks that throw when an argument or condition fails and return quietly otherwise.
 * The Check methods throw the standard argument exceptions or a CmException carrying a message
 * key. The Assert methods throw plain Exception with either a caller message or a fixed default
 * text. AssertTrue and AssertFalse both route through AssertBoolean, and CheckForEmptyStringParam
 * through AssertForEmptyString, so changing those two changes every caller.
 */
using System;

namespace Codice.CM.Common
{
    public class CmAssert
    {
        /// <summary>
        /// Checks each element in order and stops at the first null; the exception's parameter name
        /// carries its zero-based position, so a null third argument reports "Argument number 2".
        /// </summary>
        public static void CheckForNullParams(params object[] paramsToCheck)
        {
			// A single untyped null argument binds to the array itself rather than to one element,
			// so such a call lands here and returns without throwing.
			if (paramsToCheck == null)
			{
				return;
			}

			for(int i = 0; i < paramsToCheck.Length; ++i)
			{
				if (paramsToCheck[i] == null)
				    throw new ArgumentNullException("Argument number " + i);
			}
        }

		public static void CheckForNullParam(object paramToCheck)
		{
			if (paramToCheck == null)
				throw new ArgumentNullException();
		}

        /// <summary>
        /// Only the exact value -1 counts as invalid, so zero and other negative ids pass; (5, -2)
        /// passes while (5, -1) throws for "Argument number 1" with the value attached.
        /// </summary>
        public static void CheckForInvalidIds(params long[] idsToCheck)
        {
			if (idsToCheck == null)
			{
				return;
			}

			for (int i = 0; i < idsToCheck.Length; ++i)
			{
				if (idsToCheck[i] == -1)
				    throw new ArgumentOutOfRangeException("Argument number " + i, idsToCheck[i], "Invalid Id");
			}
        }

		/// <summary>
		/// The failure is a CmException whose message is the given key, with the arguments kept for
		/// building its localized text.
		/// </summary>
		public static void CheckCmNull(
			object target,
			string cmExceptionId,
			params object[] arguments)
		{
			if (target == null)
				throw new CmException(cmExceptionId, arguments);
		}

        /// <summary>
        /// The message is a composite format string filled from arguments, so its placeholders must
        /// match what is passed.
        /// </summary>
        public static void CheckNull(object target, string exceptionMsg, params object[] arguments)
        {
            if (target == null)
                throw new Exception(string.Format(exceptionMsg, arguments));
        }

        public static void CheckForEmptyStringParam(string param)
        {
            AssertForEmptyString(param);
        }

        /// <summary>
        /// Null and empty both fail, while a string of only spaces passes.
        /// </summary>
        public static void AssertForEmptyString(string param)
        {
            if (string.IsNullOrEmpty(param))
                throw new ArgumentException("AssertForNullParams has found an empty string.");
        }

        public static void AssertForNullParams(params object[] paramsToCheck)
        {
            if (paramsToCheck == null)
                return;

            foreach (object param in paramsToCheck)
                if (param == null)
                    throw new Exception("AssertForNullParams has found a null param.");
        }

        public static void AssertIsNotNull(object target)
        {
            AssertIsNotNull(target, string.Empty);
        }

        /// <summary>
        /// A null or empty message falls back to a fixed default text, which is how the
        /// one-argument overload gets its message.
        /// </summary>
        public static void AssertIsNotNull(object target, string message)
        {
            if (target == null)
            {
                if (String.IsNullOrEmpty(message))
                    throw new Exception("AssertIsNotNull has found a null object");
                else
                    throw new Exception(message);
            }
        }

        public static void AssertIsNull(object target, string message)
        {
            if (target != null)
            {
                if (String.IsNullOrEmpty(message))
                    throw new Exception("AssertIsNull has found a not null object.");
                else
                    throw new Exception(message);
            }
        }

        public static void AssertTrue(bool bCheck)
        {
            AssertTrue(bCheck, "AssertTrue has found a negative condition.");
        }

        public static void AssertTrue(bool bCheck, string message)
        {
            AssertBoolean(bCheck, message);
        }

        public static void AssertFalse(bool bCheck)
        {
            AssertFalse(bCheck, "AssertFalse has found a positive condition.");
        }

        public static void AssertFalse(bool bCheck, string message)
        {
            AssertBoolean(!bCheck, message);
        }

        /// <summary>
        /// Throws only when the flag is false; AssertFalse passes the negated value so both asserts
        /// share this one throw.
        /// </summary>
        static void AssertBoolean(bool bEquals, string message)
        {
            if (!bEquals)
                throw new Exception(message);
        }
        /// <summary>
        /// Two nulls count as equal and one null as unequal; otherwise expected.Equals decides, so
        /// boxed values of different types differ, e.g. an int 1 against a long 1 throws.
        /// </summary>
        public static void AssertAreEqual(object expected, object actual, string message)
        {
            if (expected == null && actual == null)
                return;

            if (expected == null || actual == null)
            {
                throw new Exception(message);
            }

            if (!expected.Equals(actual))
            {
                throw new Exception(message);
            }
        }
    }
}
