/*
 * Produces the header of a Git blob object, "blob <length>\0", with the length written in ASCII
 * decimal. Build returns it as a new array; WriteGitBlobHeader streams the same bytes straight to
 * a Stream. Both share DecimalDigitCount and fill the digits from the rightmost position
 * backwards.
 */
using System;
using System.IO;

namespace Codice.Utils
{
    static class GitBlobHeader
    {
        internal static byte[] Build(long contentLength)
        {
            int digits = DecimalDigitCount(contentLength);
            // Length is the 5-byte prefix, the digits and the NUL: for 1234 that is "blob 1234\0",
            // 10 bytes.
            byte[] result = new byte[BLOB_PREFIX_LEN + digits + 1];

            result[0] = (byte)'b';
            result[1] = (byte)'l';
            result[2] = (byte)'o';
            result[3] = (byte)'b';
            result[4] = (byte)' ';

            // Zero needs an explicit digit because the division loop below would not run for it.
            if (contentLength == 0)
            {
                result[BLOB_PREFIX_LEN] = (byte)'0';
            }
            else
            {
                int index = BLOB_PREFIX_LEN + digits - 1;
                long remaining = contentLength;

                while (remaining > 0)
                {
                    // For 1234 the digits fill indices 8, 7, 6, 5 with '4', '3', '2', '1', leaving
                    // the most significant digit first.
                    result[index--] = (byte)(DIGIT_ZERO + remaining % DIGIT_BASE);
                    remaining /= DIGIT_BASE;
                }
            }

            result[BLOB_PREFIX_LEN + digits] = (byte)'\0';
            return result;
        }

        // keeps the header bytes on the stack
        internal static void WriteGitBlobHeader(Stream destination, long contentLength)
        {
            Span<byte> prefix = stackalloc byte[BLOB_PREFIX_LEN];
            prefix[0] = (byte)'b';
            prefix[1] = (byte)'l';
            prefix[2] = (byte)'o';
            prefix[3] = (byte)'b';
            prefix[4] = (byte)' ';

            destination.Write(prefix);

            if (contentLength == 0)
            {
                destination.WriteByte((byte)'0');
            }
            else
            {
                int digits = DecimalDigitCount(contentLength);
                Span<byte> content = stackalloc byte[digits];

                // Runs exactly digits times, filling content from the end so the bytes come out in
                // the same order as Build's.
                int index = digits;

                for (int i = 0; i < digits; i++)
                {
                    content[--index] = (byte)(DIGIT_ZERO + contentLength % DIGIT_BASE);
                    contentLength /= DIGIT_BASE;
                }

                destination.Write(content);
            }

            destination.WriteByte((byte)'\0');
        }

        /// <summary>
        /// Counts digits by repeated division: 1234 becomes 123, 12, 1 and then 0, giving 4.
        /// </summary>
        private static int DecimalDigitCount(long value)
        {
            if (value == 0)
                return 1;

            int digits = 0;
            while (value > 0)
            {
                digits++;
                value /= DIGIT_BASE;
            }
            return digits;
        }

        const int BLOB_PREFIX_LEN = 5;
        /// <summary>
        /// Holds the character code of '0', so adding a remainder 0–9 yields the matching ASCII
        /// digit.
        /// </summary>
        const int DIGIT_ZERO = '0';
        const int DIGIT_BASE = 10;
    }
}
