/*
 * Wraps an enum value so it can be built from Perforce text, compared with plain enum values and
 * converted back. The constructors and the string conversion strip spaces and slashes before
 * Enum.Parse, so text such as move/add can match a member named MoveAdd. The implicit operators
 * let fields of this type be assigned from T or from strings, and be used where T is expected.
 */
using System;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    /// <summary>
    /// Generic class for higher-level enums.
    /// </summary>
    /// <typeparam name="T">Underlying enum that handles strings</typeparam>
    public class P4StringEnum<T>
    {
        protected T value;

        /// <summary>
        /// Only this constructor checks that T is an enum. The string constructors rely on
        /// Enum.Parse, which throws for a non-enum type.
        /// </summary>
        public P4StringEnum(T v)
        {
            if (!(v is Enum))
            {
                throw new ArgumentException("StringEnum may only be used "
                    + "with objects that are of type enum");
            }
            value = v;
        }

        /// <summary>
        /// Matching is case-sensitive and throws on text that names no member. For example,
        /// "move/add" becomes "moveadd", which a member named MoveAdd does not match here.
        /// </summary>
        public P4StringEnum(string s)
        {
            // remove whitespace and /
            s = s.Replace(" ", string.Empty);
            s = s.Replace("/", string.Empty);
            value = (T)(Enum.Parse(typeof(T), s));
        }

        /// <summary>
        /// With safe set, any parse failure, including a null string, leaves the default value,
        /// which for an enum is the value 0.
        /// </summary>
        public P4StringEnum(string s, bool safe)
        {
            try
            {
                // remove whitespace and /
                s = s.Replace(" ", string.Empty);
                s = s.Replace("/", string.Empty);
                value = (T)(Enum.Parse(typeof(T), s));
            }
            catch
            {
                if (safe)
                {
                    value = default(T);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds a choice of case-insensitive matching to the safe variant.
        /// </summary>
        public P4StringEnum(string s, bool safe, bool ignoreCase)
        {
            try
            {
                // remove whitespace and /
                s = s.Replace(" ", string.Empty);
                s = s.Replace("/", string.Empty);
                value = (T)(Enum.Parse(typeof(T), s, ignoreCase));
            }
            catch
            {
                if (safe)
                {
                    value = default(T);
                }
                else
                {
                    throw;
                }
            }
        }

        public static implicit operator T(P4StringEnum<T> t)
        {
            // A null wrapper converts to default(T) instead of throwing.
            if (t == null) return default(T);
            return t.value;
        }

        public static implicit operator P4StringEnum<T>(T t)
        {
            return new P4StringEnum<T>(t);
        }

        /// <summary>
        /// Unparseable text never fails here, because matching ignores case and a miss yields a
        /// wrapper around default(T). A null string still throws, since Replace is called before
        /// TryParse.
        /// </summary>
        public static implicit operator P4StringEnum<T>(string s)
        {
            P4StringEnum<T> newEnum = null;
            return (TryParse(s.Replace(" ", string.Empty).Replace("/", string.Empty), true, ref newEnum)) ? newEnum : new P4StringEnum<T>(default(T));
        }

        public static implicit operator string(P4StringEnum<T> v)
        {
            // A null wrapper becomes an empty string, so string targets can be filled without null
            // checks.
            return (v != null) ? v.ToString() : string.Empty;
        }

        public static bool operator ==(P4StringEnum<T> t1, P4StringEnum<T> t2)
        {
            // Two nulls are equal, and one null against a value is unequal. The casts to object
            // keep this check from calling the operator itself.
            if ((object)t1 == null || (object)t2 == null) return (object)t1 == (object)t2;

            return ((t1 != null) && (t2 != null)) ? t1.value.Equals(t2.value) : t2 == null;
        }

        public static bool operator !=(P4StringEnum<T> t1, P4StringEnum<T> t2)
        {
            if ((object)t1 == null || (object)t2 == null) return (object)t1 != (object)t2;

            return ((t1 != null) && (t2 != null)) ? !t1.value.Equals(t2.value) : t2 != null;
        }

        public static bool operator ==(T t1, P4StringEnum<T> t2)
        {
            // A null wrapper never equals a plain enum value.
            return (t2 != null) ? t1.Equals(t2.value) : false;
        }

        public static bool operator !=(T t1, P4StringEnum<T> t2)
        {
            return (t2 != null) ? !t1.Equals(t2.value) : true;
        }

        public static bool operator ==(P4StringEnum<T> t1, T t2)
        {
            return (t1 != null) ? t1.value.Equals(t2) : false;
        }

        public static bool operator !=(P4StringEnum<T> t1, T t2)
        {
            return (t1 != null) ? !t1.value.Equals(t2) : true;
        }

        public override string ToString()
        {
            return value.ToString();
        }

        /// <summary>
        /// Parses a P4StringEnum from the specified string.
        /// </summary>
        /// <param name="str">String to parse.</param>
        /// <param name="val">Value to receive output.</param>
        /// <returns>If the string was parsed successfully, true is returned; otherwise, false.</returns>
        public static bool TryParse(string str, ref P4StringEnum<T> val)
        {
            // Unlike the constructors, these TryParse methods do not strip spaces or slashes.
            // Callers pass cleaned text, as the string conversion does.
            if (string.IsNullOrEmpty(str)) return false;

            try
            {
                T enumValue = (T)System.Enum.Parse(typeof(T), str);
                val = new P4StringEnum<T>(enumValue);
                return val != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Parses a P4StringEnum from a string.
        /// </summary>
        /// <param name="str">String to parse.</param>
        /// <param name="ignoreCase">Whether or not to ignore case.</param>
        /// <param name="val">Value to receive output.</param>
        /// <returns>If the string was parsed successfully, true is returned; otherwise, false.</returns>
        public static bool TryParse(string str, bool ignoreCase, ref P4StringEnum<T> val)
        {
            if (string.IsNullOrEmpty(str)) return false;

            try
            {
                T enumValue = (T)System.Enum.Parse(typeof(T), str, ignoreCase);
                val = new P4StringEnum<T>(enumValue);
                return val != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
