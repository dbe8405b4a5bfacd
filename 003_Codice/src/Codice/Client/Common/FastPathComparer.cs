/*
 * Provides two shared string equality comparers, one exact and one case-insensitive, that compare
 * and hash ASCII text with raw pointer reads. As soon as a character above 127 is involved, they
 * fall back to invariant-culture comparison or hashing. Fast compares code units exactly, while
 * FastIgnoreCase folds ASCII lowercase letters to uppercase with a 0x5f mask. Each Equals walks
 * both strings up to the shorter length; when every compared unit matches, it returns whether the
 * lengths are equal. Both comparer types hold no state, so the two static instances serve all
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Globalization;

namespace Codice.Client.Common
{
    public class FastPathComparer
    {
        public static IEqualityComparer<string> Fast = new InvariantComparer();
        public static IEqualityComparer<string> FastIgnoreCase = new IgnoreCaseInvariantComparer();

        /// <summary>
        /// Highest ASCII code; any character above it sends comparison or hashing to the
        /// culture-aware path.
        /// </summary>
        const char LAST_ASCII = (char)127;

        // from: https://referencesource.microsoft.com/#mscorlib/system/globalization/compareinfo.cs : start line 1706
        // It has been modified to work with ASCII and UTF8 only. If we detect a character out of the range, we fall back to
        // the regular comparison methods of Mono.
        private class InvariantComparer : IEqualityComparer<string>
        {
            internal InvariantComparer() { }

            /// <summary>
            /// Reads two chars at once as one 32-bit int and inspects single chars only when a pair
            /// differs. For "abcd" vs "abce", the pair at 0 matches and the pair at 2 differs;
            /// since 'c', 'd' and 'e' are all ASCII, the result is false without a culture
            /// comparison.
            /// </summary>
            [System.Security.SecuritySafeCritical]
            unsafe public bool Equals(String x, String y)
            {
                if (object.ReferenceEquals(x, y))   // or both references are null
                    return true;

                if (x == null || y == null)
                    return false;

                bool bLengthMatch = (x.Length == y.Length);
                int length = (bLengthMatch) ? x.Length : Math.Min(x.Length, y.Length);
                fixed (char* pCharA = x, pCharB = y)
                {
                    int i = 0;

                    while (i < length)
                    {
                        if (*(int*)(pCharA + i) != *(int*)(pCharB + i))
                        {
                            if (*(pCharA + i) > LAST_ASCII || *(pCharB + i) > LAST_ASCII)
                                return InvariantEquals(x, y);
                            else if (*(pCharA + i + 1) > LAST_ASCII || *(pCharB + i + 1) > LAST_ASCII)
                                return InvariantEquals(x, y);
                            else
                                return false;
                        }
                        i += 2;
                    }

                    // Reached when every compared pair matched, so strings equal over the shorter
                    // length but of different lengths, such as "ab" and "abc", are unequal.
                    return bLengthMatch;
                }
            }
            private static bool InvariantEquals(string x, string y)
            {
                return CultureInfo.InvariantCulture.CompareInfo.Compare(x, y, CompareOptions.None) == 0;
            }

            /// <summary>
            /// Mixes chars 0-1 of each group of four into hash1 and chars 2-3 into hash2, and any
            /// one or two trailing chars into hash1. The two are combined as hash1 + hash2 *
            /// HashPrime, and a non-ASCII char anywhere returns the culture hash of the whole
            /// string instead.
            /// </summary>
            [System.Security.SecuritySafeCritical]
            unsafe public int GetHashCode(String obj)
            {
                // Null throws here, whereas Equals accepts null arguments.
                if (obj == null) throw new ArgumentNullException("obj");
                Contract.EndContractBlock();

                fixed (char* pChar = obj)
                {
                    const int HashPrime = 1566083941;
                    int hash1 = (5381 << 16) + 5381;
                    int hash2 = hash1;

                    int* pInt = (int*)pChar;
                    char* pC = pChar;
                    int len = obj.Length;

                    // Hash four characters (two ints) per iteration
                    while (len > 2)
                    {
                        if (*pC > LAST_ASCII || *(pC + 1) > LAST_ASCII ||
                            *(pC + 2) > LAST_ASCII || *(pC + 3) > LAST_ASCII)
                            return InvariantHashCode(obj);

                        // (h << 5) + h is h * 33; a right-shifted copy is added, and the result is
                        // XORed with the next two chars read as one int.
                        hash1 = ((hash1 << 5) + hash1 + (hash1 >> 27)) ^ pInt[0];
                        hash2 = ((hash2 << 5) + hash2 + (hash2 >> 27)) ^ pInt[1];
                        pInt += 2;
                        pC += 4;
                        len -= 4;
                    }

                    if (len > 0)
                    {
                        if (*pC > LAST_ASCII || *(pC + 1) > LAST_ASCII)
                            return InvariantHashCode(obj);

                        hash1 = ((hash1 << 5) + hash1 + (hash1 >> 27)) ^ pInt[0];
                    }

                    return hash1 + (hash2 * HashPrime);
                }
            }

            private static int InvariantHashCode(string x)
            {
                return StringComparer.InvariantCulture.GetHashCode(x);
            }
        }

        private class IgnoreCaseInvariantComparer : IEqualityComparer<string>
        {
            internal IgnoreCaseInvariantComparer() { }

            /// <summary>
            /// Compares a pair of chars as one int and, on a mismatch, looks only at the first char
            /// of the pair. An exact or ASCII case-folded match there moves on by one char, so the
            /// pair's second char becomes the first of the next pair. Masking with 0x5f maps
            /// 'a'..'z' onto 'A'..'Z', e.g. 'a' (0x61) becomes 'A' (0x41).
            /// </summary>
            [System.Security.SecuritySafeCritical]
            unsafe public bool Equals(String x, String y)
            {
                if (object.ReferenceEquals(x, y))   // or both references are null
                    return true;

                if (x == null || y == null)
                    return false;

                bool bLengthMatch = (x.Length == y.Length);
                int length = (bLengthMatch) ? x.Length : Math.Min(x.Length, y.Length);
                fixed (char* pCharA = x, pCharB = y)
                {
                    int i = 0;

                    while (i < length)
                    {
                        if (*(int*)(pCharA + i) != *(int*)(pCharB + i))
                        {
                            if (*(pCharA + i) == *(pCharB + i))
                                goto Match;

                            // The lowercase side is folded and compared with the other side's raw
                            // char. When neither side is a lowercase letter, differing chars are
                            // unequal unless one of them is non-ASCII.
                            if (*(pCharA + i) >= 'a' && *(pCharA + i) <= 'z')
                            {
                                if ((*(pCharA + i) & 0x5f) == *(pCharB + i))
                                    goto Match;

                                else if (*(pCharA + i) > LAST_ASCII || *(pCharB + i) > LAST_ASCII)
                                    return InvariantEquals(x, y);

                                else
                                    return false;
                            }

                            else if (*(pCharB + i) >= 'a' && *(pCharB + i) <= 'z')
                            {
                                if (*(pCharA + i) == (*(pCharB + i) & 0x5f))
                                    goto Match;

                                else if (*(pCharA + i) > LAST_ASCII || *(pCharB + i) > LAST_ASCII)
                                    return InvariantEquals(x, y);

                                else
                                    return false;
                            }

                            else if (*(pCharA + i) > LAST_ASCII || *(pCharB + i) > LAST_ASCII)
                                return InvariantEquals(x, y);
                            else
                                return false;
                        }
                        else
                        {
                            // Equal pair: this increment and the one after the Match label
                            // together advance by two chars.
                            i++;
                        }

                    Match:

                        i++;
                    }

                    return bLengthMatch;
                }
            }

            private static bool InvariantEquals(string x, string y)
            {
                return CultureInfo.InvariantCulture.CompareInfo.Compare(x, y, CompareOptions.IgnoreCase) == 0;
            }

            /// <summary>
            /// Multiplies by 33 and XORs in each char after folding lowercase ASCII to uppercase,
            /// so "abc" and "ABC" produce the same hash, as Equals requires for ASCII text.
            /// </summary>
            [System.Security.SecuritySafeCritical]
            unsafe public int GetHashCode(String obj)
            {
                if(obj == null) throw new ArgumentNullException("obj");
                Contract.EndContractBlock();

                fixed (char* pChar = obj)
                {
                    char* pEnd = pChar + obj.Length;

                    char* p = pChar;

                    // Start compute hash
                    int hash2 = 5381;

                    // Do characters in 16-bit blocks
                    while (p != pEnd)
                    {
                        // The first non-ASCII char abandons the partial hash and returns the
                        // invariant ignore-case hash of the whole string.
                        if (*p > LAST_ASCII)
                            return InvariantHashCode(obj);

                        if (*p >= 'a' && *p <= 'z')                 // if lower case
                        {
                            hash2 = ((hash2 << 5) + hash2) ^ (*p++ & 0x5f);     // this is faster than calling ToLower
                        }
                        else
                            hash2 = ((hash2 << 5) + hash2) ^ *p++;
                    }
                    return hash2;
                }
            }

            private static int InvariantHashCode(string x)
            {
                return StringComparer.InvariantCultureIgnoreCase.GetHashCode(x);
            }
        }
    }
}
