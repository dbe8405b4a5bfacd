/*
 * Guesses whether a stream holds binary content by sniffing its first bytes: a known byte-order
 * mark means text, a zero byte means binary, and any failure while reading counts as binary. It
 * reads a probe of INITIAL_READ_SIZE bytes first. It scans a second, buffer-sized chunk only when
 * the probe came back full and held no zero byte.
 */
using System.IO;

namespace Codice.Utils
{
    public static class BinaryStreamDetector
    {
        /// <summary>
        /// readBuffer is scratch space owned by the caller and must hold at least INITIAL_READ_SIZE
        /// bytes. Example: a 60-byte stream with no mark and no zero returns false after one read.
        /// A 5000-byte stream is read again from its current position, and the buffer is
        /// overwritten from index 0.
        /// </summary>
        public static bool IsBinary(Stream stream, byte[] readBuffer)
        {
            try
            {
                int bytesRead = stream.Read(readBuffer, 0, INITIAL_READ_SIZE);

                if (IsUnicode(readBuffer, bytesRead))
                    return false;

                if (HasZeroByte(readBuffer, bytesRead))
                    return true;

                // A short first read is taken as the end of the stream, so a small file with no
                // zero byte is treated as text without a second read.
                if (bytesRead < INITIAL_READ_SIZE)
                    return false;

                bytesRead = stream.Read(readBuffer, 0, readBuffer.Length);

                return HasZeroByte(readBuffer, bytesRead);
            }
            catch
            {
                // might the content being too new? we are safe and consider it binary

                return true;
            }
        }

        /// <summary>
        /// Scans only the first length bytes, so data left in the buffer by an earlier read is
        /// ignored.
        /// </summary>
        static bool HasZeroByte(byte[] buffer, int length)
        {
            for (int i = 0; i < length; i++)
            {
                if (buffer[i] == 0)
                    return true;
            }

            return false;
        }

        static bool IsUnicode(byte[] unicodeBOM, int length)
        {
            // The four-byte marks are tested only when at least four bytes were read; each test
            // compares the start of the buffer against one fixed mark.
            if (length >= 4)
            {
                if (IsUTF32BigEndian(unicodeBOM))
                    return true;

                if (IsUTF32LittleEndian(unicodeBOM))
                    return true;

                if (IsUTFEBCDIC(unicodeBOM))
                    return true;
            }

            if (unicodeBOM.Length >= 2)
            {
                if (IsUTF16BigEndian(unicodeBOM))
                    return true;

                if (IsUTF16LittleEndian(unicodeBOM))
                    return true;
            }

            if (unicodeBOM.Length >= 3)
            {
                if (IsUTF8(unicodeBOM))
                    return true;

                if (IsUTF7(unicodeBOM))
                    return true;

                if (IsUTF1(unicodeBOM))
                    return true;

                if (IsBOCU1(unicodeBOM))
                    return true;

                if (IsSCSU(unicodeBOM))
                    return true;
            }

            return false;
        }

        static bool IsUTF8(byte[] unicodeBOM)
        {
            byte[] bad = { 0xef, 0xbb, 0xbf };
            return ByteArrayCompare(unicodeBOM, bad);
        }

        static bool IsUTF16BigEndian(byte[] unicodeBOM)
        {
            byte[] bad = { 0xfe, 0xff };
            return ByteArrayCompare(unicodeBOM, bad);
        }

        static bool IsUTF16LittleEndian(byte[] unicodeBOM)
        {
            byte[] bad = { 0xff, 0xfe };
            return ByteArrayCompare(unicodeBOM, bad);
        }

        static bool IsUTF32BigEndian(byte[] unicodeBOM)
        {
            byte[] bad = { 0x00, 0x00, 0xfe, 0xff };
            return ByteArrayCompare(unicodeBOM, bad);
        }

        static bool IsUTF32LittleEndian(byte[] unicodeBOM)
        {
            byte[] bad = { 0xff, 0xfe, 0x00, 0x00 };
            return ByteArrayCompare(unicodeBOM, bad);
        }

        static bool IsUTF7(byte[] unicodeBOM)
        {
            byte[] bad = { 0x2b, 0x2f, 0x76 };
            return ByteArrayCompare(unicodeBOM, bad);
        }

        static bool IsUTF1(byte[] unicodeBOM)
        {
            byte[] bad = { 0xf7, 0x64, 0x4c };
            return ByteArrayCompare(unicodeBOM, bad);
        }

        static bool IsUTFEBCDIC(byte[] unicodeBOM)
        {
            byte[] bad = { 0xdd, 0x73, 0x66, 0x73 };
            return ByteArrayCompare(unicodeBOM, bad);
        }

        static bool IsSCSU(byte[] unicodeBOM)
        {
            byte[] bad = { 0x0e, 0xfe, 0xff };
            return ByteArrayCompare(unicodeBOM, bad);
        }

        static bool IsBOCU1(byte[] unicodeBOM)
        {
            byte[] bad = { 0xfb, 0xee, 0x28 };
            return ByteArrayCompare(unicodeBOM, bad);
        }

        /// <summary>
        /// Compares only the first a2.Length bytes of a1, making this a prefix test; a1 may be
        /// longer but must hold at least that many bytes.
        /// </summary>
        static bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            for (int i = 0; i < a2.Length; i++)
                if (a1[i] != a2[i])
                    return false;

            return true;
        }

        const int INITIAL_READ_SIZE = 100;
    }
}
