/*
 * Converts a hexadecimal SHA string into raw bytes, using a lookup table indexed by character code
 * minus '0'. The returned array is the shared mShaBuffer, so each call overwrites what the
 * previous call returned; callers must consume it first.
 */
using System.Xml.Serialization;

namespace Codice.Foreign
{
    internal class BytesConverter
    {
        byte[] mReverseHexBytes;
        byte[] mShaBuffer = new byte[GitConstants.SHA_BYTE_LENGTH];

        internal BytesConverter()
        {
            mReverseHexBytes = BuildReverseHexDigits();
        }

        internal byte[] GetBytesFromSha(string sha)
        {
            if (sha.Length != GitConstants.SHA_STRING_LENGTH)
                throw new ForeignSCMLocalizableException("BisyncShaNotValid");

            byte[] output = mShaBuffer;

            if ((sha.Length & 1) == 1)
            {
                sha += "0";
            }

            // i advances twice per pass. For i = 0, sha[0] gives the high nibble and sha[1] the
            // low one, and the byte is stored at 1 >> 1 = 0. The next pass fills index 1 from
            // sha[2] and sha[3].
            for (int i = 0; i < sha.Length; i++)
            {
                int high = ConvertByte(sha[i++]) << 4;
                int low = ConvertByte(sha[i]);

                int shaIndex = i >> 1;
                output[shaIndex] = (byte)(high + low);
            }

            return output;
        }

        byte[] BuildReverseHexDigits()
        {
            // Entries 0..9 hold the digits. Lowercase 'a'..'f' sit 49 places after '0', so they
            // land at indexes 49..54, giving a table of 55 entries.
            byte[] result = new byte[16 + (97 - 48) - 10];

            for (int i = 0; i < 10; i++)
                result[i] = (byte)i;

            for (int i = 10; i < 16; i++)
                result[i + (97 - 48) - 10] = (byte)i;

            return result;
        }

        byte ConvertByte(int i)
        {
            return mReverseHexBytes[i - 48];
        }
    }
}
